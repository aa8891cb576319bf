using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QuaraLor;
using Xunit;

// The window tests share the static Mode and one screen, so nothing runs side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraLor.Tests
{
    /// <summary>
    /// Media made with ffmpeg at test time, and the WinForms loop pumped while the window's
    /// background work hands results back.
    /// </summary>
    internal static class Media
    {
        public static string Dir()
        {
            string d = Path.Combine(Path.GetTempPath(), "quaralor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs ffmpeg with the lavfi inputs and options given, writing path.</summary>
        public static string Make(string path, params string[] args)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string err;
            int code = new Tool().Run(Engine.FFmpeg, new[] { "-v", "error", "-y" }.Concat(args).Concat(new[] { path }), out _, out err);
            Assert.True(code == 0, err);
            return path;
        }

        public static string Tone(string path, int rate = 44100, int channels = 2, double seconds = 1)
        {
            return Make(path, "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=" + rate + ":duration=" + seconds, "-ac", channels.ToString());
        }

        public static AudioItem Probed(string path)
        {
            var it = new AudioItem { Path = path };
            Prober.Probe(it);
            Assert.Equal(ItemState.Ready, it.State);
            return it;
        }

        public static MainForm Window(string outDir)
        {
            Mode.Current = AppMode.Audio;
            var f = new MainForm { OutputDir = outDir };
            f.Show();
            return f;
        }

        public static void Pump(Func<bool> until, int seconds = 60)
        {
            var sw = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Pumps until no item is probing or waiting to be converted.</summary>
        public static void Settle(MainForm f)
        {
            Pump(() => f.List.Items.All(i => i.State != ItemState.Probing && i.State != ItemState.Queued && i.State != ItemState.Working));
            Application.DoEvents();
        }

        /// <summary>A left click as the mouse gives it: press, then release inside.</summary>
        public static void Click(Control c)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0);
            foreach (string m in new[] { "OnMouseDown", "OnMouseUp" })
                typeof(Control).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        /// <summary>Answers each ConflictDialog that opens with the next button text.</summary>
        public static void Answer(params string[] buttons)
        {
            int next = 0;
            Form last = null;
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                Form d = Application.OpenForms.OfType<ConflictDialog>().FirstOrDefault(x => x.Visible && x != last);
                if (d == null) return;
                last = d;
                Click(d.Controls.OfType<TextButton>().First(b => b.Text == buttons[next]));
                if (++next == buttons.Length) t.Dispose();
            };
            t.Start();
        }
    }
}
