/*
 * Unit tests of Recipe's pure functions, which turn OutputSettings and a source AudioItem into
 * ffmpeg choices. They cover the effective rate and channels, the filter chain, the encoder
 * arguments and the choice to dither. Source fills in only the fields those functions read.
 */
using System.Collections.Generic;
using QuaraLor;
using Xunit;

namespace QuaraLor.Tests
{
    public class RecipeTests
    {
        private static AudioItem Source(int rate, int channels, string codec = "pcm_s16le", int bits = 16)
        {
            return new AudioItem { SampleRate = rate, Channels = channels, Codec = codec, Bits = bits };
        }

        /// <summary>
        /// Opus always gives 48000, even from 44100; MP3 caps 96000 at 48000; FLAC with 0 keeps the
        /// source's 96000; a chosen 44100 overrides the source.
        /// </summary>
        [Theory]
        [InlineData(OutFormat.Opus, 0, 44100, 48000)]
        [InlineData(OutFormat.Mp3, 0, 96000, 48000)]
        [InlineData(OutFormat.Flac, 0, 96000, 96000)]
        [InlineData(OutFormat.Wav, 44100, 96000, 44100)]
        public void EffectiveRate_applies_fixed_rates_and_the_lossy_cap(object format, int chosen, int source, int expected)
        {
            var s = new OutputSettings { Format = (OutFormat)format, SampleRate = chosen };
            Assert.Equal(expected, Recipe.EffectiveRate(s, Source(source, 2)));
        }

        /// <summary>
        /// MP3 takes 6 channels down to 2, WAV keeps 6, and a chosen 2 raises a mono source to
        /// stereo.
        /// </summary>
        [Theory]
        [InlineData(OutFormat.Mp3, 0, 6, 2)]
        [InlineData(OutFormat.Wav, 0, 6, 6)]
        [InlineData(OutFormat.Ogg, 2, 1, 2)]
        public void EffectiveChannels_keeps_within_the_format(object format, int chosen, int source, int expected)
        {
            var s = new OutputSettings { Format = (OutFormat)format, Channels = chosen };
            Assert.Equal(expected, Recipe.EffectiveChannels(s, Source(44100, source)));
        }

        [Fact]
        public void Filters_convert_then_trim_fade_and_gain_in_order()
        {
            // In the expected chain, mono and 48000 Hz come first. Silence is trimmed at the
            // start, the audio is reversed and trimmed again to cut the end. The 2.5 s fade-out is
            // done as a fade-in on the reversed audio, which is then reversed back. The 1 s
            // fade-in follows, and the volume comes last.
            var s = new OutputSettings { TrimSilence = true, FadeIn = true, FadeInSec = 1, FadeOut = true, FadeOutSec = 2.5 };
            const string trim = "silenceremove=start_periods=1:start_threshold=-60dB:detection=peak";
            Assert.Equal(new List<string>
            {
                "aformat=channel_layouts=mono",
                "aresample=48000:resampler=swr:filter_size=64:cutoff=0.97",
                trim, "areverse", trim, "asetpts=N/SR/TB", "afade=t=in:d=2.5:curve=qsin", "areverse",
                "asetpts=N/SR/TB", "afade=t=in:d=1:curve=qsin",
                "volume=-3.25dB",
            }, Recipe.Filters(s, Source(44100, 2), 48000, 1, -3.25));
        }

        [Fact]
        public void Filters_leave_out_what_needs_no_change()
        {
            var s = new OutputSettings();
            // Same rate and channels with a 0.04 dB gain give no filters at all, so a gain that
            // small is dropped.
            Assert.Empty(Recipe.Filters(s, Source(44100, 2), 44100, 2, 0.04));
            // 8 channels down to 6 uses the "6c" layout, and a null gain adds no volume step.
            Assert.Equal(new List<string> { "aformat=channel_layouts=6c" }, Recipe.Filters(s, Source(44100, 8), 44100, 6, null));
            // The fade-out defaults to 3 s, and with no fade-in after it the chain ends on the
            // reverse without another asetpts.
            Assert.Equal(new List<string> { "areverse", "asetpts=N/SR/TB", "afade=t=in:d=3:curve=qsin", "areverse" },
                Recipe.Filters(new OutputSettings { FadeOut = true }, Source(44100, 2), 44100, 2, null));
        }

        /// <summary>
        /// 24-bit FLAC is stored as s32 with 24 raw bits; WAV allows RF64; M4a uses the ipod muxer
        /// with faststart; Vorbis maps kbps to a quality of 0, 5 or 9 for 64, 150 or 500.
        /// </summary>
        [Theory]
        [InlineData(OutFormat.Flac, 24, 0, "-c:a flac -sample_fmt s32 -bits_per_raw_sample 24 -compression_level 8 -f flac")]
        [InlineData(OutFormat.Flac, 16, 0, "-c:a flac -sample_fmt s16 -compression_level 8 -f flac")]
        [InlineData(OutFormat.Wav, 24, 0, "-c:a pcm_s24le -rf64 auto -f wav")]
        [InlineData(OutFormat.Wav, 16, 0, "-c:a pcm_s16le -rf64 auto -f wav")]
        [InlineData(OutFormat.Mp3, 16, 256, "-c:a libmp3lame -b:a 256k -id3v2_version 3 -f mp3")]
        [InlineData(OutFormat.Opus, 16, 128, "-c:a libopus -b:a 128k -f opus")]
        [InlineData(OutFormat.M4a, 16, 192, "-c:a aac -b:a 192k -movflags +faststart -f ipod")]
        [InlineData(OutFormat.Ogg, 16, 64, "-c:a libvorbis -q:a 0 -f ogg")]
        [InlineData(OutFormat.Ogg, 16, 150, "-c:a libvorbis -q:a 5 -f ogg")]
        [InlineData(OutFormat.Ogg, 16, 500, "-c:a libvorbis -q:a 9 -f ogg")]
        public void Encode_gives_each_format_its_arguments(object format, int bits, int kbps, string expected)
        {
            var s = new OutputSettings { Format = (OutFormat)format, Bits = bits, Bitrate = kbps };
            Assert.Equal(expected, string.Join(" ", Recipe.Encode(s)));
        }

        /// <summary>
        /// Dithering is chosen only for 16-bit lossless output from a deeper source, or from a
        /// lossy one (mp3 with 0 bits, aac); a 16-bit PCM or FLAC source, 24-bit output and lossy
        /// output get none.
        /// </summary>
        [Theory]
        [InlineData(OutFormat.Flac, 16, "pcm_s24le", 24, true)]
        [InlineData(OutFormat.Wav, 16, "mp3", 0, true)]
        [InlineData(OutFormat.Wav, 16, "aac", 16, true)]
        [InlineData(OutFormat.Wav, 16, "pcm_s16le", 16, false)]
        [InlineData(OutFormat.Flac, 16, "flac", 16, false)]
        [InlineData(OutFormat.Wav, 24, "pcm_s32le", 32, false)]
        [InlineData(OutFormat.Mp3, 16, "pcm_s24le", 24, false)]
        public void Only_16_bit_lossless_output_from_deeper_or_unknown_sources_is_dithered(object format, int bits, string codec, int srcBits, bool expected)
        {
            var s = new OutputSettings { Format = (OutFormat)format, Bits = bits };
            Assert.Equal(expected, Recipe.Needs16BitDither(s, Source(44100, 2, codec, srcBits)));
        }
    }
}
