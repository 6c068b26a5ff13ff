/*
 * Holds for each vendor and device id pair the layout in use with an unsaved flag, plus the pairs
 * already offered a sample; each method takes the same lock, so a layout and its flag are always
 * read and written together.
 */
namespace iqToolPro.Services;

/// <summary>Each device type's panel layout, kept while the program runs, with whether it has unsaved changes.</summary>
public sealed class DashboardSession
{
    private readonly Lock _gate = new();
    private readonly Dictionary<(ushort VendorId, uint DeviceId), (DashboardLayout Layout, bool Unsaved)> _byDevice = new();
    private readonly HashSet<(ushort VendorId, uint DeviceId)> _sampled = new();

    /// <summary>True the first time it is asked for a device type, false after that.</summary>
    public bool TakeSampleTurn(ushort vendorId, uint deviceId)
    {
        // Add returns true only when the pair was not yet in the set.
        using (_gate.EnterScope())
            return _sampled.Add((vendorId, deviceId));
    }

    public DashboardLayout? Get(ushort vendorId, uint deviceId, out bool unsaved)
    {
        using (_gate.EnterScope())
            if (_byDevice.TryGetValue((vendorId, deviceId), out var held))
            {
                unsaved = held.Unsaved;
                return held.Layout;
            }
        unsaved = false;
        return null;
    }

    public void Keep(DashboardLayout layout, bool unsaved)
    {
        using (_gate.EnterScope())
            _byDevice[(layout.VendorId, layout.DeviceId)] = (layout, unsaved);
    }

    public void MarkSaved(ushort vendorId, uint deviceId)
    {
        // Does nothing for a device type with no kept layout.
        using (_gate.EnterScope())
            if (_byDevice.TryGetValue((vendorId, deviceId), out var held))
                _byDevice[(vendorId, deviceId)] = (held.Layout, false);
    }

    public void Forget(ushort vendorId, uint deviceId)
    {
        using (_gate.EnterScope())
            _byDevice.Remove((vendorId, deviceId));
    }

    /// <summary>
    /// Vendor 310 and device 1234 give "iqToolPro-dashboard-310_1234.json".
    /// </summary>
    public static string FileName(ushort vendorId, uint deviceId) => $"iqToolPro-dashboard-{vendorId}_{deviceId}.json";
}
