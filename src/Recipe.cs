using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaraLor {
	/// <summary>Turns the settings plus the target format capabilities into ffmpeg filter and codec arguments.</summary>
	static class Recipe {
		public const double TargetMeanDb = -16;   // mean loudness target
		public const double CeilingDb = -1;       // peak sample ceiling
		const string Silence = "silenceremove=start_periods=1:start_threshold=-60dB:detection=peak";

		/// <summary>Output sample rate after format limits are applied.</summary>
		public static int EffectiveRate(OutputSettings s, AudioItem it) {
			var f = s.Info;
			// A format with a fixed rate ignores both the user's choice and the source rate.
			if (f.FixedRate > 0) return f.FixedRate;
			int r = s.SampleRate > 0 ? s.SampleRate : it.SampleRate;
			if (!f.Lossless && r > 48000) r = 48000; // lossy formats are capped at 48 kHz
			return r;
		}

		public static int EffectiveChannels(OutputSettings s, AudioItem it) {
			int c = s.Channels > 0 ? s.Channels : it.Channels;
			if (s.Info.MaxChannels > 0 && c > s.Info.MaxChannels) c = s.Info.MaxChannels;
			return c;
		}

		/// <summary>All -af filters for one item.
		/// The SAME chain is used for measuring and encoding so the ceiling holds on the actual audio.</summary>
		public static List<string> Filters(OutputSettings s, AudioItem it, int rate, int channels, double? gainDb) {
			var af = new List<string>();
			// Formats for 3 or more channels are written as, for example, "6c", meaning a plain
			// count.
			if (channels > 0 && channels != it.Channels) af.Add("aformat=channel_layouts=" + (channels == 2 ? "stereo" : channels == 1 ? "mono" : channels + "c"));
			if (rate > 0 && rate != it.SampleRate) af.Add("aresample=" + rate + ":resampler=swr:filter_size=64:cutoff=0.97");
			if (s.TrimSilence) af.Add(Silence);                          // trim leading silence
			// Trimming and fading the end are done by reversing the audio, working on its start,
			// and reversing back. This needs the whole stream in memory and gives no timed
			// progress.
			if (s.TrimSilence || s.FadeOut) {
				af.Add("areverse");
				if (s.TrimSilence) af.Add(Silence);                      // trim trailing silence
				// Timestamps are rebuilt from the sample count after the reversal so afade starts
				// at zero. A fade-in on reversed audio becomes a fade-out.
				if (s.FadeOut) { af.Add("asetpts=N/SR/TB"); af.Add("afade=t=in:d=" + Tool.F(s.FadeOutSec) + ":curve=qsin"); }
				af.Add("areverse");
			}
			if (s.FadeIn) { af.Add("asetpts=N/SR/TB"); af.Add("afade=t=in:d=" + Tool.F(s.FadeInSec) + ":curve=qsin"); }
			// Gains within ±0.05 dB are skipped as inaudible.
			if (gainDb.HasValue && Math.Abs(gainDb.Value) > 0.05) af.Add("volume=" + Tool.F(gainDb.Value) + "dB");
			return af;
		}

		/// <summary>Per-format encoder and muxer arguments (everything after the filter chain).</summary>
		public static List<string> Encode(OutputSettings s) {
			switch (s.Format) {
				case OutFormat.Ogg:  return new List<string> { "-c:a", "libvorbis", "-q:a", VorbisQuality(s.Bitrate), "-f", "ogg" };
				case OutFormat.Mp3:  return new List<string> { "-c:a", "libmp3lame", "-b:a", s.Bitrate + "k", "-id3v2_version", "3", "-f", "mp3" };
				case OutFormat.Opus: return new List<string> { "-c:a", "libopus", "-b:a", s.Bitrate + "k", "-f", "opus" };
				case OutFormat.M4a:  return new List<string> { "-c:a", "aac", "-b:a", s.Bitrate + "k", "-movflags", "+faststart", "-f", "ipod" };
				// 24-bit FLAC is encoded from s32 samples with 24 significant bits marked. Any
				// other depth becomes 16-bit.
				case OutFormat.Flac: return s.Bits == 24
					? new List<string> { "-c:a", "flac", "-sample_fmt", "s32", "-bits_per_raw_sample", "24", "-compression_level", "8", "-f", "flac" }
					: new List<string> { "-c:a", "flac", "-sample_fmt", "s16", "-compression_level", "8", "-f", "flac" };
				default:             return new List<string> { "-c:a", s.Bits == 24 ? "pcm_s24le" : "pcm_s16le", "-rf64", "auto", "-f", "wav" };
			}
		}

		static string VorbisQuality(int kbps) {
			int[] map = { 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 }; // libvorbis q0…q9 nominal rates
			// Picks the lowest quality whose nominal rate reaches the request. For example, 150
			// kbps gives q5 (160), and anything over 320 gives q9.
			int i = 0; while (i < map.Length - 1 && kbps > map[i]) i++;
			return i.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>True when a 16-bit lossless output needs TPDF dither (source deeper than 16 bit, unknown or not PCM-like).</summary>
		public static bool Needs16BitDither(OutputSettings s, AudioItem it) {
			// Bits 0 means unknown depth, so dither is applied then as well. Lossy or non-PCM
			// sources are dithered too.
			return s.Info.Lossless && s.Bits == 16 && (it.Bits == 0 || it.Bits > 16 || !Fmt.IsPcmLike(it.Codec));
		}
	}
}
