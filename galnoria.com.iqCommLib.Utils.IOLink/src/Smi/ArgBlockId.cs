/*
 * Names the 16-bit ArgBlock identifiers that SmiCodec writes at the start of each ArgBlock and
 * compares against replies, including JobError for failure replies and VoidBlock as the expected
 * reply of write requests.
 */
namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>Identifiers of the SMI ArgBlocks.</summary>
    public enum ArgBlockId : ushort
    {
        MasterIdent = 0x0001,
        PDIn = 0x1001,
        PDOut = 0x1002,
        PDInOut = 0x1003,
        PDInIQ = 0x1FFE,
        PDOutIQ = 0x1FFF,
        OnRequestData = 0x3000,
        OnRequestDataIndex = 0x3001,
        DsData = 0x7000,
        DeviceParBatch = 0x7001,
        IndexList = 0x7002,
        PortPowerOffOn = 0x7003,
        PortConfigList = 0x8000,
        PortStatusList = 0x9000,
        DeviceEvent = 0xA000,
        PortEvent = 0xA001,
        VoidBlock = 0xFFF0,
        JobError = 0xFFFF,
    }
}
