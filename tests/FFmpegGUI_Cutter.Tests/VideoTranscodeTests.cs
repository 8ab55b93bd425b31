/*
 * Builds ffmpeg options with VideoTranscode, runs them on the 160x120, 3 s sample and checks the
 * probed output. It also checks that hardware slot labels and arguments follow the GPU scan fields
 * in Settings, which is why these tests share the Settings collection.
 */
namespace FFmpegGUI_Cutter.Tests;

[Collection("Settings")]
public class VideoTranscodeTests
{
    private static readonly VideoCodecSlot CpuH264 = VideoTranscode.SlotDefinitions.Single(s => s.Tag == "h264_cpu");

    /// <summary>Encodes the 160x120 sample as the test preview does: -vf from the filter string, then the encoder args.</summary>
    private static Dictionary<string, string> Encode(VideoEncodeSettings settings)
    {
        string input = Media.MakeVideo(".mp4");
        string output = Media.TempPath(".mp4");
        string filter = VideoTranscode.BuildVideoFilterString(settings);
        // An empty filter string adds no -vf option at all.
        string vf = filter.Length == 0 ? "" : $"-vf \"{filter}\" ";
        // The filter goes in through -vf here, so the last argument is false; the preset test
        // passes true with no -vf and still gets scaled output.
        Media.Run("ffmpeg", $"-v error -i \"{input}\" {vf}{VideoTranscode.BuildVideoEncodingArgs(CpuH264, settings, false)} -y \"{output}\"");
        return Media.ProbeVideo(output);
    }

    [Fact]
    public void Rotation_comes_before_crop_and_setdar_sets_the_display_aspect()
    {
        var video = Encode(new VideoEncodeSettings
        {
            Screen = new VideoScreenSettings { Rotation = VideoRotationMode.Clockwise90, CropLeft = 10, CropRight = 10, DarMode = VideoDarMode.Dar16_9 }
        });

        Assert.Equal("h264", video["codec_name"]);
        // Rotating 160x120 clockwise gives 120x160, and removing 10 px from each side then leaves
        // 100x160; cropping first would have left 140x120, turned into 120x140.
        Assert.Equal(("100", "160"), (video["width"], video["height"]));
        Assert.Equal("16:9", video["display_aspect_ratio"]);
    }

    [Theory]
    [InlineData(VideoPipelineOrder.CropScalePad, "320", "260")]
    [InlineData(VideoPipelineOrder.ScaleCropPad, "300", "260")]
    [InlineData(VideoPipelineOrder.CropPadScale, "320", "240")]
    public void Pipeline_order_places_crop_scale_colour_and_pad(VideoPipelineOrder order, string width, string height)
    {
        // With CropScalePad, cropping 20 px gives 140x120, scaling gives 320x240, and 10 px pads
        // top and bottom give 320x260. ScaleCropPad crops after scaling, for 300x260. CropPadScale
        // pads to 140x140 and scales last to exactly 320x240. The colour values change no size.
        var video = Encode(new VideoEncodeSettings
        {
            Screen = new VideoScreenSettings
            {
                PipelineOrder = order, Mode = VideoScreenMode.Custom, CustomWidth = 320, CustomHeight = 240,
                CropLeft = 20, PadTop = 10, PadBottom = 10, Brightness = 10, Contrast = -20, Saturation = 30, Gamma = -50
            }
        });

        Assert.Equal((width, height), (video["width"], video["height"]));
    }

    [Fact]
    public void Preset_scale_and_frame_rate_reach_the_output_with_the_filter_included()
    {
        string input = Media.MakeVideo(".mp4");
        string output = Media.TempPath(".mkv");
        var settings = new VideoEncodeSettings { FrameRate = "5", Screen = new VideoScreenSettings { Mode = VideoScreenMode.Preset480p } };
        Media.Run("ffmpeg", $"-v error -i \"{input}\" {VideoTranscode.BuildVideoEncodingArgs(CpuH264, settings, true)} -y \"{output}\"");

        var video = Media.ProbeVideo(output);
        Assert.Equal(("854", "480", "5/1"), (video["width"], video["height"], video["r_frame_rate"]));
    }

    [Fact]
    public void Bitrate_replaces_crf_and_hardware_slots_follow_the_gpu_scan()
    {
        string cpu = VideoTranscode.BuildVideoEncodingArgs(CpuH264, new VideoEncodeSettings { Bitrate = "3500k", Crf = 30 }, false);
        Assert.Contains("-b:v 3500k", cpu);
        Assert.DoesNotContain("-crf", cpu);

        var hw = VideoTranscode.SlotDefinitions.Single(s => s.Tag == "h264_hw");
        Assert.EndsWith("(Hardware: 未スキャン)", hw.Label);
        // The same slot's label is read again after this, showing it is worked out from the
        // current Settings on each read.
        Settings.GpuScanDate = "2026-12-13 10:00";
        try
        {
            // A scan that found no H.264 encoder is not shown as unscanned.
            Assert.EndsWith("(Hardware: 利用できません)", hw.Label);
            Settings.GpuScanH264Encoder = "h264_nvenc";
            Assert.Equal("-c:v h264_nvenc -preset p6 -rc vbr -cq 28 -b:v 0",
                VideoTranscode.BuildVideoEncodingArgs(hw, new VideoEncodeSettings { Crf = 28, PresetValue = "p6" }, false));
        }
        finally
        {
            // Clearing both fields restores the unscanned state that the label check above expects
            // on a later run.
            Settings.GpuScanH264Encoder = null;
            Settings.GpuScanDate = null;
        }
    }

    [Fact]
    public void Nothing_set_gives_an_empty_filter_and_the_copy_slot_copies()
    {
        Assert.Equal("", VideoTranscode.BuildVideoFilterString(new VideoEncodeSettings()));
        // The copy slot ignores the frame rate and the filter flag.
        Assert.Equal("-c:v copy", VideoTranscode.BuildVideoEncodingArgs(VideoCodecSlot.Selected, new VideoEncodeSettings { FrameRate = "30" }, true));
    }
}
