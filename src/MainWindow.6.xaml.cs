/*
 * Handles the editor's timeline scrolling and zoom gestures, mouse input on the preview area, the
 * preview context menu, jumps between deleted-range boundaries, and seeking when the timeline
 * slider moves. Each seek goes to one of three playback paths, chosen by flags: the mpv-mode
 * _player, the fallback preview (single-frame fetches or a playback stream, with audio in
 * _fallbackMediaPlayer), or VideoPlayer. When a concatenated timeline is active, a timeline
 * position is first resolved into a file index and a local time, and a different index triggers
 * SwitchConcatPreviewFile. Programmatic control updates are wrapped in guard flags such as
 * _isInternalSliderUpdate and _isSyncingTimelineScroll, so the matching change handlers ignore
 * them. _concatPendingSeekTotal carries a VideoPlayer seek target across a file switch or while
 * one is in progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Scrolls by shifting GridTimelineContainer left with a negative margin. The offset is
        /// clamped to [0, content width − viewport width]. With content 3000 and viewport 1000, a
        /// request of 2500 becomes 2000. Content narrower than the viewport pins the offset to 0.
        /// </summary>
        private void SetTimelineScrollOffset(double offset)
        {
            double viewport = GetTimelineViewportWidth();
            double total = GridTimelineContainer.ActualWidth;
            double maxOffset = Math.Max(0, total - viewport);
            offset = Math.Clamp(offset, 0, maxOffset);
            _timelineScrollOffset = offset;
            GridTimelineContainer.Margin = new Thickness(-offset, 0, 0, 0);

            // The guard makes SliderTimelineScroll_ValueChanged ignore this programmatic value
            // change instead of re-entering this method.
            _isSyncingTimelineScroll = true;
            SliderTimelineScroll.Value = offset;
            _isSyncingTimelineScroll = false;
        }

        /// <summary>
        /// Recentres the view on the playhead when it lies outside the visible span or within 24 px
        /// of either edge. It does nothing at a zoom of about 1 (≤ 1.001), with no duration, or
        /// before the viewport has a width. Example: viewport 800, offset 0, playhead at 790; 790
        /// &gt; 800 − 24, so the new offset is 790 − 400 = 390, subject to the clamp.
        /// </summary>
        private void EnsurePlayheadVisible()
        {
            if (_timelineZoom <= 1.001 || _durationSeconds <= 0) return;
            double viewport = GetTimelineViewportWidth();
            if (viewport <= 0) return;
            double headX = ValueToTimelineX(SliderTimeline.Value);
            double visLeft = _timelineScrollOffset;
            double visRight = _timelineScrollOffset + viewport;

            const double margin = 24;
            if (headX < visLeft + margin || headX > visRight - margin)
            {
                double total = GridTimelineContainer.ActualWidth;
                double maxOffset = Math.Max(0, total - viewport);
                // The offset puts the playhead in the middle of the viewport, using the same clamp
                // as SetTimelineScrollOffset.
                double newOffset = Math.Clamp(headX - viewport / 2.0, 0, maxOffset);
                SetTimelineScrollOffset(newOffset);
            }
        }

        /// <summary>
        /// Each wheel event changes the zoom by exactly one level, whatever the size of Delta. Zoom
        /// is ignored until a video with a duration is loaded.
        /// </summary>
        private void TimelineArea_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_durationSeconds <= 0) return;
            // Marking the event handled keeps the wheel from also reaching the default handling
            // under the timeline.
            e.Handled = true;

            if (TxtTimelineZoom != null && TxtTimelineZoom.IsKeyboardFocusWithin)
            {
                Keyboard.ClearFocus();
            }

            // The fractional zoom is rounded to an integer level and clamped to 1–10 before
            // stepping. A zoom of 2.5 becomes level 3, so a wheel-up requests 4. Only the current
            // level is clamped; the requested value can be 0 or 11.
            int currentLevel = (int)Math.Round(_timelineZoom, MidpointRounding.AwayFromZero);
            currentLevel = Math.Clamp(currentLevel, 1, 10);
            int delta = e.Delta > 0 ? currentLevel + 1 : currentLevel - 1;
            ApplyTimelineZoom(delta, true);
        }

        /// <summary>
        /// A middle click on the timeline resets the zoom to 1× and scrolls back to the start.
        /// Other buttons pass through untouched.
        /// </summary>
        private void TimelineArea_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Middle) return;
            if (_durationSeconds <= 0) return;

            e.Handled = true;

            if (TxtTimelineZoom != null && TxtTimelineZoom.IsKeyboardFocusWithin)
            {
                Keyboard.ClearFocus();
            }

            ApplyTimelineZoom(1, false);
            SetTimelineScrollOffset(0);
            TxtStatus.Text = "タイムライン倍率を1倍に戻しました。";
        }

        /// <summary>
        /// After a resize, the content width and the scroll range are recomputed. The current
        /// offset is then re-applied so it is clamped to the new maximum.
        /// </summary>
        private void TimelineScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_durationSeconds <= 0) return;
            UpdateTimelineContentWidth();
            UpdateTimelineScrollRange();
            SetTimelineScrollOffset(_timelineScrollOffset);
        }

        private void SliderTimelineScroll_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Updates that SetTimelineScrollOffset makes itself are ignored here. Only user
            // movement of the scrollbar slider scrolls the timeline.
            if (_isSyncingTimelineScroll) return;
            SetTimelineScrollOffset(e.NewValue);
        }

        /// <summary>
        /// A left click on the preview toggles play and pause. Clicks are ignored when no file is
        /// loaded or while the loading overlay is visible.
        /// </summary>
        private void PreviewArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentVideoPath)) return;

            if (PnlLoadingOverlay != null && PnlLoadingOverlay.Visibility == Visibility.Visible) return;

            if (_isPlaying)
            {
                PauseVideo();
            }
            else
            {
                PlayVideo();
            }

            e.Handled = true;
        }

        /// <summary>
        /// A middle click stops playback through the Stop button handler. The click is consumed
        /// even when no file is loaded.
        /// </summary>
        private void PreviewArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle)
            {
                if (!string.IsNullOrEmpty(_currentVideoPath))
                {
                    BtnStop_Click(sender, e);
                    TxtStatus.Text = "停止 (先頭へ戻しました)";
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Wheel over the preview steps one frame: up is forward, down is back. Playback is paused
        /// first, so even a throttled event stops playback.
        /// </summary>
        private void PreviewArea_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentVideoPath) || _durationSeconds <= 0) return;

            e.Handled = true;

            if (_isPlaying)
            {
                PauseVideo();
            }

            long now = Stopwatch.GetTimestamp();
            // Stopwatch ticks are converted to milliseconds. Events that arrive less than 30 ms
            // after the last accepted step are dropped, which caps stepping at about 33 frames per
            // second.
            double elapsedMs = (now - _lastWheelStepTimestamp) * 1000.0 / Stopwatch.Frequency;
            if (elapsedMs < 30.0) return;
            _lastWheelStepTimestamp = now;

            bool forward = e.Delta > 0;
            StepFrame(forward);
            TxtStatus.Text = forward ? $"コマ送り (+1フレーム)" : $"コマ戻し (-1フレーム)";
        }

        /// <summary>
        /// Suppresses the menu when no file is loaded. Otherwise it pauses playback and enables
        /// each item according to the current state.
        /// </summary>
        private void PreviewArea_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentVideoPath))
            {
                e.Handled = true;
                return;
            }

            if (_isPlaying)
            {
                PauseVideo();
            }

            bool hasKeyframes = _keyframeList.Count > 0;
            bool isAudioMode = (_editMode == EditMode.Audio);
            // Keyframe jumps need at least one keyframe and are disabled in audio edit mode.
            bool allowKeyframeJump = hasKeyframes && !isAudioMode;

            MnuPreviewNextKf.IsEnabled = allowKeyframeJump;
            MnuPreviewPrevKf.IsEnabled = allowKeyframeJump;
            MnuPreviewSetStart.IsEnabled = true;
            MnuPreviewSetEnd.IsEnabled = true;
            // The delete item follows the toolbar button. If the button is disabled, the item is
            // still enabled when both cut points are set and the end lies after the start.
            bool isDeleteEnabled = BtnDeleteRange != null && BtnDeleteRange.IsEnabled;
            if (!isDeleteEnabled && _startCutSeconds.HasValue && _endCutSeconds.HasValue)
            {
                isDeleteEnabled = _endCutSeconds.Value > _startCutSeconds.Value;
            }

            MnuPreviewDeleteRange.IsEnabled = isDeleteEnabled;

            var allPoints = _deletedRanges;
            double curSec = SliderTimeline.Value;

            // The 5 ms tolerance and the start/end test match the filters in SeekToNextDeletePoint
            // and SeekToPrevDeletePoint. A menu item is enabled exactly when its jump has a
            // target.
            const double eps = 0.005;
            bool hasNext = allPoints.Any(r => r.Start > curSec + eps || r.End > curSec + eps);
            bool hasPrev = allPoints.Any(r => r.Start < curSec - eps || r.End < curSec - eps);

            MnuPreviewNextDelete.IsEnabled = hasNext;
            MnuPreviewPrevDelete.IsEnabled = hasPrev;
        }

        private void MnuPreviewNextKf_Click(object sender, RoutedEventArgs e)
        {
            BtnNextKeyframe_Click(sender, e);
        }

        private void MnuPreviewPrevKf_Click(object sender, RoutedEventArgs e)
        {
            BtnPrevKeyframe_Click(sender, e);
        }

        /// <summary>
        /// These items reuse the toolbar handlers, passing the corresponding button as sender so
        /// the handler sees the same sender as a button click.
        /// </summary>
        private void MnuPreviewSetStart_Click(object sender, RoutedEventArgs e)
        {
            BtnSetStart_Click(BtnSetStart, e);
        }

        private void MnuPreviewSetEnd_Click(object sender, RoutedEventArgs e)
        {
            BtnSetEnd_Click(BtnSetEnd, e);
        }

        private void MnuPreviewDeleteRange_Click(object sender, RoutedEventArgs e)
        {
            BtnDeleteRange_Click(BtnDeleteRange, e);
        }

        private void MnuPreviewNextDelete_Click(object sender, RoutedEventArgs e)
        {
            SeekToNextDeletePoint();
        }

        private void MnuPreviewPrevDelete_Click(object sender, RoutedEventArgs e)
        {
            SeekToPrevDeletePoint();
        }

        /// <summary>
        /// Asks for confirmation before discarding the loaded video and its edits. In mpv mode the
        /// player is unloaded and its host hidden first; errors from Unload are ignored.
        /// </summary>
        private void MnuPreviewClearFile_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentVideoPath)) return;

            if (MessageBox.Show(this, "読み込み中の動画と編集内容を破棄してクリアしますか？", "ファイルのクリア確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (_useMpvMode && _player != null)
                {
                    try { _player.Unload(); } catch { }
                    if (_mpvHost != null)
                    {
                        _mpvHost.Visibility = Visibility.Collapsed;
                    }
                }

                try
                {
                    // If the normal clear handler throws, the catch block still resets playback,
                    // clears the cuts and forgets the path. The placeholder and status below are
                    // then shown in either case.
                    BtnClearFiles_Click(sender, e);
                }
                catch
                {
                    ResetPlaybackToBeginning(false);
                    ClearAllCuts();
                    _currentVideoPath = null;
                }

                if (PnlPlaceholder != null)
                {
                    PnlPlaceholder.Visibility = Visibility.Visible;
                }
                TxtStatus.Text = "ファイルを破棄して初期状態に戻しました。";
            }
        }

        /// <summary>
        /// Collects both the start and the end of every deleted range, then jumps to the smallest
        /// point more than 5 ms after the playhead. With ranges (10,20) and (30,40) and the
        /// playhead at 20, the 20 is excluded by the tolerance, so the target is 30.
        /// </summary>
        public void SeekToNextDeletePoint()
        {
            if (string.IsNullOrEmpty(_currentVideoPath)) return;

            double currentSec = SliderTimeline.Value;
            // Casting to double? makes FirstOrDefault return null when no point qualifies, rather
            // than 0. Otherwise an empty result would look like a jump to the start.
            double? next = _deletedRanges.SelectMany(r => new[] { r.Start, r.End })
                                         .Where(p => p > currentSec + 0.005)
                                         .OrderBy(p => p)
                                         .Cast<double?>()
                                         .FirstOrDefault();

            if (next.HasValue)
            {
                JumpToSeconds(next.Value);
                TxtStatus.Text = $"次の削除点へ移動: {FormatTime(TimeSpan.FromSeconds(next.Value))}";
            }
        }

        /// <summary>
        /// Mirror of SeekToNextDeletePoint: it takes the largest boundary more than 5 ms before the
        /// playhead. With ranges (10,20) and (30,40) and the playhead at 30.003, the 30 is not
        /// below 29.998, so the target is 20.
        /// </summary>
        public void SeekToPrevDeletePoint()
        {
            if (string.IsNullOrEmpty(_currentVideoPath)) return;

            double currentSec = SliderTimeline.Value;
            double? prev = _deletedRanges.SelectMany(r => new[] { r.Start, r.End })
                                         .Where(p => p < currentSec - 0.005)
                                         .OrderByDescending(p => p)
                                         .Cast<double?>()
                                         .FirstOrDefault();

            if (prev.HasValue)
            {
                JumpToSeconds(prev.Value);
                TxtStatus.Text = $"前の削除点へ移動: {FormatTime(TimeSpan.FromSeconds(prev.Value))}";
            }
        }

        /// <summary>
        /// Moves the playhead to a time clamped to [0, duration]. It pauses, updates the slider,
        /// time text and keyframe display, scrolls the timeline to keep the playhead visible, and
        /// then seeks the active backend.
        /// </summary>
        private void JumpToSeconds(double targetSec)
        {
            targetSec = Math.Clamp(targetSec, 0, _durationSeconds);

            // プレビュー再生中なら一時停止する
            if (_isPlaying)
            {
                PauseVideo();
            }

            // Clears any pending skip state, so a skip already in progress does not carry on from
            // the old position.
            _skipCooldownTicks = 0;
            _skipTargetSeconds = null;

            // The guard makes SliderTimeline_ValueChanged return at once. That avoids keyframe
            // snapping and a second seek; the seek is done explicitly below.
            _isInternalSliderUpdate = true;
            SliderTimeline.Value = targetSec;
            _isInternalSliderUpdate = false;

            TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(targetSec));
            UpdateKeyframeDisplay(targetSec);
            EnsurePlayheadVisible();

            if (_useMpvMode)
            {
                SeekToTimelineSeconds(targetSec, false);
            }
            else if (_isFallbackPreviewMode)
            {
                // In fallback mode the frame is fetched here directly, because
                // SeekToTimelineSeconds does nothing for a non-concatenated fallback preview.
                _ = FetchFallbackSingleFrameAsync(targetSec, immediate: true);
            }
            else
            {
                SeekToTimelineSeconds(targetSec, false);
            }
        }

        /// <summary>
        /// Marks the start of a user drag. A click away from the thumb moves the value to the click
        /// point, and the event is handled so the slider does not do its default paging. A click on
        /// the thumb is left for the normal thumb drag.
        /// </summary>
        private void SliderTimeline_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _isUserDraggingSlider = true;

            if (SeekTimelineToPoint(e))
            {
                e.Handled = true;
            }

            // The backend is paused while _isPlaying stays true. SliderTimeline_PreviewMouseUp
            // uses that flag to decide whether to resume after the drag.
            if (_useMpvMode)
            {
                if (_isPlaying && _player != null)
                {
                    _player.Pause();
                }
            }
            else
            {
                if (_isPlaying && _isFallbackPreviewMode)
                {
                    StopFallbackPlaybackStream();
                    try { _fallbackMediaPlayer.Pause(); } catch { }
                }
            }

            if (IsConcatTimelineActive)
            {
                _ = SeekToTimelineSecondsAsync(SliderTimeline.Value, false);
            }
        }

        /// <summary>
        /// Seeks a concatenated timeline. It returns without action if concatenation is inactive or
        /// the position cannot be resolved to a file index and local time. Each backend switches
        /// files when the index differs from _concatActiveIndex.
        /// </summary>
        private async Task SeekToTimelineSecondsAsync(double totalSeconds, bool resumePlaying)
        {
            if (!IsConcatTimelineActive) return;
            if (!TryResolveConcatPosition(totalSeconds, out int index, out double local)) return;

            if (_useMpvMode)
            {
                if (_player == null) return;
                if (index != _concatActiveIndex)
                {
                    SwitchConcatPreviewFile(index, local, resumePlaying: resumePlaying);
                }
                else
                {
                    try { _player.SeekExact(local); } catch { }
                    // Playback resumes only if it was requested and _isPlaying is still set.
                    if (resumePlaying && _isPlaying) try { _player.Play(); } catch { }
                }
                return;
            }

            if (_isFallbackPreviewMode)
            {
                if (index != _concatActiveIndex)
                {
                    SwitchConcatPreviewFile(index, local, resumePlaying: resumePlaying);
                }
                
                // Fallback preview functions take timeline seconds rather than local seconds. That
                // is why totalSeconds is passed here after the switch.
                if (resumePlaying && _isPlaying)
                {
                    StartFallbackPlaybackStream(totalSeconds);
                }
                else
                {
                    await FetchFallbackSingleFrameAsync(totalSeconds, immediate: true);
                }
                return;
            }

            if (index != _concatActiveIndex)
            {
                // The switch drops any pending seek, so the target is parked after it.
                SwitchConcatPreviewFile(index, local, resumePlaying: resumePlaying);
                _concatPendingSeekTotal = totalSeconds;
                // Polls every 100 ms, for up to 50 rounds (about 5 s), while the parked target is
                // still set. The target is then cleared unconditionally, so a target that was
                // never applied cannot fire later.
                for (int i = 0; i < 50 && _concatPendingSeekTotal.HasValue; i++)
                {
                    await Task.Delay(100);
                }
                _concatPendingSeekTotal = null;
            }
            else if (_concatSwitching || _concatPendingSeekTotal.HasValue)
            {
                _concatPendingSeekTotal = totalSeconds;
            }
            else
            {
                try { VideoPlayer.Position = TimeSpan.FromSeconds(local); } catch { }
                if (resumePlaying && _isPlaying)
                {
                    try { VideoPlayer.Play(); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns true only when it moved the slider to the clicked point. It returns false for a
        /// click on the thumb, an unmeasured track, or any exception, which leaves the slider's own
        /// handling in place.
        /// </summary>
        private bool SeekTimelineToPoint(MouseButtonEventArgs e)
        {
            try
            {
                var track = SliderTimeline.Template.FindName("PART_Track", SliderTimeline) as Track;
                if (track == null || track.Thumb == null) return false;

                Point p = e.GetPosition(track);
                double thumbW = track.Thumb.ActualWidth;
                double thumbH = track.Thumb.ActualHeight;

                double offset = ValueToThumbOffset(track, SliderTimeline.Value, thumbW);
                // The thumb hit test spans half the thumb width on either side of the thumb
                // centre, and up to one thumb height above or below the track's vertical middle.
                if (p.X >= offset - thumbW / 2.0 && p.X <= offset + thumbW / 2.0 &&
                    Math.Abs(p.Y - track.ActualHeight / 2.0) <= thumbH)
                {
                    return false;
                }

                double trackW = track.ActualWidth;
                if (trackW <= 0) return false;

                double usable = trackW - thumbW;
                if (usable <= 0) return false;

                // The thumb centre can only travel across the track width minus the thumb width.
                // Example: track 500, thumb 10, usable 490; a click at X = 250 gives (250 − 5) /
                // 490 = 0.5, which maps to the middle of the range.
                double ratio = Math.Clamp((p.X - thumbW / 2.0) / usable, 0.0, 1.0);
                double newValue = SliderTimeline.Minimum + ratio * (SliderTimeline.Maximum - SliderTimeline.Minimum);

                SliderTimeline.Value = Math.Clamp(newValue, SliderTimeline.Minimum, SliderTimeline.Maximum);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the x position of the thumb centre within the track. It runs from thumbWidth/2
        /// at the minimum to trackWidth − thumbWidth/2 at the maximum, and with an empty value
        /// range it returns the leftmost position. Example: track 500, thumb 10, value halfway
        /// gives 5 + 0.5 × 490 = 250.
        /// </summary>
        private double ValueToThumbOffset(Track track, double value, double thumbWidth)
        {
            double minimum = SliderTimeline.Minimum;
            double range = SliderTimeline.Maximum - minimum;
            if (range <= 0.0) return thumbWidth / 2.0;

            double ratio = Math.Clamp((value - minimum) / range, 0.0, 1.0);
            double usable = track.ActualWidth - thumbWidth;
            if (usable < 0.0) usable = 0.0;

            return thumbWidth / 2.0 + ratio * usable;
        }

        /// <summary>
        /// Ends a drag and commits the final position, resuming playback if it was running before
        /// the drag. For a single-file VideoPlayer preview, the position was already set during the
        /// drag by SliderTimeline_ValueChanged.
        /// </summary>
        private void SliderTimeline_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _isUserDraggingSlider = false;

            if (IsConcatTimelineActive)
            {
                _skipCooldownTicks = 0;
                _skipTargetSeconds = null;
                bool resume = _isPlaying;
                _ = SeekToTimelineSecondsAsync(SliderTimeline.Value, resume);
                return;
            }

            if (_useMpvMode)
            {
                if (_player != null)
                {
                    _skipCooldownTicks = 0;
                    _skipTargetSeconds = null;
                    bool resume = _isPlaying;
                    SeekToTimelineSeconds(SliderTimeline.Value, resume);
                }
            }
            else
            {
                if (_isPlaying && _isFallbackPreviewMode)
                {
                    // Fallback playback restarts its stream from the drop point. When paused, the
                    // frame is fetched immediately.
                    StartFallbackPlaybackStream(SliderTimeline.Value);
                }
                else if (!_isPlaying && _isFallbackPreviewMode)
                {
                    _ = FetchFallbackSingleFrameAsync(SliderTimeline.Value, immediate: true);
                }
            }
        }

        /// <summary>
        /// Runs on every user change of the slider value. Changes that code makes under
        /// _isInternalSliderUpdate are skipped.
        /// </summary>
        private void SliderTimeline_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInternalSliderUpdate) return;

            double newValue = e.NewValue;

            // マグネット吸着 (音声モード以外、かつオプション有効時、プレビュー停止中)
            if (_editMode != EditMode.Audio && OptionSnapKeyframe && _keyframeList.Count > 0 && !_playbackTimer.IsEnabled)
            {
                double closestKf = FindClosestKeyframe(newValue);
                if (Math.Abs(closestKf - newValue) > 0.001)
                {
                    _isInternalSliderUpdate = true;
                    SliderTimeline.Value = closestKf;
                    _isInternalSliderUpdate = false;
                    newValue = closestKf;
                }
            }

            // 再生中でない静止時の連結タイムラインシーク
            if (IsConcatTimelineActive && !_isUserDraggingSlider && !_playbackTimer.IsEnabled)
            {
                _ = SeekToTimelineSecondsAsync(newValue, false);
                TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(newValue));
                UpdateKeyframeDisplay(newValue);
                return;
            }

            double localPlayerSec = newValue;
            bool isConcatTarget = false;
            int targetIndex = -1;
            double localSec = 0;
            
            // During a drag or playback on a concatenated timeline, the position is resolved here
            // so the file index and local time are available below.
            if (IsConcatTimelineActive && TryResolveConcatPosition(newValue, out targetIndex, out localSec))
            {
                isConcatTarget = true;
                localPlayerSec = localSec;
            }

            if (_useMpvMode)
            {
                // In mpv mode, seeks happen here only while paused, and they are given timeline
                // seconds because SeekToTimelineSeconds resolves concatenation itself.
                if (_player != null && !_isPlaying)
                {
                    _skipCooldownTicks = 0;
                    _skipTargetSeconds = null;
                    SeekToTimelineSeconds(newValue, false);
                }
            }
            else if (isConcatTarget)
            {
                // When the position falls in another file, the preview switches files. Fallback
                // mode fetches a frame, deferred while dragging. VideoPlayer parks the timeline
                // target for after the switch.
                if (IsConcatFileBoundary(newValue, targetIndex))
                {
                    SwitchConcatPreviewFile(targetIndex, localPlayerSec, resumePlaying: false);
                    if (_isFallbackPreviewMode)
                    {
                        if (!_isPlaying) _ = FetchFallbackSingleFrameAsync(newValue, immediate: !_isUserDraggingSlider);
                    }
                    else
                    {
                        _concatPendingSeekTotal = newValue;
                    }
                    TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(newValue));
                    UpdateKeyframeDisplay(newValue);
                    return;
                }

                if (_isFallbackPreviewMode)
                {
                    SetFallbackAudioPosition(localPlayerSec);
                    if (!_isPlaying) _ = FetchFallbackSingleFrameAsync(newValue, immediate: !_isUserDraggingSlider);
                }
                else
                {
                    // VideoPlayer is positioned only once it reports a duration. While a switch or
                    // pending seek is in progress, the target is parked instead.
                    if (VideoPlayer.NaturalDuration.HasTimeSpan)
                    {
                        if (_concatSwitching || _concatPendingSeekTotal.HasValue)
                        {
                            _concatPendingSeekTotal = newValue;
                        }
                        else
                        {
                            try { VideoPlayer.Position = TimeSpan.FromSeconds(localPlayerSec); } catch { }
                        }
                    }
                }
            }
            else if (!_isFallbackPreviewMode && VideoPlayer.NaturalDuration.HasTimeSpan)
            {
                // MPEG形式端の Position=ZERO 固定バグ回避
                if (newValue <= 0.05 && IsMpegContainerExtension(Path.GetExtension(_currentVideoPath ?? "").ToLowerInvariant()))
                {
                    ResetPlaybackToBeginning(_isPlaying);
                }
                else
                {
                    try { VideoPlayer.Position = TimeSpan.FromSeconds(newValue); } catch { }
                }

                // The video is muted whenever a replacement audio track or an audio shift is set.
                // Only with a replacement track is _fallbackMediaPlayer repositioned here.
                VideoPlayer.IsMuted = (_replacedAudioPath != null || _audioShiftMs != 0);
                if (_replacedAudioPath != null)
                {
                    SetFallbackAudioPosition(newValue);
                }
            }
            else if (_isFallbackPreviewMode)
            {
                SetFallbackAudioPosition(newValue);
                // While dragging, the frame fetch is not immediate. A single immediate fetch
                // happens on mouse-up.
                if (!_isPlaying) _ = FetchFallbackSingleFrameAsync(newValue, immediate: !_isUserDraggingSlider);
            }

            TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(newValue));
            UpdateKeyframeDisplay(newValue);
        }

        /// <summary>
        /// Positions the separate audio player. It does nothing when the fallback has no audio, and
        /// errors are ignored.
        /// </summary>
        private void SetFallbackAudioPosition(double positionSec)
        {
            if (!_fallbackHasAudio) return;
            try
            {
                if (_audioShiftMs != 0)
                {
                    // The shift is subtracted from the video time. A +500 ms shift at 10 s puts
                    // the audio at 9.5 s. Before 0.5 s the result is negative and is clamped to 0.
                    double targetAudioSec = positionSec - (_audioShiftMs / 1000.0);
                    _fallbackMediaPlayer.Position = TimeSpan.FromSeconds(Math.Max(0, targetAudioSec));
                }
                else
                {
                    _fallbackMediaPlayer.Position = TimeSpan.FromSeconds(Math.Max(0, positionSec));
                }
            }
            catch { }
        }

        /// <summary>
        /// Synchronous seek used by the slider, jumps and mouse-up. resetCooldown is true by
        /// default, which clears the pending skip state; callers pass false to keep it.
        /// Concatenated timelines are handled first, then the MPEG start case, then each backend.
        /// </summary>
        private void SeekToTimelineSeconds(double totalSeconds, bool resumePlaying, bool resetCooldown = true)
        {
            if (resetCooldown)
            {
                _skipCooldownTicks = 0;
                _skipTargetSeconds = null;
            }

            if (IsConcatTimelineActive && TryResolveConcatPosition(totalSeconds, out int index, out double local))
            {
                if (_useMpvMode)
                {
                    if (_player == null) return;
                    if (index != _concatActiveIndex)
                    {
                        // In mpv mode a seek into a different file is delegated to the async path,
                        // which performs the file switch.
                        _ = SeekToTimelineSecondsAsync(totalSeconds, resumePlaying);
                        return;
                    }
                    _player.SeekExact(local);
                    if (resumePlaying) _player.Play();
                    return;
                }

                if (_isFallbackPreviewMode)
                {
                    if (index != _concatActiveIndex)
                    {
                        SwitchConcatPreviewFile(index, local, resumePlaying: resumePlaying);
                    }
                    
                    if (_isPlaying)
                    {
                        StartFallbackPlaybackStream(totalSeconds);
                    }
                    else
                    {
                        _ = FetchFallbackSingleFrameAsync(totalSeconds, immediate: true);
                    }
                    return;
                }

                // VideoPlayer cannot be positioned across a file switch. The target is therefore
                // parked in _concatPendingSeekTotal, to be applied after the switch.
                if (IsConcatFileBoundary(totalSeconds, index))
                {
                    SwitchConcatPreviewFile(index, local, resumePlaying: resumePlaying);
                    _concatPendingSeekTotal = totalSeconds;
                    return;
                }

                if (_concatSwitching || _concatPendingSeekTotal.HasValue)
                {
                    _concatPendingSeekTotal = totalSeconds;
                    return;
                }

                try { VideoPlayer.Position = TimeSpan.FromSeconds(local); } catch { }
                if (resumePlaying)
                {
                    try { VideoPlayer.Play(); } catch { }
                }
                return;
            }

            // MPEG形式端の Position=ZERO 固定バグ回避
            if (totalSeconds <= 0.05 && IsMpegContainerExtension(Path.GetExtension(_currentVideoPath ?? "").ToLowerInvariant()))
            {
                ResetPlaybackToBeginning(resumePlaying);
                return;
            }

            if (_useMpvMode)
            {
                if (_player == null) return;
                _player.SeekExact(totalSeconds);
                if (resumePlaying) _player.Play();
                return;
            }

            // A single-file fallback preview is not positioned here. JumpToSeconds and the slider
            // handlers fetch frames or restart the stream themselves.
            if (_isFallbackPreviewMode)
            {
                return;
            }

            try { VideoPlayer.Position = TimeSpan.FromSeconds(totalSeconds); } catch { }
            VideoPlayer.IsMuted = (_replacedAudioPath != null || _audioShiftMs != 0);
            if (_replacedAudioPath != null)
            {
                SetFallbackAudioPosition(totalSeconds);
            }

            // When resuming, the replacement audio player is started alongside the video, and
            // _isShiftAudioPlaying is set when that start does not throw.
            if (resumePlaying)
            {
                try { VideoPlayer.Play(); } catch { }
                if (_replacedAudioPath != null)
                {
                    try
                    {
                        _fallbackMediaPlayer.Play();
                        _isShiftAudioPlaying = true;
                    }
                    catch { }
                }
            }
        }
    }
}
