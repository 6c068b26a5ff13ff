namespace iqToolPro.Services;

/// <summary>
/// Standard IO-Link indices and Data Storage sizes that the validator needs by name.
/// </summary>
public static class IoddIndex
{
    /// <summary>SystemCommand: a write resets the device or moves it into another mode.</summary>
    public const ushort DeviceModeIndex = 2;

    /// <summary>Octets of Data Storage's State Property (index 3, subindex 2).</summary>
    public const int DataStorageStatusLength = 1;

    /// <summary>Octets of Data Storage's Index List (index 3, subindex 5).</summary>
    public const int DataStorageIndexListBytes = 216;
}
