/*
 * Wraps an asynchronous transmit channel with the IQ command protocol. Each request packs a
 * command byte and payload through ProtocolCommunicator.PackCommand, sends it through the injected
 * IAsyncTransmitComm, and decodes the reply with ProtocolCommunicator helpers. Status reads go
 * through GetMstStatusAsync, which drains up to eight pending events and reports them through
 * EventsRead. Mode changes and object-directory (OD) access poll that status until the target mode
 * is reached or the OD operation is no longer active, and throw on timeout. OD access must send
 * the request, wait, then fetch the response, in that order.
 */
using galnoria.com.iqCommLib;
using galnoria.com.iqCommLib.Utils;

namespace galnoria.com.IQCommLib;

public sealed class AsyncProtocolCommunicator
{
    IAsyncTransmitComm bt;
    public AsyncProtocolCommunicator(IAsyncTransmitComm transmitComm)
    {
        bt = transmitComm;
    }

    public Task<List<byte>> SendRecvCommandAsync(IQCommChannel channel, IQCommand command, List<byte> transmitData)
    {
        return bt.SendRecvAsync(channel, ProtocolCommunicator.PackCommand((byte)command, transmitData));
    }

    public Task<List<byte>> ReadFirmwareVersionAsync() => ReadIQCommParAsync(IQPar.IQParApplVersion);

    public async Task<IQGadgetID> ReadIDAsync()
    {
        // ReservedID is only a placeholder: the try block either overwrites it or leaves through
        // the catch by returning or rethrowing.
        var id = IQGadgetID.ReservedID;
        try
        {
            // The gadget id is the first byte of the parameter reply.
            id = (IQGadgetID)(await ReadIQCommParAsync(IQPar.IQParGadgetID).ConfigureAwait(false))[0];
        }
        catch (IQCommException ex)
        {
            // The interface itself does not know the gadget id parameter.
            if (ex.ErrCode == 0x1501)
                return IQGadgetID.IQInterface;
            // Any error code other than 0x1501 is rethrown unchanged.
            throw;
        }

        return id;
    }

    public async Task<uint> GetMasterCycleTimeAsync() =>
        ProtocolCommunicator.DecodeMasterCycleTime(await ReadIQCommParAsync(IQPar.IQParMasterCycleTime).ConfigureAwait(false));

    public async Task<(uint length, bool isValidLength)> GetPdOutLengthAsync() =>
        (ProtocolCommunicator.DecodePdOutLength(await ReadIQCommParAsync(IQPar.IQParPDOutLength).ConfigureAwait(false), out var valid), valid);

    public async Task<uint> GetODLengthOperateAsync() =>
        ProtocolCommunicator.DecodeODLengthOperate(await ReadIQCommParAsync(IQPar.IQParODLengthOperate).ConfigureAwait(false));

    public Task WriteIQCommParAsync(IQPar number, List<byte> data)
    {
        // The request is the parameter number byte followed by the value bytes; parameter byte P
        // with data [0x01, 0x02] is sent as [P, 0x01, 0x02].
        List<byte> request = new()
            {
                (byte)number
            };
        request.AddRange(data);
        return SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.WriteIQPar, request);
    }

    public Task<List<byte>> ReadIQCommParAsync(IQPar number) =>
        SendRecvCommandAsync(IQCommChannel.IOLink,IQCommand.ReadIQPar, [(byte)number]);

    public async Task<IQMstStatus> GetMstStatusAsync(List<byte> pdIn)
    {
        // pdIn is handed to ParseMstStatus on every status read, so null is refused before any
        // traffic.
        if (pdIn == null)
        {
            throw new IQCommException("process data input list is null");
        }
        var status = await ReadMstStatusAsync(pdIn).ConfigureAwait(false);
        if (!status.isEvent)
        {
            return status;
        }
        var replies = new List<List<byte>>();
        Exception? error = null;
        try
        {
            // Stops once the status no longer flags an event or after 8 GetEvent replies, so a
            // device that keeps raising events cannot hold the call; with 10 pending, 8 are
            // fetched and the still-flagged status is returned.
            while (status.isEvent && replies.Count < 8)
            {
                var reply = await SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.GetEvent, []).ConfigureAwait(false);
                replies.Add(reply);
                status = await ReadMstStatusAsync(pdIn).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A failure while draining is not rethrown: it goes to EventsRead with the replies
            // collected so far, and the last status read successfully is returned.
            error = ex;
        }
        // Raised once per call, and only when the first status flagged an event, even if an error
        // left the reply list empty.
        EventsRead?.Invoke(this, new(replies, error));
        return status;
    }

    public event EventHandler<LegacyEventsReadEventArgs>? EventsRead;

    private async Task<IQMstStatus> ReadMstStatusAsync(List<byte> pdIn)
    {
        var frame = await SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.GetMstStatus, []).ConfigureAwait(false);
        return ProtocolCommunicator.ParseMstStatus(frame, pdIn);
    }

    public Task SetPDOutAsync(List<byte> pdOut) =>
        SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.SetPDOut, pdOut);

    public async Task SetOperModeAsync(IQMstMode mode, int timeoutSeconds)
    {
        await SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.SetOperMode, [(byte)mode]).ConfigureAwait(false);
        var timer = System.Diagnostics.Stopwatch.StartNew();

        // Polls back to back with no delay; a timeoutSeconds of zero or less throws right after
        // the mode command is sent.
        while (timer.Elapsed.TotalSeconds < timeoutSeconds)
        {
            var status = await GetMstStatusAsync([]).ConfigureAwait(false);
            if (ProtocolCommunicator.IsModeReached(mode, status.state))
            {
                return;
            }
        }
        throw new Exception("Timeout. Cannot change mode");
    }
    // isdu
    public async Task<List<byte>> ReadODAsync(ushort index, byte subIndex)
    {
        await SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.ODReadReq, ODAddress(index, subIndex)).ConfigureAwait(false);
        await WaitODRspAsync().ConfigureAwait(false);
        var resp = await SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.ODReadRsp, []).ConfigureAwait(false);
        // After the error check, the first response byte is removed, and only the remaining bytes
        // are returned.
        ProtocolCommunicator.ValidateIfErrRsp(resp);
        resp.RemoveAt(0);
        return resp;
    }

    public async Task WriteODAsync(ushort index, byte subIndex, List<byte> data)
    {
        var request = ODAddress(index, subIndex);
        request.AddRange(data);
        await SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.ODWriteReq, request).ConfigureAwait(false);
        await WaitODRspAsync().ConfigureAwait(false);
        var resp = await SendRecvCommandAsync(IQCommChannel.IOLink, IQCommand.ODWriteRsp, []).ConfigureAwait(false);
        ProtocolCommunicator.ValidateIfErrRsp(resp);
    }

    /// <summary>
    /// The index goes low byte first and the subindex follows: index 0x1234 with subindex 2 gives
    /// [0x34, 0x12, 0x02].
    /// </summary>
    static List<byte> ODAddress(ushort index, byte subIndex) =>
        [(byte)(index & 0xff), (byte)((index >> 8) & 0xff), subIndex];

    /// <summary>
    /// Uses a fixed 5 second limit and polls without delay until isODActive is false.
    /// </summary>
    async Task WaitODRspAsync()
    {
        List<byte> newPDIn = [];
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (timer.Elapsed.TotalSeconds < 5)
        {
            var status = await GetMstStatusAsync(newPDIn).ConfigureAwait(false);
            if (!status.isODActive)
            {
                return;
            }
        }
        throw new Exception("ISDU timeout");
    }
}
