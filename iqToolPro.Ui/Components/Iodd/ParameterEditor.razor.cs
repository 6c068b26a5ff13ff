using galnoria.com.braroLia;
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;
using iqToolPro.Services;
using Microsoft.AspNetCore.Components;

namespace iqToolPro.Components.Iodd;

/// <summary>
/// One writable parameter: an input whose type is <b>derived from the IODD</b>
/// (via <see cref="ParameterEditing"/> — a picker for enumerations, a checkbox
/// for booleans, a text box with the datatype's limits shown as a hint
/// otherwise), plus a Write button.
/// </summary>
public partial class ParameterEditor : ComponentBase
{
    [Parameter, EditorRequired] public ParameterRow Row { get; set; } = null!;
    [Parameter, EditorRequired] public ResolvedDevice Device { get; set; } = null!;
    [Parameter] public IoddValue? Current { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<IoddValue> OnWrite { get; set; }

    private string _text = "";
    private string? _invalid;

    // The IODD's value range, shown as the text box's placeholder and as a hint
    // below the input, so it's visible before a write is rejected.
    private string Limits => ParameterEditing.Hint(Row, Device);

    /// <summary>
    /// Checkbox state is kept as the text "true"/"false" so the same parse and write path serves
    /// every datatype.
    /// </summary>
    private bool IsChecked => string.Equals(_text, "true", StringComparison.OrdinalIgnoreCase);

    private void SetChecked(ChangeEventArgs e)
    {
        var next = e.Value is true ? "true" : "false";
        Edit(next);
    }

    // Whether the user has typed into this box since its last write.
    private bool _touched;
    private IoddValue? _seededFrom;
    private bool _seeded;  // distinguishes "not yet seeded" from a legitimately-null Current

    /// <summary>
    /// The first call seeds the box from whatever Current is, including null; later calls only
    /// reseed under the conditions below.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!_seeded)
        {
            _text = Current is null ? "" : ParameterEditing.EditText(Current, Row);
            _seeded = true;
            _seededFrom = Current;
            return;
        }

        // Reseed only while the user hasn't edited the box, and only when Current
        // is a different value from the one this editor last seeded from.
        if (!_touched && Current is not null && !ReferenceEquals(Current, _seededFrom))
        {
            _text = ParameterEditing.EditText(Current, Row);
            _invalid = null;
            _seededFrom = Current;
        }
    }

    private void Edit(string? text)
    {
        _text = text ?? "";
        _touched = true;
        _invalid = ParameterEditing.ValidationError(Row, _text);
    }

    private async Task WriteAsync()
    {
        // An empty box means nothing chosen yet; the Write button is disabled in that case too.
        if (_text.Length == 0) return;
        IoddValue value;
        try
        {
            // Validation while typing may pass text the parser still rejects; its message then
            // replaces the hint.
            value = IoddValueParser.Parse(_text, Row.Datatype, Row.Display);
        }
        catch (IoddCodecException ex)
        {
            _invalid = ex.Message;
            return;
        }

        // _touched is cleared only after the callback completes, so a reseed during the write
        // cannot overwrite the user's text.
        await OnWrite.InvokeAsync(value);

        // After a write, clear _touched so a later Current change reseeds the box.
        _touched = false;
    }
}
