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
}
