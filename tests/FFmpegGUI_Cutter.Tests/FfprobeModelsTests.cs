/*
 * Checks that FfprobeRoot maps ffprobe's JSON. A 3 s Matroska sample with mpeg4 video and stereo
 * AAC sine audio is probed with -show_streams and -show_format, and each field read back is
 * compared with what ffmpeg was told to write.
 */
using System.Text.Json;

namespace FFmpegGUI_Cutter.Tests;

public class FfprobeModelsTests
{
    [Fact]
    public void Ffprobe_json_deserialises_into_the_streams_and_format_of_the_sample()
    {
        string mkv = Media.MakeVideo(".mkv", "-f lavfi -i sine=frequency=440:sample_rate=44100", "-c:a aac -ac 2");
        // The same ffprobe call that PropertyWindow makes.
        string json = Media.Run("ffprobe", $"-v error -print_format json -show_streams -show_format \"{mkv}\"");

        var root = JsonSerializer.Deserialize<FfprobeRoot>(json)!;

        Assert.Equal(2, root.Streams.Count);
        var video = root.Streams[0];
        Assert.Equal(("video", "mpeg4", 160, 120, "10/1", "yuv420p"),
            (video.CodecType, video.CodecName, video.Width, video.Height, video.AvgFrameRate, video.PixFmt));
        Assert.Equal(0, video.Disposition!.AttachedPic);
        var audio = root.Streams[1];
        // The sample rate is compared as the string ffprobe prints, the channel count as a number.
        Assert.Equal(("audio", "aac", "44100", 2), (audio.CodecType, audio.CodecName, audio.SampleRate, audio.Channels));
        Assert.StartsWith("matroska", root.Format.FormatName);
        // Invariant culture keeps the '.' in the duration readable whatever the machine's locale
        // is.
        Assert.Equal(3.0, double.Parse(root.Format.Duration!, System.Globalization.CultureInfo.InvariantCulture), 1);
        Assert.True(long.Parse(root.Format.Size!) > 0);
    }
}
