using Sideload.Model;

namespace Sideload.Css;

/// <summary>
/// Unit of a CSS &lt;length&gt; value: a number with a unit, percentage (of the containing block),
/// UA keyword (<c>auto</c>), or unset (<c>none</c>).
/// </summary>
internal enum LenUnit
{
    None,       // not set — use the CSS default for this property
    Px,         // explicit pixel value
    Percent,    // relative to the containing block
    Auto,       // UA keyword
}

internal enum DisplayKind { Flex, None, Grid }

internal enum FlexDirection { Row, RowReverse, Column, ColumnReverse }

internal enum FlexWrap { NoWrap, Wrap, WrapReverse }

internal enum AlignKind
{
    /// <c>auto</c> — derive from the container.
    Auto,
    FlexStart,
    FlexEnd,
    Center,
    Stretch,
    /// CSS <c>baseline</c> — align items along their text baselines.
    Baseline,
}

/// <summary>CSS <c>align-content</c> values for the flex container — how multiple flex lines share cross-axis space.</summary>
internal enum AlignContentKind
{
    FlexStart,
    FlexEnd,
    Center,
    SpaceBetween,
    SpaceAround,
    SpaceEvenly,
    Stretch,
}

internal enum Justify { FlexStart, FlexEnd, Center, SpaceBetween, SpaceAround, SpaceEvenly }

internal enum PositionKind { Static, Relative, Absolute, Fixed }

internal enum ObjectFitKind { Contain, Fill, ScaleDown }

internal enum TextAlignKind { Left, Center, Right }

/// <summary>
/// Flags, so both can apply at once: Underline | LineThrough is 3.
/// </summary>
[System.Flags]
internal enum TextDecorationKind { None = 0, Underline = 1, LineThrough = 2 }

internal enum TextTransformKind { None, Uppercase, Lowercase, Capitalize }

internal enum FontStyleKind { Normal, Italic }

internal enum WhiteSpaceKind { Normal, NoWrap, Pre, PreWrap }

internal enum OverflowWrapKind { Normal, BreakWord, Anywhere }

internal enum WordBreakKind { Normal, BreakAll, KeepAll }

internal enum ScrollbarKind { Auto, Thin, None }

internal enum EasingKind { Linear, EaseIn, EaseOut, EaseInOut }

internal enum AppearanceKind { Auto, None }

internal enum VerticalAlignKind { Baseline, Top, Middle, Bottom }
/// <summary>
/// Values of the CSS overflow property.
/// </summary>
internal enum OverflowKind { Visible, Hidden, Scroll, Auto }

internal enum Orientation { Portrait, Landscape }

internal enum ListMarkerKind { None, Disc, Circle, Square, Decimal }

/// <summary>
/// Each state is its own bit and states combine. Hover together with Focus is 5.
/// </summary>
[System.Flags]
internal enum StateFlags
{
    None     = 0,
    Hover    = 1 << 0,
    Active   = 1 << 1,
    Focus    = 1 << 2,
    Disabled = 1 << 3,
}

/// <summary>
/// Which part of an element a rule targets; <see cref="None"/> is the element itself.
/// </summary>
internal enum PseudoElement { None, Before, After, Placeholder, SliderThumb, SliderTrack }

/// <summary>
/// Fraction is the grid "fr" share of leftover space. MinContent and MaxContent size a track from
/// its content.
/// </summary>
internal enum TrackSizeKind { Length, Fraction, Auto, MinContent, MaxContent }

/// <summary>
/// Number names an explicit line, and Span counts tracks from the other edge.
/// </summary>
internal enum GridLineKind { Auto, Number, Span }
