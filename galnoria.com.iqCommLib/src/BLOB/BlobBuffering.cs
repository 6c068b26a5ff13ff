/*
 * Reads a BLOB from the device over ISDU. It opens the transfer and, when no count is given,
 * probes one segment to size it. It then sends all remaining segment reads, a CRC read and a
 * finish write as one buffered batch. Responses are checked in batch order: each data segment's
 * header must carry the next 4-bit sequence number, and a finished marker may only come last. The
 * CRC reply is then compared with a checksum over all received bytes, and finally the finish reply
 * is checked. ReadOpen supplies the size and the initial CRC value used by both the segment count
 * and the CRC check.
 */
using galnoria.com.IQCommLib.BLOB;
using galnoria.com.iqCommLib.DataTypes;
using galnoria.com.iqCommLib.FastProcessing;
using galnoria.com.iqCommLib.FastProcessing.IsduBuffering;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace galnoria.com.iqCommLib.BLOB
{
    public class BlobBuffering : Blob
    {
        public BlobBuffering(ILogger logger, IProtocolCommunicator protocolCommunicator)
            : base(logger, protocolCommunicator)
        {
        }
        /// <summary>
        /// segmentsQuantity, when given, is the number of data segments to request; when null it is
        /// derived from a probe read. Returns the concatenated payload, with each buffered
        /// segment's header byte removed, and throws on any error reply, sequence mismatch or CRC
        /// mismatch.
        /// </summary>
        public List<byte> ReadBlob(short channelId, uint? segmentsQuantity)
        {
            var bytes2transmit = ReadOpen(channelId, out var initialCrcValue);
            _logger?.LogInformation($"Start receiving blob id: {channelId}, data size: {bytes2transmit}");
            // The probe read uses sequence 0, so the first buffered segment is expected with 1;
            // without a probe it is expected with 0, so the count starts at 15 and wraps.
            byte seqNum = segmentsQuantity is null ? default : (byte)15;
            var loadedBlob = new List<byte>();
            if (segmentsQuantity is null)
            {
                var dummyRead = ReadBlobSegment(seqNum, out var isFinished);
                if (isFinished == true)
                {
                    segmentsQuantity = 0;
                }
                else
                {
                    // Segments still needed after the probe. For example, 100 bytes with an 8-byte
                    // probe gives 100/8 = 12, remainder 4, so 12 more reads. For 96 bytes the
                    // division is exact, giving 12, and the decrement below leaves 11, because the
                    // probe already delivered one full segment.
                    segmentsQuantity = (uint)((ulong)bytes2transmit / (ulong)dummyRead.Count);
                    if (((ulong)bytes2transmit % (ulong)dummyRead.Count) == 0)
                    {
                        segmentsQuantity = segmentsQuantity is not null ? segmentsQuantity - 1 : null;
                    }
                }
                loadedBlob.AddRange(dummyRead);
                _logger?.LogTrace($"Blob segments quantity: {segmentsQuantity}");
                _logger?.LogTrace($"Blob segments size: {dummyRead.Count()}");
                _logger?.LogTrace($"Transmit size: {(long?)segmentsQuantity * dummyRead.Count()}, real: {bytes2transmit} ");
                var masterCycleTime = _protocolCommunicator.GetMasterCycleTime();
                var odLength = _protocolCommunicator.GetODLengthOperate();
                // Estimate used only for logging: bytes divided by OD length gives the number of
                // cycles, multiplied by the master cycle time scaled by 0.1 to milliseconds.
                double requestedTime = (double)bytes2transmit / odLength * (masterCycleTime * 0.1/*ms*/);
                _logger?.LogInformation($"Calculated (theoretical) minimum BLOB transmitted time: {requestedTime} ms.");
            }
            var requests = new List<IsduObject>();
            var prototype = new IsduObject(index: 50,
                                                             subindex: 0);
            // One payload-less request per data segment; the same prototype instance is reused for
            // each.
            for (var i = 0; i < segmentsQuantity; i++)
            {
                requests.Add(prototype);
            }
            // Extra request whose response is taken as the CRC segment that CheckCrc verifies.
            requests.Add(prototype);
            blob_BlockHeaderT blobFinish = new blob_BlockHeaderT
            {
                ucFunction = BlobHeaderFunctions.BLOB_Abort,
                ucSubFunction = BlobHeaderSubfunctions.BLOB_Finish
            };
            // One-element list: SetCount sizes it so that index 0 can be assigned.
            var blobFinishData = new List<byte>(capacity: 1);
            CollectionsMarshal.SetCount(blobFinishData, 1);
            blobFinishData[0] = blobFinish.GetValue();
            var IsduFinish = new IsduObject(index: 50, subindex: 0, data: blobFinishData);
            requests.Add(IsduFinish);
            // Results pair each request (Item1) with its response (Item2) in queued order, so the
            // last two entries are the finish reply and the CRC reply.
            var IsduBuffering = FastProcessing.IsduBuffering.IsduBuffering.Execute(_logger, _protocolCommunicator, requests);
            var finish = IsduBuffering.Last();
            IsduBuffering.Remove(finish);
            var finishCrc = IsduBuffering.Last();
            IsduBuffering.Remove(finishCrc);
            foreach (var item in IsduBuffering)
            {
                if (item.Item2.IsErrornous)
                {
                    throw new InvalidOperationException($"UniqueId: {item.Item1.UniqueId}, Error: {item.Item2.Error}");
                }
                var responseBytes = item.Item2.Data;
                if (responseBytes is null || responseBytes.Length == 0)
                {
                    throw new InvalidOperationException($"Response data is empty");
                }
                // The expected sequence is advanced before the check and masked to 4 bits, so 15
                // wraps to 0.
                seqNum += 1;
                seqNum &= 15;
                // Upper nibble is the function, lower nibble the sequence number or subfunction;
                // this byte is dropped before the payload is appended.
                var header = responseBytes[0];
                var function = (header >> 4) & 15;
                var subfunction = (header) & 15;
                responseBytes = responseBytes.Skip(1).ToArray();
                switch (function)
                {
                    case 2: //working
                        if (subfunction != seqNum)
                        {
                            throw new Exception($"Invalid flow control: {subfunction}, expected: {seqNum}");
                        }
                        break;
                    case 3: //finished
                        if (subfunction != 0)
                        {
                            throw new Exception($"Invalid flow control: {subfunction}, expected: {0}");
                        }
                        // A finished marker followed by more entries means the batch held more
                        // data reads than the device had segments.
                        if (!Equals(item, IsduBuffering.Last()))
                        {
                            throw new InvalidOperationException($"Invalid position of last segment. UniqueId: {item.Item1.UniqueId}");
                        }
                        break;
                    default:
                        throw new Exception($"Invalid flow of state machine. Allowed commands (0x02, 0x03), but {function}");
                }
                loadedBlob.AddRange(responseBytes);
            }
            // The CRC covers every collected byte, probe payload included, and is checked before
            // the finish reply, so a CRC mismatch is reported ahead of a finish error.
            CheckCrc(finishCrc.Item2.Data, loadedBlob.ToArray(), initialCrcValue);
            if (finish.Item2.IsErrornous)
            {
                throw new InvalidOperationException($"Blob finish failed with Error: {finish.Item2.Error}");
            }
            return loadedBlob;
        }
        private void CheckCrc(ReadOnlySpan<byte> blobCrcSegment, ReadOnlySpan<byte> blobData, uint initialCrcValue)
        {
            // Segment must start with header 0x40, that is function 4 with subfunction 0.
            var header = blobCrcSegment[0];
            var function = (header >> 4) & 15;
            var subfunction = (header) & 15;
            if (function != 4 || subfunction != 0)
            {
                throw new Exception($"Invalid flow of state machine. Expected CRC function (0x04, subindex: 0x00), but {function}:{subfunction}");
            }
            var reply = blobCrcSegment.ToArray().Skip(0).ToArray();
            // On a little-endian host the whole segment is reversed, so reading four bytes at
            // offset 0 takes its last four bytes as big-endian: [0x40, A, B, C, D] yields A<<24 |
            // B<<16 | C<<8 | D.
            if (BitConverter.IsLittleEndian)
                reply = blobCrcSegment.ToArray().Reverse().ToArray();
            var reportedCrcValue = (uint)BitConverter.ToUInt32(reply.ToArray(), 0);
            // Computed over the whole blob, seeded with the initial value returned by ReadOpen.
            var calculatedCrcValue = utils_Crc32k(blobData.ToArray(), (uint)blobData.Length, initialCrcValue);
            if (reportedCrcValue != calculatedCrcValue)
            {
                throw new Exception($"BLOB CRC is not equal. Received: 0x{reportedCrcValue:X}, calculated: 0x{calculatedCrcValue:X}");
            }
        }
    }
}
