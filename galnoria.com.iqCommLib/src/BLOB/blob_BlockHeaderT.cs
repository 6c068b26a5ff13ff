/*
 * Splits a header byte into a function code in the high four bits and a subfunction in the low
 * four, and packs them back; 0x35 gives function 3 and subfunction 5.
 */
namespace galnoria.com.IQCommLib.BLOB;

internal struct blob_BlockHeaderT
{
    public BlobHeaderFunctions ucFunction;
    public BlobHeaderSubfunctions ucSubFunction;

    public blob_BlockHeaderT(byte value)
    {
        ucFunction = (BlobHeaderFunctions)(value >> 4);
        ucSubFunction = (BlobHeaderSubfunctions)(value & 0x0F);
    }

    public byte GetValue()
    {
        return (byte)(((byte)ucFunction << 4) + ((byte)ucSubFunction & 0x0F));
    }
}
