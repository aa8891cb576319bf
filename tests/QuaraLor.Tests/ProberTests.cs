/*
 * Checks Prober.Probe on files made with ffmpeg. It reads the audio and video details of a
 * Matroska clip and treats an MP3's attached picture as no video. A text file comes back as an
 * Error item with a readable message.
 */
using System.IO;
using QuaraLor;
using Xunit;

namespace QuaraLor.Tests
{
    public class ProberTests
    {
        [Fact]
        public void Probe_reads_the_audio_and_video_streams()
        {
            // FLAC audio at 48000 Hz in stereo with MPEG-4 video at 320x240, 25 fps, for 2
            // seconds.
            string clip = Media.Make(Path.Combine(Media.Dir(), "clip.mkv"),
                "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2",
                "-f", "lavfi", "-i", "sine=sample_rate=48000:duration=2", "-ac", "2", "-c:v", "mpeg4", "-c:a", "flac");
            AudioItem it = Media.Probed(clip);
            Assert.Equal(new FileInfo(clip).Length, it.Size);
            Assert.Equal("flac", it.Codec);
            Assert.Equal(48000, it.SampleRate);
            Assert.Equal(2, it.Channels);
            // ffmpeg's FLAC encoder keeps the sine's 16-bit samples, so Bits reads 16.
            Assert.Equal(16, it.Bits);
            Assert.InRange(it.Duration, 1.9, 2.1);
            Assert.Equal("mpeg4", it.VCodec);
            Assert.Equal(320, it.Width);
            Assert.Equal(240, it.Height);
            Assert.Equal(25, it.Fps);
            // FpsText keeps the rational form as given, while Fps is the number.
            Assert.Equal("25/1", it.FpsText);
            Assert.False(it.Alpha);
            // Matroska gives no frame count, so it comes from the duration and the rate.
            Assert.Equal(50, it.Frames);
        }

        [Fact]
        public void Cover_art_is_not_video()
        {
            string dir = Media.Dir();
            string cover = Media.Make(Path.Combine(dir, "cover.png"), "-f", "lavfi", "-i", "color=red:size=64x64", "-frames:v", "1");
            string song = Media.Make(Path.Combine(dir, "song.mp3"), "-f", "lavfi", "-i", "sine=duration=1", "-i", cover,
                "-map", "0", "-map", "1", "-c:v", "png", "-disposition:v", "attached_pic");
            AudioItem it = Media.Probed(song);
            Assert.Equal("mp3", it.Codec);
            Assert.Null(it.VCodec);
        }

        [Fact]
        public void A_file_that_is_not_media_is_an_error_with_a_message()
        {
            string txt = Path.Combine(Media.Dir(), "notes.txt");
            File.WriteAllText(txt, "no es audio\n");
            var it = new AudioItem { Path = txt };
            Prober.Probe(it);
            Assert.Equal(ItemState.Error, it.State);
            Assert.False(string.IsNullOrEmpty(it.Message));
            // The message must start with a capital letter.
            Assert.True(char.IsUpper(it.Message[0]), it.Message);
        }
    }
}
