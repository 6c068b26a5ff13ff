using System.Collections.Generic;

namespace galnoria.com.IQCommLib
{
    /// <summary>
    /// Interface implements communication protocol. It can be USB, Uart or Serial port etc.
    /// </summary>
    public interface ITransmitComm
    {
        /// <summary>
        /// Try to connect to the IQ-Link Communication module
        /// </summary>
        /// <param name="isDirectMode">If true, start communication in Direct Mode</param>
        /// <returns>empty string on success, otherwise communication port not opened</returns>
        string Connect(bool isDirectMode);

        /// <summary>
        /// Close IQ-Information Interface
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Send and receives data. Send array adds complete IO-Link message with header -byte.
        /// Response belongs to the same Communication channel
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
        List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData);

        /// <summary>
        /// Send data packets as it is - without IQ-Link data packets wrapper (header byte, response)
        /// </summary>
        /// <param name="transmitData">raw data packet</param>
        void SendRawData(List<byte> transmitData);

        /// <summary>
        /// Send only data packet as it is and receive data response from the device.
        /// It is possible only in RAW data transmit mode. Don't use that function in the conventional IQ-Link call.
        /// </summary>
        /// <param name="transmitData">raw data packet</param>
        /// <returns>response as is with raw bytes</returns>
        List<byte> SendRecvRawData(List<byte> transmitData);
    }
}
