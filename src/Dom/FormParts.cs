using System;
using AngleSharp.Dom;
using Sideload.Css;
using Sideload.Layout;

namespace Sideload.Dom
{
    /// <summary>
    /// <para>Part subtrees for the form controls.</para>
    /// <para>Each builder takes the element plus its resolved <see cref="ComputedStyle"/> and returns one <see cref="LayoutNode"/> whose children are
    /// the control's parts, in paint order. Range parts take their style from the slider pseudo-element rules when
    /// there are any and a default look otherwise.</para>
    /// <para>The leaves are plain <see cref="LayoutNode"/>s with a <see cref="FormPart"/>. No part changes the
    /// control's own size. A range control places its parts from its value, which is what
    /// <see cref="ArrangeRange"/> is for.</para>
    /// </summary>
    internal static class FormParts
    {
        internal const float DefaultThumb = 14f;
        internal const float DefaultTrack = 4f;

        /// <summary>
        /// <para>The subtree of a <c>type=range</c> input: the track behind the fill behind the thumb, in that paint
        /// order.</para>
        /// </summary>
        internal static LayoutNode Range(IElement element, ComputedStyle style, PseudoStyles generated)
        {
            ComputedStyle content = style.Clone();
            if (!content.Width.IsDefinite) content.Width = Len.Px(130);
            if (!content.Height.IsDefinite) content.Height = Len.Px(18);
            var node = new LayoutNode(content) { Tag = element };

            bool themed = style.Appearance != AppearanceKind.None;
            ComputedStyle trackSheet = generated?.Get(element, PseudoElement.SliderTrack);
            ComputedStyle thumbSheet = generated?.Get(element, PseudoElement.SliderThumb);

            ComputedStyle track = Part(trackSheet ?? style, fromSheet: trackSheet != null);
            if (trackSheet == null)
            {
                track.Height = Len.Px(DefaultTrack);
                track.BorderRadius = Corners.All(2);
                // Without a track rule, a control with appearance none gets a transparent track
                // and fill, but the thumb still takes the accent color.
                track.BackgroundColor = themed ? Faded(style.Color, 0.28f) : RgbaColor.Transparent;
            }
            else if (!track.Height.IsDefinite)
            {
                track.Height = Len.Px(DefaultTrack);
            }
            // The track's width is set from the content box in ArrangeRange.
            track.Width = Len.Auto;

            ComputedStyle fill = Part(style, fromSheet: false);
            // The fill copies the track's height and corners, so it overlays the track exactly.
            fill.Height = track.Height;
            fill.BorderRadius = track.BorderRadius;
            fill.BackgroundColor = themed ? style.Accent : RgbaColor.Transparent;

            ComputedStyle thumb = Part(thumbSheet ?? style, fromSheet: thumbSheet != null);
            if (!thumb.Width.IsDefinite) thumb.Width = Len.Px(DefaultThumb);
            if (!thumb.Height.IsDefinite) thumb.Height = Len.Px(DefaultThumb);
            if (thumbSheet == null)
            {
                // A radius of 7 is half the default 14px thumb, which makes a circle.
                thumb.BorderRadius = Corners.All(7);
                thumb.BackgroundColor = style.Accent;
            }

            node.Add(new LayoutNode(track) { Part = FormPart.RangeTrack });
            node.Add(new LayoutNode(fill) { Part = FormPart.RangeFill });
            node.Add(new LayoutNode(thumb) { Part = FormPart.RangeThumb });

            double fraction = FormValues.Range(element).Fraction;
            // The fraction is read once here, at build time. Arrange runs later, once the
            // control's size is known, so a new value takes a rebuild.
            node.Arrange = n => ArrangeRange(n, fraction);
            return node;
        }

        /// <summary>
        /// <para>Places a range control's parts for a value: the track spans the control's content box and is centered
        /// in it, the fill spans from the start to the thumb's center, and the thumb travels between the start edge
        /// and its own width from the end edge. Horizontal only.</para>
        /// </summary>
        internal static void ArrangeRange(LayoutNode range, double fraction)
        {
            ContentBox(range, out float left, out float top, out float width, out float height);
            LayoutNode track = Find(range, FormPart.RangeTrack);
            LayoutNode fill = Find(range, FormPart.RangeFill);
            LayoutNode thumb = Find(range, FormPart.RangeThumb);
            // The track and thumb are required. The fill is optional and is placed only when
            // present.
            if (track == null || thumb == null) return;

            track.X = left;
            track.Width = width;
            // The track is centered vertically. A default 18px box with a 4px track puts it at top
            // + 7.
            track.Y = top + (height - track.Height) / 2f;
            // The thumb travels only width minus its own width, so it stays inside the box at both
            // ends. With a 130px box, a 14px thumb and fraction 0.5, X is left + 58. The Max keeps
            // a thumb wider than the box at the start edge.
            thumb.X = left + (float)fraction * Math.Max(width - thumb.Width, 0f);
            thumb.Y = top + (height - thumb.Height) / 2f;
            if (fill != null)
            {
                fill.X = left;
                fill.Y = track.Y;
                fill.Height = track.Height;
                // The fill ends at the thumb's center. With the numbers above, that is 58 + 7 =
                // 65px from the start. It never goes negative.
                fill.Width = Math.Max(thumb.X + thumb.Width / 2f - left, 0f);
            }
        }

        /// <summary>
        /// <para>The control fraction under <paramref name="offsetX"/>, for the drag path, given the content box and
        /// the thumb width.</para>
        /// </summary>
        internal static double RangeFractionAt(LayoutNode range, float offsetX)
        {
            if (range == null) return 0;
            ContentBox(range, out float left, out _, out float width, out _);
            LayoutNode thumb = Find(range, FormPart.RangeThumb);
            // When there is no thumb part, the default thumb width is used.
            return FormValues.FractionAt(offsetX, left, width, thumb?.Width ?? DefaultThumb);
        }

        /// <summary>
        /// <para>The subtree of a <c>type=color</c> input: one swatch filling the control. Without an author size the
        /// control is 44x24; the swatch is the value's hex as an opaque rgb color.</para>
        /// </summary>
        internal static LayoutNode Color(IElement element, ComputedStyle style)
        {
            ComputedStyle content = style.Clone();
            if (!content.Width.IsDefinite) content.Width = Len.Px(44);
            if (!content.Height.IsDefinite) content.Height = Len.Px(24);
            // A fixed 44x24 control must not be squeezed by a flex row.
            content.FlexShrink = 0;
            var node = new LayoutNode(content) { Tag = element };

            ComputedStyle swatch = Part(style, fromSheet: false);
            swatch.Inset = Edges.All(Len.Zero);
            swatch.BorderRadius = Corners.All(2);
            swatch.BackgroundColor = ToRgba(FormValues.ColorValue(element));
            node.Add(new LayoutNode(swatch) { Part = FormPart.ColorSwatch });
            return node;
        }

        internal static RgbaColor ToRgba(string hex)
        {
            FormValues.HexToRgb(hex, out double r, out double g, out double b);
            return new RgbaColor((float)r, (float)g, (float)b, 1f);
        }

        /// <summary>
        /// <para>The subtree of a <c>select</c>: the selected option's label in a flex row, then a rotated-border
        /// arrow.</para>
        /// </summary>
        internal static LayoutNode Select(IElement element, ComputedStyle style)
        {
            ComputedStyle rowStyle = style.Clone();
            rowStyle.FlexDirection = FlexDirection.Row;
            rowStyle.AlignItems = AlignKind.Center;
            rowStyle.FlexWrap = FlexWrap.NoWrap;
            var row = new LayoutNode(rowStyle) { Tag = element };

            int index = FormValues.SelectedIndex(element);
            string label = index < 0 ? "" : FormValues.OptionLabel(FormValues.Options(element)[index]);

            ComputedStyle labelStyle = DomBuilder.Contents(style);
            labelStyle.Opacity = 1f;
            labelStyle.FlexGrow = 1f;
            labelStyle.FlexShrink = 1f;
            // A zero min width lets the label shrink below its text width, so the ellipsis can
            // show.
            labelStyle.MinWidth = Len.Zero;
            labelStyle.WhiteSpace = WhiteSpaceKind.NoWrap;
            labelStyle.TextOverflowEllipsis = true;
            labelStyle.OverflowX = OverflowKind.Hidden;
            // A non-breaking space keeps an empty label one line tall, so the row doesn't
            // collapse.
            string text = string.IsNullOrEmpty(label) ? "\u00A0" : DomBuilder.Escape(label);
            row.Add(new LayoutNode(labelStyle, text) { Part = FormPart.SelectLabel });

            ComputedStyle arrow = Part(style, fromSheet: false);
            arrow.Position = PositionKind.Static;
            arrow.Width = Len.Px(6);
            arrow.Height = Len.Px(6);
            arrow.FlexShrink = 0;
            arrow.Margin = new Edges { Top = Len.Zero, Right = Len.Px(2), Bottom = Len.Px(3), Left = Len.Px(8) };
            arrow.BorderWidth = new Edges { Top = Len.Zero, Right = Len.Px(1.5f), Bottom = Len.Px(1.5f), Left = Len.Zero };
            arrow.BorderColor = SideColors.All(Faded(style.Color, 0.8f));
            // The right and bottom borders, turned 45 degrees, make the downward chevron.
            arrow.RotateDeg = 45f;
            row.Add(new LayoutNode(arrow) { Part = FormPart.SelectArrow });
            return row;
        }

        private static ComputedStyle Part(ComputedStyle source, bool fromSheet)
        {
            // Parts styled from the control take only its inherited values, not its box, borders or background.
            ComputedStyle style = fromSheet ? source.Clone() : DomBuilder.Contents(source);
            style.Position = PositionKind.Absolute;
            style.Inset = new Edges { Top = Len.Zero, Right = Len.Auto, Bottom = Len.Auto, Left = Len.Zero };
            style.Margin = Edges.Zero;
            style.Opacity = fromSheet ? style.Opacity : 1f;
            style.PointerEventsNone = true;
            if (!fromSheet)
            {
                // Sheet-styled parts keep their own size.
                style.Width = Len.Auto;
                style.Height = Len.Auto;
            }
            return style;
        }

        private static RgbaColor Faded(RgbaColor c, float alpha) => new RgbaColor(c.R, c.G, c.B, c.A * alpha);

        private static LayoutNode Find(LayoutNode parent, FormPart part)
        {
            foreach (LayoutNode child in parent.Children)
                if (child.Part == part) return child;
            return null;
        }

        internal static void ContentBox(LayoutNode node, out float left, out float top, out float width, out float height)
        {
            ComputedStyle s = node.Style;
            float W = node.Width;
            // Percentages on all four sides, top and bottom included, resolve against the node's
            // width. For example, a 130px node with a 1px border and 2px padding on each side
            // gives left 3 and width 124.
            left = s.BorderWidth.Left.Resolve(W, 0) + s.Padding.Left.Resolve(W, 0);
            top = s.BorderWidth.Top.Resolve(W, 0) + s.Padding.Top.Resolve(W, 0);
            float right = s.BorderWidth.Right.Resolve(W, 0) + s.Padding.Right.Resolve(W, 0);
            float bottom = s.BorderWidth.Bottom.Resolve(W, 0) + s.Padding.Bottom.Resolve(W, 0);
            // These are clamped at zero for when borders and padding exceed the node's size.
            width = Math.Max(node.Width - left - right, 0f);
            height = Math.Max(node.Height - top - bottom, 0f);
        }
    }
}
