/*
 * Drives the main window end to end, from adding files to converting them. Each test makes media
 * with ffmpeg in a fresh temp folder and adds it with AddPaths. It then waits with Media.Settle
 * until probing ends, sets the audio or video options, and starts with ConvertOrStop. A second
 * Settle follows before the test checks item state and files on disk, so no item is still Probing,
 * Queued or Working when the asserts run. The PNG test sets the static Mode.Current and restores
 * Audio in a finally block, because every other test expects audio mode.
 */
using System.IO;
using System.Linq;
using QuaraLor;
using Xunit;

namespace QuaraLor.Tests
{
    public class ConvertJobTests
    {
        [Fact]
        public void Converts_to_mp3_within_its_limits_with_the_volume_levelled()
        {
            string dir = Media.Dir(), outDir = Path.Combine(dir, "out");
            using (MainForm f = Media.Window(outDir))
            {
                // A 96000 Hz, 6-channel, 2-second tone is beyond what MP3 takes, so the output
                // shows the cap to 48000 Hz and the downmix to 2 channels.
                f.AddPaths(new[] { Media.Tone(Path.Combine(dir, "surround.wav"), 96000, 6, 2) });
                Media.Settle(f);
                f.Audio.Format = OutFormat.Mp3;
                f.Audio.Normalize = true;
                f.ConvertOrStop();
                Media.Settle(f);

                AudioItem it = f.List.Items[0];
                string dst = Path.Combine(outDir, "surround.mp3");
                Assert.Equal(ItemState.Done, it.State);
                Assert.Equal(dst, it.OutputPath);
                // OutputSize must equal the real byte count of the written file, not an estimate.
                Assert.Equal(new FileInfo(dst).Length, it.OutputSize);
                AudioItem mp3 = Media.Probed(dst);
                Assert.Equal("mp3", mp3.Codec);
                Assert.Equal(48000, mp3.SampleRate);
                Assert.Equal(2, mp3.Channels);
                // Measured again, the output needs no more gain: it sits at the target.
                double? gain = Job.MeasureGain(new Tool(), new OutputSettings(), mp3, 0, 0, null);
                // Measuring the levelled file again gives a gain within 1 dB of zero, which shows
                // the first pass applied it; .Value would throw on the null that MeasureGain gives
                // for silence.
                Assert.InRange(gain.Value, -1, 1);
            }
        }

        [Fact]
        public void An_existing_destination_is_renamed_or_skipped_as_answered()
        {
            string dir = Media.Dir(), outDir = Path.Combine(dir, "out");
            // a.mp3 and "a (2).mp3" both exist, so renaming has to go on to "(3)"; b.mp3 exists so
            // that skipping can be seen to leave it untouched.
            Directory.CreateDirectory(outDir);
            File.WriteAllText(Path.Combine(outDir, "a.mp3"), "old a");
            File.WriteAllText(Path.Combine(outDir, "a (2).mp3"), "old a2");
            File.WriteAllText(Path.Combine(outDir, "b.mp3"), "old b");
            using (MainForm f = Media.Window(outDir))
            {
                f.AddPaths(new[] { Media.Tone(Path.Combine(dir, "a.wav")), Media.Tone(Path.Combine(dir, "b.wav")) });
                Media.Settle(f);
                // The timer is set before conversion starts and answers the dialogs in list order:
                // rename for a, skip for b.
                Media.Answer("Guardar con otro nombre", "Omitir");
                f.ConvertOrStop();
                Media.Settle(f);

                AudioItem a = f.List.Items[0], b = f.List.Items[1];
                Assert.Equal(ItemState.Done, a.State);
                // "(2)" is taken, so the first free number is 3, and the old a.mp3 keeps its text.
                Assert.Equal(Path.Combine(outDir, "a (3).mp3"), a.OutputPath);
                Assert.Equal("old a", File.ReadAllText(Path.Combine(outDir, "a.mp3")));
                Assert.Equal(ItemState.Skipped, b.State);
                Assert.Equal("old b", File.ReadAllText(Path.Combine(outDir, "b.mp3")));
            }
        }

        [Fact]
        public void Stop_cancels_the_running_job_and_returns_the_rest_to_ready()
        {
            string dir = Media.Dir(), outDir = Path.Combine(dir, "out");
            // A 1200-second mono tone at 8000 Hz with Opus and normalizing keeps the first job
            // running long enough to be stopped.
            string longTone = Media.Tone(Path.Combine(dir, "long.flac"), 8000, 1, 1200);
            using (MainForm f = Media.Window(outDir))
            {
                f.AddPaths(new[] { longTone, Media.Tone(Path.Combine(dir, "short.wav")) });
                Media.Settle(f);
                f.Audio.Format = OutFormat.Opus;
                f.Audio.Normalize = true;
                f.ConvertOrStop();
                AudioItem running = f.List.Items[0], queued = f.List.Items[1];
                // The second item is still Queued once the first is Working, so jobs run one at a
                // time.
                Media.Pump(() => running.State == ItemState.Working);
                Assert.Equal(ItemState.Queued, queued.State);
                // A second call to ConvertOrStop while work runs acts as Stop.
                f.ConvertOrStop();
                Media.Settle(f);

                // The stopped item ends as Error with "cancelado", the waiting one returns to
                // Ready, and no .dtpart file is left in the output folder.
                Assert.Equal(ItemState.Error, running.State);
                Assert.Equal("cancelado", running.Message);
                Assert.Equal(ItemState.Ready, queued.State);
                Assert.Empty(Directory.GetFiles(outDir, "*.dtpart"));
            }
        }

        [Fact]
        public void A_png_sequence_is_numbered_from_the_first_number_with_its_wav_beside()
        {
            string dir = Media.Dir(), outDir = Path.Combine(dir, "out");
            // A 2-second testsrc at 10 fps gives 20 frames, plus a sine track for the WAV.
            string clip = Media.Make(Path.Combine(dir, "clip.mkv"), "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10:duration=2",
                "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "mpeg4");
            using (MainForm f = Media.Window(outDir))
            {
                try
                {
                    Mode.Current = AppMode.Video;
                    f.Video.Format = VFormat.Png;
                    // Start = 1 makes the first frame 0001 rather than zero.
                    f.Video.Start = 1;
                    f.Video.Wav = true;
                    f.AddPaths(new[] { clip });
                    Media.Settle(f);
                    f.ConvertOrStop();
                    Media.Settle(f);

                    AudioItem it = f.List.Items[0];
                    // A sequence goes into a subfolder named after the source file.
                    string seq = Path.Combine(outDir, "clip");
                    Assert.Equal(ItemState.Done, it.State);
                    Assert.Equal(20, it.OutputCount);
                    // The names are clip.0001.png to clip.0020.png, with four-digit padding and
                    // sorted order.
                    Assert.Equal(Enumerable.Range(1, 20).Select(n => "clip." + n.ToString("0000") + ".png"),
                        Directory.GetFiles(seq, "*.png").Select(Path.GetFileName).OrderBy(n => n));
                    Assert.True(File.Exists(Path.Combine(seq, "clip.wav")));
                    // OutputSize counts every file in the folder, the frames and clip.wav
                    // together.
                    Assert.Equal(Directory.GetFiles(seq).Sum(p => new FileInfo(p).Length), it.OutputSize);
                }
                finally { Mode.Current = AppMode.Audio; }
            }
        }
    }
}
