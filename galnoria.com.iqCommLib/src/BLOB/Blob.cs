/*
 * Transfers a BLOB to or from a device in blocks through ISDU index 0x32, using
 * IProtocolCommunicator. Every transfer runs in the same order. A start block names the channel.
 * An info reply gives the size (read) or the capacity and maximum ISDU size (write). Then come
 * numbered segments with a 4-bit flow counter, a last segment, a CRC block and a finish block. The
 * CRC from utils_Crc32k, seeded with 1, is checked on reads and sent on writes. Writes can go
 * through the communicator's cached ISDU mode, which is switched on before the segments and
 * switched off in a finally block after polling until the cache drains. Status text and
 * percentages go out through the two events.
 */
using galnoria.com.iqCommLib;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnoria.com.IQCommLib.BLOB
{
    public class Blob
    {
        /// <summary>
        /// Receives status lines from LogMessage, including the empty strings written at the end of
        /// write transfers.
        /// </summary>
        public delegate void LoogingDelegate(string message);

        /// <summary>
        /// Receives a completion percentage from ReportProgress after every segment sent or
        /// received.
        /// </summary>
        public delegate void PercentageLoggingDelegate(uint percent);

        private const int ISDU_INDEX_ID = 0x31;

        /// <summary>
        /// Index through which every block of a transfer is written and read, always at subindex 0.
        /// </summary>
        protected const int ISDU_INDEX_CH = 0x32;

        protected const int FUNC_INFO = 1;

        /// <summary>
        /// Function codes checked against the high nibble of received block headers; 2, 3 and 4
        /// match the segment, last and CRC entries of BlobHeaderFunctions.
        /// </summary>
        protected const int FUNC_SEGMENT = 2;

        protected const int FUNC_LAST_SEGMENT = 3;

        protected const int FUNC_CRC_SIGNATURE = 4;

        private const uint CRC_INITIAL_VALUE = 1;

        protected IProtocolCommunicator? _protocolCommunicator;

        protected ILogger? _logger;

        #region Constructor
        /// <summary>
        /// Neither argument is checked here; a null communicator is first caught when SendBlock or
        /// ReceiveBlock runs, and they throw NullReferenceException.
        /// </summary>
        public Blob(ILogger logger, IProtocolCommunicator protocolCommunicator)
        {
            _logger = logger;
            _protocolCommunicator = protocolCommunicator;
        }

        #endregion //Constructor

        public event LoogingDelegate? LoggingEvent;

        public event PercentageLoggingDelegate? PercentageEvent;

        /// <summary>
        /// Reads a whole BLOB. It sends the start block and size query, reads segments until the
        /// device marks the last one, then reads the CRC block, which must match the CRC computed
        /// over all received bytes before the finish block is sent. Returns only payload bytes,
        /// without block headers.
        /// </summary>
        public List<byte> ReadBlob(short channelId)
        {
            uint initialCrcValue;
            // The reported size only drives progress; the loop ends on the last-segment marker,
            // not on a byte count.
            uint dataSize = ReadOpen(channelId, out initialCrcValue);
            LogMessage($"Start receiving blob id: {channelId}, data size: {dataSize}");
            bool isLastSegment = false;
            byte flowControl = 0;
            List<byte> blobByteList = new List<byte>();
            do
            {
                List<byte> responseList = ReadBlobSegment(flowControl, out isLastSegment);
                // Expected counter for the next segment cycles 0..15: after 15 the increment gives
                // 16 and the mask turns it back into 0.
                flowControl++;
                flowControl &= 0xF;
                blobByteList.AddRange(responseList);
                // The announced size is the 100% mark, so 300 of 1200 bytes reports 25.
                ReportProgress(blobByteList.Count, (int)dataSize);
            }
            while (!isLastSegment);

            // The CRC arrives most significant byte first; reversing on little-endian hosts lets
            // BitConverter read it, and only the first four bytes after the header are used.
            byte[] crcBytes = ReadCrc().ToArray();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(crcBytes);
            }

            uint crc = BitConverter.ToUInt32(crcBytes, 0);
            // The CRC covers the payload bytes in arrival order, seeded with the value from
            // ReadOpen.
            uint calculatedCrc = utils_Crc32k(blobByteList.ToArray(), (uint)blobByteList.Count, initialCrcValue);
            // A mismatch throws before Finish, so no finish block is sent for that transfer.
            if (crc != calculatedCrc)
            {
                throw new Exception($"BLOB CRC is not equal. Received: 0x{crc:X}, calculated: 0x{calculatedCrc:X}");
            }

            Finish();
            return blobByteList;
        }

        /// <summary>
        /// Writes dataList in segments of at most maxIsduSize minus one bytes, optionally through
        /// cached ISDU mode, then sends the CRC of the whole list and the finish block. dataList
        /// itself stays unchanged because segmenting works on a copy.
        /// </summary>
        public void WriteBlob(short channelId, List<byte> dataList, bool isCached)
        {
            uint initialCrcValue;
            uint maxIsduSize;
            uint maxBlobCapacity = WriteOpen(channelId, out initialCrcValue, out maxIsduSize);
            // Runs after the start block and info reply but before any segment; a list longer than
            // the reported capacity is rejected.
            if ((ulong)maxBlobCapacity < (ulong)dataList.Count)
            {
                throw new Exception($"BLOB capacity {maxBlobCapacity} is less then requested: {dataList.Count}");
            }

            LogMessage($"Start transmitting blob id: {channelId}, data size: {dataList.Count}");
            uint masterCycleTime = _protocolCommunicator.GetMasterCycleTime();
            uint odLengthOperate = _protocolCommunicator.GetODLengthOperate();
            // Ratio of ISDU size to the communicator's OD length, for example 232 / 8 = 29; it
            // sizes the cache wait in the finally block.
            double cyclesPerSegment = (double)maxIsduSize / (double)odLengthOperate;      

            // Set only after every segment was handed over; while it is false, errors from the
            // cache wait are dropped.
            bool transferred = false;
            try
            {
                // Enabled inside the try, so the finally block disables cached mode even if a
                // segment write throws.
                if (isCached)
                {
                    _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte> { 1, 0 });  // Enable
                }

                byte flowControl = 0;
                List<byte> dataCopy = new List<byte>(dataList);
                // One byte of each ISDU is kept for the block header. With maxIsduSize 232, a
                // 500-byte list goes out as 231, 231 and 38 bytes.
                int actualSize = (int)maxIsduSize - 1;

                // The do-while runs at least once, so an empty list still sends one header-only
                // last segment.
                do
                {
                    int nrOfBytes2Transmit = dataCopy.Count > actualSize ? actualSize : dataCopy.Count;
                    List<byte> dataSeg = dataCopy.GetRange(0, nrOfBytes2Transmit);
                    dataCopy.RemoveRange(0, nrOfBytes2Transmit);
                    // A segment is flagged last when no bytes remain in the copy after it is cut
                    // off.
                    WriteBlobSegment(dataSeg, ref flowControl, !dataCopy.Any<byte>());
                    flowControl++;
                    flowControl &= 0xF;
                    ReportProgress(dataList.Count - dataCopy.Count, dataList.Count);
                }
                while (dataCopy.Any<byte>());
                transferred = true;
            }
            finally
            {
                if (isCached)
                {
                    // Wait budget of three segments, used as milliseconds by
                    // Wait4CacheIsduTransmitted: with 29 cycles per segment and master cycle time
                    // 20, 3 * 29 * 2.0 = 174.
                    int max4transfer = (int)(3d * cyclesPerSegment * ((double)masterCycleTime * 0.1));
                    // If the segment loop failed, an error from this wait is dropped so the loop's
                    // exception keeps propagating; after a complete transfer a timeout or disabled
                    // cache reaches the caller.
                    try
                    {
                        Wait4CacheIsduTransmitted(max4transfer);
                    }
                    catch (Exception) when (!transferred)
                    {
                    }
                    finally
                    {
                        // Cached mode is switched off and its OD response awaited even when the
                        // wait threw.
                        _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte> { 0, 0 });  // Disable
                        _protocolCommunicator.WaitODRsp();
                    }
                }

                LogMessage("");
            }
            // Computed over the original list and sent only after the finally block, so a transfer
            // that threw never reaches the CRC or finish blocks.
            uint calculatedCrc = utils_Crc32k(dataList.ToArray(), (uint)dataList.Count, initialCrcValue);
            WriteCrc(calculatedCrc);
            Finish();
        }

        /// <summary>
        /// Always-cached variant of WriteBlob. It logs an estimated minimum time, waits for an OD
        /// response when the cached write's reply has 0 in its second byte or at the last segment,
        /// and logs the measured time.
        /// </summary>
        public void WriteBlobCashed2(short channelId, List<byte> dataList)
        {
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            uint initialCrcValue;
            uint maxIsduSize;
            uint maxBlobCapacity = WriteOpen(channelId, out initialCrcValue, out maxIsduSize);
            if ((ulong)maxBlobCapacity < (ulong)dataList.Count)
            {
                throw new Exception($"BLOB capacity {maxBlobCapacity} is less then requested: {dataList.Count}");
            }

            LogMessage($"Start transmitting blob id: {channelId}, data size: {dataList.Count}");
            uint calculatedCrc;
            try
            {
                uint masterCycleTime = _protocolCommunicator.GetMasterCycleTime();
                uint odLengthOperate = _protocolCommunicator.GetODLengthOperate();
                // Estimate used only for the log: 100000 bytes with maxIsduSize 232 gives 100000 /
                // 231 + 1 = 433.
                long blobSegments = ((long)dataList.LongCount() / (long)(maxIsduSize - 1)) + 1L;
                double cyclesPerSegment = (double)maxIsduSize / (double)odLengthOperate;
                // Despite its name this holds the estimated time: 433 * 29 * (20 * 0.1) = 25114
                // for master cycle time 20 and OD length 8, which the log divides by 1000 and
                // prints as 25 seconds.
                double dataSize = (double)blobSegments * cyclesPerSegment * ((double)masterCycleTime * 0.1);
                LogMessage($"Calculated (theoretical) minimum BLOB transmitted time: {(uint)(dataSize / 1000.0)} seconds. " +
                    $"This time is not include depending device implementation");
                // Enabled inside the try so the finally block switches cached mode off even if
                // enabling throws; the stopwatch starts right after.
                _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte> { 1, 0 });  // Enable
                stopwatch.Start();
                byte flowControl = 0;
                List<byte> dataCopy = new List<byte>(dataList);
                int actualSize = (int)maxIsduSize - 1;
                int max4transfer;
                do
                {
                    int bytes2transmit = dataCopy.Count > actualSize ? actualSize : dataCopy.Count;
                    List<byte> blobByte = dataCopy.GetRange(0, bytes2transmit);
                    dataCopy.RemoveRange(0, bytes2transmit);

                    List<byte> blobSegmentResponse = WriteBlobSegmentCashed(blobByte, ref flowControl, !dataCopy.Any<byte>());
                    // Reads the reply's second byte, so the cached write must return at least two
                    // bytes. A 0 there, or the last segment, blocks until the OD response arrives,
                    // and after the last segment the write response is fetched too.
                    if (blobSegmentResponse[1] == 0 || !dataCopy.Any<byte>())
                    {
                        _protocolCommunicator.WaitODRsp();
                        if (!dataCopy.Any<byte>())
                        {
                            _protocolCommunicator.getODWriteResponse();
                        }
                    }

                    flowControl++;
                    flowControl &= 0xF;
                    ReportProgress(dataList.Count - dataCopy.Count, dataList.Count);
                }
                while (dataCopy.Any<byte>());
                // Unlike WriteBlob, an error while waiting for the cache to drain always
                // propagates, after the finally block has disabled cached mode.
                max4transfer = (int)(3.0 * cyclesPerSegment * ((double)masterCycleTime * 0.1));
                Wait4CacheIsduTransmitted(max4transfer);
            }
            finally
            {
                // Runs on success and failure, so the elapsed time is logged and cached mode
                // disabled in both cases.
                stopwatch.Stop();
                LogMessage("");
                LogMessage($"Blob transfer Time: {stopwatch.Elapsed.TotalSeconds} seconds");
                _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte> { 0, 0 });  // Disable
                _protocolCommunicator.WaitODRsp();
                LogMessage("");
            }

            calculatedCrc = utils_Crc32k(dataList.ToArray(), (uint)dataList.Count, initialCrcValue);
            WriteCrc(calculatedCrc);
            Finish();
        }

        /// <summary>
        /// Waits for the communicator's ISDU cache to empty. It sleeps half the budget, then polls
        /// every tenth of it, throwing if cached mode is no longer enabled or polling exceeds twice
        /// the budget. For 174 ms it sleeps 87 and polls every 17.
        /// </summary>
        private void Wait4CacheIsduTransmitted(int expectedTimeMs)
        {
            System.Threading.Thread.Sleep(expectedTimeMs / 2);
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (true)
            {
                var isduCachedInfo = _protocolCommunicator.ReadIsduCachedInfo();
                if (isduCachedInfo.CachedMode != MST_IsduCacheModeE.CACHE_ENABLE)
                {
                    throw new InvalidOperationException("Cached mode is disabled");
                }
                if (!isduCachedInfo.IsIsduInTransfer)
                {
                    break;
                }

                // The timeout clock starts after the first sleep, so the whole wait can reach
                // about two and a half times the budget.
                if (stopwatch.Elapsed.TotalMilliseconds > expectedTimeMs * 2)
                {
                    throw new InvalidOperationException("Timeout waiting until all cached isdu transmitted");
                }

                // Below 10 ms the integer division gives 0, so polling repeats without sleeping.
                System.Threading.Thread.Sleep(expectedTimeMs / 10);
            }
        }

        /// <summary>
        /// Opens a transfer for both ReadOpen and WriteOpen: function 0x0F, subfunction 1, then the
        /// channel id as two bytes, most significant first, so channel 5 goes out as 00 05.
        /// </summary>
        private void Start(short channelId)
        {
            blob_BlockHeaderT msg = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_Abort,
                ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Write
            };
            byte[] bytes = BitConverter.GetBytes(channelId);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            List<byte> data = bytes.ToList();
            SendBlock(msg, data);
        }

        /// <summary>
        /// Closes the transfer with function 0x0F, subfunction 2 and no payload.
        /// </summary>
        private void Finish()
        {
            blob_BlockHeaderT msg = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_Abort,
                ucSubFunction = BlobHeaderSubfunctions.BLOB_Finish
            };
            List<byte> data = new List<byte>();
            SendBlock(msg, data);
        }

        /// <summary>
        /// Inserts the header byte at the front of data in place, so the caller's list grows by
        /// one; every caller here passes a list built just for the call.
        /// </summary>
        private void SendBlock(blob_BlockHeaderT header, List<byte> data)
        {
            if (_protocolCommunicator == null)
            {
                throw new NullReferenceException("Communication is not initialized");
            }

            data.Insert(0, header.GetValue());
            _protocolCommunicator.WriteOD(ISDU_INDEX_CH, 0, data);
        }

        /// <summary>
        /// Same framing as SendBlock, but through the communicator's cached write, whose reply is
        /// returned.
        /// </summary>
        private List<byte> SendBlockCashed(blob_BlockHeaderT header, List<byte> data)
        {
            if (_protocolCommunicator == null)
            {
                throw new NullReferenceException("Communication is not initialized");
            }

            data.Insert(0, header.GetValue());

            var retVal = _protocolCommunicator.WriteODCashed(ISDU_INDEX_CH, 0, data);
            return retVal;
        }

        /// <summary>
        /// Returns the raw block with its header byte still at position 0.
        /// </summary>
        private List<byte> ReceiveBlock()
        {
            if (_protocolCommunicator == null)
            {
                throw new NullReferenceException("Communication is not initialized");
            }

            return _protocolCommunicator.ReadOD(ISDU_INDEX_CH, 0);
        }

        /// <summary>
        /// Parses the info reply that follows Start. It must be exactly five bytes: a header whose
        /// function is 1 and whose subfunction equals the argument, then a four-byte value, most
        /// significant first. 00 00 04 B0 after the header gives 1200.
        /// </summary>
        private uint OpenRead(BlobHeaderSubfunctions subfunction)
        {
            List<byte> responseData = ReceiveBlock();
            if (responseData.Count != 5)
            {
                throw new Exception($"Invalid response data size: {responseData.Count}, expected : 5");
            }

            blob_BlockHeaderT blobHeader = new blob_BlockHeaderT(responseData[0]);
            if (blobHeader.ucFunction != BlobHeaderFunctions.BLOB_Info_Read
                    || blobHeader.ucSubFunction != subfunction)
            {
                throw new Exception($"Unexpected BLOB header respons {blobHeader.ucFunction}:{blobHeader.ucSubFunction} expected : {1}:0");
            }

            byte[] bytes = responseData.GetRange(1, responseData.Count - 1).ToArray();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            uint value = BitConverter.ToUInt32(bytes, 0);
            return value;
        }

        /// <summary>
        /// Read transfers expect subfunction 0 in the info reply and use a CRC seed of 1.
        /// </summary>
        protected uint ReadOpen(short channelId, out uint initialCrcValue)
        {
            Start(channelId);
            uint blobSize = OpenRead(BlobHeaderSubfunctions.BLOB_Info_Read);
            initialCrcValue = 1U;
            return blobSize;
        }

        /// <summary>
        /// Takes the next block and strips its header. A normal segment must carry the expected
        /// counter in the low nibble. A last segment must carry 0 and sets isLastSegment. Any other
        /// function throws.
        /// </summary>
        protected List<byte> ReadBlobSegment(byte flowControl, out bool isLastSegment)
        {
            isLastSegment = false;
            List<byte> responseData = ReceiveBlock();
            // An empty reply fails here on the index access.
            byte header = responseData[0];
            // High nibble is the function and low nibble the subcode, so header 0x23 is a segment
            // with counter 3.
            int serviceId = (header >> 4) & 0xF;
            int subCode = header & 0xF;
            responseData.RemoveAt(0);
            switch (serviceId)
            {
                case FUNC_SEGMENT:
                    if (subCode != flowControl)
                    {
                        throw new Exception($"Invalid flow control: {subCode}, expected: {flowControl}");
                    }
                    break;
                case FUNC_LAST_SEGMENT:
                    if (subCode != 0)
                    {
                        throw new Exception($"Invalid flow control: {subCode}, expected: {0}");
                    }
                    isLastSegment = true;
                    break;
                default:
                    throw new Exception($"Invalid flow of state machine. Allowed commands (0x{FUNC_SEGMENT:X2}, 0x{FUNC_LAST_SEGMENT:X2}), but {serviceId}");
            }

            return responseData;
        }

        /// <summary>
        /// The CRC block must have function 4 and subcode 0; the remaining bytes are returned as
        /// the raw CRC.
        /// </summary>
        private List<byte> ReadCrc()
        {
            List<byte> responseData = ReceiveBlock();
            byte header = responseData[0];
            int serviceId = (header >> 4) & 0xF;
            int subCode = header & 0xF;
            responseData.RemoveAt(0);
            if (serviceId != FUNC_CRC_SIGNATURE || subCode != 0)
            {
                throw new Exception($"Invalid flow of state machine. Expected CRC function (0x{FUNC_CRC_SIGNATURE:X2}, subindex: 0x00), but {serviceId}:{subCode}");
            }
            return responseData;
        }

        /// <summary>
        /// Parses the write info reply: exactly six bytes, with the header, a four-byte capacity
        /// (most significant first) and a final maximum ISDU size byte. 00 01 00 00 E8 after the
        /// header gives capacity 65536 and ISDU size 232.
        /// </summary>
        private uint OpenWrite(BlobHeaderSubfunctions subfunction, out uint maxIsduSize)
        {
            List<byte> responseData = ReceiveBlock();
            if (responseData.Count != 6)
            {
                throw new Exception($"Invalid response data size: {responseData.Count}, expected : 6");
            }

            maxIsduSize = responseData[5];
            blob_BlockHeaderT blobHeader = new blob_BlockHeaderT(responseData[0]);
            if (blobHeader.ucFunction != BlobHeaderFunctions.BLOB_Info_Read
                    || blobHeader.ucSubFunction != subfunction)
            {
                throw new Exception($"Unexpected BLOB header respons {blobHeader.ucFunction}:{blobHeader.ucSubFunction} expected : {1}:0");
            }

            // Count - 2 skips the trailing ISDU size byte, leaving the four capacity bytes.
            byte[] bytes = responseData.GetRange(1, responseData.Count - 2).ToArray();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            uint value = BitConverter.ToUInt32(bytes, 0);
            return value;
        }

        /// <summary>
        /// Write transfers expect subfunction 1 in the info reply and also use a CRC seed of 1.
        /// </summary>
        private uint WriteOpen(short channelId, out uint initialCrcValue, out uint maxIsduSize)
        {
            Start(channelId);
            uint maxBlobCapacity = OpenWrite(BlobHeaderSubfunctions.BLOB_Info_Write, out maxIsduSize);
            initialCrcValue = 1U;
            return maxBlobCapacity;
        }

        /// <summary>
        /// Normal segments use function 2 with the flow counter as subfunction; the last segment
        /// uses function 3 with subfunction 0, so its counter is not transmitted.
        /// </summary>
        private void WriteBlobSegment(List<byte> blobByteList, ref byte flowControl, bool isLastSegment)
        {
            blob_BlockHeaderT msgHeader = new blob_BlockHeaderT
            {
                ucFunction = BlobHeaderFunctions.BLOB_Segment,
                ucSubFunction = (BlobHeaderSubfunctions)flowControl
            };
            if (isLastSegment)
            {
                msgHeader = new blob_BlockHeaderT
                {
                    ucFunction = BlobHeaderFunctions.BLOB_Last,
                    ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Read
                };
            }

            SendBlock(msgHeader, blobByteList);
        }

        /// <summary>
        /// Same headers as WriteBlobSegment, sent through the cached path, returning the
        /// communicator's reply.
        /// </summary>
        private List<byte> WriteBlobSegmentCashed(List<byte> blobByteList, ref byte flowControl, bool isLastSegment)
        {
            blob_BlockHeaderT msgHeader = new blob_BlockHeaderT
            {
                ucFunction = BlobHeaderFunctions.BLOB_Segment,
                ucSubFunction = (BlobHeaderSubfunctions)flowControl
            };
            if (isLastSegment)
            {
                msgHeader = new blob_BlockHeaderT
                {
                    ucFunction = BlobHeaderFunctions.BLOB_Last,
                    ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Read
                };
            }

            return SendBlockCashed(msgHeader, blobByteList);
        }

        /// <summary>
        /// Sends function 4, subfunction 0 and the CRC most significant byte first; 0x12345678 goes
        /// out as 12 34 56 78.
        /// </summary>
        private void WriteCrc(uint crc)
        {
            blob_BlockHeaderT msg = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_CRC,
                ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Read
            };
            byte[] crcBytes = BitConverter.GetBytes(crc);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(crcBytes);
            }
            SendBlock(msg, crcBytes.ToList());
        }

        /// <summary>
        /// Without subscribers the message is dropped.
        /// </summary>
        protected void LogMessage(string message)
        {
            LoggingEvent?.Invoke(message);
        }

        /// <summary>
        /// Integer percentage: 300 of 1200 gives 30000 / 1200 = 25; a total of 0 reports 100
        /// instead of dividing.
        /// </summary>
        private void ReportProgress(int processed, int complete)
        {
            uint percent = complete == 0 ? 100u : (uint)(100 * processed / complete);
            PercentageEvent?.Invoke(percent);
        }

        /// <summary>
        /// Reflected table-driven CRC over the first len bytes of data. The state starts as the
        /// complement of prev, each byte picks a table entry through the state's low byte, and the
        /// result is complemented again. With len 0 it returns prev, so an empty blob checksums to
        /// 1. Passing an earlier result as prev continues the checksum over further bytes.
        /// </summary>
        protected uint utils_Crc32k(byte[] data, uint len, uint prev)
        {
            uint[] table = new uint[256]
        {
            0u,
            2526397642u,
            4215814601u,
            1843264771u,
            552846287u,
            3060139781u,
            3686529542u,
            1294876364u,
            1105692574u,
            3614589780u,
            3132079703u,
            742029981u,
            1628718161u,
            4152459419u,
            2589752728u,
            214546770u,
            2211385148u,
            358271990u,
            2022127349u,
            3994219071u,
            2738670835u,
            900270137u,
            1484059962u,
            3470864880u,
            3257436322u,
            1421692008u,
            962638187u,
            2952099233u,
            3806022509u,
            1951305639u,
            429093540u,
            2399581806u,
            3523063333u,
            1198025455u,
            716543980u,
            3156235046u,
            4044254698u,
            1738254624u,
            172381219u,
            2631110889u,
            2417633723u,
            110095729u,
            1800540274u,
            4257731768u,
            2968119924u,
            645672638u,
            1268896701u,
            3711178615u,
            1379049753u,
            3299304915u,
            2843384016u,
            1072651290u,
            1925276374u,
            3830752796u,
            2307480351u,
            521969621u,
            332736135u,
            2235621965u,
            3902611278u,
            2114509700u,
            858187080u,
            2779980162u,
            3362708609u,
            1593514059u,
            1972956183u,
            3809290461u,
            2396050910u,
            407179540u,
            1433087960u,
            3288263442u,
            2921534993u,
            951505627u,
            880765833u,
            2733289283u,
            3476509248u,
            1503827594u,
            344762438u,
            2182704268u,
            4022636943u,
            2035373381u,
            4132954923u,
            1623336929u,
            220191458u,
            2609520168u,
            3601080548u,
            1077011502u,
            770447661u,
            3145326055u,
            3081790645u,
            556114047u,
            1291345276u,
            3664615862u,
            2537793402u,
            30827440u,
            1812700851u,
            4204681849u,
            2758099506u,
            854623992u,
            1596816379u,
            3384327985u,
            2224456189u,
            302204215u,
            2145302580u,
            3914038526u,
            3850552748u,
            1930887526u,
            516619365u,
            2287941807u,
            3312518755u,
            1407500969u,
            1043939242u,
            2829908832u,
            665472270u,
            2973731268u,
            3705828551u,
            1249357837u,
            123309761u,
            2446084619u,
            4229019400u,
            1787065282u,
            1716374160u,
            4040691290u,
            2634412889u,
            194000787u,
            1186859359u,
            3492531605u,
            3187028118u,
            727970908u,
            3945912366u,
            2107907300u,
            276423143u,
            2263622957u,
            3418495969u,
            1566039851u,
            814359080u,
            2787108578u,
            2866175920u,
            1011063674u,
            1369335417u,
            3339428531u,
            2317720703u,
            481319093u,
            1903011254u,
            3891814780u,
            1761531666u,
            4268430296u,
            2478239451u,
            86190609u,
            1208816861u,
            3734556695u,
            3007655188u,
            634448350u,
            689524876u,
            3213661254u,
            3528550725u,
            1153740175u,
            166368067u,
            2675922825u,
            4070746762u,
            1681354304u,
            986478091u,
            2891559617u,
            3246673858u,
            1460767496u,
            440382916u,
            2359980302u,
            3782708237u,
            2011318471u,
            2066477461u,
            3988665695u,
            2154023004u,
            385223830u,
            1540895322u,
            3444438672u,
            2693794707u,
            906350425u,
            3104012599u,
            798408189u,
            1112228094u,
            3571352628u,
            2582690552u,
            258309682u,
            1656259377u,
            4096608251u,
            4175756969u,
            1852914275u,
            61654880u,
            2503541674u,
            3625401702u,
            1317206444u,
            593429679u,
            3049963621u,
            2661889081u,
            138211571u,
            1709247984u,
            4084517178u,
            3193632758u,
            684667708u,
            1158860351u,
            3548842741u,
            3746476967u,
            1239119725u,
            604408430u,
            2995998372u,
            4290605160u,
            1764275362u,
            83184033u,
            2455801195u,
            493239045u,
            2348023759u,
            3861775052u,
            1891354118u,
            1033238730u,
            2868919296u,
            3336421635u,
            1346897353u,
            1552006299u,
            3390339153u,
            2815001938u,
            828129688u,
            2087878484u,
            3941055390u,
            2268743325u,
            296714839u,
            1330944540u,
            3653328598u,
            3021775829u,
            579430175u,
            1873238483u,
            4180843801u,
            2498715674u,
            41592016u,
            246619522u,
            2552682824u,
            4126876747u,
            1668210817u,
            776003149u,
            3100973703u,
            3574130564u,
            1134371662u,
            3432748320u,
            1510887914u,
            936619241u,
            2705745955u,
            3966260975u,
            2063438373u,
            388001574u,
            2176166892u,
            2373718718u,
            468309620u,
            1983130487u,
            3768709053u,
            2911883633u,
            991565243u,
            1455941816u,
            3226610802u
        };
            uint crc = ~prev;
            uint index = 0u;
            // len counts down to 0; data must hold at least len bytes or the index access throws.
            while (len-- != 0)
            {
                crc = (crc >> 8) ^ table[(crc & 0xFF) ^ data[index++]];
            }
            return ~crc;
        }
    }

    /// <summary>
    /// Block function codes with shared values: Info_Read and Info_Write are both 1, and Abort,
    /// Start and Finish are all 0x0F, told apart only by the subfunction.
    /// </summary>
    enum BlobHeaderFunctions : byte
    {
        BLOB_Info_Read = (byte)BlobHeaderSubfunctions.BLOB_Start,
        BLOB_Info_Write = (byte)BlobHeaderSubfunctions.BLOB_Info_Write,
        BLOB_Segment = 0x02,
        BLOB_Last = 0x03,
        BLOB_CRC = 0x04,
        BLOB_Abort = 0x0F,
        BLOB_Start = BLOB_Abort,
        BLOB_Finish = BLOB_Abort,
    }

    /// <summary>
    /// Subfunction codes, also aliased: Last, CRC and Abort are 0, Start is 1 and Finish is 2.
    /// </summary>
    enum BlobHeaderSubfunctions : byte
    {
        BLOB_Info_Read = 0x00,
        BLOB_Info_Write = 0x01,
    
        BLOB_Last = BLOB_Info_Read,
        BLOB_CRC = BLOB_Info_Read,
        BLOB_Abort = BLOB_Info_Read,
        BLOB_Start = BLOB_Info_Write,
        BLOB_Finish = 0x02,
    
        /// <summary>
        /// The sixteen entries cover the counter values of segment blocks, matching the four-bit
        /// mask in the transfer loops.
        /// </summary>
        BLOB_FlowControl0 = 0x00,
        BLOB_FlowControl1 = 0x01,
        BLOB_FlowControl2 = 0x02,
        BLOB_FlowControl3 = 0x03,
        BLOB_FlowControl4 = 0x04,
        BLOB_FlowControl5 = 0x05,
        BLOB_FlowControl6 = 0x06,
        BLOB_FlowControl7 = 0x07,
    
        BLOB_FlowControl8 = 0x08,
        BLOB_FlowControl9 = 0x09,
        BLOB_FlowControlA = 0x0A,
        BLOB_FlowControlB = 0x0B,
        BLOB_FlowControlC = 0x0C,
        BLOB_FlowControlD = 0x0D,
        BLOB_FlowControlE = 0x0E,
        BLOB_FlowControlF = 0x0F,
    }
}
