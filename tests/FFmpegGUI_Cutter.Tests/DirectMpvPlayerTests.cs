/*
 * Runs DirectMpvPlayer against a real libmpv. The system libmpv.so.2 is linked into a temporary
 * folder under the Windows file name the player loads. One video is then loaded paused, seeked,
 * played and disposed in that order, with Position polled after each step.
 */
namespace FFmpegGUI_Cutter.Tests;

public class DirectMpvPlayerTests
{
    /// <summary>Polls the player until the condition holds or 5 s pass.</summary>
    private static double WaitFor(DirectMpvPlayer player, Func<double, bool> condition)
    {
        // Gives up after 100 sleeps of 50 ms and still returns the last position, so a failed
        // assertion shows the value actually reached.
        for (int i = 0; i < 100 && !condition(player.Position); i++) Thread.Sleep(50);
        return player.Position;
    }

    [Fact]
    public void Loads_libmpv_from_the_dll_folder_then_loads_seeks_plays_and_disposes()
    {
        // The program looks for libmpv-2.dll in its folder; Debian's libmpv stands in under that name.
        string libmpv = Directory.GetDirectories("/usr/lib", "*-linux-gnu")
            .Select(d => Path.Combine(d, "libmpv.so.2")).First(File.Exists);
        string dllDir = Directory.CreateTempSubdirectory("ffgc_mpv").FullName;
        File.CreateSymbolicLink(Path.Combine(dllDir, "libmpv-2.dll"), libmpv);
        string video = Media.MakeVideo(".mp4");

        var player = new DirectMpvPlayer(IntPtr.Zero, dllDir);
        Assert.True(player.IsInitialized);

        player.LoadFile(video, 1.0, paused: true);
        Assert.Equal(1.0, WaitFor(player, p => p > 0.9), 1);

        player.SeekExact(2.5);
        Assert.Equal(2.5, WaitFor(player, p => p > 2.4), 1);

        player.Play();
        Assert.True(WaitFor(player, p => p > 2.7) > 2.7);

        player.Dispose();
        Assert.False(player.IsInitialized);
    }
}
