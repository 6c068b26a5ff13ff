/*
 * Lists every signal a device offers for display, setting or trending, and converts decoded values
 * to numbers for trending. Build fills one list in a fixed order: first the process data in items
 * of the default layout, then the parameters. Parameters come from walking the Specialist role's
 * parameter, observation and diagnosis menus. If those menus give no readable rows, the whole
 * variable catalog is used instead. Every signal passes through Describe, which attaches the unit,
 * the numeric flag and display-scaled bounds.
 */
using galnoria.com.braroLia.Codec;
using galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Resolution;

namespace iqToolPro.Services;

//  Every value of a device that can be shown, set or trended: the process data in and the parameters.
public enum SignalKind { ProcessDataIn, Parameter }

//  Subindex is the PD In subindex the value is taken from. Row is the parameter row the signal is
//  read through (Parameter only).
public sealed record SignalDescriptor
{
    public required SignalKind Kind { get; init; }
    /// <summary>
    /// "pd:&lt;subindex&gt;" for process data in ("pd:0" when the item is not a record),
    /// "var:&lt;row key&gt;" for parameters.
    /// </summary>
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required IoddDatatype Datatype { get; init; }
    public DisplayInfo Display { get; init; } = DisplayInfo.None;
    public string? Unit { get; init; }
    public byte Subindex { get; init; }
    public ParameterRow? Row { get; init; }
    /// <summary>
    /// Min and Max are in display units and stay null for non-numeric types; when both are set, Min
    /// &lt;= Max.
    /// </summary>
    public double? Min { get; init; }
    public double? Max { get; init; }
    public bool IsNumeric { get; init; }

    /// <summary>
    /// Process data in signals carry no Row, so they are never writable.
    /// </summary>
    public bool IsWritable => Row?.IsWritable ?? false;
    // "PD In · Temperature" / "Param · Damping"
    public string DisplayName => Kind == SignalKind.ProcessDataIn ? $"PD In · {Label}" : $"Param · {Label}";
}

public static class SignalCatalog
{
    /// <summary>
    /// Process data in signals always come before parameters in the returned list.
    /// </summary>
    public static IReadOnlyList<SignalDescriptor> Build( ResolvedDevice device )
    {
        var signals = new List<SignalDescriptor>();
        AddProcessDataIn( device, signals );
        AddParameters( device, signals );
        return signals;
    }

    //  A value as a number: booleans as 1/0, anything non-numeric as null.
    public static double? Numeric( IoddValue value ) => value switch
    {
        IoddBooleanValue boolean => boolean.Value ? 1 : 0,
        IoddIntegerValue integer => integer.Value,
        IoddUIntegerValue unsigned => unsigned.Value,
        IoddFloatValue float32 => float32.Value,
        _ => null
    };

    //  PD In of the default layout: one signal per shown record item, or one for the whole item.
    private static void AddProcessDataIn( ResolvedDevice device, List<SignalDescriptor> signals )
    {
        IoddProcessData? layout = IoddProcessDataDecoder.SelectLayout( device, bitLength: 0, ProcessDataDirection.In );
        IoddProcessDataItem? pdIn = layout?.In;
        // With no layout, or a layout without an In item, the device contributes no process data
        // in signals.
        if ( pdIn is null )
            return;

        // Display settings for the In item win over those of the layout; layout is not null here
        // because pdIn was taken from it.
        ProcessDataDisplay? view = device.DisplayFor( pdIn.Id ) ?? device.DisplayFor( layout!.Id );
        if ( pdIn.Datatype is IoddRecordType record )
        {
            // Only items returned by Shown for this view become signals. For example, subindex 3
            // with no name text gives key "pd:3" and label "Subindex 3".
            foreach ( IoddRecordItem item in IoddProcessDataDecoder.Shown( record, view ) )
            {
                DisplayInfo itemView = view?.For( item.Subindex ) ?? DisplayInfo.None;
                signals.Add( Describe( device, SignalKind.ProcessDataIn, $"pd:{item.Subindex}", device.Text( item.Name ) ?? $"Subindex {item.Subindex}", item.Datatype, itemView ) with { Subindex = item.Subindex } );
            }
        }
        else
        {
            // A non-record item yields a single signal whose Subindex keeps its default of 0.
            signals.Add( Describe( device, SignalKind.ProcessDataIn, "pd:0", device.Text( pdIn.Name ) ?? "Process Data In", pdIn.Datatype, view?.WholeItem ?? DisplayInfo.None ) );
        }
    }

    // Parameters reachable from the role's menus, ordered by index and subindex.
    private static void AddParameters( ResolvedDevice device, List<SignalDescriptor> signals )
    {
        var rows = new Dictionary<string, ParameterRow>();

        // Only the Specialist role's menu set is consulted.
        RoleMenuSet? menus = device.UserInterface.For( UserRole.Specialist );
        if ( menus is not null )
        {
            // Each tree gets a fresh visited set, so a submenu shared by two trees is walked
            // again. TryAdd still keeps only the first row per key.
            Collect( device, menus.ParameterMenuId, rows, visited: new() );
            Collect( device, menus.ObservationMenuId, rows, visited: new() );
            Collect( device, menus.DiagnosisMenuId, rows, visited: new() );
        }
        if ( rows.Count == 0 ) // no usable menu tree - show what the device holds
        {
            foreach ( IoddVariable variable in device.VariablesById.Values )
                AddVariableRows( device, variable, rows );
        }

        // Order follows index and subindex, not menu order. For example, row "Damping" at index 40
        // gives "Damping (40)" for subindex 0 and "Damping (40.2)" for subindex 2.
        foreach ( ParameterRow row in rows.Values.OrderBy( r => r.Index ).ThenBy( r => r.Subindex ) )
            signals.Add( Describe( device, SignalKind.Parameter, $"var:{row.Key}", $"{row.Name} ({row.Index}{( row.Subindex == 0 ? "" : $".{row.Subindex}" )})", row.Datatype, row.Display ) with { Row = row } );
    }

    private static void Collect( ResolvedDevice device, string? menuId, Dictionary<string, ParameterRow> rows, HashSet<string> visited )
    {
        // The visited set stops recursion on cycles and on menus already walked in this tree.
        if ( menuId is null || !visited.Add( menuId ) )
            return;
        foreach ( MenuEntry entry in IoddMenuBuilder.Build( device, device.Menu( menuId ) ) )
        {
            if ( entry is ParameterEntry parameter )
            {
                if ( !parameter.Row.IsReadable ) // no value to show
                    continue;
                // When the same row appears in several menus, the first occurrence is kept.
                rows.TryAdd( parameter.Row.Key, parameter.Row );
            }
            else if ( entry is SubmenuEntry submenu )
            {
                Collect( device, submenu.MenuId, rows, visited );
            }
        }
    }

    // No menu tree at all: cover the whole variable catalog, records flattened per subindex.
    private static void AddVariableRows( ResolvedDevice device, IoddVariable variable, Dictionary<string, ParameterRow> rows )
    {
        // Write-only variables are skipped because there is nothing to read back.
        if ( variable.AccessRights == AccessRights.WriteOnly )
            return;

        if ( variable.Datatype is IoddRecordType record )
        {
            foreach ( IoddRecordItem item in record.Items )
            {
                // Each record item becomes its own row, tied back to its record through
                // ParentRecord and BitOffset.
                var row = new ParameterRow
                {
                    VariableId = variable.Id,
                    Index = variable.Index,
                    Subindex = item.Subindex,
                    Datatype = item.Datatype,
                    Access = variable.AccessRights,
                    Name = device.Text( item.Name ) ?? device.Text( variable.Name ) ?? variable.Id,
                    Description = device.Text( item.Description ),
                    Dynamic = variable.Dynamic,
                    ParentRecord = record,
                    BitOffset = item.BitOffset
                };
                rows.TryAdd( row.Key, row );
            }
        }
        else
        {
            var row = new ParameterRow
            {
                VariableId = variable.Id,
                Index = variable.Index,
                Subindex = 0,
                Datatype = variable.Datatype,
                Access = variable.AccessRights,
                Name = device.Text( variable.Name ) ?? variable.Id,
                Description = device.Text( variable.Description ),
                Dynamic = variable.Dynamic
            };
            rows.TryAdd( row.Key, row );
        }
    }

    private static SignalDescriptor Describe( ResolvedDevice device, SignalKind kind, string key, string label, IoddDatatype datatype, DisplayInfo display )
    {
        (double? min, double? max) = Bounds( datatype, display );
        return new SignalDescriptor
        {
            Kind = kind,
            Key = key,
            Label = label,
            Datatype = datatype,
            Display = display,
            Unit = device.UnitSymbol( display.UnitCode ),
            Min = min,
            Max = max,
            IsNumeric = IsNumeric( datatype )
        };
    }

    /// <summary>
    /// Booleans count as numeric, which matches Numeric mapping them to 1 and 0.
    /// </summary>
    private static bool IsNumeric( IoddDatatype datatype ) => datatype is IoddBooleanType or IoddUIntegerType or IoddIntegerType or IoddFloat32Type;

    // The value range of a numeric type, from its ValueRange restrictions or, absent those, the
    //  type's own range, scaled for display and ordered so that min <= max.
    private static ( double? min, double? max ) Bounds( IoddDatatype datatype, DisplayInfo display )
    {
        //  Scaled for display; the raw value where no scaling applies.
        static double? Scaled( double? raw, DisplayInfo display ) => raw is { } value ? IoddValueFormatter.Scale( value, display ) ?? raw : null;

        if ( !IsNumeric( datatype ) )
            return ( null, null );

        double? min = null;
        double? max = null;
        // The bounds are the union of all listed ranges. For example, ranges 0–10 and 20–50 give
        // min 0 and max 50; a bound that does not parse is ignored.
        if ( datatype is IoddSimpleDatatype { ValueRanges.Count: > 0 } simple )
        {
            foreach ( IoddValueRange range in simple.ValueRanges )
            {
                if ( Parse( range.LowerValue ) is { } lower )
                    min = min is null ? lower : Math.Min( min.Value, lower );
                if ( Parse( range.UpperValue ) is { } upper )
                    max = max is null ? upper : Math.Max( max.Value, upper );
            }
        }
        // A side still missing takes the type's range. Float32 gets null from TypeRange, so that
        // side stays open.
        if ( min is null || max is null )
        {
            (double? typeMin, double? typeMax) = TypeRange( datatype );
            min ??= typeMin;
            max ??= typeMax;
        }

        double? scaledMin = Scaled( min, display );
        double? scaledMax = Scaled( max, display );
        // If scaling turns the order around, the pair is swapped so min <= max still holds.
        return scaledMin is { } a && scaledMax is { } b && a > b ? ( b, a ) : ( scaledMin, scaledMax );
    }

    private static ( double? min, double? max ) TypeRange( IoddDatatype datatype ) => datatype switch
    {
        IoddBooleanType => ( 0, 1 ),
        IoddUIntegerType unsigned => ( 0, unsigned.Bits >= 64 ? ulong.MaxValue : Math.Pow( 2, unsigned.Bits ) - 1 ),
        IoddIntegerType signed => ( -Math.Pow( 2, signed.Bits - 1 ), Math.Pow( 2, signed.Bits - 1 ) - 1 ),
        _ => ( null, null )
    };

    /// <summary>
    /// Invariant culture makes "1.5" parse the same on every locale. Null or unparseable text gives
    /// null.
    /// </summary>
    private static double? Parse( string? text ) => double.TryParse( text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value ) ? value : null;
}
