/*
 * Carries framed request/response exchanges with an iqInterface or iqLink over TCP. SendRecv adds
 * a length byte and a channel byte that also holds a 6-bit checksum, writes the frame, then reads
 * the length-prefixed reply. It checks the reply's checksum, status, channel and command echo
 * before returning the payload. The client built by the constructor is not connected, so Connect
 * must run before any exchange, and Disconnect shuts the socket down. The raw methods bypass all
 * framing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using galnoria.com.iqCommLib;

namespace galnoria.com.IQCommLib
{
    public class IQEthernet : ITransmitComm
    {
        private TcpClient _tcpClient;
        private string _ipAddress;
        private int _ipPort;

        public string ConnectionString => $"{_ipAddress}:{_ipPort}";

        public IQEthernet(string ipAddress, int ipPort)
        {
            _tcpClient = new TcpClient();
            _ipAddress = ipAddress;
            _ipPort = ipPort;
            // Connect sets the same 1 s timeouts and NoDelay again on its replacement client, so
            // keep both places in step.
            _tcpClient.ReceiveTimeout = 1000;
            _tcpClient.SendTimeout = 1000;
            _tcpClient.NoDelay = true;
        }

        public void ClearBuffer()
        {
            // Reads and drops whatever has already arrived. It loops because more bytes can land
            // while the previous batch is being read.
            while (_tcpClient != null && _tcpClient.Available > 0)
            {
                byte[] discarded = new byte[_tcpClient.Available];
                _tcpClient.GetStream().ReadExactly(discarded);
            }
        }

        public List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData)
        {
            // Both inserts act on the caller's list, which is changed in place. A command with two
            // data bytes becomes [4, channel, cmd, a, b]. The count is taken after the channel is
            // inserted, so it counts every byte that follows it.
            transmitData.Insert(0, (byte)channel);
            transmitData.Insert(0, Convert.ToByte(transmitData.Count));
            // The checksum from get6bitChecksum is ORed into the low six bits of the channel byte,
            // whose top two bits hold the channel. The response checks below rely on the same
            // split.
            transmitData[1] = Convert.ToByte(transmitData[1] | IQComport.get6bitChecksum(transmitData.ToArray()));
            byte command = transmitData[2];
            _tcpClient.GetStream().Write(transmitData.ToArray(), 0, transmitData.Count);
            int length;
            if ((length = _tcpClient.GetStream().ReadByte()) < 0)
                throw new Exception("the end of the stream has been read");
            // A reply shorter than two bytes has no status byte. The input is drained for about 5
            // ms, and a TimeoutException tells the caller to continue with the next packet.
            if (length < 2)
            {
                DateTime now;
                for (now = DateTime.Now; (DateTime.Now - now).TotalMilliseconds < 5.0;)
                    ClearBuffer();
                throw new TimeoutException("Continue with next packet");
            }
            // buffer[0] keeps the length byte, so the checksum below is computed over the whole
            // frame, including its count.
            byte[] buffer = new byte[1 + length];
            buffer[0] = Convert.ToByte(length);
            int bytesRead = _tcpClient.GetStream().Read(buffer, 1, length);
            while (bytesRead < length)
            {
                int chunk = _tcpClient.GetStream().Read(buffer, bytesRead + 1, length - bytesRead);
                if (chunk == 0)
                    throw new Exception("the end of the stream has been read");
                bytesRead += chunk;
            }
            if ((byte)((uint)buffer[1] & 63U) != IQComport.get6bitChecksum(buffer))
                throw new IQCommException("response checksum error");
            // Status bits that are both zero mean an error reply. If byte 3 is 86, the reply
            // reports a failed cached ISDU operation: big-endian index at bytes 5-6, subindex at
            // byte 7 and error code at bytes 8-9. Otherwise bytes 3-4 form a big-endian error
            // code, described through IQCommErrorCodes when the code is known.
            if ((buffer[1] & 192) == 0)
            {
                string description = "";
                if (buffer[3] == (byte)86)
                {
                    string operation = buffer[4] == (byte)1 ? "read" : "write";
                    ushort index = (ushort)((int)buffer[5] << 8 & 65280 | (int)buffer[6]);
                    byte subIndex = buffer[7];
                    ushort errorCode = (ushort)((int)buffer[8] << 8 & 65280 | (int)buffer[9]);
                    throw new IQCommException(errorCode, "ISDU " + operation + ", index: " + string.Format("{0}", index.ToString()) + ", subindex: " + string.Format("{0}", subIndex.ToString()) + " cached operation failed" + $"with 0x{string.Format("{0:X04}", errorCode)}");
                }
                ushort val;
                if (IQCommErrorCodes.description.ContainsKey(val = (ushort)((int)buffer[3] << 8 & 65280 | (int)buffer[4])))
                    description += IQCommErrorCodes.description[val];
                throw new IQCommException(val, "IQ comm error 0x" + string.Format("{0:X04}", val) + " (" + description + ")");
            }
            if ((buffer[1] & 192) != (byte)channel)
                throw new IQCommException("iq comm channel is not confirmed within response");
            // The device echoes the command with bit 7 set, so command 0x12 must come back as
            // 0x92.
            if ((int)buffer[2] != (128 | (int)command))
                throw new IQCommException("IQI command confirmation is absent");
            // Drops the length, status/channel and echo bytes and returns only the response data.
            return ((IEnumerable<byte>)buffer).ToList<byte>().GetRange(3, buffer.Length - 3);
        }

        public string Connect(bool isDirectMode)
        {
            // A closed TcpClient cannot be reused, so every connect builds a new one.
            if (_tcpClient.Connected)
                Disconnect();
            _tcpClient = new TcpClient();
            _tcpClient.ReceiveTimeout = 1000;
            _tcpClient.SendTimeout = 1000;
            _tcpClient.NoDelay = true;
            _tcpClient.Connect(_ipAddress, _ipPort);
            return $"{_ipAddress}:{_ipPort}";
        }

        public void Disconnect()
        {
            _tcpClient.Client.Shutdown(SocketShutdown.Both);
            _tcpClient.Close();
        }

        public void SendRawData(List<byte> transmitData) => _tcpClient.GetStream().Write(transmitData.ToArray(), 0, transmitData.Count);

        /// <summary>
        /// Unframed exchange: the first byte read is the count of the bytes that follow. Only those
        /// bytes are returned, with no checksum, channel or echo checks.
        /// </summary>
        public List<byte> SendRecvRawData(List<byte> transmitData)
        {
            _tcpClient.GetStream().Write(transmitData.ToArray(), 0, transmitData.Count);
            int length;
            if ((length = _tcpClient.GetStream().ReadByte()) < 0)
                throw new Exception("the end of the stream has been read");
            byte[] buffer = new byte[length];
            int bytesRead = _tcpClient.GetStream().Read(buffer, 0, length);
            while (bytesRead < length)
            {
                int chunk = _tcpClient.GetStream().Read(buffer, bytesRead, length - bytesRead);
                if (chunk == 0)
                    throw new Exception("the end of the stream has been read");
                bytesRead += chunk;
            }
            return ((IEnumerable<byte>)buffer).ToList<byte>();
        }
    }
}
