/*
 * Performs blocking ISDU object reads and writes over the IO-Link channel with the
 * FastProcessingIsdu command. Each operation sends one request frame, then keeps polling with a
 * one-byte NO_ISDU frame until the state bits in the reply show completion or five seconds pass.
 * Every reply is parsed by FastProcessingResponse. Switching the ISDU cache mode is a parameter
 * write; before disabling the cache, WaitODRsp is called first.
 */
using galnoria.com.IQCommLib;

namespace galnoria.com.iqCommLib;

/// <summary>
/// Bit 0 of the state byte means an ISDU response is ready, and bit 1 means a cached ISDU is still
/// pending.
/// </summary>
struct MST_FastProcessingStateT
{
  public bool IsIsduResponseReady;
  public bool IsCachedIsduAvailable;

  public MST_FastProcessingStateT(byte data)
  {
    IsIsduResponseReady = ((data & 0x01) == 0x01);
    IsCachedIsduAvailable = ((data & 0x02) == 0x02);
  }
}


/// <summary>
/// After the status byte is dropped, data[0] holds the state. Index, Subindex, Length and Value are
/// filled only when the ready bit is set, and stay null otherwise.
/// </summary>
class FastProcessingResponse
{
  public readonly MST_FastProcessingStateT State;
  public readonly ushort? Index;
  public readonly byte? Subindex;
  public readonly byte? Length;
  public readonly List<byte> Value;

  public FastProcessingResponse(List<byte> data)
  {
    // Removes the byte from the caller's own list, and throws on an empty reply.
    data.RemoveAt(0); // status byte is actually not part of the response

    State = new MST_FastProcessingStateT(data[0]);

    if (State.IsIsduResponseReady)
    {
      if (data.Count < 10)
        throw new Exception($"[{data.Count}] {BitConverter.ToString(data.ToArray())}. Invalid data");

      // The two bytes are reversed before BitConverter, so on a little-endian host data[6] is the
      // high byte: 0x00, 0x10 gives index 16.
      Index = BitConverter.ToUInt16(data.Skip(6).Take(2).Reverse().ToArray());
      Subindex = data[8];
      Length = data[9];
      Value = data.Skip(10).ToList();

      if(Value.Count == 0)
      {
        throw new Exception($"Data is empty");
      }
    }
  }
}







public static class FastProcessingExtention
{
  /// <summary>
  /// Defines transfer InstIsduSyncTransferState types
  /// </summary>
  private enum MST_ISDU_FAST_PROCESSING_NextIsduTypeE
  {
    MST_ISDU_FAST_PROCESSING_NO_ISDU = 0x00, // No ISDU transfer
    MST_ISDU_FAST_PROCESSING_READ_ISDU = 0x01, // Read ISDU
    MST_ISDU_FAST_PROCESSING_WRITE_ISDU = 0x02, // Write ISDU
  }

  /// <summary>
  /// The request is the type byte, five zero bytes, the index low byte first (0x1234 is sent as
  /// 0x34, 0x12), and then the subindex. The reply to the request is only checked for format. The
  /// returned bytes come from a poll reply.
  /// </summary>
  public static List<byte> ReadODSync(this IQCommLib.ProtocolCommunicator protocolCommunicator, ushort index, byte subIndex)
  {
    List<byte> send_data = new();

    send_data.Add((byte)MST_ISDU_FAST_PROCESSING_NextIsduTypeE.MST_ISDU_FAST_PROCESSING_READ_ISDU); // NextIsduType
    send_data.Add(0x00);                                                      // Coded
    send_data.Add(0x00);                                                      // Error Info
    send_data.Add(0x00);                                                      // Reserved
    send_data.Add(0x00);                                                      // Reserved
    send_data.Add(0x00);                                                      // Reserved
    send_data.Add((byte)(index & 0xFF));
    send_data.Add((byte)((index >> 8) & 0xFF));
    send_data.Add(subIndex);

    var response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommLib.IQCommChannel.IOLink, IQCommLib.IQCommand.FastProcessingIsdu, send_data));

    // From here on only the one-byte poll frame is sent, asking for the pending result without
    // starting a new ISDU.
    send_data = new List<byte>() { (byte)MST_ISDU_FAST_PROCESSING_NextIsduTypeE.MST_ISDU_FAST_PROCESSING_NO_ISDU };

    int counter = 0;
    // Each check sends one poll, and stops on the first reply with the ready bit set.
    if (!SpinWait.SpinUntil(new Func<bool>(() =>
    {
      counter++;

      response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommLib.IQCommChannel.IOLink, IQCommLib.IQCommand.FastProcessingIsdu, send_data));

      return response.State.IsIsduResponseReady;
    }), TimeSpan.FromSeconds(5)))
    {
      throw new TimeoutException($"Reading {index} {subIndex} failed because of ISDU timeout (5 seconds). ");
    }

    // A ready reply that still reports a cached ISDU is rejected and not returned.
    if (response.State.IsCachedIsduAvailable)
    {
      throw new InvalidOperationException("Not expected. ISDU from cache should be moved to transmit");
    }

    return response.Value;
  }

  /// <summary>
  /// The frame is the same as for a read, plus a length byte and the data. Polling happens only
  /// while the reply reports a cached ISDU. The returned Value is null unless the last reply parsed
  /// had its ready bit set.
  /// </summary>
  public static List<byte> WriteODSync(this IQCommLib.ProtocolCommunicator protocolCommunicator, ushort index, byte subIndex, List<byte> isdu_data)
  {
    List<byte> send_data = new();

    int counter;

    send_data.Add((byte)MST_ISDU_FAST_PROCESSING_NextIsduTypeE.MST_ISDU_FAST_PROCESSING_WRITE_ISDU); // NextIsduType
    send_data.Add(0x00);                                                      // Coded
    send_data.Add(0x00);                                                      // Error Info
    send_data.Add(0x00);                                                      // Reserved
    send_data.Add(0x00);                                                      // Reserved
    send_data.Add(0x00);                                                      // Reserved
    send_data.Add((byte)(index & 0xFF));
    send_data.Add((byte)((index >> 8) & 0xFF));
    send_data.Add(subIndex);
    send_data.Add((byte)isdu_data.Count);
    send_data.AddRange(isdu_data);

    var response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommLib.IQCommChannel.IOLink, IQCommLib.IQCommand.FastProcessingIsdu, send_data));

    send_data = new List<byte>() { (byte)MST_ISDU_FAST_PROCESSING_NextIsduTypeE.MST_ISDU_FAST_PROCESSING_NO_ISDU };

    if (response.State.IsCachedIsduAvailable)
    {
      counter = 0;
      if (!SpinWait.SpinUntil(new Func<bool>(() =>
      {
        counter++;

        response = new FastProcessingResponse(protocolCommunicator.SendRecvCommand(IQCommLib.IQCommChannel.IOLink, IQCommLib.IQCommand.FastProcessingIsdu, send_data));

        // Stops when the cached flag clears, whether or not the ready bit is set.
        return !response.State.IsCachedIsduAvailable;
      }), TimeSpan.FromSeconds(5)))
      {
        throw new TimeoutException($"Reading {index} {subIndex} failed because of ISDU timeout (5 seconds). ");
      }
    }

    return response.Value;
  }

  /// <summary>
  /// Writes the mode byte followed by 0x00.
  /// </summary>
  public static void SwitchCachedMode(this IQCommLib.ProtocolCommunicator protocolCommunicator, MST_IsduCacheModeE mode)
  {
    if (mode == MST_IsduCacheModeE.MST_ISDU_CACHE_ACTION_MODE_DISABLE)
    {
      protocolCommunicator.WaitODRsp();
    }

    protocolCommunicator.writeIQCommPar(IQCommLib.IQPar.IQParSetIsduCashedMode, new() { (byte)mode, 0x00 });
  }
}
