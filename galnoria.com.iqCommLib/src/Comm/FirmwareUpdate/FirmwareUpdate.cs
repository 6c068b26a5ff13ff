using System.Text;
using galnoria.com.IQCommLib;
using galnoria.com.IQCommLib.BLOB;

namespace galnoria.com.iqCommLib.Comm.FirmwareUpdate;

/// <summary>
/// Drives the whole update over one ProtocolCommunicator and blocks the calling thread, including
/// one-second sleeps. A null communicator is accepted here, but each device step then throws
/// NullReferenceException.
/// </summary>
public class FirmwareUpdate
{
    /// <summary>
    /// These indices are read or written with subindex 0. Commands go to index 2.
    /// </summary>
    private const ushort ISDU_INDEX_FW_PASSWORD = 0x43BD;  // IO-Link Firmware password - 17341
    private const ushort ISDU_INDEX_HW_ID_KEY = 0x43BE; // Hardware Id key - 17342
    private const ushort ISDU_INDEX_BM_STATUS = 0x43BF; // Boot-Mode status
    // IO-Link Command (Index=2):
    private const byte CMD_BM_UNLOCK_S = 0x50; // 80
    private const byte CMD_BM_UNLOCK_F = 0x51; // 81
    private const byte CMD_BM_UNLOCK_T = 0x52; // 82
    /// <summary>
    /// Sent only by FirmwareActivate, after the image has been written.
    /// </summary>
    private const byte CMD_BM_ACTIVATE = 0x53; // 83
    private const byte CMD_RESET = 0x80;   // 128
    
    public delegate void LoogingDelegate(string message);
    public delegate void PercentageLoggingDelegate(uint percent);
    
    public event LoogingDelegate? LoggingEvent;
    public event PercentageLoggingDelegate? PercentageEvent;
    
    private ProtocolCommunicator? _protocolCommunicator;

    public FirmwareUpdate(ProtocolCommunicator? protocolCommunicator)
    {
        _protocolCommunicator = protocolCommunicator;
    }

    /// <summary>
    /// Device firmware update sequence.
    /// Sequence:
    ///  check blob support
    ///  validate hardware id	    
    ///  bootloader unlock
    ///  update firmware            
    ///  firmware activate
    /// </summary>
    /// <param name="hardwareId"> Hardware id string.</param>
    /// <param name="password"> Bootloader password.</param>
    /// <param name="fileBuffer"> Firmware bytes.</param>
    /// <param name="retries"> Operation retries count.</param>
    /// <param name="cashLevel"> Type of BLOB cashing.</param>
    /// <exception cref="ArgumentException">Hardware id haven't been entered.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Hardware Id key size is out of distribution: [0..64].</exception>
    /// <exception cref="Exception">If there is a Hardware id mismatch.</exception>
    /// <exception cref="Exception">If cannot switch into bootloader mode.</exception>
    /// <exception cref="Exception">Bootloader is still active.</exception>
    public void Update(string hardwareId, string password, List<byte> fileBuffer, uint retries,
        IsduCacheLevel cashLevel)
    {
        LogMessage($"Start firmware update." +
                   $"hardware ID: {hardwareId}," +
                   $" retries: {retries}");

        // Rejects a missing, whitespace-only or over-64-character id before any device access.
        if (string.IsNullOrWhiteSpace(hardwareId) || hardwareId.Length > 64)
        {
            throw new ArgumentException("Invalid entered hardware id: " + hardwareId);
        }

        LogMessage("Validating hardware id");
        // Runs before the unlock, so a device with a different hardware id never enters boot mode.
        ValidateHardwareId(hardwareId);
        
        LogMessage("Unlocking bootloader");
        BootloaderUnlock(password, retries);

        // Handlers are attached before writing so that the BLOB transfer's log and percentage
        // reports reach this class's subscribers.
        var blob = new Blob(null, _protocolCommunicator);
        blob.LoggingEvent += LogMessage;
        blob.PercentageEvent += ReportProgress;
        LogMessage("Updating firmware");
        // Disable and Level1 differ only in the WriteBlob flag. Level2 uses the separate cached
        // writer.
        switch (cashLevel)
        {
            case IsduCacheLevel.Disable:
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
        // The same retries value becomes the activation budget in seconds.
        FirmwareActivate(retries);
        LogMessage("Done");
    }
    /// <summary>
    /// Device validation by IO-Link Hardware Id key (ISDU reading).
    /// </summary>
    /// <param name="hardwareIdKey">Hardware Id Key</param>
    /// <exception cref="ArgumentOutOfRangeException">Hardware Id key size is out of distribution: [0..64].</exception>
    /// <exception cref="Exception">If there is a hardware id mismatch.</exception> 
    private void ValidateHardwareId(string hardwareIdKey)
    {
        if (_protocolCommunicator == null)
        {
            throw new NullReferenceException("Communication is not initialized");
        }

        List<byte> hardwareId = _protocolCommunicator.ReadOD(ISDU_INDEX_HW_ID_KEY, 0);
        // The whole reply is decoded as UTF-8 before the terminator search.
        string answer = Encoding.UTF8.GetString(hardwareId.ToArray(), 0, hardwareId.Count);
        
        // Cuts at the first NUL; the trailing whitespace of the device value is trimmed below.
        // Example: "ABC\0\0" becomes "ABC". The expected key is not trimmed, and the comparison is
        // ordinal and case-sensitive. A NUL at position 0 is not cut.
        int terminatorIndex = answer.IndexOf('\0');
        if (terminatorIndex > 0)
        {
            answer = answer.Substring(0, terminatorIndex);
        }
        
        if (hardwareIdKey != answer.TrimEnd())
        {
            throw new Exception($"Different Hardware ID key. Firmware: {hardwareIdKey}, hardware: {answer}");
        }
    }
    /// <summary>
    /// BLOB status checking.
    /// </summary>
    /// <exception cref="Exception">Invalid response reading bootloader status. </exception>
    /// <exception cref="Exception">Invalid bootloader status. </exception>
    private bool IsBootloaderActive()
    {
        if (_protocolCommunicator == null)
        {
            throw new NullReferenceException("Communication is not initialized");
        }

        List<byte> answer = _protocolCommunicator.ReadOD(ISDU_INDEX_BM_STATUS, 0);
        // Exactly one byte is required: 0 means not active, 1 means active, and any other length
        // or value throws.
        if (answer.Count != 1)
        {
            throw new Exception($"Invalid response reading bootloader status. " +
                                $"Data size: {answer.Count}, expected: 1");
        }

        bool status;
        switch (answer[0])
        {
            case 0x00:
                status = false;
                break;
            case 0x01:
                status = true;
                break;
            default:
                throw new Exception($"Bootloader status can be 0 or 1, but {answer[0]}");
        }
        
        return status;
    }
    
    /// <summary>
    /// Unlocking bootloader.
    /// Sequence:
    ///  [key] -> BM unlock.S -> BM unlock.F -> BM unlock.T ->
    ///  BM unlock.F x 4 -> BM unlock.T -> BM unlock.F
    /// </summary>
    /// <param name="password"> Bootloader IO-Link password.</param>
    /// <param name="retries">Retry to enter the BLOB mode. Every 1 second.</param>
    /// <exception cref="Exception">Cannot switch into bootloader mode</exception>
    private void BootloaderUnlock(string password, uint retries)
    {
        if (_protocolCommunicator == null)
        {
            throw new NullReferenceException("Communication is not initialized");
        }

        // Already in boot mode: the password and the unlock commands are not sent.
        if (IsBootloaderActive())
        {
            LogMessage("bootloader already active");
            return;
        }
        // The order is significant. Each command is written separately as a one-byte value to
        // index 2.
        byte[] command = new byte[] {
            CMD_BM_UNLOCK_S, //1. [key(s)] on port 3/4/5/6 and deactivate master port (BM unlock.S command)
            CMD_BM_UNLOCK_F, //2. Wrong [key(s)] on port 3/4/5/6 (BM unlock.F command)
            CMD_BM_UNLOCK_T, //3. Wrong [key] on master port (BM unlock.T command)
            CMD_BM_UNLOCK_F, CMD_BM_UNLOCK_F, CMD_BM_UNLOCK_F, CMD_BM_UNLOCK_F, //4. Wrong [key] four times. Each time activated BM (BM unlock.F command)
            CMD_BM_UNLOCK_T, //5. Wrong [key] on master port (BM unlock.T command)
            CMD_BM_UNLOCK_F //6. Wrong [key] resets all counter (BM unlock.F command)
        };
        
        // The password goes before the command sequence. A null or empty password skips the write.
        // Encoding.ASCII turns non-ASCII characters into '?'.
        if (password != null && !string.IsNullOrEmpty(password))
        {
            var pwd = Encoding.ASCII.GetBytes(password);
            _protocolCommunicator.WriteOD(ISDU_INDEX_FW_PASSWORD, 0, pwd.ToList());
        }
        
        foreach (var cmd in command)
        {
            List<byte> c = [cmd];
            _protocolCommunicator.WriteOD(2, 0, c.ToList());
        }
        // Wait for device response
        Thread.Sleep(1000);
        
        // Do-while, so at least one poll happens even when retries is 0. Each attempt counts even
        // if it throws, and errors are swallowed. Example: retries 5 gives 5 polls and about 6 s
        // of sleeps in total.
        int attempts = 0;
        do
        {
            try
            {
                List<byte> answer = [];
                var status = _protocolCommunicator.getMstStatus(answer);
                // A port that is not in Operate is switched to Auto so the status read can reach
                // the device.
                if (status.state != IQMstState.Operate)
                {
                    _protocolCommunicator.setOperMode(IQMstMode.Auto);
                }
                if (IsBootloaderActive())
                {
                    return;
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                attempts++;
            }

            Thread.Sleep(1000);
        } while (attempts < retries);

        throw new Exception($"Cannot switch into bootloader mode after {retries} seconds");
    }
    /// <summary>
    /// Firmware activation.
    /// Sequence:
    ///  BM activate -> Master deactivate -> Master activate
    ///  BM activate -> Master idle mode -> Master operation mode
    /// </summary>
    /// <param name="retries">Retry count. Every 1 second</param>
    /// <exception cref="Exception">Cannot activate firmware. Bootloader is still active</exception>
    private void FirmwareActivate(uint retries)
    {
        if (_protocolCommunicator == null)
        {
            throw new NullReferenceException("Communication is not initialized");
        }

        // Activation requires that the update left the device in boot mode.
        if (!IsBootloaderActive())
        {
            throw new Exception("Cannot activate firmware. Bootloader is not active");
        }
        
        var sw = new System.Diagnostics.Stopwatch();
        sw.Start();
        // Bounded by wall-clock time, not attempts. Example: retries 5 allows about 6 s. Swallowed
        // exceptions keep the loop running while the device drops off and restarts.
        while (sw.Elapsed.TotalSeconds < retries + 1)
        {
            try
            {
                List<byte> answer = [];
                var status = _protocolCommunicator.getMstStatus(answer);
                if (status.state != IQMstState.Operate && 
                    status.state != IQMstState.Preoperate)
                {
                    // The port is not communicating, so bring it back up before checking the
                    // boot-mode status.
                    _protocolCommunicator.setOperMode(IQMstMode.Auto, (int) retries + 1);
                }
                else
                {
                    // Success means the device answers in Operate or Preoperate and reports boot
                    // mode inactive.
                    if (!IsBootloaderActive())
                    {
                        return;
                    }

                    // After activating, the port is deactivated. The next pass finds it not
                    // running and reactivates it through the Auto branch above.
                    List<byte> c = [CMD_BM_ACTIVATE];
                    _protocolCommunicator.WriteOD(2, 0, c.ToList());
                    _protocolCommunicator.setOperMode(IQMstMode.Inactive, (int) retries + 1);
                    Thread.Sleep(1000);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }
        sw.Stop();
        // Reached only when the time budget runs out.
        throw new Exception("Cannot activate firmware. Bootloader is still active");
    }
    /// <summary>
    /// Device reset.
    /// </summary>
    /// <exception cref="Exception">Communication is not initialized</exception>
    private void DeviceReset()
    {
        if (_protocolCommunicator == null)
        {
            throw new NullReferenceException("Communication is not initialized");
        }

        List<byte> c = [CMD_RESET];
        _protocolCommunicator.WriteOD(2, 0, c.ToList());
    }
    
    private void LogMessage(string message) => LoggingEvent?.Invoke(message);
    
    private void ReportProgress(uint percent) => PercentageEvent?.Invoke(percent);
}
