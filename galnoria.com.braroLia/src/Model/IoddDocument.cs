using System;
using System.Collections.Generic;

namespace galnoria.com.braroLia.Model
{
    /// <summary>
    /// Root aggregate of a parsed IODD description — the Identity/Communication/Process/UI slices
    /// plus metadata and feature flags.
    /// </summary>
    public sealed record IoddDocument
    {
        /// <summary>Document-level metadata ("IODD root" header).</summary>
        public required DocumentInfo DocumentInfo { get; init; }

        /// <summary>Who the device is (vendor/product/version).</summary>
        public required DeviceIdentity Identity { get; init; }

        /// <summary>The externalized text table.</summary>
        public required TextCollection Texts { get; init; }

        /// <summary>The resolved Identification/Process/UI feature flags.</summary>
        public IoddFeatures Features { get; init; } = IoddFeatures.None;

        /// <summary>Communication sub-flags.</summary>
        public IoddCommProfile CommProfile { get; init; } = IoddCommProfile.None;

        /// <summary>Datatype definitions keyed by datatype id.</summary>
        public IReadOnlyDictionary<string, IoddDatatype> Datatypes { get; init; } = new Dictionary<string, IoddDatatype>();

        /// <summary>Variable collection.</summary>
        public VariableCollection Variables { get; init; } = VariableCollection.Empty;

        /// <summary>Process-data slots (input/output).</summary>
        public IReadOnlyList<IoddProcessData> ProcessData { get; init; } = Array.Empty<IoddProcessData>();

        /// <summary>Menu/UI model.</summary>
        public IoddUserInterface UserInterface { get; init; } = IoddUserInterface.Empty;

        /// <summary>All events (profile + device).</summary>
        public IReadOnlyList<IoddEvent> Events { get; init; } = Array.Empty<IoddEvent>();

        /// <summary>Device-defined error types.</summary>
        public IReadOnlyList<IoddErrorType> ErrorTypes { get; init; } = Array.Empty<IoddErrorType>();

        /// <summary>Event IDs declared as standard references.</summary>
        public IReadOnlyList<ushort> StandardEventRefs { get; init; } = Array.Empty<ushort>();

        /// <summary>Error-type codes declared as standard references.</summary>
        public IReadOnlyList<(byte Class, byte SubType)> StandardErrorTypeRefs { get; init; } = Array.Empty<(byte, byte)>();

        /// <summary>
        /// Optional: stays null unless the creator sets it, so code that reads it must handle a
        /// document with no known file origin, such as one built in memory.
        /// </summary>
        public string? SourcePath { get; init; }

    }
}
