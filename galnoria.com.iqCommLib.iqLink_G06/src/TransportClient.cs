using System.Buffers.Binary;
using galnoria.com.iqCommLib.DataLayers;
using galnoria.com.iqCommLib.Utils.IOLink;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// Blocking counterpart of AsyncG06Transport over the serial port from the base class; the
/// constructor opens the port, so each instance must be disposed.
/// </summary>
public class TransportClient : SerialPortTransport, ISmiTransport
{
    private readonly MessageEncryption _encryption;
    private byte _transactionId;

    /// <summary>
    /// Short read timeout for port validation: ports without a master return TimeoutException
    /// instead of blocking for the full receive timeout.
    /// </summary>
    public const int ValidationReadTimeoutMs = 1000;

    /// <summary>Serial number size: 16 bytes according to OSS#01 §2.3.4.12.</summary>
    public const int SerialNumberSize = 16;

    public TransportClient(string portName, int baudRate, MessageEncryption encryption) : base(portName, baudRate)
    {
        _encryption = encryption;

        _port.Open();
    }

    public static TransportClient Find(int baudRate, MessageEncryption encryption, Action<ISmiTransport> funcValidate, string? portName)
    {
        // With a port name only that port is tried; otherwise every port the system reports is
        // tried in turn.
        foreach (var portName2 in portName != null ? [portName] : System.IO.Ports.SerialPort.GetPortNames())
        {
            TransportClient? transportClient = null;
            try
            {

                // Opening a busy or missing port throws here and is handled like a failed
                // validation.
                transportClient = new TransportClient(portName2, baudRate, encryption);

                // Validation reads always time out on ports without a master — use a
                // short timeout for the validation and restore the original value afterwards.
                var readTimeout = transportClient.ReadTimeout;
                transportClient.ReadTimeout = ValidationReadTimeoutMs;

                // Validate the transport with the caller's check.
                funcValidate?.Invoke(transportClient);

                transportClient.ReadTimeout = readTimeout;
                return transportClient;
            }
            catch (Exception ex)
            {
                // A failed port is closed so it is not left open while the next one is tried.
                transportClient?.Dispose();
                Console.WriteLine($"Failed to validate transport on port {portName2}: {ex.Message}");
                continue;
                // Port is not the right one, continue to the next one.
            }
        }

        throw new InvalidOperationException("No valid transport found.");
    }

    public byte[] SendAndReceive(byte clientId, byte[] argBlock)
    {
        // SMI requests always use ID 0, and the reply's ID and command are not compared.
        SendRecv(0, Command.SmiRequest, argBlock);

        var (_, _, response) = ReceiveResponse();
        return response;
    }

    /// <summary>
    /// Sends a non-SMI master command (serial number, version, LED, ...) and returns the
    /// response payload. The transaction ID is incremented by 1 for every command
    /// (SMI requests keep ID 0 for compatibility).
    /// </summary>
    public byte[] SendReceiveCommand(Command command, byte[] context)
    {
        var transactionId = _transactionId;
        // Byte arithmetic wraps 255 back to 0, so IDs repeat every 256 commands.
        _transactionId++;

        SendRecv(transactionId, command, context);
        var (respId, respCommand, response) = ReceiveResponse();

        if (respId != transactionId)
        {
            throw new InvalidDataException(
                $"Transaction ID mismatch for {command}: sent 0x{transactionId:X2}, " +
                $"received 0x{respId:X2}.");
        }

        // Checked before the command comparison because an error reply carries 0xFF instead of the
        // sent command byte.
        if (respCommand == Command.ErrorResponse)
        {
            if (response.Length < 2)
            {
                throw new InvalidDataException(
                    $"{command} failed, but the error response carries {response.Length} " +
                    "bytes instead of a 2-byte error code.");
            }

            var errorCode = BinaryPrimitives.ReadUInt16BigEndian(response);
            throw new InvalidDataException($"{command} failed with device error code 0x{errorCode:X4}.");
        }

        if (respCommand != command)
        {
            throw new InvalidDataException(
                $"Command mismatch: sent {command} (0x{(byte)command:X2}), " +
                $"received 0x{(byte)respCommand:X2}.");
        }

        return response;
    }

    /// <summary>Reads the master's serial number (16 bytes).</summary>
    public byte[] ReadSerialNumber()
    {
        var response = SendReceiveCommand(Command.ReadSerialNumber, Array.Empty<byte>());
        if (response.Length != SerialNumberSize)
        {
            throw new InvalidDataException(
                $"Serial number must be {SerialNumberSize} bytes, but {response.Length} were returned.");
        }

        return response;
    }

    /// <summary>Reads the master's firmware version (4 bytes).</summary>
    public byte[] ReadVersion()
    {
        var response = SendReceiveCommand(Command.ReadVersion, Array.Empty<byte>());
        if (response.Length != G06MasterInfo.VersionSize)
        {
            throw new InvalidDataException(
                $"Firmware version must be {G06MasterInfo.VersionSize} bytes, but {response.Length} were returned.");
        }

        return response;
    }

    // Assembles a frame per OSS#01 §2.3.4.15 and sends it, encrypted with AES-256.
    public void SendRecv(byte transactionId, Command command, byte[] context)
    {
        var plaintext = G06Frame.Plaintext(transactionId, command, context);

        var (iv, ciphertext) = _encryption.Encrypt(plaintext);

        Send(G06Frame.Build(iv, ciphertext));
    }

    public (byte id, Command command, byte[] response) ReceiveResponse()
    {
        // Receiving a master response that contains pending events is recorded in
        // EventsPending; only a new receive clears the flag.
        EventsPending = false;

        // The header is read first because its Length field gives the payload size; reading exact
        // counts keeps the stream aligned on frame boundaries.
        var header = ReadExact(MessageFrame.HeaderSize);
        var payload = ReadExact(G06Frame.PayloadLength(header));

        var response = G06Frame.ParseChecked(header.Concat(payload).ToArray());
        EventsPending = response.EventsPending;

        // The CRC has already been checked, so only frames with a matching checksum reach
        // decryption.
        return G06Frame.SplitPlaintext(_encryption.Decrypt(response.Iv, response.EncryptedPayload));
    }

    /// <summary>
    /// Indicates whether the last received response reported pending events;
    /// cleared on the next receive.
    /// </summary>
    public bool EventsPending { get; private set; }

    public string GetPortName()
    {
        return _port.PortName;
    }
}
