using galnoria.com.braroLia.Model;

namespace iqToolPro.Services;

/// <summary>
/// One field of the process data a device offers.
/// </summary>
/// <param name="Subindex">The device's numbering on the variable, not a position in the table.</param>
public sealed record ProcessDataField(byte Subindex, string Name, IoddDatatype Datatype, int BitOffset, DisplayInfo Display);

/// <summary>
/// Subindex is null where the value stands for the whole variable rather than one field.
/// </summary>
public sealed record DecodedProcessDataItem(byte? Subindex, string Name, string Value);
