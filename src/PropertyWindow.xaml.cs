/*
 * Runs ffprobe on each file and on an optional replacement audio file, then shows a text summary
 * of container and stream details. On Loaded, the files are described in order and the combined
 * text is cached in _filesText. The replacement audio block is kept separately in
 * _replacedAudioText, so ReloadWithReplacedAudio can replace just that block without probing the
 * files again. DescribeFileAsync runs the blocking RunFfprobe on a worker thread, parses its JSON,
 * and turns any failure into an error line under that file's heading, so one unreadable file does
 * not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// 各ファイル（と差し替え音声）について ffprobe が報告するコンテナとストリームの情報を表示する。
    /// </summary>
    public partial class PropertyWindow : Window
    {
        private readonly List<string> _files;
        private readonly string? _ffprobePath;
        private string? _replacedAudioPath;
        private string _filesText = "";
        private string _replacedAudioText = "";

        public PropertyWindow(IEnumerable<string> files, string? ffprobePath, Window owner, string? replacedAudioPath)
        {
            InitializeComponent();
            // Copied into a list so the sequence is enumerated once, at construction.
            _files = new List<string>(files);
            _ffprobePath = ffprobePath;
            _replacedAudioPath = replacedAudioPath;
            Owner = owner;
            // Each await finishes one ffprobe run before the next starts, so the headings appear
            // in input order.
            Loaded += async (s, e) =>
            {
                var sb = new StringBuilder();
                foreach (var file in _files)
                    sb.Append(await DescribeFileAsync(file, "■ "));
                _filesText = sb.ToString();
                await ReloadReplacedAudioAsync();
            };
        }

        /// <summary>差し替え音声の表示を更新する。null で差し替えなしの表示に戻す。</summary>
        public async void ReloadWithReplacedAudio(string? path)
        {
            // The path is stored before reloading so that any later reload, including the one at
            // the end of Loaded, uses the latest value.
            _replacedAudioPath = path;
            await ReloadReplacedAudioAsync();
        }

        private async Task ReloadReplacedAudioAsync()
        {
            // The field is read once, so the null check and the probe both use the same path.
            string? path = _replacedAudioPath;
            _replacedAudioText = path == null ? "" : await DescribeFileAsync(path, "■ 差し替え音声: ");
            // File descriptions come first, followed by the replacement audio block, which is
            // empty when no path is set.
            TxtInfo.Text = _filesText + _replacedAudioText;
        }

        private async Task<string> DescribeFileAsync(string file, string heading)
        {
            var sb = new StringBuilder();
            sb.AppendLine(heading + Path.GetFileName(file));
            try
            {
                // Throwing here sends a missing ffprobe through the same catch, so every file
                // shows the message as a read error.
                if (_ffprobePath == null) throw new InvalidOperationException("ffprobe.exe が見つかりません。");
                // The probe runs off the UI thread, and the await resumes on the UI thread before
                // the builder and TxtInfo are touched.
                string json = await Task.Run(() => RunFfprobe(file));
                var root = JsonSerializer.Deserialize<FfprobeRoot>(json);
                var format = root?.Format;
                if (format != null)
                {
                    sb.AppendLine($"  コンテナ: {format.FormatName}");
                    // ffprobe gives these numbers as strings, and a value that is missing or
                    // cannot be parsed just omits its line. For example, duration "75.5" shows
                    // 00:01:15.500, size "1572864" shows 1.5 MB, and bit_rate "2500000" shows 2500
                    // kbps.
                    if (TryParse(format.Duration, out double dur))
                        sb.AppendLine($"  再生時間: {TimeSpan.FromSeconds(dur):hh\\:mm\\:ss\\.fff}");
                    if (TryParse(format.Size, out double size))
                        sb.AppendLine($"  サイズ: {size / 1024.0 / 1024.0:0.##} MB ({size:N0} バイト)");
                    if (TryParse(format.BitRate, out double br))
                        sb.AppendLine($"  ビットレート: {br / 1000.0:0} kbps");
                }
                // When there is no Streams array, no stream lines are written.
                foreach (var st in root?.Streams ?? new List<FfprobeStream>())
                {
                    string line = $"  #{st.Index} ";
                    if (st.CodecType == "video")
                    {
                        line += $"映像: {st.CodecName}  {st.Width}x{st.Height}";
                        if (TryParseRate(st.AvgFrameRate, out double fps)) line += $"  {fps:0.###} fps";
                        line += $"  {st.PixFmt}";
                        if (st.Disposition?.AttachedPic != 0) line += "  (添付画像)";
                    }
                    else if (st.CodecType == "audio")
                    {
                        line += $"音声: {st.CodecName}  {st.SampleRate} Hz  {st.Channels} ch";
                        if (TryParse(st.BitRate, out double abr)) line += $"  {abr / 1000.0:0} kbps";
                    }
                    else
                    {
                        // Other stream types, such as subtitles or data, show their raw codec
                        // type.
                        line += $"{st.CodecType}: {st.CodecName}";
                    }
                    sb.AppendLine(line);
                }
            }
            catch (Exception ex)
            {
                // The heading written above stays in place, so the error appears under the file it
                // belongs to.
                sb.AppendLine("  読み取りエラー: " + ex.Message);
            }
            sb.AppendLine();
            return sb.ToString();
        }

        private string RunFfprobe(string file)
        {
            // "-v error" limits stderr to error messages, so stderr holds only text suitable for
            // the exception message.
            var psi = new ProcessStartInfo
            {
                FileName = _ffprobePath,
                Arguments = $"-v error -print_format json -show_streams -show_format \"{file}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using var proc = Process.Start(psi)!;
            // stderr is read asynchronously while stdout is read to the end, so neither pipe fills
            // up and blocks ffprobe.
            var errTask = proc.StandardError.ReadToEndAsync();
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            // A non-zero exit becomes an exception carrying ffprobe's error text, which
            // DescribeFileAsync catches and displays.
            if (proc.ExitCode != 0) throw new InvalidOperationException(errTask.Result.Trim());
            return output;
        }

        /// <summary>
        /// Invariant culture makes "." the decimal separator whatever the user's locale is.
        /// </summary>
        private static bool TryParse(string? s, out double value) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static bool TryParseRate(string? rate, out double fps)
        {
            fps = 0;
            var parts = (rate ?? "").Split('/');
            // A rate such as "30000/1001" gives 29.97002997…, shown as 29.97. A missing slash, a
            // zero denominator or a non-positive result returns false.
            return parts.Length == 2 && TryParse(parts[0], out double n) && TryParse(parts[1], out double d) && d > 0 && (fps = n / d) > 0;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
