/*
 * Declares an asynchronous send and receive of one byte list over a chosen IQ channel.
 */
using galnoria.com.IQCommLib;

namespace galnoria.com.IQCommLib
{

    public interface IAsyncTransmitComm
    {
        Task<List<byte>> SendRecvAsync(IQCommChannel channel, List<byte> transmitData);

    }
}
