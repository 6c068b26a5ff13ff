/*
 * Command byte values, grouped by high nibble 0x1 to 0x4 plus 0x7D and 0xFD. WriteDM and ReadDM
 * differ only in the top bit, and each OD request code is directly followed by its response code.
 */
namespace galnoria.com.IQCommLib
{
    public enum IQCommand
    {
        WriteIQPar = 0x11,
        ReadIQPar = 0x12,
        IQCOMM_IOL_POWER = 0x13,
        SetOperMode = 0x21,
        GetMstStatus = 0x22,
        SetPDOut = 0x23,
        ODWriteReq = 0x24,
        ODWriteRsp = 0x25,
        ODReadReq = 0x26,
        ODReadRsp = 0x27,
        GetEvent = 0x28,
        ODWriteCashedReq = 0x29,
        FastProcessingIsdu = 0x2A,
        MST_IQCOMM_REQUEST_BUFFERED_ISDU = 0x30,
        GetDevStatus = 0x31,
        SetPDIn = 0x32,
        GetODReq = 0x33,
        SendEvent = 0x34,
        AddISDU = 0x35,
        RemoveISDU = 0x36,
        RemoveAllISDU = 0x37,
        GetISDUVal = 0x38,
        SetISDUVal = 0x39,
        GetISDU = 0x3A,
        GetTrace = 0x42,
        WriteDM = 0x7D,
        ReadDM = 0xFD,
    }
}
