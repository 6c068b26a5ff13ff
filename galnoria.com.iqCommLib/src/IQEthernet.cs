/*
 * Carries iqInterface/iqLink frames over TCP as one ITransmitComm implementation. SendRecv adds
 * the length and channel/checksum header to a command payload, writes it, and reads back a
 * length-prefixed reply. It then checks the checksum, error flag, channel and command echo, and
 * returns the bytes after the three header bytes. SendRawData and SendRecvRawData skip that
 * framing. The constructor only prepares an unconnected client, so Connect must run before any
 * exchange; Connect replaces the shared _tcpClient, and the send and receive methods use whichever
 * client it currently holds.
 */
using System.Net.Sockets;

namespace galnoria.com.IQCommLib;

public class IQEthernet : ITransmitComm
{
    /// <summary>
    /// Replaced on each Connect call; Disconnect closes it without replacing it, so a later
    /// exchange needs another Connect.
    /// </summary>
    private TcpClient _tcpClient;
    private string _ipAddress;
    private int _ipPort;

    /// <summary>
    /// Built from the stored fields, so it is available before connecting and matches the text
    /// Connect returns.
    /// </summary>
    public string ConnectionString
    {
        get =>
            $"{_ipAddress}:{_ipPort}";
    }
    
    #region Communication methods
    public IQEthernet(string ipAddress, int ipPort)
    {
        _tcpClient = new TcpClient();
        _ipAddress = ipAddress;
        _ipPort = ipPort;
        // These timeouts apply to this first client. Connect sets the same values on each new
        // TcpClient it creates.
        _tcpClient.ReceiveTimeout = 1000;
        _tcpClient.SendTimeout = 1000;
        _tcpClient.NoDelay = true;
    }
    
    public void ClearBuffer()
    {
        if (_tcpClient == null)
        {
            return;
        }

        // Reads and discards whatever is already buffered, checking again because more may have
        // arrived meanwhile; it does not wait for bytes that have not yet arrived.
        while (_tcpClient is { Available: > 0 })
        {
            byte[] recvBuf = new byte[_tcpClient.Available];
            
            //Synhronous reading
            _tcpClient.GetStream().ReadExactly(recvBuf);
        }
    }
    
    /// <summary>
    /// The header is inserted into the caller's transmitData list itself, so that list grows by two
    /// bytes and holds the sent frame afterwards.
    /// </summary>
    public List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData)
    {
        // The channel goes in first and the count is taken after it, so the length byte counts
        // channel, command and data but not itself: command 0x12 with data 0x03 becomes [3,
        // channel, 0x12, 0x03].
        transmitData.Insert(0, (byte) channel);
        transmitData.Insert(0, Convert.ToByte(transmitData.Count)); 
        // The 6-bit checksum is computed over the whole frame while byte 1 still holds only the
        // channel value, then ORed into that byte; the reply is checked the same way below.
        transmitData[1] = Convert.ToByte(transmitData[1] | IQComport.get6bitChecksum(transmitData.ToArray()));
        // After the two inserts the command sits at index 2; it is kept to match the 0x80-flagged
        // echo in the reply.
        byte command = transmitData[2];
        
        _tcpClient.GetStream().Write(transmitData.ToArray(),0, transmitData.Count);
        // The first reply byte counts the bytes that follow; ReadByte gives -1 when the connection
        // has ended.
        int recvLen = _tcpClient.GetStream().ReadByte();
        
        if (recvLen < 0)
        {
            throw new Exception("the end of the stream has been read");
        }
        else if (recvLen < 2)
        {
            // A length of 0 or 1 cannot hold channel and command, so buffered input is discarded
            // for about 5 ms before a TimeoutException is thrown.
            DateTime now = DateTime.Now;
            while ((DateTime.Now - now).TotalMilliseconds < 5)
            {
                ClearBuffer();
            }
            throw new TimeoutException("Continue with next packet");
        }
        
        //Read received value
        byte[] recvBuf = new byte[1+recvLen];
        // Index 0 holds the length again, giving the buffer the same layout as the request frame
        // so checksum input and byte positions line up.
        recvBuf[0] = Convert.ToByte(recvLen);
        //Synchronous reading
        int totalRecvLen = _tcpClient.GetStream().Read(recvBuf, 1, recvLen);
        while (totalRecvLen < recvLen)
        {
            int readLen = _tcpClient.GetStream().Read(recvBuf, totalRecvLen + 1, recvLen - totalRecvLen);
            if (readLen == 0)
                throw new Exception("the end of the stream has been read");
            totalRecvLen += readLen;
        }

        //Compare checksum
        if ((byte)(recvBuf[1] & 0x3F) != IQComport.get6bitChecksum(recvBuf))
            throw new IQCommException("response checksum error");

        //Split received data in ready format
        if ((recvBuf[1] & 0xC0) == 0x00)
        {
            //General header
            string additionalMessage = "";

            // Cached ISDU failure layout: byte 4 selects read (0x01) or write, bytes 5-6 hold the
            // index and bytes 8-9 the error code, both high byte first, and byte 7 holds the
            // subindex.
            if (recvBuf[3] == 0x56) //ISDU cached
            {
                string operation = recvBuf[4] == 0x01 ? "read" : "write";
                UInt16 Index = (ushort)(((recvBuf[5] << 8) & 0xFF00) + recvBuf[6]);
                byte Subindex = recvBuf[7];
                UInt16 ErrCode = (ushort)(((recvBuf[8] << 8) & 0xFF00) + recvBuf[9]);
                throw new IQCommException((UInt16)ErrCode, "ISDU " + operation + ", index: " + Index + ", subindex: " + Subindex +
                                                 " cached operation failed" +
                                                 "with 0x" + string.Format("{0:X04}", (UInt16)ErrCode));
            }
            else
            {
                //Decode known IO-Link Comm error
                UInt16 ErrCode = (ushort)(((recvBuf[3] << 8) & 0xFF00) + recvBuf[4]);
                // Bytes 3-4 give the error code high byte first, so 0x15, 0x01 yields 0x1501;
                // codes missing from the table leave empty parentheses in the message.
                if (IQCommErrorCodes.description.ContainsKey(ErrCode))
                {
                    additionalMessage += IQCommErrorCodes.description[ErrCode];
                }

                throw new IQCommException(ErrCode,
                    "IQ comm error 0x" + string.Format("{0:X04}", (UInt16)ErrCode) + " (" + additionalMessage + ")");
            }
        }
        
        // An error-free reply must carry, in the top two bits of byte 1, the same value as the
        // channel of the request.
        if ((recvBuf[1] & 0xC0) != (byte)channel)
            throw new IQCommException("iq comm channel is not confirmed within response");
        //Compare received values
        if (recvBuf[2] != (byte)(0X80 | command))
            throw new IQCommException("IQI command confirmation is absent");// too fast requests, need to wait until previous request is timeouted

        byte[] response = recvBuf;
        // Skips the length, channel/checksum and command echo; with a length byte of 5 the buffer
        // holds 6 bytes and 3 data bytes are returned.
        var recvData = response.ToList().GetRange(3, response.Length - 3);
        return recvData;
    }
    
    public string Connect(bool isDirectMode)
    {
        if (_tcpClient.Connected)
        {
            Disconnect();
        }
        // A fresh TcpClient is created because a closed one cannot be reopened, so the timeouts
        // and NoDelay are set again on it.
        _tcpClient = new TcpClient();
        _tcpClient.ReceiveTimeout = 1000;
        _tcpClient.SendTimeout = 1000;
        _tcpClient.NoDelay = true;
        _tcpClient.Connect(_ipAddress, _ipPort);
        
        return $"{_ipAddress}:{_ipPort}";
    }
    
    public void Disconnect()
    {
        // Both directions are shut down before Close releases the socket.
        _tcpClient.Client.Shutdown(SocketShutdown.Both);
        _tcpClient.Close();
    }

    public void SendRawData(List<byte> transmitData)
    {
        // Bytes are written exactly as given, with no length, channel or checksum added, and
        // nothing is read back.
        _tcpClient.GetStream().Write(transmitData.ToArray(),0, transmitData.Count);
    }
    
    public List<byte> SendRecvRawData(List<byte> transmitData)
    {
        _tcpClient.GetStream().Write(transmitData.ToArray(),0, transmitData.Count);
        // Only the first reply byte is treated as a length; it is left out of the returned list,
        // and no checksum or header check is made. A length of 0 returns an empty list.
        int recvLen = _tcpClient.GetStream().ReadByte();
        
        if (recvLen < 0)
        {
            throw new Exception("the end of the stream has been read");
        }
        
        //Read received value
        byte[] result = new byte[recvLen];
        //Synchronous reading
        int totalRecvLen = _tcpClient.GetStream().Read(result, 0, recvLen);
        while (totalRecvLen < recvLen)
        {
            int readLen = _tcpClient.GetStream().Read(result, totalRecvLen, recvLen - totalRecvLen);
            if (readLen == 0)
                throw new Exception("the end of the stream has been read");
            totalRecvLen += readLen;
        }

        return result.ToList();
    }
    #endregion
}
