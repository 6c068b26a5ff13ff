using galnoria.com.braroLia.Model;

namespace galnoria.com.braroLia.Resolution;

/// <summary>
/// Resolves <see cref="IoddDatatypeRef"/> chains against a scope of named
/// datatypes. An unresolvable reference stays a plain {DatatypeRef} leaf; its
/// id is reported through the optional <c>onUnresolved</c> callback.
/// Recurses into nested records and arrays.
/// </summary>
internal static class DatatypeResolution
{
    /// <summary>
    /// Every hop through a reference, record item or array element adds one level, so this caps
    /// total nesting, not just ref chains.
    /// </summary>
    private const int MaxDepth = 32;

    public static IoddDatatype Resolve(IoddDatatype datatype,
        IReadOnlyDictionary<string, IoddDatatype> scope,
        Action<string>? onUnresolved = null, int depth = 0)
    {
        // A cycle such as A referring to B referring to A fails after 33 levels instead of
        // recursing until the stack overflows.
        if (depth > MaxDepth)
        {
            throw new InvalidOperationException("DatatypeRef chain is cyclic or unreasonably deep.");
        }
        switch (datatype)
        {
            case IoddDatatypeRef r:
                if (!scope.TryGetValue(r.DatatypeId, out var target))
                {
                    onUnresolved?.Invoke(r.DatatypeId);
                    return datatype;
                }
                // The target is resolved again because it may itself be a reference or contain
                // nested references.
                return Resolve(target, scope, onUnresolved, depth + 1);
            case IoddRecordType record:
                // Only items that can hold references are rebuilt; other items keep their
                // instance.
                var items = record.Items.Select(i => i.Datatype is IoddDatatypeRef or IoddRecordType or IoddArrayType
                    ? i with { Datatype = Resolve(i.Datatype, scope, onUnresolved, depth + 1) }
                    : i).ToArray();
                return record with { Items = items };
            case IoddArrayType array:
                return array with { Element = Resolve(array.Element, scope, onUnresolved, depth + 1) };
            default:
                return datatype;
        }
    }

    /// <summary>True when any nested leaf is still an unresolved reference.</summary>
    public static bool HasUnresolvedRefs(IoddDatatype datatype)
    {
        // Walks the same shapes Resolve recurses into, so a record or array whose nested refs all
        // resolved reports false.
        return datatype switch
        {
            IoddDatatypeRef => true,
            IoddRecordType record => record.Items.Any(i => HasUnresolvedRefs(i.Datatype)),
            IoddArrayType array => HasUnresolvedRefs(array.Element),
            _ => false
        };
    }
}
