/*
 * Reads a BLOB from the device in one batched pass and returns its payload bytes. ReadOpen
 * supplies the data size and the CRC seed. If no segment count is given, one segment is read first
 * and the count is derived from its length. Then that many segment reads, one more read and a
 * finish command go to IsduBuffering.Execute as one list. Of the responses, the last is the
 * finish, the one before it is the CRC segment, and the rest are data segments. Each data
 * segment's flow counter is checked, its header byte is stripped, and it is appended. CheckCrc
 * then compares the payload with the received CRC.
 */
using galnoria.com.iqCommLib.DataTypes;
using galnoria.com.iqCommLib.FastProcessing.IsduBuffering;
using galnoria.com.IQCommLib.BLOB;
using Microsoft.Extensions.Logging;

namespace galnoria.com.iqCommLib.BLOB
{
  public class BlobBuffering : Blob
  {
    public BlobBuffering(ILogger? logger, IProtocolCommunicator protocolCommunicator) : base(logger, protocolCommunicator)
    {

    }

    /// <summary>
    /// Reads an information object
    /// </summary>
    /// <param name="channelId">id of chanel</param>
    /// <param name="segmentsQuantity">segments quantity (can be NULL)</param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    /// <exception cref="Exception"></exception>
    public List<byte> ReadBlob(short channelId, uint? segmentsQuantity)
    {
      var blobDataSize = ReadOpen(channelId, out uint initialCrcValue);
      _logger?.LogInformation($"Start receiving blob id: {channelId}, data size: {blobDataSize}");

      // Incremented before each comparison, so the first batched data response must carry counter
      // 1. After 15 it wraps to 0.
      byte flowCountExpected = 0;
      List<byte> fullData = [];
      if (!segmentsQuantity.HasValue)
      {
        var firstSegment = ReadBlobSegment(flowCountExpected, out bool lastSegment);
        if (lastSegment)
        {
          segmentsQuantity = 0;
        }
        else
        {
          // Counts the segments still to read after the first. For example, a size of 100 with
          // 30-byte segments gives 3 (remainder 10). A size of 90 gives 3, minus 1 because the
          // remainder is 0, so 2.
          segmentsQuantity = (uint)(blobDataSize / firstSegment.Count);
          if ((blobDataSize % firstSegment.Count) == 0) segmentsQuantity--;
        }

        fullData.AddRange(firstSegment);
        _logger?.LogTrace($"Blob segments quantity: {segmentsQuantity}");
        _logger?.LogTrace($"Blob segments size: {firstSegment.Count()}");
        _logger?.LogTrace($"Transmit size: {segmentsQuantity * firstSegment.Count()}, real: {blobDataSize} ");

        var mstCycleTime = _protocolCommunicator.GetMasterCycleTime();
        var odSizeOperate = _protocolCommunicator.GetODLengthOperate();
        // Only logged; it does not change the read. For example, size 1000, OD size 8 and cycle
        // value 20 give 125 × 2.0 = 250.
        var minContinualTime = (double)blobDataSize / odSizeOperate * (mstCycleTime * 0.1);
        _logger?.LogInformation($"Calculated (theoretical) minimum BLOB transmitted time: {minContinualTime} ms.");
      }

      List<IsduObject> requests = [];
      var segmentRead = new IsduObject(0x32, 0x0);
      // One read per expected data segment. The extra read added after the loop is the one whose
      // response is taken as the CRC segment.
      for (int i = 0; i < segmentsQuantity; i++)
      {
        requests.Add(segmentRead); // Multiple read blob segment
      }
      requests.Add(segmentRead);

      var requestBlobFinish = new blob_BlockHeaderT() { ucFunction = BlobHeaderFunctions.BLOB_Abort, ucSubFunction = BlobHeaderSubfunctions.BLOB_Finish };
      // GetValue packs the finish header into the single data byte sent with this request.
      var finishCrc = new IsduObject(0x32, 0, [requestBlobFinish.GetValue()]); // Blob finish - crc verification command
      requests.Add(finishCrc);

      var requestsResponses = IsduBuffering.Execute(_logger, _protocolCommunicator, requests);

      // Blob crc
      var blobFinish = requestsResponses.Last();
      // Finish and CRC are removed by position, so the loop below sees only data segments. This
      // depends on the request order built above.
      requestsResponses.Remove(blobFinish);
      var blobCrc = requestsResponses.Last();
      requestsResponses.Remove(blobCrc);

      // Blob data
      foreach (var blobSegment in requestsResponses)
      {
        // Any failed segment aborts the whole read before its data is appended.
        if (blobSegment.Item2.IsErrornous)
        {
          throw new InvalidOperationException($"UniqueId: {blobSegment.Item1.UniqueId}, Error: {blobSegment.Item2.Error}");
        }

        var blobSegmentData = blobSegment.Item2.Data;
        if ((blobSegmentData == null) || !blobSegmentData.Any())
        {
          throw new InvalidOperationException("Response data is empty");
        }

        flowCountExpected++;
        flowCountExpected &= 0x0f;

        // Analyze response
        var statusFunctionSubfunction = blobSegmentData[0];
        // The upper nibble is the function and the lower nibble is the flow counter. For example,
        // 0x23 gives function 2 and counter 3.
        var functionRecognized = (statusFunctionSubfunction >> 4) & 0x0F;
        var subfunctionRecognized = statusFunctionSubfunction & 0x0F;
        blobSegmentData = [.. blobSegmentData.Skip(1)];

        // Process data
        switch (functionRecognized)
        {
          case 2:
            if (subfunctionRecognized != flowCountExpected)
            {
              throw new Exception($"Invalid flow control: {subfunctionRecognized}, expected: {flowCountExpected}");
            }
            break;

          case 3: // last segment
            if (subfunctionRecognized != 0)
            {
              throw new Exception($"Invalid flow control: {subfunctionRecognized}, expected: {0}");
            }
            // A function-3 segment is accepted only as the final data response; one earlier in the
            // list throws.
            if (!blobSegment.Equals(requestsResponses.Last()))
            {
              throw new InvalidOperationException($"Invalid position of last segment. UniqueId: {blobSegment.Item1.UniqueId}");
            }
            break;

          default:
            throw new Exception($"Invalid flow of state machine. Allowed commands (0x02, 0x03), but {functionRecognized}");
        }

        fullData.AddRange(blobSegmentData);
      }

      // Runs before the finish result is checked, so a CRC mismatch is reported ahead of a finish
      // error.
      CheckCrc(blobCrc.Item2.Data, [.. fullData], initialCrcValue);

      if (blobFinish.Item2.IsErrornous)
      {
        throw new InvalidOperationException($"Blob finish failed with Error: {blobFinish.Item2.Error}");
      }

      return fullData;
    }

    // CHECK C1120-02 Check CRC command on the simulator (Slave)
    private void CheckCrc(ReadOnlySpan<byte> blobCrcSegment, ReadOnlySpan<byte> blobData, uint initialCrcValue)
    {
      var statusFunctionSubfunction = blobCrcSegment[0];
      var functionRecognized = (statusFunctionSubfunction >> 4) & 0x0F;
      var subfunctionRecognized = statusFunctionSubfunction & 0x0F;

      // The CRC segment's header byte must be 0x40: function 4, subfunction 0.
      if ((functionRecognized != 0x04) || (subfunctionRecognized != 0x00))
      {
        throw new Exception($"Invalid flow of state machine. Expected CRC function (0x04, subindex: 0x00), but {functionRecognized}:{subfunctionRecognized}");
      }

      blobCrcSegment = blobCrcSegment.ToArray().Skip(0).ToArray();
      if (BitConverter.IsLittleEndian)
      {
        // On little-endian hosts, reversing makes ToUInt32 read the trailing four bytes as a
        // big-endian value. For example, [0x40,0x12,0x34,0x56,0x78] gives 0x12345678.
        blobCrcSegment = Enumerable.Reverse(blobCrcSegment.ToArray()).ToArray();
      }

      uint blobCrc = BitConverter.ToUInt32([.. blobCrcSegment]);
      uint crcCalculated = utils_Crc32k([.. blobData], (uint)blobData.Length, initialCrcValue);

      if (blobCrc != crcCalculated)
      {
        throw new Exception($"BLOB CRC is not equal. Received: 0x{blobCrc:X}, calculated: 0x{crcCalculated:X}");
      }
    }
  }
}
