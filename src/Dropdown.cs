/*
 * A dropdown that shows the selected string and, on click, opens a themed context menu built fresh
 * from the item list. Picking an entry stores its index and raises Changed with that index. Items
 * equal to "-" become separators but keep their position, so indices always match the list passed
 * to SetItems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaraLor
{
    internal sealed class Dropdown : FlatControl
    {
        private readonly ContextMenuStrip _menu;
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// -1 means nothing is selected, and Current then returns an empty string.
        /// </summary>
        private int _index = -1;

        /// <summary>
        /// When set, it supplies the shown text for the current index, which may be -1, instead of
        /// Current.
        /// </summary>
        public Func<int, string> Display;
        public event Action<int> Changed;

        public Dropdown()
        {
            Height = Ui.S(36);
            Cursor = Cursors.Hand;
            Font = Ui.Body;
            _menu = new ContextMenuStrip
            {
                Renderer = new ThemedMenuRenderer(),
                ShowImageMargin = false,
                ShowCheckMargin = true,
                Font = Ui.Body,
            };
        }

        protected override void Dispose(bool disposing)
        {
            // The menu is not a child control, so it is not disposed with the dropdown.
            if (disposing) _menu.Dispose();
            base.Dispose(disposing);
        }

        public void SetItems(IEnumerable<string> items, int index = 0)
        {
            _items.Clear();
            _items.AddRange(items);
            // Clamps to the last item. An empty list gives -1. A negative index is kept as given.
            _index = Math.Min(index, _items.Count - 1);
            Invalidate();
        }

        public int Index
        {
            get { return _index; }
            // No range check and no Changed event; only a pick from the menu raises it.
            set { if (value != _index) { _index = value; Invalidate(); } }
        }

        public string Current { get { return _index < 0 || _index >= _items.Count ? "" : _items[_index]; } }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool go = Pressed && ClientRectangle.Contains(e.Location) && e.Button == MouseButtons.Left;
            base.OnMouseUp(e);
            if (!go || !Enabled) return;

            // The menu is rebuilt on every open, so it reflects the current items and the current
            // check mark.
            _menu.Items.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i] == "-") { _menu.Items.Add(new ToolStripSeparator()); continue; }
                // Copies the loop index, because the delegate would otherwise capture the shared
                // loop variable and see its final value.
                int idx = i;
                var it = new ToolStripMenuItem(_items[i])
                {
                    Checked = i == _index,
                    Padding = new Padding(0, Ui.S(3), 0, Ui.S(3)),
                };
                // Fires even if the already selected item is picked again.
                it.Click += delegate { _index = idx; Invalidate(); if (Changed != null) Changed(idx); };
                _menu.Items.Add(it);
            }
            // Makes the menu at least as wide as the control, opening S(2) below it.
            _menu.MinimumSize = new Size(Width, 0);
            _menu.Show(this, new Point(0, Height + Ui.S(2)));
        }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(ParentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Ui.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(8)))
            {
                using (var b = new SolidBrush(Hot && Enabled ? Theme.Hover : Theme.Field)) g.FillPath(b, p);
                using (var pen = new Pen(Hot && Enabled ? Theme.Muted : Theme.Line)) g.DrawPath(pen, p);
            }

            string txt = Display != null ? Display(_index) : Current;
            // Stops S(40) short of the right edge, leaving room for the arrow glyph drawn at Width
            // - S(32).
            var tr = new Rectangle(Ui.S(12), 0, Width - Ui.S(40), Height);
            TextRenderer.DrawText(g, txt, Font, tr, Enabled ? Theme.Text : Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "\uE70D", Ui.IconsSmall, new Rectangle(Width - Ui.S(32), 0, Ui.S(24), Height),
                Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
