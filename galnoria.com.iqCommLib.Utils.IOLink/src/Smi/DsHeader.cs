/*
 * Immutable record holding four identifiers: a parameter checksum plus vendor, device and function
 * IDs.
 */
using System.Buffers.Binary;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;

public sealed record DsHeader(uint ParameterChecksum, ushort VendorId, uint DeviceId, ushort FunctionId);
