/*
 * Immutable value record pairing a parameter checksum with vendor, device and function
 * identifiers, built and unpacked in the same field order.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

public sealed record DsHeader
{
    public DsHeader(uint ParameterChecksum, ushort VendorId, uint DeviceId, ushort FunctionId)
    {
        this.ParameterChecksum = ParameterChecksum;
        this.VendorId          = VendorId;
        this.DeviceId          = DeviceId;
        this.FunctionId        = FunctionId;
    }

    public uint ParameterChecksum { get; init; }
    public ushort VendorId { get; init; }
    public uint DeviceId { get; init; }
    public ushort FunctionId { get; init; }

    /// <summary>
    /// Outputs follow the constructor's order; the two uint and two ushort fields can be swapped
    /// without a compile error if either order changes.
    /// </summary>
    public void Deconstruct(out uint ParameterChecksum, out ushort VendorId, out uint DeviceId, out ushort FunctionId)
    {
        ParameterChecksum = this.ParameterChecksum;
        VendorId          = this.VendorId;
        DeviceId          = this.DeviceId;
        FunctionId        = this.FunctionId;
    }
}
