namespace iqToolPro.Services;

/// <summary>
/// The IODDfinder API key, from the setting Iodd:FinderKey. Null or empty when none is set.
/// </summary>
public sealed class IoddFinderKeyProvider(IConfiguration configuration)
{
    public string? Value => configuration["Iodd:FinderKey"];
}
