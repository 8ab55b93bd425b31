/*
 * Exports the edited video by building and running ffmpeg command lines. Concat and audio modes
 * are handed to their own methods; the video path first checks the source file, any replacement
 * audio, ffmpeg, the keep ranges and the codec and container choices, then asks for an output
 * file. It then takes one of four routes. Re-encode mode either trims in one pass or encodes each
 * range to a temporary segment and stream-copies them together; copy mode either seeks and copies
 * one range or copies each range and joins them while applying the encoding settings. Segments
 * live in a per-run temp folder that is removed at the end, and a local wrapper records every
 * command so Shift can show them on success.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
private async void BtnExecuteCut_Click(object sender, RoutedEventArgs e)
{
    // Reads the combo box into _editMode before branching, so the route taken matches what the
    // user currently sees.
    SyncEditModeFromComboBox();

    // Concat and audio modes are handled wholly by their own methods and return here; everything
    // below is the video cut path.
    if (_editMode == EditMode.Concat)
    {
        await ExecuteConcatMergeAsync();
        return;
    }
    else if (_editMode == EditMode.Audio)
    {
        await ExecuteAudioCutAsync();
        return;
    }

    // Existence is checked at click time because the file may have been moved or deleted after it
    // was loaded.
    if (string.IsNullOrEmpty(_currentVideoPath) || !File.Exists(_currentVideoPath))
    {
        MessageBox.Show("有効な動画ファイルが選択されていません。", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
    }

    // A null or empty replacement path means the video's own audio is used; only a set path is
    // required to exist.
    if (!string.IsNullOrEmpty(_replacedAudioPath) && !File.Exists(_replacedAudioPath))
    {
        MessageBox.Show($"差し替え指定された外部音声ファイルが見つかりませんでした:\n{_replacedAudioPath}\n\nファイルが移動・削除・リネームされていないか確認してください。", "保存エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
    }

    string? ffmpegPath = GetToolPath("ffmpeg.exe");
    if (ffmpegPath == null)
    {
        MessageBox.Show("ffmpeg.exe が見つかりませんでした。\n「FFmpeg」フォルダに ffmpeg.exe と ffprobe.exe を配置してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
    }

    // A null result means GetKeepRangesForExport has already told the user why, so this returns
    // silently.
    var keeps = GetKeepRangesForExport();
    if (keeps == null) return;

    // A false result from either validator ends the export here with no further message from this
    // method.
    if (!ValidateCopyCutBoundaryWarning(keeps))
    {
        return;
    }

    if (!ValidateVideoEncodeSelection())
    {
        return;
    }

    // The extension used from here on comes from the chosen file name, not from this default,
    // because the user may type another extension in the dialog.
    var saveDialog = CreateResolvedContainerSaveDialog(_currentVideoPath, "edited", ResolveContainerExtension(_currentVideoPath), "動画");

    if (saveDialog.ShowDialog() != true) return;

    string outputPath = saveDialog.FileName;
    string resolvedContainerExtension = Path.GetExtension(outputPath).ToLowerInvariant();

    var (hasFilter, filterString) = BuildAudioFilterString();
    // Codec compatibility is judged against the audio that will actually be written: the
    // replacement file's codec when replacing, else the video's own.
    string effectiveAudioCodec = _replacedAudioPath != null ? _replacedAudioCodec! : _audioCodec!;
    if (!ValidateContainerCompatibility(resolvedContainerExtension, EffectiveOutputVideoCodec, effectiveAudioCodec, SelectedAudioCodec, hasFilter)) return;

    // 保存先フォルダをコンフィグに記憶
    try
    {
        // Any failure while remembering the folder is swallowed so that a settings write problem
        // never blocks the export itself.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Settings.SaveDirectory = dir;
            Settings.Save();
        }
    }
    catch { }

    // Compared case-insensitively, as Windows paths are; every command below passes -y, so an
    // output equal to an input would overwrite a file ffmpeg is reading.
    if (string.Equals(outputPath, _currentVideoPath, StringComparison.OrdinalIgnoreCase) ||
        (_replacedAudioPath != null && string.Equals(outputPath, _replacedAudioPath, StringComparison.OrdinalIgnoreCase)))
    {
        MessageBox.Show("入力ファイルと同じパスには上書き保存できません。別のファイル名を指定してください。", "保存エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
    }

    // The GUID in "N" form gives 32 hex digits with no dashes, so each run gets its own folder for
    // seg files and concat.txt; the finally block deletes it.
    string tempDir = Path.Combine(Path.GetTempPath(), "ffmpeggui_edit_" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(tempDir);

    var executedCommands = new List<string>();
    // この中の RunFfmpegAsync 呼び出しは、実行するコマンドを記録してからメソッドの RunFfmpegAsync に渡す
    System.Threading.Tasks.Task<int> RunFfmpegAsync(string arguments, StringBuilder errorOutput, double progressTotalSeconds, double progressBaseSeconds)
    {
        executedCommands.Add("ffmpeg " + arguments);
        return this.RunFfmpegAsync(arguments, errorOutput, progressTotalSeconds, progressBaseSeconds);
    }
    // Total kept duration, used as the progress scale; for keeps (0,10) and (20,25) it is 15
    // seconds.
    double totalKeepSeconds = keeps.Sum(k => k.en - k.st);

    try
    {
        // Disabling both buttons stops a second export or a file reload from starting while the
        // awaits below are pending.
        BtnExecuteCut.IsEnabled = false;
        BtnOpenFile.IsEnabled = false;
        PnlLoadingOverlay.Visibility = Visibility.Collapsed;

        _progressDialog = new ProgressWindow { Owner = this };
        _progressDialog.Show();
        TxtStatus.Text = "保存処理中...";

        var errorOutput = new StringBuilder();
        int exit = 0;
        bool cancelled = false;

        // The settings are read once so the whole export uses one consistent set even if they
        // change meanwhile.
        bool keepSub = Settings.KeepSubtitles;
        bool fastStart = Settings.FastStart;
        bool isMp4 = string.Equals(resolvedContainerExtension, ".mp4", StringComparison.OrdinalIgnoreCase);
        bool isMkv = string.Equals(resolvedContainerExtension, ".mkv", StringComparison.OrdinalIgnoreCase);

        string fastStartOption = isMp4 && fastStart ? "-movflags +faststart" : "";
        // Temporary segments are MP4 for MP4 output and MKV for every other output, so the
        // copy-based concat step can write them into the final container.
        string segExt = isMp4 ? ".mp4" : ".mkv";

        string subtitleOption;
        string fs;
        // Subtitles are dropped with -sn when not kept; otherwise MP4 gets mov_text, MKV gets srt
        // and other containers copy the source format. subtitleOption and fs always receive the
        // same string.
        if (!keepSub)
        {
            subtitleOption = "-sn";
            fs = "-sn";
        }
        else if (isMp4)
        {
            subtitleOption = "-c:s mov_text";
            fs = "-c:s mov_text";
        }
        else if (isMkv)
        {
            subtitleOption = "-c:s srt";
            fs = "-c:s srt";
        }
        else
        {
            subtitleOption = "-c:s copy";
            fs = "-c:s copy";
        }

        string bsfOption = BuildVideoBitstreamFilterOption();
        string videoEncodingArgs = BuildVideoEncodingArgsForOutput();
        bool isCopyMode = IsVideoCopyRequested();

        // Re-checks the replacement file; hasAudioStream is true when a replacement exists or the
        // source reported an audio codec.
        bool hasReplacedAudio = !string.IsNullOrEmpty(_replacedAudioPath) && File.Exists(_replacedAudioPath);
        bool hasAudioStream = hasReplacedAudio || !string.IsNullOrEmpty(_audioCodec);

        string audioSourcePath = hasReplacedAudio ? _replacedAudioPath! : _currentVideoPath;
        string finalAudioArgs = BuildAudioEncodingArgs(audioSourcePath, resolvedContainerExtension, hasFilter, filterString);

        // Re-encode route: the cut is made by trim and atrim filters on decoded frames, so range
        // edges need not fall on keyframes.
        if (!isCopyMode)
        {
            // Precise high-quality re-encode mode
            string pureVideoEncoderArgs = BuildVideoEncoderArgsOnly();
            string seamlessAudioArgs = BuildSeamlessAudioArgs(resolvedContainerExtension, hasAudioStream);
            string screenFilter = BuildVideoFilterStringOnly();

            // Determine the input file index of the audio source in the command line
            int audioInputIdx = hasReplacedAudio ? 1 : 0;

            if (keeps.Count == 1)
            {
                // Single segment precise cut: single pass execution
                var (st, en) = keeps[0];

                _progressDialog?.SetMessage("動画を高精度エンコード中 (FFmpeg)...");

                // Keyframe snapping to structural point before left boundary
                double gop = 0;
                // Finds the last keyframe at or before st by scanning from the end, which relies
                // on _keyframeList being ascending. For keyframes 0, 4, 8 and st 9.5 the result is
                // 8; starts at or below 0.05 keep gop at 0 and seek nothing.
                if (st > 0.05 && _keyframeList.Count > 0)
                {
                    for (int i = _keyframeList.Count - 1; i >= 0; i--)
                    {
                        if (_keyframeList[i] <= st)
                        {
                            gop = _keyframeList[i];
                            break;
                        }
                    }
                }

                // Trim bounds become relative to the seek point; with gop 8, st 9.5 and en 15 they
                // are 1.5 and 7.0. The Max calls keep both non-negative and keep the end no
                // earlier than the start.
                double relStart = Math.Max(0, st - gop);
                double relEnd = Math.Max(relStart, en - gop);

                // Formatted with three decimals and the invariant culture so the decimal separator
                // is always a dot whatever the user's locale, e.g. 1.5 becomes "1.500".
                string trimStart = relStart.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                string trimEnd = relEnd.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

                var cmdArgs = new List<string>();
                // -ss placed before -i seeks the input, so trim only decodes from the chosen
                // keyframe; the 0.05 threshold matches the check above.
                if (gop > 0.05)
                {
                    string gopSeek = CalculateSeekTime(gop);
                    cmdArgs.Add($"-ss {gopSeek}");
                }
                cmdArgs.Add($"-i \"{_currentVideoPath}\"");

                if (hasReplacedAudio)
                {
                    // The replacement audio is seeked by the same amount so both inputs share one
                    // time origin and the same trim values cut them alike.
                    if (gop > 0.05)
                    {
                        string gopAudioSeek = CalculateSeekTime(gop);
                        cmdArgs.Add($"-ss {gopAudioSeek}");
                    }
                    cmdArgs.Add($"-i \"{_replacedAudioPath}\"");
                }

                // setpts=PTS-STARTPTS restarts timestamps at zero after trimming; an optional
                // screen filter is chained through the [pre_v] label so the final label is always
                // [outv].
                var tempFilterParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(screenFilter))
                {
                    tempFilterParts.Add($"[0:v]trim=start={trimStart}:end={trimEnd},setpts=PTS-STARTPTS[pre_v]");
                    tempFilterParts.Add($"[pre_v]{screenFilter}[outv]");
                }
                else
                {
                    tempFilterParts.Add($"[0:v]trim=start={trimStart}:end={trimEnd},setpts=PTS-STARTPTS[outv]");
                }

                string mapArgs;
                // Audio is cut with the same bounds as the video; an audio filter chain is
                // inserted via [pre_a] only when one is active. With no audio, or when removal is
                // chosen, -an drops it.
                if (hasAudioStream && !IsAudioRemoveRequested(SelectedAudioCodec))
                {
                    if (hasFilter && !string.IsNullOrWhiteSpace(filterString))
                    {
                        tempFilterParts.Add($"[{audioInputIdx}:a]atrim=start={trimStart}:end={trimEnd},asetpts=PTS-STARTPTS[pre_a]");
                        tempFilterParts.Add($"[pre_a]{filterString}[outa]");
                    }
                    else
                    {
                        tempFilterParts.Add($"[{audioInputIdx}:a]atrim=start={trimStart}:end={trimEnd},asetpts=PTS-STARTPTS[outa]");
                    }
                    mapArgs = "-map \"[outv]\" -map \"[outa]\"";
                }
                else
                {
                    mapArgs = "-map \"[outv]\" -an";
                }

                if (keepSub)
                {
                    // The trailing ? makes the subtitle map optional, so sources without subtitle
                    // streams do not fail.
                    mapArgs += " -map 0:s?";
                }

                // All chains are joined with ';' into a single -filter_complex graph.
                string fullMapArgs = string.Join(";", tempFilterParts);
                cmdArgs.Add($"-filter_complex \"{fullMapArgs}\"");
                cmdArgs.Add(mapArgs);

                // Append video & audio encoder arguments (no container copy trailing args)
                if (!string.IsNullOrWhiteSpace(pureVideoEncoderArgs)) cmdArgs.Add(pureVideoEncoderArgs);
                if (hasAudioStream && !string.IsNullOrWhiteSpace(seamlessAudioArgs)) cmdArgs.Add(seamlessAudioArgs);
                // -dn drops data streams, which the output containers may not accept.
                cmdArgs.Add("-dn");
                cmdArgs.Add(subtitleOption);
                if (!string.IsNullOrWhiteSpace(fastStartOption)) cmdArgs.Add(fastStartOption);
                cmdArgs.Add("-y");
                cmdArgs.Add($"\"{outputPath}\"");

                string cmd = string.Join(" ", cmdArgs);
                errorOutput.Clear();
                exit = await RunFfmpegAsync(cmd, errorOutput, totalKeepSeconds, 0);
                // Cancellation is read from the dialog after ffmpeg returns, rather than inferred
                // from the exit code.
                if (_progressDialog?.IsCancelRequested == true) cancelled = true;
            }
            else
            {
                // Multiple segments precise cut: segment loop + -f concat final concat
                var segFiles = new List<string>();
                double doneSeconds = 0;

                for (int i = 0; i < keeps.Count; i++)
                {
                    // Cancellation is checked before each segment so a cancel between runs starts
                    // no new ffmpeg process.
                    if (_progressDialog?.IsCancelRequested == true)
                    {
                        cancelled = true;
                        break;
                    }

                    var (st, en) = keeps[i];
                    string seg = Path.Combine(tempDir, $"seg{i}{segExt}");

                    // Keyframe snapping to structural point before left boundary
                    double gop = 0;
                    if (st > 0.05 && _keyframeList.Count > 0)
                    {
                        for (int j = _keyframeList.Count - 1; j >= 0; j--)
                        {
                            if (_keyframeList[j] <= st)
                            {
                                gop = _keyframeList[j];
                                break;
                            }
                        }
                    }

                    double relStart = Math.Max(0, st - gop);
                    double relEnd = Math.Max(relStart, en - gop);

                    string trimStart = relStart.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                    string trimEnd = relEnd.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

                    var cmdArgs = new List<string>();
                    if (gop > 0.05)
                    {
                        string gopSeek = CalculateSeekTime(gop);
                        cmdArgs.Add($"-ss {gopSeek}");
                    }
                    cmdArgs.Add($"-i \"{_currentVideoPath}\"");

                    if (hasReplacedAudio)
                    {
                        if (gop > 0.05)
                        {
                            string gopAudioSeek = CalculateSeekTime(gop);
                            cmdArgs.Add($"-ss {gopAudioSeek}");
                        }
                        cmdArgs.Add($"-i \"{_replacedAudioPath}\"");
                    }

                    var tempFilterParts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(screenFilter))
                    {
                        tempFilterParts.Add($"[0:v]trim=start={trimStart}:end={trimEnd},setpts=PTS-STARTPTS[pre_v]");
                        tempFilterParts.Add($"[pre_v]{screenFilter}[outv]");
                    }
                    else
                    {
                        tempFilterParts.Add($"[0:v]trim=start={trimStart}:end={trimEnd},setpts=PTS-STARTPTS[outv]");
                    }

                    string mapArgs;
                    if (hasAudioStream && !IsAudioRemoveRequested(SelectedAudioCodec))
                    {
                        if (hasFilter && !string.IsNullOrWhiteSpace(filterString))
                        {
                            tempFilterParts.Add($"[{audioInputIdx}:a]atrim=start={trimStart}:end={trimEnd},asetpts=PTS-STARTPTS[pre_a]");
                            tempFilterParts.Add($"[pre_a]{filterString}[outa]");
                        }
                        else
                        {
                            tempFilterParts.Add($"[{audioInputIdx}:a]atrim=start={trimStart}:end={trimEnd},asetpts=PTS-STARTPTS[outa]");
                        }
                        mapArgs = "-map \"[outv]\" -map \"[outa]\"";
                    }
                    else
                    {
                        mapArgs = "-map \"[outv]\" -an";
                    }

                    if (keepSub)
                    {
                        mapArgs += " -map 0:s?";
                    }

                    string fullMapArgs = string.Join(";", tempFilterParts);
                    cmdArgs.Add($"-filter_complex \"{fullMapArgs}\"");
                    cmdArgs.Add(mapArgs);

                    // Append video & audio encoder arguments
                    if (!string.IsNullOrWhiteSpace(pureVideoEncoderArgs)) cmdArgs.Add(pureVideoEncoderArgs);
                    if (hasAudioStream && !string.IsNullOrWhiteSpace(seamlessAudioArgs)) cmdArgs.Add(seamlessAudioArgs);
                    cmdArgs.Add("-dn");
                    cmdArgs.Add(subtitleOption);
                    cmdArgs.Add("-y");
                    cmdArgs.Add($"\"{seg}\"");

                    _progressDialog?.SetMessage($"セグメント {i + 1}/{keeps.Count} を高精度エンコード中 (FFmpeg)...");
                    string cmd = string.Join(" ", cmdArgs);
                    errorOutput.Clear();
                    // The progress total is inflated by 10% to leave room for the concat pass; for
                    // 10 s and 5 s ranges the total is 16.5 and the second segment starts at base
                    // 10.
                    exit = await RunFfmpegAsync(cmd, errorOutput, totalKeepSeconds * 1.1, doneSeconds);

                    if (_progressDialog?.IsCancelRequested == true)
                    {
                        cancelled = true;
                        break;
                    }

                    // Stops at the first segment that fails or produces no file; exit keeps that
                    // code for the error report below.
                    if (exit != 0 || !File.Exists(seg)) break;

                    segFiles.Add(seg);
                    // Progress advances by the kept duration from the original range bounds, not
                    // by the keyframe-relative trim bounds.
                    doneSeconds += (en - st);
                }

                if (!cancelled && exit == 0)
                {
                    string concatTxt = Path.Combine(tempDir, "concat.txt");
                    var concatContent = new StringBuilder();
                    foreach (var f in segFiles)
                        concatContent.AppendLine($"file '{f.Replace("\\", "/").Replace("'", "'\\''")}'");
                    // UTF-8 without a byte order mark, so no BOM precedes the first file line of
                    // the list.
                    File.WriteAllText(concatTxt, concatContent.ToString(), new UTF8Encoding(false));

                    _progressDialog?.SetMessage("セグメントを高速結合・出力中...");
                    errorOutput.Clear();
                    // -safe 0 lets the list hold absolute paths; -map 0 takes every stream in the
                    // segments and -c copy joins them without encoding again.
                    var concatCmdArgs = new List<string>
                    {
                        "-f concat",
                        "-safe 0",
                        $"-i \"{concatTxt}\"",
                        "-map 0",
                        "-c copy",
                        "-dn"
                    };
                    concatCmdArgs.Add(subtitleOption);
                    if (!string.IsNullOrWhiteSpace(fastStartOption)) concatCmdArgs.Add(fastStartOption);
                    // Shifts the output timestamps so the file starts at zero.
                    concatCmdArgs.Add("-avoid_negative_ts make_zero");
                    concatCmdArgs.Add("-y");
                    concatCmdArgs.Add($"\"{outputPath}\"");
                    string concatCmd = string.Join(" ", concatCmdArgs);
                    exit = await RunFfmpegAsync(concatCmd, errorOutput, totalKeepSeconds * 1.1, doneSeconds);
                    if (_progressDialog?.IsCancelRequested == true) cancelled = true;
                }
            }
        }
        else if (keeps.Count == 1)
        {
            // Single segment, Copy Mode
            var (st, en) = keeps[0];

            _progressDialog?.SetMessage("動画を高速切り出し中 (FFmpeg)...");

            string seek = CalculateSeekTime(st);
            double segDur = CalculateSegmentDuration(st, en, 0.0, -1.0);
            string segDurStr = segDur.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

            // +genpts has ffmpeg generate missing presentation timestamps, which copied streams
            // otherwise lack after the seek.
            var cmdArgs = new List<string>
            {
                "-fflags +genpts",
                $"-ss {seek}",
                $"-i \"{_currentVideoPath}\""
            };

            if (hasReplacedAudio)
            {
                // With replacement audio, both inputs are seeked alike and explicit maps take the
                // first video of input 0 and the first audio of input 1; without it, ffmpeg's
                // default stream selection applies.
                cmdArgs.Add($"-ss {seek}");
                cmdArgs.Add($"-i \"{_replacedAudioPath}\"");
                cmdArgs.Add($"-t {segDurStr}");
                cmdArgs.Add("-map 0:v:0");
                cmdArgs.Add("-map 1:a:0");
                if (keepSub) cmdArgs.Add("-map 0:s?");
            }
            else
            {
                cmdArgs.Add($"-t {segDurStr}");
            }

            if (!string.IsNullOrWhiteSpace(videoEncodingArgs)) cmdArgs.Add(videoEncodingArgs);
            if (!string.IsNullOrWhiteSpace(bsfOption)) cmdArgs.Add(bsfOption.Trim());
            if (!string.IsNullOrWhiteSpace(finalAudioArgs)) cmdArgs.Add(finalAudioArgs);

            cmdArgs.Add("-dn");
            cmdArgs.Add(subtitleOption);
            if (!string.IsNullOrWhiteSpace(fastStartOption)) cmdArgs.Add(fastStartOption);
            cmdArgs.Add("-avoid_negative_ts make_zero");
            cmdArgs.Add("-y");
            cmdArgs.Add($"\"{outputPath}\"");

            string cmd = string.Join(" ", cmdArgs);
            exit = await RunFfmpegAsync(cmd, errorOutput, totalKeepSeconds, 0);
            if (_progressDialog?.IsCancelRequested == true) cancelled = true;
        }
        else
        {
            // Multiple segments, Copy Mode
            var segFiles = new List<string>();
            double doneSeconds = 0;

            string audioOption = hasAudioStream ? "-c:a copy" : "-an";
            // Despite its name, this holds output codec options for the segment commands, not a
            // filter.
            string screenFilter = $"-c:v copy {audioOption} {fs} -dn";

            for (int i = 0; i < keeps.Count; i++)
            {
                if (_progressDialog?.IsCancelRequested == true)
                {
                    cancelled = true;
                    break;
                }

                var (st, en) = keeps[i];
                string seg = Path.Combine(tempDir, $"seg{i}{segExt}");

                string seek = CalculateSeekTime(st);
                double segDur = CalculateSegmentDuration(st, en, 0.0, -1.0);
                string segDurStr = segDur.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

                _progressDialog?.SetMessage($"セグメント {i + 1}/{keeps.Count} を切り出し中...");

                string segCmd;
                if (hasReplacedAudio)
                {
                    string mapArgs = keepSub ? "-map 0:v:0 -map 1:a:0 -map 0:s?" : "-map 0:v:0 -map 1:a:0";
                    segCmd = $"-fflags +genpts -ss {seek} -i \"{_currentVideoPath}\" -ss {seek} -i \"{_replacedAudioPath}\" -t {segDurStr} {mapArgs} {screenFilter} -avoid_negative_ts make_zero -y \"{seg}\"";
                }
                else
                {
                    segCmd = $"-fflags +genpts -ss {seek} -i \"{_currentVideoPath}\" -t {segDurStr} {screenFilter} -avoid_negative_ts make_zero -y \"{seg}\"";
                }

                errorOutput.Clear();
                // The progress total is doubled because the segment passes and the final join each
                // cover the kept duration once.
                exit = await RunFfmpegAsync(segCmd, errorOutput, totalKeepSeconds * 2, doneSeconds);

                if (_progressDialog?.IsCancelRequested == true)
                {
                    cancelled = true;
                    break;
                }

                if (exit != 0 || !File.Exists(seg)) break;

                segFiles.Add(seg);
                doneSeconds += (en - st);
            }

            if (!cancelled && exit == 0)
            {
                string concatTxt = Path.Combine(tempDir, "concat.txt");
                var concatContent = new StringBuilder();
                foreach (var f in segFiles)
                    concatContent.AppendLine($"file '{f.Replace("\\", "/").Replace("'", "'\\''")}'");
                File.WriteAllText(concatTxt, concatContent.ToString(), new UTF8Encoding(false));

                _progressDialog?.SetMessage("セグメントを結合・出力中...");
                errorOutput.Clear();
                var concatCmdArgs = new List<string>
                {
                    "-f concat",
                    "-safe 0",
                    $"-i \"{concatTxt}\"",
                    "-map 0",
                    "-dn"
                };
                concatCmdArgs.Add(subtitleOption);

                // Unlike the re-encode join, this join applies the chosen encoding arguments, so
                // any conversion happens in one pass over the joined segments.
                concatCmdArgs.Add(videoEncodingArgs);
                if (!string.IsNullOrWhiteSpace(bsfOption)) concatCmdArgs.Add(bsfOption.Trim());
                if (!string.IsNullOrWhiteSpace(finalAudioArgs)) concatCmdArgs.Add(finalAudioArgs);
                if (!string.IsNullOrWhiteSpace(fastStartOption)) concatCmdArgs.Add(fastStartOption);
                concatCmdArgs.Add("-avoid_negative_ts make_zero");
                concatCmdArgs.Add("-y");
                concatCmdArgs.Add($"\"{outputPath}\"");
                string concatCmd = string.Join(" ", concatCmdArgs);
                exit = await RunFfmpegAsync(concatCmd, errorOutput, totalKeepSeconds * 2, doneSeconds);
                if (_progressDialog?.IsCancelRequested == true) cancelled = true;
            }
        }

        // On cancel, any partly written output file is deleted before the user is told.
        if (cancelled)
        {
            TryDeleteFile(outputPath);
            await CloseProgressDialogAsync("保存処理をキャンセルしました", false);
            MessageBox.Show("保存処理をキャンセルしました。", "キャンセル", MessageBoxButton.OK, MessageBoxImage.Information);
            TxtStatus.Text = "保存処理をキャンセルしました";
        }
        else if (exit == 0 && File.Exists(outputPath))
        {
            string logText = string.Join(Environment.NewLine, executedCommands);
            await CloseProgressDialogAsync("保存が完了しました", true);
            TxtStatus.Text = $"保存完了: {Path.GetFileName(outputPath)}";

            // Holding Shift when this line runs adds the logged ffmpeg commands to the completion
            // message.
            string extraMsg = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? $"\n\n【実行したFFmpegコマンド】:\n{logText}" : "";
            string audioMsg = hasReplacedAudio ? $"\n※音声を外部ファイル ({Path.GetFileName(_replacedAudioPath)}) に差し替えて出力しました。" : "";
            MessageBox.Show($"編集結果の保存が正常に完了しました！{audioMsg}\n\n出力先:\n{outputPath}{extraMsg}", "保存完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            await CloseProgressDialogAsync("エラーが発生しました", false);
            // errorOutput is cleared before each run, so it holds the error text of the last
            // ffmpeg call only.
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
        // Runs on every outcome: restores the buttons, closes the dialog and removes the temp
        // folder recursively, ignoring deletion failures.
        PnlLoadingOverlay.Visibility = Visibility.Collapsed;
        BtnExecuteCut.IsEnabled = true;
        BtnOpenFile.IsEnabled = true;

        CloseProgressDialog();

        try
        {
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
        }
        catch { }
    }
}

/// <summary>
/// The ranges an export keeps: the gaps between deleted ranges, else the selection. Null after
/// telling the user that there is nothing to export.
/// </summary>
private List<(double st, double en)>? GetKeepRangesForExport()
{
    List<(double st, double en)> keeps;
    // Deleted ranges take priority; the start and end cut points are used only when none exist.
    if (_deletedRanges.Count > 0)
    {
        keeps = ComputeKeepRanges();
    }
    else if (_startCutSeconds.HasValue || _endCutSeconds.HasValue)
    {
        // A missing start defaults to 0 and a missing end to the full duration; with only a start
        // of 30 and a duration of 120 the range is (30, 120).
        double startS = _startCutSeconds ?? 0.0;
        double endS = _endCutSeconds ?? _durationSeconds;
        // Equal points are rejected as well as reversed ones.
        if (endS <= startS)
        {
            MessageBox.Show("終了点は開始点よりも後ろを指定してください。", "指定エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        keeps = new List<(double st, double en)> { (startS, endS) };
    }
    else
    {
        MessageBox.Show("カットする区間（選択範囲、または削除区間）が設定されていません。", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }

    // Ranges of 0.05 seconds or shorter are dropped, e.g. (10.00, 10.04); if every range is
    // dropped, the user is told there is nothing to export.
    keeps = keeps.Where(k => k.en - k.st > 0.05).ToList();
    if (keeps.Count == 0)
    {
        MessageBox.Show("出力できる有効な区間がありません。", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }
    return keeps;
}
    }
}
