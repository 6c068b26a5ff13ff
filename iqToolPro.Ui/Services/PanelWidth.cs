namespace iqToolPro.Services;

/// <summary>How many of the equal columns a panel takes. Full is a preference the screen is not always wide enough to grant.</summary>
public enum PanelWidth { Third, Half, Full }
/// <summary>
/// Which serial ports are offered for connecting.
/// </summary>
public enum PortFilter { MastersOnly, AllSerialPorts }

public enum LogLevel { Info, Warning, Error }
