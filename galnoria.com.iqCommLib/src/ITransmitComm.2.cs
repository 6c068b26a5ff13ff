/*
 * Declares the synchronous link: connect, which returns a string, and disconnect, then send and
 * receive tagged with an IQ channel, and raw sends with or without reading a reply.
 */
using galnoria.com.IQCommLib;

namespace galnoria.com.IQCommLib
{
    public interface ITransmitComm
    {
        string Connect(bool isDirectMode);
        void Disconnect();

        List<byte>     SendRecv(IQCommChannel channel, List<byte> transmitData);

        void      SendRawData(List<byte> transmitData);
        
        List<byte> SendRecvRawData(List<byte> transmitData);

    }
}
