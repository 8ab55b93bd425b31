/*
 * Covers the main window's construction and shutdown, the options menu, file opening, edit-mode
 * switching and the playback loop. Playback uses one of three engines, checked in this order: the
 * mpv player if it was created on Loaded, the ffmpeg frame stream when _isFallbackPreviewMode is
 * set, and otherwise the WPF MediaElement, with a separate MediaPlayer for shifted or replaced
 * audio. PlayVideo and PauseVideo start and stop a 30 ms timer. On each tick it reads the active
 * engine's position, adds the offset of the joined file being played, skips deleted ranges, moves
 * to the next joined file, detects the end and then moves the slider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Deleted ranges in timeline seconds; FindDeleteRangeAt checks the playhead against them
        /// on every tick.
        /// </summary>
        private List<(double Start, double End)> _deletedRanges = new();
        private readonly Stack<(double Start, double End)> _cutUndoStack = new();
        private List<double> _keyframeList = new();
        /// <summary>
        /// Default rate, used until another value is set; StepFrame and GetTargetFps treat a
        /// non-positive rate as 30, and IsAtMediaEnd raises it to at least 1.
        /// </summary>
        private double _frameRate = 30;
        /// <summary>
        /// Silent spans found by StartSilenceDetectionAsync, in seconds of the current file.
        /// </summary>
        private readonly List<(double StartSec, double EndSec)> _silenceRanges = new();
        private double _timelineZoom = 1.0;

        /// <summary>
        /// Separate player for shifted or replaced audio; its volume follows the volume slider.
        /// </summary>
        private readonly MediaPlayer _fallbackMediaPlayer = new();
        /// <summary>
        /// Last frame drawn by the ffmpeg stream and its time; in fallback mode the timer takes the
        /// playhead from these instead of reading a player.
        /// </summary>
        private BitmapSource? _fallbackLastRenderedFrame;
        private double _fallbackLastRenderedSeconds;
        /// <summary>
        /// Frame bitmaps keyed by frame number, with an order list beside them; both are shared
        /// under _cacheLock.
        /// </summary>
        private readonly Dictionary<long, BitmapSource> _frameCache = new();
        private readonly LinkedList<long> _frameCacheOrder = new();
        private readonly object _cacheLock = new();
        private long _lastDisplayedFrameNum = -1;
        private long _lastDisplayedTotalFrameNum = -1;

        private string _selectedAudioBitrate = "auto";
        private double _audioVolumeRatio = 100.0;

        /// <summary>
        /// Parallel lists with one entry per joined file: path, duration and start offset on the
        /// combined timeline; _concatActiveIndex is the file loaded in the preview, or -1.
        /// </summary>
        private readonly List<string> _concatFiles = new();
        private readonly List<double> _concatDurations = new();
        private readonly List<double> _concatOffsets = new();
        private int _concatActiveIndex = -1;

        private bool IsConcatTimelineActive => _editMode == EditMode.Concat && _concatFiles.Count > 0;
        /// <summary>
        /// Turns a player's local position into timeline seconds, e.g. with the second file at
        /// offset 10, a local 3 s becomes 13 s; it is 0 outside concat mode or when the index is
        /// out of range.
        /// </summary>
        private double ActiveConcatOffset =>
            IsConcatTimelineActive && _concatActiveIndex >= 0 && _concatActiveIndex < _concatOffsets.Count ? _concatOffsets[_concatActiveIndex] : 0;

        /// <summary>
        /// Read from the menu check state; before BuildOptionsMenu runs, the items are null and
        /// each option reads as false.
        /// </summary>
        private bool OptionShowKeyframes => _mnuShowKeyframes?.IsChecked == true;
        private bool OptionSnapKeyframe => _mnuSnapKeyframe?.IsChecked == true;
        private bool OptionAutoSelectKeyframe => _mnuAutoSelectKeyframe?.IsChecked == true;
        private bool OptionShowSilence => _mnuShowSilence?.IsChecked == true;

        private static string? GetToolPath(string exeName) => FFmpegToolHelper.GetToolPath(exeName);

        public MainWindow()
        {
            InitializeComponent();

            // Set while saved settings are pushed into the controls and the menu is built, then
            // cleared.
            _isInitializingSettings = true;
            Settings.Load();
            // The saved volume is the slider value on a 0–1 scale, clamped in case the stored
            // value falls outside it.
            SliderVolume.Value = Math.Clamp(Settings.Volume, 0, 1);
            // Saved bounds are applied only when all four values exist; otherwise the default
            // startup location stays.
            if (Settings.WindowWidth is double w && Settings.WindowHeight is double h && Settings.WindowLeft is double l && Settings.WindowTop is double t)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = l;
                Top = t;
                Width = w;
                Height = h;
            }
            BuildOptionsMenu();
            RefreshVideoFormatItems();
            _isInitializingSettings = false;

            // Render priority, so position updates run ahead of lower-priority work between
            // frames.
            _playbackTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(30) };
            _playbackTimer.Tick += PlaybackTimer_Tick;
            _fallbackMediaPlayer.MediaOpened += FallbackMediaPlayer_MediaOpened;

            // mpv は子ウィンドウに描画するため、ホストはウィンドウ表示後にハンドルを持つ
            _mpvHost = new MpvHwndHost { Visibility = Visibility.Collapsed };
            // The host starts collapsed; MainWindow_Loaded only creates the player if the host has
            // a window handle by then.
            MpvHostBorder.Child = _mpvHost;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;

            // Every session starts in video mode with the empty-state prompt.
            ResetToInitialState("ファイルを開くか、ここにドラッグ＆ドロップしてください。", EditMode.Video);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a host handle no player is created, and playback uses the other engines.
            if (_mpvHost == null || _mpvHost.Hwnd == IntPtr.Zero) return;
            try
            {
                _player = new DirectMpvPlayer(_mpvHost.Hwnd, VideoSettingsWindow.TestPreviewPlaybackDialog.FindMpvDllFolder());
                // The 0–1 slider maps onto mpv's 0–150 range, e.g. 0.5 becomes 75.
                _player.SetVolume(SliderVolume.Value * 150.0);
                _useMpvMode = true;
            }
            catch (Exception ex)
            {
                // libmpv が無い場合は MediaElement / ffmpeg フレームのプレビューで動作する
                App.DiagWrite("mpv unavailable: " + ex.Message);
                _player = null;
                _useMpvMode = false;
            }
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // RestoreBounds is used when the window is maximized or minimized, so the normal-state
            // size is what gets saved.
            var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            Settings.WindowLeft = bounds.Left;
            Settings.WindowTop = bounds.Top;
            Settings.WindowWidth = bounds.Width;
            Settings.WindowHeight = bounds.Height;
            Settings.Volume = SliderVolume.Value;
            Settings.Save();

            // The timer is stopped first so that no tick touches an engine being torn down; each
            // cancel and stop is wrapped so one failure does not block the rest of shutdown.
            _playbackTimer.Stop();
            _isPlaying = false;
            try { _fileLoadCts?.Cancel(); } catch { }
            try { _silenceDetectCts?.Cancel(); } catch { }
            try { _audioExtractCts?.Cancel(); } catch { }
            try { _gpuScanCts?.Cancel(); } catch { }
            StopFallbackPlaybackStream();
            CancelSingleFrameAndPrefetch();
            CleanupFallbackAudio();
            try { VideoPlayer.Stop(); } catch { }
            // The mpv player is disposed last, after the other engines and background tasks have
            // been told to stop.
            try { _player?.Dispose(); } catch { }
            _player = null;
            _useMpvMode = false;
        }

        // ================================================================
        // オプションメニュー
        // ================================================================
        private void BuildOptionsMenu()
        {
            // Local helper for checkable items; when a save callback is given, each click stores
            // the new state and writes the settings file.
            MenuItem Toggle(string header, bool isChecked, Action<bool>? save)
            {
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
                if (save != null)
                    item.Click += (s, e) => { save(item.IsChecked); Settings.Save(); };
                return item;
            }

            _mnuShowKeyframes = Toggle("キーフレームを表示", Settings.ShowKeyframes, v => { Settings.ShowKeyframes = v; DrawKeyframeTicks(); });
            _mnuSnapKeyframe = Toggle("シーク時にキーフレームへ吸着", Settings.SnapKeyframe, v => Settings.SnapKeyframe = v);
            _mnuAutoSelectKeyframe = Toggle("開始点・終了点を最寄りのキーフレームに合わせる", Settings.AutoSelectKeyframe, v => Settings.AutoSelectKeyframe = v);
            // Not persisted: it starts unchecked every run and reacts through its Checked and
            // Unchecked events instead of a save callback.
            _mnuShowSilence = Toggle("無音区間を表示（音声編集）", false, null);
            _mnuShowSilence.Checked += MnuShowSilence_Changed;
            _mnuShowSilence.Unchecked += MnuShowSilence_Changed;
            _mnuShowWarnings = Toggle("注意・警告メッセージを表示", Settings.ShowWarnings, v => Settings.ShowWarnings = v);
            _mnuGpuScan = new MenuItem();
            _mnuGpuScan.Click += MnuGpuScan_Click;
            UpdateGpuScanMenuHeader();
            _mnuProperties = new MenuItem { Header = "プロパティ（ファイル情報）" };
            _mnuProperties.Click += BtnProperties_Click;
            _mnuClearFiles = new MenuItem { Header = "ファイルをクリア" };
            _mnuClearFiles.Click += BtnClearFiles_Click;

            _optionsMenu = new ContextMenu();
            foreach (var item in new Control[] { _mnuShowKeyframes, _mnuSnapKeyframe, _mnuAutoSelectKeyframe, _mnuShowSilence, _mnuShowWarnings,
                                                 new Separator(), _mnuGpuScan, _mnuProperties, new Separator(), _mnuClearFiles })
                _optionsMenu.Items.Add(item);
            // Records when the menu closed so that BtnOptions_Click can ignore the click that
            // closed it.
            _optionsMenu.Closed += (s, e) => _optionsMenuClosedTimestamp = Stopwatch.GetTimestamp();
        }

        private void BtnOptions_Click(object sender, RoutedEventArgs e)
        {
            if (_optionsMenu == null) return;
            // The click that closed the menu also reaches this button; within 300 ms of closing it is
            // taken as that click, so the menu does not open again at once.
            if ((Stopwatch.GetTimestamp() - _optionsMenuClosedTimestamp) * 1000.0 / Stopwatch.Frequency < 300) return;
            // The menu opens below the Options button that was clicked.
            _optionsMenu.PlacementTarget = (UIElement)sender;
            _optionsMenu.Placement = PlacementMode.Bottom;
            _optionsMenu.IsOpen = true;
        }

        // ================================================================
        // ファイルを開く（ボタン・ドラッグ＆ドロップ）
        // ================================================================
        private async void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            // The mode is read from the combo box again so that the dialog title, multiselect and
            // filter match the current choice.
            SyncEditModeFromComboBox();
            var dialog = new OpenFileDialog
            {
                Title = _editMode == EditMode.Concat ? "結合する動画を選択してください" : "ファイルを選択してください",
                Multiselect = _editMode == EditMode.Concat,
                Filter = _editMode == EditMode.Audio
                    ? "メディアファイル|*.mp3;*.m4a;*.wav;*.flac;*.aac;*.ogg;*.opus;*.ac3;*.wma;*.mka;*.mp4;*.mkv;*.ts|すべてのファイル (*.*)|*.*"
                    : "動画ファイル|*.mp4;*.mkv;*.webm;*.mov;*.avi;*.ts;*.m2ts;*.mts;*.mpg;*.mpeg;*.vob;*.wmv;*.asf;*.flv;*.m4v|すべてのファイル (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != true) return;
            await OpenFilesAsync(dialog.FileNames);
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            // Only file-drop data arriving as a string array is handled; other drops are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                await OpenFilesAsync(files);
        }

        private async Task OpenFilesAsync(string[] files)
        {
            // An empty list is ignored; outside concat mode only the first file is opened.
            if (files.Length == 0) return;
            SyncEditModeFromComboBox();
            if (_editMode == EditMode.Concat)
                await AddConcatFilesAsync(files);
            else
                await LoadVideoFileAsync(files[0]);
        }

        // ================================================================
        // 編集モード
        // ================================================================
        private void SyncEditModeFromComboBox()
        {
            if (CmbEditMode == null) return;
            // Index 1 means audio and 2 means concat; any other index, including -1, means video.
            _editMode = CmbEditMode.SelectedIndex switch
            {
                1 => EditMode.Audio,
                2 => EditMode.Concat,
                _ => EditMode.Video
            };
        }

        private void CmbEditMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _isInternalModeChanging marks selection changes made by code, and the null check
            // covers events raised while InitializeComponent is still building the named elements.
            if (_isInternalModeChanging || TxtStatus == null) return;
            var previous = _editMode;
            SyncEditModeFromComboBox();
            // Re-selecting the same mode keeps the loaded input.
            if (previous == _editMode) return;
            // モードごとに読み込み方法が異なるため、入力を破棄して切り替える
            ResetToInitialState($"「{GetModeDisplayName(_editMode)}」モードに切り替えました。", _editMode);
        }

        private void ApplyEditModeUI()
        {
            bool isAudio = _editMode == EditMode.Audio;
            bool isConcat = _editMode == EditMode.Concat;
            BtnOpenFile.Content = isConcat ? "➕ 動画を追加" : "📂 ファイルを開く";
            BtnExecuteCut.Content = isConcat ? "💾 結合して保存" : "💾 保存";
            TxtKeyframeCount.Visibility = isAudio ? Visibility.Collapsed : Visibility.Visible;
            UpdateVideoEncodeControlsEnabledState();
            UpdateSilenceOverlays();
            UpdateAudioReplaceUI();
        }

        private static string GetModeDisplayName(EditMode mode) => mode switch
        {
            EditMode.Audio => "音声編集",
            EditMode.Concat => "動画結合",
            _ => "動画編集"
        };

        private void UpdateConcatFileDisplay()
        {
            // With no joined files the status text is left as it is.
            if (_concatFiles.Count == 0) return;
            TxtStatus.Text = $"結合モード: {_concatFiles.Count} 本（合計 {FormatTime(TimeSpan.FromSeconds(_durationSeconds))}）／ " +
                             string.Join(" → ", _concatFiles.Select(Path.GetFileName));
        }

        // ================================================================
        // 再生
        // ================================================================
        private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaying) PauseVideo();
            else PlayVideo();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Stop is a pause followed by a seek to the start; it does nothing without a file.
            if (string.IsNullOrEmpty(_currentVideoPath)) return;
            PauseVideo();
            SeekTo(0);
            EnsurePlayheadVisible();
        }

        private void PlayVideo()
        {
            // Needs a loaded file with a positive duration.
            if (string.IsNullOrEmpty(_currentVideoPath) || _durationSeconds <= 0) return;

            // 終端で再生を押した場合は先頭から再生する
            if (IsAtMediaEnd(SliderTimeline.Value)) SeekTo(0);
            // Read after the possible seek to 0, so a restart begins at the first frame.
            double position = SliderTimeline.Value;

            _isPlaying = true;
            // A skip still pending from earlier playback is dropped so that it cannot hold back
            // the first ticks.
            _skipTargetSeconds = null;
            _skipCooldownTicks = 0;
            BtnPlayPause.Content = "⏸ 一時停止";

            // Engine order: mpv if present, then the ffmpeg frame stream, then the MediaElement.
            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                _player.Play();
            }
            else if (_isFallbackPreviewMode)
            {
                // The timer waits for the first decoded frame before it moves the playhead.
                _fallbackLastRenderedFrame = null;
                StartFallbackPlaybackStream(position);
            }
            else
            {
                VideoPlayer.Play();
                // With the MediaElement, the separate audio player starts only when audio is
                // shifted or replaced.
                if (_replacedAudioPath != null || _audioShiftMs != 0) StartFallbackAudio(position);
            }
            // The timer starts after the engine so that its first tick reads a running player.
            _playbackTimer.Start();
        }

        private void PauseVideo()
        {
            _isPlaying = false;
            _playbackTimer.Stop();
            _skipTargetSeconds = null;
            _skipCooldownTicks = 0;
            BtnPlayPause.Content = "▶ 再生";

            // The mpv branch returns at once; the separate audio player is paused only on the
            // other two paths.
            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                _player.Pause();
                return;
            }

            if (_isFallbackPreviewMode)
            {
                // Stopping the stream ends frame delivery, so the preview image would otherwise
                // keep whatever frame came last.
                StopFallbackPlaybackStream();
                // 最後に描画したフレームをそのまま静止画として残す
                if (_fallbackLastRenderedFrame != null) ImgFallbackPreview.Source = _fallbackLastRenderedFrame;
            }
            else
            {
                try { VideoPlayer.Pause(); } catch { }
            }
            // The separate audio player is paused whether or not it was playing.
            try { _fallbackMediaPlayer.Pause(); } catch { }
            _isShiftAudioPlaying = false;
        }

        /// <summary>One frame at _frameRate, backward or forward, as a paused seek.</summary>
        private void StepFrame(bool forward)
        {
            if (string.IsNullOrEmpty(_currentVideoPath) || _durationSeconds <= 0) return;
            // Length of one frame, e.g. 25 fps gives 0.04 s; a non-positive rate counts as 30.
            double frame = 1.0 / (_frameRate > 0 ? _frameRate : 30.0);
            JumpToSeconds(SliderTimeline.Value + (forward ? frame : -frame));
        }

        /// <summary>ffmpeg フレーム再生のフレームレート。元の fps を上限 30 で使う。</summary>
        private double GetTargetFps() => Math.Clamp(_frameRate > 0 ? _frameRate : 30.0, 1.0, 30.0);

        /// <summary>
        /// The end counts as reached within one frame of the duration, e.g. 60 s at 30 fps gives
        /// 59.967 s or later; rates below 1 count as 1, which widens the window to the last second.
        /// </summary>
        private bool IsAtMediaEnd(double seconds) =>
            _durationSeconds > 0 && seconds >= _durationSeconds - 1.0 / Math.Max(1.0, _frameRate);

        /// <summary>
        /// Called when the ffmpeg frame stream reaches its end: on a concat timeline playback goes on
        /// with the next file, otherwise it stops at the end of the media.
        /// </summary>
        private Action PlaybackEngineGetEndCallback() => () =>
        {
            // A callback that arrives after the user paused is ignored.
            if (!_isPlaying) return;
            // Only when a later file exists; after the last joined file, playback ends normally.
            if (IsConcatTimelineActive && _concatActiveIndex >= 0 && _concatActiveIndex < _concatFiles.Count - 1)
            {
                // The target is the next file's start offset on the combined timeline.
                SeekToTimelineSeconds(_concatOffsets[_concatActiveIndex + 1], true);
                return;
            }
            OnMediaEnded();
        };

        private void OnMediaEnded()
        {
            // PauseVideo stops the timer first, so no tick can overwrite the end position set
            // below.
            PauseVideo();
            // The flag marks the slider change as coming from code rather than from the user.
            _isInternalSliderUpdate = true;
            SliderTimeline.Value = _durationSeconds;
            _isInternalSliderUpdate = false;
            TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(_durationSeconds));
            UpdateKeyframeDisplay(_durationSeconds);
            TxtStatus.Text = "再生が終了しました。";
        }

        private static BitmapSource? DecodeJpegBytes(byte[] jpegBytes)
        {
            try
            {
                using var ms = new MemoryStream(jpegBytes);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed on return; Freeze lets the bitmap be used from other threads, and
                // invalid data gives null.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        private void SliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The 0–1 slider value goes to all three outputs; only mpv needs it scaled, e.g. 0.8
            // becomes 120.
            double volume = e.NewValue;
            if (_player != null && _player.IsInitialized) _player.SetVolume(volume * 150.0);
            if (VideoPlayer != null) VideoPlayer.Volume = volume;
            _fallbackMediaPlayer.Volume = volume;
        }

        /// <summary>MediaElement の読み込み完了時、結合ファイル切り替え中に保留したシークを適用する。</summary>
        private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            // Acts only on the open that follows a switch between joined files.
            if (!_concatSwitching) return;
            _concatSwitching = false;
            // The pending seek is in total timeline seconds and is converted to a position inside
            // the resolved file; if it cannot be resolved, the file starts from its beginning.
            if (_concatPendingSeekTotal is double total && TryResolveConcatPosition(total, out _, out double local))
            {
                try { VideoPlayer.Position = TimeSpan.FromSeconds(local); } catch { }
            }
            _concatPendingSeekTotal = null;
            // Playback resumes or stays paused to match the state before the switch.
            if (_isPlaying) VideoPlayer.Play();
            else VideoPlayer.Pause();
        }

        private void PlaybackTimer_Tick(object? sender, EventArgs e)
        {
            // Ticks do nothing while paused, while the user drags the slider, or with no file
            // loaded.
            if (!_isPlaying || _isUserDraggingSlider || string.IsNullOrEmpty(_currentVideoPath)) return;

            double position;
            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                // mpv reports the position inside the loaded file, so the joined file's offset is
                // added.
                position = _player.Position + ActiveConcatOffset;
            }
            else if (_isFallbackPreviewMode)
            {
                // No frame has been drawn since playback started, so there is no position to show
                // yet.
                if (_fallbackLastRenderedFrame == null) return;
                position = _fallbackLastRenderedSeconds + ActiveConcatOffset;
            }
            else
            {
                // The MediaElement is opening the next joined file.
                if (_concatSwitching) return;
                position = VideoPlayer.Position.TotalSeconds + ActiveConcatOffset;
            }

            // 削除区間のスキップ：シーク先に到達するまで（最大数ティック）古い位置を無視する
            if (_skipCooldownTicks > 0)
            {
                // During the cooldown, readings more than 0.05 s short of the target are stale
                // readings from before the seek, e.g. target 42.0 and reading 41.9, and the tick
                // is skipped; once the cooldown runs out, any reading is accepted.
                _skipCooldownTicks--;
                if (_skipTargetSeconds is double target && position < target - 0.05) return;
                _skipTargetSeconds = null;
            }
            else if (FindDeleteRangeAt(position) is { } deleted)
            {
                // A deleted range that runs to the end of the media ends playback instead of
                // seeking.
                if (IsAtMediaEnd(deleted.End))
                {
                    OnMediaEnded();
                    return;
                }
                _skipTargetSeconds = deleted.End;
                // At 30 ms per tick, 15 ticks give the seek about 0.45 s to land.
                _skipCooldownTicks = 15;
                // With a single file in fallback mode, the frame stream is restarted at the range
                // end; other cases seek and keep the cooldown just set by passing resetCooldown
                // false.
                if (_isFallbackPreviewMode && !IsConcatTimelineActive)
                {
                    _fallbackLastRenderedFrame = null;
                    StartFallbackPlaybackStream(deleted.End);
                }
                else
                {
                    SeekToTimelineSeconds(deleted.End, true, resetCooldown: false);
                }
                // The slider jumps to the end of the range immediately, without waiting for the
                // engine.
                position = deleted.End;
            }
            else if (IsConcatTimelineActive && !_isFallbackPreviewMode &&
                     TryResolveConcatPosition(position + 1.0 / Math.Max(1.0, _frameRate), out int fileIndex, out _) &&
                     fileIndex > _concatActiveIndex && IsConcatFileBoundary(position, fileIndex))
            {
                // 結合タイムライン：ファイル末尾に達したら次のファイルを先頭から再生する
                SwitchConcatPreviewFile(fileIndex, 0, resumePlaying: true);
                // The branch condition looks one frame ahead, e.g. 1/30 s at 30 fps, to catch the
                // boundary before the file runs out; only the MediaElement gets an explicit Play
                // here.
                if (!_useMpvMode) VideoPlayer.Play();
                // The slider is placed at the new file's start on the combined timeline.
                position = _concatOffsets[fileIndex];
            }
            else if (IsAtMediaEnd(position) && !_isFallbackPreviewMode)
            {
                // Not checked in fallback mode, where the frame stream's end callback handles the
                // end of the media.
                OnMediaEnded();
                return;
            }

            _isInternalSliderUpdate = true;
            // Clamped so that a reading past the end cannot exceed the slider's range.
            SliderTimeline.Value = Math.Clamp(position, 0, SliderTimeline.Maximum);
            _isInternalSliderUpdate = false;
            TxtCurrentTime.Text = FormatTime(TimeSpan.FromSeconds(position));
            UpdateKeyframeDisplay(position);
            EnsurePlayheadVisible();
        }

        // ================================================================
        // 音声ずれ (ms)
        // ================================================================
        private void TxtAudioShift_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the value at once; losing focus applies it too.
            if (e.Key == Key.Enter) ApplyAudioShiftFromTextBox();
        }

        private void TxtAudioShift_LostFocus(object sender, RoutedEventArgs e) => ApplyAudioShiftFromTextBox();

        private void ApplyAudioShiftFromTextBox()
        {
            // Text that is not an invariant-culture integer is replaced by the current value; a
            // leading sign is accepted.
            if (!int.TryParse(TxtAudioShift.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ms))
            {
                TxtAudioShift.Text = _audioShiftMs.ToString(CultureInfo.InvariantCulture);
                return;
            }
            // An unchanged value leaves the engines as they are.
            if (ms == _audioShiftMs) return;
            _audioShiftMs = ms;

            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                // mpv takes seconds, e.g. 250 ms becomes 0.25.
                _player.SetAudioDelay(ms / 1000.0);
            }
            else if (!_isFallbackPreviewMode && !string.IsNullOrEmpty(_currentVideoPath))
            {
                // The shifted sound plays through the separate media player, so the video's own
                // sound is muted while a shift or a replaced track is in use.
                VideoPlayer.IsMuted = _audioShiftMs != 0 || _replacedAudioPath != null;
                ApplyReplacedAudioPlayback();
            }
            // The status is updated even when no file is loaded; the value is then used by the
            // next playback.
            TxtStatus.Text = $"音声のずれを {ms} ms に設定しました。";
        }
    }
}
