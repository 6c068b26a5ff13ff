/*
 * Tests the legacy framing and LegacySmiClient without hardware. MasterLine builds each outgoing
 * frame with LegacyFrame.Build, hands the command and data to a test delegate, and parses the
 * delegate's reply frame against the same channel and command. Client wraps this line in a
 * ProtocolCommunicator and acknowledges every request a test does not answer itself. The tests
 * check frame bytes and checksums, the mapping of legacy error replies to SmiErrorCode, and the
 * draining of pending events.
 */
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.LegacyToSmi;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace Legacy.Tests;

/// <summary>The legacy protocol (005): frames, and the SMI client over ProtocolCommunicator.</summary>
public class LegacyTests
{
    /// <summary>The wire as IQComport drives it: each request is framed, answered by the master, and the reply parsed.</summary>
    sealed class MasterLine(Func<IQCommand, List<byte>, byte[]> answer) : ITransmitComm
    {
        public List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData)
        {
            byte[] request = LegacyFrame.Build(channel, transmitData);
            // request[2] is the command byte after length and channel. Skip(1) drops the command
            // from transmitData so the delegate sees only the data, and the reply must match the
            // same channel and command.
            return LegacyFrame.Parse(answer((IQCommand)request[2], transmitData.Skip(1).ToList()), channel, request[2]);
        }

        public string Connect(bool isDirectMode) => "line";
        public void Disconnect() { }
        public void SendRawData(List<byte> transmitData) => throw new NotSupportedException();
        public List<byte> SendRecvRawData(List<byte> transmitData) => throw new NotSupportedException();
    }

    /// <summary>
    /// A success reply sets the top bit of the command byte, so ReadIQPar (0x12) is answered as
    /// 0x92.
    /// </summary>
    static byte[] Ok(IQCommand command, params byte[] data) =>
        LegacyFrame.Build(IQCommChannel.IOLink, [(byte)(0x80 | (byte)command), .. data]);

    /// <summary>
    /// An error reply travels on the error channel as the command followed by a 16-bit code, high
    /// byte first: 0x1653 is sent as 0x16, 0x53.
    /// </summary>
    static byte[] Failed(IQCommand command, ushort code) =>
        LegacyFrame.Build(IQCommChannel.Error, [(byte)command, (byte)(code >> 8), (byte)code]);

    /// <summary>An iqLink in Operate; requests not named in <paramref name="answer"/> are acknowledged.</summary>
    static LegacySmiClient Client(Func<IQCommand, List<byte>, byte[]?> answer) =>
        new(new ProtocolCommunicator(new MasterLine((command, data) => answer(command, data) ?? command switch
        {
            IQCommand.ReadIQPar when data[0] == (byte)IQPar.IQParGadgetID => Ok(command, 0x02),
            IQCommand.GetMstStatus => Ok(command, 0x05),
            _ => Ok(command)
        })));

    [Fact]
    public void Frame_IsPackedWithItsChecksum_AndAReplyWithABadChecksumOrChannelIsRejected()
    {
        // ReadIQPar ApplVersion: length 3, IO-Link channel 0x40 | checksum 0x30, command, data.
        byte[] frame = LegacyFrame.Build(IQCommChannel.IOLink, [0x12, 0x03]);
        Assert.Equal([0x03, 0x70, 0x12, 0x03], frame);
        Assert.Equal(0x30, IQComport.get6bitChecksum(frame));
        Assert.Equal(0x1D, IQComport.get6bitChecksum([0x01, 0xC5]));

        // Parse checks the channel, command and checksum, then returns only the data bytes after
        // the command.
        byte[] reply = Ok(IQCommand.ReadIQPar, 1, 2, 3, 4);
        Assert.Equal([1, 2, 3, 4], LegacyFrame.Parse(reply, IQCommChannel.IOLink, 0x12));
        Assert.Throws<IQCommException>(() => LegacyFrame.Parse(reply, IQCommChannel.IQInterface, 0x12));
        // reply[4] is the second data byte. Flipping one of its bits leaves channel and command
        // intact, so only the checksum check fails.
        reply[4] ^= 0x01;
        Assert.Equal("response checksum error",
            Assert.Throws<IQCommException>(() => LegacyFrame.Parse(reply, IQCommChannel.IOLink, 0x12)).Message);
    }

    [Fact]
    public void ErrorReplies_BecomeTheMatchingSmiException()
    {
        // An ISDU read answered with the legacy status 0x1705, "ISDU does not exist".
        var read = Client((command, _) => command == IQCommand.ODReadRsp ? Ok(command, 0x17, 0x05) : null);
        // The status in the ODReadRsp reply becomes IdxNotAvail, and the exception names
        // OnRequestData as the ArgBlock it expected.
        var notThere = Assert.Throws<SmiException>(() => read.DeviceRead(1, 0x0040, 0));
        Assert.Equal(SmiErrorCode.IdxNotAvail, notThere.ErrorCode);
        Assert.Equal(ArgBlockId.OnRequestData, notThere.ExpArgBlockId);

        // A write refused on the error channel with 0x1653, "isdu already executing".
        var write = Client((command, _) => command == IQCommand.ODWriteReq ? Failed(command, 0x1653) : null);
        Assert.Equal(SmiErrorCode.ServiceTempUnavailable,
            Assert.Throws<SmiException>(() => write.DeviceWrite(1, 0x0040, 0, [1])).ErrorCode);

        // A master that never ends the ISDU: the app's "device stopped responding" code.
        var busy = Client((command, _) => command == IQCommand.GetMstStatus ? Ok(command, 0x45) : null);
        Assert.Equal(SmiErrorCode.IServiceTimeout,
            Assert.Throws<SmiException>(() => busy.DeviceRead(1, 0x0040, 0)).ErrorCode);

        // Port 2 is refused with PortNumInvalid; every other call in these tests uses port 1.
        Assert.Equal(SmiErrorCode.PortNumInvalid, Assert.Throws<SmiException>(() => read.GetPDIn(2)).ErrorCode);
    }

    [Fact]
    public void PendingEvents_AreDrainedAndRaisedOnce()
    {
        // Status 0x25 is reported while the queue holds entries and 0x05 once it is empty, so
        // ReadEvents calls GetEvent until the queue runs out.
        var pending = new Queue<byte[]>([[0xD4, 0x18, 0x00], [0x54, 0x8C, 0x10]]);
        var client = Client((command, _) => command switch
        {
            IQCommand.GetMstStatus => Ok(command, (byte)(pending.Count > 0 ? 0x25 : 0x05)),
            IQCommand.GetEvent => Ok(command, pending.Dequeue()),
            _ => null
        });
        var raised = new List<EventsReceivedEventArgs>();
        client.EventsReceived += (_, e) => raised.Add(e);

        // Each three-byte entry splits into a qualifier byte and a 16-bit code, high byte first:
        // 0x54, 0x8C, 0x10 becomes qualifier 0x54 and code 0x8C10.
        Assert.Equal([new EventEntry(0xD4, 0x1800), new EventEntry(0x54, 0x8C10)], client.ReadEvents(1));
        // The second read, with nothing pending, returns an empty list, and the Single check below
        // shows it raised no event.
        Assert.Empty(client.ReadEvents(1));

        // The one raise carries both events, each tagged with port 1, and no error.
        var once = Assert.Single(raised);
        Assert.Null(once.Error);
        Assert.Equal([new MasterEvent(1, new EventEntry(0xD4, 0x1800)), new MasterEvent(1, new EventEntry(0x54, 0x8C10))], once.Events);
    }
}
