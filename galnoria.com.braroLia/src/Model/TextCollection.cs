namespace galnoria.com.braroLia.Model;

/// <summary>
/// Text tables for one IODD, one table per language. <see cref="Get(string?, string?)"/>
/// falls back to the primary language when a translation is missing.
/// </summary>
public sealed record TextCollection(
    string PrimaryLanguage,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ByLanguage)
{
    /// <summary>
    /// Has no tables, so every lookup returns null whatever language is asked for.
    /// </summary>
    public static readonly TextCollection Empty = new(
        "en",
        new Dictionary<string, IReadOnlyDictionary<string, string>>());

    /// <summary>Languages with the primary one first, the rest in table order.</summary>
    public IEnumerable<string> Languages =>
        ByLanguage.Keys.OrderByDescending(l => l == PrimaryLanguage);

    /// <summary>Resolves a text id, trying the preferred language first, then the primary.</summary>
    public string? Get(string? textId, string? language = null)
    {
        if (textId is null)
        {
            return null;
        }

        // A missing language or a missing id in it is not an error; either falls through to the
        // primary table.
        if (language is not null && ByLanguage.TryGetValue(language, out var table)
            && table.TryGetValue(textId, out var translated))
        {
            return translated;
        }

        return ByLanguage.TryGetValue(PrimaryLanguage, out var primary)
            && primary.TryGetValue(textId, out var value)
            ? value
            : null;
    }

    public string? Get(TextRef? reference, string? language = null) =>
        Get(reference?.TextId, language);

    /// <summary>Adds the text tables of <paramref name="other"/> without overwriting existing entries.</summary>
    public TextCollection MergedWith(TextCollection other)
    {
        // The merged result matches language keys case-insensitively, so "EN" and "en" join into
        // one table.
        var byLanguage = ByLanguage.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

        foreach (var (language, table) in other.ByLanguage)
        {
            if (!byLanguage.TryGetValue(language, out var existing))
            {
                // The other table is stored as it is, not copied.
                byLanguage[language] = table;
                continue;
            }

            var merged = existing.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            foreach (var (id, value) in table)
            {
                // On a duplicate id the existing text wins. The other collection's primary
                // language is ignored.
                merged.TryAdd(id, value);
            }

            byLanguage[language] = merged;
        }

        return this with { ByLanguage = byLanguage };
    }
}
