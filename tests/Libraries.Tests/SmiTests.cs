using System.Text;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace Libraries.Tests;

/// <summary>The SMI client and codec (001): requests encoded, replies parsed, JobError raised.</summary>
public class SmiTests
{
    /// <summary>The transport under the client: hands each request context to the test's answer.</summary>
    sealed class Line(Func<byte[], byte[]> answer) : ISmiTransport
    {
        /// <summary>
        /// The client ID is ignored, so the test's answer sees only the argument block and returns
        /// the whole reply that the client then parses.
        /// </summary>
        public byte[] SendAndReceive(byte clientId, byte[] argBlock) => answer(argBlock);
    }

    [Fact]
    public void DeviceRead_IsEncoded_AndItsReplyParsed()
    {
        byte[]? sent = null;
        var smi = new SmiClient(new Line(request =>
        {
            sent = request;
            // The reply's length field 0x0008 counts the eight bytes after it: the index 0x00 0x10
            // (16) sits among them, and the last three ASCII bytes become Data.
            return [1, 2, 0x30, 0x00, 0x00, 0x08, 0x30, 0x00, 0x00, 0x10, 0x00, (byte)'F', (byte)'i', (byte)'c'];
        }));

        var result = smi.DeviceRead(2, 16, 0);

        // Index 16 goes out big-endian as 0x00 0x10, and the length field 0x0005 matches the five
        // bytes that follow it.
        Assert.Equal([1, 2, 0x30, 0x00, 0x00, 0x05, 0x30, 0x01, 0x00, 0x10, 0x00], sent);
        Assert.Equal((ushort)16, result.Index);
        Assert.Equal("Fic", Encoding.ASCII.GetString(result.Data));
    }

    [Fact]
    public void JobErrorReply_BecomesSmiException_AndATruncatedReplyIsRefused()
    {
        var smi = new SmiClient(new Line(_ => [1, 2, 0xFF, 0xFF, 0x00, 0x06, 0xFF, 0xFF, 0x30, 0x00, 0x80, 0x11]));

        var error = Assert.Throws<SmiException>(() => smi.DeviceRead(2, 99, 0));

        // The error reply's last two bytes, 0x80 0x11, come back as IdxNotAvail, the code the
        // Device Access page shows as 0x8011.
        Assert.Equal(SmiErrorCode.IdxNotAvail, error.ErrorCode);
        Assert.Equal(ArgBlockId.OnRequestData, error.ExpArgBlockId);
        // This reply's length field still says 0x0008, but only two bytes follow it, so parsing
        // stops with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SmiCodec.ParseResponseContext([1, 2, 0x30, 0x00, 0x00, 0x08, 0x30, 0x00]));
    }

    [Fact]
    public void MasterIdentAndPortStatusReplies_AreParsed()
    {
        var master = SmiCodec.ParseMasterIdentification([0x00, 0x01, 0x03, 0x78, 0, 0, 0, 5, 2, 0, 0, 2, 0, 1]);
        // 888 is 0x0378, read big-endian from the third and fourth bytes.
        Assert.Equal((ushort)888, master.VendorId);
        Assert.Equal(5u, master.MasterId);
        Assert.Equal(2, master.MaxNumberOfPorts);
        Assert.Equal([0, 1], master.PortTypes);

        // Operate, input data invalid, V1.1, COM2, one diagnosis entry.
        var status = SmiCodec.ParseGetPortStatus(
            [0x90, 0x00, 4, 0x01, 0x11, 2, 23, 2, 1, 0x03, 0x78, 0x00, 0x01, 0x02, 0x03, 1, 0xE4, 0x40, 0x00]);
        Assert.Equal(PortStatusInfo.Operate, status.PortStatusInfo);
        Assert.True(status.PortQualityInfo.HasFlag(PortQualityInfo.PDInInvalid));
        Assert.False(status.PortQualityInfo.HasFlag(PortQualityInfo.PDOutInvalid));
        Assert.Equal(66051u, status.DeviceId);
        Assert.Equal(new DiagEntry(0xE4, 0x4000), Assert.Single(status.DiagEntries));
    }

    [Fact]
    public void PortConfiguration_IsWrittenInTheLayoutItIsReadBackIn()
    {
        var config = new PortConfigResult(PortMode.IolManual, ValidationBackup.TypeCompatibleV11,
            IqBehavior.NoSupport, CycleTime.FromMs(40), 888, 66051);

        var request = SmiCodec.SetPortConfiguration(1, config);

        // Vendor ID 888 is written as 0x03 0x78 and device ID 66051 as the four bytes 0 1 2 3;
        // reading the block back must give an equal record.
        Assert.Equal([0x80, 0x00, 1, 2, 0, 0x85, 0x03, 0x78, 0, 1, 2, 3], request.ArgBlock);
        Assert.Equal(config, SmiCodec.ParseReadbackPortConfiguration(request.ArgBlock));
        Assert.Equal(40.0, CycleTime.ToMs(config.PortCycleTime), 9);
    }

    [Fact]
    public void DataStorageObject_IsParsedAndWrittenBack()
    {
        byte[] raw = [0, 0, 0, 0x2A, 0x03, 0x78, 0, 1, 2, 3, 0, 0, 0x00, 0x40, 0, 2, 0x01, 0xF4];

        var ds = DsDataObject.Parse(raw);

        // 0x2A is 42, 0x0378 is 888 and 0x00010203 is 66051; the entry follows as index 0x0040
        // (64), length 0x0002, then its two data bytes.
        Assert.Equal(new DsHeader(42, 888, 66051, 0), ds.Header);
        var entry = Assert.Single(ds.Entries);
        Assert.Equal((ushort)64, entry.Index);
        Assert.Equal([0x01, 0xF4], entry.Data);
        Assert.Equal(raw, ds.ToBytes());
        // Without the last byte, the entry's length of 2 has only one byte left to cover, which
        // Parse refuses.
        Assert.Throws<InvalidDataException>(() => DsDataObject.Parse(raw[..^1]));
    }
}
