/*
 * Loads a media file into the cutter window by stopping whatever is playing, resetting the edit
 * state and running a series of ffprobe queries for duration, stream presence, codecs, resolution,
 * audio, frame rate and keyframes. Format-specific probes then flag MPEG-1/2 open GOP with
 * B-frames, WMV B-frames and TS files with extra audio or subtitle tracks. The results go into
 * shared window fields, and playback is routed to the mpv player, the MediaElement or the fallback
 * preview before the timeline is set up. Each load owns a CancellationTokenSource kept in
 * _fileLoadCts, so a newer call makes an older one stop after its next await.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets controls both before and after each await, so it must be called on the UI thread,
        /// where the continuations resume. A missing ffprobe returns before anything is reset.
        /// </summary>
        private async Task LoadVideoFileAsync(string filePath)
        {
            // ffprobe.exe のパス
            string? ffprobePath = GetToolPath("ffprobe.exe");
            // This return comes before any state is touched, so the file already open stays loaded
            // and its playback is not stopped.
            if (ffprobePath == null)
            {
                MessageBox.Show("ffprobe.exe が見つかりませんでした。\n「FFmpeg」フォルダに ffmpeg.exe と ffprobe.exe を配置してください。",
                                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 以前の読込タスクがあればキャンセル
            var prevCts = _fileLoadCts;
            // The field is cleared before cancelling, so it never holds a source that is about to
            // be disposed. The earlier load keeps its own captured token, sees the cancellation
            // after its next await and returns.
            _fileLoadCts = null;
            if (prevCts != null)
            {
                // Each call is wrapped on its own, so a throw from Cancel does not skip Dispose or
                // stop this load.
                try { prevCts.Cancel(); } catch { }
                try { prevCts.Dispose(); } catch { }
            }

            var cts = new CancellationTokenSource();
            _fileLoadCts = cts;
            // The token is captured locally, so every later check refers to this load even after a
            // newer call replaces _fileLoadCts.
            CancellationToken token = cts.Token;

            // 既存の再生はすべて安全に停止・解除
            try { _playbackTimer.Stop(); } catch { }
            _isPlaying = false;
            if (BtnPlayPause != null) BtnPlayPause.Content = "▶ 再生";

            // The two playback paths are torn down differently: mpv only needs its file unloaded
            // and its host hidden. The MediaElement path also has a streaming preview, frame
            // prefetch, frame cache and separate audio to release.
            if (_useMpvMode && _player != null)
            {
                try { _player.Unload(); } catch { }
                if (_mpvHost != null) _mpvHost.Visibility = Visibility.Collapsed;
            }
            else
            {
                StopFallbackPlaybackStream();
                CancelSingleFrameAndPrefetch();
                ClearFrameCache();
                CleanupFallbackAudio();
                try
                {
                    VideoPlayer.Stop();
                    VideoPlayer.Source = null;
                }
                catch { }
            }

            // All three video surfaces stay hidden until the probes decide which one the new file
            // uses.
            ImgFallbackPreview.Source = null;
            ImgFallbackPreview.Visibility = Visibility.Collapsed;
            VideoPlayer.Visibility = Visibility.Collapsed;

            // 解析中UIを表示
            PnlLoadingOverlay.Visibility = Visibility.Visible;
            TxtLoadingMessage.Text = "メタデータおよびストリーム情報を解析中...";
            TxtStatus.Text = "ファイル情報を解析中...";
            // Both buttons stay off while probing. The finally block turns Open back on in every
            // case once the try is entered, but Cut is re-enabled only at the end of a successful
            // load.
            BtnOpenFile.IsEnabled = false;
            BtnExecuteCut.IsEnabled = false;

            // 解析中UIのレンダリング完了を待つ
            await Dispatcher.InvokeAsync(() =>
            {
            }, DispatcherPriority.Render);

            // These flags are declared outside the try so the finally block can read them to pick
            // a warning dialog.
            bool hasOpenGopBvopMpeg2 = false;
            bool hasBvopWmv = false;
            bool hasTsMultiStreams = false;
            int tsAudioCount = 0;
            int tsSubtitleCount = 0;

            try
            {
                // These per-file playback counters are reset so values from the previous file do
                // not carry over.
                _skipCooldownTicks = 0;
                _lastDisplayedFrameNum = -1;
                _lastDisplayedTotalFrameNum = -1;

                // 無音レイヤー解析のキャンセルと状態リセット（アーティファクト防止）
                try { _silenceDetectCts?.Cancel(); } catch { }
                // Any silence scan still running for the previous file is stopped and its ranges
                // and drawn regions are removed, so they are not shown on the new timeline.
                try { _silenceDetectCts?.Dispose(); } catch { }
                _silenceDetectCts = null;
                _isSilenceDetectRunning = false;
                _silenceRanges.Clear();
                PanelSilenceRegions?.Children.Clear();

                // 各状態変数のリセット
                _currentVideoPath = filePath;
                Title = $"FFmpegGUI-Cutter - {Path.GetFileName(filePath)}";
                // Cuts, screen settings and any replacement audio belong to the previous file, so
                // they are cleared before the new probes run.
                ResetCutRange();
                ClearAllCuts();
                ResetVideoScreenSettings();
                _replacedAudioPath = null;
                _replacedAudioCodec = null;
                _replacedAudioBitrate = 0;
                UpdateAudioReplaceUI();

                // 尺・ストリーム情報を非同期取得
                double duration = await ProbeDurationAsync(ffprobePath, filePath, token);
                // The same check follows every await. A return here still runs the finally block,
                // which hides the overlay but shows no warning.
                if (token.IsCancellationRequested) return;

                bool isVideo = await HasVideoStreamAsync(ffprobePath, filePath, token);
                if (token.IsCancellationRequested) return;

                // A file with no video stream forces audio mode, even if the user had chosen video
                // mode.
                if (!isVideo && _editMode != EditMode.Audio)
                {
                    _editMode = EditMode.Audio;
                    // The flag is set around the SelectedIndex change so the selection handler can
                    // tell this change came from code and not from the user. Index 1 is the audio
                    // mode entry.
                    _isInternalModeChanging = true;
                    if (CmbEditMode != null) CmbEditMode.SelectedIndex = 1;
                    _isInternalModeChanging = false;
                    ApplyEditModeUI();
                }

                // Codec and resolution are probed only for video files. Audio-only files get null
                // and (0, 0).
                string? videoCodec = isVideo ? await ProbeVideoCodecAsync(ffprobePath, filePath, token) : null;
                if (token.IsCancellationRequested) return;

                (int Width, int Height) = isVideo ? await ProbeVideoResolutionAsync(ffprobePath, filePath, token) : (0, 0);
                if (token.IsCancellationRequested) return;

                var (audioCodec, bitrate) = await ProbeAudioInfoAsync(ffprobePath, filePath, token);
                if (token.IsCancellationRequested) return;

                // These fields are written together only after every probe up to audio has
                // finished uncancelled, so a cancelled load leaves the previous values in place.
                _videoCodec = videoCodec;
                _videoWidth = Width;
                _videoHeight = Height;
                _audioCodec = audioCodec;
                _audioBitrate = bitrate;
                _durationSeconds = duration;

                // Files without video skip the frame-rate probe and use 30.0.
                double frameRate = isVideo ? await ProbeFrameRateAsync(ffprobePath, filePath, token) : 30.0;
                if (token.IsCancellationRequested) return;
                _frameRate = frameRate;

                // Open GOP + B フレーム同時存在の検出（MPEG-1/2用）
                if (isVideo && !string.IsNullOrEmpty(videoCodec) && (videoCodec.Contains("mpeg2") || videoCodec.Contains("mpeg1")))
                {
                    TxtLoadingMessage.Text = "GOP構造およびBフレーム構造を検証中...";
                    // The check is a substring match on the codec name, so any name containing
                    // mpeg1 or mpeg2 is probed.
                    bool foundGop = await ProbeIsOpenGopAndHasBvopMpegAsync(ffprobePath, filePath, token);
                    if (token.IsCancellationRequested) return;
                    hasOpenGopBvopMpeg2 = foundGop;
                }

                // WMV の Bフレーム存在をチェック
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                bool isWmvExt = ext == ".wmv" || ext == ".asf";
                bool isWmvCodec = !string.IsNullOrEmpty(videoCodec) && (videoCodec.Contains("wmv") || videoCodec.Contains("vc1"));
                bool shouldCheckWmvBvop = isWmvExt || isWmvCodec;
                // Codec names containing wmv1 or wmv2 are kept out of the B-frame probe, even when
                // the WMV tests above match.
                bool isRealMedia = !string.IsNullOrEmpty(videoCodec) && (videoCodec.Contains("wmv1") || videoCodec.Contains("wmv2"));

                // Unlike the MPEG probe, this one runs only when warnings are enabled. Its result
                // is used for nothing but the dialog.
                if (Settings.ShowWarnings && isVideo && shouldCheckWmvBvop && !isRealMedia)
                {
                    TxtLoadingMessage.Text = "WMVのフレーム構造（Bフレーム）を検証中...";
                    bool foundWmv = await ProbeHasBvopWmvAsync(ffprobePath, filePath, token);
                    if (token.IsCancellationRequested) return;
                    hasBvopWmv = foundWmv;
                }

                // TS形式マルチストリーム判定
                bool isTs = ext == ".ts" || ext == ".m2ts" || ext == ".mts";
                if (isVideo && isTs)
                {
                    TxtLoadingMessage.Text = "TSストリーム（音声・字幕構成）を検証中...";
                    var (aCount, sCount) = await ProbeTsStreamsAsync(ffprobePath, filePath, token);
                    // A file with 2 audio tracks and no subtitles is flagged, and so is one with 1
                    // audio track and 1 subtitle. A file with 1 audio track and no subtitles is
                    // not flagged.
                    if (aCount > 1 || sCount > 0)
                    {
                        hasTsMultiStreams = true;
                        tsAudioCount = aCount;
                        tsSubtitleCount = sCount;
                    }
                }
                // This single check covers the TS probe's await as well as the case where no TS
                // probe ran.
                if (token.IsCancellationRequested) return;

                // キーフレーム解析（音声モードは動画キーフレーム解析をスキップ）
                if (isVideo && _editMode != EditMode.Audio)
                {
                    List<double> keyframes = await ProbeKeyframesAsync(ffprobePath, filePath, token);
                    if (token.IsCancellationRequested) return;

                    _keyframeList = keyframes;
                    // The list must start at zero so that cuts from the start line up with a
                    // keyframe. For example, [0.5, 2.0] becomes [0.0, 0.5, 2.0], while [0.04, …]
                    // is kept as is because it is within 0.05. An empty list becomes [0.0].
                    if (_keyframeList.Count == 0 || _keyframeList[0] > 0.05) _keyframeList.Insert(0, 0.0);
                }
                else
                {
                    // Audio mode and audio-only files keep no keyframes, so ticks from the
                    // previous file are not reused.
                    _keyframeList.Clear();
                }

                // メディア情報をビデオプレイヤーまたはfallbackにロード
                if (!isVideo)
                {
                    _isFallbackPreviewMode = false;
                    VideoPlayer.Visibility = Visibility.Collapsed;
                    ImgFallbackPreview.Visibility = Visibility.Collapsed;
                    if (_mpvHost != null) _mpvHost.Visibility = Visibility.Collapsed;

                    PnlPlaceholder.Visibility = Visibility.Visible;
                    TxtPlaceholderIcon.Text = "🎵";
                    TxtPlaceholderMain.Text = $"音声編集中: {Path.GetFileName(filePath)}";
                    TxtPlaceholderSub.Text = "再生・一時停止・タイムライン操作で音声を確認できます";

                    if (_useMpvMode && _player != null && _player.IsInitialized)
                    {
                        _player.LoadFile(filePath, 0.0, true);
                        // The slider value is scaled by 150, so a slider at 0.5 sends 75 to the
                        // player.
                        _player.SetVolume(SliderVolume.Value * 150.0);
                        _player.SeekExact(0.0);
                    }
                    else
                    {
                        VideoPlayer.Source = new Uri(filePath);
                        VideoPlayer.Play();
                        // Play followed by Pause makes the MediaElement open the media and stay
                        // stopped at the start.
                        VideoPlayer.Pause(); // 00:00 の映像フレームを確実にロードして保持
                    }

                    TxtStatus.Text = $"音声ファイルを読み込みました（音声編集モード）: {audioCodec ?? "Audio"}";
                }
                else
                {
                    PnlPlaceholder.Visibility = Visibility.Collapsed;
                    TxtPlaceholderIcon.Text = "🎬";
                    TxtPlaceholderMain.Text = "「ファイルを開く」ボタン、またはここに動画ファイルをドラッグ＆ドロップ";
                    TxtPlaceholderSub.Text = "対応形式: MP4, MKV, WebM, MOV, AVI, TS 他多数";

                    string friendlyCodec = GetCodecDisplayName(videoCodec);

                    if (_useMpvMode && _player != null && _player.IsInitialized)
                    {
                        // ネイティブ mpv コアのロード
                        _player.LoadFile(filePath, 0.0, true);
                        _player.SetVolume(SliderVolume.Value * 150.0);
                        // Files with an MPEG container extension skip the exact seek to zero after
                        // loading. Other files seek to 0.0.
                        bool isMpeg = IsMpegContainerExtension(Path.GetExtension(filePath).ToLowerInvariant());
                        if (!isMpeg)
                        {
                            _player.SeekExact(0.0);
                        }

                        // 旧式のUI描画コントロールを確実に隠し、高速ハードウェアネイティブcoreを表面化
                        VideoPlayer.Visibility = Visibility.Collapsed;
                        ImgFallbackPreview.Visibility = Visibility.Collapsed;
                        if (_mpvHost != null) _mpvHost.Visibility = Visibility.Visible;

                        TxtStatus.Text = _editMode == EditMode.Audio
                            ? $"解析完了: {friendlyCodec} (音声編集モード)"
                            : $"解析完了:{friendlyCodec}(mpv D3D11 ゼロコピー稼働)/{_keyframeList.Count:N0} 個のキーフレーム";
                    }
                    else
                    {
                        // WPF MediaElement 標準プレイヤーへのロードおよびAV1のfallback判定
                        if (videoCodec != null && videoCodec.Contains("av1", StringComparison.OrdinalIgnoreCase))
                        {
                            ActivateFallbackPreviewMode("AV1形式を検出: 高性能プレビューエンジンで動作中");
                        }
                        else
                        {
                            // MediaElement の映像配置を元に戻す
                            _isFallbackPreviewMode = false;
                            VideoPlayer.Visibility = Visibility.Visible;
                            ImgFallbackPreview.Source = null;
                            ImgFallbackPreview.Visibility = Visibility.Collapsed;

                            VideoPlayer.Source = new Uri(filePath);
                            VideoPlayer.Play();
                            VideoPlayer.Pause(); // キーフレーム表示制御のため即座に一時停止状態へ
                            
                            // With a non-zero audio shift, the MediaElement's own audio is muted
                            // and separate audio is extracted. That call is not awaited, so the
                            // load goes on without it.
                            if (_audioShiftMs != 0)
                            {
                                // 音声ずらし再生モード：MediaElement側では映像のみ扱うため、すぐミュート
                                VideoPlayer.IsMuted = true;
                                ExtractFallbackAudioAsync();
                            }
                            else
                            {
                                VideoPlayer.IsMuted = false;
                            }
                        }

                        TxtStatus.Text = _editMode == EditMode.Audio
                            ? $"解析完了: {friendlyCodec} (音声編集モード)"
                            : $"解析完了: {_keyframeList.Count:N0} 個のキーフレームを検出しました。";
                    }
                }

                // スライダー/タイムライン UI設定
                if (_durationSeconds > 0)
                {
                    SliderTimeline.Maximum = _durationSeconds;
                    TxtTotalDuration.Text = FormatTime(TimeSpan.FromSeconds(_durationSeconds));
                }
                SliderTimeline.Value = 0;
                TxtCurrentTime.Text = FormatTime(TimeSpan.Zero);
                ResetTimelineZoom();

                // Audio mode removes the keyframe ticks and count and shows frame 0 instead of
                // keyframe data.
                if (_editMode == EditMode.Audio)
                {
                    PathKeyframeTicks.Data = null;
                    TxtKeyframeCount.Text = "";
                    TxtKeyframeCount.Visibility = Visibility.Collapsed;
                    UpdateFrameCountDisplay(0.0);

                    // 無音レイヤーの自動生成・解析
                    if (OptionShowSilence && _editMode == EditMode.Audio)
                    {
                        // The silence scan is started without awaiting, so the load finishes while
                        // it runs. The scan for the previous file was cancelled earlier.
                        StartSilenceDetectionAsync(filePath);
                    }
                }
                else
                {
                    UpdateKeyframeDisplay(0.0);
                    DrawKeyframeTicks();
                }

                // This is reached only if every probe and load step finished without cancellation
                // or exception.
                BtnExecuteCut.IsEnabled = true;
                UpdateAudioReplaceUI();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a load that was cancelled are ignored, so a superseded load shows no
                // error dialog.
                if (!token.IsCancellationRequested)
                {
                    MessageBox.Show($"動画・音声の解析中にエラーが発生しました:\n{ex.Message}", "解析エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    TxtStatus.Text = "解析失敗";
                }
            }
            finally
            {
                // 必ずローディングを隠し、入力を再有効化する
                PnlLoadingOverlay.Visibility = Visibility.Collapsed;
                // The overlay is hidden and Open is re-enabled even when this load was cancelled
                // or failed.
                BtnOpenFile.IsEnabled = true;
                UpdateVideoEncodeControlsEnabledState();

                // At most one dialog is shown, and only for a load that was not cancelled. The
                // order is MPEG plus TS combined, then MPEG, then WMV, then TS alone.
                if (!token.IsCancellationRequested)
                {
                    if (Settings.ShowWarnings)
                    {
                        // When a file matches both the MPEG and TS cases, one combined dialog is
                        // shown instead of two.
                        if (hasOpenGopBvopMpeg2 && hasTsMultiStreams)
                        {
                            var warnings = new List<string>();
                            // Only the categories that were found are listed. For example, 3 audio
                            // tracks and no subtitles gives only the audio line.
                            if (tsAudioCount > 1) warnings.Add($"・副音声 / マルチ音声（計 {tsAudioCount} 音声トラックを検出）");
                            if (tsSubtitleCount > 0) warnings.Add($"・放送字幕（計 {tsSubtitleCount} 字幕トラックを検出）");

                            string warnText =
                                $"【注意：Open GOP形式 ＆ マルチ音声／字幕を含むTS動画です】\n\n" +
                                $"この動画（MPEG-2 TS）には以下の特徴があります:\n\n" +
                                $"━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                                $"◆ 1. 前後参照フレーム（Open GOP）\n" +
                                $"　映像形式を「コピー (無変換)」にしたままカット編集を行うと、つなぎ目の境界（先頭・末尾）に数フレーム程度のモザイク・ブロックノイズが発生する場合があります。\n" +
                                $"　※ノイズのない滑らかな動画を出力したい場合は、映像形式を「Hardware / CPU（再エンコード）」に変更して保存することをおすすめします。\n\n" +
                                $"◆ 2. 放送ストリームの検出\n" +
                                $"　{string.Join("\n　", warnings)}\n" +
                                $"　※TS形式の放送仕様により、これらを保持したままカットや結合を行うと再生停止やフリーズの原因となる場合があります。\n" +
                                $"　本アプリでは編集の安定性を最優先するため、出力時は自動的に【第1映像】および【主音声】のみを抽出し、副音声・字幕・データ放送は除外して保存されます。\n" +
                                $"━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n\n" +
                                $"あらかじめご了承ください。";
                            MessageBox.Show(this, warnText, "動画の解析結果（注意）", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else if (hasOpenGopBvopMpeg2)
                        {
                            string openGopWarnMessage =
                                "【注意：Open GOP形式のMPEG動画です】\n\n" +
                                "この動画は前後でフレームを参照し合う「Open GOP」形式で、かつ Bフレームを含んでいます。\n\n" +
                                "映像形式を「コピー (無変換)」にしたままカット編集を行うと、つなぎ目の境界（先頭・末尾）に1フレーム程度のモザイク・ブロックノイズが発生します。\n\n" +
                                "ノイズのない滑らかな動画を出力したい場合は、映像形式を「Hardware / CPU（再エンコード）」に変更して保存することをおすすめします。";
                            MessageBox.Show(this, openGopWarnMessage, "Open GOP 検出", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else if (hasBvopWmv)
                        {
                            string wmvWarnMessage =
                                "【注意：Bフレームを含むWMV動画です】\n\n" +
                                "この動画（WMV9 / VC-1）は前後のフレームを参照する「Bフレーム」を含んでいます。\n\n" +
                                "映像・音声ともに無変換コピーでカット出力すると、コンテナ規格の仕様により、出力動画の冒頭やつなぎ目で映像がフリーズする可能性があります。\n\n" +
                                "映像が止まる現象が出る場合は、以下のいずれかの設定をお試しください。\n\n" +
                                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                                "◆ 対処法 1：画質無劣化・超高速（おすすめ）\n" +
                                "　・映像形式：コピー (無変換) のまま\n" +
                                "　・保存コンテナ：[MKV]\n" +
                                "　・音声形式：[AAC]\n" +
                                "　※コンテナをMKVにし、音声のみAAC変換することで、\n　　映像を再エンコードせずにフリーズを防げる可能性があります。\n\n" +
                                "◆ 対処法 2：映像を変換して出力する場合\n" +
                                "　・映像形式：「Hardware / CPU（再エンコード）」を選択\n" +
                                "　※映像を再エンコード（変換）して出力します。\n" +
                                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━";

                            MessageBox.Show(this, wmvWarnMessage, "Bフレーム検出 (WMV)", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else if (hasTsMultiStreams)
                        {
                            var warnings = new List<string>();
                            if (tsAudioCount > 1) warnings.Add($"・副音声 / マルチ音声（計 {tsAudioCount} 音声トラックを検出）");
                            if (tsSubtitleCount > 0) warnings.Add($"・放送字幕（計 {tsSubtitleCount} 字幕トラックを検出）");

                            string warnMessage =
                                $"【注意：マルチ音声／字幕を含むTS動画です】\n\n" +
                                $"この動画（MPEG-2 TS）には以下のストリームが含まれています:\n{string.Join("\n", warnings)}\n\n" +
                                $"TS形式の放送用仕様により、これらを保持したままカットや結合を行うと再生停止やフリーズの原因となる場合があります。\n\n" +
                                $"※本アプリでは編集の安定性を最優先するため、出力時は自動的に【第1映像】および【主音声】のみを抽出し、副音声・字幕・データ放送は除外して保存されます。\n" +
                                $"あらかじめご了承ください。";

                            // The TS-only notice uses the information icon, while the other three
                            // dialogs use the warning icon.
                            MessageBox.Show(this, warnMessage, "TSストリーム検出", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
            }
        }
    }
}
