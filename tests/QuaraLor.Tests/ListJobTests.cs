/*
 * Exercises the list side of the window: probing added files, expanding folders, removing rows,
 * preview playback, opening results and the row menu. Each test opens a window with Media.Window.
 * It then pumps with Settle or Pump so that background probes and playback report back on the UI
 * thread before the asserts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QuaraLor;
using Xunit;

namespace QuaraLor.Tests
{
    public class ListJobTests
    {
        [Fact]
        public void Added_files_are_probed_into_details_or_an_error()
        {
            string dir = Media.Dir();
            string wav = Media.Tone(Path.Combine(dir, "tone.wav"));
            string txt = Path.Combine(dir, "notes.txt");
            File.WriteAllText(txt, "no es audio\n");
            using (MainForm f = Media.Window(dir))
            {
                // The same WAV is added twice but listed once; the text file still gets a row,
                // which probing turns into an Error.
                f.AddPaths(new[] { wav, txt, wav });
                Assert.Equal(2, f.List.Items.Count);
                Media.Settle(f);
                AudioItem tone = f.List.Items[0], notes = f.List.Items[1];
                Assert.Equal(ItemState.Ready, tone.State);
                // Details shows the codec in capitals, the rate with a decimal comma, "Estéreo"
                // for 2 channels, the duration as m:ss and the size through Fmt.Size, joined by "
                // · ".
                Assert.Equal("PCM_S16LE · 44,1 kHz · Estéreo · 0:01 · " + Fmt.Size(tone.Size), tone.Details());
                Assert.Equal(ItemState.Error, notes.State);
                Assert.False(string.IsNullOrEmpty(notes.Message));
            }
        }

        [Fact]
        public void An_added_folder_brings_its_media_from_every_subfolder_in_order()
        {
            // The non-ASCII folder name checks that such paths work.
            string root = Path.Combine(Media.Dir(), "Sesión");
            Media.Tone(Path.Combine(root, "sub", "b.wav"));
            Media.Tone(Path.Combine(root, "a.wav"));
            File.WriteAllText(Path.Combine(root, "notes.txt"), "no es audio\n");
            using (MainForm f = Media.Window(root))
            {
                f.AddPaths(new[] { root });
                // Adding the same folder again adds no duplicates.
                f.AddPaths(new[] { root });
                // The root's own files come before those in subfolders, and notes.txt is left out
                // as not media.
                Assert.Equal(new[] { "a.wav", "b.wav" }, f.List.Items.Select(i => i.Name));
                Assert.All(f.List.Items, i => Assert.Equal(root, i.Root));
                // Root is the added folder for every item, and RelativeDir is empty for the root
                // itself and "sub" below it.
                Assert.Equal(new[] { "", "sub" }, f.List.Items.Select(MainForm.RelativeDir));
                Media.Settle(f);
                Assert.All(f.List.Items, i => Assert.Equal(ItemState.Ready, i.State));
            }
        }

        [Fact]
        public void Remove_takes_the_item_off_the_list()
        {
            string dir = Media.Dir();
            using (MainForm f = Media.Window(dir))
            {
                f.AddPaths(new[] { Media.Tone(Path.Combine(dir, "a.wav")), Media.Tone(Path.Combine(dir, "b.wav")) });
                Media.Settle(f);
                f.Remove(f.List.Items[0]);
                Assert.Equal("b.wav", f.List.Items.Single().Name);
            }
        }

        [Fact]
        public void A_preview_plays_at_most_two_channels_and_is_deleted_on_stop()
        {
            string dir = Media.Dir();
            using (MainForm f = Media.Window(dir))
            {
                f.AddPaths(new[] { Media.Tone(Path.Combine(dir, "surround.wav"), 48000, 6, 5) });
                Media.Settle(f);
                AudioItem it = f.List.Items[0];
                // A snapshot of the existing preview files lets the test single out the one this
                // preview creates.
                string[] before = Directory.GetFiles(Path.GetTempPath(), "QuaraLor-preview-*.wav");
                f.TogglePreview(it);
                Assert.True(it.Previewing);
                // Waits until playback has moved, so the temp file has surely been written.
                Media.Pump(() => f.List.PreviewPos > 0);
                string preview = Directory.GetFiles(Path.GetTempPath(), "QuaraLor-preview-*.wav").Except(before).Single();
                AudioItem played = Media.Probed(preview);
                // The 6-channel source is played as 2-channel 16-bit PCM.
                Assert.Equal(2, played.Channels);
                Assert.Equal("pcm_s16le", played.Codec);
                f.TogglePreview(it);
                Assert.False(it.Previewing);
                Assert.False(File.Exists(preview));
            }
        }
    

        [Fact]
        public void Opening_a_converted_row_asks_explorer_to_show_its_output()
        {
            string dir = Media.Dir(), asked = Path.Combine(dir, "asked.txt");
            string explorer = Path.Combine(dir, "explorer.exe");
            // A fake explorer.exe shell script, put first on PATH, appends its arguments to
            // asked.txt; the finally block puts PATH back.
            File.WriteAllText(explorer, "#!/bin/sh\necho \"$@\" >> '" + asked + "'\n");
            Process.Start("chmod", "+x " + explorer).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            try
            {
                using (MainForm f = Media.Window(dir))
                {
                    var it = new AudioItem { Path = Path.Combine(dir, "a.wav"), State = ItemState.Ready, OutputPath = Path.Combine(dir, "out", "a.mp3") };
                    // The row is only Ready here, so nothing must open; the second call, once
                    // Done, must open.
                    f.OpenResult(it);
                    it.State = ItemState.Done;
                    f.OpenResult(it);
                    Media.Pump(() => File.Exists(asked) && new FileInfo(asked).Length > 0);
                    // The pause gives any extra launch time to write, so exactly one "/select,"
                    // line proves the Ready call did nothing.
                    Thread.Sleep(300);
                    Assert.Equal(new[] { "/select," + it.OutputPath }, File.ReadAllLines(asked));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void The_row_menu_offers_what_the_row_allows_and_does_it()
        {
            string dir = Media.Dir();
            using (MainForm f = Media.Window(dir))
            {
                f.AddPaths(new[] { Media.Tone(Path.Combine(dir, "a.wav")) });
                Media.Settle(f);
                AudioItem it = f.List.Items[0];
                // A right button release at (200, 10) is sent through the protected OnMouseUp, and
                // the menu content shows it lands on the only row.
                f.List.GetType().GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f.List, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 200, 10, 0) });
                // A converted-ready row offers only listening and removing.
                Assert.Equal(new[] { "Escuchar", "Quitar de la lista" }, f.RowMenu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                f.RowMenu.Items[1].PerformClick();
                Assert.Empty(f.List.Items);
            }
        }
    }
}
