/*
 * Provides the synchronous serial transport for the IQ Interface together with the small types the
 * protocol layer exchanges. These cover connection settings, master and device status flags,
 * object-dictionary requests, IO-Link events and an exception carrying a numeric error code.
 * IQComport opens a SerialPort from IQSettings and, unless in direct mode, probes it by reading
 * the firmware version. It then frames each exchange with Build and Parse. Port operations run
 * under one lock object, so requests from several threads do not interleave on the wire. A
 * response on the wire is a length byte followed by that many payload bytes.
 */
using System.Linq;
using System.IO.Ports;
using static galnoria.com.IQCommLib.LegacyFrame;

namespace galnoria.com.IQCommLib;

/// <summary>
/// Clone is a shallow MemberwiseClone; since every field is an int or an immutable string, the copy
/// shares nothing mutable with the original.
/// </summary>
public class IQSettings : ICloneable
{
    /// <summary>
    /// Sentinel value for Comport that makes Connect try every detected port instead of one.
    /// </summary>
    public const string AutoPort = "auto";

    public string Comport
    {
        get { return comport; }
        set { comport = value; }
    }
    public int Baudrate
    {
        get { return baudrate; }
        set { baudrate = value; }
    }

    public object Clone()
    {
        return MemberwiseClone();
    }


    private string comport = AutoPort;
    private int baudrate = 115200;
    /// <summary>
    /// Applied by openComport as both the read and the write timeout of the serial port.
    /// </summary>
    public int CommTimeoutMS = 500;
    public int StatusTimerTickMS = 50;
    public int RequestTimeoutMS = 1000;
}

public class IQMstStatus
{
    public IQMstState state;
    public bool isPDOutInvalid;
    public bool isPDInInvalid;
    public bool isEvent;
    public bool isODActive;
    public bool isNewPDOutSet;
}

public class IQMstStatus2 : IQMstStatus
{
    public bool IsIsduCaching;
    public bool IsIsduCacheEmpty;
}

public class IQDevStatus
{
    public IQDevState state;
    public bool isPDOutInvalid;
    public bool isPDInInvalid;
    public bool isEvent;
    public bool isODReq;
    public bool isNewPDInSet;
}

public class IQODRequest
{
    public IQODReqType Type = IQODReqType.Read;
    public ushort Index;
    public byte SubIndex;
    public List<byte> Data = new List<byte>();
    public ushort Error;
}

public class IOLEvent
{
    public IOLEventInstance Instance;
    public IOLEventSource Source;
    public IOLEventType Type = IOLEventType.Notification;
    public IOLEventMode Mode = IOLEventMode.SingleShot;
    public ushort Code;

    public override string ToString()
    {
        return Instance + ", " + Source + ", " + Type + ", " + Mode + ", Code " + $"{Code:X04}";
    }

    /// <summary>
    /// Decodes a three-byte event. In the first byte, bits 2-0 give the instance, bit 3 the source,
    /// bits 5-4 the type and bits 7-6 the mode, each cast without shifting; bytes 1-2 form a
    /// big-endian code. Example: {0x93, 0x18, 0x00} yields instance 3, source 0x00, type 0x10, mode
    /// 0x80 and code 0x1800. Fewer than three bytes throws ArgumentOutOfRangeException.
    /// </summary>
    public void parse(List<byte> _event)
    {
        var flags = _event[0];
        var inst = flags & 0x07;
        if (inst == 0 || inst > 4)
        {
            Instance = IOLEventInstance.Unknown;
        }
        else
        {
            Instance = (IOLEventInstance)inst;
        }

        Source = (IOLEventSource)(flags & 0x08);
        Type = (IOLEventType)(flags & 0x30);
        Mode = (IOLEventMode)(flags & 0xC0);
        Code = (ushort)(_event[1] * 256 + _event[2]);
    }

    /// <summary>
    /// Reverses parse by OR-ing the already positioned flag values into one byte, then appending
    /// the code high byte first.
    /// </summary>
    public List<byte> pack()
    {
        var address = (byte)((byte)Instance | (byte)Source | (byte)Type | (byte)Mode);

        var packedEvent = new List<byte>();
        packedEvent.Add(address);
        // Index 1 of GetBytes is the high byte only on little-endian hosts, which keeps the output
        // big-endian as parse reads it.
        packedEvent.Add(BitConverter.GetBytes(Code)[1]);
        packedEvent.Add(BitConverter.GetBytes(Code)[0]);
        return packedEvent;
    }
}

public class IQCommException : Exception
{
    public IQCommException()
        : base()
    {
    }
    public IQCommException(string message) : base(message)
    {
    }

    public IQCommException(ushort errCode, string message) : base(message)
    {
        ErrCode = errCode;
    }

    /// <summary>
    /// Stays 0 when one of the message-only constructors was used.
    /// </summary>
    public ushort ErrCode;
}

public class IQComport : ITransmitComm
{
    /// <summary>
    /// Guards the port field and each write-then-read sequence so one response cannot be mixed with
    /// another request.
    /// </summary>
    object SyncObj = new object();
    public IQSettings IQSettings = new IQSettings();
    public static readonly int[] ComBaudrates = new int[1]
    {
            115200
    };
    SerialPort? serialPort;
    public string? ConnectedSerialPort => serialPort?.PortName;

    public IQComport()
    {

    }

    /// <summary>
    /// Get comports list. 
    /// </summary>
    /// <returns>List with comports names.</returns>
    public List<string> getComports()
    {
        var comports = SerialPort.GetPortNames().ToList();
        // Auto is inserted before sorting, so it lands in sort order among the port names rather
        // than necessarily first.
        comports.Insert(0, IQSettings.AutoPort);
        comports.Sort();
        return comports;
    }

    /// <summary>
    /// Open port with chosen port name
    /// </summary>
    /// <param name="port">Port name</param>
    public void openComport(string port)
    {
        lock (SyncObj)
        {
            try
            {
                serialPort = new SerialPort(port, IQSettings.Baudrate, Parity.None, 8, StopBits.One);
                serialPort.ReadTimeout = IQSettings.CommTimeoutMS;
                serialPort.WriteTimeout = IQSettings.CommTimeoutMS;
                serialPort.Open();

                /* Clear all buffers */
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (Exception)
            {
                serialPort = null;
                throw;
            }
        }
    }

    /// <summary>
    /// Close connection to comport
    /// </summary>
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

    /// <summary>
    /// Connect to comport
    /// </summary>
    /// <param name="isDirectMode">Is IO-Link interface in Direct mode</param>
    /// <returns>Name of a connected port</returns>
    /// <exception cref="IQCommException"></exception>
    public string Connect(bool isDirectMode)
    {
        // In auto mode each detected port is tried in turn: it is written into Comport and the
        // method recurses into the specific-port branch. The setting is reset to AutoPort after
        // each attempt, success or not, so the caller learns the working port only from the return
        // value. Failures are swallowed until no port is left.
        if (IQSettings.Comport == IQSettings.AutoPort)
        {
            /* if autoport was chosed */
            foreach (string port in SerialPort.GetPortNames())
            {
                try
                {
                    IQSettings.Comport = port;
                    Connect(isDirectMode);
                    IQSettings.Comport = IQSettings.AutoPort;
                    return port;
                }
                catch (Exception)
                {
                    IQSettings.Comport = IQSettings.AutoPort;
                }
            }

            throw new IQCommException("IQ Interface not found");
        }

        /* if specific port was chosen */
        try
        {
            openComport(IQSettings.Comport);

            /*          IQ modules in Direct mode ignore all commands except IQParGadgetID         */
            if (isDirectMode == false)
            {
                // Acts as a probe: a port that opens but gives no valid reply throws here and is
                // then closed below.
                ProtocolCommunicator.ReadFirmwareVersion(this);
            }
            return IQSettings.Comport;
        }
        catch (Exception ex)
        {
            // Every failure is rewrapped as IQCommException with the port name, so the original
            // exception type is lost.
            closeComport();
            throw new IQCommException("IQ Interface can not be connected to the port " + IQSettings.Comport + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Disconnect from comport
    /// </summary>
    public void Disconnect()
    {
        // closeComport takes the same lock again; Monitor locks are re-entrant, so this does not
        // deadlock.
        lock (SyncObj)
        {
            closeComport();
        }
    }

    /// <summary>
    /// Wrapper for communication with IQ
    /// </summary>
    /// <param name="transmitData">Data contained in a transmit IQ frame</param>
    /// <returns>Data extracted from a response IQ frame</returns>
    /// <exception cref="NullReferenceException"></exception>
    public List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData)
    {

        if (serialPort == null)
        {
            throw new NullReferenceException("Serial port is not initialized");
        }

        lock (SyncObj)
        {
            /* Build a message */
            var sendBuffer = Build(channel, transmitData);

            /* Clear the serial port buffer */
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            /* Transmit over the serial port */
            serialPort.Write(sendBuffer, 0, sendBuffer.Length);

            /* Wait for a response */
            /* Receive the response header - length */
            var rcvLength = serialPort.ReadByte();
            if (rcvLength < 0)
            {
                throw new IQCommException("The end of the stream has been read");
            }

            /* Receive the response payload */
            byte[] rcvBuffer = new byte[1 + rcvLength];
            // The length byte is kept at index 0 so Parse receives the whole frame; a length of 4
            // gives a 5-byte buffer.
            rcvBuffer[0] = Convert.ToByte(rcvLength);
            var rcvLength2 = serialPort.Read(rcvBuffer, 1, rcvLength);
            // SerialPort.Read may return fewer bytes than requested, so reading repeats with the
            // offset shifted by one for the length byte; a stalled line ends in a TimeoutException
            // after ReadTimeout.
            while (rcvLength2 < rcvLength)
            {
                rcvLength2 += serialPort.Read(rcvBuffer, rcvLength2 + 1, rcvLength - rcvLength2);
            }

            /* Decode the response */
            return Parse(rcvBuffer, channel, sendBuffer[2]);
        }
    }

    /// <summary>
    /// Sends the bytes as given, with no framing, and reads nothing back.
    /// </summary>
    public void SendRawData(List<byte> transmitData)
    {
        if (serialPort == null)
        {
            throw new NullReferenceException("Serial port is not initialized");
        }

        lock (SyncObj)
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            /* Transmit over the serial port */
            serialPort.Write(transmitData.ToArray(), 0, transmitData.Count);
        }
    }

    /// <summary>
    /// Same length-prefixed receive as SendRecv but without Build or Parse; the returned list holds
    /// only the payload, not the length byte.
    /// </summary>
    public List<byte> SendRecvRawData(List<byte> transmitData)
    {
        if (serialPort == null)
        {
            throw new NullReferenceException("Serial port is not initialized");
        }

        lock (SyncObj)
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            /* Transmit over the serial port */
            serialPort.Write(transmitData.ToArray(), 0, transmitData.Count);

            /* Wait for a response */
            /* Receive the response header - length */
            var rcvLength = serialPort.ReadByte();
            if (rcvLength < 0)
            {
                throw new IQCommException("The end of the stream has been read");
            }

            /* Receive the response payload */
            byte[] rcvBuffer = new byte[rcvLength];
            var rcvLength2 = serialPort.Read(rcvBuffer, 0, rcvLength);
            while (rcvLength2 < rcvLength)
            {
                rcvLength2 += serialPort.Read(rcvBuffer, rcvLength2, rcvLength - rcvLength2);
            }

            /* Decode the response */
            return rcvBuffer.ToList();
        }
    }

    /// <summary>
    /// Calculate IQ 6-bit checksum
    /// </summary>
    /// <param name="data">ASCII data packet</param>
    /// <returns>calculated 6-bit checksum</returns>
    /// <exception cref="ArgumentException"></exception>
    public static byte get6bitChecksum(byte[] data)
    {
        // Seeds a running XOR with 0x52, mixes in only bits 7-6 of data[1], and XORs every byte
        // from index 2 through index data[0]. It then folds the 8-bit result into 6 bits, so the
        // return value never exceeds 0x3F. Example: {0x01, 0x00} gives ckp1 0x52, b5_4 0x6E, b1_0
        // 0x7B and checksum 0x2D.
        var ckp1 = 0x52;
        byte b5_4;
        byte ckp2;
        byte b1_0;
        // data[0] is the count of bytes after it. An empty array throws IndexOutOfRangeException,
        // and a count of 0 passes the length check but then fails when data[1] is read.
        var length = data[0];

        if (data.Length != length + 1)
            throw new ArgumentException("Wrong input data length");

        length--;

        ckp1 ^= (byte)(data[1] & 0xC0);
        var dataIndex = 2;

        while ((length--) > 0)
        {
            ckp1 ^= data[dataIndex];
            dataIndex++;
        }

        b5_4 = (byte)(ckp1 ^ (ckp1 << 4));
        b5_4 ^= (byte)(b5_4 >> 2);

        b1_0 = (byte)(ckp1 ^ (ckp1 >> 1));

        // Bits 5-4 come from b5_4; bits 3, 2, 1 and 0 take bits 6, 4, 2 and 0 of b1_0.
        ckp2 =
                (byte)((b5_4 & 0x30) |
                 ((b1_0 & 0x40) >> 3) |
                 ((b1_0 & 0x10) >> 2) |
                 ((b1_0 & 0x04) >> 1) |
                 (b1_0 & 0x01));

        return ckp2;
    }
}
