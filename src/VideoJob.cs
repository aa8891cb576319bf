/*
 * Converts the first video stream of one item with FFmpeg, either into numbered images in a folder
 * or into a single AVI, MP4 or MOV file. Single files are written to a ".dtpart" path and renamed
 * onto the target only after FFmpeg succeeds. Progress comes from FFmpeg's out_time_us lines
 * divided by the item's duration. An optional second run writes the audio as WAV beside a sequence
 * or an AVI. Cancel kills the running tool, and Run then reports cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaraLor
{
    internal sealed class VideoJob : IJob
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly AudioItem _it;
        private readonly VideoSettings _s;
        /// <summary>
        /// Runs each FFmpeg process in turn. Cancel and the Killed checks in Run both go through
        /// it.
        /// </summary>
        private readonly Tool _tool = new Tool();

        public Action<double> Progress { get; set; }
        /// <summary>
        /// OutSize and OutCount are filled in by Run after a successful conversion.
        /// </summary>
        public long OutSize;
        public int OutCount;

        public VideoJob(AudioItem it, VideoSettings s) { _it = it; _s = s; }
        public void Cancel() { _tool.Kill(); }

        public static string SeqBase(AudioItem it) { return Path.GetFileNameWithoutExtension(it.Path); }

        /// <summary>
        /// Matches names like base.0001.png, ignoring case. The base name and extension are
        /// escaped, so dots and other symbols in them are matched literally. A missing folder gives
        /// an empty list.
        /// </summary>
        public static List<string> SeqFiles(string dir, string baseName, string ext)
        {
            if (!Directory.Exists(dir)) return new List<string>();
            var re = new Regex("^" + Regex.Escape(baseName) + @"\.\d+" + Regex.Escape(ext) + "$",
                               RegexOptions.IgnoreCase);
            return Directory.GetFiles(dir).Where(f => re.IsMatch(Path.GetFileName(f))).ToList();
        }

        public static bool OutputExists(string dst, AudioItem it, VideoSettings s)
        {
            // For a sequence, dst is the folder, and any matching numbered file counts as existing
            // output.
            return s.Info.Sequence ? SeqFiles(dst, SeqBase(it), s.Info.Ext).Count > 0 : File.Exists(dst);
        }

        private List<string> VideoFilters()
        {
            var f = new List<string>();
            bool even = _s.Format != VFormat.Jpg && _s.Format != VFormat.Png;
            // Scales down only; a source no taller than the target keeps its size. Width -2 keeps
            // the aspect ratio and rounds the width to an even number.
            if (_s.Height > 0 && _it.Height > _s.Height)
                f.Add("scale=-2:" + _s.Height.ToString() + ":flags=lanczos");
            else if (even && (_it.Width % 2 == 1 || _it.Height % 2 == 1))
                f.Add("scale=trunc(iw/2)*2:trunc(ih/2)*2");
            return f;
        }

        private static int Kbps(AudioItem it, VideoSettings s)
        {
            // The height after any downscale, with the width scaled to match. For example,
            // 1920×1080 with target 720 gives 1280×720.
            int h = s.Height > 0 && it.Height > s.Height ? s.Height : it.Height;
            int w = it.Height > 0 ? it.Width * h / it.Height : it.Width;
            double fps = it.Fps > 0 ? it.Fps : 30;
            double rate = Math.Max(1, w) * Math.Max(1, h) * fps * 0.11;
            // Bits per second = pixels × fps × 0.11, returned in kbps and clamped to 1500–50000.
            // For example, 1920×1080 at 30 fps gives 6842. A missing fps counts as 30.
            return (int)Math.Max(1500, Math.Min(50000, rate / 1000));
        }

        public string Run(string dst)
        {
            var fmt = _s.Info;
            // Sequences write straight into the dst folder, so they have no temporary file.
            string tmp = fmt.Sequence ? null : dst + ".dtpart";
            string baseName = SeqBase(_it);
            // Records whether this run created the folder, so Cleanup can remove it again when it
            // is left empty.
            bool madeDir = false;
            try
            {
                string parent = fmt.Sequence ? dst : Path.GetDirectoryName(dst);
                if (!Directory.Exists(parent)) { Directory.CreateDirectory(parent); madeDir = true; }
                if (fmt.Sequence)
                    foreach (var old in SeqFiles(dst, baseName, fmt.Ext)) File.Delete(old);

                var a = new List<string>
                {
                    "-hide_banner", "-nostdin", "-nostats", "-v", "error", "-y",
                    "-i", _it.Path, "-map", "0:v:0",
                };
                var f = VideoFilters();
                if (f.Count > 0) { a.Add("-vf"); a.Add(string.Join(",", f)); }
                // Forces a constant frame rate at the source's own rate text, so frames are
                // neither dropped nor duplicated unevenly.
                if (!string.IsNullOrEmpty(_it.FpsText)) { a.Add("-fps_mode"); a.Add("cfr"); a.Add("-r"); a.Add(_it.FpsText); }

                switch (_s.Format)
                {
                    case VFormat.Jpg:
                        a.AddRange(new[] { "-an", "-c:v", "mjpeg", "-q:v", "2",
                            "-start_number", _s.Start.ToString(Inv), "-f", "image2",
                            Path.Combine(dst, baseName.Replace("%", "%%") + ".%04d.jpg") });
                        break;
                    case VFormat.Png:
                        a.AddRange(new[] { "-an", "-c:v", "png",
                            "-pix_fmt", _it.Alpha ? "rgba" : "rgb24",
                            "-start_number", _s.Start.ToString(Inv), "-f", "image2",
                            Path.Combine(dst, baseName.Replace("%", "%%") + ".%04d.png") });
                        break;
                    case VFormat.Avi:
                        a.AddRange(new[] { "-an", "-c:v", "rawvideo", "-pix_fmt", "yuv420p", "-vtag", "IYUV", "-f", "avi", tmp });
                        break;
                    case VFormat.Mp4:
                        // The "?" makes the audio map optional, so sources without audio still
                        // convert.
                        a.AddRange(new[] { "-map", "0:a:0?", "-c:v", "h264_mf", "-b:v",
                            Kbps(_it, _s).ToString() + "k", "-pix_fmt", "nv12",
                            "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", "-f", "mp4", tmp });
                        break;
                    default:
                        a.AddRange(new[] { "-map", "0:a:0?", "-c:v", "prores_ks", "-profile:v", "0",
                            "-pix_fmt", "yuv422p10le", "-vendor", "apl0", "-c:a", "pcm_s16le", "-f", "mov", tmp });
                        break;
                }
                // Inserts the progress option before the last argument, the output path, because
                // FFmpeg applies options to the output that follows them.
                a.InsertRange(a.Count - 1, new[] { "-progress", "pipe:1" });

                // The WAV pass runs only if the probe found an audio codec. The video pass then
                // reports up to 0.9, and the WAV pass ends at 1.
                bool wav = _s.Wav && (fmt.Sequence || _s.Format == VFormat.Avi) && _it.Codec != null;
                double share = wav ? 0.9 : 1;
                string err;
                int code = _tool.Run(Engine.FFmpeg, a, out _, out err, p => ReportTime(p, _it.Duration,
                    v => { if (Progress != null) Progress(v * share); }));

                // Cleanup only acts on sequences. A partial single file is removed by the finally
                // block instead.
                if (_tool.Killed) { Cleanup(dst, baseName, madeDir); return "cancelado"; }
                if (code != 0) { Cleanup(dst, baseName, madeDir); return ErrorText(err); }

                if (fmt.Sequence)
                {
                    var files = SeqFiles(dst, baseName, fmt.Ext);
                    // FFmpeg can exit with code 0 and still write nothing, so the output is
                    // checked as well.
                    if (files.Count == 0) return "no se generó ninguna imagen";
                    OutCount = files.Count;
                    OutSize = files.Sum(fl => new FileInfo(fl).Length);
                }
                else
                {
                    if (!File.Exists(tmp) || new FileInfo(tmp).Length == 0) return "no se generó ningún archivo";
                    // The existing target is deleted first, because File.Move throws if the
                    // destination exists.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                    OutSize = new FileInfo(dst).Length;
                }

                if (wav)
                {
                    string w = fmt.Sequence ? Path.Combine(dst, baseName + ".wav") : Path.ChangeExtension(dst, ".wav");
                    var wa = new List<string>
                    {
                        "-hide_banner", "-nostdin", "-nostats", "-v", "error", "-y",
                        "-i", _it.Path, "-map", "0:a:0", "-vn", "-c:a", "pcm_s16le", "-f", "wav", w,
                    };
                    // A failed WAV pass does not fail the job. It only adds the WAV's size when
                    // the file was written.
                    if (_tool.Run(Engine.FFmpeg, wa, out _, out _, null) == 0 && File.Exists(w))
                        OutSize += new FileInfo(w).Length;
                    if (Progress != null) Progress(1);
                }
                return null;
            }
            catch (Exception ex) { return _tool.Killed ? "cancelado" : ex.Message; }
            finally { try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        private void Cleanup(string dst, string baseName, bool madeDir)
        {
            if (!_s.Info.Sequence) return;
            try
            {
                foreach (var f in SeqFiles(dst, baseName, _s.Info.Ext)) File.Delete(f);
                // Removes the folder only if this run created it and nothing else is in it.
                if (madeDir && Directory.Exists(dst) && !Directory.EnumerateFileSystemEntries(dst).Any())
                    Directory.Delete(dst);
            }
            catch { }
        }

        private static string ErrorText(string err)
        {
            // Errors that mention the Windows H.264 encoder get a plain hint to try another
            // format. Other errors go through Tool.LastError.
            if (err.Contains("h264_mf") || err.Contains("MFT"))
                return "Windows no pudo crear el MP4 en este equipo; prueba con ProRes o con una secuencia";
            return Tool.LastError(err);
        }

        private static void ReportTime(string line, double duration, Action<double> progress)
        {
            if (progress == null || duration <= 0 || !line.StartsWith("out_time_us=")) return;
            long us;
            // Skips the 12-character key, then converts microseconds to a fraction of the
            // duration. For example, 15000000 over 60 s gives 0.25. The result is capped at 1, and
            // negative times are ignored.
            if (long.TryParse(line.Substring(12), out us) && us >= 0)
                progress(Math.Min(1, us / 1000000.0 / duration));
        }
    }
}
