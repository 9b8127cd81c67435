namespace Sideload.Dom;

/// <summary>
/// A special-cased form control — not just a styled box but a thing that responds to
/// events. The renderer draws and runs these itself.
/// </summary>
internal enum ControlKind
{
    /// <summary>
    /// The element has no built-in control behaviour and is laid out as an ordinary box.
    /// </summary>
    None,
    /// <summary>A text input.</summary>
    Text,
    /// <summary>A checkbox or switch.</summary>
    Toggle,
    /// <summary>A button.</summary>
    Button,
    /// <summary>A hidden input, left out of the document.</summary>
    Hidden,
    /// <summary>&lt;input type="range"&gt; — a horizontal slider.</summary>
    Range,
    /// <summary>&lt;input type="color"&gt; — a colour swatch.</summary>
    Color,
    /// <summary>&lt;select&gt; — a drop-down list.</summary>
    Select,
}
