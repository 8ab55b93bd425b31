/*
 * Maps a JSON document with top-level "streams" and "format" members onto plain classes through
 * System.Text.Json name attributes. FfprobeRoot holds a list of FfprobeStream entries and one
 * FfprobeFormat, and each stream may carry an FfprobeStreamDisposition. The classes only hold
 * data; reading and interpreting the values is left to callers.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// Streams and Format keep their default null when the JSON lacks those members, so callers
    /// must check both before use.
    /// </summary>
    public class FfprobeRoot
    {
        [JsonPropertyName("streams")]
        public List<FfprobeStream> Streams { get; set; }

        [JsonPropertyName("format")]
        public FfprobeFormat Format { get; set; }
    }

    public class FfprobeStream
    {
        [JsonPropertyName("index")]
        public int Index { get; set; }

        [JsonPropertyName("codec_type")]
        public string? CodecType { get; set; }

        [JsonPropertyName("codec_name")]
        public string? CodecName { get; set; }

        /// <summary>
        /// Width, Height and Channels are nullable, so a member missing from a stream's JSON reads
        /// as null rather than zero.
        /// </summary>
        [JsonPropertyName("width")]
        public int? Width { get; set; }

        [JsonPropertyName("height")]
        public int? Height { get; set; }

        [JsonPropertyName("avg_frame_rate")]
        public string? AvgFrameRate { get; set; }

        [JsonPropertyName("pix_fmt")]
        public string? PixFmt { get; set; }

        /// <summary>
        /// SampleRate, BitRate and AvgFrameRate are kept as raw text, and any numeric parsing is up
        /// to the caller.
        /// </summary>
        [JsonPropertyName("sample_rate")]
        public string? SampleRate { get; set; }

        [JsonPropertyName("channels")]
        public int? Channels { get; set; }

        [JsonPropertyName("bit_rate")]
        public string? BitRate { get; set; }

        [JsonPropertyName("disposition")]
        public FfprobeStreamDisposition? Disposition { get; set; }
    }

    public class FfprobeFormat
    {
        [JsonPropertyName("format_name")]
        public string? FormatName { get; set; }

        [JsonPropertyName("duration")]
        public string? Duration { get; set; }

        [JsonPropertyName("size")]
        public string? Size { get; set; }

        [JsonPropertyName("bit_rate")]
        public string? BitRate { get; set; }
    }

    /// <summary>
    /// AttachedPic is a plain int, so it reads as 0 both when the member is 0 and when it is
    /// absent.
    /// </summary>
    public class FfprobeStreamDisposition
    {
        [JsonPropertyName("attached_pic")]
        public int AttachedPic { get; set; }
    }
}
