using Sideload.Css;

namespace Sideload.Layout;

/// <summary>
/// What measures text for the layout pass.
/// </summary>
internal interface IMeasureText
{
    /// <summary>
    /// Size in viewport px of <paramref name="text"/> in <paramref name="style"/>, wrapped to
    /// <paramref name="availableWidth"/>.
    /// </summary>
    Size Measure(string text, ComputedStyle style, float availableWidth);
}
