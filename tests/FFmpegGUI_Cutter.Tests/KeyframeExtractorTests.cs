using System.Buffers.Binary;
using System.Text;

namespace FFmpegGUI_Cutter.Tests;

public class KeyframeExtractorTests
{
    [Fact]
    public void Mp4_keyframe_times_come_from_the_sample_tables()
    {
        string mp4 = Media.MakeVideo(".mp4");
        Assert.Equal(new[] { 0.0, 1.0, 2.0 }, FastMp4KeyframeExtractor.TryExtractKeyframes(mp4));
    }

    [Fact]
    public void Mp4_moov_and_trak_with_64_bit_sizes_are_read()
    {
        byte[] d = File.ReadAllBytes(Media.MakeVideo(".mp4"));
        int moov = FindBox(d, "moov", 0);
        int trak = FindBox(d, "trak", moov + 8);
        // trak first: moov's 32-bit size then grows by trak's 8 added bytes before moov is rewritten too.
        d = WithLargeSize(d, trak);
        BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(moov), BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(moov)) + 8);
        d = WithLargeSize(d, moov);

        Assert.Equal(new[] { 0.0, 1.0, 2.0 }, FastMp4KeyframeExtractor.TryExtractKeyframes(Write(d)));
    }

    [Fact]
    public async Task Mp4_box_of_size_zero_inside_a_track_ends_the_scan()
    {
        byte[] d = File.ReadAllBytes(Media.MakeVideo(".mp4"));
        int trak = FindBox(d, "trak", FindBox(d, "moov", 0) + 8);
        BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(trak + 8), 0); // trak's first child, tkhd
        string path = Write(d);

        var run = Task.Run(() => FastMp4KeyframeExtractor.TryExtractKeyframes(path));
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Null(await run);
    }

    [Fact]
    public void Avi_keyframe_times_come_from_idx1_past_an_audio_stream()
    {
        // The audio stream interleaves "01wb" entries in idx1, which must not count as frames.
        string avi = Media.MakeVideo(".avi", "-f lavfi -i sine=frequency=440", "-c:a pcm_s16le");
        Assert.Equal(new[] { 0.0, 1.0, 2.0 }, FastAviKeyframeExtractor.TryExtractKeyframes(avi));
    }

    [Fact]
    public void Each_extractor_refuses_the_other_format()
    {
        Assert.Null(FastMp4KeyframeExtractor.TryExtractKeyframes(Media.MakeVideo(".avi")));
        Assert.Null(FastAviKeyframeExtractor.TryExtractKeyframes(Media.MakeVideo(".mp4")));
    }

    /// <summary>Offset of the first box of that type among the sibling boxes that begin at start.</summary>
    private static int FindBox(byte[] d, string type, int start)
    {
        for (int at = start; ; at += (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at)))
            if (Encoding.ASCII.GetString(d, at + 4, 4) == type) return at;
    }

    /// <summary>Rewrites the box header at 'at' in its 16-byte form: size 1, the type, then a 64-bit size.</summary>
    private static byte[] WithLargeSize(byte[] d, int at)
    {
        var header = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(header, 1);
        Array.Copy(d, at + 4, header, 4, 4);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(8), BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at)) + 8UL);
        return d[..at].Concat(header).Concat(d[(at + 8)..]).ToArray();
    }

    private static string Write(byte[] data)
    {
        string path = Media.TempPath(".mp4");
        File.WriteAllBytes(path, data);
        return path;
    }
}
