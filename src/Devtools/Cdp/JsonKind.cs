namespace Sideload.Devtools.Cdp;

/// <summary>The kind of a JSON value.</summary>
internal enum JsonKind
{
    /// <summary>
    /// One member for each JSON value type. Number covers integers and fractions alike.
    /// </summary>
    Null,
    Bool,
    Number,
    String,
    Array,
    Object,
}
