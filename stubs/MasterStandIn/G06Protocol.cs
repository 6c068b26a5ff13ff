// Stand-in for the IO-Link master hardware (not the product's code): the master's side of the
// encrypted G06 protocol, with the SMI services in the layouts that 001's SmiCodec writes and parses.
using System.Buffers.Binary;
using System.Security.Cryptography;
using galnoria.com.iqCommLib.iqLink_G06;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace MasterStandIn;

/// <summary>
/// Frames: Length u16, Cks (bit 7 = events pending), IV, AES-256-CBC of [transaction id, command,
/// context]. An SMI context is [client id, port, ArgBlock id u16, ArgBlock length u16, ArgBlock].
/// </summary>
sealed class G06Protocol(Master master, MessageEncryption encryption, ByteStream stream)
{
    /// <summary>Error code of an ErrorResponse to a command the master does not serve.</summary>
    private const ushort CommandNotSupported = 0x0001;

    public void Run()
    {
        while (true)
        {
            byte id;
            Command command;
            byte[] context;
            try
            {
                var header = stream.ReadFrameStart(MessageFrame.HeaderSize);
                var frame = G06Frame.ParseChecked([.. header, .. stream.ReadExact(G06Frame.PayloadLength(header))]);
                (id, command, context) = G06Frame.SplitPlaintext(encryption.Decrypt(frame.Iv, frame.EncryptedPayload));
            }
            catch (Exception ex) when (ex is InvalidDataException or CryptographicException or TimeoutException)
            {
                // A damaged frame, or one under another key, gets no answer.
                Program.Log($"dropped a frame: {ex.Message}");
                stream.Drain();
                continue;
            }

            master.Update(DateTime.UtcNow);
            var (replyCommand, reply) = command switch
            {
                Command.SmiRequest => (command, Smi(context)),
                Command.ReadSerialNumber => (command, Master.SerialNumber),
                Command.ReadVersion => (command, Master.Version),
                _ => (Command.ErrorResponse, U16(CommandNotSupported)),
            };
            var (iv, ciphertext) = encryption.Encrypt(G06Frame.Plaintext(id, replyCommand, reply));
            var bytes = G06Frame.Build(iv, ciphertext);
            if (master.EventsPending) bytes[2] |= MessageFrame.EventsPendingBit;
            stream.Write(bytes);
        }
    }

    private byte[] Smi(byte[] context)
    {
        if (context.Length < 6 || context.Length < 6 + BinaryPrimitives.ReadUInt16BigEndian(context.AsSpan(4)))
            return Context(0, 0, JobError(0, SmiErrorCode.ArgBlockLengthInvalid));
        byte client = context[0], portNumber = context[1];
        var expected = (ArgBlockId)BinaryPrimitives.ReadUInt16BigEndian(context.AsSpan(2));
        var argBlock = context[6..(6 + BinaryPrimitives.ReadUInt16BigEndian(context.AsSpan(4)))];
        var id = argBlock.Length >= 2 ? (ArgBlockId)BinaryPrimitives.ReadUInt16BigEndian(argBlock) : 0;
        // Reads that the app polls are not logged.
        if (id != ArgBlockId.VoidBlock) Program.Log($"SMI port {portNumber}: {id} -> {expected}");
        try
        {
            // Event reads answer a count and one whole context per event, which names its own port.
            if (expected is ArgBlockId.DeviceEvent or ArgBlockId.PortEvent && id == ArgBlockId.VoidBlock)
                return Events(client, portNumber, expected);
            return Context(client, portNumber, Service(portNumber, expected, id, argBlock));
        }
        catch (Refusal refusal)
        {
            Program.Log($"SMI port {portNumber}: {id} -> {expected} {refusal.Message}");
            return Context(client, portNumber, JobError(expected, refusal.Code));
        }
    }

    private byte[] Service(byte portNumber, ArgBlockId expected, ArgBlockId id, byte[] ab)
    {
        var now = DateTime.UtcNow;
        if (expected == ArgBlockId.MasterIdent && id == ArgBlockId.VoidBlock)
            return [.. U16(ArgBlockId.MasterIdent), .. U16(Master.VendorId), .. U32(Master.MasterId), Master.MasterType,
                Master.Features1, 0, (byte)master.PortCount, .. Enumerable.Repeat(Master.PortType, master.PortCount)];
        if (expected == ArgBlockId.DeviceParBatch)
            throw new Refusal(SmiErrorCode.ServiceNotSupported);

        var port = master.Port(portNumber);
        switch (expected, id)
        {
            case (ArgBlockId.PortConfigList, ArgBlockId.VoidBlock):
                var c = port.Config;
                return [.. U16(ArgBlockId.PortConfigList), (byte)c.PortMode, (byte)c.ValidationBackup, (byte)c.IqBehavior,
                    c.PortCycleTime, .. U16(c.VendorId), .. U32(c.DeviceId)];
            case (ArgBlockId.VoidBlock, ArgBlockId.PortConfigList):
                Need(ab, 12);
                master.SetConfig(port, new PortConfigResult((PortMode)ab[2], (ValidationBackup)ab[3], (IqBehavior)ab[4], ab[5],
                    BinaryPrimitives.ReadUInt16BigEndian(ab.AsSpan(6)), BinaryPrimitives.ReadUInt32BigEndian(ab.AsSpan(8))), now);
                return Void();
            case (ArgBlockId.PortStatusList, ArgBlockId.VoidBlock):
                var s = master.Status(port, now);
                return [.. U16(ArgBlockId.PortStatusList), (byte)s.PortStatusInfo, (byte)s.PortQualityInfo, (byte)s.RevisionId,
                    (byte)s.TransmissionRate, s.MasterCycleTime, s.InputDataLength, s.OutputDataLength, .. U16(s.VendorId),
                    .. U32(s.DeviceId), (byte)s.DiagEntries.Length,
                    .. s.DiagEntries.SelectMany(d => new[] { d.EventQualifier, (byte)(d.EventCode >> 8), (byte)d.EventCode })];
            case (ArgBlockId.DsData, ArgBlockId.VoidBlock):
                return [.. U16(ArgBlockId.DsData), .. port.DataStorage];
            case (ArgBlockId.VoidBlock, ArgBlockId.DsData):
                master.WriteDataStorage(port, ab[2..]);
                return Void();
            case (ArgBlockId.OnRequestData, ArgBlockId.OnRequestDataIndex):
                Need(ab, 5);
                var data = master.Operating(port, now).Read(BinaryPrimitives.ReadUInt16BigEndian(ab.AsSpan(2)), ab[4]);
                return [.. U16(ArgBlockId.OnRequestData), .. ab[2..5], .. data];
            case (ArgBlockId.VoidBlock, ArgBlockId.OnRequestData):
                if (ab.Length < 5) throw new Refusal(SmiErrorCode.ArgBlockLengthInvalid);
                master.Operating(port, now).Write(BinaryPrimitives.ReadUInt16BigEndian(ab.AsSpan(2)), ab[4], ab[5..]);
                return Void();
            case (ArgBlockId.VoidBlock, ArgBlockId.PortPowerOffOn):
                Need(ab, 5);
                master.SetPower(port, ab[2], BinaryPrimitives.ReadUInt16BigEndian(ab.AsSpan(3)), now);
                return Void();
            case (ArgBlockId.PDIn, ArgBlockId.VoidBlock):
                var (pqi, input) = master.PdIn(port, now);
                return [.. U16(ArgBlockId.PDIn), pqi, (byte)input.Length, .. input];
            case (ArgBlockId.VoidBlock, ArgBlockId.PDOut):
                if (ab.Length < 4 || ab.Length != 4 + ab[3]) throw new Refusal(SmiErrorCode.ArgBlockLengthInvalid);
                master.SetPdOut(port, ab[2], ab[4..]);
                return Void();
            case (ArgBlockId.PDInOut, ArgBlockId.VoidBlock):
                var (quality, pdIn) = master.PdIn(port, now);
                return [.. U16(ArgBlockId.PDInOut), quality, port.OutputEnable, (byte)pdIn.Length, .. pdIn,
                    (byte)port.PdOut.Length, .. port.PdOut];
            case (ArgBlockId.PDInIQ, ArgBlockId.VoidBlock):
                return [.. U16(ArgBlockId.PDInIQ), master.IqIn(port, now)];
            case (ArgBlockId.VoidBlock, ArgBlockId.PDOutIQ):
                Need(ab, 3);
                port.IqOut = ab[2];
                return Void();
            case (ArgBlockId.PDOutIQ, ArgBlockId.VoidBlock):
                return [.. U16(ArgBlockId.PDOutIQ), port.IqOut];
            default:
                throw new Refusal(SmiErrorCode.ArgBlockNotSupported);
        }
    }

    /// <summary>
    /// DeviceEvent answers every event the master holds, of all ports; PortEvent the port events
    /// of the port asked for.
    /// </summary>
    private byte[] Events(byte client, byte portNumber, ArgBlockId expected)
    {
        var events = expected == ArgBlockId.DeviceEvent
            ? master.TakeEvents(_ => true)
            : master.TakeEvents(e => e.Port == portNumber && e.Source == ArgBlockId.PortEvent);
        return [(byte)events.Count, .. events.SelectMany(e => Context(client, e.Port,
            [.. U16(e.Source), e.Event.EventQualifier, .. U16(e.Event.EventCode)]))];
    }

    private static byte[] Context(byte client, byte portNumber, byte[] argBlock) =>
        [client, portNumber, argBlock[0], argBlock[1], .. U16((ushort)argBlock.Length), .. argBlock];

    private static byte[] JobError(ArgBlockId expected, SmiErrorCode code) =>
        [.. U16(ArgBlockId.JobError), .. U16(expected), .. U16((ushort)code)];

    private static byte[] Void() => U16(ArgBlockId.VoidBlock);

    private static void Need(byte[] argBlock, int length)
    {
        if (argBlock.Length != length) throw new Refusal(SmiErrorCode.ArgBlockLengthInvalid);
    }

    private static byte[] U16(ArgBlockId value) => U16((ushort)value);

    private static byte[] U16(ushort value) => [(byte)(value >> 8), (byte)value];

    private static byte[] U32(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
