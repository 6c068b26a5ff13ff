using System.Collections.Generic;

namespace galnoria.com.braroLia.Model
{
    /// <summary>
    /// One process-data slot with separate input/output definitions and an optional enabling condition.
    /// </summary>
    public sealed record IoddProcessData(
        string Id,
        IoddProcessDataItem In,
        IoddProcessDataItem Out,
        IoddCondition? Condition = null);

    /// <summary>
    /// A single direction (input or output) of a process-data item.
    /// </summary>
    public sealed record IoddProcessDataItem(
        string Id,
        int BitLength,
        IoddDatatype Datatype,
        TextRef? Name = null,
        TextRef? Description = null);

    /// <summary>
    /// Presentation grouping (display code + unit) for process data.
    /// </summary>
    public sealed record ProcessDataDisplay(
        string ProcessDataId,
        IReadOnlyDictionary<byte, DisplayInfo> BySubindex,
        DisplayInfo? WholeItem = null)
    {
        /// <summary>
        /// Display info for a subindex, or <see cref="DisplayInfo.None"/> when unset.
        /// </summary>
        public DisplayInfo For(byte subindex) =>
            BySubindex.TryGetValue(subindex, out var d) ? d : DisplayInfo.None;
    }

}
