using System;

namespace galnoria.com.braroLia.Parsing;

/// <summary>Failure parsing an IODD XML file. Carries the source path.</summary>
public sealed class IoddParseException : Exception
{
    public IoddParseException(string message) : base(message) { }
    public IoddParseException(string message, Exception inner) : base(message, inner) { }

    /// <summary>Source path of the file being parsed, if available.</summary>
    public string? SourcePath { get; init; }

    /// <summary>
    /// The path is appended when Message is read, so a SourcePath set later through init still
    /// shows up.
    /// </summary>
    public override string Message =>
        SourcePath is null ? base.Message : $"{base.Message} (in {SourcePath})";
}
