using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using galnoria.com.iqCommLib.DataLayers;
using galnoria.com.iqCommLib.Utils.IOLink;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace galnoria.com.iqCommLib.iqLink_G06;

/// <summary>
/// The G06 command supported by the transport.
/// </summary>
public enum Command : byte
{
    SmiRequest = 0x01,
    ReadSerialNumber = 0x02,
    FirmwareUpdate = 0x03,
    SetLed = 0x04,
    ReadVersion = 0x05,
    ReadTransceiverState = 0x06,
    /// <summary>
    /// Reply command that signals failure; SendReceiveCommand reads a 2-byte big-endian code from
    /// its context.
    /// </summary>
    ErrorResponse = 0xFF
}

/// <summary>
/// Transport client using G06 Protocol.
/// </summary>
public class TransportClient : SerialPortTransport, ISmiTransport
{
    private readonly MessageEncryption _encryption;

    /// <summary>
    /// Read timeout used while validating a candidate port.
    /// </summary>
    public const int ValidationReadTimeoutMs = 1000;
    public const int SerialNumberSize = 16;
    private byte _transactionId;

    public TransportClient(string portName, int baudRate, MessageEncryption encryption)
        : base(portName, baudRate)
    {
        _encryption = encryption;
        // The port is opened in the constructor, so an open failure throws before an instance
        // exists.
        _port.Open();
    }

    /// <summary>
    /// Opens every available serial port in turn and returns the first
    ///transport that passes validation. Ports that fail are disposed and skipped;
    ///<see cref="InvalidOperationException"/> is thrown if no port validates.
    /// </summary>
    /// <param name="baudRate">The baud rate.</param>
    /// <param name="encryption">The message encryption.</param>
    /// <param name="funcValidate">Optional delegate to validate answer suitably.</param>
    /// <param name="portName">The port name. If it is null, autodetect is applied.</param>
    public static TransportClient Find(int baudRate, MessageEncryption encryption, Action<ISmiTransport> funcValidate, string portName)
    {
        // A non-null portName limits the search to that one port; null tries every name the system
        // reports.
        foreach (string name in portName != null ? new List<string>() { portName }.ToArray() : SerialPort.GetPortNames())
        {
            TransportClient? candidate = null;

            try
            {
                candidate = new TransportClient(name, baudRate, encryption);

                // A shorter timeout is used during validation so that a port
                // with nothing attached is discarded quickly.
                int savedTimeout = candidate.ReadTimeout;
                candidate.ReadTimeout = ValidationReadTimeoutMs;
                // With no delegate, the first port that opens is returned without any exchange.
                funcValidate?.Invoke(candidate);
                candidate.ReadTimeout = savedTimeout;
                // Returns on the first success; later ports are never opened.
                return candidate;
            }
            catch (Exception ex)
            {
                // The port either isn't a master or doesn't respond correctly,
                // so discard it and move on to the next one.
                candidate?.Dispose();
                // A failure on one port is only logged, and the search continues with the next
                // port.
                Console.WriteLine("Failed to validate transport on port " + name + ": " + ex.Message);
            }
        }

        throw new InvalidOperationException("No valid transport found.");
    }

    /// <summary>
    /// High-level convenience: wraps the argument block in a SmiRequest (0x01)
    /// command and returns the raw data block the master sent back.
    /// </summary>
    public byte[] SendAndReceive(byte clientId, byte[] argBlock)
    {
        // Always sends transaction id 0, and the reply's id and command are not compared;
        // SendReceiveCommand performs those checks.
        SendRecv(0, Command.SmiRequest, argBlock);
        return ReceiveResponse().Context;
    }

    /// <summary>
    /// Sends any operation-mode command and returns the unencrypted context
    /// bytes of the master's response, checking that the response's
    /// transaction id and command match the request and raising
    /// InvalidDataException otherwise — the same CRC check as
    /// SendAndReceive, plus these command-layer checks.
    /// </summary>
    /// <param name="command">The command to send.</param>
    /// <param name="context">The unecrypted context.</param>
    /// <returns>The reply from the device. Depends on the command.</returns>
    public byte[] SendReceiveCommand(Command command, byte[] context)
    {
        // Post-increment, so the first command uses 0; the byte wraps from 0xFF to 0x00 in an
        // unchecked context.
        byte transactionId = _transactionId++;
        SendRecv(transactionId, command, context);

        var (receivedTransactionId, receivedCommand, receivedContext) = ReceiveResponse();

        // Checked before the error branch, so an error reply with the wrong id is reported as a
        // mismatch.
        if (receivedTransactionId !=  transactionId)
        {
            throw new InvalidDataException(
                $"Transaction ID mismatch for {command}: sent 0x{transactionId:X2}, " +
                $"received 0x{receivedTransactionId:X2}.");
        }

        if (receivedCommand == Command.ErrorResponse)
        {
            // An error reply must carry at least a 2-byte code; any bytes after the first two are
            // ignored.
            if (receivedContext.Length<2)
                throw new InvalidDataException(
                    $"{command} failed, but the error response carries {receivedContext.Length} "+
                    $"bytes instead of a 2-byte error code.");

            // Big-endian, e.g. context bytes 01 02 give code 0x0102.
            ushort code = BinaryPrimitives.ReadUInt16BigEndian(receivedContext);
            throw new InvalidDataException($"{command} failed with device error code 0x{code:X4}.");
        }
        else if (receivedCommand != command)
        {
            throw new InvalidDataException(
                $"Command mismatch: sent {command} (0x{(byte)command:X2}), " +
                $"received 0x{(byte)receivedCommand:X2}.");
        }

        return receivedContext;
    }

    /// <summary>
    /// Reads the 16-byte device serial number over the G06 operation-mode
    /// "Read serial number" command (0x02). Throws
    /// InvalidDataException if the response isn't exactly 16 bytes.
    /// </summary>
    public byte[] ReadSerialNumber()
    {
        // An empty context gives a 2-byte plaintext and a 16-byte ciphertext, so the request frame
        // is 35 bytes.
        byte[] serialNumber = SendReceiveCommand(Command.ReadSerialNumber, Array.Empty<byte>());

        if (serialNumber.Length != SerialNumberSize)
        {
            throw new InvalidDataException(
                $"Serial number must be {SerialNumberSize} bytes, but {serialNumber.Length} " +
                "were returned.");
        }

        return serialNumber;
    }

    /// <summary>
    /// Encrypts and sends a command frame.
    /// </summary>
    ///
    /// <param name="transactionId">The transaction id.</param>
    /// <param name="command">The command or status to report.</param>
    /// <param name="context">The unencrypted context.</param>
    public void SendRecv(byte transactionId, Command command, byte[] context)
    {
        byte[] plaintext = G06Frame.Plaintext(transactionId, command, context);

        // Each frame gets a new random IV from MessageEncryption.Encrypt.
        var (iv, encrypted) = _encryption.Encrypt(plaintext);

        byte[] payload = G06Frame.Build(iv, encrypted);

        Send(payload);
    }

    /// <summary>
    /// Receives a frame from the device. Returns a tuple containing the
    /// received transaction ID, the command and the unencrypted context.
    /// </summary>
    /// <returns>its transaction id, its command and its context.</returns>
    public (byte TransactionId, Command Command, byte[] Context) ReceiveResponse()
    {
        // The 19-byte header is read first because it carries the total frame length.
        byte[] header = ReadExact(MessageFrame.HeaderSize);
        // A length field of exactly 19 gives a zero-length read, which leaves the ciphertext
        // empty.
        byte[] rest = ReadExact(G06Frame.PayloadLength(header));

        var frame = G06Frame.ParseChecked([.. header, .. rest]);

        byte[] decrypted = _encryption.Decrypt(frame.Iv, frame.EncryptedPayload);

        return G06Frame.SplitPlaintext(decrypted);
    }

    /// <summary>
    /// Reports the port name.
    /// </summary>
    public string GetPortName()
    {
        return _port.PortName;
    }
}
