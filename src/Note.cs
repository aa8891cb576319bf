/*
 * A text label that wraps words, paints itself on the parent's background and can report the
 * height its text needs at a given width.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuaraLor
{
    internal sealed class Note : FlatControl
    {
        public bool Upper;
        public Color? ColorOverride;

        public bool IsMuted = true;

        public Note(Font font, bool muted = true) { Font = font; IsMuted = muted; }

        /// <summary>
        /// Skips the repaint when the text is unchanged.
        /// </summary>
        public void SetText(string t)
        {
            if (t == Text) return;
            Text = t;
            Invalidate();
        }

        public int Measure(int width)
        {
            string s = Upper ? (Text ?? "").ToUpperInvariant() : (Text ?? "");
            // Uses the same text transform and flags as OnPaint, so the height matches what is
            // drawn. It returns at least one line height, even for empty text.
            return System.Math.Max(TextRenderer.MeasureText(s, Font, new Size(width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Height, Font.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(ParentBack);
            Color c = ColorOverride ?? (IsMuted ? Theme.Muted : Theme.Text);
            TextRenderer.DrawText(e.Graphics, Upper ? (Text ?? "").ToUpperInvariant() : Text, Font,
                ClientRectangle, c, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }
}
