using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// Root of the probe JSON; its properties map to the "streams" and "format" members.
    /// </summary>
    public class FfprobeRoot
    {
        [JsonPropertyName("streams")]
        public List<FfprobeStream> Streams { get; set; }

        [JsonPropertyName("format")]
        public FfprobeFormat Format { get; set; }
    }

    /// <summary>
    /// A nonzero AttachedPic marks a stream that holds an embedded picture.
    /// </summary>
    public class FfprobeStreamDisposition
    {
        [JsonPropertyName("attached_pic")]
        public int AttachedPic { get; set; }
    }
}
