/*
 * Builds one lookup table from numeric error codes to readable messages, filled once by the static
 * constructor before the class is first used. Codes from several enums share a single ushort key
 * space: serial link, bootloader, fast download, gadget parameters, master, ISDU messages, device
 * and ISDU errors.
 */
namespace galnoria.com.IQCommLib;

public static class IQCommErrorCodes
{
    /// <summary>
    /// Keyed by the ushort value of each enum member; a code with no entry is simply absent, and
    /// the indexer throws KeyNotFoundException for it.
    /// </summary>
    public static Dictionary<ushort, string> description = new();

    /// <summary>
    /// Dictionary.Add throws on a repeated key, so two codes from different groups with the same
    /// numeric value would make this constructor fail and leave the class unusable through a
    /// TypeInitializationException.
    /// </summary>
    static IQCommErrorCodes()
    {

        /*** COM ***/
        description.Add((ushort)COMErrorCodes.RS232INTERBYTETIMEOUT, "RS232 interbyte timeout");
        description.Add((ushort)COMErrorCodes.SSPINTERBYTETIMEOUT, "SSP interbyte timeout");
        description.Add((ushort)COMErrorCodes.CHECKSUMERROR, "checksum error");
        description.Add((ushort)COMErrorCodes.WRONGKNIGHTRIDERCOMMAND, "unknown knight rider command");
        description.Add((ushort)COMErrorCodes.ILLEGALKNIGHTRIDERCOMMANDDATA, "illegal knight rider command data");
        description.Add((ushort)COMErrorCodes.LOCKED, "Device locked, send unlock command first");

        /*** Bootloader ***/
        description.Add((ushort)BootloaderErrorCodes.BOOTLOADERERRORNODETAILS, "bootloader error (no details)");

        /*** Fast download ***/
        description.Add((ushort)FastDownloadErrorCodes.FASTDOWNLOADERRORNODETAILS, "fast download answer interbyte timeout (1 msec)");
        description.Add((ushort)FastDownloadErrorCodes.FASTDOWNLOADINPROCESS, "fast download answer in process");

        /*** IQ Gadget ***/
        description.Add((ushort)IQCommErrorCode.ParameterDontExist, "iq parameter does not exist");
        // The ParameterDontExist entry describes the code that ReadIDAsync treats as meaning a
        // plain IQ Interface rather than an error.
        description.Add((ushort)IQCommErrorCode.AccessDenied, "iq parameter access denied");
        description.Add((ushort)IQCommErrorCode.ValueOutOfRange, "iq parameter value out of range");
        description.Add((ushort)IQCommErrorCode.CachedError, "ISDU cached operation failed");

        /*** IQ Master ***/
        description.Add((ushort)IQMstErrorCodes.MASTERAPPLSTATECONFLICT, "master appl state conflict");
        // Same text as the device WRONGDATALENGTH entry; both can be added only because their enum
        // values differ.
        description.Add((ushort)IQMstErrorCodes.WRONGDATALENGTH, "wrong data length");
        description.Add((ushort)IQMstErrorCodes.NOSUCHMASTERIQCOMMAND, "no such master iq command");

        /*** ISDU ***/
        description.Add((ushort)ISDUMEssageError.UNEXPECTEDBEHAVIOR, "unexpected behaviour");
        description.Add((ushort)ISDUMEssageError.NOTIMPLEMENTED, "not implemented");
        description.Add((ushort)ISDUMEssageError.BUFFERISFULL, "isdu buffer is full");
        description.Add((ushort)ISDUMEssageError.ALREADYEXECUTING, "isdu already executing");
        description.Add((ushort)ISDUMEssageError.CACHEDERROR, "cashed isdu responsed with error");

        /*** IQ Device ***/
        description.Add((ushort)IQDevErrorCodes.DEVICEAPPLSTATECONFLICT, "device appl state conflict");
        description.Add((ushort)IQDevErrorCodes.WRONGDATALENGTH, "wrong data length");
        description.Add((ushort)IQDevErrorCodes.NOSUCHDEVICEIQCOMMAND, "no such device iq command");

        /*** ISDU ***/
        description.Add((ushort)ISDUErrorCode.INTERNALERROR, "ISDU internal error");
        // A second ISDU group, separate from the ISDU message errors above; its keys must not
        // collide with theirs either.
        description.Add((ushort)ISDUErrorCode.DONTEXIST, "ISDU does not exist");
        description.Add((ushort)ISDUErrorCode.LOCKED, "ISDU is locked");
        description.Add((ushort)ISDUErrorCode.ACCESSDENIED, "ISDU access denied");
        description.Add((ushort)ISDUErrorCode.INVALIDSIDX, "ISDU subindex is not available");
        description.Add((ushort)ISDUErrorCode.VALOUTOFRANGE, "ISDU value out of range");
        description.Add((ushort)ISDUErrorCode.LENGTHUNDERRUN, "ISDU length underrun");
        description.Add((ushort)ISDUErrorCode.LENGTHOVERRUN, "ISDU length overrun");
        description.Add((ushort)ISDUErrorCode.VALUEUNDERRUN, "ISDU value underrun");
        description.Add((ushort)ISDUErrorCode.VALUEOVERRUN, "ISDU value overrun");
        description.Add((ushort)ISDUErrorCode.UNAVAILABLE, "ISDU is unavaliable");
        description.Add((ushort)ISDUErrorCode.TMPUNAVAILABLE, "ISDU is temporary unavaliable");
        description.Add((ushort)ISDUErrorCode.INCONSISTENTSET, "ISDU inconsistent set");
    }
}
