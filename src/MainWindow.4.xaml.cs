/*
 * Merges the registered videos into one file with ffmpeg and supports that merge with process,
 * probing, frame-cache and cancellation helpers. Before saving, ExecuteConcatMergeAsync checks the
 * inputs and probes every file with ffprobe, comparing each one against the first file. It then
 * takes one of two paths. When deleted ranges exist, it builds a filter_complex that trims the
 * kept ranges out of each file and re-encodes them. Otherwise it writes a concat-demuxer list into
 * a per-run temp folder. Each ffmpeg run goes through RunFfmpegProcessCoreAsync, which reads
 * progress from stderr and kills the process when the shared _progressDialog asks to cancel. The
 * remaining members keep a lock-guarded LRU cache of frames keyed by milliseconds and cancel the
 * single-frame and prefetch token sources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Text.Json;
using System.Globalization;
using System.Collections.Concurrent;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfPathFigure = System.Windows.Media.PathFigure;
using WpfPathSegment = System.Windows.Media.PathSegment;
using WpfLineSegment = System.Windows.Media.LineSegment;
using WpfClipboard = System.Windows.Clipboard;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;
using IODirectory = System.IO.Directory;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        // ============================================================
        // ファイル結合保存（プレイリスト機能）
        //  - 登録済みの動画を結合順に並べ、concat filter で再エンコード結合
        // ============================================================
        private async Task ExecuteConcatMergeAsync()
        {
            // A single registered file stops here with a warning, before any file existence or
            // tool check is made.
            if (_concatFiles.Count < 2)
            {
                MessageBox.Show(
                    "結合モードでは 2 本以上の動画を登録してください。\n\n「動画を追加」から選択（またはドラッグ＆ドロップ）すると末尾に追加されます。",
                    "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ファイル存在確認
            var missing = _concatFiles.Where(f => !IOFile.Exists(f)).ToList();
            // Every registered path is checked before ffmpeg starts, and only the file names of
            // the missing paths are listed.
            if (missing.Count > 0)
            {
                MessageBox.Show(
                    "以下のファイルが見つかりません:\n\n" + string.Join("\n", missing.Select(IOPath.GetFileName)),
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The keep ranges are on the combined timeline of all files, which is why they are
            // later intersected with each file's span taken from _concatOffsets and
            // _concatDurations; an empty result means every second was deleted.
            var keeps = ComputeKeepRanges();
            if (keeps.Count == 0)
            {
                MessageBox.Show(
                    "全ての区間が削除されているため、出力できる内容がありません。",
                    "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ★ 削除区間（カット）が設定されている状態で無劣化結合が要求された場合は、
            // 確認ダイアログを表示した上で、安全かつシームレスな再エンコードに自動変更する
            bool hasCuts = _deletedRanges.Count > 0;
            bool videoCopyRequested = IsVideoCopyRequested();

            // Cuts combined with a copy request require confirmation, because the cut path further
            // down encodes with libx264 instead of copying; any answer other than Yes ends the
            // merge.
            if (hasCuts && videoCopyRequested)
            {
                var msg = "【シームレス結合エンコードの確認】\n\n" +
                          "指定された削除区間（カット）を反映した結合を行う場合、無変換コピーではカット境界で映像が数秒停止（フリーズ）してしまいます。\n\n" +
                          "映像のフリーズを防ぎ、1フレームの狂いもなく滑らかに結合するため、自動的に高品質再エンコード（シームレス結合）で出力します。\n\n" +
                          "このまま保存処理を開始してよろしいですか？\n（※「いいえ」を押すと保存を中止します）";
                if (MessageBox.Show(msg, "シームレス結合の確認", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // A false result stops the merge here without any further message from this method.
            if (!ValidateVideoEncodeSelection())
            {
                return;
            }

            // The null-forgiving operator only silences the compiler; the check below still stops
            // the merge when either tool is missing.
            string ffprobePath = GetToolPath("ffprobe.exe")!;
            string ffmpegPath = GetToolPath("ffmpeg.exe")!;
            if (ffprobePath == null || ffmpegPath == null)
            {
                MessageBox.Show("ffmpeg.exe または ffprobe.exe が見つかりませんでした。\n「FFmpeg」フォルダに ffmpeg.exe と ffprobe.exe を配置してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string? tempDir = null;
            // ★ 今回の処理で実行されたすべてのffmpegコマンドを記録するローカルリスト
            var executedCommands = new List<string>();

            // ffmpeg を実行し、実行したコマンドを記録する
            async Task<int> ExecuteFfmpegTaskAsync(string arguments, StringBuilder errorOutput, double progressTotalSeconds, double progressBaseSeconds)
            {
                // The command is recorded before it runs, so the Shift-held success dialog lists
                // every invocation in order.
                executedCommands.Add("ffmpeg " + arguments);
                return await RunFfmpegProcessAsync(ffmpegPath, arguments, errorOutput, progressTotalSeconds, progressBaseSeconds, _progressDialog);
            }

            try
            {
                // The finally block restores these controls on every exit, including the early
                // returns inside this try.
                BtnExecuteCut.IsEnabled = false;
                BtnOpenFile.IsEnabled = false;
                PnlLoadingOverlay.Visibility = Visibility.Visible;
                TxtLoadingMessage.Text = "結合可否の最終判定中...";

                TxtStatus.Text = "動画の仕様を比較中...";
                // ConfigureAwait(true) resumes on the UI thread, which the following control
                // updates and message boxes need; a non-null result is the message to show.
                string? compatibilityError = await ValidateConcatCompatibilityAsync(ffprobePath, _concatFiles.ToList()).ConfigureAwait(true);
                if (compatibilityError != null)
                {
                    MessageBox.Show(compatibilityError, "結合できません", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtStatus.Text = "結合を中止しました（動画の仕様が一致しません）。";
                    return;
                }

                // 出力ファイルダイアログ
                var dlg = CreateResolvedContainerSaveDialog(_concatFiles[0], "merged", ResolveContainerExtension(_concatFiles[0]), "動画");
                if (!dlg.ShowDialog().GetValueOrDefault()) return;

                string outputPath = dlg.FileName;

                string outputExt = IOPath.GetExtension(outputPath).ToLowerInvariant();

                // The audio filter is resolved before the container check because that check needs
                // to know whether audio will be filtered.
                var (useAudioFilter, audioFilterString) = BuildAudioFilterString();
                if (!ValidateContainerCompatibility(outputExt, EffectiveOutputVideoCodec, _audioCodec, SelectedAudioCodec, useAudioFilter))
                {
                    return;
                }

                // 保存先ディレクトリを記憶する
                try
                {
                    // Remembering the folder is best effort; a failure is swallowed and the merge
                    // continues.
                    var saveDir = IOPath.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(saveDir))
                    {
                        Settings.SaveDirectory = saveDir;
                        Settings.Save();
                    }
                }
                catch { /* ディレクトリ保存に失敗しても処理は続行 */ }

                // The comparison is case-insensitive to match Windows paths; without it, the -y
                // option could overwrite an input that ffmpeg is reading.
                if (_concatFiles.Any(f => string.Equals(f, outputPath, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("入力ファイルと同じパスには上書き保存できません。別のファイル名を指定してください。", "保存エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 一時ディレクトリを準備
                tempDir = IOPath.Combine(IOPath.GetTempPath(), "ffmpeggui_concat_" + Guid.NewGuid().ToString("N"));
                IODirectory.CreateDirectory(tempDir);

                // The demuxer path uses totalDuration as its progress total and the cut path uses
                // totalKeptDuration. Example: files of 60 s and 40 s with 10 s deleted give 100
                // and 90.
                double totalDuration = _concatDurations.Sum(); // 全ファイルの総合時間（トリミング前）
                double totalKeptDuration = keeps.Sum(k => k.End - k.Start); // トリミング後の合計再生時間

                // The loading overlay is hidden so that the modeless progress window takes over
                // feedback.
                PnlLoadingOverlay.Visibility = Visibility.Collapsed;

                _progressDialog = new ProgressWindow { Owner = this };
                _progressDialog.Show();

                var errorOutput = new StringBuilder();
                int exit = 0;
                bool cancelled = false;

                bool keepSubtitles = Settings.KeepSubtitles;
                bool fastStart = Settings.FastStart;

                bool isMp4 = string.Equals(outputExt, ".mp4", StringComparison.OrdinalIgnoreCase);
                bool isMkv = string.Equals(outputExt, ".mkv", StringComparison.OrdinalIgnoreCase);

                // Left empty unless the output is MP4 and the setting is on; both argument lists
                // skip empty options.
                string faststartOpt = (isMp4 && fastStart) ? "-movflags +faststart" : "";
                // Subtitles are dropped when the setting is off; otherwise MP4 output converts
                // them to mov_text, MKV output to srt, and any other container copies them.
                string subtitleOpt = !keepSubtitles ? "-sn"
                    : isMp4 ? "-c:s mov_text"
                    : isMkv ? "-c:s srt"
                    : "-c:s copy";

                // 映像最適化BSFフィルタ文字列
                string outputBsfOption = BuildVideoBitstreamFilterOption();

                // An empty or whitespace result makes the cut path fall back to libx264 and makes
                // the demuxer path omit video options.
                string outputVideoArgs = BuildVideoEncodingArgsForOutput();
                // Whether audio labels and maps are built depends only on _audioCodec, not on what
                // the probe found in the files.
                bool hasAudio = !string.IsNullOrEmpty(_audioCodec);

                // Cut path: every kept piece of every file becomes its own trimmed segment, and
                // all segments feed a single concat filter.
                if (hasCuts)
                {
                    // 削除区間指定あり：ffmpeg filter_complex で各ファイルの実尺時間を正確にトリム連結し、
                    // 映像と音声の切り替わりポイントを１フレームの狂いもなく同時に同期進行させる（シームレス結合）
                    _progressDialog?.SetMessage("結合区間をシームレス結合エンコード中 (FFmpeg)...");
                    TxtStatus.Text = "動画をシームレス結合エンコード中...";

                    // Each segment gets the labels v{n} and a{n}, and the concat n= value must
                    // equal this final count.
                    int totalSegments = 0;
                    var filterParts = new List<string>();
                    var concatInputs = new StringBuilder();

                    // Each keep range is intersected with every file's span [offset, offset +
                    // duration). A range that crosses a file boundary therefore yields one segment
                    // per file. Example: files 0–60 and 60–100 with keep 50–70 give file 0 trimmed
                    // 50.000–60.000 and file 1 trimmed 0.000–10.000.
                    for (int kIdx = 0; kIdx < keeps.Count; kIdx++)
                    {
                        var keep = keeps[kIdx];
                        double kStart = keep.Start;
                        double kEnd = keep.End;

                        for (int j = 0; j < _concatFiles.Count; j++)
                        {
                            double fileStart = _concatOffsets[j];
                            double fileDur = _concatDurations[j];
                            double fileEnd = fileStart + fileDur;

                            double intersectStart = Math.Max(kStart, fileStart);
                            double intersectEnd = Math.Min(kEnd, fileEnd);

                            // Overlaps of 5 ms or less, including negative values for files that
                            // do not overlap at all, are skipped so rounding at boundaries adds no
                            // near-empty segments.
                            if (intersectEnd - intersectStart > 0.005)
                            {
                                // Converts timeline seconds to positions inside file j, because
                                // trim works on that input's own timestamps.
                                double relStart = intersectStart - fileStart;
                                double relEnd = intersectEnd - fileStart;

                                // F3 with the invariant culture always writes a dot and three
                                // decimals, whatever the system locale.
                                string ss = relStart.ToString("F3", CultureInfo.InvariantCulture);
                                string se = relEnd.ToString("F3", CultureInfo.InvariantCulture);

                                filterParts.Add($"[{j}:v]trim=start={ss}:end={se},setpts=PTS-STARTPTS[v{totalSegments}]");
                                if (hasAudio)
                                {
                                    // [j:a] selects an audio stream of input j, so ffmpeg rejects
                                    // the graph if any input lacks audio while hasAudio is true.
                                    filterParts.Add($"[{j}:a]atrim=start={ss}:end={se},asetpts=PTS-STARTPTS[a{totalSegments}]");
                                    // concat expects its inputs interleaved per segment:
                                    // [v0][a0][v1][a1]…
                                    concatInputs.Append($"[v{totalSegments}][a{totalSegments}]");
                                }
                                else
                                {
                                    concatInputs.Append($"[v{totalSegments}]");
                                }
                                totalSegments++;
                            }
                        }
                    }

                    // The user's video filters run once on the joined stream after concat, not
                    // once per segment.
                    string tmpVideoFilters = BuildVideoFilterStringOnly();
                    if (hasAudio)
                    {
                        if (!string.IsNullOrWhiteSpace(tmpVideoFilters))
                        {
                            // Every branch must end in [outv] (and [outa] when there is audio),
                            // because outMaps refers to exactly those labels.
                            filterParts.Add($"{concatInputs}concat=n={totalSegments}:v=1:a=1[pre_v][pre_a]");
                            filterParts.Add($"[pre_v]{tmpVideoFilters}[outv]");
                        }
                        else
                        {
                            filterParts.Add($"{concatInputs}concat=n={totalSegments}:v=1:a=1[outv][pre_a]");
                        }

                        if (useAudioFilter && !string.IsNullOrWhiteSpace(audioFilterString))
                        {
                            filterParts.Add($"[pre_a]{audioFilterString}[outa]");
                        }
                        else
                        {
                            // anull passes audio through unchanged so [outa] exists even without
                            // an audio filter.
                            filterParts.Add($"[pre_a]anull[outa]");
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(tmpVideoFilters))
                        {
                            filterParts.Add($"{concatInputs}concat=n={totalSegments}:v=1:a=0[pre_v]");
                            filterParts.Add($"[pre_v]{tmpVideoFilters}[outv]");
                        }
                        else
                        {
                            filterParts.Add($"{concatInputs}concat=n={totalSegments}:v=1:a=0[outv]");
                        }
                    }

                    // Semicolons separate the filter chains within one filter_complex graph.
                    string joinedFilter = string.Join(";", filterParts);
                    string outMaps = hasAudio
                        ? "-map \"[outv]\" -map \"[outa]\""
                        : "-map \"[outv]\" -an";

                    // Filtered streams cannot be stream-copied, so a copy request or empty encoder
                    // arguments fall back to libx264 with CRF 23 and the medium preset.
                    string encodingVideoArgs = videoCopyRequested || string.IsNullOrWhiteSpace(outputVideoArgs)
                        ? "-c:v libx264 -crf 23 -preset medium"
                        : BuildVideoEncoderArgsOnly();

                    string audioEncodingArgs = BuildSeamlessAudioArgs(outputExt, hasAudio);

                    var seamlessArgs = new List<string>
                    {
                        "-fflags +genpts"
                    };
                    // Inputs are added in registration order, which fixes the index j used in the
                    // [j:v] and [j:a] labels.
                    foreach (var f in _concatFiles)
                    {
                        seamlessArgs.Add($"-i \"{f}\"");
                    }
                    seamlessArgs.Add($"-filter_complex \"{joinedFilter}\"");
                    seamlessArgs.Add(outMaps);
                    seamlessArgs.Add(encodingVideoArgs);
                    if (hasAudio) seamlessArgs.Add(audioEncodingArgs);
                    // -dn drops data streams, so they are not carried into the output.
                    seamlessArgs.Add("-dn");
                    seamlessArgs.Add(subtitleOpt);
                    if (!string.IsNullOrWhiteSpace(faststartOpt)) seamlessArgs.Add(faststartOpt);
                    // make_zero shifts output timestamps so the file starts at zero.
                    seamlessArgs.Add("-avoid_negative_ts make_zero");
                    seamlessArgs.Add("-y");
                    seamlessArgs.Add($"\"{outputPath}\"");

                    string seamlessArgsStr = string.Join(" ", seamlessArgs);
                    errorOutput.Clear();

                    // Progress is measured against the kept duration, because the output timeline
                    // is exactly that long.
                    exit = await ExecuteFfmpegTaskAsync(seamlessArgsStr, errorOutput, totalKeptDuration, 0);

                    // The dialog flag, not the exit code, decides whether this was a cancellation,
                    // because killing ffmpeg also ends the run with a result.
                    if (_progressDialog?.IsCancelRequested == true)
                    {
                        cancelled = true;
                    }
                }
                else
                {
                    // ── 削除区間指定なし：従来通り concat demuxer による一発高速高品質結合 ──
                    string concatListPath = IOPath.Combine(tempDir, "concat.txt");
                    // The list is written as UTF-8 without a byte-order mark, in the format
                    // produced by BuildConcatListContent.
                    IOFile.WriteAllText(concatListPath, BuildConcatListContent(_concatFiles), new UTF8Encoding(false));

                    _progressDialog?.SetMessage("動画を結合・出力中 (FFmpeg)...");
                    TxtStatus.Text = "動画を結合・出力中...";

                    // Audio encoding options are derived from the first file only.
                    string audioEncodingArgsConcat = BuildAudioEncodingArgs(_concatFiles[0], outputExt, useAudioFilter, audioFilterString);
                    errorOutput.Clear();

                    // -safe 0 lets the list hold absolute paths, and -map 0 takes every stream of
                    // the concatenated input, with data streams then removed by -dn.
                    var args = new List<string>
                    {
                        "-f concat",
                        "-safe 0",
                        $"-i \"{concatListPath}\"",
                        "-map 0",
                        "-dn"
                    };
                    args.Add(subtitleOpt);
                    if (!string.IsNullOrWhiteSpace(faststartOpt)) args.Add(faststartOpt);
                    if (!string.IsNullOrWhiteSpace(outputVideoArgs)) args.Add(outputVideoArgs);
                    // Trimmed because the builder's result is joined with single spaces and may
                    // carry its own padding.
                    if (!string.IsNullOrWhiteSpace(outputBsfOption)) args.Add(outputBsfOption.Trim());
                    if (!string.IsNullOrWhiteSpace(audioEncodingArgsConcat)) args.Add(audioEncodingArgsConcat);
                    args.Add("-avoid_negative_ts make_zero");
                    args.Add("-y");
                    args.Add($"\"{outputPath}\"");

                    string arguments = string.Join(" ", args);
                    // With no cuts, the output length is the sum of all file durations, so that
                    // sum is the progress total.
                    exit = await ExecuteFfmpegTaskAsync(arguments, errorOutput, totalDuration, 0);

                    if (_progressDialog?.IsCancelRequested == true)
                    {
                        cancelled = true;
                    }
                }

                // A cancelled run deletes any partial output and is reported as a cancellation,
                // not as an error.
                if (cancelled)
                {
                    TryDeleteFile(outputPath);
                    await CloseProgressDialogAsync("保存処理をキャンセルしました", completed: false);
                    MessageBox.Show("保存処理をキャンセルしました。", "キャンセル", MessageBoxButton.OK, MessageBoxImage.Information);
                    TxtStatus.Text = "保存処理をキャンセルしました";
                    return;
                }

                // Success needs both a zero exit code and an existing output file.
                if (exit == 0 && IOFile.Exists(outputPath))
                {
                    string commandLog = string.Join(Environment.NewLine, executedCommands);
                    await CloseProgressDialogAsync("結合が完了しました", completed: true);
                    TxtStatus.Text = "結合完了: " + IOPath.GetFileName(outputPath);
                    // The command log is appended only if Shift is held at the moment this message
                    // is built.
                    string cmdMessage = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? $"\n\n【実行したFFmpegコマンド】:\n{commandLog}" : "";
                    MessageBox.Show($"編集内容を反映した動画結合が正常に完了しました！\n\n元動画数: {_concatFiles.Count} 本\n削除区関数: {_deletedRanges.Count}\n\n出力先:\n{outputPath}{cmdMessage}",
                        "結合完了", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    await CloseProgressDialogAsync("エラーが発生しました", completed: false);
                    // When progress was tracked, errorOutput holds the stderr lines that did not
                    // look like key=value progress lines.
                    MessageBox.Show($"FFmpeg の結合処理中にエラーが発生しました (終了コード: {exit}):\n\n{errorOutput}", "処理エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    TxtStatus.Text = "結合に失敗しました";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from probing, JSON parsing, file writes or process start all end up
                // here.
                await CloseProgressDialogAsync("エラーが発生しました", completed: false);
                MessageBox.Show("処理中に予期せぬエラーが発生しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatus.Text = "エラーが発生しました";
            }
            finally
            {
                PnlLoadingOverlay.Visibility = Visibility.Collapsed;
                BtnExecuteCut.IsEnabled = true;
                BtnOpenFile.IsEnabled = true;

                // Runs on every exit path, including early returns made before the progress dialog
                // existed.
                CloseProgressDialog();

                if (tempDir != null)
                {
                    // Deletion errors are swallowed so cleanup never hides the result already
                    // shown.
                    try { if (IODirectory.Exists(tempDir)) IODirectory.Delete(tempDir, recursive: true); } catch { }
                }
            }
        }

        /// <summary>
        /// FFmpeg の concat demuxer 用リストファイル内容を生成する。
        /// Windows のバックスラッシュはスラッシュに変換、シングルクォートはエスケープする。
        /// </summary>
        private static string BuildConcatListContent(IReadOnlyList<string> files)
        {
            // Each entry becomes one line file '…' ending in LF.
            var sb = new StringBuilder();
            foreach (var f in files)
            {
                // A quote closes the quoted string, adds an escaped quote, then reopens it.
                // Example: C:\v\it's.mp4 becomes file 'C:/v/it'\''s.mp4'.
                var fixedPath = f.Replace('\\', '/').Replace("'", "'\\''");
                sb.Append("file '").Append(fixedPath).Append("'\n");
            }
            return sb.ToString();
        }

        private static async Task<int> RunFfmpegProcessAsync(string ffmpegPath, string arguments, StringBuilder errorOutput,
            double progressTotalSeconds = 0, double progressBaseSeconds = 0, ProgressWindow? progressDialog = null)
        {
            // The caller's await has no ConfigureAwait, so the caller still resumes on its own
            // context even though this await uses false.
            return await RunFfmpegProcessCoreAsync(ffmpegPath, arguments, errorOutput, progressTotalSeconds, progressBaseSeconds, progressDialog).ConfigureAwait(false);
        }

        private static async Task<int> RunFfmpegProcessCoreAsync(string ffmpegPath, string arguments, StringBuilder errorOutput,
            double progressTotalSeconds, double progressBaseSeconds, ProgressWindow? progressDialog)
        {
            bool trackProgress = progressTotalSeconds > 0 && progressDialog is not null;
            string effectiveArguments = trackProgress
                ? arguments + " -progress pipe:2 -nostats"
                : arguments;

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = effectiveArguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            };

            using var proc = new Process { StartInfo = psi };

            using var monitorCts = new CancellationTokenSource();
            var monitorToken = monitorCts.Token;

            // Runs on a thread-pool thread for each stderr line; a requested cancellation kills
            // the process at the next line.
            proc.ErrorDataReceived += (s, e) =>
            {
                if (e.Data is null) return;
                string line = e.Data;

                if (trackProgress)
                {
                    if (progressDialog!.IsCancelRequested)
                    {
                        TryKillProcess(proc);
                        return;
                    }

                    if (TryParseFfmpegProgressSeconds(line, out double processedSec))
                    {
                        // Example: base 0, total 90 s, and out_time of 45 s report 50 percent.
                        double pct = (progressBaseSeconds + processedSec) / progressTotalSeconds * 100.0;
                        progressDialog!.Report(pct, null);
                        return;
                    }

                    // Other key=value progress lines such as frame= or speed= are dropped; any
                    // stderr line with that shape is dropped too while progress is tracked.
                    if (IsFfmpegProgressStatusLine(line))
                    {
                        return;
                    }
                }

                errorOutput.AppendLine(line);
            };

            proc.Start();
            // Asynchronous stderr reading may start only after Start.
            proc.BeginErrorReadLine();

            Task? cancelWatcherTask = null;
            if (progressDialog is not null)
            {
                // Polling every 50 ms lets cancellation work even while ffmpeg writes no stderr
                // lines.
                cancelWatcherTask = Task.Run(async () =>
                {
                    try
                    {
                        while (!monitorToken.IsCancellationRequested && !proc.HasExited)
                        {
                            if (progressDialog.IsCancelRequested)
                            {
                                TryKillProcess(proc);
                                break;
                            }
                            await Task.Delay(50, monitorToken).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch { }
                }, monitorToken);
            }

            try
            {
                // Waits for both the end of stdout and the process exit.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var exitTask = proc.WaitForExitAsync();
                await Task.WhenAll(stdoutTask, exitTask).ConfigureAwait(false);
            }
            finally
            {
                // Stops the watcher and awaits it so it never outlives the Process that is
                // disposed at the end of this method; the process is killed again if a cancel
                // arrived meanwhile.
                monitorCts.Cancel();
                if (cancelWatcherTask is not null)
                {
                    try { await cancelWatcherTask.ConfigureAwait(false); } catch { }
                }
                if (progressDialog?.IsCancelRequested == true)
                {
                    TryKillProcess(proc);
                }
            }

            // The caller checks the dialog's cancel flag separately, so this code alone does not
            // mark a cancellation.
            return proc.ExitCode;
        }

        private static bool TryParseFfmpegProgressSeconds(string line, out double seconds)
        {
            seconds = 0;

            // Both keys are divided by 1,000,000. Example: out_time_us=12500000 gives 12.5 s.
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) ||
                line.StartsWith("out_time_ms=", StringComparison.Ordinal))
            {
                string valueStr = line[(line.IndexOf('=') + 1)..].Trim();
                if (long.TryParse(valueStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out long microseconds))
                {
                    seconds = microseconds / 1_000_000.0;
                    return true;
                }
                return false;
            }

            if (line.StartsWith("out_time=", StringComparison.Ordinal))
            {
                // "out_time=" is 9 characters long; a value such as 00:00:12.500000 parses as a
                // TimeSpan, and N/A early in a run is ignored.
                string valueStr = line[9..].Trim();
                if (valueStr != "N/A" && TimeSpan.TryParse(valueStr, CultureInfo.InvariantCulture, out TimeSpan ts))
                {
                    seconds = ts.TotalSeconds;
                    return true;
                }
            }

            return false;
        }

        private static bool IsFfmpegProgressStatusLine(string line)
        {
            int eq = line.IndexOf('=');
            // A line counts as a status line only when its '=' is at index 1 to 40 and everything
            // before it is letters, digits or underscores. Example: "speed=1.5x" matches but
            // "Error: x=1" does not.
            if (eq <= 0 || eq > 40) return false;

            for (int i = 0; i < eq; i++)
            {
                char c = line[i];
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }

            return true;
        }

        private static void TryKillProcess(Process proc)
        {
            try
            {
                if (!proc.HasExited)
                {
                    // Kills ffmpeg and any children; exceptions are ignored, since the process can
                    // exit between the check and the kill.
                    proc.Kill(entireProcessTree: true);
                }
            }
            catch { }
        }

        private static void TryDeleteFile(string? path)
        {
            try
            {
                // Errors are swallowed so that cancellation cleanup cannot throw.
                if (!string.IsNullOrEmpty(path) && IOFile.Exists(path))
                {
                    IOFile.Delete(path);
                }
            }
            catch { }
        }

        private async Task<string?> ValidateConcatCompatibilityAsync(string ffprobePath, IReadOnlyList<string> files)
        {
            // Files are probed one at a time; infos[0] needs at least one file, and the caller has
            // already required two.
            var infos = new List<ConcatMediaInfo>(capacity: files.Count);
            foreach (var file in files)
            {
                infos.Add(await ProbeConcatInfoAsync(ffprobePath, file));
            }

            var baseInfo = infos[0];
            var issues = new List<string>();

            // The first file is the baseline, and each other file with differences adds one
            // indented block to the message.
            for (int i = 1; i < infos.Count; i++)
            {
                var info = infos[i];
                var diffs = CheckCompatibility(baseInfo, info);
                if (diffs.Count == 0) continue;

                issues.Add($"・対象ファイル: {info.FileName}\n    {string.Join("\n    ", diffs)}");
            }

            if (issues.Count == 0)
                return null;

            var sb = new StringBuilder();
            sb.Append("動画の仕様が一致しないため、無劣化結合できません。\n\n");
            sb.Append($"基準ファイル: {baseInfo.FileName}\n\n");
            sb.Append(string.Join("\n\n", issues));
            sb.Append("\n\n※再エンコードなしで結合するには、コンテナ・映像・音声の仕様がすべて一致している必要があります。");
            return sb.ToString();
        }

        private async Task<ConcatMediaInfo> ProbeConcatInfoAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffprobePath,
                Arguments = $"-v error -show_entries stream=codec_name,codec_type,width,height,avg_frame_rate,sample_rate,channels,channel_layout,pix_fmt,field_order -show_entries format=format_name -of json \"{filePath}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };

            using var proc = new Process { StartInfo = psi };
            proc.Start();
            // Reading starts before the wait for exit so that a full output pipe cannot block
            // ffprobe.
            var outputTask = proc.StandardOutput.ReadToEndAsync(token);
            await proc.WaitForExitAsync(token).ConfigureAwait(false);
            var output = await outputTask.ConfigureAwait(false);

            var info = new ConcatMediaInfo
            {
                FilePath = filePath,
                FileName = IOPath.GetFileName(filePath),
            };

            // Empty output is parsed as "{}", so the returned info keeps only the path and name.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(output) ? "{}" : output);
            var root = doc.RootElement;

            if (root.TryGetProperty("format", out var format))
            {
                info.FormatName = GetJsonString(format, "format_name");
            }

            if (!root.TryGetProperty("streams", out var streams) || streams.ValueKind != JsonValueKind.Array)
                return info;

            foreach (var stream in streams.EnumerateArray())
            {
                string? type = GetJsonString(stream, "codec_type");
                string? codecName = GetJsonString(stream, "codec_name");

                if (string.Equals(type, "video", StringComparison.OrdinalIgnoreCase))
                {
                    // ??= keeps the first stream of each type, so later video or audio streams
                    // never overwrite the values already read.
                    info.VideoCodec ??= codecName;
                    info.Width ??= GetJsonInt(stream, "width");
                    info.Height ??= GetJsonInt(stream, "height");
                    info.FrameRate ??= ParseFrameRate(GetJsonString(stream, "avg_frame_rate"));
                    info.PixFmt ??= GetJsonString(stream, "pix_fmt");
                    info.FieldOrder ??= GetJsonString(stream, "field_order");
                }
                else if (string.Equals(type, "audio", StringComparison.OrdinalIgnoreCase))
                {
                    // Set by any audio stream, even one whose other fields are missing.
                    info.HasAudio = true;
                    info.AudioCodec ??= codecName;
                    info.SampleRate ??= GetJsonInt(stream, "sample_rate");
                    info.Channels ??= GetJsonInt(stream, "channels");
                    info.ChannelLayout ??= GetJsonString(stream, "channel_layout");
                }
            }

            return info;
        }

        private static string? GetJsonString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
                return null;

            // Numbers are turned into text so that callers parse strings and numbers the same way;
            // blank values and N/A become null.
            string? text = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.ToString(),
                _ => null
            };

            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            return string.Equals(text, "N/A", StringComparison.OrdinalIgnoreCase) ? null : text;
        }

        private static int? GetJsonInt(JsonElement element, string propertyName)
        {
            string? text = GetJsonString(element, propertyName);
            // Missing or non-numeric values return null instead of zero.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : null;
        }

        private static double? ParseFrameRate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // "30000/1001" gives about 29.97. A zero denominator falls through to a plain parse,
            // which fails on "0/0" and returns null.
            var parts = raw.Split('/', StringSplitOptions.TrimEntries);
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double num) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double den) &&
                den > 0)
            {
                return num / den;
            }

            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : null;
        }

        private static bool IsSameFrameRate(double? a, double? b)
        {
            // Two unknown rates count as equal and one unknown rate does not; the tolerance of
            // 0.01 still separates 29.97 from 30.
            if (a is null || b is null) return a is null && b is null;
            return Math.Abs(a.Value - b.Value) < 0.01;
        }

        private static string NormalizeContainerName(string? formatName)
        {
            if (string.IsNullOrWhiteSpace(formatName)) return "";

            // Example: "mov,mp4,m4a,3gp,3g2,mj2" is lowercased, deduplicated and sorted. MPEG
            // program-stream names fold to mpeg_ps and transport-stream names to mpeg_ts, so their
            // variants compare equal.
            var tokens = formatName
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => t.ToLowerInvariant())
                .Distinct()
                .ToList();

            if (tokens.Any(t => t is "vob" or "mpeg" or "mpegvideo" or "dvd")) return "mpeg_ps";
            if (tokens.Any(t => t is "mpegts" or "m2ts")) return "mpeg_ts";

            tokens.Sort(StringComparer.Ordinal);
            return string.Join(",", tokens);
        }

        private static string Show(string? value)
        {
            // This and the following display helpers show the placeholder 不明 whenever a value is
            // missing.
            return string.IsNullOrWhiteSpace(value) ? "不明" : value;
        }

        private static string ShowResolution(ConcatMediaInfo info)
        {
            return (info.Width is null || info.Height is null) ? "不明" : $"{info.Width}×{info.Height}";
        }

        private static string ShowFrameRate(double? frameRate)
        {
            // Invariant F3 formatting always gives three decimals, for example "29.970 fps".
            return frameRate is null
                ? "不明"
                : frameRate.Value.ToString("F3", CultureInfo.InvariantCulture) + " fps";
        }

        private static string ShowSampleRate(int? sampleRate)
        {
            return sampleRate is null ? "不明" : $"{sampleRate.Value} Hz";
        }

        private static string ShowChannels(int? channels)
        {
            return channels is null ? "不明" : $"{channels.Value} ch";
        }

        // ============================================================
        // フレームキャッシュ（秒単位キーで ffmpeg 呼び出しを削減）
        // ============================================================

        private static long ToCacheKey(double seconds) => (long)Math.Round(seconds * 1000.0);

        /// <summary>キャッシュにある場合はそれを返し、なければ null。LRU 順序も更新する。</summary>
        private BitmapSource? TryGetCachedFrame(double seconds)
        {
            // The key is the time rounded to whole milliseconds, so 12.3456 s maps to 12346, and
            // requests within the same millisecond share one entry.
            long key = ToCacheKey(seconds);
            // The map and the order list change only together under _cacheLock, which keeps them
            // consistent across threads.
            lock (_cacheLock)
            {
                if (_frameCache.TryGetValue(key, out var bmp))
                {
                    // LRU: 末尾に移動（最近使われた）
                    _frameCacheOrder.Remove(key);
                    _frameCacheOrder.AddLast(key);
                    return bmp;
                }
            }
            return null;
        }

        /// <summary>フレームをキャッシュに追加（LRU で古いエントリを削除）</summary>
        private void PutCachedFrame(double seconds, BitmapSource bmp)
        {
            long key = ToCacheKey(seconds);
            lock (_cacheLock)
            {
                // An existing key gets the new bitmap and moves to the most-recent end, without
                // any eviction.
                if (_frameCache.ContainsKey(key))
                {
                    _frameCache[key] = bmp;
                    _frameCacheOrder.Remove(key);
                    _frameCacheOrder.AddLast(key);
                    return;
                }

                // サイズ上限超過時は最も古いエントリを削除
                if (_frameCache.Count >= MaxFrameCacheSize && _frameCacheOrder.First is not null)
                {
                    long oldest = _frameCacheOrder.First.Value;
                    _frameCacheOrder.RemoveFirst();
                    _frameCache.Remove(oldest);
                }

                _frameCache[key] = bmp;
                _frameCacheOrder.AddLast(key);
            }
        }

        /// <summary>キャッシュをクリアする（ファイル切り替え時などに呼ぶ）</summary>
        private void ClearFrameCache()
        {
            // Both structures are cleared under the lock so no lookup sees one without the other.
            lock (_cacheLock)
            {
                _frameCache.Clear();
                _frameCacheOrder.Clear();
            }
        }

        /// <summary>シングルフレーム変更と事前読み込みを両方キャンセルする</summary>
        private void CancelSingleFrameAndPrefetch()
        {
            // The field is cleared before Cancel so later code finds no active source; Cancel and
            // Dispose errors are swallowed.
            var oldSingle = _singleFrameCts;
            _singleFrameCts = null;
            if (oldSingle is not null)
            {
                try { oldSingle.Cancel(); } catch { }
                try { oldSingle.Dispose(); } catch { }
            }

            // The prefetch source is handled the same way, and independently of the single-frame
            // source.
            var oldPrefetch = _prefetchCts;
            _prefetchCts = null;
            if (oldPrefetch is not null)
            {
                try { oldPrefetch.Cancel(); } catch { }
                try { oldPrefetch.Dispose(); } catch { }
            }
        }
    }
}
