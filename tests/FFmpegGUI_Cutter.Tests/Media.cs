using System.Diagnostics;

namespace FFmpegGUI_Cutter.Tests;

/// <summary>Makes small samples with the real ffmpeg and reads them back with ffprobe.</summary>
internal static class Media
{
    public static string TempPath(string extension) =>
        Path.Combine(Path.GetTempPath(), $"ffgc_{Guid.NewGuid():N}{extension}");

    /// <summary>Runs a tool from PATH and returns its standard output; a non-zero exit fails the test.</summary>
    public static string Run(string tool, string arguments)
    {
        var psi = new ProcessStartInfo(tool, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        string stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{tool} {arguments} exited {p.ExitCode}: {stderr.Result}");
        return stdout;
    }

    /// <summary>3 s of 160x120 video at 10 fps with a keyframe every 10 frames (0, 1 and 2 s).</summary>
    public static string MakeVideo(string extension, string extraInputs = "", string extraOutput = "")
    {
        string path = TempPath(extension);
        Run("ffmpeg", $"-v error -f lavfi -i testsrc=size=160x120:rate=10 {extraInputs} -t 3 " +
            $"-c:v mpeg4 -g 10 -bf 0 {extraOutput} -y \"{path}\"");
        return path;
    }

    /// <summary>The first video stream's facts as ffprobe reports them (codec_name, width, height, ...).</summary>
    public static Dictionary<string, string> ProbeVideo(string path) =>
        Run("ffprobe", "-v error -select_streams v:0 -show_entries " +
            $"stream=codec_name,width,height,display_aspect_ratio,r_frame_rate -of default=nw=1 \"{path}\"")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().Split('=', 2))
            .ToDictionary(kv => kv[0], kv => kv[1]);
}
