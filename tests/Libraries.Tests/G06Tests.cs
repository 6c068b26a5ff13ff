/*
 * Builds G06 frames with a fixed key and IV and checks them end to end. FrameAsync encrypts the
 * plaintext of id, command and context and wraps it with G06Frame.Build. MasterLine plays the
 * master on an IAsyncByteStream: it decrypts each request written to it, answers through a
 * delegate, and queues the reply frame for ReadExactAsync. The tests cover frame round trips with
 * the events-pending bit, refusal of bad checksums and wrong keys, an SMI read over
 * AsyncG06Transport that drains a pending event, and master commands that answer with a version or
 * an error code.
 */
using System.Security.Cryptography;
using galnoria.com.iqCommLib.iqLink_G06;
using galnoria.com.iqCommLib.Utils.IOLink;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace Libraries.Tests;

/// <summary>The G06 framing (002): AES-256-CBC payload, CRC-6 checksum, events-pending flag.</summary>
public class G06Tests
{
    /// <summary>
    /// The request and reply sides share this 32-byte key and the fixed IV, so each side can
    /// decrypt what the other sends.
    /// </summary>
    static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    static readonly byte[] Iv = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
    static readonly IAesCbcCipher Cipher = new ManagedAesCipher(new MessageEncryption(Key));

    static async Task<byte[]> FrameAsync(byte id, Command command, byte[] context) =>
        G06Frame.Build(Iv, await Cipher.EncryptAsync(Iv, G06Frame.Plaintext(id, command, context)));

    /// <summary>The master's end of the serial line: answers each request frame it is sent.</summary>
    sealed class MasterLine(Func<Command, byte[], (Command Command, byte[] Context, bool EventsPending)> answer)
        : IAsyncByteStream
    {
        /// <summary>
        /// Reply bytes wait here until the transport reads them; DiscardInputAsync empties the
        /// queue.
        /// </summary>
        readonly Queue<byte> _reply = new();

        public Task DiscardInputAsync()
        {
            _reply.Clear();
            return Task.CompletedTask;
        }

        public async Task WriteAsync(byte[] data)
        {
            // The reply frame reuses the id taken from the decrypted request.
            var request = G06Frame.ParseChecked(data);
            var (id, command, context) = G06Frame.SplitPlaintext(await Cipher.DecryptAsync(request.Iv, request.EncryptedPayload));
            var reply = answer(command, context);
            var frame = await FrameAsync(id, reply.Command, reply.Context);
            // The bit is set after framing, and ParseChecked still accepts such a frame, as
            // Frame_IsBuiltAndReadBack shows.
            if (reply.EventsPending)
                frame[2] |= MessageFrame.EventsPendingBit;
            foreach (var b in frame)
                _reply.Enqueue(b);
        }

        /// <summary>
        /// Returns only what WriteAsync queued; asking for more bytes than are queued makes Dequeue
        /// throw.
        /// </summary>
        public Task<byte[]> ReadExactAsync(int count, int timeoutMs) =>
            Task.FromResult(Enumerable.Range(0, count).Select(_ => _reply.Dequeue()).ToArray());
    }

    [Fact]
    public async Task Frame_IsBuiltAndReadBack()
    {
        var bytes = await FrameAsync(7, Command.ReadVersion, [1, 2, 3]);
        // The header alone gives the payload length, so a reader can take the header first and
        // then exactly the rest of the frame.
        Assert.Equal(bytes.Length, MessageFrame.HeaderSize + G06Frame.PayloadLength(bytes[..MessageFrame.HeaderSize]));

        // The events-pending flag rides beside the checksum.
        bytes[2] |= MessageFrame.EventsPendingBit;
        var frame = G06Frame.ParseChecked(bytes);
        Assert.True(frame.EventsPending);

        var (id, command, context) = G06Frame.SplitPlaintext(await Cipher.DecryptAsync(frame.Iv, frame.EncryptedPayload));
        Assert.Equal(7, id);
        Assert.Equal(Command.ReadVersion, command);
        Assert.Equal([1, 2, 3], context);
    }

    [Fact]
    public async Task Frame_WithBadChecksumOrWrongKey_IsRefused()
    {
        var bytes = await FrameAsync(0, Command.SmiRequest, [1, 0]);
        var corrupted = (byte[])bytes.Clone();
        // Flipping the low bit of the last byte breaks the checksum, and ParseChecked throws
        // InvalidDataException.
        corrupted[^1] ^= 0x01;
        Assert.Throws<InvalidDataException>(() => G06Frame.ParseChecked(corrupted));

        var frame = G06Frame.ParseChecked(bytes);
        // Reversing the key gives a different 32-byte key, and decrypting with it throws a
        // CryptographicException or an exception derived from it.
        var otherKey = new MessageEncryption(Key.Reverse().ToArray());
        Assert.ThrowsAny<CryptographicException>(() => otherKey.Decrypt(frame.Iv, frame.EncryptedPayload));
        // A 16-byte key is refused with ArgumentException, since the framing uses AES-256.
        Assert.Throws<ArgumentException>(() => new MessageEncryption(new byte[16]));
    }

    [Fact]
    public async Task SmiRequest_TravelsOverG06_AndPendingEventsAreDrained()
    {
        // Any request other than ReadEvents is answered with bytes 1, 8, 9 and 10 of its own
        // context copied back, data 4, and the events-pending flag set. That flag makes the client
        // read events before DeviceReadAsync completes.
        var line = new MasterLine((command, context) =>
        {
            Assert.Equal(Command.SmiRequest, command);
            // A ReadEvents request (expected ArgBlock DeviceEvent) gets one event entry: a whole
            // reply context of port 1 carrying qualifier 0xE4 and code 0x4000.
            return context[2] == 0xA0
                ? (command, [1, 1, 1, 0xA0, 0x00, 0x00, 0x05, 0xA0, 0x00, 0xE4, 0x40, 0x00], false)
                : (command, [1, context[1], 0x30, 0x00, 0x00, 0x06, 0x30, 0x00, context[8], context[9], context[10], 4], true);
        });
        // The client runs on AsyncG06Transport over the line, so each SMI call becomes one
        // encrypted request and one reply.
        var smi = new AsyncSmiClient(new AsyncG06Transport(line, Cipher));
        EventsReceivedEventArgs? received = null;
        smi.EventsReceived += (_, e) => received = e;

        // The read on port 2, index 36 returns data 4. Its pending flag leads to the event read,
        // whose port 1 entry arrives through EventsReceived.
        var status = await smi.DeviceReadAsync(2, 36, 0);

        Assert.Equal((ushort)36, status.Index);
        Assert.Equal([4], status.Data);
        Assert.Equal(new MasterEvent(1, new EventEntry(0xE4, 0x4000)), Assert.Single(received!.Events));
    }

    [Fact]
    public async Task MasterCommand_AnswersItsVersion_OrAnErrorCode()
    {
        var fails = false;
        // The delegate captures fails, so setting it later turns the next answer into
        // ErrorResponse with the code bytes 0x12, 0x34.
        var transport = new AsyncG06Transport(new MasterLine((command, _) =>
            fails ? (Command.ErrorResponse, [0x12, 0x34], false) : (command, [1, 20, 0, 0], false)), Cipher);

        // The context bytes 1, 20, 0, 0 read as the dotted version 1.20.0.0.
        Assert.Equal("1.20.0.0", G06MasterInfo.VersionText(await transport.ReadVersionAsync()));

        fails = true;
        // ErrorResponse surfaces as an InvalidDataException whose message shows the two code bytes
        // as 0x1234.
        var error = await Assert.ThrowsAsync<InvalidDataException>(transport.ReadSerialNumberAsync);
        Assert.Contains("0x1234", error.Message);
    }
}
