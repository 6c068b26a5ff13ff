/*
 * Synchronous serial transport to the IQ interface over SerialPort, configured from IQSettings.
 * Connect opens a fixed port, or in "auto" mode tries each system port in turn until one opens
 * and, outside direct mode, answers a firmware version read. SendRecv wraps data in a LegacyFrame,
 * reads a length-prefixed reply and parses it, while the raw variants skip framing. A lock object
 * serialises opening, closing and each exchange, and every exchange discards buffered bytes first
 * so leftovers are not read as a reply.
 */
using System.IO.Ports;
using System.Linq;

namespace galnoria.com.IQCommLib;

public class IQComport : ITransmitComm
{
    object SyncObj = new object();
    SerialPort? serialPort;

    public IQSettings IQSettings = new IQSettings();

    public static readonly int[] ComBaudrates = [115200];

    public string? ConnectedSerialPort => serialPort?.PortName;

    // ***************************** ITransmitComm **********************

    public List<string> getComports()
    {
        List<string> lst = new List<string>(SerialPort.GetPortNames());
        // "auto" is added before sorting, so its place in the returned list depends on the port
        // names around it.
        lst.Insert(0, IQSettings.AutoPort);
        lst.Sort();
        return lst;
    }

    public void openComport(string port)
    {
        lock (SyncObj)
        {
            try
            {
                serialPort = new SerialPort(
                    port,
                    baudRate: IQSettings.Baudrate,
                    parity: Parity.None,
                    dataBits: 8,
                    stopBits: StopBits.One
                    );
                    
                // Blocking reads and writes raise TimeoutException after CommTimeoutMS, which is
                // 500 ms by default.
                serialPort.ReadTimeout = IQSettings.CommTimeoutMS;
                serialPort.WriteTimeout = IQSettings.CommTimeoutMS;
                serialPort.Open();
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (System.Exception)
            {
                // On any failure the field is cleared, so ConnectedSerialPort reports null and the
                // send methods refuse to run.
                serialPort = null;
                throw;
            }
        }
    }

    public void closeComport()
    {
        lock (SyncObj)
        {
            if (serialPort != null)
            {
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                serialPort.Close();
                serialPort = null;
            }
        }
    }

    public string Connect(bool isDirectMode)
    {
        // Auto mode sets Comport to each candidate and recurses into the fixed-port branch.
        // Comport is reset to "auto" after every attempt, whether it worked or failed, so the port
        // that worked is only returned, not stored.
        if (IQSettings.Comport == IQSettings.AutoPort)
        {
            foreach (var port in SerialPort.GetPortNames())
            {
                try
                {
                    IQSettings.Comport = port;
                    Connect(isDirectMode);
                    IQSettings.Comport = IQSettings.AutoPort;
                    return port;
                }
                catch (System.Exception)
                {
                    IQSettings.Comport = IQSettings.AutoPort;
                }
            }
            // Reached when the system lists no ports or every attempt failed.
            throw new IQCommException("IQ Interface not found");
        }
        else // Check device connection with fixed port
        {
            try
            {
                openComport(IQSettings.Comport);
                if (!isDirectMode)
                    ProtocolCommunicator.ReadFirmwareVersion(this);
                return IQSettings.Comport;
            }
            catch (System.Exception ex)
            {
                // The port is closed before the error is wrapped, so a failed attempt does not
                // leave it open for the next candidate.
                closeComport();
                throw new IQCommException("IQ Interface can not be connected" + " " + "to the port " + IQSettings.Comport + ": " + ex.Message);
            };
        }
    }

    public void Disconnect()
    {
        lock (SyncObj)
        {
            // closeComport takes the same lock again; Monitor locks are reentrant, so this does
            // not deadlock.
            closeComport();
        }
    }

    // Main function to communicate with the IQ Interface
    public List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData)
    {
        if (serialPort is null)
            throw new NullReferenceException("Serial port is not initialized");

        lock (SyncObj)
        {
            // Form message for sending
            byte[] command = LegacyFrame.Build(channel, transmitData);

            // Send data to the interface
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            serialPort.Write(command, 0, command.Length);

            // Receive reply
            int replyLength = serialPort.ReadByte();
            if (replyLength < 0)
                throw new IQCommException("The end of the stream has been read");

            // The buffer holds the length byte plus replyLength following bytes; a length of 6
            // gives a 7-byte buffer with data at offsets 1 to 6.
            byte[] reply = new byte[replyLength + 1];
            reply[0] = System.Convert.ToByte(replyLength);

            // Receive all bytes
            int bytesRead = serialPort.Read(reply, 1, replyLength);
            while (bytesRead < replyLength)
            {
                // Read can return fewer bytes than requested, so the loop continues at bytesRead +
                // 1, past the length byte, until all bytes arrive; a stalled port ends in
                // TimeoutException.
                bytesRead += serialPort.Read(reply, bytesRead + 1, replyLength - bytesRead);
            }
            return LegacyFrame.Parse(reply, channel, command[2]);
        }
    }

    /// <summary>
    /// Writes bytes without framing and does not wait for a reply.
    /// </summary>
    public void SendRawData(List<byte> transmitData)
    {
        if (serialPort is null)
            throw new NullReferenceException("Serial port is not initialized");
        lock (SyncObj)
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
            serialPort.Write(transmitData.ToArray(), 0, transmitData.Count);
        }
    }

    public List<byte> SendRecvRawData(List<byte> transmitData)
    {
        if (serialPort is null)
            throw new NullReferenceException("Serial port is not initialized");
        List<byte> reply;
        lock (SyncObj)
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            serialPort.Write(transmitData.ToArray(), 0, transmitData.Count);

            int replyLength = serialPort.ReadByte();
            if (replyLength < 0)
                throw new IQCommException("The end of the stream has been read");

            // Unlike SendRecv, the result leaves out the length byte and is not parsed.
            byte[] state = new byte[replyLength];
            int bytesRead = serialPort.Read(state, 0, replyLength);
            while (bytesRead < replyLength)
            {
                bytesRead += serialPort.Read(state, bytesRead, replyLength - bytesRead);
            }

            reply = state.ToList();
        }
        return reply;
    }
    /// <summary>
    /// Requires data[0] to equal the number of bytes after it. It folds seed 0x52 with the top two
    /// bits of data[1] and every byte from data[2] on, then packs the 8-bit result into 6 bits.
    /// </summary>
    public static byte get6bitChecksum(byte[] data)
    {
        byte temp;
        byte res;
        byte chksum = 0x52;
        if (data.Length != data[0] + 1)
        {
            throw new System.ArgumentException("Wrong input data length");
        }

        byte rows = (byte)(data[0] - 1);
        chksum ^= (byte)(data[1] & 0xc0);
        byte i = 2;

        while (rows > 0)
        {
            chksum ^= data[i];
            i++;
            rows--;
        }
        temp = (byte)(chksum ^ (chksum << 4));
        temp ^= (byte)(temp >> 2);
        res = (byte)(chksum ^ (chksum >> 1));
        // Example with data [1, 0xFF]: chksum 0x52 ^ 0xC0 = 0x92, temp 0xB2 then 0x9E, res 0xDB,
        // so the bits combine as 0x10 | 0x08 | 0x04 | 0x01 = 0x1D.
        return (byte)((temp & 0x30) | ((res & 0x40) >> 3) | ((res & 0x10) >> 2) | ((res & 0x04) >> 1) | (res & 0x01));
    }
}
