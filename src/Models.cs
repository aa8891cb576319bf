using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaraLor
{
    internal enum AppMode { Audio, Video }

    internal enum ConflictChoice { Overwrite, Rename, Skip, Cancel }

    internal enum ItemState { Probing, Ready, Queued, Working, Done, Skipped, Error }

    internal enum OutFormat { Wav, Flac, Mp3, Ogg, Opus, M4a }

    internal enum VFormat { Jpg, Png, Avi, Mp4, ProRes }

    /// <summary>
    /// What a target format allows. One table serves both the audio and the video formats.
    /// </summary>
    internal sealed class FormatInfo
    {
        public string Ext;
        public bool Lossless;
        /// <summary>0 when the format takes any rate.</summary>
        public int FixedRate;
        /// <summary>0 when the format takes any number of channels.</summary>
        public int MaxChannels;
        /// <summary>True for image sequences, written as numbered files in a folder.</summary>
        public bool Sequence;

        private static readonly Dictionary<Enum, FormatInfo> Table = new Dictionary<Enum, FormatInfo>
        {
            { OutFormat.Wav, new FormatInfo { Ext = ".wav", Lossless = true } },
            { OutFormat.Flac, new FormatInfo { Ext = ".flac", Lossless = true } },
            { OutFormat.Mp3, new FormatInfo { Ext = ".mp3", MaxChannels = 2 } },
            { OutFormat.Ogg, new FormatInfo { Ext = ".ogg" } },
            { OutFormat.Opus, new FormatInfo { Ext = ".opus", FixedRate = 48000 } },
            { OutFormat.M4a, new FormatInfo { Ext = ".m4a" } },
            { VFormat.Jpg, new FormatInfo { Ext = ".jpg", Sequence = true } },
            { VFormat.Png, new FormatInfo { Ext = ".png", Sequence = true } },
            { VFormat.Avi, new FormatInfo { Ext = ".avi" } },
            { VFormat.Mp4, new FormatInfo { Ext = ".mp4" } },
            { VFormat.ProRes, new FormatInfo { Ext = ".mov" } },
        };

        public static FormatInfo Of(Enum format) { return Table[format]; }
    }

    internal sealed class OutputSettings
    {
        public OutFormat Format = OutFormat.Mp3;
        /// <summary>0 keeps the source rate.</summary>
        public int SampleRate;
        /// <summary>0 keeps the source channels.</summary>
        public int Channels;
        /// <summary>kbps, for the lossy formats.</summary>
        public int Bitrate = 192;
        /// <summary>16 or 24, for the lossless formats.</summary>
        public int Bits = 16;
        public bool Normalize, TrimSilence, FadeIn, FadeOut;
        public double FadeInSec = 1, FadeOutSec = 3;

        public FormatInfo Info { get { return FormatInfo.Of(Format); } }
    }

    internal sealed class VideoSettings
    {
        public VFormat Format = VFormat.Png;
        /// <summary>0 keeps the source height. Only ever scales down.</summary>
        public int Height;
        /// <summary>Number of the first frame of a sequence.</summary>
        public int Start;
        /// <summary>Writes the audio beside a sequence or an AVI as a WAV file.</summary>
        public bool Wav;

        public FormatInfo Info { get { return FormatInfo.Of(Format); } }
    }

    internal interface IJob
    {
        Action<double> Progress { get; set; }
        void Cancel();
        /// <summary>Returns null on success, else the message.</summary>
        string Run(string dst);
    }

    /// <summary>
    /// One entry of the list, with what the probe read and what the conversion made.
    /// </summary>
    internal sealed class AudioItem
    {
        public string Path;
        /// <summary>The folder the item was added with, else null.</summary>
        public string Root;
        public long Size;
        public volatile ItemState State;
        public string Message;
        /// <summary>0..1, or below 0 while the job cannot tell.</summary>
        public double Progress;
        public bool Previewing;

        public string Codec;
        public int SampleRate, Channels, Bits;
        public double Duration;
        public string VCodec;
        public int Width, Height;
        public double Fps;
        public string FpsText;
        public bool Alpha;
        public long Frames;

        public string OutputPath;
        public long OutputSize;
        public int OutputCount;

        public string Name { get { return System.IO.Path.GetFileName(Path); } }

        /// <summary>
        /// The row's grey line, for the stream the current mode converts. Unknown parts are left
        /// out.
        /// </summary>
        public string Details()
        {
            var parts = new List<string>();
            if (Mode.Video)
            {
                if (VCodec != null) parts.Add(VCodec.ToUpperInvariant());
                if (Width > 0 && Height > 0) parts.Add(Width + "×" + Height);
                if (Fps > 0) parts.Add(Fmt.Num(Fps, "0.##") + " fps");
            }
            else
            {
                if (Codec != null) parts.Add(Codec.ToUpperInvariant());
                if (SampleRate > 0) parts.Add(Fmt.Num(SampleRate / 1000.0, "0.#") + " kHz");
                if (Channels > 0) parts.Add(Channels == 1 ? "Mono" : Channels == 2 ? "Estéreo" : Channels + " canales");
            }
            if (Duration > 0)
            {
                var t = TimeSpan.FromSeconds(Math.Round(Duration));
                parts.Add(t.TotalHours >= 1 ? ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss") : ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:ss"));
            }
            if (Size > 0) parts.Add(Fmt.Size(Size));
            return string.Join(" · ", parts);
        }
    }
}
