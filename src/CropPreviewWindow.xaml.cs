/*
 * Shows a still frame of a video, lets the user draw a crop rectangle over it, and returns that
 * rectangle as pixel margins. Frames come from running ffmpeg on a worker thread: it seeks, writes
 * one MJPEG image to stdout, and a newer request cancels the older one. Slider moves are debounced
 * by a timer. The crop is kept in canvas display units and rescaled whenever the canvas is
 * resized. Mouse handlers hit-test edges, corners and the interior to move or resize it,
 * optionally locked to the ratio chosen in the combo box. On OK, GetPixelCropValues turns it back
 * into video-pixel margins, using the resolution of the first decoded frame.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FFmpegGUI_Cutter
{
    public partial class CropPreviewWindow : Window
    {
        /// <summary>
        /// Set once in the constructor. Every frame request reuses them, and the rotation filter
        /// also decides which resolution the crop is measured against.
        /// </summary>
        private readonly string _videoPath;
        private readonly string _ffmpegPath;
        private readonly double _durationSeconds;
        private readonly string _rotationFilter;
        
        /// <summary>
        /// Stays false until the first frame decodes. Until then _origWidth/_origHeight hold the
        /// 1920×1080 defaults and layout and info updates return early.
        /// </summary>
        private bool _hasLoadedOriginalSize = false;
        /// <summary>
        /// Crop rectangle in canvas display units, not video pixels. Its top-left is (_cropX,
        /// _cropY). Every handler that changes it ends by calling RenderCropElements.
        /// </summary>
        private double _cropX = 0.0;
        private double _cropY = 0.0;
        private double _cropW = 100.0;
        private double _cropH = 100.0;
        private int _origWidth = 1920;
        private int _origHeight = 1080;
        
        /// <summary>
        /// Incoming margins in video pixels, already clamped to be non-negative. They are read only
        /// on the first layout pass, after which _isInitialCropApplied stays true.
        /// </summary>
        private int _initCropTop = 0;
        private int _initCropBottom = 0;
        private int _initCropLeft = 0;
        private int _initCropRight = 0;
        private bool _isInitialCropApplied = false;

        /// <summary>
        /// Set at the end of the constructor. Setting SliderSeek.Value there therefore does not
        /// update the time text or start the debounce timer; the first frame is requested from
        /// Loaded instead.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// Written only by BtnOk_Click on a successful OK. After Cancel, or an OK with no usable
        /// canvas, they stay 0.
        /// </summary>
        public int ResultCropTop { get; private set; }
        public int ResultCropBottom { get; private set; }
        public int ResultCropLeft { get; private set; }
        public int ResultCropRight { get; private set; }

        // ドラッグ移動・ズーム用の定数・変数
        private enum DragMode { None, Move, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
        /// <summary>
        /// Half-width, in display units, of the band around each crop edge that counts as grabbing
        /// that edge.
        /// </summary>
        private const double HitMargin = 12.0;
        private DragMode _currentDragMode = DragMode.None;
        /// <summary>
        /// Snapshot taken at mouse-down. Move and resize always work from this snapshot plus the
        /// total mouse offset, not from the last move, so small per-event errors never add up.
        /// </summary>
        private Point _dragStartMousePos;
        private double _startCropX;
        private double _startCropY;
        private double _startCropW;
        private double _startCropH;

        // スライダー連打時のデバウンス処理用
        private CancellationTokenSource? _decodeCts;
        /// <summary>
        /// Restarted on every slider change, so a frame is decoded only once the value has stayed
        /// put for 70 ms. _decodeCts belongs to the newest frame request; starting a new request
        /// cancels it.
        /// </summary>
        private readonly DispatcherTimer _seekDebounceTimer;
        private double _pendingSeekSeconds;

        public CropPreviewWindow(string videoPath, string ffmpegPath, double initialSeconds, double durationSeconds, 
            int cropTop = 0, int cropBottom = 0, int cropLeft = 0, int cropRight = 0, string rotationFilter = "")
        {
            InitializeComponent();

            _videoPath = videoPath;
            // A null ffmpeg path falls back to the helper's lookup and then to the bare file name,
            // which the OS then resolves.
            _ffmpegPath = ffmpegPath ?? FFmpegToolHelper.GetToolPath("ffmpeg.exe") ?? "ffmpeg.exe";
            // The 0.1 s floor keeps the slider range non-empty even when a zero or negative
            // duration is passed in.
            _durationSeconds = Math.Max(0.1, durationSeconds);
            _rotationFilter = rotationFilter ?? "";

            _initCropTop = Math.Max(0, cropTop);
            _initCropBottom = Math.Max(0, cropBottom);
            _initCropLeft = Math.Max(0, cropLeft);
            _initCropRight = Math.Max(0, cropRight);

            _seekDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(70)
            };
            _seekDebounceTimer.Tick += SeekDebounceTimer_Tick;

            // スライダーの初期化
            SliderSeek.Minimum = 0.0;
            SliderSeek.Maximum = _durationSeconds;
            // Out-of-range start times are pinned to the slider range; for example, 500 with a 120
            // s duration shows 120.
            double clampedInitial = Math.Clamp(initialSeconds, 0.0, _durationSeconds);
            SliderSeek.Value = clampedInitial;
            if (TxtCurrentTime != null)
                TxtCurrentTime.Text = FormatTime(clampedInitial);
            if (TxtTotalTime != null)
                TxtTotalTime.Text = FormatTime(_durationSeconds);

            _isInitialized = true;

            // The first frame is requested only once the window has loaded, so the preview grid
            // already has a real size when layout runs.
            this.Loaded += CropPreviewWindow_Loaded;
        }

        private async void CropPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RequestFrameAsync(SliderSeek.Value);
        }

        /// <summary>
        /// Shows hours, minutes, seconds and hundredths; the hundredths are cut off, not rounded.
        /// For example, 3725.678 s gives "01:02:05.67".
        /// </summary>
        private static string FormatTime(double seconds)
        {
            var ts = TimeSpan.FromSeconds(seconds);
            return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}.{(ts.Milliseconds / 10):D2}";
        }

        /// <summary>
        /// Selects the first combo item whose Tag string equals the given tag. If none matches, the
        /// current selection is left as it is.
        /// </summary>
        private void SelectAspectRatioTag(string tag)
        {
            foreach (var item in CmbAspectRatio.Items)
            {
                if (item is ComboBoxItem cbi && (string)cbi.Tag == tag)
                {
                    CmbAspectRatio.SelectedItem = cbi;
                    break;
                }
            }
        }

        /// <summary>
        /// The time label follows the slider at once, while the costly frame decode waits for the
        /// debounce timer. Only the latest value is kept in _pendingSeekSeconds.
        /// </summary>
        private void SliderSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized || TxtCurrentTime == null) return;

            TxtCurrentTime.Text = FormatTime(e.NewValue);
            _pendingSeekSeconds = e.NewValue;

            // Stop then Start resets the 70 ms countdown, so a steady stream of changes keeps
            // putting the decode off.
            _seekDebounceTimer?.Stop();
            _seekDebounceTimer?.Start();
        }

        /// <summary>
        /// Drops a pending debounced decode when the slider is pressed; the mouse-up handler then
        /// asks directly for the final value.
        /// </summary>
        private void SliderSeek_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _seekDebounceTimer.Stop();
        }

        private async void SliderSeek_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _seekDebounceTimer.Stop();
            await RequestFrameAsync(SliderSeek.Value);
        }

        private async void SeekDebounceTimer_Tick(object? sender, EventArgs e)
        {
            // Stopped first so the timer acts as a one-shot: one decode per pause in slider
            // movement.
            _seekDebounceTimer.Stop();
            await RequestFrameAsync(_pendingSeekSeconds);
        }

        /// <summary>
        /// Only the newest call may update the image. Each call cancels the previous token and
        /// makes its own, then checks that token after the worker finishes. Cancellations and any
        /// other exceptions are swallowed, so a failed decode leaves the last shown frame in place.
        /// </summary>
        private async Task RequestFrameAsync(double seconds)
        {
            _decodeCts?.Cancel();
            var cts = new CancellationTokenSource();
            _decodeCts = cts;

            try
            {
                BorderLoading.Visibility = Visibility.Visible;
                // Runs on the thread pool so the UI stays responsive while ffmpeg runs. The
                // returned bitmap is frozen, so the UI thread can use it.
                var img = await Task.Run(() => ExtractFrameInternal(_ffmpegPath, _videoPath, seconds, _rotationFilter, cts.Token));

                // A request superseded while ffmpeg was running ends here, so an older frame can
                // never overwrite a newer one.
                if (cts.Token.IsCancellationRequested || img == null)
                    return;

                ImgVideoFrame.Source = img;

                // Only the first successful frame fixes the original size. Because the rotation
                // filter is applied in ffmpeg, this is the size after rotation, and all later
                // pixel conversions use it.
                if (!_hasLoadedOriginalSize)
                {
                    _origWidth = img.PixelWidth;
                    _origHeight = img.PixelHeight;
                    _hasLoadedOriginalSize = true;
                    TxtResolutionInfo.Text = $"解像度: {_origWidth} × {_origHeight}";
                }

                UpdateCanvasAndCropLayout();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Only the newest request hides the loading overlay. An older request finishing
                // late would otherwise hide it while a newer decode is still running.
                if (_decodeCts == cts)
                {
                    BorderLoading.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Runs ffmpeg to seek to the given time and write one JPEG frame to stdout. It reads until
        /// the JPEG end marker, then kills the process. Returns null when cancelled, when the
        /// process fails to start, when there is no output, or on any exception.
        /// </summary>
        private static BitmapSource? ExtractFrameInternal(string ffmpegPath, string videoPath, double seconds, string rotationFilter, CancellationToken token)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the user's locale, and
            // F3 rounds to milliseconds; for example, 12.3456 becomes "12.346".
            string secStr = seconds.ToString("F3", CultureInfo.InvariantCulture);

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Putting -ss before -i seeks in the input. ArgumentList passes each item as a
            // separate argument, so paths with spaces need no quoting.
            psi.ArgumentList.Add("-ss");
            psi.ArgumentList.Add(secStr);
            psi.ArgumentList.Add("-i");
            psi.ArgumentList.Add(videoPath ?? "");
            // The filter is added only when non-blank, so an empty rotation string leaves the
            // frame as decoded.
            if (!string.IsNullOrWhiteSpace(rotationFilter))
            {
                psi.ArgumentList.Add("-vf");
                psi.ArgumentList.Add(rotationFilter);
            }
            // Drops audio, subtitle and data streams, stops after one video frame, and writes it
            // as a quality-3 MJPEG image to stdout (pipe:1).
            foreach (string arg in new[] { "-an", "-sn", "-dn", "-frames:v", "1", "-c:v", "mjpeg", "-q:v", "3", "-f", "image2pipe", "pipe:1" })
                psi.ArgumentList.Add(arg);

            using var process = new Process { StartInfo = psi };
            
            // 標準エラーの読み取り（ブロック防止・ログバッファクリア用）
            process.ErrorDataReceived += (s, e) => { };

            if (!process.Start()) return null;
            process.BeginErrorReadLine();

            try
            {
                using var ms = new MemoryStream();
                Stream stdout = process.StandardOutput.BaseStream;
                byte[] buffer = new byte[16384];
                bool foundEoi = false;

                // Ends on cancellation, on end of stream (Read returns 0), or once the JPEG
                // end-of-image marker FF D9 has been seen.
                while (!token.IsCancellationRequested)
                {
                    int read = stdout.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;

                    ms.Write(buffer, 0, read);

                    // Each new chunk is scanned from one byte before its start, so a marker split
                    // across two reads is still found. For example, if one read ends with 0xFF and
                    // the next begins with 0xD9, index len - read - 1 points at that 0xFF.
                    if (ms.Length >= 2)
                    {
                        // GetBuffer exposes the stream's backing array without copying; only the
                        // first Length bytes are valid, which is all the loop reads.
                        byte[] fb = ms.GetBuffer();
                        int len = (int)ms.Length;
                        for (int i = Math.Max(0, len - read - 1); i < len - 1; i++)
                        {
                            if (fb[i] == 0xFF && fb[i + 1] == 0xD9)
                            {
                                foundEoi = true;
                                // Cuts the data right after the first FF D9 found, so any bytes
                                // after it are dropped before decoding.
                                ms.SetLength(i + 2);
                                break;
                            }
                        }
                    }

                    if (foundEoi) break;
                }

                // Once a frame is in hand, or the loop ended, the process is no longer read from,
                // so it is stopped rather than left to finish.
                try { if (!process.HasExited) process.Kill(); } catch { }

                if (token.IsCancellationRequested || ms.Length == 0)
                    return null;

                byte[] arr = ms.ToArray();
                if (arr.Length == 0) return null;

                // OnLoad decodes the whole image during EndInit, which lets the using dispose the
                // stream at once. Freeze makes the bitmap usable from the UI thread even though it
                // was built on a worker thread.
                using var stream = new MemoryStream(arr);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on the exception path too, so ffmpeg is not left running after a failed
                // read or decode.
                try { if (!process.HasExited) process.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Steps back one second, stopping at 0, and asks for the frame directly instead of waiting
        /// for the debounce.
        /// </summary>
        private async void BtnPrevSec_Click(object sender, RoutedEventArgs e)
        {
            SliderSeek.Value = Math.Max(0.0, SliderSeek.Value - 1.0);
            await RequestFrameAsync(SliderSeek.Value);
        }

        /// <summary>
        /// Steps forward one second, stopping at the clip duration.
        /// </summary>
        private async void BtnNextSec_Click(object sender, RoutedEventArgs e)
        {
            SliderSeek.Value = Math.Min(_durationSeconds, SliderSeek.Value + 1.0);
            await RequestFrameAsync(SliderSeek.Value);
        }

        private void GridPreviewContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCanvasAndCropLayout();
        }

        /// <summary>
        /// Fits the frame into the container while keeping its aspect ratio, and gives the canvas
        /// and the image that same size. The first pass places the initial crop; later passes scale
        /// the existing crop to the new size. It does nothing until a frame has given the original
        /// resolution.
        /// </summary>
        private void UpdateCanvasAndCropLayout()
        {
            if (!_hasLoadedOriginalSize || _origWidth <= 0 || _origHeight <= 0) return;
            if (!_isInitialized || GridPreviewContainer == null || CropCanvas == null || ImgVideoFrame == null) return;

            double containerW = GridPreviewContainer.ActualWidth;
            double containerH = GridPreviewContainer.ActualHeight;

            // Skips NaN or near-zero container sizes, which occur before layout has finished.
            if (double.IsNaN(containerW) || double.IsNaN(containerH) || containerW <= 10 || containerH <= 10)
                return;

            // The smaller of the two axis scales wins. For example, 1920×1080 in an 800×600
            // container gives min(0.4167, 0.5556), so the display is 800×450.
            double scale = Math.Min(containerW / _origWidth, containerH / _origHeight);
            double newDispW = Math.Round(_origWidth * scale);
            double newDispH = Math.Round(_origHeight * scale);

            if (newDispW <= 0 || newDispH <= 0) return;

            // 古い（前回の）キャンバスサイズを保持（比率計算用）
            double oldCanvasW = CropCanvas.Width;
            double oldCanvasH = CropCanvas.Height;

            // 新しいキャンバスサイズを適用
            CropCanvas.Width = newDispW;
            CropCanvas.Height = newDispH;

            ImgVideoFrame.Width = newDispW;
            ImgVideoFrame.Height = newDispH;

            // Runs only once, on the first layout pass that has a known frame size.
            if (!_isInitialCropApplied)
            {
                // 呼び出し元から切り抜き設定（CropTop/Bottom/Left/Right）が渡されている場合はそれを復元
                if (_initCropTop > 0 || _initCropBottom > 0 || _initCropLeft > 0 || _initCropRight > 0)
                {
                    // Pixel-to-display factors, one per axis. For example, 1920×1080 shown at
                    // 800×450 with 240 px left and right margins gives _cropX 100, _cropW 1440 ×
                    // 0.4167 = 600 and _cropH 450.
                    double ratio = newDispW / _origWidth;
                    double vRatio = newDispH / _origHeight;

                    _cropX = _initCropLeft * ratio;
                    _cropY = _initCropTop * vRatio;
                    _cropW = (_origWidth - _initCropLeft - _initCropRight) * ratio;
                    _cropH = (_origHeight - _initCropTop - _initCropBottom) * vRatio;

                    // 表示範囲内に収める
                    _cropW = Math.Max(20.0, Math.Min(_cropW, newDispW - _cropX));
                    _cropH = Math.Max(20.0, Math.Min(_cropH, newDispH - _cropY));

                    // アスペクト比プルダウンの初期選択状態を推測して合わせる
                    int pw = _origWidth - _initCropLeft - _initCropRight;
                    int ph = _origHeight - _initCropTop - _initCropBottom;
                    if (pw > 0 && ph > 0)
                    {
                        double r = (double)pw / ph;
                        if (Math.Abs(r - (16.0 / 9.0)) < 0.02) SelectAspectRatioTag("16:9");
                        else if (Math.Abs(r - (4.0 / 3.0)) < 0.02) SelectAspectRatioTag("4:3");
                        else if (Math.Abs(r - 1.0) < 0.02) SelectAspectRatioTag("1:1");
                        else if (Math.Abs(r - (9.0 / 16.0)) < 0.02) SelectAspectRatioTag("9:16");
                        else
                        {
                            SelectAspectRatioTag("manual");
                            TbxManualRatioW.Text = pw.ToString(CultureInfo.InvariantCulture);
                            TbxManualRatioH.Text = ph.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
                else
                {
                    // デフォルト（フリーなら全体、比率指定中なら中央寄せ）
                    ApplyAspectRatioToCrop(newDispW, newDispH, true);
                }
                _isInitialCropApplied = true;
            }
            else
            {
                // ウィンドウサイズ変更に合わせて切り抜き枠をスケーリング＆画面内に追従
                if (oldCanvasW > 0 && oldCanvasH > 0)
                {
                    // Scales the crop by the canvas's growth on each axis. Size is clamped before
                    // position, because the position limits use the clamped size.
                    double scaleX = newDispW / oldCanvasW;
                    double scaleY = newDispH / oldCanvasH;

                    _cropX *= scaleX;
                    _cropY *= scaleY;
                    _cropW *= scaleX;
                    _cropH *= scaleY;

                    // 画面外にはみ出さないように制限
                    _cropW = Math.Clamp(_cropW, 20.0, newDispW);
                    _cropH = Math.Clamp(_cropH, 20.0, newDispH);
                    _cropX = Math.Clamp(_cropX, 0.0, newDispW - _cropW);
                    _cropY = Math.Clamp(_cropY, 0.0, newDispH - _cropH);
                }
            }

            RenderCropElements();
        }

        /// <summary>
        /// Copies the crop state onto every visual: the rectangle, the outside mask, the
        /// rule-of-thirds lines, the eight handles and the info text. Every change to
        /// _cropX/_cropY/_cropW/_cropH ends here.
        /// </summary>
        private void RenderCropElements()
        {
            if (!_isInitialized || CropCanvas == null || RectCropArea == null || PathMask == null) return;

            double dispW = CropCanvas.Width;
            double dispH = CropCanvas.Height;

            if (double.IsNaN(dispW) || double.IsNaN(dispH) || dispW <= 0 || dispH <= 0) return;

            // 矩形の描画
            Canvas.SetLeft(RectCropArea, _cropX);
            Canvas.SetTop(RectCropArea, _cropY);
            RectCropArea.Width = _cropW;
            RectCropArea.Height = _cropH;

            // マスク区域の描画 (全体から切り抜き範囲を除外)
            var fullRect = new RectangleGeometry(new Rect(0, 0, dispW, dispH));
            var holeRect = new RectangleGeometry(new Rect(_cropX, _cropY, _cropW, _cropH));
            // Excluding the crop from the full canvas leaves a frame-shaped geometry, so the mask
            // covers only the area outside the crop.
            var combined = new CombinedGeometry(GeometryCombineMode.Exclude, fullRect, holeRect);
            PathMask.Data = combined;

            // 三分割線の描画
            double i1X = _cropX + (_cropW / 3.0);
            double i2X = _cropX + (_cropW * 2.0 / 3.0);
            double i1Y = _cropY + (_cropH / 3.0);
            double i2Y = _cropY + (_cropH * 2.0 / 3.0);

            SetLine(LineH1, _cropX, i1Y, _cropX + _cropW, i1Y);
            SetLine(LineH2, _cropX, i2Y, _cropX + _cropW, i2Y);
            SetLine(LineV1, i1X, _cropY, i1X, _cropY + _cropH);
            SetLine(LineV2, i2X, _cropY, i2X, _cropY + _cropH);

            // 各ハンドルの配置 (8箇所)
            PositionHandle(HandleTopLeft, _cropX, _cropY, dispW, dispH);
            PositionHandle(HandleTopRight, _cropX + _cropW, _cropY, dispW, dispH);
            PositionHandle(HandleBottomLeft, _cropX, _cropY + _cropH, dispW, dispH);
            PositionHandle(HandleBottomRight, _cropX + _cropW, _cropY + _cropH, dispW, dispH);
            PositionHandle(HandleTop, _cropX + _cropW / 2.0, _cropY, dispW, dispH);
            PositionHandle(HandleBottom, _cropX + _cropW / 2.0, _cropY + _cropH, dispW, dispH);
            PositionHandle(HandleLeft, _cropX, _cropY + _cropH / 2.0, dispW, dispH);
            PositionHandle(HandleRight, _cropX + _cropW, _cropY + _cropH / 2.0, dispW, dispH);

            UpdateCropInfoDisplay();
        }

        private static void SetLine(Line line, double x1, double y1, double x2, double y2)
        {
            line.X1 = x1;
            line.Y1 = y1;
            line.X2 = x2;
            line.Y2 = y2;
        }

        /// <summary>
        /// Centres the handle on the target point, then clamps it fully inside the canvas. For
        /// example, a 10-wide handle at x 0 would start at -5 and is moved to 0. Math.Max(0, ...)
        /// keeps the clamp range valid if the handle is larger than the canvas.
        /// </summary>
        private static void PositionHandle(Rectangle handle, double targetX, double targetY, double dispW, double dispH)
        {
            double hW = handle.Width;
            double hH = handle.Height;

            double left = targetX - (hW / 2.0);
            double top = targetY - (hH / 2.0);

            // キャンバス外へのハンドルの食い込みを防ぐ（完全に画面内に収める）
            left = Math.Clamp(left, 0.0, Math.Max(0.0, dispW - hW));
            top = Math.Clamp(top, 0.0, Math.Max(0.0, dispH - hH));

            Canvas.SetLeft(handle, left);
            Canvas.SetTop(handle, top);
        }

        private void UpdateCropInfoDisplay()
        {
            // Skipped until the real resolution is known, so the 1920×1080 defaults are never
            // shown as crop values.
            if (!_hasLoadedOriginalSize || _origWidth <= 0 || _origHeight <= 0) return;
            
            double dispW = CropCanvas.Width;
            double dispH = CropCanvas.Height;
            if (dispW <= 0 || dispH <= 0) return;

            GetPixelCropValues(dispW, dispH, out int pt, out int pb, out int pl, out int pr, out int pw, out int ph);
            TxtCropValues.Text = $"切り抜き: 上:{pt} 下:{pb} 左:{pl} 右:{pr} ({pw} × {ph})";
        }

        /// <summary>
        /// Turns the display crop into pixel margins. Any edge within 2 display units of the canvas
        /// border snaps to that border, so a drag that stops just short still gives a zero margin.
        /// Right and bottom are computed last as what remains, so left + width + right always
        /// equals _origWidth, and likewise vertically.
        /// </summary>
        private void GetPixelCropValues(double dispW, double dispH, out int pixelTop, out int pixelBottom, out int pixelLeft, out int pixelRight, out int pixelW, out int pixelH)
        {
            double scaleToPixel = (double)_origWidth / dispW;
            double vScaleToPixel = (double)_origHeight / dispH;

            // Example at 1920 px shown 800 wide (scale 2.4): an X of 1.5 snaps to 0, and a right
            // edge at 799 snaps to 800, giving width 1920 and zero margins. An unsnapped X of 100
            // with width 600 gives left 240, width 1440 and right 240.
            double snappedLeft = _cropX <= 2.0 ? 0.0 : _cropX;
            double snappedTop = _cropY <= 2.0 ? 0.0 : _cropY;
            double snappedRight = (dispW - (_cropX + _cropW)) <= 2.0 ? dispW : (_cropX + _cropW);
            double snappedBottom = (dispH - (_cropY + _cropH)) <= 2.0 ? dispH : (_cropY + _cropH);

            double snappedW = Math.Max(1.0, snappedRight - snappedLeft);
            double snappedH = Math.Max(1.0, snappedBottom - snappedTop);

            pixelLeft = (int)Math.Round(snappedLeft * scaleToPixel);
            pixelTop = (int)Math.Round(snappedTop * vScaleToPixel);
            pixelW = (int)Math.Round(snappedW * scaleToPixel);
            pixelH = (int)Math.Round(snappedH * vScaleToPixel);

            // Left and top are clamped first; width and height are then limited to what remains.
            // This keeps the derived right and bottom margins from going negative.
            pixelLeft = Math.Clamp(pixelLeft, 0, _origWidth);
            pixelTop = Math.Clamp(pixelTop, 0, _origHeight);
            pixelW = Math.Clamp(pixelW, 1, _origWidth - pixelLeft);
            pixelH = Math.Clamp(pixelH, 1, _origHeight - pixelTop);

            pixelRight = _origWidth - (pixelLeft + pixelW);
            pixelBottom = _origHeight - (pixelTop + pixelH);
        }

        /// <summary>
        /// null means free resizing: no selection, an unknown tag, or "manual" with the free
        /// checkbox ticked. Manual values parse with the invariant culture. Values that do not
        /// parse, or are zero or negative, fall back to 1:1.
        /// </summary>
        private double? GetTargetAspectRatio()
        {
            if (!(CmbAspectRatio.SelectedItem is ComboBoxItem item)) return null;
            string tag = item.Tag as string ?? "";

            switch (tag)
            {
                case "16:9":
                    return 16.0 / 9.0;
                case "4:3":
                    return 4.0 / 3.0;
                case "1:1":
                    return 1.0;
                case "9:16":
                    return 9.0 / 16.0;
                case "manual":
                    if (ChkFreeRatio.IsChecked == true) return null;
                    
                    if (double.TryParse(TbxManualRatioW.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double wVal) &&
                        double.TryParse(TbxManualRatioH.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double hVal))
                    {
                        if (wVal > 0 && hVal > 0)
                            return wVal / hVal;
                    }
                    return 1.0; // パース失敗時は 1:1
                default:
                    return null;
            }
        }

        private void CmbAspectRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early during construction; the crop is not reshaped until the canvas exists
            // and the window is initialised.
            if (!_isInitialized || PnlManualRatio == null || CropCanvas == null) return;

            if (CmbAspectRatio.SelectedItem is ComboBoxItem item && item.Tag as string == "manual")
                PnlManualRatio.Visibility = Visibility.Visible;
            else
                PnlManualRatio.Visibility = Visibility.Collapsed;

            // 比率が切り替わった際に、切り抜き枠を比率通りに再計算（中央維持）
            ApplyCurrentAspectRatio();
        }

        private void ManualRatio_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Changes to the text or checkbox made before the window has loaded are ignored; the
            // first layout pass sets up the crop instead.
            if (!IsLoaded) return;
            ApplyCurrentAspectRatio();
        }

        private void ChkFreeRatio_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            ApplyCurrentAspectRatio();
        }

        /// <summary>
        /// Reshapes to the current ratio around the crop's present centre, rather than resetting it
        /// to the canvas centre.
        /// </summary>
        private void ApplyCurrentAspectRatio()
        {
            if (!_isInitialized || CropCanvas == null) return;

            double dispW = CropCanvas.Width;
            double dispH = CropCanvas.Height;
            if (double.IsNaN(dispW) || double.IsNaN(dispH) || dispW <= 0 || dispH <= 0) return;

            ApplyAspectRatioToCrop(dispW, dispH, center: false);
            RenderCropElements();
        }

        /// <summary>
        /// With center true, it builds the largest rectangle of the target ratio centred on the
        /// canvas, or the whole canvas in free mode. With center false, it keeps the current width
        /// and centre, derives the height, and shrinks to fit. In free mode with center false it
        /// changes nothing.
        /// </summary>
        private void ApplyAspectRatioToCrop(double dispW, double dispH, bool center)
        {
            double? ratio = GetTargetAspectRatio();
            if (!ratio.HasValue)
            {
                // フリー比率の場合
                if (center)
                {
                    _cropX = 0.0;
                    _cropY = 0.0;
                    _cropW = dispW;
                    _cropH = dispH;
                }
                return;
            }

            double targetRatio = ratio.Value;

            if (center)
            {
                // 1. ウィンドウ内に切り抜き枠（比率通り）を収めて中央に配置
                double windowRatio = dispW / dispH;
                // Within 0.015 of the canvas's own ratio, the crop takes the whole canvas. For
                // example, an 800×450 canvas is 1.778, so choosing 16:9 fills it.
                if (Math.Abs(windowRatio - targetRatio) < 0.015)
                {
                    // ほぼ一致している場合はキャンバス全体にぴったりフィット
                    _cropX = 0.0;
                    _cropY = 0.0;
                    _cropW = dispW;
                    _cropH = dispH;
                }
                else if (windowRatio > targetRatio)
                {
                    // 高さいっぱいに広げて、幅を制限（左右余白）
                    _cropH = dispH;
                    _cropW = _cropH * targetRatio;
                    _cropX = (dispW - _cropW) / 2.0;
                    _cropY = 0.0;
                }
                else
                {
                    // 幅いっぱいに広げて、高さを制限（上下余白）
                    _cropW = dispW;
                    _cropH = _cropW / targetRatio;
                    _cropX = 0.0;
                    _cropY = (dispH - _cropH) / 2.0;
                }
            }
            else
            {
                // 2. 比率変更時に、中心点を保ったまま枠を収める（ジャンプ防止）
                double centerX = _cropX + (_cropW / 2.0);
                double centerY = _cropY + (_cropH / 2.0);

                // 現在の幅に合わせて高さを再計算
                double newW = _cropW;
                double newH = newW / targetRatio;

                // 画面サイズを超える場合は縮小
                if (newH > dispH)
                {
                    newH = dispH;
                    newW = newH * targetRatio;
                }
                if (newW > dispW)
                {
                    newW = dispW;
                    newH = newW / targetRatio;
                }

                _cropW = newW;
                _cropH = newH;

                // 中心点からはみ出ないように左上座標を調整
                _cropX = Math.Clamp(centerX - (_cropW / 2.0), 0.0, dispW - _cropW);
                _cropY = Math.Clamp(centerY - (_cropH / 2.0), 0.0, dispH - _cropH);
            }
        }

        private void BtnResetToFull_Click(object sender, RoutedEventArgs e)
        {
            // Uses the centring path: full canvas in free mode, otherwise the largest centred
            // rectangle of the chosen ratio.
            double dispW = CropCanvas.Width;
            double dispH = CropCanvas.Height;
            if (dispW <= 0 || dispH <= 0) return;

            ApplyAspectRatioToCrop(dispW, dispH, center: true);
            RenderCropElements();
        }

        /// <summary>
        /// Snapshots the crop and the mouse position before hit-testing, so the snapshot is ready
        /// for MouseMove. Mouse capture keeps moves flowing to the canvas even when the pointer
        /// leaves it. The event is marked handled only when something was hit.
        /// </summary>
        private void CropCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Point p = e.GetPosition(CropCanvas);
            _dragStartMousePos = p;
            _startCropX = _cropX;
            _startCropY = _cropY;
            _startCropW = _cropW;
            _startCropH = _cropH;

            _currentDragMode = DetermineDragMode(p);
            if (_currentDragMode != DragMode.None)
            {
                CropCanvas.CaptureMouse();
                UpdateCursor(_currentDragMode);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Corners win over edges, and edges over the interior. A point near a corner returns the
        /// corner mode, not an edge. Edge bands reach HitMargin beyond the crop's ends. An edge
        /// within 2 units of the canvas border also matches the HitMargin strip along that border.
        /// Move needs the point strictly inside the crop.
        /// </summary>
        private DragMode DetermineDragMode(Point pos)
        {
            double dispW = CropCanvas.Width;
            double dispH = CropCanvas.Height;

            double left = _cropX;
            double right = _cropX + _cropW;
            double top = _cropY;
            double bottom = _cropY + _cropH;

            bool isNearLeft = Math.Abs(pos.X - left) <= HitMargin || (left <= 2.0 && pos.X <= HitMargin);
            bool isNearRight = Math.Abs(pos.X - right) <= HitMargin || ((dispW - right) <= 2.0 && pos.X >= dispW - HitMargin);
            bool isNearTop = Math.Abs(pos.Y - top) <= HitMargin || (top <= 2.0 && pos.Y <= HitMargin);
            bool isNearBottom = Math.Abs(pos.Y - bottom) <= HitMargin || ((dispH - bottom) <= 2.0 && pos.Y >= dispH - HitMargin);

            bool isInsideX = pos.X >= left - HitMargin && pos.X <= right + HitMargin;
            bool isInsideY = pos.Y >= top - HitMargin && pos.Y <= bottom + HitMargin;

            if (isNearTop && isNearLeft) return DragMode.TopLeft;
            if (isNearTop && isNearRight) return DragMode.TopRight;
            if (isNearBottom && isNearLeft) return DragMode.BottomLeft;
            if (isNearBottom && isNearRight) return DragMode.BottomRight;
            if (isNearTop && isInsideX) return DragMode.Top;
            if (isNearBottom && isInsideX) return DragMode.Bottom;
            if (isNearLeft && isInsideY) return DragMode.Left;
            if (isNearRight && isInsideY) return DragMode.Right;

            if (pos.X > left && pos.X < right && pos.Y > top && pos.Y < bottom)
                return DragMode.Move;

            return DragMode.None;
        }

        /// <summary>
        /// Maps each drag mode to the matching resize cursor; None gets the arrow.
        /// </summary>
        private void UpdateCursor(DragMode mode)
        {
            switch (mode)
            {
                case DragMode.TopLeft:
                case DragMode.BottomRight:
                    CropCanvas.Cursor = Cursors.SizeNWSE;
                    break;
                case DragMode.TopRight:
                case DragMode.BottomLeft:
                    CropCanvas.Cursor = Cursors.SizeNESW;
                    break;
                case DragMode.Top:
                case DragMode.Bottom:
                    CropCanvas.Cursor = Cursors.SizeNS;
                    break;
                case DragMode.Right:
                case DragMode.Left:
                    CropCanvas.Cursor = Cursors.SizeWE;
                    break;
                case DragMode.Move:
                    CropCanvas.Cursor = Cursors.SizeAll;
                    break;
                default:
                    CropCanvas.Cursor = Cursors.Arrow;
                    break;
            }
        }

        /// <summary>
        /// Without an active drag, it only updates the hover cursor. During a drag, the offset is
        /// measured from the mouse-down point and applied to the snapshot.
        /// </summary>
        private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition(CropCanvas);
            double dispW = CropCanvas.Width;
            double dispH = CropCanvas.Height;

            if (dispW <= 0 || dispH <= 0) return;

            if (_currentDragMode == DragMode.None)
            {
                DragMode dm = DetermineDragMode(pos);
                UpdateCursor(dm);
                return;
            }

            double deltaX = pos.X - _dragStartMousePos.X;
            double deltaY = pos.Y - _dragStartMousePos.Y;

            if (_currentDragMode == DragMode.Move)
            {
                // 移動処理
                double nextX = _startCropX + deltaX;
                double nextY = _startCropY + deltaY;
                // Move keeps the size and clamps the top-left so the whole crop stays on the
                // canvas.
                _cropX = Math.Clamp(nextX, 0.0, dispW - _cropW);
                _cropY = Math.Clamp(nextY, 0.0, dispH - _cropH);
            }
            else
            {
                // リサイズ処理
                double? ratio = GetTargetAspectRatio();
                PerformResize(_currentDragMode, deltaX, deltaY, dispW, dispH, ratio);
            }

            RenderCropElements();
        }

        /// <summary>
        /// In free mode each dragged edge moves on its own, clamped to the canvas and to at least
        /// 20 units from the opposite edge. For example, with a start of X 100 and width 200,
        /// dragging Left by +250 gives clamp(350, 0, 280) = 280 and width 20.
        /// </summary>
        private void PerformResize(DragMode mode, double deltaX, double deltaY, double dispW, double dispH, double? ratio)
        {
            // 1. フリーリサイズ（比率固定なし）
            if (!ratio.HasValue)
            {
                double nextCropX = _startCropX;
                double nextCropY = _startCropY;
                double r = _startCropX + _startCropW;
                double b = _startCropY + _startCropH;

                if (mode == DragMode.TopLeft || mode == DragMode.BottomLeft || mode == DragMode.Left)
                {
                    nextCropX = Math.Clamp(_startCropX + deltaX, 0.0, r - 20.0);
                }
                if (mode == DragMode.TopRight || mode == DragMode.BottomRight || mode == DragMode.Right)
                {
                    r = Math.Clamp(_startCropX + _startCropW + deltaX, nextCropX + 20.0, dispW);
                }
                if (mode == DragMode.TopLeft || mode == DragMode.TopRight || mode == DragMode.Top)
                {
                    nextCropY = Math.Clamp(_startCropY + deltaY, 0.0, b - 20.0);
                }
                if (mode == DragMode.BottomLeft || mode == DragMode.BottomRight || mode == DragMode.Bottom)
                {
                    b = Math.Clamp(_startCropY + _startCropH + deltaY, nextCropY + 20.0, dispH);
                }

                _cropX = nextCropX;
                _cropY = nextCropY;
                _cropW = r - nextCropX;
                _cropH = b - nextCropY;
                return;
            }

            // 2. 比率固定リサイズ
            double targetRatio = ratio.Value;

            // A. 右下ハンドル（左上固定、幅優先）
            if (mode == DragMode.BottomRight)
            {
                double fixedX = _startCropX;
                double fixedY = _startCropY;

                double maxW = dispW - fixedX;
                double maxH = dispH - fixedY;

                // Example at 16:9 on an 800×450 canvas, starting at (100, 50) at 320×180 and
                // dragged by +500: width 820 needs height 461.25 > 400, so it becomes 711.1×400,
                // then 700 > 700 allowed? No: 711.1 exceeds the 700 room, so the result is
                // 700×393.75. The 20 floor applies to width, so 16:9 can end as short as 11.25.
                double nextW = Math.Max(20.0, _startCropW + deltaX);
                double nextH = nextW / targetRatio;

                if (nextH > maxH)
                {
                    nextH = maxH;
                    nextW = nextH * targetRatio;
                }

                if (nextW > maxW)
                {
                    nextW = maxW;
                    nextH = nextW / targetRatio;
                }

                _cropX = fixedX;
                _cropY = fixedY;
                _cropW = nextW;
                _cropH = nextH;
                return;
            }

            // B. 左上ハンドル（右下固定、幅優先）
            if (mode == DragMode.TopLeft)
            {
                // The room available runs from the fixed bottom-right corner back to the canvas
                // origin, so the limits are the anchor coordinates themselves.
                double fixedRight = _startCropX + _startCropW;
                double fixedBottom = _startCropY + _startCropH;

                double maxW = fixedRight;
                double maxH = fixedBottom;

                double nextW = Math.Max(20.0, _startCropW - deltaX);
                double nextH = nextW / targetRatio;

                if (nextH > maxH)
                {
                    nextH = maxH;
                    nextW = nextH * targetRatio;
                }

                if (nextW > maxW)
                {
                    nextW = maxW;
                    nextH = nextW / targetRatio;
                }

                _cropW = nextW;
                _cropH = nextH;
                _cropX = fixedRight - _cropW;
                _cropY = fixedBottom - _cropH;
                return;
            }

            // C. 右上ハンドル（左下固定、幅優先）
            if (mode == DragMode.TopRight)
            {
                // Anchors the bottom-left corner; height grows upward, so its room is the distance
                // to the canvas top.
                double fixedX = _startCropX;
                double fixedBottom = _startCropY + _startCropH;

                double maxW = dispW - fixedX;
                double maxH = fixedBottom;

                double nextW = Math.Max(20.0, _startCropW + deltaX);
                double nextH = nextW / targetRatio;

                if (nextH > maxH)
                {
                    nextH = maxH;
                    nextW = nextH * targetRatio;
                }

                if (nextW > maxW)
                {
                    nextW = maxW;
                    nextH = nextW / targetRatio;
                }

                _cropX = fixedX;
                _cropY = fixedBottom - nextH;
                _cropW = nextW;
                _cropH = nextH;
                return;
            }

            // D. 左下ハンドル（右上固定、幅優先）
            if (mode == DragMode.BottomLeft)
            {
                // Anchors the top-right corner; width grows leftward, and height has the room
                // below the fixed top.
                double fixedRight = _startCropX + _startCropW;
                double fixedTop = _startCropY;

                double maxW = fixedRight;
                double maxH = dispH - fixedTop;

                double nextW = Math.Max(20.0, _startCropW - deltaX);
                double nextH = nextW / targetRatio;

                if (nextH > maxH)
                {
                    nextH = maxH;
                    nextW = nextH * targetRatio;
                }

                if (nextW > maxW)
                {
                    nextW = maxW;
                    nextH = nextW / targetRatio;
                }

                _cropY = fixedTop;
                _cropW = nextW;
                _cropH = nextH;
                _cropX = fixedRight - _cropW;
                return;
            }

            // E. 左右辺ハンドル（縦中心固定、幅優先）
            if (mode == DragMode.Right || mode == DragMode.Left)
            {
                // Side handles take the width from the horizontal offset and try to keep the
                // vertical centre. The height is capped at the canvas height first, then the width
                // at the room toward the dragged side.
                double fixedCenterY = _startCropY + (_startCropH / 2.0);
                double nextW = mode == DragMode.Right ? Math.Max(20.0, _startCropW + deltaX) : Math.Max(20.0, _startCropW - deltaX);
                double nextH = nextW / targetRatio;

                if (nextH > dispH)
                {
                    nextH = dispH;
                    nextW = nextH * targetRatio;
                }

                double nextY = Math.Clamp(fixedCenterY - (nextH / 2.0), 0.0, dispH - nextH);

                if (mode == DragMode.Right)
                {
                    nextW = Math.Min(nextW, dispW - _startCropX);
                    nextH = nextW / targetRatio;
                    _cropX = _startCropX;
                }
                else
                {
                    double fixedCropRight = _startCropX + _startCropW;
                    nextW = Math.Min(nextW, fixedCropRight);
                    nextH = nextW / targetRatio;
                    _cropX = fixedCropRight - nextW;
                }

                _cropY = nextY;
                _cropW = nextW;
                _cropH = nextH;
                return;
            }

            // F. 上下辺ハンドル（横中心固定、高さ優先）
            if (mode == DragMode.Top || mode == DragMode.Bottom)
            {
                // Top and bottom handles do the same with the axes swapped: height comes from the
                // vertical offset, the width follows, and the horizontal centre is kept.
                double fixedCenterX = _startCropX + (_startCropW / 2.0);
                double nextH = mode == DragMode.Bottom ? Math.Max(20.0, _startCropH + deltaY) : Math.Max(20.0, _startCropH - deltaY);
                double nextW = nextH * targetRatio;

                if (nextW > dispW)
                {
                    nextW = dispW;
                    nextH = nextW / targetRatio;
                }

                double nextX = Math.Clamp(fixedCenterX - (nextW / 2.0), 0.0, dispW - nextW);

                if (mode == DragMode.Bottom)
                {
                    nextH = Math.Min(nextH, dispH - _startCropY);
                    nextW = nextH * targetRatio;
                    _cropY = _startCropY;
                }
                else
                {
                    double fixedCropBottom = _startCropY + _startCropH;
                    nextH = Math.Min(nextH, fixedCropBottom);
                    nextW = nextH * targetRatio;
                    _cropY = fixedCropBottom - nextH;
                }

                _cropX = nextX;
                _cropW = nextW;
                _cropH = nextH;
            }
        }

        /// <summary>
        /// Ends the drag and releases capture, then sets the cursor for whatever now lies under the
        /// pointer.
        /// </summary>
        private void CropCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_currentDragMode != DragMode.None)
            {
                _currentDragMode = DragMode.None;
                CropCanvas.ReleaseMouseCapture();
                
                Point pos = e.GetPosition(CropCanvas);
                DragMode dm = DetermineDragMode(pos);
                UpdateCursor(dm);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends a drag here only when the button is no longer held, so a captured drag that goes
        /// outside the canvas carries on.
        /// </summary>
        private void CropCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_currentDragMode != DragMode.None && e.LeftButton != MouseButtonState.Pressed)
            {
                _currentDragMode = DragMode.None;
                CropCanvas.ReleaseMouseCapture();
            }
            if (_currentDragMode == DragMode.None)
            {
                CropCanvas.Cursor = Cursors.Arrow;
            }
        }

        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts only digits and '.', so ratios like "2.35" can be typed. Text such as
            // "1.2.3" still gets in and makes GetTargetAspectRatio fall back to 1:1.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9.]+$");
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // With no usable canvas the dialog returns false, so the caller keeps its previous
            // crop values. The canvas size is NaN until a frame has been decoded, hence !(x > 0).
            if (_origWidth <= 0 || _origHeight <= 0 || !(CropCanvas.Width > 0) || !(CropCanvas.Height > 0))
            {
                this.DialogResult = false;
                this.Close();
                return;
            }

            // Uses the same conversion as the info text, so the result matches what was shown, in
            // pixels of the possibly rotated frame.
            GetPixelCropValues(CropCanvas.Width, CropCanvas.Height, out int pt, out int pb, out int pl, out int pr, out int pw, out int ph);

            ResultCropTop = Math.Max(0, pt);
            ResultCropBottom = Math.Max(0, pb);
            ResultCropLeft = Math.Max(0, pl);
            ResultCropRight = Math.Max(0, pr);

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Stops pending debounce ticks and cancels any decode in flight. That decode sees the
        /// token between reads and kills its ffmpeg process.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _seekDebounceTimer.Stop();
            _decodeCts?.Cancel();
            base.OnClosed(e);
        }
    }
}
