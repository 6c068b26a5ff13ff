namespace galnoria.com.iqCommLib.Utils.IOLink.Smi;
using System;

/// <summary>
/// Thrown when the IO-Link master rejects a command. Corresponds to the <c>JobError</c>
/// ArgBlock (Type "FFFF"): the master places the <b>expected</b> ArgBlock ID after the
/// JobError ID and, after that, the <c>SMIResult</c> error code.
/// </summary>
public sealed class SmiException : Exception
{
    /// <summary>
    /// The raw code from the master; values that are not named members still keep their number.
    /// </summary>
    public SmiErrorCode ErrorCode { get; }
    /// <summary>
    /// The ArgBlock id the master expected, taken from offsets 2 and 3 of the JobError block.
    /// </summary>
    public ArgBlockId ExpArgBlockId { get; }

    public SmiException(SmiErrorCode errorCode, ArgBlockId expArgBlockId)
        : this(errorCode, expArgBlockId, innerException: null)
    { }

    /// <summary>
    /// Both values appear in the message, by name and in hex, so a code without a name is still
    /// readable.
    /// </summary>
    public SmiException(SmiErrorCode errorCode, ArgBlockId expArgBlockId, Exception? innerException)
        : base(
            $"SMI Result(-): {errorCode} (0x{(ushort)errorCode:X4}), " +
            $"ExpArgBlockID={expArgBlockId} (0x{(ushort)expArgBlockId:X4})",
            innerException)
    { 
        ErrorCode = errorCode;
        ExpArgBlockId = expArgBlockId; 
    }
}
