/*
 * Moves a block of bytes to or from a device as a series of ISDU writes and reads on one fixed
 * index, with a one-byte header in front of each block. Every public transfer opens with a start
 * block naming the channel and reads back an info reply giving a size or capacity. It then moves
 * numbered segments, then a CRC block, then a finish block; the CRC is checked on read and sent on
 * write. The cached write paths switch the adapter's cached ISDU mode on before the segments and
 * off again in a finally block, and poll until queued ISDUs have gone out. Progress and text
 * messages are raised through two events.
 */
using galnoria.com.IQCommLib;
using Microsoft.Extensions.Logging;

namespace galnoria.com.IQCommLib.BLOB
{
    public class Blob
    {
        /// <summary>
        /// Used only to derive ISDU_INDEX_CH, the index every block is written to and read from, at
        /// subindex 0.
        /// </summary>
        private const int ISDU_INDEX_ID = 49;
        protected const int ISDU_INDEX_CH = ISDU_INDEX_ID + 1;
        /// <summary>
        /// Seed passed as prev to utils_Crc32k in both directions; that function inverts it on
        /// entry, so the register starts at 0xFFFFFFFE, and zero bytes of data give back 1.
        /// </summary>
        const uint CRC_INITIAL_VALUE = 0x1;

        /// <summary>
        /// Values of the upper header nibble as parsed from received blocks; they equal
        /// BLOB_Info_Read, BLOB_Segment, BLOB_Last and BLOB_CRC in BlobHeaderFunctions.
        /// </summary>
        protected const int FUNC_INFO = 1;
        protected const int FUNC_SEGMENT = 2;
        protected const int FUNC_LAST_SEGMENT = 3;
        protected const int FUNC_CRC_SIGNATURE = 4;

        /// <summary>
        /// Receives free-text status lines from LogMessage, raised on the caller's thread and
        /// skipped when nobody subscribes.
        /// </summary>
        public delegate void LoogingDelegate(string message);
        public event LoogingDelegate LoggingEvent;
        /// <summary>
        /// Receives a 0 to 100 percentage from ReportProgress after each segment.
        /// </summary>
        public delegate void PercentageLoggingDelegate(uint percent);
        public event PercentageLoggingDelegate PercentageEvent;
        protected ILogger _logger;
        /// <summary>
        /// Carries every block; SendBlock, SendBlockCashed and ReceiveBlock throw if it is null.
        /// </summary>
        protected iqCommLib.IProtocolCommunicator _protocolCommunicator;

        /// <summary>
        /// Neither argument is checked here, so a null communicator only fails at the first block
        /// sent or received.
        /// </summary>
        public Blob(ILogger logger, iqCommLib.IProtocolCommunicator protocolCommunicator)
        {  
            _logger = logger;
            _protocolCommunicator = protocolCommunicator;
        }

        /// <summary>
        /// Runs a whole read: ReadOpen, then segments until a last-segment header, then a CRC check
        /// over the joined payload, then Finish. On a flow-control, header or CRC mismatch it
        /// throws and Finish is not sent. Returns the payload without headers.
        /// </summary>
        public List<byte> ReadBlob(short channelId)
        {
            uint crc;
            // dataSize only feeds progress; the loop ends on the last-segment header, not on a
            // byte count.
            var dataSize = ReadOpen(channelId, out crc);

            LogMessage($"Start receiving blob id: {channelId}, data size: {dataSize}");

            bool lastSegment = false;
            byte flowControl = 0;
            var receivedData = new List<byte>();
            do
            {
                var partialList = ReadBlobSegment(flowControl, out lastSegment);
                // The expected counter runs 0 to 15 and wraps, so the 17th segment is expected
                // with 0 again (15 + 1 = 16, 16 & 0xF = 0).
                flowControl++;
                flowControl &= 0xF;

                receivedData.AddRange(partialList);
                ReportProgress(receivedData.Count, (int)dataSize);

            } while (lastSegment == false);

            // The CRC arrives most significant byte first; reversing on little-endian hosts lets
            // BitConverter read it, so bytes 12 34 56 78 give 0x12345678.
            byte[] receivedCrcU8 = ReadCrc().ToArray();
            if (BitConverter.IsLittleEndian == true)
                Array.Reverse(receivedCrcU8);
            
            uint receivedCrc = BitConverter.ToUInt32(receivedCrcU8, 0);
            // Computed in one pass over all received payload bytes, starting from the seed that
            // ReadOpen returned.
            uint calculatedCrc = this.utils_Crc32k(receivedData.ToArray(), (uint)receivedData.Count, crc);
            if (receivedCrc != calculatedCrc)
                throw new Exception($"BLOB CRC is not equal. Received: 0x{receivedCrc:X}, calculated: 0x{calculatedCrc:X}");

            Finish();

            return receivedData;
        }

        /// <summary>
        /// Opens and checks capacity, sends segments of at most maxIsduSize - 1 bytes, optionally
        /// through the adapter's cached mode, then sends the CRC and Finish. With isCached, cached
        /// mode is switched off in finally even when a segment write fails; such an exception then
        /// skips the CRC and Finish.
        /// </summary>
        public void WriteBlob(short channelId, List<byte> dataList, bool isCached)
        {
            
            var capacity = WriteOpen(channelId, out uint crc, out uint maxIsduSize);
            // Capacity is the 4-byte value from the info reply; a larger blob throws before any
            // segment is sent, though the start and info exchange have already happened.
            if (capacity < dataList.Count)        
                throw new Exception($"BLOB capacity {capacity} is less then requested: {dataList.Count}");
            
            LogMessage($"Start transmitting blob id: {channelId}, data size: {dataList.Count}");
            var cycleTime = _protocolCommunicator.GetMasterCycleTime();
            var odMaxLength = _protocolCommunicator.GetODLengthOperate();
            // ISDU frames per segment, for example maxIsduSize 64 and odMaxLength 8 give 8.0.
            var loops = (double)maxIsduSize / (double)odMaxLength;

            try
            {
                if (isCached)
                    _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte>() { 0x01, 0x00 });

                byte flowControl = 0;
                // Working copy consumed from the front, so dataList stays whole for the CRC.
                var blobByteList = new List<byte>(dataList);
                // One byte of each ISDU goes to the header that SendBlock inserts, so maxIsduSize
                // 10 leaves 9 payload bytes.
                var maxRemainingDataSize = (int)maxIsduSize - 1;
                do
                {
                    // For 20 bytes and 9 per segment this takes 9, 9, then 2; the chunk that
                    // empties the copy is the last one. An empty dataList still sends one empty
                    // last segment.
                    var remainingDataSize = blobByteList.Count > maxRemainingDataSize ? maxRemainingDataSize : blobByteList.Count;
                    var partialList = blobByteList.GetRange(0, remainingDataSize);
                    blobByteList.RemoveRange(0, remainingDataSize);

                    // The last segment is flagged here, so it goes out with the last-segment
                    // header instead of the counter.
                    WriteBlobSegment(partialList, ref flowControl, blobByteList.Any() == false);
                    flowControl++;
                    flowControl &= 0xF;

                    // Share of bytes handed over so far, for example 18 of 20 gives 90.
                    ReportProgress(dataList.Count - blobByteList.Count, dataList.Count);

                } while (blobByteList.Any() == true);

                if (isCached)
                {
                    // One segment's estimate tripled: with loops 8 and cycleTime 20, 20 * 0.1 = 2
                    // and 3 * 8 * 2 = 48, which Wait4CacheIsduTransmitted treats as milliseconds.
                    var expectedTimeMs = (int)(3 * loops * (double)(cycleTime * 0.1));
                    Wait4CacheIsduTransmitted(expectedTimeMs);
                }

            } 
            finally
            {
                if (isCached)
                {
                    // Second byte zero turns cached mode off; the enabling write used 0x01.
                    _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte>() { 0x00, 0x00 });
                    _protocolCommunicator.WaitODRsp(); // Wait for response finnaly
                }

                LogMessage("");
            }
 
            // The CRC covers payload bytes only, never headers, and is computed after all segments
            // are sent.
            var calculatedCrc = this.utils_Crc32k(dataList.ToArray(), (uint)dataList.Count, crc);
            
            WriteCrc(calculatedCrc);
            Finish();
        }


        /// <summary>
        /// Same sequence as WriteBlob with caching on, but each segment goes through WriteODCashed,
        /// whose reply decides whether to wait for the on-demand response. The transfer is timed
        /// and an estimate is logged. Cached mode is switched off in finally.
        /// </summary>
        public void WriteBlobCashed2(short channelId, List<byte> dataList)
        {
            var sw = new System.Diagnostics.Stopwatch();

            var capacity = WriteOpen(channelId, out uint crc, out uint maxIsduSize);
            if (capacity < dataList.Count)        
                throw new Exception($"BLOB capacity {capacity} is less then requested: {dataList.Count}");
            
            LogMessage($"Start transmitting blob id: {channelId}, data size: {dataList.Count}");

            try
            {
                var cycleTime = _protocolCommunicator.GetMasterCycleTime();
                var odMaxLength = _protocolCommunicator.GetODLengthOperate();
                // Segment count in integer division: 20 bytes with maxIsduSize 10 gives 20 / 9 + 1
                // = 3.
                var totalIsduBytes =  dataList.Count() / (maxIsduSize - 1) + 1;
                var loops = (double)maxIsduSize / (double)odMaxLength;
                // Segments times frames per segment times cycleTime * 0.1; the message divides by
                // 1000 and truncates, so 3 * 8 * 2 = 48 logs 0 seconds.
                var estimateIsduTransferTime = totalIsduBytes * loops * (cycleTime * 0.1);
                LogMessage($"Calculated (theoretical) minimum BLOB transmitted time: {(uint)(estimateIsduTransferTime / 1000)} seconds. " + 
                    $"This time is not include depending device implementation");
                
                _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte>() { 0x01, 0x00 });
                // Timing starts after cached mode is enabled, so the open exchange is not counted.
                sw.Start();

                byte flowControl = 0;
                var blobByteList = new List<byte>(dataList);
                var maxRemainingDataSize = (int)maxIsduSize - 1;
                do
                {
                    var remainingDataSize = blobByteList.Count > maxRemainingDataSize ? maxRemainingDataSize : blobByteList.Count;
                    var partialList = blobByteList.GetRange(0, remainingDataSize);
                    blobByteList.RemoveRange(0, remainingDataSize);

                    // Header choice and last-segment flag follow WriteBlobSegment; only this call
                    // returns the adapter's reply.
                    var response = WriteBlobSegmentCashed(partialList, ref flowControl, blobByteList.Any() == false);
                    // Waits for the on-demand response when the reply's second byte is 0x00, and
                    // always after the last segment, which also reads the write response. The
                    // reply needs at least two bytes or the indexing throws.
                    if (response[1] == 0x00 || blobByteList.Any() == false)
                    {
                        _protocolCommunicator.WaitODRsp(); 

                        if (blobByteList.Any() == false)
                            _protocolCommunicator.getODWriteResponse();
                    }

                    flowControl++;
                    flowControl &= 0xF;
                    ReportProgress(dataList.Count - blobByteList.Count, dataList.Count);

                } while (blobByteList.Any() == true);

                // Same estimate as in WriteBlob: three times one segment's frames times cycleTime
                // * 0.1.
                var expectedTimeMs = (int)(3 * loops * (double)(cycleTime * 0.1));
                Wait4CacheIsduTransmitted(expectedTimeMs);
            }
            finally
            {
                // The finally block runs on success and on failure, so the elapsed time is logged
                // and the mode switched off either way.
                sw.Stop();
                LogMessage("");
                LogMessage($"Blob transfer Time: {sw.Elapsed.TotalSeconds} seconds");
                _protocolCommunicator.writeIQCommPar(IQPar.IQParSetIsduCashedMode, new List<byte>() { 0x00, 0x00 });
                _protocolCommunicator.WaitODRsp(); // Wait for response finnaly
                LogMessage("");
            }

            var calculatedCrc = this.utils_Crc32k(dataList.ToArray(), (uint)dataList.Count, crc);
            WriteCrc(calculatedCrc);
            Finish();
        }

        /// <summary>
        /// Sleeps half the estimate, then polls the adapter's cached ISDU info every expectedTimeMs
        /// / 10 until no ISDU is in transfer. Throws if cached mode is no longer enabled, or once
        /// polling passes twice the estimate, counted from after the first sleep. With 48 ms: sleep
        /// 24, poll every 4, give up after 96. Below 10 ms the poll interval is 0.
        /// </summary>
        private void Wait4CacheIsduTransmitted(int expectedTimeMs)
        {
            System.Threading.Thread.Sleep(expectedTimeMs / 2);

            var sw = new System.Diagnostics.Stopwatch(); 
            sw.Start();
            while(true)
            {            
                var possibleCached = _protocolCommunicator.ReadIsduCachedInfo();
                if (possibleCached.CachedMode != iqCommLib.MST_IsduCacheModeE.CACHE_ENABLE)
                    throw new InvalidOperationException("Cached mode is disabled");

                if (possibleCached.IsIsduInTransfer == false)
                    break;

                if (sw.Elapsed.TotalMilliseconds > (expectedTimeMs * 2))
                    throw new InvalidOperationException("Timeout waiting until all cached isdu transmitted");

                System.Threading.Thread.Sleep(expectedTimeMs / 10);
            }
        }

        /// <summary>
        /// Sends the opening block: function 0x0F with subfunction 0x01 (the same values as
        /// BLOB_Start), then the channel id as two bytes, most significant first, so 0x0102 becomes
        /// 01 02.
        /// </summary>
        private void Start(short channelId)
        {
            var buffer = BitConverter.GetBytes(channelId);
            if (BitConverter.IsLittleEndian == true)
                Array.Reverse(buffer);

            var header = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_Abort,
                ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Write
            };

            var dataList = buffer.ToList();
            SendBlock(header, dataList);
        }
        
        /// <summary>
        /// Closes the transfer with function 0x0F, subfunction 0x02 and no payload.
        /// </summary>
        private void Finish()
        {
            var header = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_Abort,
                ucSubFunction = BlobHeaderSubfunctions.BLOB_Finish
            };

            var dataList = new List<byte>();
            SendBlock(header, dataList);
        }
        /// <summary>
        /// Prepends the header byte to data, changing the caller's list, and writes the result as
        /// one OD write to ISDU_INDEX_CH, subindex 0.
        /// </summary>
        private void SendBlock(blob_BlockHeaderT header, List<byte> data)
        {         
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");
            
            data.Insert(0,header.GetValue());
            _protocolCommunicator.WriteOD(ISDU_INDEX_CH, 0, data);
        }

        /// <summary>
        /// Same as SendBlock but through WriteODCashed, returning its reply.
        /// </summary>
        private List<byte> SendBlockCashed(blob_BlockHeaderT header, List<byte> data)
        {         
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");
            
            data.Insert(0, header.GetValue());
            return _protocolCommunicator.WriteODCashed(ISDU_INDEX_CH, 0, data);
        }

        /// <summary>
        /// Returns one whole block, header byte included, from ISDU_INDEX_CH, subindex 0.
        /// </summary>
        private List<byte> ReceiveBlock()
        {
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");

            return _protocolCommunicator.ReadOD(ISDU_INDEX_CH, 0);
        }

        /// <summary>
        /// Parses the info reply to a start: exactly 5 bytes, a header with function 0x01 and the
        /// requested subfunction, then a 4-byte size, most significant first, so size bytes 00 00
        /// 01 00 give 256.
        /// </summary>
        private uint OpenRead(BlobHeaderSubfunctions subfunction)
        {
            var receivedData = ReceiveBlock();
            if (receivedData.Count != 5)
                throw new Exception($"Invalid response data size: {receivedData.Count}, expected : 5");

            var expectedBlobHeader = new blob_BlockHeaderT(receivedData[0]);
            if (expectedBlobHeader.ucFunction != BlobHeaderFunctions.BLOB_Info_Read 
                    || expectedBlobHeader.ucSubFunction != subfunction )
                throw new Exception($"Unexpected BLOB header respons {expectedBlobHeader.ucFunction}:{expectedBlobHeader.ucSubFunction} " +
                    $"expected : {FUNC_INFO}:0");

            
            var dataSizeU8 = receivedData.GetRange(1, receivedData.Count-1).ToArray();
            if (BitConverter.IsLittleEndian == true)
                Array.Reverse(dataSizeU8);
            
            return BitConverter.ToUInt32(dataSizeU8,0);
        }

        /// <summary>
        /// Start, then OpenRead with subfunction 0x00; returns the announced size along with the
        /// CRC seed.
        /// </summary>
        protected uint ReadOpen(short channelId, out uint initialCrcValue)
        {
            Start(channelId);
            uint dataSize = OpenRead(BlobHeaderSubfunctions.BLOB_Info_Read);
            initialCrcValue = CRC_INITIAL_VALUE;

            return dataSize;
        }

        /// <summary>
        /// Splits the header byte into function (upper nibble) and flow control (lower nibble). A
        /// middle segment must carry the expected counter and a last segment must carry 0; any
        /// other function, a CRC block included, throws. An empty reply throws at the header read.
        /// The header is removed, so only payload is returned.
        /// </summary>
        protected List<byte> ReadBlobSegment(byte flowControl, out bool isLastSegment)
        {
            isLastSegment = false;
            var receivedBlob = ReceiveBlock();
            var blobHeaderU8 = receivedBlob[0];

            // For example, header 0x25 gives function 2 (segment) and flow control 5.
            var blobFunc = (blobHeaderU8 >> 4) & 0xF;
            var blobFlowControl = (blobHeaderU8) & 0xF;
            receivedBlob.RemoveAt(0);

            switch (blobFunc)
            {
                case FUNC_SEGMENT:
                    if (blobFlowControl != flowControl )
                        throw new Exception($"Invalid flow control: {blobFlowControl}, expected: {flowControl}");

                    break;
                case FUNC_LAST_SEGMENT:
                    if (blobFlowControl != 0)
                        throw new Exception($"Invalid flow control: {blobFlowControl}, expected: {0}");

                    isLastSegment = true;
                    break;
                default:
                    //Expect 0:2..0:3
                    throw new Exception($"Invalid flow of state machine. Allowed commands (0x02, 0x03), but {blobFunc}");
            }


            return receivedBlob;
        }

        /// <summary>
        /// Reads the block after the last segment, which must have function 4 and flow control 0.
        /// Returns the bytes after the header; ReadBlob reads the first four of them as the CRC.
        /// </summary>
        private List<byte> ReadCrc()
        {
            var crcBlob = ReceiveBlock();
            var blobHeaderU8 = crcBlob[0];

            var blobFunc = (blobHeaderU8 >> 4) & 0xF;
            var blobFlowControl = (blobHeaderU8) & 0xF;
            crcBlob.RemoveAt(0);
            //Expect 4:0
            if (blobFunc != FUNC_CRC_SIGNATURE || blobFlowControl != 0)
                throw new Exception($"Invalid flow of state machine. Expected CRC function (0x04, subindex: 0x00), but {blobFunc}:{blobFlowControl}");

            return crcBlob;
        }

        

        /// <summary>
        /// Parses the info reply to a write start: exactly 6 bytes, the header, a 4-byte capacity
        /// most significant first, then one byte of maximum ISDU size, so that size is at most 255.
        /// </summary>
        private uint OpenWrite(BlobHeaderSubfunctions subfunction, out uint maxIsduSize)
        {
            var receivedData = ReceiveBlock();
            if (receivedData.Count != 6)
                throw new Exception($"Invalid response data size: {receivedData.Count}, expected : 6");

            maxIsduSize = receivedData[5];
            var expectedBlobHeader = new blob_BlockHeaderT(receivedData[0]);
            if (expectedBlobHeader.ucFunction != BlobHeaderFunctions.BLOB_Info_Read 
                    || expectedBlobHeader.ucSubFunction != subfunction )
                throw new Exception($"Unexpected BLOB header respons {expectedBlobHeader.ucFunction}:{expectedBlobHeader.ucSubFunction} " +
                    $"expected : {FUNC_INFO}:0");

            
            // Count - 2 skips the header and the trailing size byte, leaving the four capacity
            // bytes.
            var dataSizeU8 = receivedData.GetRange(1, receivedData.Count-2).ToArray();
            if (BitConverter.IsLittleEndian == true)
                Array.Reverse(dataSizeU8);
            
            return BitConverter.ToUInt32(dataSizeU8,0);
        }

        /// <summary>
        /// Start, then OpenWrite with subfunction 0x01; returns the capacity, the seed and the
        /// maximum ISDU size.
        /// </summary>
        private uint WriteOpen(short channelId, out uint initialCrcValue, out uint maxIsduSize)
        {
            Start(channelId);
            var capacity = OpenWrite(BlobHeaderSubfunctions.BLOB_Info_Write, out maxIsduSize);
            initialCrcValue = CRC_INITIAL_VALUE;
            return capacity;
        }


        /// <summary>
        /// Function 0x02 with the counter as subfunction, or function 0x03 with subfunction 0x00
        /// for the last segment, which is what ReadBlobSegment expects on the other side.
        /// flowControl is only read here.
        /// </summary>
        private void WriteBlobSegment(List<byte> blobByteList, ref byte flowControl, bool isLastSegment)
        {
            var header = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_Segment,
                ucSubFunction = (BlobHeaderSubfunctions)flowControl
            };

            if (isLastSegment == true)
            {
                header = new blob_BlockHeaderT()
                {
                    ucFunction = BlobHeaderFunctions.BLOB_Last,
                    ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Read
                };
            }

            SendBlock(header, blobByteList);
        }

        /// <summary>
        /// Same header choice as WriteBlobSegment, sent through SendBlockCashed.
        /// </summary>
        private List<byte> WriteBlobSegmentCashed(List<byte> blobByteList, ref byte flowControl, bool isLastSegment)
        {
            var header = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_Segment,
                ucSubFunction = (BlobHeaderSubfunctions)flowControl
            };

            if (isLastSegment == true)
            {
                header = new blob_BlockHeaderT()
                {
                    ucFunction = BlobHeaderFunctions.BLOB_Last,
                    ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Read
                };
            }

            return SendBlockCashed(header, blobByteList);
        }

        /// <summary>
        /// Sends function 0x04, subfunction 0x00, then the CRC most significant byte first, the
        /// order ReadBlob reads it in.
        /// </summary>
        private void WriteCrc(uint crc)
        {
            var header = new blob_BlockHeaderT()
            {
                ucFunction = BlobHeaderFunctions.BLOB_CRC,
                ucSubFunction = BlobHeaderSubfunctions.BLOB_Info_Read
            };

            var crcBytes = BitConverter.GetBytes(crc);
            if (BitConverter.IsLittleEndian == true)
                Array.Reverse(crcBytes);

            SendBlock(header, crcBytes.ToList());
        }

        protected void LogMessage(string message)
        {
            LoggingEvent?.Invoke(message);
        }

        /// <summary>
        /// Integer percentage, for example 50 of 200 gives 25; a zero total reports 100.
        /// </summary>
        private void ReportProgress(int processed, int complete)
        {
            PercentageEvent?.Invoke(complete > 0 ? (uint)(100 * processed / complete) : 100u);
        }

         /// <summary>
         /// 256 entries, indexed by the register's low byte xored with the next data byte.
         /// </summary>
         readonly uint[] CRC_C_TABLE = new uint[]
         {
            0u, 2526397642u, 4215814601u, 1843264771u, 552846287u, 3060139781u, 3686529542u, 1294876364u,
            1105692574u, 3614589780u, 3132079703u, 742029981u, 1628718161u, 4152459419u, 2589752728u, 214546770u,
            2211385148u, 358271990u, 2022127349u, 3994219071u, 2738670835u, 900270137u, 1484059962u, 3470864880u,
            3257436322u, 1421692008u, 962638187u, 2952099233u, 3806022509u, 1951305639u, 429093540u, 2399581806u,
            3523063333u, 1198025455u, 716543980u, 3156235046u, 4044254698u, 1738254624u, 172381219u, 2631110889u,
            2417633723u, 110095729u, 1800540274u, 4257731768u, 2968119924u, 645672638u, 1268896701u, 3711178615u,
            1379049753u, 3299304915u, 2843384016u, 1072651290u, 1925276374u, 3830752796u, 2307480351u, 521969621u,
            332736135u, 2235621965u, 3902611278u, 2114509700u, 858187080u, 2779980162u, 3362708609u, 1593514059u,
            1972956183u, 3809290461u, 2396050910u, 407179540u, 1433087960u, 3288263442u, 2921534993u, 951505627u,
            880765833u, 2733289283u, 3476509248u, 1503827594u, 344762438u, 2182704268u, 4022636943u, 2035373381u,
            4132954923u, 1623336929u, 220191458u, 2609520168u, 3601080548u, 1077011502u, 770447661u, 3145326055u,
            3081790645u, 556114047u, 1291345276u, 3664615862u, 2537793402u, 30827440u, 1812700851u, 4204681849u,
            2758099506u, 854623992u, 1596816379u, 3384327985u, 2224456189u, 302204215u, 2145302580u, 3914038526u,
            3850552748u, 1930887526u, 516619365u, 2287941807u, 3312518755u, 1407500969u, 1043939242u, 2829908832u,
            665472270u, 2973731268u, 3705828551u, 1249357837u, 123309761u, 2446084619u, 4229019400u, 1787065282u,
            1716374160u, 4040691290u, 2634412889u, 194000787u, 1186859359u, 3492531605u, 3187028118u, 727970908u,
            3945912366u, 2107907300u, 276423143u, 2263622957u, 3418495969u, 1566039851u, 814359080u, 2787108578u,
            2866175920u, 1011063674u, 1369335417u, 3339428531u, 2317720703u, 481319093u, 1903011254u, 3891814780u,
            1761531666u, 4268430296u, 2478239451u, 86190609u, 1208816861u, 3734556695u, 3007655188u, 634448350u,
            689524876u, 3213661254u, 3528550725u, 1153740175u, 166368067u, 2675922825u, 4070746762u, 1681354304u,
            986478091u, 2891559617u, 3246673858u, 1460767496u, 440382916u, 2359980302u, 3782708237u, 2011318471u,
            2066477461u, 3988665695u, 2154023004u, 385223830u, 1540895322u, 3444438672u, 2693794707u, 906350425u,
            3104012599u, 798408189u, 1112228094u, 3571352628u, 2582690552u, 258309682u, 1656259377u, 4096608251u,
            4175756969u, 1852914275u, 61654880u, 2503541674u, 3625401702u, 1317206444u, 593429679u, 3049963621u,
            2661889081u, 138211571u, 1709247984u, 4084517178u, 3193632758u, 684667708u, 1158860351u, 3548842741u,
            3746476967u, 1239119725u, 604408430u, 2995998372u, 4290605160u, 1764275362u, 83184033u, 2455801195u,
            493239045u, 2348023759u, 3861775052u, 1891354118u, 1033238730u, 2868919296u, 3336421635u, 1346897353u,
            1552006299u, 3390339153u, 2815001938u, 828129688u, 2087878484u, 3941055390u, 2268743325u, 296714839u,
            1330944540u, 3653328598u, 3021775829u, 579430175u, 1873238483u, 4180843801u, 2498715674u, 41592016u,
            246619522u, 2552682824u, 4126876747u, 1668210817u, 776003149u, 3100973703u, 3574130564u, 1134371662u,
            3432748320u, 1510887914u, 936619241u, 2705745955u, 3966260975u, 2063438373u, 388001574u, 2176166892u,
            2373718718u, 468309620u, 1983130487u, 3768709053u, 2911883633u, 991565243u, 1455941816u, 3226610802u,
         };

        /// <summary>
        /// Table-driven, right-shifting CRC over the first len bytes of data. prev is inverted on
        /// entry and the result on exit, so one call's result passed as prev continues over joined
        /// data, and len 0 returns prev unchanged. len must not exceed data.Length.
        /// </summary>
        protected uint utils_Crc32k(byte[] data, uint len, uint prev)
        {
            uint __crc = ~prev;
            uint __temp = 0;

            while (len-- > 0)
                __crc = (__crc >> 8) ^ CRC_C_TABLE[(__crc & 0x000000FF) ^ (uint)(data[__temp++])];

            return ~__crc;
        }
    }
}
