using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace QuaraLor {

	/// <summary>Converts one item, with an optional loudness measurement pass first.</summary>
	sealed class Job : IJob {
		readonly Tool _tool = new Tool();
		readonly AudioItem _it;
		readonly OutputSettings _s;

		public Action<double> Progress { get; set; }

		public Job(AudioItem it, OutputSettings s) { _it = it; _s = s; }
		public void Cancel() { _tool.Kill(); }

		/// <summary>Measures mean and peak volume through the same filter chain used for encoding.
		/// Returns the fixed volume gain in dB that lands the output at TargetMeanDb without
		/// passing CeilingDb, or null when the audio is digital silence or no reading was produced.</summary>
		public static double? MeasureGain(Tool tool, OutputSettings s, AudioItem it, int rate, int channels, Action<double> progress) {
			var af = Recipe.Filters(s, it, rate, channels, null);
			// volumedetect sits at the end of the chain without gain, so it measures exactly what
			// the encoder will receive.
			af.Add("volumedetect");
			var args = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-v", "info", "-i", it.Path,
				"-map", "0:a:0", "-af", String.Join(",", af), "-progress", "pipe:1", "-f", "null", "-" };
			string err;
			int code = tool.Run(Engine.FFmpeg, args, out _, out err, line => ReportTime(line, it.Duration, progress));
			if (code != 0) throw new InvalidOperationException(tool.Killed ? "cancelado" : Tool.LastError(err));
			var mm = Regex.Match(err, @"mean_volume:\s*(-?[\d.]+|-inf) dB");
			var pm = Regex.Match(err, @"max_volume:\s*(-?[\d.]+|-inf) dB");
			if (!mm.Success || !pm.Success) return null;
			if (!Double.TryParse(mm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double mean) ||
				!Double.TryParse(pm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double peak)) return null;
			// Readings below -80 dB, including -inf, count as silence. No gain is computed for
			// them.
			if (mean < -80) return null;
			// safe gain = min(raise needed to reach target loudness, raise possible before the peak ceiling)
			return Math.Min(Recipe.TargetMeanDb - mean, Recipe.CeilingDb - peak);
		}

		static void ReportTime(string line, double duration, Action<double> progress) {
			if (progress == null || duration <= 0 || !line.StartsWith("out_time_us=")) return;
			// out_time_us is microseconds. Progress is clamped to 1 because the output can run
			// past the probed duration.
			if (Int64.TryParse(line.Substring(12), out long us) && us >= 0) progress(Math.Min(1, us / 1_000_000.0 / duration));
		}

		public string Run(string dst) {
			string part = dst + ".dtpart";
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(dst));
				int rate = Recipe.EffectiveRate(_s, _it), ch = Recipe.EffectiveChannels(_s, _it);
				double? gain = null;
				double split = 0;
				// Measuring takes the first 40% of the progress bar and encoding the remaining
				// 60%.
				if (_s.Normalize) { split = 0.4; gain = MeasureGain(_tool, _s, _it, rate, ch, p => Progress?.Invoke(p * split)); }
				bool reversed = _s.TrimSilence || _s.FadeOut;
				// -1 signals indeterminate progress. Reversed chains emit no usable out_time until
				// the end.
				if (reversed) Progress?.Invoke(-1); // the second pass is untimed: the status shows "..." instead of a 0% freeze

				var af = Recipe.Filters(_s, _it, rate, ch, gain);
				if (Recipe.Needs16BitDither(_s, _it)) af.Add("aresample=osf=s16:dither_method=triangular");
				var args = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-v", "error", "-y", "-i", _it.Path,
					"-map", "0:a:0", "-vn", "-sn", "-dn", "-map_metadata", "0" };
				if (af.Count > 0) { args.Add("-af"); args.Add(String.Join(",", af)); }
				args.AddRange(Recipe.Encode(_s));
				// Output goes to a .dtpart file first, so the destination is replaced only after a
				// successful, non-empty encode.
				args.AddRange(new[] { "-progress", "pipe:1", part });

				string err;
				int code = _tool.Run(Engine.FFmpeg, args, out _, out err, line => {
					if (!reversed) ReportTime(line, _it.Duration, p => Progress?.Invoke(split + p * (1 - split)));
				});
				if (_tool.Killed) return "cancelado";
				if (code != 0) return Tool.LastError(err);
				if (!File.Exists(part) || new FileInfo(part).Length == 0) return "no se generó ningún archivo";
				// The old file is deleted just before the move. File.Move fails on .NET Framework
				// when the target exists.
				if (File.Exists(dst)) File.Delete(dst);
				File.Move(part, dst);
				return null;
			} catch (Exception ex) { return _tool.Killed ? "cancelado" : ex.Message; }
			finally { try { if (File.Exists(part)) File.Delete(part); } catch { } }
		}

		/// <summary>Renders one item to a temporary 16-bit WAV with the SAME chain the conversion
		/// applies, for previewing, limited to at most two channels.
		/// Returns the temp file path; the caller deletes it.</summary>
		public static string RenderPreview(Tool tool, AudioItem it, OutputSettings s) {
			string tmp = Path.Combine(Path.GetTempPath(), "QuaraLor-preview-" + Guid.NewGuid().ToString("N") + ".wav");
			// The preview is always mono or stereo, whatever the target format allows.
			int ch = Math.Min(2, Math.Max(1, Recipe.EffectiveChannels(s, it))), rate = Recipe.EffectiveRate(s, it);
			// The copy leaves out video fields and state, so the filters see only the audio
			// properties.
			var src = new AudioItem { Path = it.Path, Channels = it.Channels, SampleRate = it.SampleRate,
				Duration = it.Duration, Codec = it.Codec, Bits = it.Bits };
			double? gain = s.Normalize ? MeasureGain(tool, s, src, rate, ch, null) : null;
			var af = Recipe.Filters(s, src, rate, ch, gain);
			// The preview rate is kept within 8–48 kHz for playback. Any other rate becomes 48000.
			af.Add("aresample=" + (rate >= 8000 && rate <= 48000 ? rate : 48000).ToString());
			var args = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-v", "error", "-y", "-i", it.Path,
				"-map", "0:a:0", "-af", String.Join(",", af), "-ac", ch.ToString(), "-c:a", "pcm_s16le", "-f", "wav", tmp };
			string err;
			int code = tool.Run(Engine.FFmpeg, args, out _, out err);
			if (code != 0) { try { File.Delete(tmp); } catch { } throw new InvalidOperationException(tool.Killed ? "cancelado" : Tool.LastError(err)); }
			return tmp;
		}
	}
}
