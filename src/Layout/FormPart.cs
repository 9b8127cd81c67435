namespace Sideload.Layout;

/// <summary>
/// Which part of a native form control a layout node draws.
/// </summary>
internal enum FormPart
{
    /// <summary>
    /// The node draws no part of a form control.
    /// </summary>
    None,
    RangeTrack,
    RangeFill,
    RangeThumb,
    ColorSwatch,
    SelectLabel,
    SelectArrow,
}
