/*
 * Draws a scrolling list of audio or video items with a play button, a remove button, a status
 * column and a custom scrollbar thumb. All drawing is done by hand, and the list keeps its own
 * pixel scroll offset. Mouse handlers work out a row and a hit part (0 none, 1 play, 2 remove),
 * store them, and then either repaint or raise one of the request events for the owner to handle.
 * The owner edits Items directly and must then call Changed. Changed clamps the scroll offset,
 * shows the two add buttons only when the list is empty, and starts the 40 ms animation timer only
 * while some item needs animated drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuaraLor
{
    internal sealed class FileList : Control
    {
        public readonly List<AudioItem> Items = new List<AudioItem>();

        public event Action<AudioItem> PlayRequested;
        public event Action<AudioItem> RemoveRequested;
        public event Action<AudioItem> OpenRequested;
        public event Action<AudioItem, Point> MenuRequested;

        public readonly TextButton AddFiles;
        public readonly TextButton AddFolder;

        public bool Busy;
        public double PreviewPos;
        /// <summary>
        /// Index of the row under the mouse, or -1 when there is none; PaintRow uses it to draw the
        /// highlight and the remove button.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Scroll position in pixels from the top of the content. Every change is clamped to the
        /// range 0 to MaxOffset.
        /// </summary>
        private int _offset;
        private bool _drag;
        /// <summary>
        /// Which part of the hovered row is under the mouse: 0 for the row body, 1 for the play
        /// circle, 2 for the remove button.
        /// </summary>
        private int _hoverPart;
        /// <summary>
        /// Counter that goes up once per timer tick, which is 25 per second. PaintStatus and
        /// PaintDots derive their animation frames from it.
        /// </summary>
        private int _phase;
        /// <summary>
        /// The last text given to the tooltip, so SetToolTip is called again only when the text
        /// differs.
        /// </summary>
        private string _tipText;
        private readonly Timer _anim = new Timer { Interval = 40 };
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 400 };

        private const TextFormatFlags LineFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

        private int RowH { get { return Ui.S(60); } }
        private int ContentH { get { return Items.Count * RowH; } }
        /// <summary>
        /// Largest allowed scroll offset. For example, 10 rows of 60 pixels in a 300 pixel tall
        /// control give 300; content shorter than the control gives 0.
        /// </summary>
        private int MaxOffset { get { return Math.Max(0, ContentH - Height); } }

        public FileList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking the list does not move keyboard focus to it.
            SetStyle(ControlStyles.Selectable, false);

            AddFiles = new TextButton("Añadir archivos…", true);
            AddFolder = new TextButton("Añadir carpeta…", false);
            // Both buttons are given the same height so they line up side by side in OnLayout.
            AddFolder.Height = AddFiles.Height;
            Controls.Add(AddFiles);
            Controls.Add(AddFolder);

            // Each tick moves the animation frame forward and repaints. The timer runs only while
            // Changed has found something to animate.
            _anim.Tick += delegate { _phase++; Invalidate(); };
            Theme.Changed += Invalidate;
        }

        protected override void Dispose(bool disposing)
        {
            // Removes the Theme.Changed handler added in the constructor, so a theme change no
            // longer reaches this disposed control.
            Theme.Changed -= Invalidate;
            _anim.Dispose();
            _tip.Dispose();
            base.Dispose(disposing);
        }

        public bool DragActive
        {
            get { return _drag; }
            set { if (_drag != value) { _drag = value; Invalidate(); } }
        }

        /// <summary>
        /// Must be called after Items or any item's state changes. It clamps the offset because
        /// removed rows can leave it past the new MaxOffset. The animation test groups as (Working
        /// with negative Progress), or Previewing, or Probing.
        /// </summary>
        public void Changed()
        {
            _offset = Math.Max(0, Math.Min(_offset, MaxOffset));
            bool empty = Items.Count == 0;
            AddFiles.Visible = AddFolder.Visible = empty;
            bool anim = Items.Any(i => i.State == ItemState.Working && i.Progress < 0 || i.Previewing || i.State == ItemState.Probing);
            _anim.Enabled = anim;
            PerformLayout();
            Invalidate();
        }

        /// <summary>
        /// Scrolls just far enough for the item's row to be fully visible. A row above the view is
        /// aligned to the top and a row below it to the bottom. An item not in the list does
        /// nothing.
        /// </summary>
        public void ScrollTo(AudioItem it)
        {
            int i = Items.IndexOf(it);
            if (i < 0) return;
            int top = i * RowH;
            if (top < _offset) _offset = top;
            else if (top + RowH > _offset + Height) _offset = top + RowH - Height;
            _offset = Math.Max(0, Math.Min(_offset, MaxOffset));
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // OnLayout can run before the constructor has assigned the buttons, so it returns
            // early while they are still null.
            if (AddFiles == null) return;
            int gap = Ui.S(12);
            int total = AddFiles.Width + gap + AddFolder.Width;
            // Places the buttons a scaled 64 pixels below the vertical centre, under the
            // empty-list text drawn by PaintEmpty.
            int y = Height / 2 + Ui.S(64);
            AddFiles.Location = new Point((Width - total) / 2, y);
            AddFolder.Location = new Point(AddFiles.Right + gap, y);
        }

        /// <summary>
        /// Square of scaled 34 pixels at the left edge, centred vertically in the row and shifted
        /// by the scroll offset. Hit tests and drawing both use this same rectangle.
        /// </summary>
        private Rectangle PlayRect(int row)
        {
            return new Rectangle(Ui.S(14), row * RowH - _offset + (RowH - Ui.S(34)) / 2, Ui.S(34), Ui.S(34));
        }

        private Rectangle RemoveRect(int row)
        {
            // Square of scaled 30 pixels, 46 scaled pixels in from the right edge, leaving room
            // for the scrollbar thumb.
            return new Rectangle(Width - Ui.S(46), row * RowH - _offset + (RowH - Ui.S(30)) / 2, Ui.S(30), Ui.S(30));
        }

        /// <summary>
        /// The thumb's height is in proportion to the visible share of the content, with a minimum
        /// of 40 scaled pixels, and its position follows the offset. For example, Height 300 and
        /// ContentH 1200 give h = 75; with offset 450 of 900, y = 225 × 0.5 = 112. It returns an
        /// empty rectangle when nothing can scroll.
        /// </summary>
        private Rectangle ThumbRect()
        {
            if (ContentH <= Height) return Rectangle.Empty;
            int h = Math.Max(Ui.S(40), Height * Height / ContentH);
            int y = (int)((Height - h) * (_offset / (double)MaxOffset));
            return new Rectangle(Width - Ui.S(8), y, Ui.S(6), h);
        }

        private bool _thumbDrag;
        /// <summary>
        /// Distance from the top of the thumb to the point where it was grabbed, so the thumb keeps
        /// that point under the cursor while dragging.
        /// </summary>
        private int _thumbGrab;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_thumbDrag)
            {
                Rectangle t = ThumbRect();
                // Turns the thumb's top position into a fraction of its free travel and scales
                // that to MaxOffset. Max(1, …) avoids dividing by zero when the thumb fills the
                // height.
                double p = (e.Y - _thumbGrab) / (double)Math.Max(1, Height - t.Height);
                _offset = (int)Math.Max(0, Math.Min(MaxOffset, p * MaxOffset));
                Invalidate();
                return;
            }

            int row = RowAt(e.Location);
            int part = 0;
            if (row >= 0)
            {
                // In video mode the play circle is not a hit target. The remove button is not one
                // while Busy.
                if (!Mode.Video && PlayRect(row).Contains(e.Location)) part = 1;
                else if (!Busy && RemoveRect(row).Contains(e.Location)) part = 2;
            }
            if (row != _hover || part != _hoverPart)
            {
                _hover = row;
                _hoverPart = part;
                Invalidate();
            }
            // Shows the hand cursor over buttons and over the scrollbar thumb.
            Cursor = part != 0 || ThumbRect().Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            string tip = null;
            if (row >= 0)
            {
                AudioItem it = Items[row];
                // The tooltip depends on the part and the item's state: the play button, the
                // remove button, an error message, the output path for finished items, or else the
                // source path.
                if (part == 1) tip = it.Previewing ? "Parar" : "Escuchar (con los extras aplicados)";
                else if (part == 2) tip = "Quitar de la lista";
                else if (it.State == ItemState.Error) tip = "Error: " + it.Message;
                else if (it.State == ItemState.Done) tip = it.OutputPath + "\nDoble clic para abrir la carpeta";
                else tip = it.Path;
            }
            if (tip != _tipText)
            {
                _tipText = tip;
                _tip.SetToolTip(this, tip);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            _hoverPart = 0;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Rectangle t = ThumbRect();
            // A left press in the rightmost 12 scaled pixels starts a thumb drag, but only while a
            // thumb exists. A press on the track away from the thumb grabs the thumb at its
            // middle.
            if (e.Button == MouseButtons.Left && !t.IsEmpty && e.X >= Width - Ui.S(12))
            {
                _thumbGrab = t.Contains(e.Location) ? e.Y - t.Y : t.Height / 2;
                _thumbDrag = true;
                Capture = true;
                // Calls OnMouseMove at once, so a press on the track jumps the thumb to the cursor
                // without waiting for the mouse to move.
                OnMouseMove(e);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Ending a thumb drag returns early, so the release is not also taken as a click on a
            // row.
            if (_thumbDrag)
            {
                _thumbDrag = false;
                Capture = false;
                return;
            }
            int row = RowAt(e.Location);
            if (row < 0) return;
            AudioItem it = Items[row];
            if (e.Button == MouseButtons.Right)
            {
                // A right click anywhere on a row asks for the context menu at the click point,
                // including on the play and remove areas.
                if (MenuRequested != null) MenuRequested(it, e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // Uses the same part tests as OnMouseMove, so only the parts that show a hover state
            // react to clicks.
            if (!Mode.Video && PlayRect(row).Contains(e.Location))
            {
                if (PlayRequested != null) PlayRequested(it);
            }
            else if (!Busy && RemoveRect(row).Contains(e.Location))
            {
                if (RemoveRequested != null) RemoveRequested(it);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int row = RowAt(e.Location);
            // A double click opens the item only when it falls outside both button rectangles.
            if (row >= 0 && e.Button == MouseButtons.Left &&
                !PlayRect(row).Contains(e.Location) && !RemoveRect(row).Contains(e.Location))
            {
                if (OpenRequested != null) OpenRequested(Items[row]);
            }
        }

        private int RowAt(Point p)
        {
            if (Items.Count == 0) return -1;
            // Adds the offset to the y coordinate and divides by the row height. For example, y
            // 100 with offset 90 and RowH 60 gives row 3. Rows past the end return -1.
            int r = (p.Y + _offset) / RowH;
            return r < 0 || r >= Items.Count ? -1 : r;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (Delta 120) scrolls one and a half rows. With RowH 60: 120 × 60 × 3
            // / 120 / 2 = 90 pixels. A positive Delta scrolls up.
            _offset = Math.Max(0, Math.Min(MaxOffset, _offset - e.Delta * RowH * 3 / 120 / 2));
            // Runs a synthetic mouse move, so the hover row and tooltip match the row that is now
            // under the stationary cursor.
            OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, e.X, e.Y, 0));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (Items.Count == 0)
            {
                PaintEmpty(g);
                return;
            }

            // Paints only the rows that overlap the view. For example, offset 90, RowH 60 and
            // Height 300 give rows 1 through 6; the last one is capped at the final item.
            int first = _offset / RowH;
            int last = Math.Min(Items.Count - 1, (_offset + Height) / RowH);
            for (int i = first; i <= last; i++) PaintRow(g, i);

            Rectangle th = ThumbRect();
            if (!th.IsEmpty)
                using (GraphicsPath p = Ui.Rounded(th, Ui.S(3f)))
                using (SolidBrush b = new SolidBrush(_thumbDrag ? Theme.Muted : Theme.Track))
                    g.FillPath(b, p);

            // The dashed drag border is drawn last, so it lies over the rows.
            if (_drag) PaintDragBorder(g);
        }

        private void PaintDragBorder(Graphics g)
        {
            using (GraphicsPath p = Ui.Rounded(new RectangleF(Ui.S(6f), Ui.S(6f), Width - Ui.S(12f), Height - Ui.S(12f)), Ui.S(14f)))
            using (Pen pen = new Pen(Theme.Accent, Ui.S(2f)) { DashStyle = DashStyle.Dash })
                g.DrawPath(pen, p);
        }

        private void PaintEmpty(Graphics g)
        {
            // The empty state shows a dashed frame (filled while dragging), an accent circle with
            // a video triangle or audio bars, a heading, and a two-line hint.
            int cx = Width / 2, cy = Height / 2;
            using (GraphicsPath p = Ui.Rounded(new RectangleF(Ui.S(24f), Ui.S(20f), Width - Ui.S(48f), Height - Ui.S(40f)), Ui.S(18f)))
            {
                if (_drag) using (SolidBrush b = new SolidBrush(Theme.AccentSoft)) g.FillPath(b, p);
                using (Pen pen = new Pen(_drag ? Theme.Accent : Theme.Track, Ui.S(2f)) { DashStyle = DashStyle.Dash })
                    g.DrawPath(pen, p);
            }

            float d = Ui.S(92f);
            RectangleF r = new RectangleF(cx - d / 2, cy - Ui.S(130f), d, d);
            using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, r);
            if (Mode.Video)
            {
                float s = r.Width * 0.36f;
                // The triangle's centre is moved right by 12 percent of its size so that it looks
                // centred in the circle.
                float px = r.X + r.Width / 2 + s * 0.12f, py = r.Y + r.Height / 2;
                using (SolidBrush b = new SolidBrush(Theme.OnAccent))
                    g.FillPolygon(b, new[] { new PointF(px - s * 0.45f, py - s * 0.55f), new PointF(px - s * 0.45f, py + s * 0.55f), new PointF(px + s * 0.55f, py) });
            }
            else DrawBars(g, r, Theme.OnAccent);

            TextFormatFlags f = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, Mode.Video ? "Arrastra aquí tus videos o carpetas" : "Arrastra aquí tus archivos o carpetas",
                Ui.Lead, new Rectangle(Ui.S(40), cy - Ui.S(18), Width - Ui.S(80), Ui.S(30)), Theme.Text, f);
            TextRenderer.DrawText(g, Mode.Video
                    ? "MP4, MOV, AVI, MKV, MXF… de cualquier cámara, celular o programa.\nSalen como secuencia de imágenes para Maya, AVI, MP4 o ProRes."
                    : "WAV, MP3, OGG, FLAC, AIFF, M4A, WMA… y también el audio de los vídeos.\nSin límite de archivos: conviértelos todos de una vez.",
                Ui.Body, new Rectangle(Ui.S(40), cy + Ui.S(18), Width - Ui.S(80), Ui.S(44)), Theme.Muted, f);
        }

        /// <summary>
        /// Draws five rounded bars centred in r, one for each height fraction. The total width is 5
        /// × 0.085 + 4 × 0.06 = 0.665 of r.Width. Each bar is its fraction times 0.62 of r.Height
        /// tall, so the tallest is about 53 percent.
        /// </summary>
        public static void DrawBars(Graphics g, RectangleF r, Color c)
        {
            float[] w = { 0.30f, 0.58f, 0.86f, 0.52f, 0.36f };
            float bar = r.Width * 0.085f, gap = r.Width * 0.06f;
            float total = w.Length * bar + (w.Length - 1) * gap;
            float x = r.X + (r.Width - total) / 2;
            using (SolidBrush b = new SolidBrush(c))
                for (int i = 0; i < w.Length; i++)
                {
                    float h = r.Height * w[i] * 0.62f;
                    using (GraphicsPath p = Ui.Rounded(new RectangleF(x, r.Y + (r.Height - h) / 2, bar, h), bar / 2))
                        g.FillPath(b, p);
                    x += bar + gap;
                }
        }

        private void PaintRow(Graphics g, int i)
        {
            AudioItem it = Items[i];
            int y = i * RowH - _offset;
            bool hover = i == _hover;

            // Hovered or previewing rows get a rounded highlight. Other rows get a separator line,
            // except the last row.
            if (hover || it.Previewing)
                using (GraphicsPath p = Ui.Rounded(new RectangleF(Ui.S(6f), y + Ui.S(2f), Width - Ui.S(16f), RowH - Ui.S(4f)), Ui.S(10f)))
                using (SolidBrush b = new SolidBrush(Theme.Hover))
                    g.FillPath(b, p);
            else if (i < Items.Count - 1)
                using (Pen pen = new Pen(Theme.Line))
                    g.DrawLine(pen, Ui.S(62), y + RowH - 1, Width - Ui.S(14), y + RowH - 1);

            Rectangle playRect = PlayRect(i);
            // An item can be played unless it is still probing, or it has failed without a known
            // codec.
            bool playable = it.State != ItemState.Probing && (it.State != ItemState.Error || it.Codec != null);
            // In video mode the play slot is always drawn as a passive outlined shape, dimmed when
            // no video codec is known.
            if (Mode.Video)
            {
                using (GraphicsPath bg = Ui.Rounded(new RectangleF(playRect.X, playRect.Y + Ui.S(6f), playRect.Width, playRect.Height - Ui.S(12f)), Ui.S(4f)))
                using (Pen pen = new Pen(it.VCodec != null ? Theme.Track : Theme.Line, Ui.S(1.5f)))
                    g.DrawPath(pen, bg);
                Rectangle tr = playRect; tr.Offset(Ui.S(1), 0);
                TextRenderer.DrawText(g, "\uE768", Ui.IconsSmall, tr, it.VCodec != null ? Theme.Muted : Theme.Line,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else if (it.Previewing || (hover && _hoverPart == 1 && playable))
            {
                using (SolidBrush bg = new SolidBrush(_hoverPart == 1 && hover ? Theme.AccentHover : Theme.Accent))
                    g.FillEllipse(bg, playRect);
                Rectangle r = playRect;
                if (!it.Previewing) r.Offset(Ui.S(1), 0);
                TextRenderer.DrawText(g, it.Previewing ? "\uE71A" : "\uE768", Ui.Icons, r, Theme.OnAccent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                using (Pen pen = new Pen(playable ? Theme.Track : Theme.Line, Ui.S(1.5f)))
                    g.DrawEllipse(pen, playRect);
                Rectangle r = playRect; r.Offset(Ui.S(1), 0);
                TextRenderer.DrawText(g, "\uE768", Ui.IconsSmall, r, playable ? Theme.Muted : Theme.Line,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            int statusW = Ui.S(200);
            // The status column moves left by 34 scaled pixels while the remove button is shown.
            // The name column fills the space before it but is never narrower than 60 scaled
            // pixels.
            int sx = Width - Ui.S(hover && !Busy ? 56 : 22);
            Rectangle status = new Rectangle(sx - statusW, y, statusW, RowH);
            int nameX = Ui.S(62), nameW = Math.Max(Ui.S(60), status.X - nameX - Ui.S(12));
            PaintStatus(g, it, status);

            string name = it.Name;
            // Items with a Root show their folder path before the details line.
            string dir = it.Root != null ? RelDir(it) : null;
            TextRenderer.DrawText(g, name, Ui.BodyBold, new Rectangle(nameX, y + Ui.S(10), nameW, Ui.S(22)),
                Theme.Text, LineFlags);
            string meta = it.Details();
            if (!string.IsNullOrEmpty(dir)) meta = dir + "  ·  " + meta;
            TextRenderer.DrawText(g, meta, Ui.Small, new Rectangle(nameX, y + Ui.S(32), nameW, Ui.S(18)),
                Theme.Muted, LineFlags);

            if (hover && !Busy)
            {
                Rectangle r = RemoveRect(i);
                if (_hoverPart == 2)
                    using (GraphicsPath p = Ui.Rounded(r, Ui.S(6f)))
                    using (SolidBrush b = new SolidBrush(Theme.Track))
                        g.FillPath(b, p);
                TextRenderer.DrawText(g, "\uE711", Ui.IconsSmall, r, _hoverPart == 2 ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            if (it.Previewing)
            {
                // The preview progress is a thin bar along the row bottom, with PreviewPos clamped
                // to 0 to 1 and a minimum width of 2 scaled pixels.
                float fill = (float)((Width - Ui.S(28)) * Math.Max(0, Math.Min(1, PreviewPos)));
                using (SolidBrush b = new SolidBrush(Theme.Accent))
                    g.FillRectangle(b, Ui.S(14), y + RowH - Ui.S(5), Math.Max(Ui.S(2), fill), Ui.S(2));
            }
        }

        private static string RelDir(AudioItem it)
        {
            // Joins the last folder name of Root with MainForm.RelativeDir. The trailing backslash
            // is trimmed so GetFileName returns that folder's name rather than an empty string.
            // For example, Root D:\Music\ with relative Rock gives Music\Rock.
            string rel = MainForm.RelativeDir(it);
            string top = Path.GetFileName(it.Root.TrimEnd('\\'));
            return string.IsNullOrEmpty(rel) ? top : top + "\\" + rel;
        }

        private void PaintStatus(Graphics g, AudioItem it, Rectangle r)
        {
            // All status text is right-aligned, single-line, and ellipsised inside the column.
            TextFormatFlags f = TextFormatFlags.Right | LineFlags;
            switch (it.State)
            {
                case ItemState.Probing:
                    PaintDots(g, r);
                    break;
                case ItemState.Queued:
                    TextRenderer.DrawText(g, "En cola", Ui.Small, r, Theme.Muted, f);
                    break;
                case ItemState.Working:
                    int barW = Ui.S(120), barH = Ui.S(6);
                    RectangleF bar = new RectangleF(r.Right - barW, r.Y + (r.Height - barH) / 2f, barW, barH);
                    using (GraphicsPath p = Ui.Rounded(bar, barH / 2f))
                    using (SolidBrush b = new SolidBrush(Theme.Track))
                        g.FillPath(b, p);
                    // A negative Progress means an unknown amount. A segment 30 percent of the
                    // bar's width then moves back and forth on a cosine curve, one full cycle
                    // every 50 ticks (2 seconds). It starts at the left at phase 0 and reaches the
                    // right at phase 25.
                    if (it.Progress < 0)
                    {
                        float seg = barW * 0.3f;
                        float ph = (_phase % 50) / 50f;
                        float x = bar.X + (barW - seg) * (0.5f - 0.5f * (float)Math.Cos(ph * Math.PI * 2));
                        using (GraphicsPath p = Ui.Rounded(new RectangleF(x, bar.Y, seg, barH), barH / 2f))
                        using (SolidBrush b = new SolidBrush(Theme.Accent))
                            g.FillPath(b, p);
                        TextRenderer.DrawText(g, "Procesando…", Ui.Small,
                            new Rectangle(r.X, r.Y, r.Width - barW - Ui.S(10), r.Height), Theme.Muted, f);
                    }
                    else
                    {
                        // The fill is drawn only when it is wider than 1 pixel. Once drawn, it is
                        // at least barH wide so the rounded ends fit. The percentage is floored,
                        // so 0.457 shows 45 %.
                        float fill = (float)(barW * it.Progress);
                        if (fill > 1)
                            using (GraphicsPath p = Ui.Rounded(new RectangleF(bar.X, bar.Y, Math.Max(barH, fill), barH), barH / 2f))
                            using (SolidBrush b = new SolidBrush(Theme.Accent))
                                g.FillPath(b, p);
                        TextRenderer.DrawText(g, Math.Floor(it.Progress * 100) + " %", Ui.Small,
                            new Rectangle(r.X, r.Y, r.Width - barW - Ui.S(10), r.Height), Theme.Muted, f);
                    }
                    break;
                case ItemState.Done:
                    string ext = Path.GetExtension(it.OutputPath ?? "").TrimStart('.').ToUpperInvariant();
                    // Outputs counted as multiple files show the image count, and other outputs
                    // show the upper-case output extension. Both then show the output size.
                    string t = it.OutputCount > 0
                        ? Fmt.Num(it.OutputCount, "#,0") + " imágenes · " + Fmt.Size(it.OutputSize)
                        : ext + " · " + Fmt.Size(it.OutputSize);
                    if (it.Size > 0 && it.OutputSize > 0)
                    {
                        // Size change relative to the source. For example, 1000 to 250 bytes gives
                        // -75 and shows (−75 %). Changes under 1 percent are left out.
                        double d = (it.OutputSize - it.Size) * 100.0 / it.Size;
                        if (Math.Abs(d) >= 1)
                            t += "  (" + (d < 0 ? "−" : "+") + Math.Abs(Math.Round(d)) + " %)";
                    }
                    Size ts = TextRenderer.MeasureText(t, Ui.Small);
                    TextRenderer.DrawText(g, t, Ui.Small, r, Theme.Muted, f);
                    // The icon sits just left of the measured text, and the text width is capped
                    // at the column width so the icon stays inside it.
                    TextRenderer.DrawText(g, "\uE73E", Ui.Icons,
                        new Rectangle(r.Right - Math.Min(ts.Width, r.Width) - Ui.S(24), r.Y, Ui.S(20), r.Height),
                        Theme.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    break;
                case ItemState.Skipped:
                    TextRenderer.DrawText(g, "Omitido (ya existía)", Ui.Small, r, Theme.Muted, f);
                    break;
                case ItemState.Error:
                    TextRenderer.DrawText(g, it.Message ?? "Error", Ui.Small, r, Theme.Error, f);
                    break;
            }
        }

        private void PaintDots(Graphics g, Rectangle r)
        {
            float s = Ui.S(5f), gap = Ui.S(5f);
            // Three dots aligned to the right of the status area. The bright dot moves one step
            // every 4 ticks: phase 0–3 lights dot 0, 4–7 dot 1, 8–11 dot 2, and then the cycle
            // repeats.
            float x = r.Right - (3 * s + 2 * gap), y = r.Y + (r.Height - s) / 2;
            for (int i = 0; i < 3; i++)
                using (SolidBrush b = new SolidBrush(Color.FromArgb((_phase / 4 + 3 - i) % 3 == 0 ? 255 : 90, Theme.Muted)))
                    g.FillEllipse(b, x + i * (s + gap), y, s, s);
        }
    }
}
