/*
 * Lets the user join several videos into one timeline without re-encoding. AddConcatFilesAsync
 * uses ffprobe to check each new file against the first listed file (CheckCompatibility). It then
 * appends the accepted files to _concatFiles, _concatDurations, _concatOffsets and _keyframeList
 * together and reloads the preview through LoadConcatPreviewAsync. TryResolveConcatPosition,
 * IsConcatFileBoundary and SwitchConcatPreviewFile turn a whole-timeline time into a file and
 * local time, detect a change of file, and load that file into mpv or VideoPlayer. Loads share
 * _fileLoadCts, which both AddConcatFilesAsync and ResetToInitialState cancel and replace;
 * ResetToInitialState clears all playback, concat and audio state.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Linq;
using System.Text.Json;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        // ================================================================
        // 動画結合（Concat）モード専用処理
        // ================================================================
        private async Task AddConcatFilesAsync(IEnumerable<string> files)
        {
            // Every probe below needs ffprobe, so without it the method returns before touching
            // any list, overlay or cancellation state.
            string? ffprobePath = GetToolPath("ffprobe.exe");
            if (ffprobePath == null)
            {
                MessageBox.Show("ffprobe.exe が見つかりませんでした。\n「FFmpeg」フォルダに ffmpeg.exe と ffprobe.exe を配置してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Blank paths, missing files and paths already in _concatFiles are dropped, with paths
            // compared case-insensitively.
            var candidates = new List<string>();
            foreach (var candidate in files)
            {
                if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
                    continue;
                if (_concatFiles.Any(x => string.Equals(x, candidate, StringComparison.OrdinalIgnoreCase)))
                    continue;
                candidates.Add(candidate);
            }

            // This return comes before the old _fileLoadCts is cancelled, so a load already in
            // progress keeps running.
            if (candidates.Count == 0)
            {
                TxtStatus.Text = "結合モード: 追加できるファイルがありませんでした（未存在または重複）。";
                return;
            }

            // 直前のファイル読込・解析処理が実行中なら破棄してキャンセルし、即座に新規の解析を開始する
            var oldCts = _fileLoadCts;
            // The field is detached before Cancel and Dispose. The old load still holds its own
            // token copy, so it sees the cancellation at its next check and returns.
            _fileLoadCts = null;
            if (oldCts != null)
            {
                try { oldCts.Cancel(); } catch { }
                try { oldCts.Dispose(); } catch { }
            }

            // The local token is checked after every await below. A later call to this method or
            // ResetToInitialState cancels it, which makes this run return without adding its
            // remaining files.
            var cts = new CancellationTokenSource();
            _fileLoadCts = cts;
            var token = cts.Token;

            // Both warning flags are only collected here. They are shown in the finally block
            // after the overlay is hidden, and only if the run was not cancelled.
            bool hasOpenGopMpegWithBvop = false;
            bool hasBvopWmv = false;

            try
            {
                // startCount picks the loading message; for example, with 2 files already listed,
                // the message refers to the 3rd file onward.
                int startCount = _concatFiles.Count;
                PnlLoadingOverlay.Visibility = Visibility.Visible;
                TxtLoadingMessage.Text = startCount == 0 ? "動画の仕様・互換性を検証中..." : $"{startCount + 1}本目以降を追加検証・解析中...";

                // --- 読み込み中はファイルボタンをロックして誤操作を防止 ---
                BtnOpenFile.IsEnabled = false;
                // Both buttons are re-enabled in finally on every exit path, including
                // cancellation and exceptions.
                BtnExecuteCut.IsEnabled = false;

                // --- 0. リスト内の基準動画（1本目）の仕様を確認 ---
                ConcatMediaInfo? baselineInfo = null;
                // When files are already listed, the first one is probed again to serve as the
                // baseline. Every candidate is compared with it, not with the previous candidate.
                if (_concatFiles.Count > 0)
                {
                    baselineInfo = await ProbeConcatInfoAsync(ffprobePath, _concatFiles[0], token);
                    if (token.IsCancellationRequested)
                        return;
                }

                var validAdded = new List<string>();
                var skippedAudioFiles = new List<string>();

                // --- 1. ファイルを順番に解析（不一致があれば中止） ---
                foreach (string candidate in candidates)
                {
                    if (token.IsCancellationRequested)
                        return;

                    // A candidate with no detected video codec goes to skippedAudioFiles and is
                    // never compared or added.
                    ConcatMediaInfo currentInfo = await ProbeConcatInfoAsync(ffprobePath, candidate, token);
                    if (token.IsCancellationRequested)
                        return;

                    // 動画コーデックが検出できないファイル（音声・画像専用ファイル等）は結合できないため除外
                    if (string.IsNullOrEmpty(currentInfo.VideoCodec))
                    {
                        // Skipped names are collected and reported in a single dialog after the
                        // loop, not one dialog per file.
                        skippedAudioFiles.Add(currentInfo.FileName);
                        continue;
                    }

                    // baselineInfo is null only when the list started empty. The first candidate
                    // with a video codec then becomes the baseline and is added without any
                    // compatibility check.
                    if (baselineInfo == null)
                    {
                        // 新しくリストが空の状態から追加される最初の動画が基準動画になる
                        baselineInfo = currentInfo;
                        validAdded.Add(candidate);

                        // Open GOP MPEG のBフレーム事前警告チェック
                        if (!string.IsNullOrEmpty(currentInfo.VideoCodec) &&
                            (currentInfo.VideoCodec.Contains("mpeg2") || currentInfo.VideoCodec.Contains("mpeg1")))
                        {
                            TxtLoadingMessage.Text = "基準動画のGOP構造（Open / Closed GOP）を検証中...";
                            // For MPEG-1/2 the open-GOP-with-B-frames probe runs on the baseline.
                            // Later files run it only while the flag is still false, so the
                            // probing stops after the first hit.
                            if (await ProbeIsOpenGopAndHasBvopMpegAsync(ffprobePath, candidate, token))
                                hasOpenGopMpegWithBvop = true;
                        }

                        // 基準動画のみのWMV Bフレーム事前警告
                        string bExt = Path.GetExtension(candidate).ToLowerInvariant();
                        // WMV detection accepts either a .wmv/.asf extension or a codec name
                        // containing "wmv" or "vc1".
                        bool bIsContainWmv = (bExt == ".wmv" || bExt == ".asf");
                        bool bIsVideoCodecWmv = !string.IsNullOrEmpty(currentInfo.VideoCodec) &&
                                                (currentInfo.VideoCodec.Contains("wmv") || currentInfo.VideoCodec.Contains("vc1"));
                        bool bIsWMV9Or1Or2 = !string.IsNullOrEmpty(currentInfo.VideoCodec) &&
                                             (currentInfo.VideoCodec.Contains("wmv1") || currentInfo.VideoCodec.Contains("wmv2"));

                        // Codec names containing "wmv1" or "wmv2" are excluded. For example,
                        // "wmv3" in a .wmv file is probed for B-frames, but "wmv2" never is.
                        if ((bIsContainWmv || bIsVideoCodecWmv) && !bIsWMV9Or1Or2)
                        {
                            TxtLoadingMessage.Text = "基準動画のフレーム構造（Bフレーム）を検証中...";
                            if (await ProbeHasBvopWmvAsync(ffprobePath, candidate, token))
                                hasBvopWmv = true;
                        }
                    }
                    else
                    {
                        // 基準動画のプロパティと完全に一致するか厳格に検査
                        List<string> suppressions = CheckCompatibility(baselineInfo, currentInfo);
                        // A mismatch shows one dialog for this file and the loop moves on to the
                        // next candidate. Only this file is left out of validAdded.
                        if (suppressions.Count > 0)
                        {
                            var errMsg = new StringBuilder();
                            errMsg.Append("動画の仕様が一致しないため、結合リストに追加できません。\n\n");
                            errMsg.Append($"基準ファイル (1本目): {baselineInfo.FileName}\n");
                            errMsg.Append($"追加対象ファイル: {currentInfo.FileName}\n\n");
                            errMsg.Append("【不一致項目】\n・").Append(string.Join("\n・", suppressions));
                            errMsg.Append("\n\n※再エンコードなし（無劣化）で結合するには、解像度・コーデック・ピクセルフォーマット・音声設定が完全一致している必要があります。");

                            MessageBox.Show(errMsg.ToString(), "追加できません（互換性エラー）", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            // The file counts as valid as soon as it matches. The B-frame probes
                            // after this only set warning flags and never reject it.
                            validAdded.Add(candidate);
                            
                            // Open GOP MPEG のBフレーム事前警告チェック（基準動画以外のファイルにBフレームが含まれる場合）
                            if (!hasOpenGopMpegWithBvop && !string.IsNullOrEmpty(currentInfo.VideoCodec) &&
                                (currentInfo.VideoCodec.Contains("mpeg2") || currentInfo.VideoCodec.Contains("mpeg1")))
                            {
                                if (await ProbeIsOpenGopAndHasBvopMpegAsync(ffprobePath, candidate, token))
                                    hasOpenGopMpegWithBvop = true;
                            }

                            // WMV Bフレーム事前警告チェック
                            if (!hasBvopWmv)
                            {
                                // This repeats the baseline's WMV rule and is skipped once
                                // hasBvopWmv is already set, which saves one ffprobe run per later
                                // file.
                                string cExt = Path.GetExtension(candidate).ToLowerInvariant();
                                bool cIsContainWmv = (cExt == ".wmv" || cExt == ".asf");
                                bool cIsVideoCodecWmv = !string.IsNullOrEmpty(currentInfo.VideoCodec) &&
                                                        (currentInfo.VideoCodec.Contains("wmv") || currentInfo.VideoCodec.Contains("vc1"));
                                bool cIsWMV9Or1Or2 = !string.IsNullOrEmpty(currentInfo.VideoCodec) &&
                                                     (currentInfo.VideoCodec.Contains("wmv1") || currentInfo.VideoCodec.Contains("wmv2"));

                                if ((cIsContainWmv || cIsVideoCodecWmv) && !cIsWMV9Or1Or2)
                                {
                                    if (await ProbeHasBvopWmvAsync(ffprobePath, candidate, token))
                                        hasBvopWmv = true;
                                }
                            }
                        }
                    }
                }

                // This check catches a cancellation during the last probe of the loop, before any
                // dialog or state change.
                if (token.IsCancellationRequested) return;

                // 音声専用ファイルが含まれていた場合は除外した旨をユーザーに通知する
                if (skippedAudioFiles.Count > 0)
                {
                    // All files without a video codec are listed in this one dialog, one name per
                    // line.
                    MessageBox.Show("以下のファイルは音声専用ファイルのため、動画結合リストには追加できません（除外されました）:\n\n・" + string.Join("\n・", skippedAudioFiles) + "\n\n※音声ファイルを編集する場合は、モードを「音声編集」に切り替えて開いてください。",
                                    "音声ファイルを除外しました", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // With nothing valid the method returns before timeline, cuts or playback state
                // are touched. Because of this return, UpdateConcatFileDisplay at the end is also
                // skipped.
                if (validAdded.Count == 0)
                {
                    TxtStatus.Text = "結合モード: 有効な動画ファイルが追加されませんでした。";
                    return;
                }

                // --- 2. UIブロッキングせずタイムラインを再計算して構築する ---
                TxtLoadingMessage.Text = "結合タイムラインを解析・構築中...";
                // The count shown includes files not yet appended; for example, 2 listed plus 3
                // valid shows 5.
                TxtStatus.Text = $"結合モード: {_concatFiles.Count + validAdded.Count} 本の結合タイムラインを構築中...";

                // 状態をクリア
                _playbackTimer.Stop();
                _isPlaying = false;
                if (BtnPlayPause != null)
                    BtnPlayPause.Content = "▶ 再生";
                _skipCooldownTicks = 0;
                _lastDisplayedFrameNum = -1;
                _lastDisplayedTotalFrameNum = -1;
                // _concatActiveIndex stays -1 until LoadConcatPreviewAsync sets it to 0 after the
                // first file is loaded.
                _concatActiveIndex = -1;

                // Cut ranges are cleared even when files are only appended, because the timeline
                // they were set on is being rebuilt.
                ResetCutRange();
                ClearAllCuts(); // 元のファイルのカット編集は、結合対象が変わるため一旦リセット（安全のため）

                // Existing keyframes are kept when files are already listed. They are already
                // absolute times, and the new ones are added after them at later offsets.
                if (_concatOffsets.Count == 0)
                {
                    _keyframeList.Clear(); // まだ何もなければリセット
                }

                // 追加対象のファイルを逐次解析してタイムラインに追加
                foreach (string candidate in validAdded)
                {
                    if (token.IsCancellationRequested) return;

                    // Duration and keyframes are probed before any list is changed. A cancellation
                    // here returns with the three concat lists still the same length.
                    double fileDuration = await ProbeDurationAsync(ffprobePath, candidate, token);
                    if (token.IsCancellationRequested) return;

                    List<double> localKeyframes = await ProbeKeyframesAsync(ffprobePath, candidate, token);
                    if (token.IsCancellationRequested) return;

                    // This makes every file's start a keyframe. If the first keyframe is at 0.2 s,
                    // 0 is inserted; at 0.03 s it is within the 0.05 s tolerance and nothing is
                    // added.
                    if (localKeyframes.Count == 0 || localKeyframes[0] > 0.05)
                        localKeyframes.Insert(0, 0);

                    // Each file starts where the previous one ends, so offsets are running sums of
                    // durations; for example, durations 10.0 and 12.5 give offsets 0, 10.0 and
                    // 22.5. This depends on _concatFiles, _concatOffsets and _concatDurations always
                    // being appended together, after the probes, so a cancelled probe adds none.
                    double fileOffset = _concatOffsets.Count > 0 ? _concatOffsets[_concatOffsets.Count - 1] + _concatDurations[_concatDurations.Count - 1] : 0;

                    _concatFiles.Add(candidate);
                    _concatDurations.Add(fileDuration);
                    _concatOffsets.Add(fileOffset);

                    // Local keyframe times become timeline times; for example, a keyframe at 4.0 s
                    // in a file at offset 10.0 is stored as 14.0.
                    foreach (double localSec in localKeyframes)
                        _keyframeList.Add(fileOffset + localSec);
                }

                // Sorting keeps the combined list ascending even if a probe returned keyframes out
                // of order or the inserted 0 landed out of place.
                _keyframeList.Sort();
                // The total length is the end of the last file; for example, offset 22.5 plus
                // duration 8.0 gives 30.5 seconds.
                _durationSeconds = _concatOffsets[_concatOffsets.Count - 1] + _concatDurations[_concatDurations.Count - 1];

                // 結合リストの1本目を読み込んでプレビューを初期化する。
                // 以降のファイル切替は LoadConcatPreviewAsync に依存せず、再生位置から直接切り替える。
                await LoadConcatPreviewAsync(_concatFiles[0]);
            }
            catch (OperationCanceledException)
            {
                // ユーザーが連続して、あるいは別の編集モードに変更したためキャンセルされた。
                return;
            }
            finally
            {
                // 成功・失敗・キャンセルいずれの場合もローディング解除
                PnlLoadingOverlay.Visibility = Visibility.Collapsed;
                // These run even after an exception, so the window is never left locked behind the
                // overlay.
                BtnOpenFile.IsEnabled = true;
                BtnExecuteCut.IsEnabled = true;

                // --- 3. 読み込み完了時（キャンセル時を除く）におすすめ出力形式などの注意喚起を行う ---
                if (!token.IsCancellationRequested && Settings.ShowWarnings)
                {
                    // At most one warning is shown per load. The open-GOP MPEG warning takes
                    // precedence over the WMV one, and both depend on Settings.ShowWarnings.
                    if (hasOpenGopMpegWithBvop)
                    {
                        MessageBox.Show(this, 
                            "【注意：Open GOP形式のMPEG動画が含まれています】\n\n" +
                            "この動画は前後でフレームを参照し合う「Open GOP」形式で、かつ Bフレームを含んでいます。\n\n" +
                            "映像形式を「コピー (無変換)」にしたまま結合やカット編集を行うと、" +
                            "ファイルの継ぎ目やつなぎ目境界に数フレーム程度のモザイク・ブロックノイズが発生する場合があります。\n\n" +
                            "ノイズのない滑らかな動画を出力したい場合は、映像形式を「Hardware / CPU（再エンコード）」に変更して保存することをおすすめします。", 
                            "Open GOP 検出", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (hasBvopWmv)
                    {
                        MessageBox.Show(this, 
                            "【注意：Bフレームを含むWMV動画が含まれています】\n\n" +
                            "結合リスト内の動画（WMV9 / VC-1）に前後のフレームを参照する「Bフレーム」が含まれています。\n\n" +
                            "映像・音声ともに無変換コピーで結合すると、コンテナ規格の仕様により、" +
                            "ファイルの継ぎ目やつなぎ目境界で映像がフリーズする可能性があります。\n\n" +
                            "映像が止まる現象が出る場合は、以下のいずれかの設定をお試しください。\n\n" +
                            "━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                            "◆ 対処法 1：画質無劣化・超高速（おすすめ）\n" +
                            "　・映像形式：コピー (無変換) のまま\n" +
                            "　・保存コンテナ：[MKV]\n" +
                            "　・音声形式：[AAC]\n" +
                            "　※コンテナをMKVにし、音声のみAAC変換することで、\n" +
                            "　　映像を再エンコードせずにフリーズを防げる可能性があります。\n\n" +
                            "◆ 対処法 2：映像を変換して出力する場合\n" +
                            "　・映像形式：「Hardware / CPU（再エンコード）」を選択\n" +
                            "　※映像を再エンコード（変換）して出力します。\n" +
                            "━━━━━━━━━━━━━━━━━━━━━━━━━━━━", 
                            "Bフレーム検出 (WMV)", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }

            // This runs only when control leaves the try block normally. Every early return and
            // the OperationCanceledException catch skip it.
            UpdateConcatFileDisplay();
        }


        // ================================================================
        // 動画仕様の厳格マッチング判定（結合モード追加時の安全ストッパー）
        // ================================================================
        private static List<string> CheckCompatibility(ConcatMediaInfo baseline, ConcatMediaInfo current)
        {
            // One readable message is collected per mismatch, with no early exit, so the user sees
            // every difference at once. An empty list means compatible.
            var issues = new List<string>();

            // 1. コンテナ形式 (MP4 vs MKV)
            string baseContainer = NormalizeContainerName(baseline.FormatName);
            string currContainer = NormalizeContainerName(current.FormatName);
            if (!string.Equals(baseContainer, currContainer, StringComparison.Ordinal))
            {
                issues.Add($"コンテナ形式が一致しません (基準: {Show(baseline.FormatName)} / 対象: {Show(current.FormatName)})");
            }

            // 2. 映像コーデック (H.264 vs H.265 等)
            if (!string.Equals(baseline.VideoCodec, current.VideoCodec, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add($"映像コーデックが一致しません (基準: {Show(baseline.VideoCodec)} / 対象: {Show(current.VideoCodec)})");
            }

            // 3. 解像度 (1920x1080 vs 1280x720)
            if (baseline.Width != current.Width || baseline.Height != current.Height)
            {
                issues.Add($"解像度が一致しません (基準: {ShowResolution(baseline)} / 対象: {ShowResolution(current)})");
            }

            // 4. ピクセルフォーマット (yuv420p vs yuv422p)
            if (!string.Equals(baseline.PixFmt, current.PixFmt, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add($"ピクセルフォーマットが一致しません (基準: {Show(baseline.PixFmt)} / 対象: {Show(current.PixFmt)})");
            }

            // 5. フレームレート (29.97 vs 30)
            if (!IsSameFrameRate(baseline.FrameRate, current.FrameRate))
            {
                issues.Add($"フレームレートが一致しません (基準: {ShowFrameRate(baseline.FrameRate)} / 対象: {ShowFrameRate(current.FrameRate)})");
            }

            // 6. 音声トラックの有無の不一致チェック
            if (baseline.HasAudio != current.HasAudio)
            {
                if (baseline.HasAudio)
                    issues.Add("音声トラックが存在しません（基準の動画には音声があります）");
                else
                    issues.Add("基準の動画に音声トラックがありません（対象の動画には音声があります）");
            }
            else if (baseline.HasAudio && current.HasAudio)
            {
                // 両方に音声がある場合、各トラックパラメータを完全比較
                // 7. 音声コーデック (AAC vs MP3)
                if (!string.Equals(baseline.AudioCodec, current.AudioCodec, StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add($"音声コーデックが一致しません (基準: {Show(baseline.AudioCodec)} / 対象: {Show(current.AudioCodec)})");
                }

                // 8. 音声サンプリングレート (48kHz vs 44.1kHz)
                if (!(baseline.SampleRate == current.SampleRate))
                {
                    issues.Add($"音声サンプリングレートが一致しません (基準: {ShowSampleRate(baseline.SampleRate)} / 対象: {ShowSampleRate(current.SampleRate)})");
                }

                // 9. 音声チャンネル数 (Stereo vs 5.1ch)
                if (baseline.Channels != current.Channels)
                {
                    issues.Add($"音声チャンネル数が一致しません (基準: {ShowChannels(baseline.Channels)} / 対象: {ShowChannels(current.Channels)})");
                }
            }

            return issues;
        }

        // ================================================================
        // 結合モードでの動画・音声プレビュー読み込み
        // ================================================================
        private async Task LoadConcatPreviewAsync(string filePath)
        {
            // Without ffprobe this returns silently. AddConcatFilesAsync has already shown the
            // error and checked this path.
            string? ffprobePath = GetToolPath("ffprobe.exe");
            if (ffprobePath == null) return;

            // These probes take no cancellation token, so cancelling _fileLoadCts does not
            // interrupt them.
            string videoCodec = await ProbeVideoCodecAsync(ffprobePath, filePath);
            var (audioCodec, audioBitrate) = await ProbeAudioInfoAsync(ffprobePath, filePath);

            // From here on the single-file fields describe only this file, while the title shows
            // how many files are joined.
            _currentVideoPath = filePath;
            this.Title = $"FFmpegGUI-Cutter [結合 {_concatFiles.Count}本] - {Path.GetFileName(filePath)}";
            _videoCodec = videoCodec;
            _audioCodec = audioCodec;
            _audioBitrate = audioBitrate;

            // Taking the frame rate from the first file is enough for the whole list, because
            // CheckCompatibility requires matching frame rates.
            double frameRate = await ProbeFrameRateAsync(ffprobePath, filePath);
            _frameRate = frameRate;

            string codecDisplay = GetCodecDisplayName(videoCodec);

            // The mpv path is used only once the player is initialized. It passes true as the
            // third LoadFile argument, which is the value SwitchConcatPreviewFile uses when
            // playback is not resumed.
            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                _player.LoadFile(filePath, 0, true);
                // The volume slider value is multiplied by 150 for mpv; for example, 0.5 becomes
                // 75.
                _player.SetVolume(SliderVolume.Value * 150.0);
                _player.SeekExact(0);
                VideoPlayer.Visibility = Visibility.Collapsed;
                ImgFallbackPreview.Visibility = Visibility.Collapsed;
                if (_mpvHost != null) _mpvHost.Visibility = Visibility.Visible;
            }
            else
            {
                // AV1 codec names switch to the fallback image preview. Every other codec plays
                // through VideoPlayer.
                if (videoCodec.Contains("av1", StringComparison.OrdinalIgnoreCase))
                {
                    ActivateFallbackPreviewMode("AV1形式を検出: 高性能プレビューエンジンで動作中");
                }
                else
                {
                    _isFallbackPreviewMode = false;
                    VideoPlayer.Visibility = Visibility.Visible;
                    ImgFallbackPreview.Source = null;
                    ImgFallbackPreview.Visibility = Visibility.Collapsed;
                    VideoPlayer.Source = new Uri(filePath);
                    // Play immediately followed by Pause opens the new source at its first frame
                    // without starting playback.
                    VideoPlayer.Play();
                    VideoPlayer.Pause();
                    // A non-zero audio shift mutes VideoPlayer and starts
                    // ExtractFallbackAudioAsync without awaiting it, so this method continues
                    // before extraction ends.
                    if (_audioShiftMs != 0)
                    {
                        VideoPlayer.IsMuted = true;
                        ExtractFallbackAudioAsync();
                    }
                    else
                    {
                        VideoPlayer.IsMuted = false;
                    }
                }
            }

            // UI更新
            PnlPlaceholder.Visibility = Visibility.Collapsed;
            
            // The slider covers the whole joined timeline, not this file. A zero duration leaves
            // the previous maximum in place.
            if (_durationSeconds > 0)
            {
                SliderTimeline.Maximum = _durationSeconds;
                TxtTotalDuration.Text = FormatTime(TimeSpan.FromSeconds(_durationSeconds));
            }
            SliderTimeline.Value = 0;
            TxtCurrentTime.Text = FormatTime(TimeSpan.Zero);
            ResetTimelineZoom();
            UpdateFrameCountDisplay(0);
            UpdateKeyframeDisplay(0);
            DrawKeyframeTicks();

            // The active index is set only after loading, so it matches the file now open in the
            // player.
            _concatActiveIndex = 0;
            UpdateAudioReplaceUI();
        }



        /// <summary>
        /// Files cover half-open ranges [start, end), and only the last file includes its end. With
        /// durations 10.0 and 12.5, time 5 gives file 0 at 5; 10.0 gives file 1 at 0; 22.5 gives
        /// file 1 at 12.5. Empty or misaligned lists return false with index -1.
        /// </summary>
        private bool TryResolveConcatPosition(double totalSeconds, out int fileIndex, out double localSeconds)
        {
            fileIndex = -1;
            localSeconds = 0;

            if (_concatFiles.Count == 0 ||
                _concatOffsets.Count != _concatFiles.Count ||
                _concatDurations.Count != _concatFiles.Count)
            {
                return false;
            }

            // The input is clamped to the timeline first; for example, -3 becomes 0, and a value
            // past the end becomes _durationSeconds.
            totalSeconds = Math.Clamp(totalSeconds, 0, _durationSeconds);

            for (int i = 0; i < _concatFiles.Count; i++)
            {
                double start = _concatOffsets[i];
                double end = start + _concatDurations[i];
                bool isLast = (i == _concatFiles.Count - 1);

                if (totalSeconds < end || (isLast && totalSeconds <= end))
                {
                    fileIndex = i;
                    localSeconds = Math.Clamp(totalSeconds - start, 0, Math.Max(0, _concatDurations[i]));
                    return true;
                }
            }

            // This is reached only if no range held the clamped time, for example when
            // _durationSeconds exceeds the last file's end. It then returns the end of the last
            // file.
            fileIndex = _concatFiles.Count - 1;
            localSeconds = Math.Max(0, _concatDurations[_concatDurations.Count - 1]);
            return true;
        }

        /// <summary>
        /// Returns true when fileIndex names a different file from the one loaded. Outside Concat
        /// mode it is always false. With no active index, only index 0 counts as the same file.
        /// fileIndex must be valid for _concatFiles, which the final comparison indexes.
        /// </summary>
        private bool IsConcatFileBoundary(double totalSeconds, int fileIndex)
        {
            if (_editMode != EditMode.Concat)
                return false;

            if (_concatActiveIndex >= 0 && _concatActiveIndex != fileIndex)
                return true;

            if (_concatActiveIndex < 0 && fileIndex != 0)
                return true;

            // The path comparison catches the case where the index matches but _currentVideoPath
            // has since changed.
            return !string.Equals(_currentVideoPath, _concatFiles[fileIndex], StringComparison.OrdinalIgnoreCase);
        }

        private void SwitchConcatPreviewFile(int fileIndex, double startSeconds = 0, bool resumePlaying = false)
        {
            // An out-of-range index is ignored without changing any state.
            if (fileIndex < 0 || fileIndex >= _concatFiles.Count)
                return;

            // Nothing happens when the requested file is already both active and loaded, which
            // avoids reloading the same file.
            if (_concatActiveIndex == fileIndex &&
                string.Equals(_currentVideoPath, _concatFiles[fileIndex], StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string filePath = _concatFiles[fileIndex];
            _concatActiveIndex = fileIndex;
            _currentVideoPath = filePath;
            // Any pending seek from the old file is dropped, because it referred to that file's
            // load.
            _concatPendingSeekTotal = null;

            // Fallback streaming, frame prefetch, frame cache and fallback audio for the previous
            // file are torn down before the switch, so nothing cached for it carries over.
            StopFallbackPlaybackStream();
            CancelSingleFrameAndPrefetch();
            ClearFrameCache();
            CleanupFallbackAudio();

            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                // mpv receives the start position directly and stays paused unless resumePlaying
                // is true.
                _player.LoadFile(filePath, startSeconds, !resumePlaying);
                _player.SetVolume(SliderVolume.Value * 150.0);
                VideoPlayer.Visibility = Visibility.Collapsed;
                ImgFallbackPreview.Visibility = Visibility.Collapsed;
                if (_mpvHost != null)
                    _mpvHost.Visibility = Visibility.Visible;
                return;
            }

            // In fallback preview mode only the image view is shown and audio is re-extracted for
            // the new file; no frame is loaded here.
            if (_isFallbackPreviewMode)
            {
                VideoPlayer.Visibility = Visibility.Collapsed;
                ImgFallbackPreview.Visibility = Visibility.Visible;
                ExtractFallbackAudioAsync();
                return;
            }

            _isFallbackPreviewMode = false;
            VideoPlayer.Visibility = Visibility.Visible;
            ImgFallbackPreview.Source = null;
            ImgFallbackPreview.Visibility = Visibility.Collapsed;

            // _concatSwitching is set here and not cleared in this method; ResetToInitialState is
            // where this file clears it.
            _concatSwitching = true;
            // Stop may throw depending on the player state; the error is ignored so the new source
            // is still assigned.
            try { VideoPlayer.Stop(); } catch { }
            VideoPlayer.Source = new Uri(filePath);
            // As on first load, Play then Pause opens the new source now; otherwise the next
            // Position or Pause call would reopen it at 0 and lose the pending seek.
            VideoPlayer.Play();
            VideoPlayer.Pause();

            if (_audioShiftMs != 0)
            {
                VideoPlayer.IsMuted = true;
                ExtractFallbackAudioAsync();
            }
            else
            {
                // With no audio shift, VideoPlayer plays the file's own sound again.
                VideoPlayer.IsMuted = false;
            }
        }

        // ================================================================
        // プロパティウィンドウ
        // ================================================================
        private void BtnProperties_Click(object sender, RoutedEventArgs e)
        {
            // 編集モードに応じて対象ファイルリストを取得
            var files = new List<string>();
            // Concat mode shows every listed file. Other modes show the current file, and only if
            // it still exists on disk.
            if (_editMode == EditMode.Concat && _concatFiles.Count > 0)
            {
                files.AddRange(_concatFiles);
            }
            else if (!string.IsNullOrEmpty(_currentVideoPath) && File.Exists(_currentVideoPath))
            {
                files.Add(_currentVideoPath);
            }

            if (files.Count == 0)
            {
                MessageBox.Show(this, "ファイルが選択されていません。\n先に動画または音声ファイルを開いてください。", "プロパティ", 
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The path may be null and is passed to PropertyWindow unchanged.
            string? ffprobePath = GetToolPath("ffprobe.exe");

            // すでにウィンドウが開いていれば、閉じてから再表示する（切り替え）
            if (_propertyWindow != null && _propertyWindow.IsLoaded)
            {
                _propertyWindow.Close();
                _propertyWindow = null;
            }

            // 新しいウィンドウを生成
            _propertyWindow = new PropertyWindow(files, ffprobePath, this, _replacedAudioPath);
            // The Closed handler clears the field when the user closes the window, so the next
            // click creates a new one.
            _propertyWindow.Closed += (s, ev) => _propertyWindow = null;
            _propertyWindow.Show();
        }

        private void BtnClearFiles_Click(object sender, RoutedEventArgs e)
        {
            // The status text names the mode that stays selected, because the current mode is
            // passed back in.
            ResetToInitialState("入力をクリアしました（" + GetModeDisplayName(_editMode) + "）。", _editMode);
        }

        /// <summary>
        /// Tears down all loading, playback, concat and audio state. A null targetMode keeps the
        /// current mode.
        /// </summary>
        private void ResetToInitialState(string statusMessage, EditMode? targetMode = null)
        {
            // 進行中の読み込み・インデックス解析などのバックグラウンドタスクを中断し、
            // ビューの状態を破壊したり Collection was modified エラーを起こすのを防ぐ
            var oldCts = _fileLoadCts;
            // This uses the same detach-then-cancel pattern as AddConcatFilesAsync, so a running
            // load returns at its next token check.
            _fileLoadCts = null;
            if (oldCts != null)
            {
                try { oldCts.Cancel(); } catch { }
                try { oldCts.Dispose(); } catch { }
            }

            // Silence detection is cancelled the same way, and its results and drawn regions are
            // removed.
            var oldSilenceCts = _silenceDetectCts;
            _silenceDetectCts = null;
            if (oldSilenceCts != null)
            {
                try { oldSilenceCts.Cancel(); } catch { }
                try { oldSilenceCts.Dispose(); } catch { }
            }
            _silenceRanges.Clear();
            if (PanelSilenceRegions != null) PanelSilenceRegions.Children.Clear();

            _concatFiles.Clear();
            // The mode is set before the combo box and ApplyEditModeUI read it.
            _editMode = targetMode ?? _editMode;

            // The flag is true only while SelectedIndex is set from _editMode, whose enum value is
            // used directly as the combo index.
            _isInternalModeChanging = true;
            if (CmbEditMode != null)
                CmbEditMode.SelectedIndex = (int)_editMode;
            _isInternalModeChanging = false;

            ApplyEditModeUI();

            _playbackTimer.Stop();
            _isPlaying = false;
            _isUserDraggingSlider = false;
            _isInternalSliderUpdate = false;
            _audioPendingStartSec = null;

            if (BtnPlayPause != null)
                BtnPlayPause.Content = "▶ 再生";

            _skipCooldownTicks = 0;
            _lastDisplayedFrameNum = -1;
            _lastDisplayedTotalFrameNum = -1;

            // Unload errors are ignored so the rest of the reset still runs.
            if (_player != null)
            {
                try { _player.Unload(); } catch { }
            }
            if (_mpvHost != null)
                _mpvHost.Visibility = Visibility.Collapsed;
            // Audio extraction is cancelled and its source disposed; null-conditional calls make
            // this a no-op when none exists.
            try { _audioExtractCts?.Cancel(); } catch { }
            try { _audioExtractCts?.Dispose(); } catch { }
            _audioExtractCts = null;

            StopFallbackPlaybackStream();
            CancelSingleFrameAndPrefetch();
            ClearFrameCache();
            CleanupFallbackAudio();

            _isFallbackPreviewMode = false;
            // The audio shift is reset together with its text box, so the next VideoPlayer load is
            // not muted for extraction.
            _audioShiftMs = 0;
            if (TxtAudioShift != null)
                TxtAudioShift.Text = "0";

            _currentVideoPath = null;
            _videoCodec = null;
            _durationSeconds = 0;
            // The frame rate falls back to 30. The keyframe list is replaced with a new instance
            // rather than cleared, so anything holding the old list keeps its contents.
            _frameRate = 30;
            _keyframeList = new List<double>();
            _concatDurations.Clear();
            _concatOffsets.Clear();
            _concatActiveIndex = -1;
            _concatSwitching = false;
            _concatPendingSeekTotal = null;

            _audioCodec = null;
            _audioBitrate = 0;
            _fallbackHasAudio = false;

            // Replaced audio is dropped, and UpdateAudioReplaceUI below refreshes the UI from
            // these cleared fields.
            _replacedAudioPath = null;
            _replacedAudioCodec = null;
            _replacedAudioBitrate = 0;

            this.Title = "FFmpegGUI-Cutter";
            ResetCutRange();
            ClearAllCuts();

            // Stopping and clearing the source may throw if nothing was loaded; the error is
            // ignored.
            try
            {
                VideoPlayer.Stop();
                VideoPlayer.Source = null;
            } catch { }
            try { _fallbackMediaPlayer.Stop(); } catch { }

            ImgFallbackPreview.Source = null;
            VideoPlayer.Visibility = Visibility.Visible;
            ImgFallbackPreview.Visibility = Visibility.Collapsed;
            PnlPlaceholder.Visibility = Visibility.Visible;

            if (TxtPlaceholderIcon != null) TxtPlaceholderIcon.Text = "🎬";
            // The placeholder texts depend on whether the new mode is Audio.
            if (TxtPlaceholderMain != null) TxtPlaceholderMain.Text = _editMode == EditMode.Audio ? "「ファイルを開く」ボタン、またはここにファイルをドラッグ＆ドロップ" : "「ファイルを開く」ボタン、またはここに動画ファイルをドラッグ＆ドロップ";
            if (TxtPlaceholderSub != null) TxtPlaceholderSub.Text = _editMode == EditMode.Audio ? "対応形式: MP4, MKV, MP3, M4A, WAV, FLAC, TS, AAC, OGG 他" : "対応形式: MP4, MKV, WebM, MOV, AVI, TS 他多数";

            // The slider returns to a 0–100 range with both time labels at zero.
            SliderTimeline.Maximum = 100;
            SliderTimeline.Value = 0;
            TxtCurrentTime.Text = FormatTime(TimeSpan.Zero);
            TxtTotalDuration.Text = FormatTime(TimeSpan.Zero);

            PathKeyframeTicks.Data = null;
            PanelCutRegions.Children.Clear();

            ResetTimelineZoom();
            UpdateKeyframeDisplay(0);

            // ローディングオーバーレイやファイルボタン制限を強制解除
            if (PnlLoadingOverlay != null) PnlLoadingOverlay.Visibility = Visibility.Collapsed;
            if (BtnOpenFile != null) BtnOpenFile.IsEnabled = true;
            if (BtnExecuteCut != null) BtnExecuteCut.IsEnabled = true;

            UpdateAudioReplaceUI();

            // The status message is set last, so nothing earlier in the reset overwrites it.
            TxtStatus.Text = statusMessage;
        }
    }
}
