using System;
using System.Collections.Generic;

namespace galnoria.com.braroLia.Model;

/// <summary>
/// A device's ISDU data layout: the device-defined variables together with
/// the referenced standard variables.
/// </summary>
public sealed record VariableCollection(
    IReadOnlyList<IoddVariable> Variables,
    IReadOnlyList<StdVariableRef> StandardRefs)
{
    /// <summary>
    /// Shared instance with no variables and no standard refs; records make it immutable, so
    /// reusing it everywhere is fine.
    /// </summary>
    public static readonly VariableCollection Empty =
        new(Array.Empty<IoddVariable>(), Array.Empty<StdVariableRef>());
}
