/*
 * A segmented control that splits its width into equal cells, one per label, and highlights the
 * selected cell in accent and the hovered cell in a lighter shade. A click on another cell selects
 * it and raises Changed with the new index.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaraLor
{
    internal sealed class Segmented : FlatControl
    {
        private string[] _items = new string[0];
        /// <summary>
        /// _hover is -1 when no cell is under the mouse.
        /// </summary>
        private int _index, _hover = -1;

        public event Action<int> Changed;

        public Segmented(params string[] items)
        {
            _items = items;
            Height = Ui.S(36);
            Cursor = Cursors.Hand;
            Font = Ui.BodyBold;
        }

        public int Index
        {
            get { return _index; }
            // Setting the index in code repaints but does not raise Changed.
            set { if (value != _index) { _index = value; Invalidate(); } }
        }

        private RectangleF Cell(int i)
        {
            // Equal widths over Width - 1. For example, Width 301 with three items gives 100 per
            // cell, so cell 1 spans 100 to 200.
            float w = (Width - 1f) / _items.Length;
            return new RectangleF(i * w, 0, w, Height - 1);
        }

        private int At(Point p)
        {
            for (int i = 0; i < _items.Length; i++)
                if (Cell(i).Contains(p)) return i;
            // Points outside every cell, or any point when there are no items, return -1.
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = At(e.Location);
            if (h != _hover) { _hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { _hover = -1; base.OnMouseLeave(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // No bounds test here: a release outside the cells gives -1 from At and selects
            // nothing.
            bool go = Pressed && e.Button == MouseButtons.Left && Enabled;
            base.OnMouseUp(e);
            int i = At(e.Location);
            // Clicking the selected cell again raises nothing.
            if (go && i >= 0 && i != _index) { _index = i; Invalidate(); if (Changed != null) Changed(i); }
        }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Ui.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                using (var b = new SolidBrush(Theme.Field)) g.FillPath(b, p);
                using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, p);
            }
            float pad = Ui.S(3);
            for (int i = 0; i < _items.Length; i++)
            {
                RectangleF c = Cell(i);
                // The highlight is inset by S(3) inside its cell, so it sits within the outer
                // rounded frame.
                RectangleF r = new RectangleF(c.X + pad, c.Y + pad, c.Width - pad * 2, c.Height - pad * 2);
                Color txt = Enabled ? Theme.Text : Theme.Muted;
                // Selection wins over hover. A disabled control still shows its selection, in the
                // track colour.
                if (i == _index && _index >= 0)
                {
                    using (var p = Ui.Rounded(r, Ui.S(6)))
                    using (var b = new SolidBrush(Enabled ? Theme.Accent : Theme.Track)) g.FillPath(b, p);
                    txt = Enabled ? Theme.OnAccent : Theme.Text;
                }
                else if (i == _hover && Enabled)
                {
                    using (var p = Ui.Rounded(r, Ui.S(6)))
                    using (var b = new SolidBrush(Theme.Hover)) g.FillPath(b, p);
                }
                TextRenderer.DrawText(g, _items[i], i == _index ? Ui.BodyBold : Ui.Body,
                    Rectangle.Round(c), txt, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        }
    }
}
