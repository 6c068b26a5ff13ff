 using galnoria.com.iqCommLib.DataTypes.MasterEvents;
using galnoria.com.IQCommLib;
using galnoria.com.iqCommLib.Utils.IOLink.Smi;
using System.Globalization;

namespace galnoria.com.iqCommLib.LegacyToSmi
{ 
    /// <summary>
    /// Helper methods that convert legacy discovery / SMI-domain responses into the destination-native
    /// SMI result records. Confined to the legacy client so that new domains never need to look here.
    /// </summary>
    internal static class LegacySmiCodec
    {
        const string Msg = "LegacySmiClient does not support ";

        /// <summary>
        /// Master identification from the legacy discovery capability flags. The legacy <c>DeviceScan</c>
        /// delivers exactly these service-level flags plus the serial number and software variant; the
        /// supported/real cycle-time profiles have no legacy counterpart and are filled with a single safe
        /// entry (fixed HMCYCTYPE 1) so the result is still well-formed and statically composed.
        /// </summary>
        public static MasterIdentResult MasterIdentification(GadgetInfo info, IQGadgetID gadgetId)
        {
            // Each capability flag sets its own bit, so any combination is representable in one
            // byte; bit 7 is never set here.
            byte caps = 0;
            if (info.IsMasterSupported) caps |= 1;        // MASTER_IDENT_CAP_MASTER
            if (info.IsGenericDeviceSupported) caps |= 2; // MASTER_IDENT_CAP_DEV
            if (info.IsMonitorSupported) caps |= 4; // MASTER_IDENT_CAP_MONITOR
            if (info.IsEmcSupported) caps |= 8; // MASTER_IDENT_CAP_EMC
            if (info.IsRS232Supported) caps |= 16; // MASTER_IDENT_CAP_RS232
            if (info.IsUsbSupported) caps |= 32; // MASTER_IDENT_CAP_USB
            if (info.IsEthernetSupported) caps |= 64; // MASTER_IDENT_CAP_ETHERNET

            byte variant = 0;
            // Only the low byte of the software variant is kept, so a variant of 0x1234 is
            // reported as 0x34.
            variant = (byte)(info.SoftwareVariant & 0xFF);
            // The MasterID comes from a hash of the serial number, so it stays the same across
            // calls but is not guaranteed unique between masters.
            uint masterId = DeriveMasterId(info.SerialNummer);
            var profile = new byte[] { 1 }; // single fixed HMCYCTYPE 1 — the only legacy cycle basis

            // The profile count is taken from the array length, which keeps the count and the
            // profile bytes consistent.
            return new MasterIdentResult(0, masterId, (byte)gadgetId, caps, variant, (byte)profile.Length, profile);
        }

        /// <summary>
        /// Deterministic v2 MasterID derived from the payload serial number (0 when serial is empty).
        /// </summary>
        static uint DeriveMasterId(string serial)
        {
            // A null or empty serial yields MasterID 0 instead of the hash's offset basis.
            if (string.IsNullOrEmpty(serial))
                return 0u;
            // FNV-1a 32-bit so the same serial always yields the same MasterID.
            const uint prime = 16777619u;
            uint hash = 2166136261u;
            foreach (var ch in serial)
            {
                // Each UTF-16 char is XORed in whole, so characters above 0xFF affect more than
                // the low byte.
                hash ^= ch;
                // The multiplication wraps modulo 2^32; the build must not enable checked
                // arithmetic here.
                hash *= prime;
            }
            return hash;
        }

        /// <summary>
        /// Effective port configuration from the legacy per-port status (mode + run/fault state). The
        /// validation/backup, the IQBEHAVIOR profile and the remaining fields are filled with safe defaults
        /// since the legacy client does not expose per-port mode readback.
        /// </summary>
        public static PortConfigResult PortConfiguration(IQMstStatus st, byte cycleTime)
        {
            return new PortConfigResult(
                ReverseMapState(st.state),
                default(ValidationBackup),
                default(IqBehavior),
                cycleTime,
                0,
                0u);
        }

        /// <summary>
        /// Developer port mode mapped to the legacy adapter's port mode using the adapter's documented
        /// convention: Auto = Preoperate for PREOPERATE devices, Auto = Operate for OPERATE devices.
        /// Legacy auto-remembers the last successful state, so developer modes are mapped dynamically.
        /// </summary>
        public static IQMstMode MapPortMode(PortMode mode)
        {
            // Preoperate and Operate both become Auto, so the requested distinction is not passed
            // to the adapter.
            return mode switch
            {
                PortMode.Inactive => IQMstMode.Inactive,
                PortMode.Preoperate => IQMstMode.Auto,
                PortMode.Operate => IQMstMode.Auto, 
                PortMode.DI => IQMstMode.DI,
                PortMode.DO => IQMstMode.DO,
                _ => throw new SmiException(SmiErrorCode.ParameterConflict, ArgBlockId.PortConfig)
            };
        }

        static PortMode ReverseMapState(IQMstState state)
        {
            // Preoperate reads back as Operate, which pairs with MapPortMode sending both as Auto;
            // unknown states read back as Inactive.
            return state switch
            {
                IQMstState.Inactive => PortMode.Inactive,
                IQMstState.DI => PortMode.DI,
                IQMstState.DO => PortMode.DO,
                IQMstState.Operate => PortMode.Operate,
                IQMstState.Preoperate => PortMode.Operate, 
                _ => PortMode.Inactive,
            };
        }

        /// <summary>Effective port status from the legacy per-port status; revision and transmission rate
        /// have no legacy equivalent and are fixed, while the vendor/device IDs and the process data lengths
        /// carry the real device facts.</summary>
        public static PortStatusResult PortStatus(
            IQMstStatus st, byte masterCycleTime, byte inputLen, byte outputLen, ushort vendorId, uint deviceId)
        {
            // The state mapping turns any unrecognised legacy state into CHECK_FAULT.
            PortStatusInfo info = MapState(st.state);
            PortQualityInfo quality = PortQualityInfo.None;
            if (st.isPDInInvalid)
                quality |= PortQualityInfo.InputInvalid;
            if (st.isPDOutInvalid)
                quality |= PortQualityInfo.OutputInvalid;
            return new PortStatusResult(
                state: info,
                portQualityInfo: quality,
                revisionId: RevisionId.V1_1,
                transmissionRate: default,
                mastersCycleTime: masterCycleTime,
                mInputOperationalLen: inputLen,
                mOutputOperationalLen: outputLen,
                vendorId: vendorId,
                deviceId: deviceId,
                diagEntries: new DiagEntry[0]); 
        }

        /// <summary>
        /// Both IDs are assembled big-endian from the first bytes, e.g. {0x01, 0x2A} gives vendor
        /// 0x012A; shorter lists give 0 and extra bytes are ignored.
        /// </summary>
        public static ushort VendorId(List<byte> vid) => vid.Count >= 2 ? (ushort)((vid[0] << 8) | vid[1]) : (ushort)0;
        public static uint DeviceId(List<byte> did) => did.Count >= 3 ? (uint)((did[0] << 16) | (did[1] << 8) | did[2]) : 0u;

        public static PortStatusInfo MapState(IQMstState state) => state switch
        {
            IQMstState.Inactive => PortStatusInfo.PORT_INACTIVE,
            IQMstState.DI => PortStatusInfo.IN_DI_MODE,
            IQMstState.DO => PortStatusInfo.IN_DO_MODE,
            IQMstState.Preoperate => PortStatusInfo.PREOPERATE,
            IQMstState.Operate => PortStatusInfo.OPERATE,
            IQMstState.CheckFault => PortStatusInfo.CHECK_FAULT,
            _ => PortStatusInfo.CHECK_FAULT
        };

        /// <summary>
        /// Process-data-out payload to write. When the legacy output-enable byte is 0x00 (disabled) an
        /// all-zero payload of the same length is returned; otherwise the payload is passed through unchanged.
        /// </summary>
        public static byte[] PDOutPayload(byte outputEnable, byte[] outputData)
        {
            // The caller's array is returned as is when output is enabled, so later changes to it
            // are visible to whoever holds the result.
            if (outputEnable != 0)
                return outputData;
            // Disabled output keeps the payload length but zeroes every byte.
            return new byte[outputData.Length];
        }

        /// <summary>Builds the v1.1 PQI octet from the legacy flags: valid+operational → 0x20, with the
        /// M-sequence-error, event and input-invalid bits carried over.</summary>
        public static byte BuildPqi(IQMstStatus st)
        {
            byte pqi = 0;
            // Every state other than Operate, Preoperate included, sets the sequence error bit,
            // and Operate alone sets TRANS-OK, so the two bits are always opposite.
            if (st.state != IQMstState.Operate)
                pqi |= 0x80; // M-SEQ-ERR
            if (st.isEvent)
                pqi |= 0x40; // EVENT-FLAG
            if (st.state == IQMstState.Operate)
                pqi |= 0x20; // TRANS-OK
            // Only the input-invalid flag is carried over; output-invalid has no bit in this
            // octet.
            if (st.isPDInInvalid)
                pqi |= 0x01; // PORT-QI
            return pqi;
        }

        /// <summary>
        /// Translates a developer PortPower mode into a legacy on/off boolean. Only the permanent modes are
        /// representable: the legacy <c>PortPower32</c> call takes a bool with no timeout parameter, so the
        /// timed-off mode (0x00, "on until the absolute timeout, then off") cannot be passed through and
        /// surfaces as an explicit <see cref="NotSupportedException"/>; any other unknown mode surfaces as
        /// a <see cref="SmiException"/>.
        /// </summary>
        public static bool PortPowerEnable(byte portPowerMode)
        {
            switch (portPowerMode)
            {
                // Mode 0x01 switches power off and 0x02 switches it on.
                case 0x01: return false;
                case 0x02: return true;
                case 0x00:
                    throw new NotSupportedException(
                        "LegacySmiClient does not support timed PortPower off (mode 0x00); legacy supports only permanent on/off.");
                default:
                    throw new SmiException(SmiErrorCode.ParameterConflict, ArgBlockId.PortPowerControl);
            }
        }

        /// <summary>Emits the standard "not supported" exception for an operation with no legacy equivalent.</summary>
        public static NotSupportedException Unsupported(string service)
            => new NotSupportedException(Msg + service + ": no legacy equivalent.");

        /// <summary>
        /// Translates a legacy transport exception into the stable <see cref="SmiException"/> boundary.
        /// Legacy ISDU faults that carry a raw slave error code in their text keep that code (mapped to
        /// the matching SMI error code with <see cref="ArgBlockId.DeviceWrite"/>); all others map to a
        /// generic SMI error so no legacy transport type leaks to the caller.
        /// </summary>
        public static SmiException TranslateLegacyException(Exception ex)
        {
            // Legacy adapter faults (IQCommException) carry a numeric error code: map that code straight
            // to the SMI error vocabulary. Other faults fall back to the message heuristics.
            if (ex is IQCommException legacy)
            {
                // Error codes 0x1652 through 0x1654 inclusive all count as a mode conflict.
                var code = legacy.ErrCode switch
                {
                    0x1501 => SmiErrorCode.Refused,
                    >= 0x1652 and <= 0x1654 => SmiErrorCode.MasterModeConflict,
                    _ => SmiErrorCode.GeneralError
                };
                return new SmiException(code, ArgBlockId.VoidBlock, legacy);
            }

            // A null message is treated as empty so the string checks below cannot throw.
            var msg = ex.Message ?? string.Empty;
            const string prefix = "IO-Link ISDU error 0x";
            // The check needs four hex digits right after the prefix; a shorter or non-hex tail
            // falls through to the plain-text checks below.
            if ((msg.StartsWith(prefix, StringComparison.Ordinal)) &&
                msg.Length >= prefix.Length + 4 &&
                ushort.TryParse(msg.Substring(prefix.Length, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort slaveCode))
            {
                return new SmiException(MapLegacyIsduErrorCode(slaveCode), ArgBlockId.DeviceWrite, ex);
            }
            // ISDU time-out produced by IQOperationService (does not include the slave error byte).
            if (msg == "ISDU timeout")
            {
                // The timeout text must match exactly; a message with extra text falls through to
                // the general error.
                return new SmiException(SmiErrorCode.IsduTimeout, ArgBlockId.DeviceWrite, ex);
            }
            // Port mode-change timeout produced by IQPortService.
            if (msg.StartsWith("Timeout. Cannot change mode", StringComparison.Ordinal))
            {
                return new SmiException(SmiErrorCode.MasterModeConflict, ArgBlockId.PortConfig, ex);
            }
            // Any other legacy transport / service fault.
            return new SmiException(SmiErrorCode.GeneralError, ArgBlockId.VoidBlock, ex);
        }

        /// <summary>
        /// Maps a legacy IO-Link ISDU slave error code (embedded in the legacy exception text) to
        /// the closest stable SMI error code. Unknown values map to <see cref="SmiErrorCode.IsduSlaveError"/>.
        /// </summary>
        static SmiErrorCode MapLegacyIsduErrorCode(ushort code) => code switch
        {
            0x1704 => SmiErrorCode.IsduSlaveError,
            0x1705 => SmiErrorCode.IndexNotAvailable,
            0x1706 => SmiErrorCode.DeviceReadOnly,
            0x1707 => SmiErrorCode.DeviceReadOnly,
            0x1708 => SmiErrorCode.SubindexNotAvailable,
            0x1709 => SmiErrorCode.ValueOutOfRange,
            0x170A => SmiErrorCode.LengthUnderrun,
            0x170B => SmiErrorCode.LengthOverrun,
            0x170C => SmiErrorCode.ValueBelowLimit,
            0x170D => SmiErrorCode.ValueAboveLimit,
            0x170E => SmiErrorCode.ServiceNotAvailable,
            0x170F => SmiErrorCode.FunctionTemporarilyUnavailable,
            0x1710 => SmiErrorCode.ParameterSetInconsistent,
            _ => SmiErrorCode.IsduSlaveError
        };
    }
}
