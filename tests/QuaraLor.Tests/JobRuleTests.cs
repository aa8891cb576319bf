/*
 * Checks the rules inside a single job without the window. Gain generates a 3-second aevalsrc WAV,
 * probes it and calls Job.MeasureGain directly. Convert renders a 1-second FFV1 clip of the given
 * size and runs a VideoJob on it. SeqFiles is then checked against a folder of decoy names.
 */
using System.IO;
using System.Linq;
using QuaraLor;
using Xunit;

namespace QuaraLor.Tests
{
    public class JobRuleTests
    {
        private static double? Gain(string expr)
        {
            string wav = Media.Make(Path.Combine(Media.Dir(), "in.wav"), "-f", "lavfi", "-i", "aevalsrc=" + expr + ":s=44100:d=3");
            return Job.MeasureGain(new Tool(), new OutputSettings(), Media.Probed(wav), 0, 0, null);
        }

        [Fact]
        public void MeasureGain_reaches_the_target_but_never_passes_the_ceiling()
        {
            // A steady tone with its peak at -20 dB and its mean at -23 dB rises to the -16 dB target.
            Assert.InRange(Gain("0.1*sin(2*PI*440*t)").Value, 6.5, 7.5);
            // A loud click in quiet audio: the target would raise it, the -1 dB ceiling lowers it.
            double g = Gain("if(lt(t\\,0.05)\\,0.95*sin(2*PI*440*t)\\,0.01*sin(2*PI*440*t))").Value;
            // The click peaks at 0.95, about -0.45 dBFS, so the -1 dB ceiling allows about -0.55
            // dB.
            Assert.InRange(g, -0.7, -0.4);
            // Digital silence gets no gain at all.
            Assert.Null(Gain("0"));
        }

        private static AudioItem Convert(string size, VideoSettings s, string dst)
        {
            string clip = Media.Make(Path.Combine(Media.Dir(), "clip.mkv"), "-f", "lavfi", "-i", "testsrc=size=" + size + ":rate=5:duration=1", "-c:v", "ffv1");
            var job = new VideoJob(Media.Probed(clip), s);
            // A null result from Run is the success case here.
            Assert.Null(job.Run(dst));
            // For image-sequence formats dst is a folder, so the first frame in it is probed.
            return Media.Probed(s.Info.Sequence ? Directory.GetFiles(dst).First() : dst);
        }

        [Fact]
        public void Video_is_made_even_for_video_formats_and_only_ever_scaled_down()
        {
            string dir = Media.Dir();
            // An odd 161x121 source is cut to even 160x120 for AVI, while PNG frames keep the odd
            // size.
            AudioItem avi = Convert("161x121", new VideoSettings { Format = VFormat.Avi }, Path.Combine(dir, "odd.avi"));
            Assert.Equal(new[] { 160, 120 }, new[] { avi.Width, avi.Height });
            AudioItem png = Convert("161x121", new VideoSettings { Format = VFormat.Png }, Path.Combine(dir, "odd"));
            Assert.Equal(new[] { 161, 121 }, new[] { png.Width, png.Height });
            // Height 120 from a 240-high source halves both sides, 320x240 to 160x120; asking for
            // 480 leaves 320x240 unchanged.
            AudioItem small = Convert("320x240", new VideoSettings { Format = VFormat.Jpg, Height = 120 }, Path.Combine(dir, "small"));
            Assert.Equal(new[] { 160, 120 }, new[] { small.Width, small.Height });
            AudioItem kept = Convert("320x240", new VideoSettings { Format = VFormat.ProRes, Height = 480 }, Path.Combine(dir, "kept.mov"));
            Assert.Equal(new[] { 320, 240 }, new[] { kept.Width, kept.Height });
        }

        [Fact]
        public void SeqFiles_finds_only_the_numbered_frames_of_that_name()
        {
            string dir = Media.Dir();
            // The decoys cover a plain unnumbered name, another extension, "aab" (so "+" matches
            // only itself), a non-digit number and another name; the ".PNG" case shows the
            // extension match ignores case.
            foreach (string n in new[] { "a+b.0001.png", "a+b.0002.PNG", "a+b.png", "a+b.0001.jpg", "aab.0001.png", "a+b.x001.png", "other.0001.png" })
                File.WriteAllText(Path.Combine(dir, n), "");
            Assert.Equal(new[] { "a+b.0001.png", "a+b.0002.PNG" },
                VideoJob.SeqFiles(dir, "a+b", ".png").Select(Path.GetFileName).OrderBy(n => n));
            // A folder that does not exist yields an empty result, not an exception.
            Assert.Empty(VideoJob.SeqFiles(Path.Combine(dir, "missing"), "a+b", ".png"));
        }
    }
}
