namespace galnoria.com.IQCommLib.BLOB
{
    /// <summary>
    /// Block header decoded from a downloaded IODD BLOB payload.
    /// </summary>
    internal struct blob_BlockHeaderT
    {
        public BlobHeaderFunctions ucFunction;
        public BlobHeaderSubfunctions ucSubFunction;

        public blob_BlockHeaderT(byte value)
        {
            // The high nibble is the function and the low nibble the subfunction. Example: 0x35
            // gives function 3, subfunction 5.
            ucFunction = (BlobHeaderFunctions)(value >> 4);
            ucSubFunction = (BlobHeaderSubfunctions)(value & 0x0F);
        }

        /// <summary>
        /// Rebuilds the byte from the two nibbles. A function value above 15 is cut off by the byte
        /// cast.
        /// </summary>
        public byte GetValue() => (byte)(((byte)ucFunction << 4) + ((byte)ucSubFunction & 0x0F));
    }
}
