namespace galnoria.com.braroLia.Model;

/// <summary>
/// IODD 1.2 §15.3.16 <c>RecordItem</c>. <paramref name="Subindex"/> addresses the member for
/// single-member read/write, distinct from <paramref name="BitOffset"/> which is the member's
/// bit position within the packed container.
/// </summary>
public sealed record IoddRecordItem(byte Subindex, int BitOffset, IoddDatatype Datatype, TextRef? Name = null, TextRef? Description = null);
