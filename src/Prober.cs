/*
 * Runs ffprobe on one item and asks for JSON containing only the listed stream and format fields.
 * It then takes the first audio stream and the first video stream that is not an attached cover
 * picture, and copies their details into the item. Missing durations fall back from the audio
 * stream to the video stream to the container, and frame counts are estimated from the duration
 * and the rate. The item ends up Ready, or Error with a capitalised message set through Fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace QuaraLor {

	/// <summary>Reads the audio and video stream details of one queue entry with ffprobe.</summary>
	static class Prober {
		public static void Probe(AudioItem it) {
			// If the file size cannot be read, the failure is ignored and probing continues.
			try { it.Size = new FileInfo(it.Path).Length; } catch { }
			var t = new Tool();
			string stdout, stderr;
			// Requesting stream_disposition=attached_pic is what lets IsCover tell embedded cover
			// art apart from real video.
			int code = t.Run(Engine.FFprobe, new[] { "-v", "error",
				"-show_entries",
				"stream=codec_type,codec_name,sample_rate,channels,bits_per_raw_sample,bits_per_sample,duration,width,height,avg_frame_rate,r_frame_rate,nb_frames,pix_fmt:stream_disposition=attached_pic:format=duration", "-of", "json", it.Path }, out stdout, out stderr);
			if (code != 0) { Fail(it, Tool.LastError(stderr)); return; }
			try {
				// JavaScriptSerializer maps JSON objects to Dictionary<string, object> and arrays
				// to ArrayList. Field values may arrive as strings or as numbers, which is why Num
				// parses their ToString.
				var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(stdout);
				var streams = root.TryGetValue("streams", out object sv) ? sv as ArrayList : null;
				Dictionary<string, object> a = null, v = null;
				// Only the first match of each kind is kept, so later audio or video streams are
				// ignored.
				if (streams != null) foreach (Dictionary<string, object> st in streams) {
					string type = Str(st, "codec_type");
					if (type == "audio" && a == null) a = st;
					else if (type == "video" && v == null && !IsCover(st)) v = st;
				}
				if (a == null && v == null) { Fail(it, "no contiene audio ni video"); return; }
				double containerDur = root.TryGetValue("format", out object fv) && fv is Dictionary<string, object> fd ? Num(fd, "duration") : 0;
				if (a != null) {
					it.Codec = Str(a, "codec_name");
					it.SampleRate = (int)Num(a, "sample_rate");
					it.Channels = (int)Num(a, "channels");
					int bits = (int)Num(a, "bits_per_raw_sample");
					if (bits == 0) bits = (int)Num(a, "bits_per_sample");
					it.Bits = bits;
					it.Duration = Num(a, "duration");
				}
				if (v != null) {
					it.VCodec = Str(v, "codec_name");
					it.Width = (int)Num(v, "width");
					it.Height = (int)Num(v, "height");
					string r = Str(v, "avg_frame_rate");
					// An average rate outside (0, 240], such as "0/0", which Rate turns into 0,
					// falls back to r_frame_rate.
					if (Rate(r) <= 0 || Rate(r) > 240) r = Str(v, "r_frame_rate"); // r_frame_rate is the timebase-based real rate
					it.Fps = Rate(r);
					// The raw fraction, such as "30000/1001" (29.97), is kept only when the parsed
					// rate is in range.
					it.FpsText = (it.Fps > 0 && it.Fps <= 240) ? r : null;
					string pf = Str(v, "pix_fmt") ?? "";
					it.Alpha = pf.StartsWith("rgba") || pf.StartsWith("bgra") || pf.StartsWith("argb") || pf.StartsWith("abgr")
						|| pf.StartsWith("yuva") || pf.StartsWith("gbrap") || pf.StartsWith("ya") || pf.StartsWith("rgba64");
					if (it.Duration <= 0) it.Duration = Num(v, "duration");
					it.Frames = (long)Num(v, "nb_frames");
				}
				if (it.Duration <= 0) it.Duration = containerDur;
				// When nb_frames is absent, 10 s at 25 fps gives an estimate of 250 frames.
				if (it.Frames <= 0 && it.Fps > 0 && it.Duration > 0) it.Frames = (long)Math.Round(it.Duration * it.Fps);
				it.State = ItemState.Ready;
			} catch (Exception ex) { Fail(it, "no se pudo leer: " + ex.Message); }
		}

		static void Fail(AudioItem it, string msg) {
			it.State = ItemState.Error;
			// Only the first character is uppercased, and an empty message stays empty.
			it.Message = msg.Length > 0 ? char.ToUpper(msg[0]) + msg.Substring(1) : msg;
		}

		static bool IsCover(Dictionary<string, object> st) {
			return st.TryGetValue("disposition", out object d) && d is Dictionary<string, object> dd && Num(dd, "attached_pic") > 0;
		}

		/// <summary>
		/// "n/d" gives n divided by d, and a lone number gives itself. A zero or unparseable
		/// denominator, or an unparseable numerator, gives 0.
		/// </summary>
		static double Rate(string r) {
			if (String.IsNullOrEmpty(r)) return 0;
			string[] p = r.Split('/');
			if (!Double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return 0;
			if (p.Length < 2) return n;
			return Double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0 ? n / d : 0;
		}

		static string Str(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out object v) ? v?.ToString() : null; }
		/// <summary>
		/// A missing, null or unparseable value gives 0. The invariant culture keeps "29.97"
		/// parsing the same on every locale.
		/// </summary>
		static double Num(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out object v) && v != null && Double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : 0; }
	}
}
