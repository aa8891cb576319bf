/*
 * A checkbox row with a caption and an optional smaller hint line below it, all owner-drawn. A
 * click on the row toggles the state and raises Changed, and the row height depends on whether a
 * hint was given.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaraLor
{
    internal sealed class CheckRow : FlatControl
    {
        private bool _checked;

        /// <summary>
        /// Raised only when a click toggles the box. Setting Checked in code does not raise it.
        /// </summary>
        public event Action Changed;
        public string Hint;

        public CheckRow(string text, string hint = null)
        {
            Text = text;
            Hint = hint;
            Cursor = Cursors.Hand;
            Font = Ui.Body;
            // Adds room for the hint line when one is given.
            Height = Ui.S(hint == null ? 30 : 44);
        }

        public bool Checked
        {
            get { return _checked; }
            // Repaints only on a real change and raises no event, so callers can set the state
            // without hearing it back.
            set { if (value != _checked) { _checked = value; Invalidate(); } }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool go = Pressed && ClientRectangle.Contains(e.Location) && e.Button == MouseButtons.Left && Enabled;
            base.OnMouseUp(e);
            // The box toggles only on a left release inside an enabled row that was pressed.
            if (!go) return;
            _checked = !_checked;
            Invalidate();
            if (Changed != null) Changed();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float box = Ui.S(18);
            float top = Ui.S(6);
            var r = new RectangleF(Ui.S(1), top, box, box);
            using (var p = Ui.Rounded(r, Ui.S(5)))
            {
                if (_checked)
                {
                    using (var b = new SolidBrush(Hot ? Theme.AccentHover : Theme.Accent)) g.FillPath(b, p);
                    // The tick is three points placed as fractions of the box size, so it scales
                    // with Ui.S.
                    using (var pen = new Pen(Theme.OnAccent, Ui.S(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(pen, new[]
                        {
                            new PointF(r.X + box * 0.25f, r.Y + box * 0.52f),
                            new PointF(r.X + box * 0.43f, r.Y + box * 0.70f),
                            new PointF(r.X + box * 0.76f, r.Y + box * 0.32f),
                        });
                }
                else
                {
                    using (var b = new SolidBrush(Theme.Field)) g.FillPath(b, p);
                    // An unchecked box gets an outline that turns accent on hover.
                    using (var pen = new Pen(Hot ? Theme.Accent : Theme.Muted, Ui.S(1.4f))) g.DrawPath(pen, p);
                }
            }
            // Text starts S(30) in, clear of the S(18) box placed at S(1).
            int x = Ui.S(30);
            // The caption band starts S(2) above the box top and is S(22) tall, so it sits centred
            // on the box.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, (int)top - Ui.S(2), Width - x, Ui.S(22)),
                Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (Hint != null)
                TextRenderer.DrawText(g, Hint, Ui.Small, new Rectangle(x, (int)top + Ui.S(19), Width - x, Ui.S(18)),
                    Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
