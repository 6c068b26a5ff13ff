using System;

namespace galnoria.com.iqCommLib.Utils.IOLink.Smi
{
    /// <summary>
    /// Exception thrown for a JobError respose from a device, specifying the errorcode and the
    /// expected request.
    /// </summary>
    public sealed class SmiException : Exception
    {
        /// <summary>Error code.</summary>
        public SmiErrorCode ErrorCode { get; }

        /// <summary>Expected ArgBlockId.</summary>
        public ArgBlockId ExpArgBlockId { get; }

        /// <summary>Creates a new instance.</summary>
        /// <param name="errorCode">The JobError code.</param>
        /// <param name="expArgBlockId">The expected request.</param>
        public SmiException(SmiErrorCode errorCode, ArgBlockId expArgBlockId)
            : this(errorCode, expArgBlockId, null) { }

        /// <summary>Creates a new instance.</summary>
        /// <param name="errorCode">The JobError code.</param>
        /// <param name="expArgBlockId">The expected request.</param>
        /// <param name="innerException">The exception which triggered this error.</param>
        public SmiException(SmiErrorCode errorCode, ArgBlockId expArgBlockId, Exception? innerException)
            : base($"SMI Result(-): {errorCode} (0x{(ushort)errorCode:X4}), " +
                  $"ExpArgBlockID={expArgBlockId} (0x{(ushort)expArgBlockId:X4})",
                  innerException)
        {
            // ErrorCode joins the two JobError bytes high byte first, so it can hold values that
            // SmiErrorCode does not name. The message prints both values in hex so unnamed codes
            // still read clearly.
            ErrorCode = errorCode;
            ExpArgBlockId = expArgBlockId;
        }
    }
}
