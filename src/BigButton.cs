/*
 * Flat, owner-drawn buttons: a large centred button with an optional icon glyph, a compact toolbar
 * button, and a text button sized to its caption. Each class paints itself on the parent's
 * background and raises its own Click only when a left press is released inside the control while
 * it is enabled. The hover and press state and the parent colour (Hot, Pressed, ParentBack) come
 * from the shared FlatControl base. Colours come from Theme, and sizes go through Ui.S.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaraLor
{
    internal sealed class BigButton : FlatControl
    {
        /// <summary>
        /// Draws the button outlined on a field colour instead of accent-filled. It lightens on
        /// hover but has no pressed shade.
        /// </summary>
        public bool Danger;
        /// <summary>
        /// Drawn in the Ui.Icons font to the left of the text; null leaves no gap and centres the
        /// text alone.
        /// </summary>
        public string Glyph;

        /// <summary>
        /// Raised from OnMouseUp, not by the base control's click handling.
        /// </summary>
        public event EventHandler Click;

        public BigButton()
        {
            Height = Ui.S(48);
            Cursor = Cursors.Hand;
            Font = new Font(Ui.BodyBold.FontFamily, 11, FontStyle.Bold);
        }

        /// <summary>
        /// Repaints at once, because the caption is measured and centred in OnPaint.
        /// </summary>
        public void SetText(string t) { Text = t; Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e)
        {
            // A disabled button shows the default cursor, so it does not look clickable.
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Pressed is read before the base handler runs, so the test sees the press state as it
            // was when the button was released. Releasing outside the bounds cancels the click.
            bool go = Pressed && ClientRectangle.Contains(e.Location) && e.Button == MouseButtons.Left && Enabled;
            base.OnMouseUp(e);
            if (go && Click != null) Click(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the one-pixel antialiased outline inside the client area,
            // so it does not look blurred.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color fill, fore;
            // Disabled overrides both styles. Only the accent style uses Pressed.
            if (!Enabled) { fill = Theme.Track; fore = Theme.Muted; }
            else if (Danger) { fill = Hot ? Theme.Hover : Theme.Field; fore = Theme.Text; }
            else { fill = Pressed ? Theme.AccentPressed : Hot ? Theme.AccentHover : Theme.Accent; fore = Theme.OnAccent; }
            using (var p = Ui.Rounded(r, Ui.S(10)))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, p);
                if (Danger) using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, p);
            }
            string s = Text ?? "";
            Size tw = TextRenderer.MeasureText(s, Font, Size.Empty, TextFormatFlags.NoPadding);
            // The glyph takes S(26): S(20) for the icon plus a gap before the text.
            int gw = Glyph != null ? Ui.S(26) : 0;
            // Centres glyph and text as one block. For example, if S(26) is 26, a width of 200 and
            // text 80 wide give x = (200 - 80 - 26) / 2 = 47, and the text starts at 73.
            int x = (Width - tw.Width - gw) / 2;
            if (Glyph != null)
                TextRenderer.DrawText(g, Glyph, Ui.Icons, new Rectangle(x, 0, Ui.S(20), Height), fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The text box gets S(4) of slack beyond the measured width, so the last character is
            // not clipped.
            TextRenderer.DrawText(g, s, Font,
                new Rectangle(x + gw, 0, tw.Width + Ui.S(4), Height), fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    internal sealed class ToolButton : FlatControl
    {
        /// <summary>
        /// Icon drawn in the accent colour before the text; null means text only.
        /// </summary>
        private readonly string _glyph;

        public event EventHandler Click;

        public ToolButton(string glyph, string text)
        {
            _glyph = glyph;
            Text = text;
            Font = Ui.Body;
            Cursor = Cursors.Hand;
            // The size is fixed here from the caption. Setting Text later neither resizes nor
            // repaints the button.
            Size tw = TextRenderer.MeasureText(text, Font);
            // Width adds S(12) left padding, S(24) for the glyph and about S(8) on the right, or
            // S(12) on each side without a glyph.
            Size = new Size(tw.Width + Ui.S(glyph != null ? 44 : 24), Ui.S(34));
        }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool go = Pressed && ClientRectangle.Contains(e.Location) && e.Button == MouseButtons.Left && Enabled;
            base.OnMouseUp(e);
            if (go && Click != null) Click(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Ui.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                // When not hovered, the fill matches the parent, so only the outline shows.
                using (var b = new SolidBrush(Hot && Enabled ? Theme.Hover : ParentBack)) g.FillPath(b, p);
                using (var pen = new Pen(Hot && Enabled ? Theme.Muted : Theme.Line)) g.DrawPath(pen, p);
            }
            Color fore = Enabled ? Theme.Text : Theme.Muted;
            int x = Ui.S(12);
            if (_glyph != null)
            {
                TextRenderer.DrawText(g, _glyph, Ui.Icons, new Rectangle(x, 0, Ui.S(18), Height),
                    Enabled ? Theme.Accent : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Moves the text past the glyph, which matches the extra width given in the
                // constructor.
                x += Ui.S(24);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Button sized to its text once, in the constructor: accent-filled when primary, outlined
    /// otherwise.
    /// </summary>
    internal sealed class TextButton : FlatControl
    {
        /// <summary>
        /// Picks the bold font, the accent fill and the pressed shading. Otherwise the button is
        /// drawn outlined.
        /// </summary>
        private readonly bool _primary;

        public event EventHandler Click;

        public TextButton(string text, bool primary)
        {
            _primary = primary;
            Text = text;
            Font = primary ? Ui.BodyBold : Ui.Body;
            Cursor = Cursors.Hand;
            Size tw = TextRenderer.MeasureText(text, Font);
            // Caption size plus S(32) across and S(18) down, measured once. Later text changes do
            // not resize the button.
            Size = new Size(tw.Width + Ui.S(32), tw.Height + Ui.S(18));
        }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool go = Pressed && ClientRectangle.Contains(e.Location) && e.Button == MouseButtons.Left && Enabled;
            base.OnMouseUp(e);
            if (go && Click != null) Click(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill, fore;
            if (!Enabled) { fill = Theme.Track; fore = Theme.Muted; }
            else if (_primary) { fill = Pressed ? Theme.AccentPressed : Hot ? Theme.AccentHover : Theme.Accent; fore = Theme.OnAccent; }
            else { fill = Hot ? Theme.Hover : ParentBack; fore = Theme.Text; }
            using (var p = Ui.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, p);
                // Only the outlined style gets a border, and it darkens on hover.
                if (!_primary) using (var pen = new Pen(Hot && Enabled ? Theme.Muted : Theme.Line)) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
