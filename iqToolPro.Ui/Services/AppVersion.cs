/*
 * Reads version data once from assembly attributes into static properties. These are a four-part
 * number, a short commit id taken from the part after '+' in the informational version, and an
 * optional site label from the entry assembly's metadata.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace iqToolPro.Services;

public static class AppVersion
{
    private static readonly Assembly Assembly = typeof(AppVersion).Assembly;

    /// <summary>
    /// Prefers the file version attribute and falls back to the assembly name's version.
    /// </summary>
    public static string Number { get; } = FourParts(
        Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
        ?? Assembly.GetName().Version?.ToString());

    public static string? Commit { get; } = CommitOf(
        Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// GetEntryAssembly can be null; an empty list then makes Label null.
    /// </summary>
    public static string? Label { get; } = LabelOf(Assembly.GetEntryAssembly()
        ?.GetCustomAttributes<AssemblyMetadataAttribute>() ?? System.Array.Empty<AssemblyMetadataAttribute>());

    public static string? LabelOf(IEnumerable<AssemblyMetadataAttribute> metadata)
    {
        var value = metadata.FirstOrDefault(m => m.Key == "SiteLabel")?.Value;
        // A missing, empty or whitespace SiteLabel gives null; otherwise the value is trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public static string FourParts(string? version) =>
        System.Version.TryParse(version, out var v)
            ? new System.Version(v.Major, v.Minor, System.Math.Max(v.Build, 0), System.Math.Max(v.Revision, 0)).ToString(4)
            : "0.0.0.0";

    private static string? CommitOf(string? informational)
    {
        // For "1.0.0+abcdef0123456789", '+' is at index 5 and the commit is cut to "abcdef012345".
        // No '+' or an empty suffix gives null.
        var i = informational?.IndexOf('+') ?? -1;
        if (i < 0)
            return null;
        var commit = informational![(i + 1)..];
        return commit.Length == 0 ? null : commit[..System.Math.Min(commit.Length, 12)];
    }
}
