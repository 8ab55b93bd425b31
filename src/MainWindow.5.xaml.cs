/*
 * Provides the ffmpeg-driven preview used in place of the normal video player, together with the
 * timeline's keyframe ticks, frame counter, silence overlays and zoom/scroll handling. For
 * scrubbing, one short ffmpeg run per request writes a single scaled MJPEG keyframe to stdout; the
 * frame is cached by timeline seconds, and a delayed prefetch of the next keyframe follows. For
 * playback, one long-running ffmpeg process streams JPEGs in real time. Each JPEG is cut out of
 * the pipe and handed to the dispatcher, while audio plays separately through a media player fed
 * by an extracted temporary WAV or the replacement audio file. Cancellation token sources kept in
 * fields let each new request cancel the previous one. Timeline drawing maps seconds to pixels
 * inside the slider's thumb-inset track, and zoom resizes the content grid before the ticks,
 * overlays and scroll range are rebuilt.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        #region Fallback プレビュー

        /// <summary>
        /// Switches the UI from the media element to the image-based preview, shows the frame at 0
        /// seconds, and prepares audio for fallback playback. Both async steps are started without
        /// being awaited, so this returns before either finishes.
        /// </summary>
        private void ActivateFallbackPreviewMode(string statusMessage)
        {
            _isFallbackPreviewMode = true;
            // Stopping and clearing the player may throw if it never opened media; that failure is
            // ignored so the mode switch still completes.
            try { VideoPlayer.Stop(); VideoPlayer.Source = null; } catch { }
            VideoPlayer.Visibility = Visibility.Collapsed;
            ImgFallbackPreview.Visibility = Visibility.Visible;
            TxtStatus.Text = statusMessage;

            // 先頭1枚を即表示
            _ = FetchFallbackSingleFrameAsync(0, true);

            // 音声：差し替え音声があればそれを、無ければ最初の音声を抽出
            if (_replacedAudioPath != null)
            {
                // A replacement audio file is played directly, with no extraction, and is never
                // deleted by CleanupFallbackAudio because its path matches _replacedAudioPath.
                _fallbackAudioPath = _replacedAudioPath;
                _fallbackHasAudio = true;
                _fallbackMediaPlayer.Open(new Uri(_replacedAudioPath));
            }
            else
            {
                // Extraction runs in the background; when it succeeds it opens the WAV and starts
                // audio if playback is already under way.
                _ = ExtractFallbackAudioAsync();
            }
        }

        /// <summary>
        /// Fallback用のデコード処理。幅 854 に縮小される。
        /// </summary>
        private async Task<BitmapSource?> DecodeSingleFrameInternalAsync(string ffmpegPath, string videoPath, double seconds, CancellationToken token)
        {
            // The invariant culture keeps a '.' decimal separator whatever the system locale is,
            // so 12.5 becomes "12.500" on the ffmpeg command line.
            string ssArg = seconds.ToString("F3", CultureInfo.InvariantCulture);

            // Because non-key frames are skipped and seeking is not exact, the frame returned is a
            // keyframe near the requested time rather than the exact frame. Its width is scaled to
            // 854 with an even height (-2), and it is written as one MJPEG image to stdout.
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-hwaccel d3d11va -skip_frame nokey -noaccurate_seek " +
                            $"-ss {ssArg} -i \"{videoPath}\" -an -sn -dn " +
                            $"-frames:v 1 -vf \"scale=854:-2:flags=fast_bilinear\" " +
                            $"-c:v mjpeg -q:v 5 -f image2pipe pipe:1",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = psi };

            try
            {
                // Stderr is read asynchronously and discarded, so its redirected pipe keeps being
                // drained while stdout is read.
                process.ErrorDataReceived += (s, e) => { };
                process.Start();
                process.BeginErrorReadLine();

                // Holds the bytes read so far. The JPEG is complete once the end-of-image marker
                // shows up.
                using var ms = new MemoryStream();
                var stream = process.StandardOutput.BaseStream;
                var buffer = new byte[16 * 1024];
                bool eoiFound = false;

                // Ends on cancellation, on EOF (readLen 0), or when the marker is found. A
                // cancelled ReadAsync throws instead of returning.
                while (!token.IsCancellationRequested)
                {
                    int readLen = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                    if (readLen == 0) break;

                    ms.Write(buffer, 0, readLen);

                    // JPEGの終端マーカー (FF D9) を検出したら即終了
                    if (ms.Length >= 2)
                    {
                        var msBuf = ms.GetBuffer();
                        int currentEnd = (int)ms.Length;
                        // The search starts one byte before the new chunk, so a marker split
                        // across two reads is still found. Example: 100 bytes held and 50 more
                        // read gives currentEnd 150 and searchStart 99, so an FF at 99 followed by
                        // D9 at 100 is matched.
                        int searchStart = Math.Max(0, currentEnd - readLen - 1);
                        for (int i = searchStart; i < currentEnd - 1; i++)
                        {
                            if (msBuf[i] == 0xFF && msBuf[i + 1] == 0xD9)
                            {
                                eoiFound = true;
                                // Drops any bytes after the marker so the decoder only sees one
                                // complete image.
                                ms.SetLength(i + 2);
                                break;
                            }
                        }
                    }
                    if (eoiFound) break;
                }

                // kill を finally に回す前にここでも念のため
                try { if (!process.HasExited) process.Kill(); } catch { }

                // Null means cancelled or no output, for example when ffmpeg failed or the seek
                // point lies beyond the end of the file.
                if (token.IsCancellationRequested || ms.Length == 0) return null;

                ms.Position = 0;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which allows the MemoryStream to
                // be disposed when this method returns.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // The bitmap is frozen because it is created on a worker thread and later assigned
                // to an Image on the UI thread.
                bi.Freeze();

                return bi;
            }
            finally
            {
                // 共通 cleanup：プロセスが残らないように
                try { if (!process.HasExited) process.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Shows the preview frame for a timeline position, using the cache when it can and
        /// otherwise a one-shot ffmpeg decode. It then schedules a prefetch of the next keyframe.
        /// Exceptions are swallowed, so a failed decode leaves the previous image on screen.
        /// </summary>
        private async Task FetchFallbackSingleFrameAsync(double seconds, bool immediate = false)
        {
            if (string.IsNullOrEmpty(_currentVideoPath)) return;

            double cacheSeconds = seconds;
            double decodeSeconds = seconds;
            // In the concatenated timeline, seconds are turned into a position inside the active
            // file and clamped to that file's length. Example: offset 60, duration 30, request 100
            // gives decodeSeconds 30 and cacheSeconds 90.
            if (IsConcatTimelineActive && _concatActiveIndex >= 0 && _concatActiveIndex < _concatFiles.Count)
            {
                double baseOffset = _concatOffsets[_concatActiveIndex];
                decodeSeconds = Math.Clamp(seconds - baseOffset, 0, _concatDurations[_concatActiveIndex]);
                cacheSeconds = baseOffset + decodeSeconds;
            }

            // fallback用キャッシュヒット確認
            if (TryGetCachedFrame(cacheSeconds) is { } cached)
            {
                // On a cache hit, any in-flight decode is cancelled first so it cannot later
                // overwrite the cached image.
                CancelSingleFrameAndPrefetch();
                ImgFallbackPreview.Source = cached;
                ScheduleAdjacentKeyframePrefetch(cacheSeconds);
                return;
            }

            string? ffmpegPath = GetToolPath("ffmpeg.exe");
            if (ffmpegPath == null) return;

            // Cancels the earlier decode before a new token is stored, so only the newest request
            // can reach the image.
            CancelSingleFrameAndPrefetch();

            // The token source is stored in _singleFrameCts before any await, so a later request
            // can cancel this one.
            var cts = new CancellationTokenSource();
            _singleFrameCts = cts;
            var token = cts.Token;

            // The path is captured now so that the worker decodes the file that was current when
            // the request was made.
            string videoPath = _currentVideoPath;

            try
            {
                // While the slider is being dragged, a 15 ms wait comes first. If a newer request
                // cancels the token during the wait, Task.Delay throws and no ffmpeg process is
                // started.
                if (!immediate && _isUserDraggingSlider)
                    await Task.Delay(15, token);

                // Task.Run keeps process start and the pipe reads off the UI thread.
                var result = await Task.Run(() => DecodeSingleFrameInternalAsync(ffmpegPath, videoPath, decodeSeconds, token), token);

                if (result == null || token.IsCancellationRequested) return;

                PutCachedFrame(cacheSeconds, result);

                // Checked again on the UI thread, because playback may have started or fallback
                // mode may have ended while decoding. The frame is cached anyway.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!token.IsCancellationRequested && _isFallbackPreviewMode && !_isPlaying)
                        ImgFallbackPreview.Source = result;
                }, DispatcherPriority.Render);

                // No prefetch during dragging, since the next move would cancel it straight away.
                if (!token.IsCancellationRequested && !_isUserDraggingSlider)
                    ScheduleAdjacentKeyframePrefetch(cacheSeconds);
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After 300 ms of quiet, decodes and caches the keyframe that follows currentSeconds, so
        /// stepping forward can hit the cache. Keeping a single token source in _prefetchCts means
        /// each call cancels the previous pending prefetch. _keyframeList must be sorted ascending
        /// for BinarySearch.
        /// </summary>
        private void ScheduleAdjacentKeyframePrefetch(double currentSeconds)
        {
            if (_keyframeList.Count == 0 || string.IsNullOrEmpty(_currentVideoPath)) return;

            string? ffmpegPath = GetToolPath("ffmpeg.exe");
            if (ffmpegPath == null) return;

            // The earlier token source is cancelled before it is disposed, so its pending delay or
            // read ends with OperationCanceledException.
            _prefetchCts?.Cancel();
            _prefetchCts?.Dispose();
            var cts = new CancellationTokenSource();
            _prefetchCts = cts;
            var token = cts.Token;

            string videoPath = _currentVideoPath;

            // 二分探索で現在位置の次のキーフレームを取得
            int idx = _keyframeList.BinarySearch(currentSeconds);
            // BinarySearch returns the complement of the insertion point when there is no exact
            // match, and that point already is the next keyframe: with keyframes [0,2,4] a
            // position of 2 picks 4, and a position of 1 picks 2.
            int nextIndex = idx >= 0 ? idx + 1 : ~idx;
            if (nextIndex >= _keyframeList.Count) return;

            double nextKf = _keyframeList[nextIndex];
            double decodeKf = nextKf;
            // In the concatenated timeline, only keyframes inside the active file are prefetched,
            // because the decode reads only _currentVideoPath. The cache key stays in timeline
            // seconds, while the decode uses the file-local position.
            if (IsConcatTimelineActive)
            {
                if (!TryResolveConcatPosition(nextKf, out int idx2, out double posInFile)) return;
                if (idx2 != _concatActiveIndex) return;
                decodeKf = posInFile;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // This debounce means rapid calls start at most one decode, from the last
                    // call.
                    await Task.Delay(300, token);
                    if (token.IsCancellationRequested || _isPlaying) return;

                    // 先読みキャッシュに存在しなければ専用デコード
                    if (TryGetCachedFrame(nextKf) != null) return;

                    // Called directly because this already runs on a pool thread. The frozen
                    // result can be cached from here.
                    var bitmap = await DecodeSingleFrameInternalAsync(ffmpegPath, videoPath, decodeKf, token);
                    if (bitmap != null && !token.IsCancellationRequested)
                        PutCachedFrame(nextKf, bitmap);
                }
                catch (OperationCanceledException) { }
                catch { }
            }, token);
        }

        #endregion

        #region Fallback 再生ストリーム

        /// <summary>
        /// Begins fallback playback from startSec. The previous stream and any single-frame work
        /// are stopped first, audio is started, and a worker is launched that reads a real-time
        /// MJPEG stream from ffmpeg and displays each frame.
        /// </summary>
        private void StartFallbackPlaybackStream(double startSec)
        {
            StopFallbackPlaybackStream();

            // 再生開始時、先頭シークと競合しないよう単一フレームデコードをキャンセル
            CancelSingleFrameAndPrefetch();

            string? ffmpegPath = GetToolPath("ffmpeg.exe");
            if (ffmpegPath == null || string.IsNullOrEmpty(_currentVideoPath)) return;

            double offsetBase = 0;
            // startSec is given in timeline seconds. In the concatenated timeline it is resolved
            // to a file and local time, and the preview switches files if needed before the stream
            // starts.
            if (IsConcatTimelineActive)
            {
                if (!TryResolveConcatPosition(startSec, out int idx, out double posInFile)) return;
                if (idx != _concatActiveIndex)
                    SwitchConcatPreviewFile(idx, posInFile, resumePlaying: true);
                offsetBase = _concatOffsets[idx];
                startSec = posInFile;
            }

            // Audio is given the timeline position; StartFallbackAudio converts it back to a
            // file-local one when concatenation is active.
            StartFallbackAudio(offsetBase + startSec);

            // This token is the one that StopFallbackPlaybackStream cancels.
            _playbackStreamCts = new CancellationTokenSource();
            var token = _playbackStreamCts.Token;

            _ = Task.Run(async () =>
            {
                Process? proc = null;
                try
                {
                    // Example: 30 fps gives a frameDuration of about 0.0333 s, which is the step
                    // the frame timestamps advance by.
                    double targetFps = GetTargetFps(); // 動的FPS
                    double frameDuration = 1.0 / targetFps;

                    string ssArg = startSec.ToString("F3", CultureInfo.InvariantCulture);
                    // -re makes ffmpeg read the input at its native rate, so frames arrive roughly
                    // in real time. The fps filter evens the output rate to targetFps.
                    var psi = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = $"-hwaccel d3d11va -skip_frame nokey -noaccurate_seek " +
                                    $"-re -ss {ssArg} -i \"{_currentVideoPath}\" -an -sn -dn " +
                                    $"-vf \"scale=854:-2:flags=fast_bilinear,fps={targetFps.ToString("F2", CultureInfo.InvariantCulture)}\" " +
                                    $"-c:v mjpeg -q:v 6 -f image2pipe pipe:1",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    proc = new Process { StartInfo = psi };
                    // The process is published so that StopFallbackPlaybackStream can kill it from
                    // the UI thread.
                    _playbackProcess = proc;

                    proc.ErrorDataReceived += (s, e) => { };
                    proc.Start();
                    proc.BeginErrorReadLine();

                    var stream = proc.StandardOutput.BaseStream;
                    var buffer = new byte[64 * 1024];
                    using var ms = new MemoryStream();
                    double currentSec = startSec;
                    bool headerSearching = true;

                    // Each pass reads one chunk and cuts at most one complete JPEG from the front
                    // of the buffer. Bytes that are left stay for the next pass.
                    while (!token.IsCancellationRequested && !proc.HasExited)
                    {
                        // MediaEnded は stdout の EOF（readLen==0）で確定させる。
                        int readLen = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                        if (readLen == 0) break; // EOF（再生完了）

                        // GetBuffer returns the backing array, which is used directly; only the
                        // first msLen bytes are valid.
                        ms.Write(buffer, 0, readLen);
                        var msBuf = ms.GetBuffer();
                        int msLen = (int)ms.Length;

                        // JPEGフレーム分割
                        int soiIdx = -1;
                        // Finds the first start-of-image marker (FF D8) in the buffer.
                        for (int i = 0; i < msLen - 1; i++)
                        {
                            if (headerSearching && msBuf[i] == 0xFF && msBuf[i + 1] == 0xD8)
                            {
                                soiIdx = i;
                                break;
                            }
                        }

                        if (soiIdx != -1)
                        {
                            int eoiIdx = -1;
                            // Searches for the end-of-image marker (FF D9) from just after the
                            // start marker, so the two marker bytes are not matched against each
                            // other.
                            for (int i = soiIdx + 2; i < msLen - 1; i++)
                            {
                                if (msBuf[i] == 0xFF && msBuf[i + 1] == 0xD9)
                                {
                                    eoiIdx = i;
                                    break;
                                }
                            }

                            if (eoiIdx != -1)
                            {
                                // Example: SOI at 10 and EOI at 5000 gives 4992 bytes, the FF D9
                                // included.
                                int jpegSize = eoiIdx + 2 - soiIdx;
                                var frameBytes = new byte[jpegSize];
                                Buffer.BlockCopy(msBuf, soiIdx, frameBytes, 0, jpegSize);

                                // The remainder after the frame is moved to the front and the
                                // stream is shortened, so the next search starts at the following
                                // frame.
                                Array.Copy(msBuf, eoiIdx + 2, msBuf, 0, msLen - (eoiIdx + 2));
                                ms.SetLength(msLen - (eoiIdx + 2));

                                // The timestamp is copied per frame, because the closure runs
                                // later on the dispatcher after currentSec has moved on.
                                var capturedSec = currentSec;
                                // Decoding and display happen on the UI thread at Render priority.
                                // These calls are queued without waiting, so reading keeps pace
                                // with ffmpeg.
                                _ = Dispatcher.InvokeAsync(() =>
                                {
                                    try
                                    {
                                        var frame = DecodeJpegBytes(frameBytes);
                                        if (frame != null)
                                        {
                                            ImgFallbackPreview.Source = frame;
                                            // 現在デコード済みフレームを一時停止・再開時の復帰用に保存
                                            _fallbackLastRenderedSeconds = capturedSec;
                                            _fallbackLastRenderedFrame = frame;

                                            // スクラブプレビュー用キャッシュにも保存（次回以降の表示を高速化）
                                            PutCachedFrame(capturedSec, frame);
                                        }
                                    }
                                    catch { }
                                }, DispatcherPriority.Render);

                                // 映像は -re で実時間基準、音声は別プロセスで独立ドリフト。
                                // 音声を映像時刻へ戻すと実際の同期ずれになるため、ここでは時刻を巻き戻さない。
                                currentSec += frameDuration;
                                headerSearching = true;
                            }
                        }

                        // When more than 2 MiB has built up without a complete frame being cut
                        // out, the buffer is cut down to 8192 bytes, so memory stays bounded.
                        if (msLen > 2 * 1024 * 1024)
                        {
                            Buffer.BlockCopy(msBuf, msLen - 8192, msBuf, 0, 8192);
                            ms.SetLength(8192);
                            headerSearching = true;
                        }
                    }

                    // 中断要求の場合は再生終了イベントを発火させない
                    if (!token.IsCancellationRequested)
                        await Dispatcher.InvokeAsync(PlaybackEngineGetEndCallback());
                }
                catch (OperationCanceledException) { }
                catch { }
                finally
                {
                    // Only this worker's own process is killed and disposed, and the shared field
                    // is cleared only while it still holds that process, so a stream started in
                    // the meantime keeps running.
                    try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
                    proc?.Dispose();
                    Interlocked.CompareExchange(ref _playbackProcess, null, proc);
                }
            }, token);
        }

        /// <summary>
        /// Cancels the worker's token and kills the current ffmpeg process, which also ends its
        /// pending read. The worker's finally then disposes the process.
        /// </summary>
        private void StopFallbackPlaybackStream()
        {
            _playbackStreamCts?.Cancel();
            _playbackStreamCts = null;
            try { if (_playbackProcess != null && !_playbackProcess.HasExited) _playbackProcess.Kill(); } catch { }
            _playbackProcess = null;
        }

        /// <summary>
        /// Positions and starts the fallback audio player at fromSec, applying the audio shift.
        /// When the wanted file is not yet open, it opens it and leaves the seek to
        /// FallbackMediaPlayer_MediaOpened through _audioPendingStartSec.
        /// </summary>
        private void StartFallbackAudio(double fromSec)
        {
            if (!_fallbackHasAudio || _fallbackAudioPath == null) return;

            // Audio files are per file, so a timeline position becomes a file-local one.
            if (IsConcatTimelineActive && TryResolveConcatPosition(fromSec, out _, out double posInFile))
                fromSec = posInFile;

            try
            {
                _fallbackMediaPlayer.Volume = SliderVolume.Value;
                // A positive shift delays audio. Example: _audioShiftMs 500 and fromSec 0.2 give
                // audioPlaySec -0.3, so the player is set to 0 and does not play yet; fromSec 2.0
                // gives 1.5.
                double audioShiftSec = _audioShiftMs / 1000.0;
                double audioPlaySec = fromSec - audioShiftSec;
                bool shouldPlayAudio = audioPlaySec >= 0;

                // Compares the open file with the wanted one, ignoring case, as Windows paths do.
                if (_fallbackMediaPlayer.Source == null ||
                    !string.Equals(_fallbackMediaPlayer.Source.LocalPath, _fallbackAudioPath, StringComparison.OrdinalIgnoreCase))
                {
                    _audioPendingStartSec = Math.Max(0, audioPlaySec);
                    _fallbackMediaPlayer.Open(new Uri(_fallbackAudioPath));
                    _isShiftAudioPlaying = false;
                }
                else
                {
                    // With the same file already open, seeking is enough. Play only starts when
                    // the shifted time has been reached.
                    try { _fallbackMediaPlayer.Position = TimeSpan.FromSeconds(Math.Max(0, audioPlaySec)); } catch { }
                    if (_fallbackMediaPlayer.NaturalDuration.HasTimeSpan)
                    {
                        if (shouldPlayAudio)
                        {
                            _fallbackMediaPlayer.Play();
                            _isShiftAudioPlaying = true;
                        }
                        else _isShiftAudioPlaying = false;
                    }
                    else
                    {
                        // The duration is not known yet, so media is still loading. The position
                        // is stored for MediaOpened, and Play is called now.
                        _audioPendingStartSec = Math.Max(0, audioPlaySec);
                        _fallbackMediaPlayer.Play();
                        _isShiftAudioPlaying = shouldPlayAudio;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets the routed MediaOpened event share the handler used for the player's plain event.
        /// </summary>
        private void MediaAudioPlayer_MediaOpened(object sender, RoutedEventArgs e) => FallbackMediaPlayer_MediaOpened(sender, EventArgs.Empty);

        /// <summary>
        /// Applies a seek that was deferred until the media finished opening, then resumes audio if
        /// playback is active and the separate audio player is in use.
        /// </summary>
        private void FallbackMediaPlayer_MediaOpened(object? sender, EventArgs e)
        {
            if (_audioPendingStartSec.HasValue)
            {
                try { _fallbackMediaPlayer.Position = TimeSpan.FromSeconds(_audioPendingStartSec.Value); } catch { }
                _audioPendingStartSec = null;
            }

            // The separate player is in use in fallback mode, with a non-zero shift, or with
            // replacement audio.
            if (_isPlaying && (_isFallbackPreviewMode || _audioShiftMs != 0 || _replacedAudioPath != null))
            {
                try { _fallbackMediaPlayer.Play(); _isShiftAudioPlaying = true; } catch { }
            }
        }

        /// <summary>
        /// Extracts the first audio stream of the current video into a temporary 44.1 kHz stereo
        /// 16-bit WAV for the fallback player. A newer call cancels an extraction still running.
        /// The file is kept only if ffmpeg succeeded and wrote more than 1024 bytes.
        /// </summary>
        private async Task ExtractFallbackAudioAsync()
        {
            if (_replacedAudioPath != null)
            {
                _fallbackAudioPath = _replacedAudioPath;
                _fallbackHasAudio = true;
                _fallbackMediaPlayer.Open(new Uri(_replacedAudioPath));
                return;
            }

            // Cancelling the previous token source kills its converter through the registration
            // below.
            _audioExtractCts?.Cancel();
            _audioExtractCts = new CancellationTokenSource();
            var token = _audioExtractCts.Token;

            // Closes the player and deletes the previous temporary WAV before a new one is made.
            CleanupFallbackAudio();
            _fallbackHasAudio = false;

            try
            {
                string? ffmpegPath = GetToolPath("ffmpeg.exe");
                if (ffmpegPath == null || string.IsNullOrEmpty(_currentVideoPath)) return;

                string tempWav = Path.Combine(Path.GetTempPath(), $"ffmpeggui_audio_{Guid.NewGuid():N}.wav");
                // '0:a:0?' makes the audio mapping optional. A video without audio then yields no
                // usable WAV, which the size check rejects.
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-i \"{_currentVideoPath}\" -vn -map 0:a:0? -c:a pcm_s16le -ar 44100 -ac 2 -y \"{tempWav}\"",
                    RedirectStandardOutput = false,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var proc = new Process { StartInfo = psi })
                {
                    // A newer extraction cancels this one by killing the converter; the wait below
                    // then ends, and the partial WAV is deleted in the else branch.
                    using var reg = token.Register(() =>
                    {
                        try { if (!proc.HasExited) proc.Kill(true); } catch { }
                    });
                    proc.Start();
                    proc.BeginErrorReadLine();
                    await proc.WaitForExitAsync();

                    // The WAV must exist, be larger than 1024 bytes, and come from a run that
                    // exited with 0 and was not cancelled.
                    if (!token.IsCancellationRequested && proc.ExitCode == 0 && File.Exists(tempWav) && new FileInfo(tempWav).Length > 1024)
                    {
                        _fallbackAudioPath = tempWav;
                        _fallbackHasAudio = true;
                        await Dispatcher.InvokeAsync(() =>
                        {
                            _fallbackMediaPlayer.Open(new Uri(tempWav));
                            if (_isPlaying && (_isFallbackPreviewMode || _audioShiftMs != 0))
                                StartFallbackAudio(SliderTimeline.Value);
                        });
                    }
                    else
                    {
                        // A cancelled or failed run leaves a partial or empty file, which is
                        // deleted here.
                        try { if (File.Exists(tempWav)) File.Delete(tempWav); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { _fallbackHasAudio = false; }
        }

        /// <summary>
        /// Stops and closes the audio player, deletes the extracted temporary WAV, and resets the
        /// audio state. A replacement audio file is never deleted, because its path is excluded.
        /// </summary>
        private void CleanupFallbackAudio()
        {
            try { _fallbackMediaPlayer.Stop(); _fallbackMediaPlayer.Close(); } catch { }
            try
            {
                if (!string.IsNullOrEmpty(_fallbackAudioPath) &&
                    !string.Equals(_fallbackAudioPath, _replacedAudioPath, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(_fallbackAudioPath))
                    File.Delete(_fallbackAudioPath);
            }
            catch { }
            _fallbackAudioPath = null;
            _fallbackHasAudio = false;
            _audioPendingStartSec = null;
        }

        #endregion

        #region Keyframe Calculations & Tick Draw

        /// <summary>
        /// Returns the index of the keyframe nearest targetSeconds, or -1 when there are none.
        /// Positions outside the list clamp to its first or last entry. The list must be sorted
        /// ascending.
        /// </summary>
        private int GetClosestKeyframeIndex(double targetSeconds)
        {
            if (_keyframeList.Count == 0) return -1;

            int idx = _keyframeList.BinarySearch(targetSeconds);
            if (idx >= 0) return idx;

            int next = ~idx;
            int prev = next - 1;

            if (prev < 0) return 0;
            if (next >= _keyframeList.Count) return _keyframeList.Count - 1;

            // Ties go to the earlier keyframe because of the strict <. Example: keyframes [0, 2,
            // 5] and target 3.5 give distances 1.5 and 1.5, so index 1 (the keyframe at 2) is
            // returned.
            return (Math.Abs(_keyframeList[next] - targetSeconds) < Math.Abs(_keyframeList[prev] - targetSeconds))
                ? next
                : prev;
        }

        /// <summary>
        /// With no keyframes, the input time comes back unchanged.
        /// </summary>
        private double FindClosestKeyframe(double targetSeconds)
        {
            int index = GetClosestKeyframeIndex(targetSeconds);
            return index >= 0 ? _keyframeList[index] : targetSeconds;
        }

        /// <summary>
        /// Updates the frame counter and, outside audio mode, the text showing which keyframe is
        /// nearest. Both labels are assigned only when the text changes.
        /// </summary>
        private void UpdateKeyframeDisplay(double currentSeconds)
        {
            UpdateFrameCountDisplay(currentSeconds);

            if (_editMode == EditMode.Audio)
            {
                return; // 音声編集モードではキーフレーム表示は不要
            }

            if (_keyframeList.Count == 0)
            {
                if (TxtKeyframeCount.Text != "[キーフレーム: 0/0]")
                    TxtKeyframeCount.Text = "[キーフレーム: 0/0]";
                return;
            }

            int index = GetClosestKeyframeIndex(currentSeconds);
            // The index is shown 1-based. Example: a position nearest the third keyframe in a list
            // of 120 shows "3/120".
            int currentKF = (index >= 0) ? index + 1 : 0;
            string text = $"[キーフレーム: {currentKF}/{_keyframeList.Count:N0}]";
            if (TxtKeyframeCount.Text != text)
                TxtKeyframeCount.Text = text;
        }

        /// <summary>
        /// Shows the 1-based current frame out of the total frame count, computed from the duration
        /// and frame rate. In audio mode the label is hidden and the cached values are reset, so
        /// the next video-mode call always redraws.
        /// </summary>
        private void UpdateFrameCountDisplay(double currentSeconds)
        {
            if (TxtFrameCount == null) return;

            if (_editMode == EditMode.Audio)
            {
                if (TxtFrameCount.Visibility != Visibility.Collapsed)
                {
                    TxtFrameCount.Text = "";
                    TxtFrameCount.Visibility = Visibility.Collapsed;
                }
                _lastDisplayedFrameNum = -1;
                _lastDisplayedTotalFrameNum = -1;
                return;
            }

            if (TxtFrameCount.Visibility != Visibility.Visible)
                TxtFrameCount.Visibility = Visibility.Visible;

            // When the frame rate is unknown, 30 fps is assumed.
            double fps = _frameRate > 0 ? _frameRate : 30;
            // Example: 10 s at 30 fps gives 300 frames.
            long totalFrames = (long)Math.Round(_durationSeconds * fps);

            if (totalFrames <= 0)
            {
                TxtFrameCount.Text = "[総フレーム: 0/0]";
                _lastDisplayedFrameNum = 0;
                _lastDisplayedTotalFrameNum = 0;
                return;
            }

            //範囲は 0 ～ (総フレーム数 - 1)
            long currentFrame = (long)Math.Floor(currentSeconds * fps + 1e-4);
            // The 1e-4 added before the floor absorbs rounding, so a time like 2.9999999 at 30 fps
            // lands on frame 90 instead of 89. Clamping keeps the result in 0…totalFrames-1.
            if (currentFrame < 0) currentFrame = 0;
            if (currentFrame >= totalFrames) currentFrame = totalFrames - 1;

            // 表示上のフレームは+1
            long displayFrame = currentFrame + 1;

            // フレーム数が変わらない限りは文字列を更新しない（描画負荷軽減）
            if (displayFrame == _lastDisplayedFrameNum && totalFrames == _lastDisplayedTotalFrameNum) return;
            // The last shown values are remembered so the text is rebuilt only when the frame or
            // the total changes.
            _lastDisplayedFrameNum = displayFrame;
            _lastDisplayedTotalFrameNum = totalFrames;

            TxtFrameCount.Text = $"[総フレーム: {displayFrame:N0}/{totalFrames:N0}]";
        }

        /// <summary>
        /// Redraws the silence overlays, one rectangle per detected silence range, and only in
        /// audio mode with the option enabled. The old rectangles are always cleared first, so
        /// turning the option off removes them.
        /// </summary>
        private void UpdateSilenceOverlays()
        {
            if (PanelSilenceRegions == null) return;

            PanelSilenceRegions.Children.Clear();

            if (_editMode != EditMode.Audio || !OptionShowSilence)
            {
                return;
            }

            // Nothing is drawn before layout gives the timeline a width or before a duration is
            // known.
            double actualWidth = GridTimelineContainer.ActualWidth;
            if (actualWidth <= 0 || _durationSeconds <= 0) return;

            foreach (var range in _silenceRanges)
            {
                // Both ends go through the same thumb-inset mapping as the keyframe ticks, so the
                // overlays line up with them.
                double startX = ValueToTimelineX(range.StartSec);
                double endX = ValueToTimelineX(range.EndSec);
                double widthX = endX - startX;

                // Alpha 102 of 255 gives about 40% opacity. The width is clamped at 0 in case a
                // range ends before it starts. The rectangle ignores hit testing so clicks still
                // reach the timeline.
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)), // 半透明白
                    Width = Math.Max(0, widthX),
                    Height = 36,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(startX, 0, 0, 0),
                    IsHitTestVisible = false
                };
                PanelSilenceRegions.Children.Add(rect);
            }
        }

        /// <summary>
        /// Changes made while settings are being loaded are ignored.
        /// </summary>
        private void MnuShowSilence_Changed(object sender, RoutedEventArgs e)
        {
            if (_mnuShowSilence == null) return;
            if (_isInitializingSettings) return;
            ApplySilenceOption();
        }

        /// <summary>
        /// Rebuilds the keyframe tick geometry from _keyframeList, then refreshes the range
        /// highlight, cut overlays and silence overlays. The overlays are refreshed on the
        /// early-return paths too, but not when layout has no size yet.
        /// </summary>
        private void DrawKeyframeTicks()
        {
            // --- 音声編集モード ---
            if (_editMode == EditMode.Audio || !OptionShowKeyframes)
            {
                PathKeyframeTicks.Data = null;
                UpdateRangeHighlight();
                UpdateCutOverlays();
                UpdateSilenceOverlays();
                return;
            }
            // With no duration or no keyframes, only the ticks are cleared; the other overlays
            // still update.
            if (_durationSeconds <= 0 || _keyframeList.Count == 0)
            {
                PathKeyframeTicks.Data = null;
                UpdateRangeHighlight();
                UpdateCutOverlays();
                UpdateSilenceOverlays();
                return;
            }

            double actualWidth = GridTimelineContainer.ActualWidth;
            double actualHeight = PathKeyframeTicks.ActualHeight;
            // Before the tick path has been laid out, it falls back to the container height.
            if (actualHeight <= 0) actualHeight = GridTimelineContainer.ActualHeight;

            if (actualWidth <= 0 || actualHeight <= 0) return;

            PathKeyframeTicks.IsHitTestVisible = false;
            // Aliased edges keep each 1-pixel tick sharp instead of blurred across two pixels.
            RenderOptions.SetEdgeMode(PathKeyframeTicks, EdgeMode.Aliased);

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Starting at MinValue guarantees that the first keyframe is drawn.
                double lastX = double.MinValue;
                foreach (var kf in _keyframeList)
                {
                    double valX = ValueToTimelineX(kf);
                    valX = Math.Round(valX, 1); // X座標を丸めて計算誤差によるブレを防止
                    // Example: ticks at 100.0 and 100.4 draw only the first, while 101.0 is drawn
                    // again.
                    if (valX - lastX < 1.0) continue; // 同一ピクセル又は近接するKFを間引いて描画負荷を抑える

                    ctx.BeginFigure(new Point(valX, 2), false, false);
                    ctx.LineTo(new Point(valX, actualHeight - 2), true, false);
                    lastX = valX;
                }
            }
            // Freezing the geometry makes it immutable, so WPF does not track it for changes.
            geometry.Freeze();
            PathKeyframeTicks.Data = geometry;

            // KF描画 -> ハイライト更新
            UpdateRangeHighlight();
            UpdateCutOverlays();
            UpdateSilenceOverlays();
        }

        /// <summary>
        /// Returns the measured width of the slider thumb, or 12 when the template is not applied
        /// or the thumb has not been measured yet.
        /// </summary>
        private double GetTimelineThumbWidth()
        {
            try
            {
                if (SliderTimeline.Template != null)
                {
                    if (SliderTimeline.Template.FindName("PART_Track", SliderTimeline) is System.Windows.Controls.Primitives.Track track
                        && track.Thumb != null
                        && track.Thumb.ActualWidth > 0)
                    {
                        return track.Thumb.ActualWidth;
                    }
                }
            }
            catch { }

            return 12.0;
        }

        /// <summary>
        /// 秒位置をタイムライン上のピクセル座標に変換する。
        /// Thumb幅の半分を両端から除いた有効範囲に合わせる。
        /// </summary>
        private double ValueToTimelineX(double value)
        {
            // This mapping feeds both the ticks and the overlays, so they stay aligned with the
            // thumb centre.
            double actualWidth = GridTimelineContainer.ActualWidth;
            if (actualWidth <= 0 || _durationSeconds <= 0) return 0;

            double thumbWidth = GetTimelineThumbWidth();

            // If the thumb is as wide as the track, or has no width, the full width is used with
            // no inset.
            if (thumbWidth <= 0 || thumbWidth >= actualWidth)
                return Math.Clamp(value / _durationSeconds, 0, 1) * actualWidth;

            double ratio = value / _durationSeconds;
            ratio = Math.Clamp(ratio, 0.0, 1.0);

            // Example: width 1000, thumb 12 and duration 100 map 0 s to 6, 50 s to 500 and 100 s
            // to 994.
            return thumbWidth / 2.0 + ratio * (actualWidth - thumbWidth);
        }

        /// <summary>
        /// After a resize, pixel positions and the scroll range go stale and are recalculated.
        /// </summary>
        private void TimelineContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawKeyframeTicks();
            UpdateRangeHighlight();
            UpdateCutOverlays();
            UpdateSilenceOverlays();
            UpdateTimelineScrollRange();
        }

        /// <summary>
        /// ActualWidth can be 0 before the first layout pass, in which case RenderSize is tried.
        /// </summary>
        private double GetTimelineViewportWidth()
        {
            double actualWidth = TimelineClipBorder.ActualWidth;
            if (actualWidth <= 0) actualWidth = TimelineClipBorder.RenderSize.Width;
            return actualWidth;
        }

        /// <summary>
        /// Sets the zoom (clamped to 1…TimelineZoomMax), resizes the content and redraws everything
        /// on the timeline. With preserveCenter, the time at the centre of the viewport stays
        /// centred; otherwise the current scroll offset is reapplied.
        /// </summary>
        private void ApplyTimelineZoom(double newZoom, bool preserveCenter = true)
        {
            if (_durationSeconds <= 0) return;

            double viewport = GetTimelineViewportWidth();
            if (viewport <= 0) return;

            double centerSeconds = 0;
            if (preserveCenter)
            {
                // Example: viewport 800, content 1600 and offset 400 put the centre at 800 px,
                // which is half the duration. At zoom 4, the content is 3200 wide, so the centre
                // is at 1600 and the offset becomes 1200.
                double contentWidth = GridTimelineContainer.ActualWidth;
                double center = _timelineScrollOffset + viewport / 2.0;
                centerSeconds = contentWidth > 0 ? (center / contentWidth) * _durationSeconds : 0;
            }

            // Values outside the range are clamped, for example 0.5 to 1.0.
            _timelineZoom = Math.Clamp(newZoom, 1.0, TimelineZoomMax);
            UpdateTimelineZoomTextBox();

            // The content width has to be applied first, because the redraws and the centre
            // calculation below read GridTimelineContainer.ActualWidth.
            UpdateTimelineContentWidth();
            DrawKeyframeTicks();
            UpdateRangeHighlight();
            UpdateCutOverlays();
            UpdateSilenceOverlays();
            UpdateTimelineScrollRange();

            if (preserveCenter)
            {
                // ActualWidth is current here because UpdateTimelineContentWidth forced a layout
                // pass.
                double newContentWidth = GridTimelineContainer.ActualWidth;
                double newCenter = newContentWidth > 0 ? (centerSeconds / _durationSeconds) * newContentWidth : 0;
                SetTimelineScrollOffset(newCenter - viewport / 2.0);
            }
            else
            {
                // The old offset is reapplied so that it is clamped to the new range.
                SetTimelineScrollOffset(_timelineScrollOffset);
            }

            TxtStatus.Text = $"タイムライン倍率: {_timelineZoom:0.0}x";
        }

        /// <summary>
        /// Goes back to 1x and scrolls to the start. The ticks and overlays are not redrawn here.
        /// </summary>
        private void ResetTimelineZoom()
        {
            _timelineZoom = 1.0;
            UpdateTimelineZoomTextBox();
            UpdateTimelineContentWidth();
            UpdateTimelineScrollRange();
            SetTimelineScrollOffset(0);
        }

        /// <summary>
        /// The text is written only when it differs, so no change events fire without need.
        /// </summary>
        private void UpdateTimelineZoomTextBox()
        {
            if (TxtTimelineZoom == null) return;
            string text = _timelineZoom.ToString("0.0", CultureInfo.InvariantCulture);
            if (!string.Equals(TxtTimelineZoom.Text, text, StringComparison.Ordinal))
                TxtTimelineZoom.Text = text;
        }

        /// <summary>
        /// Applies the zoom typed into the text box, on Enter or when focus is lost. Text that does
        /// not parse restores the current value. Parsed values are rounded to one decimal, clamped,
        /// and applied without centre preservation.
        /// </summary>
        private void ApplyTimelineZoomFromTextBox()
        {
            if (TxtTimelineZoom == null) return;

            string raw = TxtTimelineZoom.Text?.Trim() ?? string.Empty;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                UpdateTimelineZoomTextBox();
                return;
            }

            // Example: "2.25" rounds to 2.3, and "150" becomes TimelineZoomMax after the clamp.
            value = Math.Round(value, 1, MidpointRounding.AwayFromZero);
            double clamped = Math.Clamp(value, 1.0, TimelineZoomMax);
            // Even without a zoom change, the text is rewritten in normal form, for example "3"
            // becomes "3.0".
            if (Math.Abs(clamped - _timelineZoom) < 1e-9)
            {
                TxtTimelineZoom.Text = _timelineZoom.ToString("0.0", CultureInfo.InvariantCulture);
                return;
            }

            ApplyTimelineZoom(clamped, preserveCenter: false);
            TxtTimelineZoom.Text = _timelineZoom.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rejects a keystroke unless the text it would produce uses only digits and '.', contains
        /// at most one '.', has at most one decimal digit and has at most two integer digits.
        /// Example: "12.5" is allowed, "123" and "1.25" are not.
        /// </summary>
        private void TxtTimelineZoom_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (TxtTimelineZoom == null)
            {
                e.Handled = true;
                return;
            }

            string input = e.Text;
            foreach (char ch in input)
            {
                if (!char.IsDigit(ch) && ch != '.')
                {
                    e.Handled = true;
                    return;
                }
            }

            // Builds the text the box would contain, with any selection replaced by the input.
            int caret = TxtTimelineZoom.CaretIndex;
            string current = TxtTimelineZoom.Text ?? string.Empty;
            int selectionLen = TxtTimelineZoom.SelectionLength;
            string left = selectionLen > 0
                ? current.Substring(0, TxtTimelineZoom.SelectionStart)
                : current.Substring(0, caret);
            string right = selectionLen > 0
                ? current.Substring(TxtTimelineZoom.SelectionStart + selectionLen)
                : current.Substring(caret);
            string next = left + input + right;

            if (next.Count(ch => ch == '.') > 1)
            {
                e.Handled = true;
                return;
            }

            int dotIndex = next.IndexOf('.');
            // The count of characters after the dot must not exceed one.
            if (dotIndex >= 0 && next.Length - dotIndex - 1 > 1)
            {
                e.Handled = true;
                return;
            }

            string intPart = dotIndex >= 0 ? next.Substring(0, dotIndex) : next;
            // Two integer digits limit typed values to 99.9 before clamping.
            if (intPart.Length > 2)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Enter applies the typed zoom. Escape discards the edit by restoring the current zoom
        /// text.
        /// </summary>
        private void TxtTimelineZoom_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyTimelineZoomFromTextBox();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                UpdateTimelineZoomTextBox();
                e.Handled = true;
            }
        }

        private void TxtTimelineZoom_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyTimelineZoomFromTextBox();
        }

        /// <summary>
        /// At zoom 1, the grid stretches to the viewport. Above 1, it is left-aligned with a width
        /// of viewport × zoom, for example 800 × 2.5 = 2000. UpdateLayout is forced so callers can
        /// read the new ActualWidth straight away.
        /// </summary>
        private void UpdateTimelineContentWidth()
        {
            if (_timelineZoom <= 1.001)
            {
                GridTimelineContainer.HorizontalAlignment = HorizontalAlignment.Stretch;
                GridTimelineContainer.Width = double.NaN;
                // Width NaN means Auto in WPF, which lets Stretch take over again.
                TimelineClipBorder.UpdateLayout();
                return;
            }

            GridTimelineContainer.HorizontalAlignment = HorizontalAlignment.Left;
            double viewport = GetTimelineViewportWidth();
            if (viewport <= 0) return;

            // If the viewport has no width yet, the previous width is kept.
            GridTimelineContainer.Width = viewport * _timelineZoom;
            TimelineClipBorder.UpdateLayout();
        }

        /// <summary>
        /// Sets the scroll slider to range from 0 to content width minus viewport width, clamps the
        /// stored offset into that range, and enables the slider only when there is more than half
        /// a pixel to scroll.
        /// </summary>
        private void UpdateTimelineScrollRange()
        {
            double viewport = GetTimelineViewportWidth();
            double contentWidth = GridTimelineContainer.ActualWidth;
            if (contentWidth <= 0) contentWidth = viewport;

            // Example: content 2000 and viewport 800 give a maximum of 1200; at zoom 1 the maximum
            // is 0.
            double maximum = Math.Max(0, contentWidth - viewport);

            // This flag is raised while the slider is set from code. The finally lowers it even if
            // a setter throws.
            _isSyncingTimelineScroll = true;
            try
            {
                SliderTimelineScroll.Minimum = 0;
                SliderTimelineScroll.Maximum = maximum;
                SliderTimelineScroll.Value = Math.Clamp(_timelineScrollOffset, 0, maximum);
                SliderTimelineScroll.IsEnabled = maximum > 0.5;
            }
            finally
            {
                _isSyncingTimelineScroll = false;
            }
        }

        #endregion
    }
}
