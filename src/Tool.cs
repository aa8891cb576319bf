using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaraLor {

	/// <summary>FFmpeg/FFprobe runner with live stdout streaming and a cancel switch.</summary>
	sealed class Tool {
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		Process _p;
		volatile bool _killed;

		/// <summary>Quotes an argument per MSVCRT rules so Windows delivers it unchanged.</summary>
		public static string Quote(string a) {
			if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"', '&', '^', ',', ';', '=' }) < 0) return a;
			var sb = new StringBuilder("\"");
			int bs = 0;
			foreach (char c in a) {
				if (c == '\\') { bs++; continue; }
				// Backslashes before a quote are doubled and one more escapes the quote itself.
				// For example, a\" becomes a\\\" inside the quotes.
				if (c == '"') { sb.Append('\\', bs * 2 + 1).Append('"'); bs = 0; continue; }
				// Backslashes not followed by a quote are literal and are copied as they are.
				sb.Append('\\', bs); bs = 0; sb.Append(c);
			}
			// Trailing backslashes are doubled so the closing quote is not escaped. For example,
			// C:\dir\ becomes "C:\dir\\".
			return sb.Append('\\', bs * 2).Append('"').ToString();
		}

		/// <summary>Runs FFmpeg/FFprobe, calling onStdoutLine for each stdout line (-progress). Returns exit code.</summary>
		public int Run(string exe, IEnumerable<string> args, out string stdout, out string stderr, Action<string> onStdoutLine = null) {
			var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote))) {
				UseShellExecute = false, CreateNoWindow = true,
				RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = false,
				StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
				WorkingDirectory = Path.GetDirectoryName(exe),
			};
			var outSb = new StringBuilder();
			var errSb = new StringBuilder();
			using (var p = new Process { StartInfo = psi }) {
				p.OutputDataReceived += (s, e) => {
					if (e.Data == null) return;
					lock (outSb) outSb.AppendLine(e.Data);
					onStdoutLine?.Invoke(e.Data);
				};
				p.ErrorDataReceived += (s, e) => {
					if (e.Data == null) return;
					// Stderr stops growing at about 200,000 characters, so a chatty run cannot
					// fill memory. Later lines are dropped.
					lock (errSb) { if (errSb.Length < 200_000) errSb.AppendLine(e.Data); }
				};
				// The process is published before the kill check, and the flag is checked again once
				// it has started, so a Kill arriving from another thread before Start, which finds no
				// process to end, still ends it.
				_p = p;
				if (_killed) { stdout = stderr = ""; return -1; }
				p.Start();
				if (_killed) Kill();
				// Lowering priority can fail if the process has already exited. That is ignored
				// because it only affects responsiveness.
				try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				p.WaitForExit();
				// The second parameterless wait lets the asynchronous readers drain, so the
				// buffers are complete before they are read.
				p.WaitForExit();
				_p = null;
				stdout = outSb.ToString();
				stderr = errSb.ToString();
				// A killed run always reports -1, whatever exit code the process gave.
				return _killed ? -1 : p.ExitCode;
			}
		}

		/// <summary>
		/// Sets the flag first so a Run that has not started yet returns at once. Kill races with
		/// exit, so its errors are ignored.
		/// </summary>
		public void Kill() { _killed = true; try { if (_p != null && !_p.HasExited) _p.Kill(); } catch { } }
		public bool Killed { get { return _killed; } }

		/// <summary>Short human-readable reason from ffmpeg's stderr (last meaningful line).</summary>
		public static string LastError(string stderr) {
			// Strips ffmpeg's "[component @ address]" prefixes so the matching below works on the
			// message text alone.
			var lines = stderr.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(l => Regex.Replace(l, @"^\[[^\]]+\]\s*", "").Trim()).Where(l => l.Length > 0).ToList();
			if (lines.Count == 0) return "error desconocido";
			string joined = string.Join("\n", lines);
			if (joined.Contains("Invalid data found")) return "el archivo está dañado o no es de audio";
			if (joined.Contains("does not contain any stream") || joined.Contains("matches no streams")) return "no contiene audio";
			if (joined.Contains("Permission denied")) return "sin permiso para escribir en la carpeta";
			if (joined.Contains("No space left")) return "no queda espacio en el disco";
			if (joined.Contains("encoder setup failed") || joined.Contains("Error while opening encoder"))
				return "el formato elegido no admite esta combinación de frecuencia, canales y calidad";
			// Skips ffmpeg's generic closing lines and keeps the first specific one. If every line
			// is generic, the last line is used.
			string last = lines.FirstOrDefault(l => !l.StartsWith("Nothing was written")
				&& !l.StartsWith("Task finished") && !l.StartsWith("Terminating thread")
				&& !l.StartsWith("Conversion failed")) ?? lines.Last();
			return last.Length > 160 ? last.Substring(0, 160) + "…" : last;
		}

		public static string F(double v) { return v.ToString("0.###", Inv); }
	}
}
