using galnoria.com.iqCommLib.Utils.IOLink.Smi;

namespace iqToolPro.Services;

/// <summary>
/// The comparison behind the data storage page: what the master you are connected to says is
/// in the device's data storage, against what was read out of it directly.
/// </summary>
public static class DataStorageComparison
{
    /// <summary>
    /// Parses the index list off the master - on the wire: index (2), subindex (1) per entry,
    /// terminated by index zero.
    /// </summary>
    public static IReadOnlyList<DataStorageAddress> ParseIndexList(byte[] data)
    {
        var result = new List<DataStorageAddress>();
        // A trailing fragment shorter than three bytes is ignored; an empty array gives an empty
        // list.
        for (int i = 0; i + 3 <= data.Length; i += 3)
        {
            // Index is big-endian: bytes 0x01, 0x02 give index 258.
            var value = (ushort)((data[i] << 8) | data[i + 1]);
            if (value == 0) break;          // index zero terminates the list
            result.Add(new DataStorageAddress(value, data[i + 2]));
        }
        return result;
    }

    /// <summary>The master's own entries, by address: the bytes that should be in the device.</summary>
    public static IReadOnlyDictionary<DataStorageAddress, byte[]> Octets(DsDataObject master)
    {
        var result = new Dictionary<DataStorageAddress, byte[]>();
        foreach (var entry in master.Entries)
            result.TryAdd(new DataStorageAddress(entry.Index, entry.Subindex), entry.Data);
        return result;
    }

    /// <summary>
    /// One comparison. Lines follow the listed order - the index-list order - with the strays
    /// the device sent sorted by address, so a repeat of an unchanged read is byte-identical.
    /// </summary>
    /// <param name="listed">The entries the device says it holds, in index-list order.</param>
    public static IReadOnlyList<DataStorageLine> Compare(
        IReadOnlyList<DataStorageAddress> listed,
        IReadOnlyDictionary<DataStorageAddress, byte[]> expected,
        IReadOnlyDictionary<DataStorageAddress, byte[]> actual)
    {
        var lines = new List<DataStorageLine>();
        foreach (var address in listed)
        {
            // Either lookup gives null for an absent address, which the match below relies on.
            var expectedOctets = expected.GetValueOrDefault(address);
            var actualOctets = actual.GetValueOrDefault(address);
            // Order of the checks decides the label: no master octets wins over no device octets,
            // so an address absent from both is NotRead, never Missing.
            var match = expectedOctets is null ? DataStorageMatch.NotRead
                : actualOctets is null ? DataStorageMatch.Missing
                : expectedOctets.AsSpan().SequenceEqual(actualOctets) ? DataStorageMatch.Same
                : DataStorageMatch.Different;
            lines.Add(new DataStorageLine(address, expectedOctets, actualOctets, match));
        }

        // Strays: octets the device sends that are not in `listed` - octets the master did not
        // list.
        var listedNames = listed.ToHashSet();
        // Strays are sorted by index then subindex because dictionary enumeration order is not
        // guaranteed; without the sort, two identical reads could list strays in different orders.
        lines.AddRange(
            from entry in actual
            where !listedNames.Contains(entry.Key)
            orderby entry.Key.Index, entry.Key.Subindex
            select new DataStorageLine(entry.Key, null, entry.Value, DataStorageMatch.Unlisted));
        return lines;
    }

    /// <summary>
    /// The check passes only when every line, strays included, matches.
    /// </summary>
    public static bool Agree(IEnumerable<DataStorageLine> lines) =>
        lines.All(line => line.Match == DataStorageMatch.Same);
}
