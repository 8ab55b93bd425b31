/*
 * Tests the tool path lookup and the Settings round trip through setting.ini. The shared
 * collection keeps these tests from running alongside others that change the static Settings.
 */
namespace FFmpegGUI_Cutter.Tests;

[Collection("Settings")]
public class ToolAndSettingsTests
{
    [Fact]
    public void GetToolPath_prefers_the_FFmpeg_folder_beside_the_program()
    {
        string name = $"tool_{Guid.NewGuid():N}.exe";
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string inFolder = Path.Combine(baseDir, "FFmpeg", name);
        Directory.CreateDirectory(Path.GetDirectoryName(inFolder)!);
        File.WriteAllText(inFolder, "");
        // A second copy beside the program shows that the FFmpeg subfolder wins when both exist.
        File.WriteAllText(Path.Combine(baseDir, name), "");

        Assert.Equal(inFolder, FFmpegToolHelper.GetToolPath(name));
    }

    [Fact]
    public void GetToolPath_gives_null_for_a_tool_found_nowhere()
    {
        Assert.Null(FFmpegToolHelper.GetToolPath($"missing_{Guid.NewGuid():N}.exe"));
    }

    [Fact]
    public void Save_then_Load_brings_values_back_from_setting_ini()
    {
        Settings.Volume = 0.25;
        Settings.SnapKeyframe = true;
        // A fractional width checks that doubles survive the file without rounding.
        Settings.WindowWidth = 1280.5;
        Settings.SaveDirectory = "/tmp/out";
        Settings.GpuScanH264Encoder = "h264_nvenc";
        Settings.Save();
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "setting.ini")));

        // Every value is changed before Load, so the asserts pass only if the values come back
        // from the file.
        Settings.Volume = 1;
        Settings.SnapKeyframe = false;
        Settings.WindowWidth = null;
        Settings.SaveDirectory = null;
        Settings.GpuScanH264Encoder = null;
        Settings.Load();

        Assert.Equal(0.25, Settings.Volume);
        Assert.True(Settings.SnapKeyframe);
        Assert.Equal(1280.5, Settings.WindowWidth);
        Assert.Equal("/tmp/out", Settings.SaveDirectory);
        Assert.Equal("h264_nvenc", Settings.GpuScanH264Encoder);
    }
}
