/*
 * Holds a fixed list of audio codec values and a per-file record of media metadata for multi-file
 * concatenation, with nullable fields for properties that may be absent.
 */
using System.Windows;

namespace FFmpegGUI_Cutter {

    public partial class MainWindow : Window {
        /// <summary>
        /// Static readonly fixes the array reference, but its elements can still be overwritten.
        /// </summary>
        private static readonly string[] BitrateIgnoredAudioCodecs = new[] { "copy", "flac", "pcm_s16le", "none" };

        // ---------------------------------------------------------------
        // Multi-file concat: probed metadata for a single file
        // ---------------------------------------------------------------
        private sealed class ConcatMediaInfo
        {
            /// <summary>
            /// String fields start as empty strings, so they are never null.
            /// </summary>
            public string FilePath = "";
            public string FileName = "";
            public string FormatName = "";
            /// <summary>
            /// These nullable fields stay null until set, which keeps an unknown value distinct
            /// from zero or an empty string.
            /// </summary>
            public string? VideoCodec = null;
            public int? Width = null;
            public int? Height = null;
            public string? PixFmt = null;
            public string? FieldOrder = null;
            public double? FrameRate = null;
            /// <summary>
            /// Defaults to false, so a record reports no audio unless it is explicitly set.
            /// </summary>
            public bool HasAudio = false;
            public string? AudioCodec = null;
            public int? SampleRate = null;
            public int? Channels = null;
            public string? ChannelLayout = null;
        }
    }
}
