using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace QuaraLor
{
    /// <summary>
    /// The main window: the mode, the list, the settings of the mode and the button that converts.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private static readonly string[] MediaExts =
        {
            ".wav", ".mp3", ".ogg", ".oga", ".opus", ".flac", ".aif", ".aiff", ".aifc", ".m4a", ".aac",
            ".wma", ".wv", ".ape", ".mka", ".ac3", ".amr", ".mp4", ".m4v", ".mov", ".avi", ".mkv",
            ".mxf", ".webm", ".wmv", ".mpg", ".mpeg", ".ts", ".mts", ".m2ts", ".3gp", ".flv", ".dv",
        };
        private static readonly int[] Bitrates = { 128, 192, 256, 320 };
        private static readonly int[] Rates = { 0, 44100, 48000, 96000 };
        private static readonly int[] Heights = { 0, 2160, 1080, 720, 480 };

        internal readonly OutputSettings Audio = new OutputSettings();
        internal readonly VideoSettings Video = new VideoSettings();
        internal readonly FileList List = new FileList { Dock = DockStyle.Fill };
        internal readonly ContextMenuStrip RowMenu = new ContextMenuStrip { Renderer = new ThemedMenuRenderer(), ShowImageMargin = false, Font = Ui.Body };

        private readonly Panel _top = new Panel { Dock = DockStyle.Top };
        private readonly Panel _side = new Panel { Dock = DockStyle.Right };
        private readonly Panel _audioBox = new Panel();
        private readonly Panel _videoBox = new Panel { Visible = false };
        private readonly Segmented _mode = new Segmented("Audio", "Video");
        private readonly Dropdown _bitrate = new Dropdown();
        private readonly Segmented _bits = new Segmented("16 bits", "24 bits");
        private readonly Segmented _start = new Segmented("0", "1");
        private readonly Note _outHeader = new Note(Ui.Small) { Upper = true };
        private readonly Note _outNote = new Note(Ui.Small);
        private readonly ToolButton _change = new ToolButton("\uE8B7", "Cambiar…");
        private readonly BigButton _go = new BigButton { Glyph = "\uE768" };

        private Note _startHeader;
        private string _outDir;

        private readonly object _lock = new object();
        private bool _running, _stop, _closeAfterStop;
        private IJob _job;

        private readonly Timer _previewTimer = new Timer { Interval = 100 };
        private AudioItem _previewItem;
        private Tool _previewTool;
        private string _previewFile;
        private SoundPlayer _player;
        private DateTime _previewStart;

        internal MainForm()
        {
            Text = "QuaraLor";
            AutoScaleMode = AutoScaleMode.None;
            Font = Ui.Body;
            ClientSize = new Size(Ui.S(1100), Ui.S(780));
            MinimumSize = new Size(Ui.S(820), Ui.S(760));
            StartPosition = FormStartPosition.CenterScreen;

            // The header: the name, the mode and the toolbar.
            _top.Height = Ui.S(64);
            var title = new Note(Ui.Title, false) { Location = new Point(Ui.S(20), Ui.S(18)), Size = new Size(Ui.S(130), Ui.S(30)) };
            title.SetText("QuaraLor");
            _mode.SetBounds(title.Right + Ui.S(12), Ui.S(14), Ui.S(180), _mode.Height);
            _mode.Changed += SetMode;
            var addFiles = new ToolButton("\uE8E5", "Añadir archivos");
            var addFolder = new ToolButton("\uE8B7", "Añadir carpeta");
            addFiles.Location = new Point(_mode.Right + Ui.S(28), Ui.S(15));
            addFolder.Location = new Point(addFiles.Right + Ui.S(8), Ui.S(15));
            addFiles.Click += delegate { PickFiles(); };
            addFolder.Click += delegate { PickFolder(); };
            _top.Controls.AddRange(new Control[] { title, _mode, addFiles, addFolder });

            // The list and what its rows and buttons ask for.
            List.AddFiles.Click += delegate { PickFiles(); };
            List.AddFolder.Click += delegate { PickFolder(); };
            List.RemoveRequested += Remove;
            List.PlayRequested += TogglePreview;
            List.OpenRequested += OpenResult;
            List.MenuRequested += ShowMenu;
            List.AllowDrop = true;
            List.DragEnter += (s, e) =>
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                e.Effect = DragDropEffects.Copy;
                List.DragActive = true;
            };
            List.DragLeave += delegate { List.DragActive = false; };
            List.DragDrop += (s, e) =>
            {
                List.DragActive = false;
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) AddPaths(paths);
            };

            // The settings, one set for each mode, built top-down.
            _side.Width = Ui.S(320);
            _audioBox.Width = _videoBox.Width = _side.Width;
            BuildAudio();
            BuildVideo();
            _outHeader.SetText("Carpeta de salida");
            _outNote.Height = Ui.Small.Height * 2;
            _change.Click += delegate { PickOutputDir(); };
            _go.SetText("Convertir");
            _go.Click += delegate { ConvertOrStop(); };
            _side.Controls.AddRange(new Control[] { _audioBox, _videoBox, _outHeader, _outNote, _change, _go });
            _side.Layout += delegate { PlaceFoot(); };
            OutputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Convertidos");

            // Docking runs from the last added, so the header spans the width and the list fills
            // what is left.
            Controls.Add(List);
            Controls.Add(_side);
            Controls.Add(_top);

            _previewTimer.Tick += delegate { PreviewTick(); };
            ApplyTheme();
            Theme.Changed += ApplyTheme;
        }

        protected override void Dispose(bool disposing)
        {
            Theme.Changed -= ApplyTheme;
            if (disposing) { _previewTimer.Dispose(); RowMenu.Dispose(); }
            base.Dispose(disposing);
        }

        internal string OutputDir
        {
            get { return _outDir; }
            set { _outDir = value; _outNote.SetText(value); }
        }

        /// <summary>
        /// The item's folder relative to the folder it was added with. Empty when it sits in that
        /// folder itself or came alone.
        /// </summary>
        public static string RelativeDir(AudioItem it)
        {
            if (it.Root == null) return "";
            string dir = Path.GetDirectoryName(it.Path);
            string root = it.Root.TrimEnd('\\', '/');
            return dir.Length > root.Length ? dir.Substring(root.Length + 1) : "";
        }

        private static Note Header(Control box, string text, ref int y)
        {
            var n = new Note(Ui.Small) { Upper = true, Height = Ui.Small.Height };
            n.SetText(text);
            y = Place(box, n, y, 6);
            return n;
        }

        /// <summary>
        /// Puts a control across the box at y and returns where the next one goes.
        /// </summary>
        private static int Place(Control box, Control c, int y, int gap)
        {
            int m = Ui.S(20);
            c.SetBounds(m, y, box.Width - m * 2, c.Height);
            box.Controls.Add(c);
            return c.Bottom + Ui.S(gap);
        }

        private void BuildAudio()
        {
            int y = Ui.S(20);
            var format = new Dropdown();
            format.SetItems(new[] { "WAV", "FLAC", "MP3", "OGG Vorbis", "Opus", "M4A (AAC)" }, (int)Audio.Format);
            format.Changed += i => { Audio.Format = (OutFormat)i; ShowQuality(); };
            Header(_audioBox, "Formato", ref y);
            y = Place(_audioBox, format, y, 18);

            Header(_audioBox, "Calidad", ref y);
            _bitrate.SetItems(Bitrates.Select(b => b + " kbps"), Array.IndexOf(Bitrates, Audio.Bitrate));
            _bitrate.Changed += i => Audio.Bitrate = Bitrates[i];
            _bits.Index = Audio.Bits == 24 ? 1 : 0;
            _bits.Changed += i => Audio.Bits = i == 1 ? 24 : 16;
            Place(_audioBox, _bits, y, 18);
            y = Place(_audioBox, _bitrate, y, 18);
            ShowQuality();

            var rate = new Dropdown();
            rate.SetItems(new[] { "Original", "44.100 Hz", "48.000 Hz", "96.000 Hz" });
            rate.Changed += i => Audio.SampleRate = Rates[i];
            Header(_audioBox, "Frecuencia", ref y);
            y = Place(_audioBox, rate, y, 18);

            // The index is the channel count, with 0 for the source's own.
            var channels = new Segmented("Original", "Mono", "Estéreo");
            channels.Changed += i => Audio.Channels = i;
            Header(_audioBox, "Canales", ref y);
            y = Place(_audioBox, channels, y, 18);

            Header(_audioBox, "Extras", ref y);
            var normalize = new CheckRow("Igualar el volumen", "Todos a un nivel parecido, sin saturar");
            var trim = new CheckRow("Quitar silencios", "Al principio y al final");
            var fadeIn = new CheckRow("Entrada suave", "Sube el volumen en 1 s");
            var fadeOut = new CheckRow("Salida suave", "Baja el volumen en los últimos 3 s");
            normalize.Changed += () => Audio.Normalize = normalize.Checked;
            trim.Changed += () => Audio.TrimSilence = trim.Checked;
            fadeIn.Changed += () => Audio.FadeIn = fadeIn.Checked;
            fadeOut.Changed += () => Audio.FadeOut = fadeOut.Checked;
            foreach (CheckRow row in new[] { normalize, trim, fadeIn, fadeOut }) y = Place(_audioBox, row, y, 2);
            _audioBox.Height = y;
        }

        private void BuildVideo()
        {
            int y = Ui.S(20);
            var format = new Dropdown();
            format.SetItems(new[] { "Secuencia JPG", "Secuencia PNG", "AVI sin compresión", "MP4 (H.264)", "ProRes (MOV)" }, (int)Video.Format);
            format.Changed += i => { Video.Format = (VFormat)i; ShowStart(); };
            Header(_videoBox, "Formato", ref y);
            y = Place(_videoBox, format, y, 18);

            var height = new Dropdown();
            height.SetItems(Heights.Select(h => h == 0 ? "Original" : h + " px"));
            height.Changed += i => Video.Height = Heights[i];
            Header(_videoBox, "Altura", ref y);
            y = Place(_videoBox, height, y, 18);

            var wav = new CheckRow("Audio aparte en WAV", "Junto a la secuencia o al AVI");
            wav.Changed += () => Video.Wav = wav.Checked;
            y = Place(_videoBox, wav, y, 18);

            _startHeader = Header(_videoBox, "Primer número", ref y);
            _start.Index = Video.Start;
            _start.Changed += i => Video.Start = i;
            y = Place(_videoBox, _start, y, 18);
            ShowStart();
            _videoBox.Height = y;
        }

        /// <summary>
        /// Lossy formats take a bitrate, lossless ones a bit depth.
        /// </summary>
        private void ShowQuality()
        {
            _bits.Visible = Audio.Info.Lossless;
            _bitrate.Visible = !Audio.Info.Lossless;
        }

        private void ShowStart()
        {
            _startHeader.Visible = _start.Visible = Video.Info.Sequence;
        }

        private void PlaceFoot()
        {
            int m = Ui.S(20), w = _side.Width - m * 2;
            _go.SetBounds(m, _side.Height - m - _go.Height, w, _go.Height);
            _change.Location = new Point(m, _go.Top - Ui.S(20) - _change.Height);
            _outNote.SetBounds(m, _change.Top - Ui.S(8) - _outNote.Height, w, _outNote.Height);
            _outHeader.SetBounds(m, _outNote.Top - Ui.S(6) - Ui.Small.Height, w, Ui.Small.Height);
        }

        private void ApplyTheme()
        {
            BackColor = _top.BackColor = Theme.Bg;
            _side.BackColor = _audioBox.BackColor = _videoBox.BackColor = Theme.Panel;
            if (IsHandleCreated) Theme.ApplyTitleBar(this);
            Invalidate(true);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.ApplyTitleBar(this);
        }

        private void SetMode(int i)
        {
            StopPreview();
            Mode.Current = (AppMode)i;
            _audioBox.Visible = !Mode.Video;
            _videoBox.Visible = Mode.Video;
            List.Changed();
        }

        /// <summary>
        /// Hands work from a background thread to the window's thread. Nothing happens once the
        /// window is gone.
        /// </summary>
        private void Post(Action a)
        {
            try { BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        private void PickFiles()
        {
            string exts = string.Join(";", MediaExts.Select(x => "*" + x));
            using (var d = new OpenFileDialog { Multiselect = true, Title = "Añadir archivos", Filter = "Audio y video|" + exts + "|Todos los archivos|*.*" })
                if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames);
        }

        private void PickFolder()
        {
            using (var d = new FolderBrowserDialog { Description = "Se añaden todos sus archivos de audio y video, también los de las subcarpetas." })
                if (d.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { d.SelectedPath });
        }

        private void PickOutputDir()
        {
            using (var d = new FolderBrowserDialog { Description = "Carpeta donde se guardan los archivos convertidos.", SelectedPath = OutputDir })
                if (d.ShowDialog(this) == DialogResult.OK) OutputDir = d.SelectedPath;
        }

        /// <summary>
        /// Adds files, and the audio and video files under folders, that are not on the list yet,
        /// then probes them on a background thread.
        /// </summary>
        internal void AddPaths(IEnumerable<string> paths)
        {
            var known = new HashSet<string>(List.Items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
            var added = new List<AudioItem>();
            foreach (string p in paths)
            {
                bool folder = Directory.Exists(p);
                IEnumerable<string> files = folder
                    ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)
                        .Where(f => MediaExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    : new[] { p };
                foreach (string f in files)
                    if (known.Add(f)) added.Add(new AudioItem { Path = f, Root = folder ? p : null, State = ItemState.Probing });
            }
            if (added.Count == 0) return;
            List.Items.AddRange(added);
            List.Changed();
            new Thread(() =>
            {
                foreach (AudioItem it in added)
                {
                    try { Prober.Probe(it); }
                    catch (Exception ex) { it.Message = ex.Message; it.State = ItemState.Error; }
                    Post(List.Changed);
                }
            }) { IsBackground = true }.Start();
        }

        internal void Remove(AudioItem it)
        {
            if (_running) return;
            if (it == _previewItem) StopPreview();
            List.Items.Remove(it);
            List.Changed();
        }

        internal void OpenResult(AudioItem it)
        {
            if (it.State != ItemState.Done) return;
            using (Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + it.OutputPath + "\"") { UseShellExecute = false })) { }
        }

        private void ShowMenu(AudioItem it, Point at)
        {
            RowMenu.Items.Clear();
            if (!Mode.Video) RowMenu.Items.Add(it.Previewing ? "Parar" : "Escuchar", null, delegate { TogglePreview(it); });
            if (it.State == ItemState.Done) RowMenu.Items.Add("Abrir carpeta", null, delegate { OpenResult(it); });
            if (!_running) RowMenu.Items.Add("Quitar de la lista", null, delegate { Remove(it); });
            if (RowMenu.Items.Count > 0) RowMenu.Show(List, at);
        }

        /// <summary>
        /// Starts a preview of the item, or stops it when it is the one playing.
        /// </summary>
        internal void TogglePreview(AudioItem it)
        {
            bool same = it == _previewItem;
            StopPreview();
            // The list draws probing rows, and failed rows without audio, as not playable.
            if (same || it.State == ItemState.Probing || it.State == ItemState.Error && it.Codec == null) return;
            var tool = new Tool();
            _previewTool = tool;
            _previewItem = it;
            it.Previewing = true;
            List.Changed();
            new Thread(() =>
            {
                string file = null, err = null;
                try { file = Job.RenderPreview(tool, it, Audio); }
                catch (Exception ex) { err = ex.Message; }
                Post(() => PreviewReady(tool, file, err));
            }) { IsBackground = true }.Start();
        }

        private void PreviewReady(Tool tool, string file, string err)
        {
            // A preview stopped or replaced while it rendered leaves nothing behind.
            if (tool != _previewTool)
            {
                if (file != null) File.Delete(file);
                return;
            }
            if (err != null)
            {
                StopPreview();
                InfoDialog.Show(this, "No se pudo escuchar", err);
                return;
            }
            _previewFile = file;
            _player = new SoundPlayer(file);
            _player.Play();
            _previewStart = DateTime.Now;
            _previewTimer.Start();
        }

        private void PreviewTick()
        {
            double pos = _previewItem.Duration > 0 ? (DateTime.Now - _previewStart).TotalSeconds / _previewItem.Duration : 1;
            if (pos >= 1) { StopPreview(); return; }
            List.PreviewPos = pos;
            List.Invalidate();
        }

        private void StopPreview()
        {
            if (_previewTool != null) _previewTool.Kill();
            _previewTool = null;
            _previewTimer.Stop();
            if (_player != null) { _player.Stop(); _player.Dispose(); _player = null; }
            if (_previewFile != null) { File.Delete(_previewFile); _previewFile = null; }
            if (_previewItem != null) { _previewItem.Previewing = false; _previewItem = null; }
            List.PreviewPos = 0;
            List.Changed();
        }

        /// <summary>
        /// Where an item goes: the output folder, then for an item added with a folder that
        /// folder's name and the item's subfolders, then its name. A sequence's path is a folder.
        /// </summary>
        private string Destination(AudioItem it, FormatInfo info, string suffix)
        {
            string dir = OutputDir;
            if (it.Root != null) dir = Path.Combine(dir, Path.GetFileName(it.Root.TrimEnd('\\', '/')), RelativeDir(it));
            string name = Path.GetFileNameWithoutExtension(it.Path) + suffix;
            return Path.Combine(dir, info.Sequence ? name : name + info.Ext);
        }

        private bool Exists(string dst, AudioItem it, bool video)
        {
            return video ? VideoJob.OutputExists(dst, it, Video) : File.Exists(dst);
        }

        /// <summary>
        /// The BigButton: converts what the mode converts, or stops a conversion that runs.
        /// </summary>
        internal void ConvertOrStop()
        {
            if (_running) { Stop(); return; }
            StopPreview();
            bool video = Mode.Video;
            FormatInfo info = video ? Video.Info : Audio.Info;
            List<AudioItem> queue = List.Items.Where(it => (video ? it.VCodec : it.Codec) != null && it.State != ItemState.Probing).ToList();
            var dsts = queue.ToDictionary(it => it, it => Destination(it, info, ""));

            // Every existing destination is answered before anything runs.
            var skipped = new List<AudioItem>();
            List<AudioItem> conflicts = queue.Where(it => Exists(dsts[it], it, video)).ToList();
            int left = conflicts.Count;
            ConflictChoice? all = null;
            foreach (AudioItem it in conflicts)
            {
                left--;
                ConflictChoice c;
                if (all.HasValue) c = all.Value;
                else
                    using (var d = new ConflictDialog(dsts[it], left))
                    {
                        d.ShowDialog(this);
                        c = d.Choice;
                        if (d.ApplyToAll) all = c;
                    }
                if (c == ConflictChoice.Cancel) return;
                if (c == ConflictChoice.Skip) skipped.Add(it);
                if (c == ConflictChoice.Rename)
                    for (int n = 2; Exists(dsts[it], it, video); n++) dsts[it] = Destination(it, info, " (" + n + ")");
            }
            foreach (AudioItem it in skipped) { it.State = ItemState.Skipped; queue.Remove(it); }
            foreach (AudioItem it in queue) { it.State = ItemState.Queued; it.Progress = 0; }

            SetRunning(true);
            new Thread(() => RunQueue(queue, dsts, video)) { IsBackground = true }.Start();
        }

        private void RunQueue(List<AudioItem> queue, Dictionary<AudioItem, string> dsts, bool video)
        {
            foreach (AudioItem it in queue)
            {
                IJob job = video ? (IJob)new VideoJob(it, Video) : new Job(it, Audio);
                lock (_lock)
                {
                    if (_stop) break;
                    _job = job;
                }
                it.State = ItemState.Working;
                job.Progress = p => { it.Progress = p; Post(List.Changed); };
                Post(() => { List.ScrollTo(it); List.Changed(); });
                string dst = dsts[it];
                string err = job.Run(dst);
                var vj = job as VideoJob;
                if (err == null)
                {
                    it.OutputPath = dst;
                    it.OutputSize = vj != null ? vj.OutSize : new FileInfo(dst).Length;
                    it.OutputCount = vj != null ? vj.OutCount : 0;
                    it.State = ItemState.Done;
                }
                else
                {
                    it.Message = err;
                    it.State = ItemState.Error;
                }
                Post(List.Changed);
            }
            Post(Finished);
        }

        private void Stop()
        {
            lock (_lock)
            {
                _stop = true;
                if (_job != null) _job.Cancel();
            }
        }

        private void Finished()
        {
            lock (_lock)
            {
                _job = null;
                _stop = false;
            }
            foreach (AudioItem it in List.Items)
                if (it.State == ItemState.Queued) it.State = ItemState.Ready;
            SetRunning(false);
            if (_closeAfterStop) Close();
        }

        private void SetRunning(bool on)
        {
            _running = on;
            List.Busy = on;
            _mode.Enabled = _audioBox.Enabled = _videoBox.Enabled = _change.Enabled = !on;
            _go.Danger = on;
            _go.Glyph = on ? "\uE71A" : "\uE768";
            _go.SetText(on ? "Detener" : "Convertir");
            List.Changed();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_running)
            {
                // The window closes once the running job has stopped.
                e.Cancel = true;
                if (!_closeAfterStop && InfoDialog.Show(this, "¿Detener la conversión?",
                        "Todavía se están convirtiendo archivos. Si cierras ahora, el archivo en curso queda sin terminar.", "Detener", "Seguir"))
                {
                    _closeAfterStop = true;
                    Stop();
                }
            }
            else StopPreview();
            base.OnFormClosing(e);
        }
    }
}
