/*
 * Builds a picker for a select or color input as its own parsed document of divs, which is styled
 * by the embedded sheet and laid out from the scrim. A factory creates the document, records the
 * owner's value at open, then builds either option rows with group headers or a saturation/value
 * plane, hue strip and hex field, and ends by syncing the highlight or the HSV state. The caller
 * sets Anchor, calls Place with the viewport size, then Build, and feeds pointer or typed input
 * through SetHighlight, PickSv, PickHue and TypeHex, which rewrite inline style attributes.
 * Elements are recognized by their data-part attribute and by belonging to this popup's document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Sideload.Css;
using Sideload.Layout;

namespace Sideload.Dom
{
    /// <summary>
    /// <para>The picker for form controls: a <c>select</c> dropdown list and a <c>type=color</c> color picker,
    /// drawn as a small internal DOM of <c>div</c>s on top of the page.</para>
    ///
    /// <para>The owning control stays a real element in the page; the popup lives in its own document and is
    /// styled by its own stylesheet.</para>
    /// </summary>
    internal sealed class FormPopup
    {
        /// <summary>
        /// Picks which tree the popup builds and which branch Interactive and Place take.
        /// </summary>
        internal enum Kinds { Select, Color }
        /// <summary>
        /// ContentHeight and HighlightTop add up RowHeight and GroupHeight instead of measuring
        /// layout, so these must stay equal to the 24px .opt and 22px .group heights in Css.
        /// </summary>
        internal const int VisibleRows = 8;
        internal const float RowHeight = 24;
        internal const float GroupHeight = 22;
        /// <summary>
        /// These match the 200x130 .sv box and the 12px .hue strip in Css. PickHue also divides by
        /// SvWidth because the hue strip is the same 200px wide.
        /// </summary>
        internal const float SvWidth = 200, SvHeight = 130, HueHeight = 12;

        /// <summary>
        /// Gap separates the panel from its anchor, and Margin keeps the panel off the viewport
        /// edges.
        /// </summary>
        private const float Gap = 2;
        private const float Margin = 4;

        /// <summary>
        /// The scrim is a transparent fixed layer that Place sizes to the whole viewport, so a
        /// click outside the panel still lands on a popup element.
        /// </summary>
        internal const string Css = @"
.scrim { position: fixed; background-color: rgba(0,0,0,0) }
.panel { position: absolute; display: flex; flex-direction: column; padding: 4px; background-color: #1B1D24;
         border: 1px solid #3A3D4A; border-radius: 6px; box-shadow: 0 6px 18px rgba(0,0,0,0.45);
         color: #ECEDF1; font-size: 13px; line-height: 1.2 }
.list { display: flex; flex-direction: column; overflow-y: auto; flex-shrink: 0 }
.opt { display: flex; flex-direction: row; align-items: center; flex-shrink: 0; height: 24px; padding: 0 8px;
       border-radius: 4px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis }
.opt.in-group { padding-left: 18px }
.opt:hover { background-color: rgba(255,255,255,0.08) }
.opt.active { background-color: #5E6AD2; color: #FFFFFF }
.opt.disabled { color: rgba(236,237,241,0.38) }
.opt.disabled:hover { background-color: rgba(0,0,0,0) }
.group { display: flex; flex-direction: row; align-items: center; flex-shrink: 0; height: 22px; padding: 0 8px;
         font-size: 12px; font-weight: bold; color: rgba(236,237,241,0.55); white-space: nowrap }
.panel.color { padding: 10px }
.sv { position: relative; flex-shrink: 0; width: 200px; height: 130px }
.sv-layer { position: absolute; left: 0px; top: 0px; width: 200px; height: 130px; pointer-events: none; border-radius: 4px }
.sv-white { background: linear-gradient(90deg, #FFFFFF, rgba(255,255,255,0)) }
.sv-black { background: linear-gradient(180deg, rgba(0,0,0,0), #000000) }
.sv-cursor { position: absolute; width: 16px; height: 16px; border: 2px solid #FFFFFF; border-radius: 8px;
             box-shadow: 0 0 3px rgba(0,0,0,0.8); pointer-events: none }
.hue { position: relative; display: flex; flex-direction: row; flex-shrink: 0; width: 200px; height: 12px; margin-top: 8px }
.hue-seg { flex-grow: 1; height: 12px; pointer-events: none }
.hue-cursor { position: absolute; top: -3px; width: 8px; height: 18px; border: 2px solid #FFFFFF; border-radius: 3px;
              box-shadow: 0 0 3px rgba(0,0,0,0.8); pointer-events: none }
.row { display: flex; flex-direction: row; align-items: center; flex-shrink: 0; margin-top: 8px; height: 28px }
.swatch { flex-shrink: 0; width: 28px; height: 28px; border: 1px solid #3A3D4A; border-radius: 4px }
.hex { flex-grow: 1; height: 28px; margin-left: 8px; padding: 0 8px; background-color: #111217; color: #ECEDF1;
       border: 1px solid #3A3D4A; border-radius: 4px; font-size: 13px }
";

        /// <summary>
        /// Filled on first use by Sheet and then shared by every popup.
        /// </summary>
        private static Stylesheet _sheet;

        internal Kinds Kind { get; }
        internal IElement Owner { get; }
        internal IDocument Document { get; }
        /// <summary>
        /// Only the build method for the popup's kind sets these, so Sv, Hue and Hex stay null for
        /// a select and List stays null for a color picker.
        /// </summary>
        internal IElement Scrim { get; private set; }
        internal IElement Panel { get; private set; }
        internal IElement List { get; private set; }
        internal IElement Sv { get; private set; }
        internal IElement Hue { get; private set; }
        internal IElement Hex { get; private set; }
        /// <summary>
        /// Holds option rows only, in the same order as FormValues.Options(Owner), so a row's
        /// position is its option index. Group headers are children of List but are not in Rows.
        /// </summary>
        internal List<IElement> Rows { get; } = new List<IElement>();
        /// <summary>
        /// -1 means no row is highlighted.
        /// </summary>
        internal int Highlight { get; private set; } = -1;
        /// <summary>
        /// The owning control's x, y, width and height, in the same space as the viewport passed to
        /// Place, which reads them in that order.
        /// </summary>
        internal float[] Anchor { get; set; } = new float[4];
        /// <summary>
        /// H is in degrees from 0 to 360, and S and V run from 0 to 1.
        /// </summary>
        internal double H { get; private set; }
        internal double S { get; private set; }
        internal double V { get; private set; }

        /// <summary>The form value when the popup opened.</summary>
        internal string ValueAtOpen { get; }

        private FormPopup(Kinds kind, IElement owner)
        {
            Kind = kind;
            Owner = owner;
            // A blank document per popup keeps its elements out of the page, and Owns depends on
            // this.
            Document = new HtmlParser().ParseDocument("<!DOCTYPE html><html><head></head><body></body></html>");
            // BuildColor derives its starting HSV from this value, so it has to be read before
            // building.
            ValueAtOpen = kind == Kinds.Select ? FormValues.SelectValue(owner) : FormValues.ColorValue(owner);
        }

        internal static FormPopup ForSelect(IElement select)
        {
            var popup = new FormPopup(Kinds.Select, select);
            popup.BuildSelect();
            return popup;
        }

        internal static FormPopup ForColor(IElement input)
        {
            var popup = new FormPopup(Kinds.Color, input);
            popup.BuildColor();
            return popup;
        }

        // -- identity -------------------------------------------------------------------------

        internal bool Owns(IElement element) => element != null && ReferenceEquals(element.Owner, Document);

        /// <summary>
        /// Returns "" for a null element or a missing attribute, so comparisons never see null.
        /// </summary>
        internal static string PartOf(IElement element) => element?.GetAttribute("data-part") ?? "";

        /// <summary>The popup's hit-testable elements, in document order.</summary>
        internal IEnumerable<IElement> Interactive()
        {
            yield return Scrim;
            yield return Panel;
            if (Kind == Kinds.Select)
            {
                foreach (IElement row in Rows) if (row != null) yield return row;
            }
            else
            {
                yield return Sv;
                yield return Hue;
                yield return Hex;
            }
        }

        // -- select ---------------------------------------------------------------------------

        private void BuildSelect()
        {
            // The nesting is scrim, then panel, then list, then rows. The scrim is the layout root
            // that Build uses.
            Scrim = Part("div", "scrim", "scrim");
            Panel = Part("div", "panel select", "panel");
            List = Part("div", "list", "list");
            Panel.AppendChild(List);
            Scrim.AppendChild(Panel);
            Document.Body.AppendChild(Scrim);

            IReadOnlyList<IElement> options = FormValues.Options(Owner);
            IElement currentGroup = null;
            for (int i = 0; i < options.Count; i++)
            {
                IElement option = options[i];
                // Only an option whose direct parent is an optgroup counts as grouped. A header is
                // written whenever the group differs from the previous option's, so options A in
                // g1, B ungrouped, C in g1 produce two g1 headers.
                IElement group = IsGroup(option.ParentElement) ? option.ParentElement : null;
                if (group != null && !ReferenceEquals(group, currentGroup))
                {
                    var header = Part("div", "group", "group");
                    header.TextContent = group.GetAttribute("label") ?? "";
                    List.AppendChild(header);
                }
                currentGroup = group;

                var row = Part("div", "opt", "option");
                // data-index and the Rows position both equal i, the option's index in the owner.
                row.SetAttribute("data-index", i.ToString(CultureInfo.InvariantCulture));
                row.TextContent = FormValues.OptionLabel(option);
                if (group != null) row.ClassList.Add("in-group");
                if (FormValues.IsDisabled(option)) row.ClassList.Add("disabled");
                List.AppendChild(row);
                Rows.Add(row);
            }
            // A SelectedIndex of -1 leaves every row without the active class.
            SetHighlight(FormValues.SelectedIndex(Owner));
        }

        internal void SetHighlight(int index)
        {
            // Out-of-range indexes are ignored and keep the current highlight, while -1 clears it.
            if (index < -1 || index >= Rows.Count) return;
            if (Highlight >= 0 && Highlight < Rows.Count) Rows[Highlight].ClassList.Remove("active");
            Highlight = index;
            if (index >= 0) Rows[index].ClassList.Add("active");
        }

        /// <summary>The option index of a row element, or -1 when the element is not a row.</summary>
        internal int IndexOf(IElement element)
        {
            if (element == null || PartOf(element) != "option") return -1;
            // Matches by reference, so an option row from another popup gives -1.
            return Rows.IndexOf(element);
        }

        /// <summary>Total height of the list contents (rows plus group headers), for the 8-visible cap and scrolling.</summary>
        internal float ContentHeight()
        {
            float height = 0;
            // One group with three options gives 22 + 3 × 24 = 94.
            foreach (IElement child in List.Children) height += PartOf(child) == "group" ? GroupHeight : RowHeight;
            return height;
        }

        /// <summary>The content-space top of the highlighted row, for keyboard scroll-into-view.</summary>
        internal float HighlightTop()
        {
            if (Highlight < 0) return -1;
            float top = 0;
            foreach (IElement child in List.Children)
            {
                // Group headers before the row are included in its top.
                if (ReferenceEquals(child, Rows[Highlight])) return top;
                top += PartOf(child) == "group" ? GroupHeight : RowHeight;
            }
            return -1;
        }

        // -- color ----------------------------------------------------------------------------

        private void BuildColor()
        {
            Scrim = Part("div", "scrim", "scrim");
            Panel = Part("div", "panel color", "panel");

            Sv = Part("div", "sv", "sv");
            // The base layer holds the pure hue, the white gradient lowers saturation from left to
            // right, and the black gradient lowers value from top to bottom, which together draw
            // the SV plane. The cursor is appended last so it paints on top.
            IElement svBase = Part("div", "sv-layer", "");
            IElement svWhite = Part("div", "sv-layer sv-white", "");
            IElement svBlack = Part("div", "sv-layer sv-black", "");
            _svBase = svBase;
            _svCursor = Part("div", "sv-cursor", "");
            Sv.AppendChild(svBase);
            Sv.AppendChild(svWhite);
            Sv.AppendChild(svBlack);
            Sv.AppendChild(_svCursor);

            Hue = Part("div", "hue", "hue");
            // Six equal flex segments each cover 60 degrees. For example, i = 5 runs from hue 300
            // to (360 % 360) = 0, closing back at red.
            for (int i = 0; i < 6; i++)
            {
                var seg = Part("div", "hue-seg", "");
                seg.SetAttribute("style", "background: linear-gradient(90deg, " + FormValues.HsvToHex(i * 60.0, 1, 1)
                    + ", " + FormValues.HsvToHex(((i + 1) * 60.0) % 360.0, 1, 1) + ")");
                Hue.AppendChild(seg);
            }
            _hueCursor = Part("div", "hue-cursor", "");
            Hue.AppendChild(_hueCursor);

            IElement row = Part("div", "row", "");
            _swatch = Part("div", "swatch", "");
            // maxlength 7 fits "#" plus six hex digits.
            Hex = Part("input", "hex", "hex");
            Hex.SetAttribute("type", "text");
            Hex.SetAttribute("maxlength", "7");
            row.AppendChild(_swatch);
            row.AppendChild(Hex);

            Panel.AppendChild(Sv);
            Panel.AppendChild(Hue);
            Panel.AppendChild(row);
            Scrim.AppendChild(Panel);
            Document.Body.AppendChild(Scrim);

            // SetHsv clamps the parsed state and writes every cursor, the swatch and the field.
            FormValues.HexToRgb(ValueAtOpen, out double r, out double g, out double b);
            FormValues.RgbToHsv(r, g, b, out double h, out double s, out double v);
            SetHsv(h, s, v);
        }

        /// <summary>
        /// Set only by BuildColor and null in a select popup. Style skips null elements.
        /// </summary>
        private IElement _svBase, _svCursor, _hueCursor, _swatch;

        /// <summary>Moves the picker to an HSV state; returns the resulting "#rrggbb".</summary>
        internal string SetHsv(double h, double s, double v)
        {
            // Clamp maps NaN to the lower bound.
            H = Clamp(h, 0, 360); S = Clamp(s, 0, 1); V = Clamp(v, 0, 1);
            string hex = FormValues.HsvToHex(H, S, V);
            Style(_svBase, "background-color: " + FormValues.HsvToHex(H, 1, 1));
            // The -8 and -4 offsets are half the 16px SV cursor and the 8px hue cursor, which
            // centers them on the point. For example, S = 0.5 and V = 0.25 give left 92px and top
            // 89.5px, and H = 180 gives a hue cursor at 96px.
            Style(_svCursor, "left: " + Px((S * SvWidth) - 8) + "; top: " + Px(((1 - V) * SvHeight) - 8));
            Style(_hueCursor, "left: " + Px((H / 360.0 * SvWidth) - 4));
            Style(_swatch, "background-color: " + hex);
            Hex.SetAttribute("value", hex);
            return hex;
        }

        /// <summary>SV plane pointer at content-space (x, y): saturation from x over width, value from y over height.</summary>
        internal string PickSv(float x, float y) => SetHsv(H, Clamp(x / SvWidth, 0, 1), 1 - Clamp(y / SvHeight, 0, 1));

        /// <summary>Hue strip pointer at content-space x over the strip width.</summary>
        internal string PickHue(float x) => SetHsv(Clamp(x / SvWidth, 0, 1) * 360.0, S, V);

        /// <summary>Hex field input; null when the field does not hold a valid hex yet.</summary>
        internal string TypeHex(string text)
        {
            if (!FormValues.ParseHex(text, out string hex)) return null;
            FormValues.HexToRgb(hex, out double r, out double g, out double b);
            FormValues.RgbToHsv(r, g, b, out double h, out double s, out double v);
            // When saturation is 0, the hue computed for the entry is dropped and the current hue
            // kept, so typing a gray does not move the hue cursor or the plane's base color.
            H = s > 0 ? h : H;
            // These steps match SetHsv except that the field's value attribute is left alone, so
            // the user's typed text stays as it is.
            S = s; V = v;
            Style(_svBase, "background-color: " + FormValues.HsvToHex(H, 1, 1));
            Style(_svCursor, "left: " + Px((S * SvWidth) - 8) + "; top: " + Px(((1 - V) * SvHeight) - 8));
            Style(_hueCursor, "left: " + Px((H / 360.0 * SvWidth) - 4));
            Style(_swatch, "background-color: " + hex);
            return hex;
        }

        // -- placement ------------------------------------------------------------------------

        /// <summary>
        /// <para>Sets the scrim and panel rects around <see cref="Anchor"/>: the panel drops below the anchor, or
        /// flips above when it would run off the bottom and the top has more room.</para>
        /// </summary>
        internal void Place(float viewportW, float viewportH)
        {
            // The scrim covers the whole viewport from the origin.
            Style(Scrim, "left: 0px; top: 0px; width: " + Px(viewportW) + "; height: " + Px(viewportH));
            float ax = Anchor[0], ay = Anchor[1], aw = Anchor[2], ah = Anchor[3];
            float width, height, pad;
            if (Kind == Kinds.Select)
            {
                // For a select, 10 is the .panel padding of 2 × 4 plus a 1px border on each side.
                pad = 10;
                width = Math.Max(aw, 120);
                // Twenty options with no groups give min(480, 192) + 10 = 202.
                height = Math.Min(ContentHeight(), RowHeight * VisibleRows) + pad;
            }
            else
            {
                pad = 0;
                width = SvWidth + 20 + 2; // div.panel border-box width: 200 + 2*10 padding + 2*1 border
                height = SvHeight + 8 + HueHeight + 8 + 28 + 20 + 2; // sv + gap + hue + gap + row + 2*10 padding + 2*1 border = 208
            }
            // Width is capped at the viewport minus 8 but never drops below 40.
            width = Math.Min(width, Math.Max(viewportW - 8, 40));
            float below = viewportH - Margin - (ay + ah + Gap);
            float above = ay - Gap - Margin;
            // The panel flips only if it overflows below and there is more room above. With a
            // viewport height of 600 and an anchor at y 500 with height 30, below is 64 and above
            // is 494, so a 202-tall list flips to a top of 296.
            bool flip = height > below && above > below;
            // Only a select list shrinks to the chosen side, and it keeps at least one row plus
            // padding. The color panel keeps its fixed height.
            if (Kind == Kinds.Select) height = Math.Min(height, Math.Max(flip ? above : below, RowHeight + pad));
            float top = flip ? ay - Gap - height : ay + ah + Gap;
            // If the panel is taller than the viewport, Max wins and the panel starts at Margin.
            top = Math.Max(Margin, Math.Min(top, viewportH - Margin - height));
            // The panel aligns with the anchor's left edge and shifts left only as needed to fit.
            float left = Math.Max(Margin, Math.Min(ax, viewportW - Margin - width));
            Style(Panel, $"left: {Px(left)}; top: {Px(top)}; width: {Px(width)}; height: {Px(height)}");
            // The list takes the panel height minus padding, so longer lists scroll through its
            // overflow-y.
            if (List != null) Style(List, "height: " + Px(height - pad));
        }

        // -- painting -------------------------------------------------------------------------

        /// <summary>
        /// <para>Styles this popup's tree with its own stylesheet and builds the layout tree from the scrim.</para>
        /// </summary>
        internal LayoutNode Build(StyleContext context, out Dictionary<IElement, ComputedStyle> styles)
        {
            // Styles are resolved for this popup's document alone, and the generated
            // pseudo-element styles are passed on to the layout build.
            styles = StyleResolver.Resolve(Document, Sheet, context, out var generated);
            return DomBuilder.Build(Scrim, styles, generated);
        }

        internal Dictionary<IElement, ComputedStyle> Resolve(StyleContext context)
            => StyleResolver.Resolve(Document, Sheet, context);

        /// <summary>
        /// Parsed once and shared by all instances.
        /// </summary>
        internal static Stylesheet Sheet => _sheet ??= CssParser.Parse(Css);

        // -- small helpers --------------------------------------------------------------------

        private IElement Part(string tag, string classes, string part)
        {
            // Attributes are set only when non-empty, so decorative layers built with an empty
            // part never match PartOf checks.
            IElement element = Document.CreateElement(tag);
            if (!string.IsNullOrEmpty(classes)) element.SetAttribute("class", classes);
            if (!string.IsNullOrEmpty(part)) element.SetAttribute("data-part", part);
            return element;
        }

        /// <summary>
        /// This replaces the whole style attribute, so each call has to include every inline
        /// property the element needs, which is why the SV cursor gets left and top together.
        /// </summary>
        private static void Style(IElement element, string css) { if (element != null) element.SetAttribute("style", css); }

        /// <summary>
        /// The tag name is compared case-insensitively.
        /// </summary>
        private static bool IsGroup(IElement element)
            => element != null && string.Equals(element.LocalName, "optgroup", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Gives 89.5 as "89.5px" and 92.0 as "92px", with a dot as the decimal separator whatever
        /// the current culture.
        /// </summary>
        private static string Px(double value) => value.ToString("0.##", CultureInfo.InvariantCulture) + "px";

        private static double Clamp(double value, double min, double max)
            => double.IsNaN(value) ? min : Math.Max(min, Math.Min(max, value));
    }
}
