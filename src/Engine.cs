using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QuaraLor {

	/// <summary>Where FFmpeg and FFprobe are: beside the program first, then on PATH.</summary>
	static class Engine {
		public static readonly string FFmpeg = Find("ffmpeg");
		public static readonly string FFprobe = Find("ffprobe");

		/// <summary>Returns the bare name when nothing is found, so starting it fails with the system's message.</summary>
		static string Find(string name) {
			var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
			foreach (string dir in new[] { AppDomain.CurrentDomain.BaseDirectory }.Concat(dirs)) {
				if (dir.Length == 0) continue;
				foreach (string file in new[] { name + ".exe", name }) {
					string path = Path.Combine(dir, file);
					if (File.Exists(path)) return path;
				}
			}
			return name + ".exe";
		}
	}

	/// <summary>Numbers and sizes as the Spanish texts show them.</summary>
	static class Fmt {
		static readonly NumberFormatInfo Es = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

		public static string Num(double v, string format) { return v.ToString(format, Es); }

		/// <summary>For example 4404019 gives "4,2 MB" and 12582912 gives "12 MB".</summary>
		public static string Size(long bytes) {
			if (bytes < 1024) return bytes + " B";
			string[] units = { "KB", "MB", "GB", "TB" };
			double v = bytes / 1024.0;
			int u = 0;
			while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
			return Num(v, v < 10 ? "0.#" : "0") + " " + units[u];
		}

		/// <summary>True for PCM and for the lossless codecs that keep the source's bit depth.</summary>
		public static bool IsPcmLike(string codec) {
			if (codec == null) return false;
			return codec.StartsWith("pcm_") || codec == "flac" || codec == "alac" || codec == "wavpack" || codec == "ape" || codec == "tta";
		}
	}

	/// <summary>The mode the window is in. The list and the items read it to draw and describe.</summary>
	static class Mode {
		public static AppMode Current = AppMode.Audio;
		public static bool Video { get { return Current == AppMode.Video; } }
	}
}
