using galnoria.com.IQCommLib;
using galnoria.com.IQCommLib.BLOB;
using System.Diagnostics;
using System.Text;

namespace galnoria.com.iqCommLib.Comm.FirmwareUpdate
{
    public class FirmwareUpdate
    {
        /// <summary>
        /// Logging method delegate
        /// </summary>
        /// <param name="message">Logging message</param>
        public delegate void LoogingDelegate(string message);

        /// <summary>
        /// Notifies about new message in log
        /// </summary>
        public event LoogingDelegate LoggingEvent;

        /// <summary>
        /// Logging method delegate
        /// </summary>
        /// <param name="percent">Percenatge value</param>
        public delegate void PercentageLoggingDelegate(uint percent);

        /// <summary>
        /// Percentage Logging method delegate
        /// </summary>
        public event PercentageLoggingDelegate PercentageEvent;

        /// <summary>
        /// ISDU index Firmware Password
        /// </summary>
        const ushort ISDU_INDEX_FW_PASSWORD = 0x43BD;
        /// <summary>
        /// ISDU index HW ID
        /// </summary>
        const ushort ISDU_INDEX_HW_ID_KEY = 0x43BE;
        /// <summary>
        /// ISDU index State Mode
        /// </summary>
        const ushort ISDU_INDEX_BM_STATUS = 0x43BF;

        /// <summary>
        /// Service IQ index 
        /// </summary>
        const ushort SERVICE_IQ = 0x02;

        /// <summary>
        /// Bootloader verification trigger 
        /// </summary>
        const byte CMD_BM_UNLOCK_S = 0x50;

        /// <summary>
        /// Bootloader verification trigger 
        /// </summary>
        const byte CMD_BM_UNLOCK_F = 0x51;

        /// <summary>
        /// Bootloader verification done
        /// </summary>
        const byte CMD_BM_UNLOCK_T = 0x52;

        /// <summary>
        /// Bootloader activate
        /// </summary>
        const byte CMD_BM_ACTIVATE = 0x53;

        /// <summary>
        /// Firmware reset
        /// </summary>
        const byte CMD_RESET = 0x80;

        /// <summary>
        /// Communication with IO-Link device
        /// </summary>
        private ProtocolCommunicator _protocolCommunicator = null;

        /// <summary>
        /// Firmware update class constructor
        /// </summary>
        /// <param name="protocolCommunicator"></param>
        public FirmwareUpdate(ProtocolCommunicator protocolCommunicator)
        {
            _protocolCommunicator = protocolCommunicator;
        }

        /// <summary>
        /// Updates firmware with firmware file. 
        /// </summary>
        /// <param name="hardwareId">Hardware ID key</param>
        /// <param name="password">IDU password. If no password leave empty string</param>
        /// <param name="fileBuffer">firmware buffer</param>
        /// <param name="retries">Number of retries before error rises</param>
        /// <exception cref="Exception"> exception containing error message</exception>
        /// <exception cref="ArgumentException">firmware file validation failure</exception>
        public void Update(string hardwareId, string password, List<byte> fileBuffer, uint retries, IsduCacheLevel cashLevel)
        {
            LogMessage($"Start firmware update." +
                       $"hardware ID: {hardwareId}," +
                       $" retries: {retries}");

            // Empty, whitespace-only and hardware IDs over 64 characters are rejected before any
            // device access.
            if (string.IsNullOrWhiteSpace(hardwareId) || hardwareId.Length > 64)
                throw new ArgumentException("Invalid entered hardware id: " + hardwareId);

            LogMessage("Validating hardware id");
            // The hardware ID is checked before the unlock so a wrong image never gets the device
            // into bootloader mode.
            ValidateHardwareId(hardwareId);

            LogMessage("Unlocking bootloader");
            BootloaderUnlock(password, retries);

            // Progress and log output from the blob transfer are forwarded through this object's
            // own events.
            var blob = new Blob(null, _protocolCommunicator);
            blob.LoggingEvent += LogMessage;
            blob.PercentageEvent += ReportProgress;

            LogMessage("Updating firmware");

            // A cache level that has no case here writes nothing, yet activation still runs
            // afterwards.
            switch (cashLevel)
            {
                case IsduCacheLevel.Disable:
                    // The blob is always written to id 1; the third argument chooses whether
                    // level-1 caching is used.
                    blob.WriteBlob(1, fileBuffer, false);
                    break;
                case IsduCacheLevel.Level1:
                    blob.WriteBlob(1, fileBuffer, true);
                    break;
                case IsduCacheLevel.Level2:
                    blob.WriteBlobCashed2(1, fileBuffer);
                    break;
            }

            LogMessage("Activating firmware");
            FirmwareActivate(retries);
            LogMessage("Done");
        }

        /// <summary>
        /// Verifies that the HW ID read from the device matches the HW ID provided by the user
        /// </summary>
        /// <param name="hardwareIdKey">HW Id provided by the user</param>
        /// <exception cref="System.NullReferenceException">Communication object is null</exception>
        /// <exception cref="Exception">HW IDs doesn't match</exception>
        private void ValidateHardwareId(string hardwareIdKey)
        {
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");

            var responseBytes = _protocolCommunicator.ReadOD(ISDU_INDEX_HW_ID_KEY, 0);
            // The device answer is decoded as UTF-8 and cut at the first NUL, so padded
            // fixed-length fields still compare equal.
            string hardwareIdKeyFromDevice = Encoding.UTF8.GetString(responseBytes.ToArray(), 0, responseBytes.Count);

            int endIndex = hardwareIdKeyFromDevice.IndexOf('\0');
            // A NUL in position 0 is not cut off, because the check is > 0 and not >= 0.
            if (endIndex > 0)
                hardwareIdKeyFromDevice = hardwareIdKeyFromDevice.Substring(0, endIndex);

            // Only the device value has trailing whitespace trimmed; the ID given by the caller
            // must match exactly.
            if (hardwareIdKey != hardwareIdKeyFromDevice.TrimEnd())
                throw new Exception("Different Hardware ID key. Firmware: " + hardwareIdKey + ", hardware: " + hardwareIdKeyFromDevice);
        }

        /// <summary>
        /// Verifies that the bootloader is active
        /// </summary>
        /// <returns>True if the bootloader is active, otherwise false</returns>
        /// <exception cref="System.NullReferenceException">Communication object is null</exception>
        /// <exception cref="Exception">The obtained response contains invalid data</exception>
        private bool IsBootloaderActive()
        {
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");

            var responseBytes = _protocolCommunicator.ReadOD(ISDU_INDEX_BM_STATUS, 0);

            // Any status answer that is not exactly one byte of value 0 or 1 is an error, not
            // false.
            if (responseBytes.Count != 1)
                throw new Exception($"Invalid response reading bootloader status. Data size: {responseBytes.Count}, expected: 1");

            if (responseBytes[0] == 0)
                return false;
            else if (responseBytes[0] == 1)
                return true;
            else
                throw new Exception($"Bootloader status can be 0 or 1, but {responseBytes[0]}");
        }

        /// <summary>
        /// With the password the bootloader is unlocked and this is confirmed by writing the security codes
        /// </summary>
        /// <param name="password">Password</param>
        /// <param name="retries">Number of retries before error flow</param>
        /// <exception cref="System.NullReferenceException">Communication object is null</exception>
        /// <exception cref="Exception">Bootloader unlock error</exception>
        private void BootloaderUnlock(string password, uint retries)
        {
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");

            // An active bootloader skips both the password write and the unlock sequence.
            if (IsBootloaderActive())
            {
                LogMessage("bootloader already active");
                return;
            }

            //Codes for state switching
            byte[] code_sequence = { CMD_BM_UNLOCK_S,
                                  CMD_BM_UNLOCK_F,
                                  CMD_BM_UNLOCK_T,
                                  CMD_BM_UNLOCK_F,
                                  CMD_BM_UNLOCK_F,
                                  CMD_BM_UNLOCK_F,
                                  CMD_BM_UNLOCK_F,
                                  CMD_BM_UNLOCK_T,
                                  CMD_BM_UNLOCK_F};

            // The password goes out as ASCII, so characters outside ASCII become '?'.
            if (password != null && !string.IsNullOrEmpty(password))
            {
                // write the password to the BM 
                byte[] pass = ASCIIEncoding.ASCII.GetBytes(password);
                _protocolCommunicator.WriteOD(ISDU_INDEX_FW_PASSWORD, 0, pass.ToList());
            }

            // The codes are written one at a time in this fixed order; changing the order or count
            // changes what the device receives.
            foreach (var code in code_sequence)
            {
                List<byte> monitorData = new List<byte> { code };
                _protocolCommunicator.WriteOD(SERVICE_IQ, 0, monitorData);
            }

            // The first status check waits one second after the sequence is sent.
            Thread.Sleep(1000);
            int attempt = 0;

            // The loop runs at least once even when retries is 0, and each pass waits one second,
            // so retries roughly equals seconds.
            do
            {
                try
                {
                    List<byte> deviceName = new List<byte>();

                    var info = _protocolCommunicator.getMstStatus(deviceName);
                    if (info.state != IQMstState.Operate)
                    {
                        // Putting the port back into Auto restores communication after the device
                        // restarts into the bootloader.
                        _protocolCommunicator.setOperMode(IQMstMode.Auto);
                    }

                    if (IsBootloaderActive())
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                }

                attempt++;
                Thread.Sleep(1000);
            } while (attempt < retries);

            throw new Exception($"Cannot switch into bootloader mode after {retries} seconds");
        }

        /// <summary>
        /// Activate the firmware from flash bootloader
        /// </summary>
        /// <param name="retries">Number of retries before error flow</param>
        /// <exception cref="System.NullReferenceException">Communication object is null</exception>
        /// <exception cref="Exception">Firmware activation failed</exception>
        private void FirmwareActivate(uint retries)
        {
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");

            if (!IsBootloaderActive())
            {
                throw new Exception("Cannot activate firmware. Bootloader is not active");
            }

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // The timeout is retries + 1 seconds of wall time, not a number of attempts.
            while (stopWatch.Elapsed.TotalSeconds < retries + 1)
            {
                try
                {
                    List<byte> deviceName = new List<byte>();
                    var info = _protocolCommunicator.getMstStatus(deviceName);
                    if (info.state != IQMstState.Operate && info.state != IQMstState.Preoperate)
                    {
                        _protocolCommunicator.setOperMode(IQMstMode.Auto, (int)retries + 1);
                    }
                    else
                    {
                        // Once the port is up again and the bootloader reports inactive,
                        // activation counts as done.
                        if (!IsBootloaderActive())
                        {
                            stopWatch.Stop();
                            return;
                        }

                        List<byte> monitorData = new List<byte> { CMD_BM_ACTIVATE };
                        // Activation is sent, then the port is made inactive so the next pass
                        // brings it back up through Auto.
                        _protocolCommunicator.WriteOD(SERVICE_IQ, 0, monitorData);

                        _protocolCommunicator.setOperMode(IQMstMode.Inactive, (int)retries + 1);

                        Thread.Sleep(1000);
                    }
                }
                catch (Exception)
                {

                }
            }

            stopWatch.Stop();

            throw new Exception("Cannot activate firmware. Bootloader is still active");
        }

        /// <summary>
        /// Reset the device so after reset the new firmware is active
        /// </summary>
        /// <exception cref="System.NullReferenceException">Communication object is null</exception>
        private void DeviceReset()
        {
            if (_protocolCommunicator == null)
                throw new NullReferenceException("Communication is not initialized");

            List<byte> resetCommand = new List<byte> { CMD_RESET };
            _protocolCommunicator.WriteOD(SERVICE_IQ, 0, resetCommand);
        }

        /// <summary>
        /// Logging method
        /// </summary>
        /// <param name="message">Message to log</param>
        private void LogMessage(string message)
        {
            LoggingEvent?.Invoke(message);
        }

        /// <summary>
        /// Percentage Logging method
        /// </summary>
        /// <param name="percent">Percentage to log</param>
        private void ReportProgress(uint percent)
        {
            PercentageEvent?.Invoke(percent);
        }
    }
}
