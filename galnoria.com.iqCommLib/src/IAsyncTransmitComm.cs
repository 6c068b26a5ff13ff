using System.Collections.Generic;
using System.Threading.Tasks;

namespace galnoria.com.IQCommLib
{
    /// <summary>
    /// SendRecvAsync sends data on a thread and continues its own work before the answer is received.
    /// </summary>
    public interface IAsyncTransmitComm
    {
        /// <summary>
        /// Send and receives data. Send array adds complete IO-Link message with header -byte.
        /// <para>
        /// During the test all exceptions are caught and information about those
        /// fields is saved in the counters of the test:
        /// <LI>timeout exception is "noRSPErr";            </LI>
        /// <LI>Checksum exception "cksErr";                </LI>
        /// <LI>WrongChannel exception, response for IQCommand</LI>"rspErr";
        /// </para>
        /// <para>"tmerr" - exception if test application exceed prepensed time for the test operation (1/2 sec) </para>
        /// </summary>
        /// <param name="channel">Communication Channel - byte signed part of the data packet</param>
        /// <param name="transmitData">Data to send</param>
        /// <returns>Response received data within the timeout or raises an exception otherwise</returns>
        Task<List<byte>> SendRecvAsync(IQCommChannel channel, List<byte> transmitData);
    }
}
