/*
 * Holds one ISDU request: index and subindex, set only at construction or initialization. Data is
 * null when no bytes are given, as for the payload-less requests in BlobBuffering.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace galnoria.com.iqCommLib.DataTypes
{
    public class IsduObject
    {
        public ushort Index { get; init; }
        public byte Subindex { get; init; }
        public List<byte> Data { get; init; }
        public IsduObject(ushort index, byte subindex, List<byte>? data = null)
        {
            this.Index = index;
            this.Subindex = subindex;
            this.Data = data;
        }
    }
}
