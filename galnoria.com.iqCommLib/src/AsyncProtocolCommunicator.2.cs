/*
 * Exposes IQ Interface operations as tasks: each command is packed with PackCommand and sent
 * through the injected IAsyncTransmitComm, and replies are decoded by static helpers. Every method
 * except SendRecvCommandAsync itself uses the IOLink channel. Object-dictionary reads and writes
 * take three exchanges in a fixed order. First the request is sent, then the master status is
 * polled until its OD-active flag clears, and only then is the response fetched. All awaits use
 * ConfigureAwait(false), so continuations do not resume on the caller's context.
 */
using System.Diagnostics;
using galnoria.com.iqCommLib;
using static galnoria.com.IQCommLib.ProtocolCommunicator;

namespace galnoria.com.IQCommLib;

/// <summary>
/// Async wrapper over the synchronous ProtocolCommunicator methods.
///
/// Constructed with an IAsyncTransmitComm, e.g. AsyncSerialComm to talk
/// to a real IQ Interface over COM.
/// </summary>
public sealed class AsyncProtocolCommunicator
{
    /// <summary>
    /// Sole transport; every method here ends up in its SendRecvAsync.
    /// </summary>
    IAsyncTransmitComm bk;

    public AsyncProtocolCommunicator(IAsyncTransmitComm transmitComm)
    {
        bk = transmitComm;
    }

    /// <summary>
    /// Async core of the synchronous SendRecvCommand.
    /// </summary>
    public Task<List<byte>> SendRecvCommandAsync(IQCommChannel channel,
        IQCommand command, List<byte> transmitData)
        => bk.SendRecvAsync(channel, PackCommand((byte)command, transmitData));

    public Task<List<byte>> ReadFirmwareVersionAsync()
        => ReadIQCommParAsync(IQPar.IQParApplVersion);

    public async Task<IQGadgetID> ReadIDAsync()
    {
        IQGadgetID deviceID = IQGadgetID.ReservedID;
        try
        {
            byte[] buff = (await ReadIQCommParAsync(IQPar.IQParGadgetID)
                .ConfigureAwait(false)).ToArray();
            // Only the first reply byte is used; an empty reply throws IndexOutOfRangeException,
            // which the catch below does not handle.
            deviceID = (IQGadgetID)buff[0];
        }
        catch (IQCommException ex)
        {
            // A reply saying the gadget-ID parameter does not exist is mapped to IQInterface; any
            // other error code is rethrown unchanged.
            if (ex.ErrCode == (ushort)IQCommErrorCode.ParameterDontExist)
            {
                deviceID = IQGadgetID.IQInterface;
            }
            else
            {
                throw;
            }
        }
        return deviceID;
    }

    public async Task<uint> GetMasterCycleTimeAsync()
        => DecodeMasterCycleTime(await ReadIQCommParAsync(IQPar.IQParMasterCycleTime)
            .ConfigureAwait(false));

    public async Task<(uint PdOutLength, bool IsValid)> GetPdOutLengthAsync()
    {
        var data = await ReadIQCommParAsync(IQPar.IQParPDOutLength)
            .ConfigureAwait(false);
        return (DecodePdOutLength(data, out var isValid), isValid);
    }

    public async Task<uint> GetODLengthOperateAsync()
        => DecodeODLengthOperate(await ReadIQCommParAsync(IQPar.IQParODLengthOperate)
            .ConfigureAwait(false));

    /// <summary>
    /// Payload is the parameter number followed by the value bytes, e.g. data {0x01, 0x02} gives
    /// {number, 0x01, 0x02}; the reply is discarded.
    /// </summary>
    public Task WriteIQCommParAsync(IQPar number, List<byte> data)
    {
        var sendData = new List<byte> { (byte)number };
        sendData.AddRange(data);

        return SendRecvCommandAsync(IQCommChannel.IOLink,
            IQCommand.WriteIQPar, sendData);
    }

    public Task<List<byte>> ReadIQCommParAsync(IQPar number)
        => SendRecvCommandAsync(IQCommChannel.IOLink,
            IQCommand.ReadIQPar, new List<byte> { (byte)number });

    public async Task<IQMstStatus> GetMstStatusAsync(List<byte> pdIn)
    {
        // Checked before anything is sent, so a null list costs no exchange.
        if (pdIn is null)
        {
            throw new IQCommException("process data input list is null");
        }

        var getMstStatus = await SendRecvCommandAsync(
                IQCommChannel.IOLink,
                IQCommand.GetMstStatus,
                new List<byte>())
            .ConfigureAwait(false);

        return ParseMstStatus(getMstStatus, pdIn);
    }

    public Task SetPDOutAsync(List<byte> pdOut)
        => SendRecvCommandAsync(IQCommChannel.IOLink,
            IQCommand.SetPDOut, pdOut);

    public async Task SetOperModeAsync(IQMstMode mode, int timeoutSeconds)
    {
        await SendRecvCommandAsync(IQCommChannel.IOLink,
                IQCommand.SetOperMode, new List<byte> { (byte)mode })
            .ConfigureAwait(false);

        // Status is polled back to back with no delay, and the timer starts only after the mode
        // command has been answered. A timeoutSeconds of zero or less skips polling and throws at
        // once.
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed.TotalSeconds < timeoutSeconds)
        {
            IQMstStatus status = await GetMstStatusAsync(new List<byte>())
                .ConfigureAwait(false);
            if (IsModeReached(mode, status.state))
            {
                return;
            }
        }

        throw new Exception("Timeout. Cannot change mode");
    }

    public async Task<List<byte>> ReadODAsync(ushort index, byte subIndex)
    {
        await SendRecvCommandAsync(IQCommChannel.IOLink,
                IQCommand.ODReadReq, ODAddress(index, subIndex))
            .ConfigureAwait(false);

        // The response may only be fetched once the master reports the OD transfer finished;
        // otherwise WaitODRspAsync throws after five seconds.
        await WaitODRspAsync().ConfigureAwait(false);

        var llmRsp = await SendRecvCommandAsync(IQCommChannel.IOLink,
                IQCommand.ODReadRsp, new List<byte>())
            .ConfigureAwait(false);

        // Errors are checked while the leading error byte is still present, so the returned list
        // holds only the object data.
        ValidateIfErrRsp(llmRsp);

        /* Remove the IFErrRsp byte */
        llmRsp.RemoveAt(0);

        return llmRsp;
    }

    public async Task WriteODAsync(ushort index, byte subIndex, List<byte> data)
    {
        // Request payload is the three address bytes followed by the bytes to write.
        var transmitData = ODAddress(index, subIndex);
        transmitData.AddRange(data);

        await SendRecvCommandAsync(IQCommChannel.IOLink,
                IQCommand.ODWriteReq, transmitData)
            .ConfigureAwait(false);

        await WaitODRspAsync().ConfigureAwait(false);

        var llmRsp = await SendRecvCommandAsync(IQCommChannel.IOLink,
                IQCommand.ODWriteRsp, new List<byte>())
            .ConfigureAwait(false);

        ValidateIfErrRsp(llmRsp);
    }

    /// <summary>
    /// Index goes low byte first, then subindex: index 0x1234 and subIndex 5 give {0x34, 0x12,
    /// 0x05}.
    /// </summary>
    static List<byte> ODAddress(ushort index, byte subIndex)
        => new() { (byte)(index & 0xFF), (byte)(index >> 8 & 0xFF), subIndex };

    async Task WaitODRspAsync()
    {
        // One empty list is reused for every poll because GetMstStatusAsync rejects null.
        var newPDIn = new List<byte>();
        var timer = Stopwatch.StartNew();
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
