/*
 * Reads and writes ISDU objects over the IO-Link channel with the fast-processing command.
 * ReadODSync and WriteODSync send one full request: the ISDU type, four zero bytes, a zero length,
 * the index low byte first and the subindex, plus length and data for a write. They then poll with
 * a single zero byte until the state byte says the response is ready (read) or the cached flag
 * clears (write), giving up after 5 seconds. FastProcessingResponse decodes every reply.
 * SwitchCachedMode writes the cache-mode parameter, first calling WaitODRsp when disabling.
 */
using galnoria.com.IQCommLib;

namespace galnoria.com.iqCommLib
{
  internal struct MST_FastProcessingStateT
  {
    public bool IsIsduResponseReady;
    public bool IsCachedIsduAvailable;
    public MST_FastProcessingStateT(byte data)
    {
      // Bit 0 marks a ready ISDU response and bit 1 a cached ISDU, so 0x03 sets both flags and
      // 0x02 sets only the cached one.
      IsIsduResponseReady = ((data & 0x01) == 0x01);
      IsCachedIsduAvailable = ((data & 0x02) == 0x02);
    }
  }

  internal class FastProcessingResponse
  {
    public readonly MST_FastProcessingStateT State;
    /// <summary>
    /// Index, Subindex, Length and Value stay null unless the state byte reports a ready response.
    /// </summary>
    public readonly ushort? Index;
    public readonly byte? Subindex;
    public readonly byte? Length;
    public readonly List<byte> Value;
    public FastProcessingResponse(List<byte> data)
    {
      // This changes the caller's list: afterwards data[0] is the state byte, bytes 1 to 5 are
      // skipped, 6 and 7 hold the index, 8 the subindex, 9 the length and 10 onward the value.
      data.RemoveAt(0); // remove command counter

      State = new MST_FastProcessingStateT(data[0]);
      if (State.IsIsduResponseReady)
      {
        if (data.Count < 10) throw new Exception($"[{data.Count}] {BitConverter.ToString(data.ToArray())}. Invalid data");
        // The reply carries the index high byte first, so 0x12 0x34 is reversed and, on a
        // little-endian host, reads as 0x1234.
        Index = BitConverter.ToUInt16(data.Skip(6).Take(2).Reverse().ToArray());
        Subindex = data[8];
        Length = data[9];
        Value = data.Skip(10).ToList();
        if (Value.Count == 0) throw new Exception($"Data is empty");
      }
    }
  }

  public static class FastProcessingExtention
  {

    private enum MST_ISDU_FAST_PROCESSING_NextIsduTypeE
    {
      MST_ISDU_FAST_PROCESSING_NO_ISDU = 0,
      MST_ISDU_FAST_PROCESSING_READ_ISDU = 1,
      MST_ISDU_FAST_PROCESSING_WRITE_ISDU = 2
    }

    public static List<byte> ReadODSync(this ProtocolCommunicator protocolCommunicator, ushort index, byte subIndex)
    {
      // first try to read. In case if a value is in cache - it will be return cached value in response, otherwise planned ISDU is scheduled.
      var send_data = new List<byte>();
      send_data.Add((byte)MST_ISDU_FAST_PROCESSING_NextIsduTypeE.MST_ISDU_FAST_PROCESSING_READ_ISDU);
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // Length
      // The request sends the index low byte first, so 0x1234 goes out as 0x34 0x12, the opposite
      // order to the reply.
      send_data.Add((byte)(index & 0xFF));
      send_data.Add((byte)((index >> 8) & 0xFF));
      send_data.Add(subIndex);

      var response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommChannel.IOLink, IQCommand.FastProcessingIsdu, send_data));
      // Later polls send only a 0, the NO_ISDU type, so only the first request carries the index
      // and subindex.
      send_data = new List<byte> { 0x00 };

      int counter = 0;
      // SpinUntil reruns the lambda until it returns true or 5 seconds pass. Each run sends a
      // fresh poll and replaces response, so the first reply is never returned even if it was
      // already ready.
      if (!SpinWait.SpinUntil(() => { counter++; response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommChannel.IOLink, IQCommand.FastProcessingIsdu, send_data)); return response.State.IsIsduResponseReady; }, TimeSpan.FromSeconds(5)))
      {
        throw new TimeoutException($"Reading {index} {subIndex} failed because of ISDU timeout (5 seconds). ");
      }

      if (response.State.IsCachedIsduAvailable)
      {
        throw new InvalidOperationException("Not expected. ISDU from cache should be moved to transmit");
      }

      return response.Value;
    }

    public static List<byte> WriteODSync(this ProtocolCommunicator protocolCommunicator, ushort index, byte subIndex, List<byte> isdu_data)
    {
      var send_data = new List<byte>();
      send_data.Add((byte)MST_ISDU_FAST_PROCESSING_NextIsduTypeE.MST_ISDU_FAST_PROCESSING_WRITE_ISDU);
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // MouduleCommIndex
      send_data.Add(0x00); // Length
      send_data.Add((byte)(index & 0xFF));
      send_data.Add((byte)((index >> 8) & 0xFF));
      send_data.Add(subIndex);
      // The data length is sent as one byte right before the data itself.
      send_data.Add((byte)isdu_data.Count);
      send_data.AddRange(isdu_data);
      var response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommChannel.IOLink, IQCommand.FastProcessingIsdu, send_data));
      send_data = new List<byte> { 0x00 };

      // Polling starts only when the first reply reports a cached ISDU. Otherwise that first reply
      // is returned, and its Value is null unless its ready bit was set.
      if (response.State.IsCachedIsduAvailable)
      {
        int counter = 0;
        if (!SpinWait.SpinUntil(() => { counter++; response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommChannel.IOLink, IQCommand.FastProcessingIsdu, send_data)); return !response.State.IsCachedIsduAvailable; }, TimeSpan.FromSeconds(5)))
        {
          throw new TimeoutException($"Reading {index} {subIndex} failed because of ISDU timeout (5 seconds). ");
        }
      }

      return response.Value;
    }

    public static void SwitchCachedMode(this ProtocolCommunicator protocolCommunicator, MST_IsduCacheModeE mode)
    {
      // Before the cache is disabled, WaitODRsp runs first. The parameter is then written as the
      // mode byte followed by 0x00.
      if (mode == MST_IsduCacheModeE.CACHE_DISABLED) protocolCommunicator.WaitODRsp();
      protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte> { (byte)mode, 0x00 });
    }
  }
}
