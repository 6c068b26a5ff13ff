namespace iqToolPro.Services;

/// <summary>What kind of dashboard panel an IODD entry belongs in, in the order they are shown.</summary>
public enum DashboardItemKind { Parameter, ProcessData, Command, Identification }
/// <summary>
/// Where the live copy stands against the saved copy for one data storage entry:
/// Same                     both read, values identical
/// Different                both read, but at least one value moved
/// Missing                  present in the saved copy, nothing read from the device (blob never read, or no backup saved)
/// NotRead                  a saved copy is held for something the device does not have / the file is not the one this device's parameters come back as
/// Unlisted                 the device returned it and the file never shipped it, shown but not checkable
/// </summary>
public enum DataStorageMatch { Same, Different, Missing, NotRead, Unlisted }
