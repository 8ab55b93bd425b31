/*
 * Dialog that previews brightness, contrast, saturation and gamma adjustments on one video frame,
 * which ffmpeg extracts as a JPEG at the timeline position after applying the caller's rotation
 * and crop filters. Slider moves, committed text, timeline seeks and the compare checkbox all call
 * RequestPreviewUpdate, which restarts a 70 ms debounce timer; its tick starts UpdatePreviewAsync,
 * which cancels the previous extraction and runs a new one on a worker thread. The four private
 * value fields are the single source for sliders, text boxes, preview and result. OK copies them
 * to the Result properties.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace FFmpegGUI_Cutter
{
    public partial class ColorPreviewWindow : Window
    {
        private readonly string _videoPath;
        private readonly string _ffmpegPath;
        private double _currentSeconds;
        private readonly double _durationSeconds;
        /// <summary>
        /// Filter strings from the caller, placed ahead of scaling and colour filters; empty or
        /// null means no filter.
        /// </summary>
        private readonly string _rotationFilter;
        private readonly string _cropFilter;

        /// <summary>
        /// Working adjustment values, each held in -100..100; the preview and the OK result read
        /// these, not the slider positions.
        /// </summary>
        private int _brightness;
        private int _contrast;
        private int _saturation;
        private int _gamma;

        /// <summary>
        /// True only while UpdateAllTextBoxes writes the text boxes, so the commit and slider
        /// handlers ignore that interval.
        /// </summary>
        private bool _isInternalTextUpdating;

        /// <summary>
        /// Source for the newest extraction; replacing it cancels the previous one, which kills
        /// that ffmpeg process.
        /// </summary>
        private CancellationTokenSource? _previewCts;
        private readonly DispatcherTimer _previewDebounceTimer;

        public int ResultBrightness { get; private set; }
        public int ResultContrast { get; private set; }
        public int ResultSaturation { get; private set; }
        public int ResultGamma { get; private set; }

        public ColorPreviewWindow(
            string videoPath,
            string ffmpegPath,
            double currentSeconds,
            double durationSeconds,
            string rotationFilter,
            string cropFilter,
            int brightness = 0,
            int contrast = 0,
            int saturation = 0,
            int gamma = 0)
        {
            InitializeComponent();
            _videoPath = videoPath;
            _ffmpegPath = ffmpegPath ?? "ffmpeg.exe";
            // A floor of 0.1 s keeps the timeline range non-empty, e.g. a duration of 0 gives a
            // 0..0.1 slider.
            _durationSeconds = Math.Max(0.1, durationSeconds);
            _currentSeconds = Math.Clamp(currentSeconds, 0, _durationSeconds);
            _rotationFilter = rotationFilter ?? "";
            _cropFilter = cropFilter ?? "";

            _brightness = Math.Clamp(brightness, -100, 100);
            _contrast = Math.Clamp(contrast, -100, 100);
            _saturation = Math.Clamp(saturation, -100, 100);
            _gamma = Math.Clamp(gamma, -100, 100);

            // UI初期化
            SliderTimeline.Maximum = _durationSeconds;
            // These setters run before Loaded, so the ValueChanged handlers return at their
            // IsLoaded check; that also matters because the debounce timer is created only further
            // down.
            SliderTimeline.Value = _currentSeconds;
            UpdateTimeCodeDisplay();

            SliderBrightness.Value = _brightness;
            SliderContrast.Value = _contrast;
            SliderSaturation.Value = _saturation;
            SliderGamma.Value = _gamma;
            UpdateAllTextBoxes();

            // タイマー初期化
            _previewDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(70)
            };
            _previewDebounceTimer.Tick += PreviewDebounceTimer_Tick;

            // 最初のロードで画像抽出（ダイアログ表示後に発動）
            Loaded += (s, e) => RequestPreviewUpdate();
        }

        /// <summary>
        /// Clicking anywhere outside the focused text box clears keyboard focus, which raises
        /// LostFocus and commits the typed value.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.FocusedElement is TextBox tb)
            {
                if (e.OriginalSource is DependencyObject source && !IsDescendantOf(source, tb))
                {
                    Keyboard.ClearFocus();
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree, or the logical tree for non-visual elements such as text runs,
        /// until it meets the target or runs out of parents.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject source, DependencyObject target)
        {
            while (source != null)
            {
                if (source == target) return true;
                source = source is Visual
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

        private void UpdateTimeCodeDisplay()
        {
            string current = FormatTime(TimeSpan.FromSeconds(_currentSeconds));
            string total = FormatTime(TimeSpan.FromSeconds(_durationSeconds));
            TxtTimeCode.Text = $"{current} / {total}";
        }

        private static string FormatTime(TimeSpan t)
        {
            // Hours come from TotalHours so spans over a day are not wrapped, e.g. 90061 s shows
            // as 25:01:01; fractional seconds are dropped.
            return $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
        }

        private void UpdateAllTextBoxes()
        {
            // The finally block resets the flag even if a text write throws, so the handlers are
            // not left ignoring input.
            _isInternalTextUpdating = true;
            try
            {
                TbxBrightness.Text = _brightness.ToString(CultureInfo.InvariantCulture);
                TbxContrast.Text = _contrast.ToString(CultureInfo.InvariantCulture);
                TbxSaturation.Text = _saturation.ToString(CultureInfo.InvariantCulture);
                TbxGamma.Text = _gamma.ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                _isInternalTextUpdating = false;
            }
        }

        // ---------------------------------------------------------
        // スライダー制御イベント
        // ---------------------------------------------------------
        private void SliderTimeline_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded) return;
            _currentSeconds = Math.Clamp(SliderTimeline.Value, 0, _durationSeconds);
            UpdateTimeCodeDisplay();
            RequestPreviewUpdate();
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded || _isInternalTextUpdating) return;

            // Slider positions are rounded to whole numbers before being stored, e.g. 12.6 becomes
            // 13.
            if (sender == SliderBrightness) _brightness = Math.Clamp((int)Math.Round(SliderBrightness.Value), -100, 100);
            else if (sender == SliderContrast) _contrast = Math.Clamp((int)Math.Round(SliderContrast.Value), -100, 100);
            else if (sender == SliderSaturation) _saturation = Math.Clamp((int)Math.Round(SliderSaturation.Value), -100, 100);
            else if (sender == SliderGamma) _gamma = Math.Clamp((int)Math.Round(SliderGamma.Value), -100, 100);

            // Refreshes all four boxes from the fields, which also replaces any uncommitted text
            // typed in the other boxes.
            UpdateAllTextBoxes();
            RequestPreviewUpdate();
        }

        private void ChkCompareOriginal_Changed(object sender, RoutedEventArgs e)
        {
            RequestPreviewUpdate();
        }

        // ---------------------------------------------------------
        // テキストボックス直接入力 (Enterキー入力 / フォーカス外れ)
        // ---------------------------------------------------------
        private void ValueTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb)
                {
                    CommitTextBoxValue(tb);
                }
                // Enter is marked handled after the commit so it goes no further up the element
                // tree.
                e.Handled = true;
            }
        }

        private void ValueTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                CommitTextBoxValue(tb);
            }
        }

        private void CommitTextBoxValue(TextBox tb)
        {
            if (_isInternalTextUpdating) return;

            // Percent and plus signs are removed before parsing, so "+25%" gives 25, and
            // out-of-range values clamp, e.g. 150 becomes 100. Text that fails to parse changes no
            // field and is overwritten with the stored value by the refresh below.
            if (int.TryParse(tb.Text.Replace("%", "").Replace("+", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int val))
            {
                val = Math.Clamp(val, -100, 100);

                if (tb == TbxBrightness) { _brightness = val; SliderBrightness.Value = val; }
                else if (tb == TbxContrast) { _contrast = val; SliderContrast.Value = val; }
                else if (tb == TbxSaturation) { _saturation = val; SliderSaturation.Value = val; }
                else if (tb == TbxGamma) { _gamma = val; SliderGamma.Value = val; }
            }

            UpdateAllTextBoxes();
            RequestPreviewUpdate();
        }

        private void NumberInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only digits and sign characters may be typed; pasted text does not raise this event
            // and a sign in the middle still passes, so the commit step still parses and clamps.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9\\-\\+]+$");
        }

        // ---------------------------------------------------------
        // プレビュー生成ロジック (非同期・自動キャンセル対応)
        // ---------------------------------------------------------
        private void RequestPreviewUpdate()
        {
            // Stop then Start restarts the 70 ms interval, so a burst of changes leads to one
            // extraction 70 ms after the last change.
            _previewDebounceTimer.Stop();
            _previewDebounceTimer.Start();
        }

        private void PreviewDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer makes it fire once per burst; the returned task is discarded
            // because UpdatePreviewAsync catches its own exceptions.
            _previewDebounceTimer.Stop();
            _ = UpdatePreviewAsync();
        }

        private async Task UpdatePreviewAsync()
        {
            // Cancelling the previous source runs its registration, which kills that ffmpeg
            // process and ends its read loop.
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = new CancellationTokenSource();
            var token = _previewCts.Token;

            var filters = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(_rotationFilter)) filters.Add(_rotationFilter);
            if (!string.IsNullOrWhiteSpace(_cropFilter)) filters.Add(_cropFilter);
            
            // Scaling to 854 pixels wide with an even height that keeps the aspect ratio follows
            // rotation and crop, so it sizes the framed image, e.g. 1920x1080 becomes 854x480;
            // colour filters come last.
            filters.Add("scale=854:-2:flags=fast_bilinear");

            // In compare mode the colour filter is left out, so the frame shows only rotation,
            // crop and scaling.
            if (ChkCompareOriginal.IsChecked != true)
            {
                string colorFilter = VideoTranscode.BuildColorFilter(new VideoScreenSettings
                {
                    Brightness = _brightness,
                    Contrast = _contrast,
                    Saturation = _saturation,
                    Gamma = _gamma
                });
                // A blank colour filter adds nothing, leaving the chain valid.
                if (!string.IsNullOrWhiteSpace(colorFilter)) filters.Add(colorFilter);
            }

            string combinedFilter = string.Join(",", filters);
            // The overlay stays visible until the newest request finishes.
            TxtLoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                // Extraction runs on a worker thread and returns a frozen bitmap, which is what
                // lets it be assigned to the image back on the UI thread.
                var bitmap = await Task.Run(() => ExtractFrameInternal(_ffmpegPath, _videoPath, _currentSeconds, combinedFilter, token), token);
                // A request that was superseded while running never replaces the image, so an
                // older frame cannot overwrite a newer one.
                if (bitmap != null && !token.IsCancellationRequested)
                {
                    ImgPreview.Source = bitmap;
                }
            }
            catch (OperationCanceledException)
            {
                // キャンセルされた場合は正常終了
            }
            catch
            {
                // エラー発生時
            }
            finally
            {
                // Only the newest request hides the overlay; a cancelled one leaves it for the
                // request that replaced it.
                if (!token.IsCancellationRequested)
                {
                    TxtLoadingOverlay.Visibility = Visibility.Collapsed;
                }
            }
        }

        private static BitmapSource? ExtractFrameInternal(
            string ffmpegPath,
            string videoPath,
            double seconds,
            string vfFilter,
            CancellationToken token)
        {
            // Seek time with three decimals in invariant culture, e.g. 12.5 becomes "12.500";
            // placed before -i, it seeks the input.
            string ss = seconds.ToString("F3", CultureInfo.InvariantCulture);

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each argument separately, so paths and filter strings containing
            // spaces need no quoting.
            foreach (var arg in new[] { "-ss", ss, "-i", videoPath ?? "" }) psi.ArgumentList.Add(arg);
            if (!string.IsNullOrWhiteSpace(vfFilter))
            {
                psi.ArgumentList.Add("-vf");
                psi.ArgumentList.Add(vfFilter);
            }
            // Drops audio, subtitle and data streams and writes a single video frame as MJPEG to
            // standard output.
            foreach (var arg in new[] { "-an", "-sn", "-dn", "-frames:v", "1", "-c:v", "mjpeg", "-q:v", "4", "-f", "image2pipe", "pipe:1" }) psi.ArgumentList.Add(arg);

            using var process = new Process { StartInfo = psi };
            try
            {
                if (!process.Start()) return null;
                // The banner, stream info and progress on stderr are drained, so a full error
                // pipe cannot block the converter before it writes the frame.
                process.BeginErrorReadLine();

                // Cancellation kills the process, which closes its output and unblocks the
                // blocking Read below.
                using var reg = token.Register(() => {
                    try { if (!process.HasExited) process.Kill(); } catch { }
                });

                using var ms = new MemoryStream();
                var stream = process.StandardOutput.BaseStream;
                byte[] buffer = new byte[16384];
                
                bool foundEof = false;
                while (!token.IsCancellationRequested)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    // Zero bytes means ffmpeg closed its output, whether after writing or on
                    // failure; whatever arrived is decoded below.
                    if (read == 0) break;
                    ms.Write(buffer, 0, read);

                    // Only the newly read bytes plus the one before them are scanned for the JPEG
                    // end-of-image marker, so a marker split across two reads is still found, e.g.
                    // with 100 bytes held and 50 read the scan starts at index 99. The stream is
                    // then cut right after the marker.
                    if (ms.Length >= 2)
                    {
                        var msBuffer = ms.GetBuffer();
                        int msLen = (int)ms.Length;
                        for (int i = Math.Max(0, msLen - read - 1); i < msLen - 1; i++)
                        {
                            if (msBuffer[i] == 0xFF && msBuffer[i + 1] == 0xD9)
                            {
                                foundEof = true;
                                ms.SetLength(i + 2);
                                break;
                            }
                        }
                    }
                    
                    if (foundEof) break;
                }

                // Empty output yields null, which leaves the previous preview on screen.
                if (token.IsCancellationRequested || ms.Length == 0) return null;

                ms.Position = 0;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes everything during EndInit, so the memory stream can be disposed
                // when the method returns, and Freeze makes the bitmap usable from the UI thread.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                // Any failure, such as a missing executable or bytes that do not decode, yields
                // null instead of an exception.
                return null;
            }
            finally
            {
                // Kills ffmpeg if it is still running, as it may be after the marker was found or
                // on an early return, so no process outlives the extraction.
                try { if (!process.HasExited) process.Kill(); } catch { }
            }
        }

        // ---------------------------------------------------------
        // ボタンアクション
        // ---------------------------------------------------------
        private void BtnResetColor_Click(object sender, RoutedEventArgs e)
        {
            // Each slider change also fires Slider_ValueChanged and requests a preview, but the
            // debounce collapses these into one extraction.
            SliderBrightness.Value = 0;
            SliderContrast.Value = 0;
            SliderSaturation.Value = 0;
            SliderGamma.Value = 0;
            _brightness = 0;
            _contrast = 0;
            _saturation = 0;
            _gamma = 0;
            UpdateAllTextBoxes();
            RequestPreviewUpdate();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Only OK copies the working values; after Cancel the Result properties stay at 0.
            ResultBrightness = _brightness;
            ResultContrast = _contrast;
            ResultSaturation = _saturation;
            ResultGamma = _gamma;
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timer and cancelling the running extraction kills its ffmpeg process
            // and keeps a late result from being assigned to the closed window.
            _previewDebounceTimer.Stop();
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            base.OnClosed(e);
        }
    }
}
