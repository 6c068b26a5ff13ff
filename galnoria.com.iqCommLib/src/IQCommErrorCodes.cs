/*
 * Maps 16-bit error codes to readable text in a static dictionary that is filled once, before the
 * class is first used. The high byte groups the codes: 0x12 serial link and commands, 0x13
 * bootloader, 0x14 fast download, 0x15 IQ parameters, 0x16 master and 0x17 device and ISDU errors.
 */
namespace galnoria.com.IQCommLib;

public static class IQCommErrorCodes
{
    /// <summary>
    /// The indexer throws KeyNotFoundException for a code that is not listed, so lookups of codes
    /// taken from replies need TryGetValue or ContainsKey.
    /// </summary>
    public static Dictionary<ushort, string> description = [];
    /// <summary>
    /// The static constructor runs once, before the first access to description.
    /// </summary>
    static IQCommErrorCodes()
    {
        description.Add(0x1201, "RS232 interbyte timeout");
        description.Add(0x1202, "SSP interbyte timeout");
        description.Add(0x1203, "checksum error");
        description.Add(0x1204, "unknown knight rider command");
        description.Add(0x1205, "illegal knight rider command data");
        description.Add(0x1207, "Device locked, send unlock command first");
        description.Add(0x1301, "bootloader error (no details)");
        description.Add(0x1401, "fast download answer interbyte timeout (1 msec)");
        description.Add(0x1402, "fast download answer in process");
        description.Add(0x1501, "iq parameter does not exist");
        description.Add(0x1502, "iq parameter access denied");
        description.Add(0x1503, "iq parameter value out of range");
        description.Add(0x1504, "ISDU cached operation failed");
        description.Add(0x1601, "master appl state conflict");
        description.Add(0x1602, "wrong data length");
        description.Add(0x1603, "no such master iq command");
        description.Add(0x1650, "unexpected behaviour");
        description.Add(0x1651, "not implemented");
        description.Add(0x1652, "isdu buffer is full");
        description.Add(0x1653, "isdu already executing");
        description.Add(0x1654, "cashed isdu responsed with error");
        description.Add(0x1701, "device appl state conflict");
        // 0x1602 and 0x1702 share the same text; only the high byte tells a master error from a
        // device error.
        description.Add(0x1702, "wrong data length");
        description.Add(0x1703, "no such device iq command");
        description.Add(0x1704, "ISDU internal error");
        description.Add(0x1705, "ISDU does not exist");
        description.Add(0x1706, "ISDU is locked");
        description.Add(0x1707, "ISDU access denied");
        description.Add(0x1708, "ISDU subindex is not available");
        description.Add(0x1709, "ISDU value out of range");
        description.Add(0x170A, "ISDU length underrun");
        description.Add(0x170B, "ISDU length overrun");
        description.Add(0x170C, "ISDU value underrun");
        description.Add(0x170D, "ISDU value overrun");
        description.Add(0x170E, "ISDU is unavaliable");
        description.Add(0x170F, "ISDU is temporary unavaliable");
        description.Add(0x1710, "ISDU inconsistent set");
    }
}
