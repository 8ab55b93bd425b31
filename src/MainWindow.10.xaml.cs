/*
 * Covers the parts of the main window that run FFmpeg tools: ffprobe stream checks, silence
 * detection for audio mode, audio-mode export, video format selection and GPU encoder scanning.
 * ffprobe and ffmpeg run as hidden child processes. RunFfprobeAsync returns stdout as text, empty
 * on any failure, and small parsers split it into CSV lines. Export and scanning read the choices
 * held in _currentVideoSlot and _videoEncodeSettings and write results into Settings. Long tasks
 * keep their CancellationTokenSource in a field so the window's Closing handler can cancel them,
 * and in finally they clear the field only if it still holds their own source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bitrate, CRF, frame rate, preset and screen values for video output; the settings dialog
        /// replaces the whole object when confirmed.
        /// </summary>
        private VideoEncodeSettings _videoEncodeSettings = new();

        // ================================================================
        // ffprobe による追加の検査
        // ================================================================
        /// <summary>ffprobe の標準出力を返す。失敗・キャンセル時は空文字列。</summary>
        private static async Task<string> RunFfprobeAsync(string ffprobePath, string arguments, CancellationToken token)
        {
            try
            {
                // stdout is decoded as UTF-8 so that non-ASCII names in ffprobe output come
                // through intact.
                ProcessStartInfo psi = new()
                {
                    FileName = ffprobePath,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new() { StartInfo = psi };
                // Kill(true) ends the whole process tree; the try covers a process that has
                // already exited or not yet started.
                using var reg = token.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                // A damaged stream can fill the error pipe with messages, so it is drained.
                process.BeginErrorReadLine();
                // WaitAsync lets cancellation end the wait even while the pipe is still open; with
                // ConfigureAwait(false) the rest may run off the UI thread, so nothing here
                // touches controls.
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token).ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                return output;
            }
            catch
            {
                // Any exception, cancellation included, gives "", which parses to no lines.
                return "";
            }
        }

        /// <summary>
        /// Splits on both CR and LF, drops blank entries and trims each line, e.g. "0\r\n1\r\n"
        /// becomes "0" and "1".
        /// </summary>
        private static string[] SplitLines(string output) =>
            output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();

        /// <summary>添付画像（カバーアート）ではない映像ストリームがあれば true。</summary>
        private async Task<bool> HasVideoStreamAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            // Each video stream gives one line holding its attached_pic flag; a first field of "0"
            // means a real video stream, so audio with only cover art gives "1" and false.
            string output = await RunFfprobeAsync(ffprobePath,
                $"-v error -select_streams v -show_entries stream_disposition=attached_pic -of csv=p=0 \"{filePath}\"", token);
            return SplitLines(output).Any(l => l.Split(',')[0] == "0");
        }

        /// <summary>先頭 300 フレームのピクチャタイプ（I / P / B）を表示順で返す。</summary>
        private static async Task<string[]> ProbeFrameTypesAsync(string ffprobePath, string filePath, CancellationToken token) =>
            SplitLines(await RunFfprobeAsync(ffprobePath,
                $"-v error -select_streams v:0 -read_intervals %+#300 -show_entries frame=pict_type -of csv=p=0 \"{filePath}\"", token))
            .Select(l => l.Split(',')[0]).ToArray();

        /// <summary>先頭 300 フレームの中に B フレームがあれば true。</summary>
        private async Task<bool> ProbeHasBvopWmvAsync(string ffprobePath, string filePath, CancellationToken token = default) =>
            (await ProbeFrameTypesAsync(ffprobePath, filePath, token)).Contains("B");

        /// <summary>
        /// Open GOP かつ B フレームあり：表示順で I フレームの直前に B フレームがある（次の GOP の I を参照する）。
        /// </summary>
        private async Task<bool> ProbeIsOpenGopAndHasBvopMpegAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            string[] types = await ProbeFrameTypesAsync(ffprobePath, filePath, token);
            // Starts at 1 so that each frame can be compared with the one before it.
            for (int i = 1; i < types.Length; i++)
            {
                if (types[i] == "I" && types[i - 1] == "B") return true;
            }
            return false;
        }

        private async Task<(int AudioCount, int SubtitleCount)> ProbeTsStreamsAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            // Each output line is "index,codec_type"; lines with fewer than two fields are
            // dropped.
            string output = await RunFfprobeAsync(ffprobePath,
                $"-v error -show_entries stream=index,codec_type -of csv=p=0 \"{filePath}\"", token);
            // TS では各ストリームがプログラムの下にもう一度出るので、index ごとに 1 回だけ数える。
            string[] types = SplitLines(output).Select(l => l.Split(',')).Where(p => p.Length >= 2)
                .DistinctBy(p => p[0]).Select(p => p[1]).ToArray();
            return (types.Count(t => t == "audio"), types.Count(t => t == "subtitle"));
        }

        // ================================================================
        // 無音区間の検出（音声編集モード）
        // ================================================================
        private async Task StartSilenceDetectionAsync(string filePath)
        {
            // Only one detection runs at a time, and nothing happens without ffmpeg.
            if (_isSilenceDetectRunning) return;
            string? ffmpegPath = GetToolPath("ffmpeg.exe");
            if (ffmpegPath == null) return;

            // Kept in a field so that closing the window can cancel the scan.
            var cts = new CancellationTokenSource();
            _silenceDetectCts = cts;
            var token = cts.Token;
            _isSilenceDetectRunning = true;
            TxtStatus.Text = "無音区間を解析中...";

            var errorOutput = new StringBuilder();
            try
            {
                // A cancelled scan stops waiting at once; its ffmpeg run ends by itself and its result is dropped.
                await RunFfmpegProcessAsync(ffmpegPath, $"-hide_banner -nostats -i \"{filePath}\" -vn -sn -dn -af silencedetect=noise=-50dB:d=0.5 -f null -", errorOutput)
                    .WaitAsync(token);

                // silencedetect reports in stderr, captured in errorOutput; the filter treats
                // audio below -50 dB lasting at least 0.5 s as silence, and -f null discards the
                // decoded output.
                var ranges = new List<(double StartSec, double EndSec)>();
                double? start = null;
                // Each start is paired with the next end, e.g. "silence_start: 3.2" then
                // "silence_end: 4.9" gives (3.2, 4.9); an end with no start before it is dropped,
                // and a second start replaces the first.
                foreach (Match m in Regex.Matches(errorOutput.ToString(), @"silence_(start|end): (-?[0-9.]+)"))
                {
                    // The pattern allows negative times; they are raised to 0.
                    double sec = Math.Max(0, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    if (m.Groups[1].Value == "start") start = sec;
                    else if (start.HasValue)
                    {
                        ranges.Add((start.Value, sec));
                        start = null;
                    }
                }
                // A file that ends in silence reports no silence_end for the last range.
                if (start.HasValue && _durationSeconds > start.Value) ranges.Add((start.Value, _durationSeconds));

                // The result is dropped if the scan was cancelled or another file was opened in
                // the meantime; paths are compared case-insensitively.
                if (token.IsCancellationRequested || !string.Equals(_currentVideoPath, filePath, StringComparison.OrdinalIgnoreCase)) return;
                _silenceRanges.Clear();
                _silenceRanges.AddRange(ranges);
                UpdateSilenceOverlays();
                TxtStatus.Text = $"無音区間を {_silenceRanges.Count} 箇所検出しました。";
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The field is cleared only if it still holds this run's source.
                if (_silenceDetectCts == cts) _silenceDetectCts = null;
                _isSilenceDetectRunning = false;
            }
        }

        private void ApplySilenceOption()
        {
            UpdateSilenceOverlays();
            // Detection starts only when the option is on, the mode is audio, a file is open, no
            // ranges are known yet and no scan is running; the task is not awaited.
            if (OptionShowSilence && _editMode == EditMode.Audio && !string.IsNullOrEmpty(_currentVideoPath)
                && _silenceRanges.Count == 0 && !_isSilenceDetectRunning)
            {
                _ = StartSilenceDetectionAsync(_currentVideoPath);
            }
        }

        // ================================================================
        // 出力
        // ================================================================
        private async Task<int> RunFfmpegAsync(string arguments, StringBuilder errorOutput, double progressTotalSeconds, double progressBaseSeconds)
        {
            string? ffmpegPath = GetToolPath("ffmpeg.exe");
            // A missing ffmpeg gives exit code -1 with a message in errorOutput, which the caller
            // shows like any other failure.
            if (ffmpegPath == null)
            {
                errorOutput.AppendLine("ffmpeg.exe が見つかりませんでした。");
                return -1;
            }
            return await RunFfmpegProcessAsync(ffmpegPath, arguments, errorOutput, progressTotalSeconds, progressBaseSeconds, _progressDialog);
        }

        /// <summary>
        /// 音声編集モードの保存：残す区間を 1 つの音声ファイルに出力する。複数区間はコピーで切り出してから結合し、
        /// 結合時に音声形式・加工を適用する。
        /// </summary>
        private async Task ExecuteAudioCutAsync()
        {
            // The input must still exist on disk, since it may have been moved after it was
            // opened.
            if (string.IsNullOrEmpty(_currentVideoPath) || !File.Exists(_currentVideoPath))
            {
                MessageBox.Show("有効な音声ファイルが選択されていません。", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (GetToolPath("ffmpeg.exe") == null)
            {
                MessageBox.Show("ffmpeg.exe が見つかりませんでした。\n「FFmpeg」フォルダに ffmpeg.exe と ffprobe.exe を配置してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var keeps = GetKeepRangesForExport();
            // A null list ends the save without further prompts.
            if (keeps == null) return;

            var saveDialog = CreateAudioSaveDialog(_currentVideoPath, "edited", _audioCodec ?? "", SelectedAudioCodec);
            if (saveDialog.ShowDialog() != true) return;

            string outputPath = saveDialog.FileName;
            string chosenExt = Path.GetExtension(outputPath).ToLowerInvariant();
            // Writing to the input path is refused because ffmpeg would be reading and overwriting
            // the same file.
            if (string.Equals(outputPath, _currentVideoPath, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("入力ファイルと同じパスには上書き保存できません。別のファイル名を指定してください。", "保存エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Null means the user declined the re-encode prompt.
            string? audioArgs = BuildAudioModeEncodingArgs(chosenExt);
            if (audioArgs == null) return;

            try
            {
                // The output folder is remembered for the next dialog; failures here do not stop
                // the save.
                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Settings.SaveDirectory = dir;
                    Settings.Save();
                }
            }
            catch { }

            // A unique temporary folder per run holds the segment files and the concat list;
            // finally deletes it.
            string tempDir = Path.Combine(Path.GetTempPath(), "ffmpeggui_audio_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            // Total kept time drives the progress bar, e.g. ranges (0, 10) and (20, 25) give 15 s.
            double totalKeepSeconds = keeps.Sum(k => k.en - k.st);

            try
            {
                BtnExecuteCut.IsEnabled = false;
                BtnOpenFile.IsEnabled = false;
                _progressDialog = new ProgressWindow { Owner = this };
                _progressDialog.Show();
                TxtStatus.Text = "保存処理中...";

                var errorOutput = new StringBuilder();
                int exit = 0;
                bool cancelled = false;

                // A single range is cut and encoded in one ffmpeg run; -map 0:a:0 keeps only the
                // first audio stream.
                if (keeps.Count == 1)
                {
                    var (st, en) = keeps[0];
                    _progressDialog?.SetMessage("音声を切り出し中 (FFmpeg)...");
                    // Duration in invariant culture with three decimals, e.g. 4.5 becomes "4.500".
                    string dur = CalculateSegmentDuration(st, en).ToString("F3", CultureInfo.InvariantCulture);
                    exit = await RunFfmpegAsync($"-ss {CalculateSeekTime(st)} -i \"{_currentVideoPath}\" -t {dur} -map 0:a:0 -vn -sn -dn {audioArgs} -y \"{outputPath}\"",
                        errorOutput, totalKeepSeconds, 0);
                    if (_progressDialog?.IsCancelRequested == true) cancelled = true;
                }
                else
                {
                    // With several ranges each second is processed twice, once copied and once
                    // joined, so progress runs over twice the kept time; e.g. 15 s kept gives a
                    // total of 30, and the join starts at base 15.
                    var segFiles = new List<string>();
                    double doneSeconds = 0;
                    for (int i = 0; i < keeps.Count; i++)
                    {
                        if (_progressDialog?.IsCancelRequested == true)
                        {
                            cancelled = true;
                            break;
                        }

                        var (st, en) = keeps[i];
                        // Matroska audio holds any codec, so each range is copied unchanged.
                        string seg = Path.Combine(tempDir, $"seg{i}.mka");
                        string dur = CalculateSegmentDuration(st, en).ToString("F3", CultureInfo.InvariantCulture);
                        _progressDialog?.SetMessage($"セグメント {i + 1}/{keeps.Count} を切り出し中...");
                        // Cleared before each run so that an error message shows only the step
                        // that failed.
                        errorOutput.Clear();
                        exit = await RunFfmpegAsync($"-ss {CalculateSeekTime(st)} -i \"{_currentVideoPath}\" -t {dur} -map 0:a:0 -vn -sn -dn -c:a copy -y \"{seg}\"",
                            errorOutput, totalKeepSeconds * 2, doneSeconds);
                        if (_progressDialog?.IsCancelRequested == true)
                        {
                            cancelled = true;
                            break;
                        }
                        // A nonzero exit stays in exit, so the join is skipped and the error
                        // branch reports that code and its output.
                        if (exit != 0 || !File.Exists(seg)) break;
                        segFiles.Add(seg);
                        // Advances the progress base by the length of the range just copied.
                        doneSeconds += en - st;
                    }

                    if (!cancelled && exit == 0)
                    {
                        string concatTxt = Path.Combine(tempDir, "concat.txt");
                        // Written as UTF-8 without a byte order mark, so the list's first line
                        // starts with plain text.
                        File.WriteAllText(concatTxt, BuildConcatListContent(segFiles), new UTF8Encoding(false));
                        _progressDialog?.SetMessage("セグメントを結合・出力中...");
                        errorOutput.Clear();
                        // -safe 0 lets the concat demuxer accept the absolute temporary paths; the
                        // chosen audio encoding is applied only in this final run.
                        exit = await RunFfmpegAsync($"-f concat -safe 0 -i \"{concatTxt}\" -map 0:a {audioArgs} -y \"{outputPath}\"",
                            errorOutput, totalKeepSeconds * 2, doneSeconds);
                        if (_progressDialog?.IsCancelRequested == true) cancelled = true;
                    }
                }

                // A cancelled save deletes any partial output file.
                if (cancelled)
                {
                    TryDeleteFile(outputPath);
                    await CloseProgressDialogAsync("保存処理をキャンセルしました", false);
                    MessageBox.Show("保存処理をキャンセルしました。", "キャンセル", MessageBoxButton.OK, MessageBoxImage.Information);
                    TxtStatus.Text = "保存処理をキャンセルしました";
                }
                else if (exit == 0 && File.Exists(outputPath))
                {
                    await CloseProgressDialogAsync("保存が完了しました", true);
                    TxtStatus.Text = $"保存完了: {Path.GetFileName(outputPath)}";
                    MessageBox.Show($"編集結果の保存が正常に完了しました！\n\n出力先:\n{outputPath}", "保存完了", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    await CloseProgressDialogAsync("エラーが発生しました", false);
                    MessageBox.Show($"FFmpeg の実行中にエラーが発生しました (終了コード: {exit}):\n\n{errorOutput}", "処理エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    TxtStatus.Text = "保存処理に失敗しました";
                }
            }
            catch (Exception ex)
            {
                await CloseProgressDialogAsync("エラーが発生しました", false);
                MessageBox.Show($"処理中に予期せぬエラーが発生しました:\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatus.Text = "エラーが発生しました";
            }
            finally
            {
                // Buttons are re-enabled on every path, including after an exception.
                BtnExecuteCut.IsEnabled = true;
                BtnOpenFile.IsEnabled = true;
                CloseProgressDialog();
                // The temporary folder is removed whatever the outcome; failure to delete it is
                // ignored.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
        }

        // ================================================================
        // 映像形式
        // ================================================================
        private void RefreshVideoFormatItems()
        {
            // The current slot is selected again after the list is rebuilt; if it is not among the
            // definitions, IndexOf gives -1 and nothing is selected.
            var current = _currentVideoSlot;
            CmbVideoFormat.Items.Clear();
            foreach (var slot in VideoTranscode.SlotDefinitions)
                CmbVideoFormat.Items.Add(new ComboBoxItem { Content = slot.Label, Tag = slot });
            CmbVideoFormat.SelectedIndex = Array.IndexOf(VideoTranscode.SlotDefinitions, current);
        }

        private void CmbVideoFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only items tagged with a slot change the choice; an empty selection keeps the
            // previous slot.
            if (CmbVideoFormat.SelectedItem is ComboBoxItem { Tag: VideoCodecSlot slot })
                _currentVideoSlot = slot;
        }

        private void BtnVideoSettings_Click(object sender, RoutedEventArgs e)
        {
            var s = _videoEncodeSettings;
            // The dialog gets the current values plus the file, playhead time, duration and ffmpeg
            // path for its preview.
            var win = new VideoSettingsWindow(_currentVideoSlot.Label, s.Bitrate, s.Crf, s.FrameRate, _currentVideoSlot.PresetOptions, s.PresetValue,
                IsVideoCopyRequested(), s.Screen, _currentVideoPath, SliderTimeline.Value, _durationSeconds, GetToolPath("ffmpeg.exe"))
            {
                Owner = this
            };
            if (win.ShowDialog() != true) return;

            // Built only when the dialog is confirmed; cancelling leaves the previous settings
            // unchanged.
            _videoEncodeSettings = new VideoEncodeSettings
            {
                Bitrate = win.SelectedBitrate,
                Crf = win.Crf,
                FrameRate = win.SelectedFps,
                PresetValue = win.SelectedPreset,
                Screen = win.ScreenSettings
            };
            TxtStatus.Text = "映像設定を更新しました。";
        }

        private bool IsVideoCopyRequested() => _currentVideoSlot.IsCopy;

        /// <summary>出力される映像コーデック名。コピーでは元のコーデック。</summary>
        private string EffectiveOutputVideoCodec => IsVideoCopyRequested() ? _videoCodec ?? "" : _currentVideoSlot.CodecName;

        private bool ValidateVideoEncodeSelection()
        {
            // Fails only for a hardware slot with no encoder found, e.g. a hardware H.265 choice
            // before any GPU scan has found one.
            if (!_currentVideoSlot.IsHardware || _currentVideoSlot.Encoder != null) return true;
            MessageBox.Show($"{_currentVideoSlot.BaseName} の Hardware エンコーダーが見つかっていません。\n\n" +
                            "オプションの「GPU エンコーダーをスキャン」を実行するか、映像形式で CPU を選択してください。",
                            "映像形式", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        private void UpdateVideoEncodeControlsEnabledState()
        {
            // Audio mode has no video output, so the video format, settings and container controls
            // are disabled.
            bool enabled = _editMode != EditMode.Audio;
            CmbVideoFormat.IsEnabled = enabled;
            BtnVideoSettings.IsEnabled = enabled;
            CmbContainer.IsEnabled = enabled;
        }

        /// <summary>切り抜き・余白などは元の動画に合わせた値のため、別のファイルを開いたら戻す。</summary>
        private void ResetVideoScreenSettings() => _videoEncodeSettings.Screen = new VideoScreenSettings();

        /// <summary>
        /// Both builders call VideoTranscode.BuildVideoEncodingArgs with the same slot and settings
        /// and differ only in the last flag.
        /// </summary>
        private string BuildVideoEncodingArgsForOutput() => VideoTranscode.BuildVideoEncodingArgs(_currentVideoSlot, _videoEncodeSettings, true);

        private string BuildVideoEncoderArgsOnly() => VideoTranscode.BuildVideoEncodingArgs(_currentVideoSlot, _videoEncodeSettings, false);

        private string BuildVideoFilterStringOnly() => VideoTranscode.BuildVideoFilterString(_videoEncodeSettings);

        /// <summary>コピー時、パックされた B フレームを含む MPEG-4 Part 2（DivX/Xvid）を標準形式に戻す。</summary>
        private string BuildVideoBitstreamFilterOption() =>
            IsVideoCopyRequested() && string.Equals(_videoCodec, "mpeg4", StringComparison.OrdinalIgnoreCase) ? "-bsf:v mpeg4_unpack_bframes" : "";

        // ================================================================
        // GPU エンコーダーのスキャン
        // ================================================================
        private static readonly (string Codec, string Encoder, string Label)[] GpuEncoderCandidates =
        {
            ("h264", "h264_nvenc", "NVIDIA NVENC"), ("h264", "h264_qsv", "Intel QSV"), ("h264", "h264_amf", "AMD AMF"),
            ("hevc", "hevc_nvenc", "NVIDIA NVENC"), ("hevc", "hevc_qsv", "Intel QSV"), ("hevc", "hevc_amf", "AMD AMF"),
            ("av1", "av1_nvenc", "NVIDIA NVENC"), ("av1", "av1_qsv", "Intel QSV"), ("av1", "av1_amf", "AMD AMF"),
        };

        private void UpdateGpuScanMenuHeader()
        {
            if (_mnuGpuScan == null) return;
            // Shows a stop label while scanning, otherwise the time of the last saved scan if
            // there is one.
            _mnuGpuScan.Header = _isGpuScanning ? "GPU スキャンを中止"
                : Settings.GpuScanDate == null ? "GPU エンコーダーをスキャン" : $"GPU エンコーダーをスキャン（前回: {Settings.GpuScanDate}）";
        }

        private async void MnuGpuScan_Click(object sender, RoutedEventArgs e)
        {
            // A second click during a scan cancels it; the cancel is checked before each
            // candidate, so a test already running finishes first.
            if (_isGpuScanning)
            {
                _gpuScanCts?.Cancel();
                return;
            }
            string? ffmpegPath = GetToolPath("ffmpeg.exe");
            if (ffmpegPath == null)
            {
                MessageBox.Show("ffmpeg.exe が見つかりませんでした。", "GPU スキャン", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var cts = new CancellationTokenSource();
            _gpuScanCts = cts;
            _isGpuScanning = true;
            UpdateGpuScanMenuHeader();
            // Holds the first working encoder per codec; candidates are tried in the order NVIDIA,
            // Intel, AMD.
            var found = new Dictionary<string, (string Encoder, string Label)>();
            try
            {
                foreach (var (codec, encoder, label) in GpuEncoderCandidates)
                {
                    if (cts.IsCancellationRequested) break;
                    // Once a codec has a working encoder, its remaining candidates are skipped.
                    if (found.ContainsKey(codec)) continue;
                    TxtStatus.Text = $"GPU エンコーダーを確認中: {encoder} ...";
                    // A short test encode tells whether the driver and device really accept the encoder.
                    int exit = await RunFfmpegProcessAsync(ffmpegPath,
                        $"-hide_banner -v error -f lavfi -i color=black:s=256x256:r=30 -frames:v 5 -c:v {encoder} -f null -", new StringBuilder());
                    // Exit code 0 means the encoder accepted five black 256x256 test frames.
                    if (exit == 0) found[codec] = (encoder, label);
                }

                // A cancelled scan returns before anything is written, so earlier scan results
                // stay in Settings.
                if (cts.IsCancellationRequested)
                {
                    TxtStatus.Text = "GPU スキャンを中止しました。";
                    return;
                }

                (string? Encoder, string? Label) Get(string codec) => found.TryGetValue(codec, out var f) ? (f.Encoder, f.Label) : (null, null);
                (Settings.GpuScanH264Encoder, Settings.GpuScanH264Label) = Get("h264");
                (Settings.GpuScanH265Encoder, Settings.GpuScanH265Label) = Get("hevc");
                (Settings.GpuScanAv1Encoder, Settings.GpuScanAv1Label) = Get("av1");
                // The pairs above store nulls for a codec with no working encoder, replacing any
                // earlier result; the scan time is saved with them.
                Settings.GpuScanDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                Settings.Save();
                // The format list is rebuilt so that hardware slots reflect the encoders just
                // found.
                RefreshVideoFormatItems();

                // One summary line per codec, showing the vendor and encoder name, or that none is
                // available.
                string summary = string.Join("\n", new[] { ("h264", "H.264"), ("hevc", "H.265"), ("av1", "AV1") }
                    .Select(c => $"{c.Item2}: " + (found.TryGetValue(c.Item1, out var f) ? $"{f.Label} ({f.Encoder})" : "利用できません")));
                TxtStatus.Text = "GPU スキャンが完了しました。";
                MessageBox.Show("GPU エンコーダーのスキャン結果:\n\n" + summary, "GPU スキャン", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Runs after success, cancellation or an exception, restoring the menu header and
                // clearing the field only if it still holds this scan's source.
                _isGpuScanning = false;
                if (_gpuScanCts == cts) _gpuScanCts = null;
                UpdateGpuScanMenuHeader();
            }
        }
    }
}
