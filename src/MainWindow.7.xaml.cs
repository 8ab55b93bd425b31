/*
 * Runs ffprobe as a child process to read a video's resolution, video codec, frame rate, duration,
 * start time, first audio stream's codec and bitrate, and keyframe times. Each ffprobe call
 * follows one pattern: start it with redirected output, register a cancellation callback that
 * kills its process tree, read all of standard output, wait for exit, then parse with the
 * invariant culture, returning a neutral default on any failure. Keyframe probing tries index
 * readers for MP4/MOV and AVI first, then falls back to packet or frame scans shifted by the
 * container start time. The audio replacement methods store an external file's path, codec and
 * bitrate in fields that drive button state, playback routing through mpv or a fallback
 * MediaPlayer, and the property window refresh. Rewinding to the start is handled separately for
 * mpv, MediaElement and fallback preview modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FFmpegGUI_Cutter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the width and height of the first video stream from csv output such as
        /// "1920,1080", which splits to (1920, 1080). Any failure, including cancellation (where
        /// WaitAsync throws into the catch), gives (0, 0), so zero means the size is unknown.
        /// </summary>
        private async Task<(int Width, int Height)> ProbeVideoResolutionAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0:s=, \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new() { StartInfo = psi };
                // On cancellation, ffprobe and its child processes are killed so the awaits below
                // end promptly. The exception is swallowed because the process may exit, or may
                // not have started, between the HasExited check and Kill. Disposing the
                // registration at method exit keeps the callback from running against a disposed
                // process.
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                // Standard output is read to the end before waiting for exit, so ffprobe cannot
                // block on a full output pipe. WaitAsync lets the token abandon the read.
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token);
                await process.WaitForExitAsync(token);

                // RemoveEmptyEntries drops blanks left by line breaks or a trailing separator, so
                // only numeric fields remain. With fewer than two fields, or a non-integer,
                // control falls through to (0, 0).
                string[] parts = output.Trim().Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && 
                    int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int w) && 
                    int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int h))
                {
                    return (w, h);
                }
            }
            catch { }

            return (0, 0);
        }

        /// <summary>
        /// Returns the first video stream's codec name, trimmed and lowercased (e.g. "H264" gives
        /// "h264"), or null when the file has no video stream or the probe fails or is cancelled.
        /// </summary>
        private async Task<string?> ProbeVideoCodecAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -select_streams v:0 -show_entries stream=codec_name -of default=noprint_wrappers=1:nokey=1 \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new Process { StartInfo = psi };
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });
                
                process.Start();
                // ConfigureAwait(false) lets the rest of the method run on a pool thread. Nothing
                // after this point touches UI elements.
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token).ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);

                var lines = output.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 0)
                {
                    return lines[0].Trim().ToLowerInvariant();
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Reads r_frame_rate and avg_frame_rate and returns the first positive value found, trying
        /// them in that order. Output "25/1,0/0" splits into "25/1" and "0/0", and the first gives
        /// 25. If nothing parses, the method returns 30.0, so callers always get a usable positive
        /// rate.
        /// </summary>
        private async Task<double> ProbeFrameRateAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -select_streams v:0 -show_entries stream=r_frame_rate,avg_frame_rate -of csv=p=0:s=, \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new Process { StartInfo = psi };
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token);
                await process.WaitForExitAsync(token);

                string[] lines = output.Trim().Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // Rates are usually fractions such as "30000/1001", which gives 29.97. A "0/0"
                    // entry fails the den > 0 test and is skipped, and the loop moves on to the
                    // next field.
                    string[] parts = line.Split('/');
                    if (parts.Length == 2)
                    {
                        if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double num) &&
                            double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double den) &&
                            den > 0)
                        {
                            double rate = num / den;
                            if (rate > 0) return rate;
                        }
                    }
                    else
                    {
                        // A value with no slash is parsed as a plain number, e.g. "29.97". Zero
                        // and negative values are skipped.
                        if (double.TryParse(line, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rateObj) && rateObj > 0)
                        {
                            return rateObj;
                        }
                    }
                }
            }
            catch { }

            return 30.0;
        }

        /// <summary>
        /// Maps an ffprobe codec name to a short display label. Only the first non-empty line
        /// counts, and matching ignores case, so "HEVC\r\n" gives "HEVC". Names not listed are
        /// uppercased (e.g. "prores" gives "PRORES"). Blank input, including input made only of
        /// line breaks, gives "UNKNOWN". Both "msmpeg4" and "msmpeg4v3" map to the v3 label.
        /// </summary>
        private static string GetCodecDisplayName(string codecName)
        {
            if (string.IsNullOrWhiteSpace(codecName)) return "UNKNOWN";
            
            string codec = codecName.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim().ToLowerInvariant() ?? string.Empty;
            
            return codec switch
            {
                "mpeg2video" => "MPEG2",
                "mpeg1video" => "MPEG1",
                "mpeg4" => "MPEG4",
                "msmpeg4v1" => "MS-MPEG4 v1",
                "msmpeg4v2" => "MS-MPEG4 v2",
                "msmpeg4v3" or "msmpeg4" => "MS-MPEG4 v3",
                "h264" => "H264",
                "hevc" => "HEVC",
                "av1" => "AV1",
                "vp9" => "VP9",
                "vc1" => "VC1",
                _ => string.IsNullOrEmpty(codec) ? "UNKNOWN" : codec.ToUpperInvariant()
            };
        }

        /// <summary>
        /// Returns the codec and bit rate of the first audio stream. The csv line "aac,128000"
        /// splits into "aac" and 128000. A bit rate of "N/A" fails to parse and is treated as zero.
        /// The result is (null, 0) when there is no audio stream or the probe fails or is
        /// cancelled.
        /// </summary>
        private async Task<(string?, long)> ProbeAudioInfoAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -select_streams a:0 -show_entries stream=codec_name,bit_rate -of csv=p=0 \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new Process { StartInfo = psi };
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token).ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);

                string[] lines = output.Trim().Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length >= 1)
                {
                    string codec = lines[0].Trim().ToLowerInvariant();
                    long bitrate = 0;
                    if (lines.Length >= 2 && long.TryParse(lines[1].Trim(), out long parsedBitrate))
                    {
                        bitrate = parsedBitrate;
                    }
                    // A missing or zero bitrate becomes 192000, and so does a lossless one (PCM's
                    // 1411200 is more than libopus or libvorbis accept as -b:a). A nonzero bitrate
                    // is returned whenever a codec line exists, and (null, 0) only when the probe
                    // fails or the file has no audio stream.
                    if (bitrate == 0 || IsLosslessAudioCodec(codec))
                    {
                        bitrate = 192000; // default fallback
                    }
                    return (codec, bitrate);
                }
            }
            catch { }

            return (null, 0);
        }

        /// <summary>
        /// Returns the container duration in seconds, or 0 when the value is missing, unparsable,
        /// not positive, or the probe fails. Unlike the video probes, no stream is selected, so the
        /// format-level duration is read.
        /// </summary>
        private async Task<double> ProbeDurationAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new() { StartInfo = psi };
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token).ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);

                // Commas become dots, so "12,5" parses as 12.5. The last non-empty line is taken
                // if several are printed.
                string cleaned = output.Trim().Replace(',', '.');
                string selected = cleaned.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? string.Empty;
                if (double.TryParse(selected, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dur) && dur > 0)
                {
                    return dur;
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Returns the container start time in seconds, with 0 on failure. Negative or zero values
        /// parsed from output are returned as they are. Transport streams often start at a nonzero
        /// time such as 1.4. The keyframe probe subtracts this value so that keyframe times line up
        /// with a timeline that starts at zero.
        /// </summary>
        private async Task<double> ProbeStartTimeAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -show_entries format=start_time -of csv=p=0 \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new() { StartInfo = psi };
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token).ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);

                string[] lines = output.Trim().Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length >= 1)
                {
                    string cleaned = lines[0].Trim().Replace(',', '.');
                    if (double.TryParse(cleaned, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double st))
                    {
                        return st;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Matches lowercase extensions that include the dot. ".TS" would not match, so every
        /// caller here lowercases the extension first.
        /// </summary>
        private static bool IsMpegContainerExtension(string ext)
        {
            return ext == ".ts" || ext == ".m2ts" || ext == ".mts" || ext == ".vob" || ext == ".mpg" || ext == ".mpeg";
        }

        /// <summary>
        /// Builds a sorted, duplicate-free list of keyframe times in seconds, measured from the
        /// start of the file. It writes to TxtLoadingMessage, so it must be called on the UI
        /// thread. The MP4 and AVI index results are returned without any start-time shift. Other
        /// files, or index reads that give nothing, go through ffprobe with start-time
        /// normalization.
        /// </summary>
        private async Task<List<double>> ProbeKeyframesAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            // 1. 超高速 MP4/MOV Index パース
            if (ext is ".mp4" or ".mov" or ".m4v")
            {
                TxtLoadingMessage.Text = "キーフレームを超高速解析中 (MP4 Index)...";
                List<double> mp4Keyframes = await Task.Run(() => FastMp4KeyframeExtractor.TryExtractKeyframes(filePath), token);
                if (mp4Keyframes != null && mp4Keyframes.Count > 0)
                {
                    // A first keyframe at 0.04 s is kept as it is. A first keyframe at 0.5 s gets
                    // 0.0 inserted before it, so the list starts at the beginning of the file.
                    if (mp4Keyframes[0] > 0.05)
                    {
                        mp4Keyframes.Insert(0, 0.0);
                    }
                    return mp4Keyframes;
                }
            }

            // 2. 超高速 AVI Index パース
            if (ext == ".avi")
            {
                TxtLoadingMessage.Text = "キーフレームを超高速解析中 (AVI Index)...";
                List<double> aviKeyframes = await Task.Run(() => FastAviKeyframeExtractor.TryExtractKeyframes(filePath), token);
                if (aviKeyframes != null && aviKeyframes.Count > 0)
                {
                    double lastTime = aviKeyframes[aviKeyframes.Count - 1];
                    // The AVI index is accepted only when it reaches at least 85% of the known
                    // duration, or when the duration is not yet known. With a 100 s duration, a
                    // last keyframe at 80 s is below 85 s, so the index is rejected and ffprobe is
                    // used instead.
                    if (_durationSeconds <= 0 || lastTime >= _durationSeconds * 0.85)
                    {
                        if (aviKeyframes[0] > 0.05)
                        {
                            aviKeyframes.Insert(0, 0.0);
                        }
                        return aviKeyframes;
                    }
                }
            }

            bool isMpegContainer = IsMpegContainerExtension(ext);
            double startTimeOffset = await ProbeStartTimeAsync(ffprobePath, filePath, token);

            List<double> keyframeTimes;
            // MPEG containers try the per-frame scan first and fall back to packets. Other
            // containers try packets first and fall back to frames. The fallback is skipped after
            // cancellation, because an empty result then means the scan was stopped.
            if (isMpegContainer)
            {
                keyframeTimes = await ProbeKeyframesViaFramesAsync(ffprobePath, filePath, token);
                if (keyframeTimes.Count == 0 && !token.IsCancellationRequested)
                {
                    keyframeTimes = await ProbeKeyframesViaPacketsAsync(ffprobePath, filePath, token);
                }
            }
            else
            {
                keyframeTimes = await ProbeKeyframesViaPacketsAsync(ffprobePath, filePath, token);
                if (keyframeTimes.Count == 0 && !token.IsCancellationRequested)
                {
                    keyframeTimes = await ProbeKeyframesViaFramesAsync(ffprobePath, filePath, token);
                }
            }

            List<double> normalizedKeyframes = new(keyframeTimes.Count);
            foreach (double t in keyframeTimes)
            {
                // Times are shifted by the start offset and clamped at zero. With a start of 1.4,
                // a keyframe at 1.5 becomes 0.1 and one at 1.38 becomes 0.
                double normalized = Math.Max(0.0, t - startTimeOffset);
                normalizedKeyframes.Add(normalized);
            }

            normalizedKeyframes.Sort();
            // Sorting first places equal values next to each other, for example several keyframes
            // clamped to 0. Distinct then keeps one of each while preserving the ascending order.
            return normalizedKeyframes.Distinct().ToList();
        }

        /// <summary>
        /// Lists the packet timestamps of the first video stream whose flags mark a keyframe.
        /// Parsing runs on a pool thread so that a large listing does not block the caller. Failure
        /// or cancellation gives an empty list.
        /// </summary>
        private async Task<List<double>> ProbeKeyframesViaPacketsAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -select_streams v:0 -show_entries packet=pts_time,flags -of csv=p=0 \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new() { StartInfo = psi };
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token).ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);

                return await Task.Run(() =>
                {
                    List<double> keyframes = new();
                    string cleanedOutput = output.Trim();
                    string[] lines = cleanedOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string line in lines)
                    {
                        // A line such as "12.345000,K__" splits into a time and a flags field.
                        // Lines with an unparsable time, such as "N/A", are skipped.
                        string[] parts = line.Split(',', '\t', ' ');
                        if (parts.Length >= 2)
                        {
                            if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pts))
                            {
                                if (parts[1].Contains("K"))
                                {
                                    keyframes.Add(pts);
                                }
                            }
                        }
                    }
                    return keyframes;
                }, token).ConfigureAwait(false);
            }
            catch { }
            return new List<double>();
        }

        /// <summary>
        /// Lists the key frame timestamps of the first video stream from a per-frame listing. This
        /// scan is used first for MPEG containers and as a fallback for packet scans. Failure or
        /// cancellation gives an empty list.
        /// </summary>
        private async Task<List<double>> ProbeKeyframesViaFramesAsync(string ffprobePath, string filePath, CancellationToken token = default)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = ffprobePath,
                    Arguments = $"-v error -select_streams v:0 -show_entries frame=pts_time,key_frame -of csv=p=0 \"{filePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process process = new() { StartInfo = psi };
                using var reg = token.Register(() => 
                {
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                });

                process.Start();
                // A damaged stream can fill the error pipe with messages, so it is drained.
                process.BeginErrorReadLine();
                string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(token).ConfigureAwait(false);
                await process.WaitForExitAsync(token).ConfigureAwait(false);

                return await Task.Run(() =>
                {
                    List<double> keyframes = new();
                    string cleanedOutput = output.Trim();
                    string[] lines = cleanedOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string line in lines)
                    {
                        string[] parts = line.Split(',', '\t', ' ');
                        if (parts.Length >= 2)
                        {
                            // ffprobe prints key_frame before pts_time, whatever the order in -show_entries.
                            if (double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pts))
                            {
                                // Both "1" and "true" are accepted as keyframe markers. A line
                                // such as "1,0.033367" adds 0.033367, while "0,0.066733" is
                                // ignored.
                                if (parts[0] == "1" || parts[0].Equals("true", StringComparison.OrdinalIgnoreCase))
                                {
                                    keyframes.Add(pts);
                                }
                            }
                        }
                    }
                    return keyframes;
                }, token).ConfigureAwait(false);
            }
            catch { }
            return new List<double>();
        }

        /// <summary>
        /// Syncs the replace-audio button and its reset button with the replaced-audio fields. The
        /// method returns early if either button is still null, so it can run before both controls
        /// exist.
        /// </summary>
        private void UpdateAudioReplaceUI()
        {
            if (BtnReplaceAudio == null || BtnResetAudioReplace == null) return;

            // Replacement is offered only in video mode with a loaded file whose video codec was
            // probed. A replacement path that is still set while the mode is disabled shows the
            // normal, non-replaced look.
            bool enabled = _editMode == EditMode.Video && !string.IsNullOrEmpty(_currentVideoPath) && _videoCodec != null;
            BtnReplaceAudio.IsEnabled = enabled;

            if (_replacedAudioPath != null && enabled)
            {
                // 差替済み状態: 差替中表示のボタンにする
                BtnReplaceAudio.Style = (Style)FindResource("AudioReplacedButtonStyle");
                string fileName = Path.GetFileName(_replacedAudioPath);
                BtnReplaceAudio.Content = $"🎵 差替中: {fileName}";
                BtnReplaceAudio.ToolTip = $"差し替え中の外部音声:\n{_replacedAudioPath}\n\n右側の [✕] ボタンを押すと元の動画の音声に戻せます。";

                BtnResetAudioReplace.Visibility = Visibility.Visible;
            }
            else
            {
                // 未差替状態: 通常のボタンスタイル
                BtnReplaceAudio.Style = (Style)FindResource(typeof(Button));
                BtnReplaceAudio.Content = "🎵 音声入替";
                BtnReplaceAudio.ToolTip = "外部音声ファイルを選択して音声を差し替えます（標準モード・動画入力時のみ有効）";

                BtnResetAudioReplace.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Lets the user pick an audio file and hands it to SetReplacedAudioAsync. Cancelling the
        /// dialog, being outside video mode, or having no loaded video leaves the current state
        /// unchanged.
        /// </summary>
        private async void BtnReplaceAudio_Click(object sender, RoutedEventArgs e)
        {
            if (_editMode != EditMode.Video || string.IsNullOrEmpty(_currentVideoPath)) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "入れ替える外部音声ファイルを選択してください",
                Filter = "音声ファイル (*.wav;*.mp3;*.m4a;*.flac;*.aac;*.ogg;*.opus;*.ac3;*.wma)|*.wav;*.mp3;*.m4a;*.flac;*.aac;*.ogg;*.opus;*.ac3;*.wma|すべてのファイル (*.*)|*.*",
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;

            await SetReplacedAudioAsync(dialog.FileName);
        }

        /// <summary>
        /// Records the external audio file and rewires playback to it. The method returns silently
        /// if the file no longer exists or ffprobe cannot be located.
        /// </summary>
        private async Task SetReplacedAudioAsync(string audioFilePath)
        {
            if (!File.Exists(audioFilePath)) return;

            string? ffprobePath = GetToolPath("ffprobe.exe");
            if (ffprobePath == null) return;

            // If the probe fails, the path is still stored with a null codec and a bitrate of 0,
            // and the status line then shows "Audio" in place of a codec name.
            var (codec, bitrate) = await ProbeAudioInfoAsync(ffprobePath, audioFilePath);
            // The three fields are set before UpdateAudioReplaceUI and ApplyReplacedAudioPlayback
            // run, because both methods read _replacedAudioPath.
            _replacedAudioPath = audioFilePath;
            _replacedAudioCodec = codec;
            _replacedAudioBitrate = bitrate;

            UpdateAudioReplaceUI();

            ApplyReplacedAudioPlayback();

            TxtStatus.Text = $"音声を差し替えました: {Path.GetFileName(audioFilePath)} ({codec ?? "Audio"})";

            // プロパティ情報ウィンドウが開いている場合は、そのウィンドウ内表示も自動リフレッシュする
            if (_propertyWindow != null && _propertyWindow.IsLoaded)
            {
                _propertyWindow.ReloadWithReplacedAudio(_replacedAudioPath);
            }
        }

        private void BtnResetAudioReplace_Click(object sender, RoutedEventArgs e)
        {
            ResetReplacedAudio();
        }

        /// <summary>
        /// Clears the replacement fields and then runs the same refresh sequence as setting a
        /// replacement. ApplyReplacedAudioPlayback then sees a null path and restores the original
        /// audio routing.
        /// </summary>
        private void ResetReplacedAudio()
        {
            _replacedAudioPath = null;
            _replacedAudioCodec = null;
            _replacedAudioBitrate = 0;
            UpdateAudioReplaceUI();

            ApplyReplacedAudioPlayback();

            TxtStatus.Text = "音声の差し替えを解除し、元の動画の音声に戻しました。";

            // プロパティ情報ウィンドウが開いている場合は、元のストリーム構成に表示を自動リフレッシュする
            if (_propertyWindow != null && _propertyWindow.IsLoaded)
            {
                _propertyWindow.ReloadWithReplacedAudio(null);
            }
        }

        /// <summary>
        /// Routes audio to match the current replacement state. In mpv mode the path, or null, goes
        /// straight to the player. Otherwise the MediaElement is muted while the separate fallback
        /// MediaPlayer plays the replacement.
        /// </summary>
        private void ApplyReplacedAudioPlayback()
        {
            if (_useMpvMode && _player != null && _player.IsInitialized)
            {
                _player.LoadExternalAudio(_replacedAudioPath);
            }
            else
            {
                if (_replacedAudioPath != null)
                {
                    // 動画側をミュートし、MediaPlayer 経由で差し替え音声を鳴らす
                    VideoPlayer.IsMuted = true;
                    _fallbackAudioPath = _replacedAudioPath;
                    _fallbackHasAudio = true;
                    _fallbackMediaPlayer.Open(new Uri(_replacedAudioPath));
                    // While playing, the fallback audio is started at the timeline slider
                    // position, so the new audio continues from where the video currently is.
                    if (_isPlaying)
                    {
                        StartFallbackAudio(SliderTimeline.Value);
                    }
                }
                else
                {
                    // With no replacement but a nonzero audio shift, the video stays muted and
                    // shifted audio is extracted for the fallback player. Only when both are
                    // absent is the video's own audio unmuted and the fallback cleaned up.
                    if (_audioShiftMs != 0)
                    {
                        ExtractFallbackAudioAsync();
                    }
                    else
                    {
                        VideoPlayer.IsMuted = false;
                        CleanupFallbackAudio();
                    }
                }
            }
        }

        /// <summary>
        /// Moves playback to time zero, either paused or playing according to resumePlaying, and
        /// does nothing when no video is loaded. There are three branches: mpv, MediaElement, and
        /// fallback preview. In the first two, MPEG containers are reloaded rather than seeked.
        /// </summary>
        private void ResetPlaybackToBeginning(bool resumePlaying = false)
        {
            if (string.IsNullOrEmpty(_currentVideoPath)) return;

            string ext = Path.GetExtension(_currentVideoPath).ToLowerInvariant();
            bool isMpegContainer = IsMpegContainerExtension(ext);

            if (_useMpvMode)
            {
                if (_player != null && _player.IsInitialized)
                {
                    if (isMpegContainer)
                    {
                        _player.LoadFile(_currentVideoPath, 0, !resumePlaying);
                        // Reloading resets player settings, so volume and audio delay are applied
                        // again. A slider value of 0.5 gives volume 75, and a shift of 250 ms
                        // gives a delay of 0.25 s.
                        _player.SetVolume(SliderVolume.Value * 150.0);
                        if (_audioShiftMs != 0)
                        {
                            _player.SetAudioDelay(_audioShiftMs / 1000.0);
                        }

                        // 音声差し替えフックを遅延適用
                        if (_replacedAudioPath != null)
                        {
                            // The external audio is reattached 50 ms after the reload, on the
                            // dispatcher. Before doing so it rechecks mpv mode, the player, and
                            // the replacement path, because any of them may have changed during
                            // the delay.
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(50);
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    if (_useMpvMode && _player != null && _replacedAudioPath != null)
                                    {
                                        _player.LoadExternalAudio(_replacedAudioPath);
                                    }
                                });
                            });
                        }

                        if (resumePlaying) _player.Play();
                        else _player.Pause();
                    }
                    else
                    {
                        _player.SeekExact(0);
                        if (resumePlaying) _player.Play();
                        else _player.Pause();
                    }
                }
            }
            else if (!_isFallbackPreviewMode)
            {
                if (isMpegContainer)
                {
                    try
                    {
                        // 先頭フレームを確実に表示するため Stop -> Source再設定 -> Play で読み込み直す
                        VideoPlayer.Stop();
                        VideoPlayer.Source = null;
                        VideoPlayer.Source = new Uri(_currentVideoPath);
                        // The video is muted whenever the fallback player supplies audio, which
                        // happens for a replacement or for a nonzero shift.
                        VideoPlayer.IsMuted = (_replacedAudioPath != null || _audioShiftMs != 0);
                        if (resumePlaying)
                        {
                            VideoPlayer.Play();
                        }
                        else
                        {
                            // Play followed immediately by Pause makes the reloaded source show
                            // its first frame while it stays paused.
                            VideoPlayer.Play();
                            VideoPlayer.Pause();
                        }
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        VideoPlayer.Position = TimeSpan.Zero;
                        VideoPlayer.IsMuted = (_replacedAudioPath != null || _audioShiftMs != 0);
                        if (resumePlaying) VideoPlayer.Play();
                        else VideoPlayer.Pause();
                    }
                    catch { }
                }

                // The fallback audio player is rewound with the video so the two stay aligned at
                // zero. _isShiftAudioPlaying is cleared so the shifted audio is started afresh.
                if (_audioShiftMs != 0 || _replacedAudioPath != null)
                {
                    _isShiftAudioPlaying = false;
                    try
                    {
                        _fallbackMediaPlayer.Stop();
                        _fallbackMediaPlayer.Position = TimeSpan.Zero;
                        if (resumePlaying) _fallbackMediaPlayer.Play();
                    }
                    catch { }
                }
            }
            else
            {
                // In fallback preview mode there is no live video element. The audio player is
                // rewound and the frame at time 0 is fetched as a single image.
                try
                {
                    _fallbackMediaPlayer.Stop();
                    _fallbackMediaPlayer.Position = TimeSpan.Zero;
                    if (resumePlaying) _fallbackMediaPlayer.Play();
                }
                catch { }
                FetchFallbackSingleFrameAsync(0, true);
            }
        }

        /// <summary>
        /// Formats a time as hours:minutes:seconds.milliseconds. Because TotalHours is used, hours
        /// do not wrap at 24: 1 h 2 min 3.456 s gives "01:02:03.456", and 25 h gives
        /// "25:00:00.000".
        /// </summary>
        private static string FormatTime(TimeSpan time)
        {
            return $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}.{time.Milliseconds:D3}";
        }
    }
}
