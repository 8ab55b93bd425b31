/*
 * Handles cut editing in the main window. It covers keyframe stepping, picking start and end cut
 * points, turning a selection into deleted ranges drawn as orange bars, and undoing those edits.
 * The keyframe buttons seek through SeekTo, which writes the slider under a guard flag and then
 * sends the seek to the concatenated timeline, an MPEG restart path, the player chosen by
 * _useMpvMode, the fallback frame preview or VideoPlayer. The cut points and _deletedRanges are
 * shared state, and each handler that changes them then calls UpdateRangeHighlight or
 * UpdateCutOverlays so the timeline redraws. ComputeKeepRanges inverts the deleted ranges, and
 * BuildAudioFilterString turns the shift and volume settings into an FFmpeg audio filter chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Input;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The open progress dialog, or null. Both close methods read it into a local first, and
        /// the synchronous one nulls it before closing, so a dialog is closed at most once.
        /// </summary>
        private ProgressWindow? _progressDialog;

        /// <summary>
        /// With completed set, the dialog shows finalMessage or the default completion text;
        /// otherwise only a non-null message replaces the current one. The 200 ms pause keeps that
        /// last message on screen before the window closes.
        /// </summary>
        private async Task CloseProgressDialogAsync(string? finalMessage = null, bool completed = false)
        {
            var dialog = _progressDialog;
            if (dialog == null)
            {
                return;
            }

            if (completed)
            {
                dialog.Complete(finalMessage ?? "完了しました");
            }
            else if (finalMessage != null)
            {
                dialog.SetMessage(finalMessage);
            }

            await Task.Delay(200);
            CloseProgressDialog();
        }

        /// <summary>
        /// The field is nulled before Close runs, so any call made during Close returns at the null
        /// check. A dialog that is not loaded is dropped without Close, and any exception from
        /// Close is swallowed.
        /// </summary>
        private void CloseProgressDialog()
        {
            var dialog = _progressDialog;
            if (dialog == null)
            {
                return;
            }

            _progressDialog = null;
            try
            {
                if (dialog.IsLoaded)
                {
                    dialog.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares extensions case-insensitively: "clip.M2TS" gives ".m2ts" and true, while null,
        /// blank or extensionless paths give false.
        /// </summary>
        private static bool IsTsContainerExtension(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            return ext == ".ts" || ext == ".m2ts" || ext == ".mts";
        }
        private double? _skipTargetSeconds = null;
        private long _lastWheelStepTimestamp;
        private VideoCodecSlot _currentVideoSlot = VideoCodecSlot.Selected;
        private CancellationTokenSource? _gpuScanCts;
        private bool _isGpuScanning;
        private bool _useMpvMode;
        private DirectMpvPlayer? _player;
        private MpvHwndHost? _mpvHost;
        /// <summary>
        /// SeekTo zeroes this before each seek on the concat, MPEG-restart and _useMpvMode paths;
        /// the fallback and VideoPlayer paths leave it as it is.
        /// </summary>
        private int _skipCooldownTicks;

        private string? _currentVideoPath;
        private string? _videoCodec;

        private int _videoWidth;
        private int _videoHeight;
        private double _durationSeconds;
        private string? _replacedAudioPath;
        private string? _replacedAudioCodec;
        private long _replacedAudioBitrate;

        private CancellationTokenSource? _silenceDetectCts;
        private bool _isSilenceDetectRunning;
        private bool _isInternalModeChanging;

        private CancellationTokenSource? _fileLoadCts;

        /// <summary>
        /// In Audio mode the keyframe buttons step by whole seconds instead of by keyframes.
        /// </summary>
        private enum EditMode { Video, Audio, Concat }
        private EditMode _editMode = EditMode.Video;

        private bool _concatSwitching;
        private double? _concatPendingSeekTotal;

        private PropertyWindow? _propertyWindow;
        private string? _audioCodec;
        private long _audioBitrate;

        /// <summary>
        /// Pending selection in seconds, where null means that end is unset. The set-start and
        /// set-end handlers keep end strictly after start whenever both are set.
        /// </summary>
        private double? _startCutSeconds;
        private double? _endCutSeconds;

        private readonly DispatcherTimer _playbackTimer;
        private bool _isPlaying = false;
        private bool _isUserDraggingSlider = false;
        /// <summary>
        /// True only while SeekTo itself writes SliderTimeline.Value.
        /// </summary>
        private bool _isInternalSliderUpdate = false;
        private bool _isFallbackPreviewMode = false;

        private Process? _playbackProcess;
        private CancellationTokenSource? _playbackStreamCts;
        private CancellationTokenSource? _singleFrameCts;

        private CancellationTokenSource? _prefetchCts;
        private const int MaxFrameCacheSize = 100;

        private string? _fallbackAudioPath = null;
        private bool _fallbackHasAudio = false;

        private double? _audioPendingStartSec;
        private CancellationTokenSource? _audioExtractCts;

        /// <summary>
        /// Audio offset in milliseconds: a positive value delays the audio, and a negative value
        /// trims its start.
        /// </summary>
        private int _audioShiftMs = 0;
        private bool _isShiftAudioPlaying = false;

        private bool _isInitializingSettings = false;

        private ContextMenu? _optionsMenu;
        private MenuItem? _mnuShowKeyframes;
        private MenuItem? _mnuSnapKeyframe;
        private MenuItem? _mnuAutoSelectKeyframe;
        private MenuItem? _mnuShowSilence;
        private MenuItem? _mnuGpuScan;
        private MenuItem? _mnuShowWarnings;
        private MenuItem? _mnuProperties;
        private MenuItem? _mnuClearFiles;
        private long _optionsMenuClosedTimestamp = 0;

        private const double TimelineZoomMin = 1.0;
        private const double TimelineZoomMax = 10.0;
        private double _timelineScrollOffset = 0;
        private bool _isSyncingTimelineScroll = false;

        private DispatcherTimer? _frameRepeatTimer;
        private bool _frameRepeatForward = true;

        /// <summary>
        /// Pauses first. In Audio mode it steps back one second, clamped at 0. Otherwise it scans
        /// the keyframe list from its end for the first entry more than 0.05 s before the playhead,
        /// so a playhead sitting on a keyframe moves past it. Example: with keyframes 0, 2, 4 and
        /// the playhead at 4.02, 4 is not below 3.97 but 2 is, so it seeks to 2.
        /// </summary>
        private void BtnPrevKeyframe_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaying) PauseVideo();

            double current = SliderTimeline.Value;

            if (_editMode == EditMode.Audio)
            {
                SeekTo(Math.Max(0, current - 1.0));
                return;
            }

            if (_keyframeList.Count == 0) return;

            // If no keyframe qualifies, it falls back to the first list entry.
            double target = _keyframeList[0];
            for (int i = _keyframeList.Count - 1; i >= 0; i--)
            {
                if (_keyframeList[i] < (current - 0.05))
                {
                    target = _keyframeList[i];
                    break;
                }
            }
            SeekTo(target);
        }

        /// <summary>
        /// Mirror of the previous-keyframe handler: it scans from the front for the first keyframe
        /// more than 0.05 s after the playhead. With keyframes 0, 2, 4 and the playhead at 1.98, 2
        /// is not above 2.03, so the target is 4. Past every keyframe, the target is the last
        /// keyframe even if it lies behind the playhead.
        /// </summary>
        private void BtnNextKeyframe_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaying) PauseVideo();

            double current = SliderTimeline.Value;

            if (_editMode == EditMode.Audio)
            {
                SeekTo(Math.Min(SliderTimeline.Maximum, current + 1.0));
                return;
            }

            if (_keyframeList.Count == 0) return;

            double target = _keyframeList[_keyframeList.Count - 1];
            for (int i = 0; i < _keyframeList.Count; i++)
            {
                if (_keyframeList[i] > (current + 0.05))
                {
                    target = _keyframeList[i];
                    break;
                }
            }
            SeekTo(target);
        }

        /// <summary>
        /// Moves the slider under _isInternalSliderUpdate, then takes exactly one seek path and
        /// refreshes the time text and keyframe display.
        /// </summary>
        private void SeekTo(double seconds)
        {
            _isInternalSliderUpdate = true;
            SliderTimeline.Value = seconds;
            _isInternalSliderUpdate = false;

            // On the concatenated timeline the seek runs asynchronously in timeline seconds
            // without being awaited, and playback resumes only if it was playing.
            if (IsConcatTimelineActive)
            {
                _skipCooldownTicks = 0;
                _ = SeekToTimelineSecondsAsync(seconds, resumePlaying: _isPlaying);
                TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(seconds));
                UpdateKeyframeDisplay(seconds);
                return;
            }

            // A seek to 0.05 s or earlier in an MPEG container restarts playback from the
            // beginning instead of seeking to a position.
            if (seconds <= 0.05)
            {
                string ext = System.IO.Path.GetExtension(_currentVideoPath ?? "").ToLowerInvariant();
                if (IsMpegContainerExtension(ext))
                {
                    _skipCooldownTicks = 0;
                    ResetPlaybackToBeginning(resumePlaying: _isPlaying);
                    TxtCurrentTime.Text = FormatTime(TimeSpan.Zero);
                    UpdateKeyframeDisplay(0);
                    return;
                }
            }

            if (_useMpvMode)
            {
                if (_player != null)
                {
                    _skipCooldownTicks = 0;
                    _player.SeekExact(seconds);
                }
            }
            else if (_isFallbackPreviewMode)
            {
                // The fallback preview moves its separate audio player only when there is audio.
                // Only while paused is a single frame fetched for the new position.
                if (_fallbackHasAudio)
                {
                    try { _fallbackMediaPlayer.Position = TimeSpan.FromSeconds(seconds); } catch { }
                }
                if (!_isPlaying)
                {
                    _ = FetchFallbackSingleFrameAsync(seconds, true);
                }
            }
            else
            {
                // VideoPlayer and the separate audio player are set to the same position, and any
                // error from setting the audio position is ignored.
                VideoPlayer.Position = TimeSpan.FromSeconds(seconds);
                if (_fallbackHasAudio)
                {
                    try { _fallbackMediaPlayer.Position = TimeSpan.FromSeconds(seconds); } catch { }
                }
            }

            TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(seconds));
            UpdateKeyframeDisplay(seconds);
        }

        /// <summary>
        /// While paused, the slider is the answer. While playing with an initialized player under
        /// _useMpvMode, the player position is used only if it is positive and within max(0.06 s,
        /// two frames) of the slider. At 30 fps that is 0.0667 s, and at 60 fps it is 0.06 s. A
        /// non-positive player position with the slider at 0.05 or below gives exactly 0; every
        /// other case returns the slider.
        /// </summary>
        private double GetExactCurrentPosition()
        {
            if (!_isPlaying) return SliderTimeline.Value;

            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                double actual = _player.Position;
                if (actual > 0)
                {
                    double uiTime = SliderTimeline.Value;
                    double tolerance = Math.Max(0.06, 2.0 / Math.Max(1.0, _frameRate));
                    if (Math.Abs(actual - uiTime) <= tolerance)
                    {
                        return actual;
                    }
                }
                else if (SliderTimeline.Value <= 0.05)
                {
                    return 0.0;
                }
            }
            return SliderTimeline.Value;
        }

        /// <summary>
        /// A tolerance of 0 or less selects max(0.05 s, one frame): at 25 fps 1/25 = 0.04, so 0.05
        /// is used, and at 10 fps it is 0.1. An empty keyframe list makes nothing aligned.
        /// </summary>
        private bool IsKeyframeAligned(double seconds, double tolerance = 0.0)
        {
            if (_keyframeList.Count == 0) return false;
            double actualTol = tolerance > 0 ? tolerance : Math.Max(0.05, 1.0 / Math.Max(1.0, _frameRate));
            foreach (double kf in _keyframeList)
            {
                if (Math.Abs(kf - seconds) <= actualTol) return true;
            }
            return false;
        }

        /// <summary>
        /// With auto-select on, the position snaps to the nearest keyframe, and on a tie the
        /// earlier list entry wins because the comparison is strict.
        /// </summary>
        private void BtnSetStart_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideoPath == null) return;
            double current = GetExactCurrentPosition();

            if (OptionAutoSelectKeyframe && _keyframeList.Count > 0)
            {
                double bestKf = _keyframeList[0];
                double minDiff = Math.Abs(current - bestKf);
                foreach (double kf in _keyframeList)
                {
                    double diff = Math.Abs(current - kf);
                    if (diff < minDiff)
                    {
                        minDiff = diff;
                        bestKf = kf;
                    }
                }
                current = bestKf;
            }

            _startCutSeconds = current;

            // An end point that no longer lies after the new start is dropped, which keeps end
            // greater than start.
            if (_endCutSeconds.HasValue)
            {
                if (_endCutSeconds.Value <= _startCutSeconds.Value)
                {
                    _endCutSeconds = null;
                }
            }
            else
            {
                // With no end set, the end defaults to the nearest deleted-range start at or after
                // the new start. Example: with deletions (10,15) and (30,40) and a start of 12,
                // the end becomes 30.
                double? nextDelStart = null;
                foreach (var rng in _deletedRanges)
                {
                    if (rng.Start >= current)
                    {
                        if (!nextDelStart.HasValue || rng.Start < nextDelStart.Value)
                            nextDelStart = rng.Start;
                    }
                }

                if (nextDelStart.HasValue)
                {
                    _endCutSeconds = nextDelStart.Value;
                }
            }

            UpdateRangeHighlight();
            UpdateCutPointStatusMessage();
        }

        /// <summary>
        /// Snaps the same way as the set-start handler. If a start exists, an end at or before it
        /// is rejected with a warning and nothing changes.
        /// </summary>
        private void BtnSetEnd_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideoPath == null) return;
            double current = GetExactCurrentPosition();

            if (OptionAutoSelectKeyframe && _keyframeList.Count > 0)
            {
                double bestKf = _keyframeList[0];
                double minDiff = Math.Abs(current - bestKf);
                foreach (double kf in _keyframeList)
                {
                    double diff = Math.Abs(current - kf);
                    if (diff < minDiff)
                    {
                        minDiff = diff;
                        bestKf = kf;
                    }
                }
                current = bestKf;
            }

            if (_startCutSeconds.HasValue)
            {
                if (current <= _startCutSeconds.Value)
                {
                    MessageBox.Show("終了点は開始点よりも後ろの位置を指定してください。", "指定エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _endCutSeconds = current;
            }
            else
            {
                // With no start set, nextDelStart collects the latest End among deleted ranges
                // ending at or before the position, and that value becomes the start (0 if none).
                // Example: with deletions (10,15) and (30,40) and an end at 25, the selection
                // becomes 15 to 25.
                double prevDelEnd = 0;
                double? nextDelStart = null;

                foreach (var rng in _deletedRanges)
                {
                    if (rng.End <= current)
                    {
                        if (!nextDelStart.HasValue || rng.End > nextDelStart.Value)
                        {
                            nextDelStart = rng.End;
                        }
                    }
                }

                if (nextDelStart.HasValue)
                {
                    prevDelEnd = nextDelStart.Value;
                }

                _startCutSeconds = prevDelEnd;
                _endCutSeconds = current;
            }

            UpdateRangeHighlight();
            UpdateCutPointStatusMessage();
        }

        /// <summary>
        /// Shows each cut point's time or a placeholder when it is unset. It appends a note for
        /// each set point that is not on a keyframe, using IsKeyframeAligned's default tolerance.
        /// </summary>
        private void UpdateCutPointStatusMessage()
        {
            if (!_startCutSeconds.HasValue && !_endCutSeconds.HasValue)
            {
                TxtStatus.Text = "開始点／終了点が未設定です。";
                return;
            }

            var startStr = _startCutSeconds.HasValue ? FormatTime(TimeSpan.FromSeconds(_startCutSeconds.Value)) : "未設定";
            var endStr = _endCutSeconds.HasValue ? FormatTime(TimeSpan.FromSeconds(_endCutSeconds.Value)) : "未設定";

            var midNotes = new System.Collections.Generic.List<string>();
            if (_startCutSeconds.HasValue && !IsKeyframeAligned(_startCutSeconds.Value, 0.0))
            {
                midNotes.Add("開始点はキーフレーム位置ではありません");
            }
            if (_endCutSeconds.HasValue && !IsKeyframeAligned(_endCutSeconds.Value, 0.0))
            {
                midNotes.Add("終了点はキーフレーム位置ではありません");
            }
            var midMsg = midNotes.Count > 0 ? " ／ 注意: " + string.Join("、", midNotes) : "";

            TxtStatus.Text = $"開始点: {startStr} ／ 終了点: {endStr}{midMsg}";
        }

        private void ResetCutRange()
        {
            _startCutSeconds = null;
            _endCutSeconds = null;
            RectSelectedRange.Visibility = Visibility.Collapsed;
            RectInMarker.Visibility = Visibility.Collapsed;
            RectOutMarker.Visibility = Visibility.Collapsed;
            UpdateCutPointStatusMessage();
        }

        /// <summary>
        /// Returns early, without touching visibility, when the duration is unknown or the
        /// container has not been measured. With only one end set, the band runs to the file edge:
        /// a start alone spans start to duration, and an end alone spans 0 to end.
        /// </summary>
        private void UpdateRangeHighlight()
        {
            if (_durationSeconds <= 0) return;
            if (GridTimelineContainer.ActualWidth <= 0) return;

            double start = _startCutSeconds ?? 0;
            double end = _endCutSeconds ?? _durationSeconds;

            if (!_startCutSeconds.HasValue && !_endCutSeconds.HasValue)
            {
                RectSelectedRange.Visibility = Visibility.Collapsed;
                RectInMarker.Visibility = Visibility.Collapsed;
                RectOutMarker.Visibility = Visibility.Collapsed;
                return;
            }

            double startX = ValueToTimelineX(start);
            double endX = ValueToTimelineX(end);

            RectSelectedRange.Visibility = Visibility.Visible;
            RectSelectedRange.Margin = new Thickness(startX, 0, 0, 0);
            RectSelectedRange.Width = Math.Max(0.0, endX - startX);

            if (_startCutSeconds.HasValue)
            {
                RectInMarker.Visibility = Visibility.Visible;
                RectInMarker.Margin = new Thickness(startX, 0, 0, 0);
            }
            else
            {
                RectInMarker.Visibility = Visibility.Collapsed;
            }

            if (_endCutSeconds.HasValue)
            {
                RectOutMarker.Visibility = Visibility.Visible;
                RectOutMarker.Margin = new Thickness(endX, 0, 0, 0);
            }
            else
            {
                RectOutMarker.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sweeps the deleted ranges in start order with a cursor that only moves forward, so
        /// overlapping deletions merge. Example: with duration 60 and deletions (10,20), (15,25),
        /// (50,60), the keeps are (0,10) and (25,50); the cursor ends at 60, so no tail is added.
        /// With no deletions, the whole file (0,duration) is kept.
        /// </summary>
        private List<(double Start, double End)> ComputeKeepRanges()
        {
            var keeps = new List<(double Start, double End)>();
            if (_durationSeconds <= 0) return keeps;

            double cursor = 0.0;
            var sorted = _deletedRanges.OrderBy(r => r.Start).ToList();

            foreach (var del in sorted)
            {
                // The strict comparison means a deletion starting at the cursor, such as one at 0,
                // adds no zero-length keep.
                if (del.Start > cursor)
                {
                    keeps.Add((cursor, del.Start));
                }
                cursor = Math.Max(cursor, del.End);
            }

            if (cursor < _durationSeconds)
            {
                keeps.Add((cursor, _durationSeconds));
            }

            return keeps;
        }

        /// <summary>
        /// The click position is scaled by the container's full width. A click inside the pending
        /// selection clears it first. This check runs only when a start is set, so a selection with
        /// only an end set is never cleared by this check.
        /// </summary>
        private void GridTimelineContainer_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentVideoPath) || _durationSeconds <= 0) return;

            Point pos = e.GetPosition(GridTimelineContainer);
            double clickedSec = (pos.X / GridTimelineContainer.ActualWidth) * _durationSeconds;

            if (_startCutSeconds.HasValue && clickedSec >= _startCutSeconds.Value)
            {
                if ((_endCutSeconds.HasValue && clickedSec <= _endCutSeconds.Value) || (_endCutSeconds == null && clickedSec <= _durationSeconds))
                {
                    ResetCutRange();
                    TxtStatus.Text = "選択範囲を解除しました。";
                    e.Handled = true;
                    return;
                }
            }

            (double Start, double End)? found = FindDeleteRangeAt(clickedSec);
            // Otherwise, the deleted range under the click is removed and redrawn.
            if (found != null)
            {
                var rango = found.Value;
                _deletedRanges.Remove(rango);
                // The removed range is pushed onto the same stack that deletions use. A later undo
                // pops it, finds it no longer in the list, and puts it back.
                _cutUndoStack.Push(rango);
                UpdateCutOverlays();
                TxtStatus.Text = $"削除区間を解除しました。／削除数: {_deletedRanges.Count}";
                e.Handled = true;
            }
        }

        /// <summary>
        /// The test is half-open, [Start, End), so a click exactly on a range's End misses it. The
        /// first match in list order is returned.
        /// </summary>
        private (double Start, double End)? FindDeleteRangeAt(double seconds)
        {
            foreach (var rng in _deletedRanges)
            {
                if (seconds >= rng.Start && seconds < rng.End)
                {
                    return rng;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a pixel to seconds so that the thumb centre covers the whole duration. Example:
        /// width 500, thumb 20, duration 100 and x = 260 gives (260 - 10) / 480 = 0.5208, or 52.08
        /// s. An x left of the thumb centre clamps to 0. If the thumb width is unknown or not
        /// smaller than the track, a plain x / width ratio is used.
        /// </summary>
        private double TimelineXToValue(double x)
        {
            double width = GridTimelineContainer.ActualWidth;
            if (width <= 0 || _durationSeconds <= 0) return 0.0;

            double thumbWidth = GetTimelineThumbWidth();
            double ratio;
            if (thumbWidth <= 0 || thumbWidth >= width)
            {
                ratio = x / width;
            }
            else
            {
                ratio = (x - thumbWidth / 2.0) / (width - thumbWidth);
            }

            ratio = Math.Clamp(ratio, 0.0, 1.0);
            return ratio * _durationSeconds;
        }

        /// <summary>
        /// Rebuilds every bar from scratch. Clearing happens before the size check, so with no
        /// duration or width the timeline shows no bars.
        /// </summary>
        private void UpdateCutOverlays()
        {
            PanelCutRegions.Children.Clear();

            if (GridTimelineContainer.ActualWidth <= 0 || _durationSeconds <= 0) return;

            foreach (var range in _deletedRanges)
            {
                double startX = ValueToTimelineX(range.Start);
                double endX = ValueToTimelineX(range.End);
                double width = endX - startX;

                // IsHitTestVisible is false so the bars do not take mouse input themselves.
                var rect = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(255, 255, 68, 0)),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 102, 51)),
                    StrokeThickness = 1,
                    Width = Math.Max(0, width),
                    Height = 36,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(startX, 0, 0, 0),
                    IsHitTestVisible = false
                };

                PanelCutRegions.Children.Add(rect);
            }
        }

        /// <summary>
        /// The undo stack is cleared with the ranges, so undo cannot bring back ranges from before
        /// the reset.
        /// </summary>
        private void ClearAllCuts()
        {
            _deletedRanges.Clear();
            _cutUndoStack.Clear();
            UpdateCutOverlays();
        }

        /// <summary>
        /// A start point is required, and an unset end means up to the file's end. Overlapping
        /// deletions are allowed because ComputeKeepRanges merges them.
        /// </summary>
        private void BtnDeleteRange_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideoPath == null) return;

            if (!_startCutSeconds.HasValue)
            {
                MessageBox.Show("開始点を設定してから削除してください。", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double start = _startCutSeconds.Value;
            double end = _endCutSeconds ?? _durationSeconds;

            if (end <= start)
            {
                MessageBox.Show("開始点より後ろに削除できる範囲がありません。", "指定エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var newRange = (Start: start, End: end);
            _deletedRanges.Add(newRange);
            // Re-sorting by start keeps the list ordered after each add; the pushed tuple lets
            // undo remove it again.
            _deletedRanges.Sort((a, b) => a.Start.CompareTo(b.Start));
            _cutUndoStack.Push(newRange);

            ResetCutRange();
            UpdateCutOverlays();
            TxtStatus.Text = $"区間を削除 ({FormatTime(TimeSpan.FromSeconds(start))} → {FormatTime(TimeSpan.FromSeconds(end))}) ／ 削除数: {_deletedRanges.Count}";
        }

        /// <summary>
        /// The first undo only clears a pending selection. Later undos pop deletions and right-click
        /// removals: Remove drops the first tuple equal to the popped one, and a range no longer in
        /// the list is restored.
        /// </summary>
        private void BtnUndoCut_Click(object sender, RoutedEventArgs e)
        {
            if (_startCutSeconds.HasValue || _endCutSeconds.HasValue)
            {
                ResetCutRange();
                TxtStatus.Text = "選択範囲を解除しました。";
                return;
            }

            if (_cutUndoStack.Count == 0)
            {
                TxtStatus.Text = "戻せる削除操作がありません。";
                return;
            }

            var lastRange = _cutUndoStack.Pop();
            bool restored = !_deletedRanges.Remove(lastRange);
            if (restored)
            {
                _deletedRanges.Add(lastRange);
                _deletedRanges.Sort((a, b) => a.Start.CompareTo(b.Start));
            }
            UpdateCutOverlays();
            TxtStatus.Text = $"{(restored ? "直前の削除区間の解除" : "直前の削除")}を取り消しました。／削除数: {_deletedRanges.Count}";
        }

        /// <summary>
        /// After confirmation, it clears the selection, every deleted range and the undo history
        /// together.
        /// </summary>
        private void BtnResetEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideoPath == null) return;

            if (MessageBox.Show("編集内容（削除区間・選択範囲）を全て初期化しますか？", "初期化の確認", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                ResetCutRange();
                ClearAllCuts();
                TxtStatus.Text = "編集内容を初期化しました。";
            }
        }

        /// <summary>
        /// Settings are saved only when the dialog returns true; cancelling leaves them as they
        /// were.
        /// </summary>
        private void BtnContainerSettings_Click(object sender, RoutedEventArgs e)
        {
            var win = new ContainerSettingsWindow(Settings.KeepSubtitles, Settings.FastStart) { Owner = this };
            if (win.ShowDialog() == true)
            {
                Settings.KeepSubtitles = win.KeepSubtitles;
                Settings.FastStart = win.FastStart;
                Settings.Save();

                string subOpt = win.KeepSubtitles ? "保持" : "除外";
                string fastOpt = win.FastStart ? "有効" : "無効";
                TxtStatus.Text = $"コンテナ設定を更新しました（字幕: {subOpt} / MP4 faststart: {fastOpt}）";
            }
        }

        /// <summary>
        /// Matching ignores case, but names without a mapping are returned exactly as passed, so
        /// "AAC" stays "AAC".
        /// </summary>
        private static string ResolveAudioEncoderName(string codecName)
        {
            return codecName.ToLowerInvariant() switch
            {
                "mp3" => "libmp3lame",
                "vorbis" => "libvorbis",
                "opus" => "libopus",
                _ => codecName
            };
        }

        /// <summary>
        /// Returns the trimmed string Tag of the selected ComboBoxItem. A null combo box, no
        /// selection, a non-ComboBoxItem item, or a non-string or blank tag yields defaultValue.
        /// </summary>
        private static string GetSelectedComboTag(ComboBox comboBox, string defaultValue)
        {
            if (comboBox?.SelectedItem is ComboBoxItem item && item.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
            {
                return tag.Trim();
            }
            return defaultValue;
        }

        private string SelectedAudioCodec => GetSelectedComboTag(CmbAudioCodec, "copy");
        private string SelectedAudioBitrate => _selectedAudioBitrate;

        private static bool IsAudioCopyRequested(string codec) => string.Equals(codec, "copy", StringComparison.OrdinalIgnoreCase);
        private static bool IsAudioRemoveRequested(string codec) => string.Equals(codec, "none", StringComparison.OrdinalIgnoreCase);

        private static bool IsLosslessAudioCodec(string codec)
        {
            return codec.StartsWith("pcm_", StringComparison.OrdinalIgnoreCase) ||
                   codec.Equals("flac", StringComparison.OrdinalIgnoreCase) ||
                   codec.Equals("alac", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the replacement audio's codec when a replacement path is set, otherwise the
        /// original codec, and builds no filter when that codec is empty.
        /// </summary>
        private (bool hasFilter, string filterStr) BuildAudioFilterString()
        {
            if (string.IsNullOrEmpty(_replacedAudioPath != null ? _replacedAudioCodec : _audioCodec))
            {
                return (false, "");
            }

            // The volume is a percentage with negatives clamped to 0, and a value within 0.01 of
            // 100 counts as unchanged.
            double currentVolume = Math.Max(0.0, _audioVolumeRatio);
            bool hasShift = _audioShiftMs != 0;
            bool hasVolume = Math.Abs(currentVolume - 100.0) > 0.01;

            if (!hasShift && !hasVolume)
            {
                return (false, "");
            }

            var filterList = new List<string>();

            // Example: a shift of 250 and a volume of 80 give
            // "adelay=delays=250:all=1,volume=0.80". A shift of -1500 gives
            // "atrim=start=1.500,asetpts=PTS-STARTPTS", where asetpts rebases the trimmed audio to
            // start at zero. The invariant culture keeps '.' as the decimal point on every locale.
            if (hasShift)
            {
                if (_audioShiftMs > 0)
                {
                    filterList.Add($"adelay=delays={_audioShiftMs}:all=1");
                }
                else
                {
                    filterList.Add("atrim=start=" + (-_audioShiftMs / 1000.0).ToString("F3", CultureInfo.InvariantCulture));
                    filterList.Add("asetpts=PTS-STARTPTS");
                }
            }

            if (hasVolume)
            {
                double volRatio = currentVolume / 100.0;
                filterList.Add("volume=" + volRatio.ToString("0.00", CultureInfo.InvariantCulture));
            }

            return (true, string.Join(",", filterList));
        }
    }
}
