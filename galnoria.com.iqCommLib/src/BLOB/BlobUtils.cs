/*
 * Defines the codes of the one-byte BLOB block header, a function code and a subfunction code.
 * Several names share a value, so comparisons cannot tell BLOB_Abort, BLOB_Start and BLOB_Finish
 * apart, since all three are 0x0F.
 */
using galnoria.com.IQCommLib;

namespace galnoria.com.IQCommLib.BLOB
{
    enum BlobHeaderFunctions : byte
    {
        BLOB_Info_Read = 0x01, //BLOB_Info_Read and BLOB_Info_Write has the same code
        BLOB_Info_Write = 0x01,
        BLOB_Segment = 0x02,
        BLOB_Last = 0x03,
        BLOB_CRC = 0x04,
        BLOB_Abort = 0x0F, //BLOB_Abort and BLOB_Start and BLOB_Finish has the same code
        BLOB_Start = 0x0F,
        BLOB_Finish = 0x0F
    }

    /// <summary>
    /// Subfunction doubles as the 4-bit flow-control counter: casting a counter of 0 to 15 gives
    /// BLOB_FlowControl0 to F. Some of these share values with named subfunctions, for example 0x01
    /// is also BLOB_Start and BLOB_Info_Write.
    /// </summary>
    enum BlobHeaderSubfunctions : byte
    {
        BLOB_Info_Read = 0x00,
        BLOB_Info_Write = 0x01,
        BLOB_Last = 0x00,
        BLOB_CRC = 0x00,
        BLOB_Abort = 0x00, //BLOB_Abort and BLOB_Last has the same code

        BLOB_Start = 0x01,
        BLOB_Finish = BLOB_Start + 1,
        BLOB_FlowControl0 = 0x00,
        BLOB_FlowControl1 = BLOB_FlowControl0 + 1,
        BLOB_FlowControl2 = BLOB_FlowControl0 + 2,
        BLOB_FlowControl3 = BLOB_FlowControl0 + 3,
        BLOB_FlowControl4 = BLOB_FlowControl0 + 4,
        BLOB_FlowControl5 = BLOB_FlowControl0 + 5,
        BLOB_FlowControl6 = BLOB_FlowControl0 + 6,
        BLOB_FlowControl7 = BLOB_FlowControl0 + 7,
        BLOB_FlowControl8 = BLOB_FlowControl0 + 8,
        BLOB_FlowControl9 = BLOB_FlowControl0 + 9,
        BLOB_FlowControlA = BLOB_FlowControl0 + 10,
        BLOB_FlowControlB = BLOB_FlowControl0 + 11,
        BLOB_FlowControlC = BLOB_FlowControl0 + 12,
        BLOB_FlowControlD = BLOB_FlowControl0 + 13,
        BLOB_FlowControlE = BLOB_FlowControl0 + 14,
        BLOB_FlowControlF = BLOB_FlowControl0 + 15
    }

    /// <summary>
    /// Three levels numbered 0 to 2, where 0 means disabled.
    /// </summary>
    public enum IsduCacheLevel
    {
        Disable = 0x00,
        Level1 = 0x01,
        Level2 = 0x02
    }
}
