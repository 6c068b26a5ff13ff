/*
 * Pairs a data storage address with its expected and actual bytes and how they match.
 */
namespace iqToolPro.Services;

public sealed record DataStorageLine(
    DataStorageAddress Address,
    byte[]? Expected,
    byte[]? Actual,
    DataStorageMatch Match);
