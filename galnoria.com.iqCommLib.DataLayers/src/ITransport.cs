/*
 * A disposable byte channel that is opened, sent whole frames and read by exact byte counts.
 */
using System;

namespace galnoria.com.iqCommLib.DataLayers
{
    public interface ITransport:IDisposable
    {
        void Open();
        void Close();
        bool IsOpen();

        void Send(byte[] data);
        byte[]? ReadExact(int quantity);
    }
}
