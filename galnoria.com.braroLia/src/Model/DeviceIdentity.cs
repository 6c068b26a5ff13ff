namespace galnoria.com.braroLia.Model;

/// <summary>A vendor-specific variant of a device.</summary>
public sealed record DeviceVariant(
    string ProductId,
    TextRef? Name = null,
    TextRef? Description = null,
    string? DeviceIcon = null,
    string? DeviceSymbol = null);

/// <summary>
/// Identity of one device type from a vendor description file, with the numbers and texts that
/// identify the vendor and the device.
/// </summary>
public sealed record DeviceIdentity
{
    public required ushort VendorId { get; init; }
    public required string VendorName { get; init; }

    public required uint DeviceId { get; init; }

    /// <summary>Additional device IDs the vendor files alongside this one.</summary>
    public IReadOnlyList<uint> AdditionalDeviceIds { get; init; } = Array.Empty<uint>();

    // IODD allows either inline text or a textId reference for each of these.
    public TextRef? VendorText { get; init; }
    public TextRef? VendorUrl { get; init; }
    public string? VendorLogo { get; init; }
    public TextRef? DeviceName { get; init; }
    public TextRef? DeviceFamily { get; init; }

    public IReadOnlyList<DeviceVariant> Variants { get; init; } = Array.Empty<DeviceVariant>();

    /// <summary>
    /// True for the main id or any additional id. The additional ids are scanned one by one.
    /// </summary>
    public bool Covers(uint deviceId) => DeviceId == deviceId || AdditionalDeviceIds.Contains(deviceId);
}
