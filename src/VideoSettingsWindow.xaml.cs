/*
 * Implements a modal WPF dialog for video encoding settings (bitrate, CRF, frame rate, preset) and
 * screen filters (rotation, scale, crop, pad, filter order, aspect ratio, deinterlace, colour).
 * The constructor loads the caller's values into the controls while the SelectionChanged handlers
 * are muted, then turns the handlers on and runs the Update* methods so enabled states and notes
 * match the values. Screen and filter settings move between controls and VideoScreenSettings
 * through paired tag/parse mappings between enums and ComboBoxItem tags. On OK the edits are
 * validated and published through the public properties, which the caller reads once ShowDialog
 * returns true. Extra buttons open crop and colour preview dialogs, and they can run ffmpeg on a
 * slice of at most 10 seconds into a temp file, which plays in the nested
 * TestPreviewPlaybackDialog.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FFmpegGUI_Cutter
{
    public partial class VideoSettingsWindow : Window
    {
        /// <summary>
        /// Tag values that mark the combo item meaning "use the manual text box instead". Matching
        /// is case-insensitive, and IsManualBitrate/IsManualFps also trim the tag first.
        /// </summary>
        private const string ManualBitrateTag = "manual";
        private const string ManualFpsTag = "manual";
        
        /// <summary>
        /// Context from the caller that is only read. The video path and ffmpeg path feed the crop
        /// and colour previews and the test transcode. _currentSeconds is the playback position
        /// passed to the previews. _durationSeconds also chooses the test-transcode window.
        /// </summary>
        private readonly string _videoPath;
        private readonly double _currentSeconds;
        private readonly double _durationSeconds;
        private readonly string _ffmpegPath;
        /// <summary>
        /// Last rotation the user accepted. CmbRotationMode_SelectionChanged compares the new
        /// selection with it to detect a real change, and restores it when the user refuses to
        /// reset crop and pad.
        /// </summary>
        private VideoRotationMode _currentUiRotation;

        /// <summary>
        /// Results for the caller. The bitrate and FPS strings hold either an item tag such as
        /// "auto" or a normalized manual value. BtnOk_Click sets them only after validation.
        /// BtnTranscodeReset_Click writes them directly, before OK or Cancel is pressed.
        /// </summary>
        public bool SettingsDisabled { get; private set; }
        public string SelectedBitrate { get; private set; } = "auto";
        public int Crf { get; private set; } = 23;
        public string SelectedFps { get; private set; } = "auto";
        public string SelectedPreset { get; private set; } = "";
        public string CurrentCodec { get; private set; } = "";
        
        /// <summary>
        /// Starts as true so that selection changes made while InitializeComponent and the
        /// constructor fill the controls do not run the handlers. The constructor clears it after
        /// every control holds its initial value. It is also set briefly while the rotation combo
        /// is reverted.
        /// </summary>
        private bool _suppressEvents = true;
        /// <summary>
        /// Working values loaded into the screen and filter tabs: a Clone of the caller's object,
        /// or defaults when null is passed. The value returned to the caller is ScreenSettings,
        /// which BtnOk_Click rebuilds from the controls and not from this field.
        /// </summary>
        private VideoScreenSettings _screenSettings = new VideoScreenSettings();
        public VideoScreenSettings ScreenSettings { get; private set; } = new VideoScreenSettings();

        /// <summary>
        /// Context fields are stored before InitializeComponent. Values are then loaded in a fixed
        /// order: screen settings, bitrate, CRF, FPS, preset. The optional parameters let a caller
        /// without a loaded video still open the dialog; the preview buttons then only show a
        /// message.
        /// </summary>
        public VideoSettingsWindow(string currentCodec, string bitrateTag, int crf, string fpsTag, PresetOption[] presetOptions, string presetValue, bool settingsDisabled, VideoScreenSettings screenSettings = null, string videoPath = null, double currentSeconds = 0, double durationSeconds = 0, string ffmpegPath = null)
        {
            _videoPath = videoPath;
            _currentSeconds = currentSeconds;
            _durationSeconds = durationSeconds;
            _ffmpegPath = ffmpegPath;
            InitializeComponent();

            // An empty or whitespace codec name is shown as "不明" (unknown). The same string later
            // drives the codec-slot lookup in BtnTestPreview_Click.
            CurrentCodec = string.IsNullOrWhiteSpace(currentCodec) ? "不明" : currentCodec;
            SettingsDisabled = settingsDisabled;
            TxtCurrentCodec.Text = CurrentCodec;

            // ApplyScreenSettingsToUI runs while _suppressEvents is still true, so its combo
            // selections do not trigger the rotation confirmation or the other handlers.
            _screenSettings = screenSettings?.Clone() ?? new VideoScreenSettings();
            ApplyScreenSettingsToUI();

            // ビットレートの選択
            SelectBitrateItem(bitrateTag);

            // CRFの入力初期化
            Crf = crf;
            // The invariant culture keeps the digits free of culture-specific formatting, matching
            // the invariant parse in BtnOk_Click.
            TxtVideoCrf.Text = crf.ToString(CultureInfo.InvariantCulture);

            // FPSの選択
            SelectFpsItem(fpsTag);

            // プリセット（オプション構築・選択）
            BuildPresetItems(presetOptions, presetValue);

            // Copy mode disables the FPS and preset controls here. The manual-bitrate box, the CRF
            // box and the screen and filter controls are disabled by the update calls below, which
            // all read SettingsDisabled. The copy-mode notes are made visible in each tab.
            if (SettingsDisabled)
            {
                CmbVideoFps.IsEnabled = false;
                TxtManualFps.IsEnabled = false;
                CmbVideoPreset.IsEnabled = false;
                TxtCrfNote.Text = "※ 現在の形式はコピー（無変換）のため映像設定は使用されません。";
                TxtTranscodeCopyNote.Visibility = Visibility.Visible;
                TxtScreenCopyNote.Visibility = Visibility.Visible;
                TxtFilterCopyNote.Visibility = Visibility.Visible;
            }

            // Events are switched on before the updates because UpdateCrfEnabledState returns at
            // once while _suppressEvents is true. Calling it earlier would leave the CRF box and
            // its note as the markup set them.
            _suppressEvents = false;
            UpdateScreenControlsEnabledState();
            UpdateManualBitrateInputState();
            UpdateManualFpsInputState();
            UpdateCrfEnabledState();
            UpdateResetButtonVisibility();
        }

        /// <summary>
        /// Selects the item whose tag equals the given tag, ignoring case. A tag that no item
        /// carries is treated as a manual value: the manual item is chosen and the raw tag goes
        /// into the text box. For example, "3.5M" with no matching item becomes manual with the
        /// text "3.5M". A null or blank tag leaves the selection untouched.
        /// </summary>
        private void SelectBitrateItem(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            for (int i = 0; i < CmbVideoBitrate.Items.Count; i++)
            {
                if (CmbVideoBitrate.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    CmbVideoBitrate.SelectedIndex = i;
                    return;
                }
            }
            // Fallback path, reached only after the loop found no matching tag.
            SelectManualBitrateItem();
            TxtManualBitrate.Text = tag.Trim();
        }

        /// <summary>
        /// Looks up the manual item by tag rather than by index, so reordering the items in markup
        /// does not break it. If no item carries the manual tag, nothing is selected.
        /// </summary>
        private void SelectManualBitrateItem()
        {
            for (int i = 0; i < CmbVideoBitrate.Items.Count; i++)
            {
                if (CmbVideoBitrate.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, ManualBitrateTag, StringComparison.OrdinalIgnoreCase))
                {
                    CmbVideoBitrate.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Turns free text into an ffmpeg-style bitrate: a K/k suffix gives "k", an M/m suffix or
        /// no suffix gives "M". Examples: " 1500 K" becomes "1500k", "2.50m" becomes "2.5M", and
        /// "3" becomes "3M". It returns false, with normalized left as "", for empty, non-numeric,
        /// zero or negative input.
        /// </summary>
        private static bool TryNormalizeManualBitrate(string input, out string normalized)
        {
            normalized = "";
            if (string.IsNullOrWhiteSpace(input)) return false;
            // Removes ASCII and full-width spaces anywhere in the text, so "1 500 k" is read as
            // "1500k".
            string t = input.Trim().Replace(" ", "").Replace("　", "");
            char unit = '\0';
            if (t.EndsWith("K", StringComparison.OrdinalIgnoreCase))
            {
                unit = 'k';
                t = t.Substring(0, t.Length - 1);
            }
            else if (t.EndsWith("M", StringComparison.OrdinalIgnoreCase))
            {
                unit = 'M';
                t = t.Substring(0, t.Length - 1);
            }
            // Parsing uses the invariant culture with NumberStyles.Float, which has no thousands
            // separator. So "3,5M" is rejected, while "1e3k" is accepted as 1000. The num <= 0
            // test rejects "0" and negative values.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double num) || num <= 0) return false;
            // "0.###" rounds to at most three decimals and drops trailing zeros: 2.50 gives "2.5"
            // and 1.23456 gives "1.235".
            string valPart = num.ToString("0.###", CultureInfo.InvariantCulture);
            normalized = unit == 'k' ? (valPart + "k") : (valPart + "M");
            return true;
        }

        /// <summary>
        /// The manual text box can be edited only when the manual item is selected and the dialog
        /// is not in copy mode. The label brush is set to the same fixed gray in every case. The
        /// method returns without change if any of the three named controls is null.
        /// </summary>
        private void UpdateManualBitrateInputState()
        {
            if (TxtManualBitrate == null || TxtManualBitrateLabel == null || TxtManualBitrateNote == null) return;

            bool isManual = IsManualBitrate;
            TxtManualBitrate.IsEnabled = !SettingsDisabled && isManual;
            TxtManualBitrateLabel.Foreground = new SolidColorBrush(Color.FromRgb(159, 164, 178));
        }

        /// <summary>
        /// Trims the selected item's tag before comparing. No selection, or a tag that is not a
        /// string, counts as not manual.
        /// </summary>
        private bool IsManualBitrate
        {
            get
            {
                if (CmbVideoBitrate.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
                {
                    return string.Equals(tag.Trim(), ManualBitrateTag, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        /// <summary>
        /// A bitrate change also refreshes the CRF state, because choosing a fixed bitrate turns
        /// CRF off (see IsAutoBitrate).
        /// </summary>
        private void CmbVideoBitrate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents) return;
            UpdateManualBitrateInputState();
            UpdateCrfEnabledState();
        }

        /// <summary>
        /// Same matching as SelectBitrateItem, except that a blank tag selects the first item
        /// instead of leaving the selection unchanged.
        /// </summary>
        private void SelectFpsItem(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                CmbVideoFps.SelectedIndex = 0;
                return;
            }
            for (int i = 0; i < CmbVideoFps.Items.Count; i++)
            {
                if (CmbVideoFps.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    CmbVideoFps.SelectedIndex = i;
                    return;
                }
            }
            SelectManualFpsItem();
            TxtManualFps.Text = tag.Trim();
        }

        private void SelectManualFpsItem()
        {
            for (int i = 0; i < CmbVideoFps.Items.Count; i++)
            {
                if (CmbVideoFps.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, ManualFpsTag, StringComparison.OrdinalIgnoreCase))
                {
                    CmbVideoFps.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Accepts a plain number in the range (0, 300] with no unit suffix. For example, "29.970"
        /// becomes "29.97", while "0", "301" and "60fps" are rejected. Spaces are removed and the
        /// number is formatted as in TryNormalizeManualBitrate.
        /// </summary>
        private static bool TryNormalizeManualFps(string input, out string normalized)
        {
            normalized = "";
            if (string.IsNullOrWhiteSpace(input)) return false;
            string t = input.Trim().Replace(" ", "").Replace("　", "");
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double num) || num <= 0 || num > 300) return false;
            normalized = num.ToString("0.###", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Same enabling rule as the manual bitrate box: editable only in manual mode and outside
        /// copy mode.
        /// </summary>
        private void UpdateManualFpsInputState()
        {
            if (TxtManualFps == null || TxtManualFpsLabel == null || TxtManualFpsNote == null) return;

            bool isManual = IsManualFps;
            TxtManualFps.IsEnabled = !SettingsDisabled && isManual;
            TxtManualFpsLabel.Foreground = new SolidColorBrush(Color.FromRgb(159, 164, 178));
        }

        private bool IsManualFps
        {
            get
            {
                if (CmbVideoFps.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
                {
                    return string.Equals(tag.Trim(), ManualFpsTag, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        /// <summary>
        /// FPS has no link to CRF, so only the manual box state is refreshed.
        /// </summary>
        private void CmbVideoFps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents) return;
            UpdateManualFpsInputState();
        }

        /// <summary>
        /// Blocks typed text unless it is made only of digits and dots. Input such as "1.2.3" still
        /// gets through and is then rejected by TryNormalizeManualFps. Pasted text does not raise
        /// PreviewTextInput, so the parse helpers remain the actual validation.
        /// </summary>
        private void FpsNumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.]+$");
        }

        /// <summary>
        /// Rebuilds the preset combo with the option labels as content and the option values as
        /// tags. When currentValue matches no tag (case-insensitive), the first item is selected.
        /// With no options the combo is left empty and has no selection.
        /// </summary>
        private void BuildPresetItems(PresetOption[] options, string currentValue)
        {
            CmbVideoPreset.Items.Clear();
            foreach (var opt in options)
            {
                CmbVideoPreset.Items.Add(new ComboBoxItem { Content = opt.Label, Tag = opt.Value });
            }
            if (CmbVideoPreset.Items.Count == 0) return;

            int selectedIdx = -1;
            for (int i = 0; i < CmbVideoPreset.Items.Count; i++)
            {
                if (CmbVideoPreset.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, currentValue, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIdx = i;
                    break;
                }
            }
            CmbVideoPreset.SelectedIndex = selectedIdx >= 0 ? selectedIdx : 0;
        }

        /// <summary>
        /// CRF can be edited only when the bitrate is "auto" and the dialog is not in copy mode.
        /// The note shows one of three messages: copy mode, CRF in use, or CRF disabled by a fixed
        /// bitrate. It does nothing while events are suppressed.
        /// </summary>
        private void UpdateCrfEnabledState()
        {
            if (_suppressEvents) return;
            bool autoBitrate = IsAutoBitrate;
            TxtVideoCrf.IsEnabled = !SettingsDisabled && autoBitrate;
            if (SettingsDisabled)
            {
                TxtCrfNote.Text = "※ 現在の形式はコピー（無変換）のため映像設定は使用されません。";
            }
            else if (autoBitrate)
            {
                TxtCrfNote.Text = "※ ビットレートが auto のため、CRF（映像品質）が使用されます。";
            }
            else
            {
                TxtCrfNote.Text = "※ ビットレートが指定されているため、CRF（映像品質）は無効です。";
            }
        }

        /// <summary>
        /// True when the selected item's trimmed tag is "auto". No selection also counts as auto,
        /// so CRF stays enabled in that case. The manual item is not auto, so a manual bitrate
        /// disables CRF.
        /// </summary>
        private bool IsAutoBitrate
        {
            get
            {
                if (CmbVideoBitrate.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
                {
                    return string.Equals(tag.Trim(), "auto", StringComparison.OrdinalIgnoreCase);
                }
                return true;
            }
        }

        /// <summary>
        /// Validates the settings in order: bitrate, CRF, FPS, preset, screen. A manual bitrate or
        /// FPS that fails validation shows a warning and returns with the dialog still open. Only
        /// when every step passes does it set DialogResult to true, which makes ShowDialog return
        /// true to the caller.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // 1. 映像（ビットレート）
            if (IsManualBitrate)
            {
                // A manual bitrate is stored in its normalized form. For example, typing "1500 K"
                // stores "1500k".
                if (!TryNormalizeManualBitrate(TxtManualBitrate.Text, out string normalized))
                {
                    MessageBox.Show(this, "マニュアルのビットレートに有効な値が入力されていません。\n例: 3.5M / 1500k / 2500k（数字のみは Mbps として扱います）", "映像設定", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SelectedBitrate = normalized;
            }
            else
            {
                // For a preset bitrate item the trimmed tag is stored. An item with an empty tag
                // leaves the previous SelectedBitrate in place.
                if (CmbVideoBitrate.SelectedItem is ComboBoxItem cbbi && cbbi.Tag is string t && !string.IsNullOrWhiteSpace(t))
                {
                    SelectedBitrate = t.Trim();
                }
            }

            // 1.5 映像品質 CRF
            if (int.TryParse(TxtVideoCrf.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int crfVal) && crfVal >= 0 && crfVal <= 63)
            {
                // Only integers from 0 to 63 are accepted. Non-numeric or out-of-range text, such
                // as "70", keeps the previous Crf. The text is read even when the box is disabled
                // because a fixed bitrate is selected.
                Crf = crfVal;
            }

            // 2. FPS
            if (IsManualFps)
            {
                // As for the bitrate, a manual FPS outside (0, 300] stops the OK and leaves the
                // dialog open.
                if (!TryNormalizeManualFps(TxtManualFps.Text, out string normalizedFps))
                {
                    MessageBox.Show(this, "マニュアルのフレームレートに有効な数値（1〜300）が入力されていません。\n例: 60 / 50 / 29.97 / 24", "映像設定", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SelectedFps = normalizedFps;
            }
            else
            {
                if (CmbVideoFps.SelectedItem is ComboBoxItem cfbi && cfbi.Tag is string t && !string.IsNullOrWhiteSpace(t))
                {
                    SelectedFps = t.Trim();
                }
            }

            // 3. プリセット
            if (CmbVideoPreset.SelectedItem is ComboBoxItem item && item.Tag is string val)
            {
                // If no preset item is selected, SelectedPreset keeps its previous value.
                SelectedPreset = val.Trim();
            }

            // 4. 画面フィルタ
            ScreenSettings = ReadScreenSettingsFromUI();

            // ScreenSettings was just rebuilt from the controls. Setting DialogResult before Close
            // is what marks the dialog as accepted.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false. Values already
        /// written by BtnTranscodeReset_Click stay on the properties.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Selects the first item whose string tag equals the given tag, ignoring case, and returns
        /// true. A null combo, a null tag or no match returns false and leaves the selection as it
        /// was.
        /// </summary>
        private static bool SelectComboItemByTag(ComboBox? combo, string tag)
        {
            if (combo == null || tag == null) return false;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when nothing is selected or the tag is not a string. The Parse* mappings
        /// then fall back to their defaults.
        /// </summary>
        private static string? GetSelectedTag(ComboBox? combo)
        {
            return (combo?.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        /// <summary>
        /// Each *Tag/Parse* pair must use the same strings as the Tag values of the matching combo
        /// items. An unknown or mistyped tag parses to the default (None here), so a mismatch
        /// silently resets the setting and raises no error. Parsing is case-sensitive, unlike
        /// SelectComboItemByTag.
        /// </summary>
        private static string RotationModeTag(VideoRotationMode mode) => mode switch
        {
            VideoRotationMode.Clockwise90 => "cw90",
            VideoRotationMode.Rotate180 => "rot180",
            VideoRotationMode.CounterClockwise90 => "ccw90",
            VideoRotationMode.FlipHorizontal => "hflip",
            VideoRotationMode.FlipVertical => "vflip",
            _ => "none"
        };

        private static VideoRotationMode ParseRotationMode(string? tag)
        {
            return tag switch
            {
                "cw90" => VideoRotationMode.Clockwise90,
                "rot180" => VideoRotationMode.Rotate180,
                "ccw90" => VideoRotationMode.CounterClockwise90,
                "hflip" => VideoRotationMode.FlipHorizontal,
                "vflip" => VideoRotationMode.FlipVertical,
                _ => VideoRotationMode.None
            };
        }

        /// <summary>
        /// The screen mode tags map in both directions. "none", or any unknown tag, means no
        /// scaling.
        /// </summary>
        private static string ScreenModeTag(VideoScreenMode mode) => mode switch
        {
            VideoScreenMode.Preset1080p => "1080p",
            VideoScreenMode.Preset720p => "720p",
            VideoScreenMode.Preset480p => "480p",
            VideoScreenMode.PresetPortrait1080 => "portrait1080",
            VideoScreenMode.Custom => "custom",
            _ => "none"
        };

        private static VideoScreenMode ParseScreenMode(string? tag)
        {
            return tag switch
            {
                "1080p" => VideoScreenMode.Preset1080p,
                "720p" => VideoScreenMode.Preset720p,
                "480p" => VideoScreenMode.Preset480p,
                "portrait1080" => VideoScreenMode.PresetPortrait1080,
                "custom" => VideoScreenMode.Custom,
                _ => VideoScreenMode.None
            };
        }

        /// <summary>
        /// Both directions fall back to CropScalePad. ParsePipelineOrder therefore only ever yields
        /// one of the three orders that UpdateConfirmationView's switch handles.
        /// </summary>
        private static string PipelineOrderTag(VideoPipelineOrder order) => order switch
        {
            VideoPipelineOrder.ScaleCropPad => "scale_crop_pad",
            VideoPipelineOrder.CropPadScale => "crop_pad_scale",
            _ => "crop_scale_pad"
        };

        private static VideoPipelineOrder ParsePipelineOrder(string? tag)
        {
            return tag switch
            {
                "scale_crop_pad" => VideoPipelineOrder.ScaleCropPad,
                "crop_pad_scale" => VideoPipelineOrder.CropPadScale,
                _ => VideoPipelineOrder.CropScalePad
            };
        }

        /// <summary>
        /// Auto means no aspect-ratio override. It is the default for any other tag.
        /// </summary>
        private static string DarModeTag(VideoDarMode mode) => mode switch
        {
            VideoDarMode.Dar16_9 => "16/9",
            VideoDarMode.Dar4_3 => "4/3",
            VideoDarMode.Dar1_1 => "1/1",
            VideoDarMode.Dar9_16 => "9/16",
            _ => "auto"
        };

        private static VideoDarMode ParseDarMode(string? tag)
        {
            return tag switch
            {
                "16/9" => VideoDarMode.Dar16_9,
                "4/3" => VideoDarMode.Dar4_3,
                "1/1" => VideoDarMode.Dar1_1,
                "9/16" => VideoDarMode.Dar9_16,
                _ => VideoDarMode.Auto
            };
        }
        /// <summary>
        /// Deinterlace tags. None is the default for unknown tags and is also the value
        /// BtnFilterReset_Click restores.
        /// </summary>
        private static string DeinterlaceModeTag(VideoDeinterlaceMode mode) => mode switch
        {
            VideoDeinterlaceMode.BwdifStandard => "bwdif_standard",
            VideoDeinterlaceMode.BwdifBob => "bwdif_bob",
            VideoDeinterlaceMode.Yadif => "yadif",
            _ => "none"
        };

        private static VideoDeinterlaceMode ParseDeinterlaceMode(string? tag)
        {
            return tag switch
            {
                "bwdif_standard" => VideoDeinterlaceMode.BwdifStandard,
                "bwdif_bob" => VideoDeinterlaceMode.BwdifBob,
                "yadif" => VideoDeinterlaceMode.Yadif,
                _ => VideoDeinterlaceMode.None
            };
        }

        /// <summary>
        /// Copies _screenSettings into the screen and filter controls. _currentUiRotation is
        /// updated before the rotation combo is selected. If events are live (as in
        /// BtnScreenReset_Click), the rotation handler then sees no change and skips the crop/pad
        /// confirmation.
        /// </summary>
        private void ApplyScreenSettingsToUI()
        {
            var s = _screenSettings;
            _currentUiRotation = s.Rotation;
            SelectComboItemByTag(CmbRotationMode, RotationModeTag(s.Rotation));
            SelectComboItemByTag(CmbScreenMode, ScreenModeTag(s.Mode));
            TbxScreenCustomWidth.Text = s.CustomWidth.ToString(CultureInfo.InvariantCulture);
            TbxScreenCustomHeight.Text = s.CustomHeight.ToString(CultureInfo.InvariantCulture);
            TbxCropTop.Text = s.CropTop.ToString(CultureInfo.InvariantCulture);
            TbxCropBottom.Text = s.CropBottom.ToString(CultureInfo.InvariantCulture);
            TbxCropLeft.Text = s.CropLeft.ToString(CultureInfo.InvariantCulture);
            TbxCropRight.Text = s.CropRight.ToString(CultureInfo.InvariantCulture);
            TbxPadTop.Text = s.PadTop.ToString(CultureInfo.InvariantCulture);
            TbxPadBottom.Text = s.PadBottom.ToString(CultureInfo.InvariantCulture);
            TbxPadLeft.Text = s.PadLeft.ToString(CultureInfo.InvariantCulture);
            TbxPadRight.Text = s.PadRight.ToString(CultureInfo.InvariantCulture);
            SelectComboItemByTag(CmbPipelineOrder, PipelineOrderTag(s.PipelineOrder));
            SelectComboItemByTag(CmbDarMode, DarModeTag(s.DarMode));
            SelectComboItemByTag(CmbDeinterlaceMode, DeinterlaceModeTag(s.DeinterlaceMode));
            TbxBrightness.Text = s.Brightness.ToString(CultureInfo.InvariantCulture);
            TbxContrast.Text = s.Contrast.ToString(CultureInfo.InvariantCulture);
            TbxSaturation.Text = s.Saturation.ToString(CultureInfo.InvariantCulture);
            TbxGamma.Text = s.Gamma.ToString(CultureInfo.InvariantCulture);
            // Called explicitly because, during the constructor, the screen-mode and pipeline
            // handlers that would normally refresh these are suppressed.
            UpdateScreenControlsEnabledState();
            UpdatePipelineOrderDescription();
        }

        /// <summary>
        /// Builds a new settings object from the current control text on every call, ignoring
        /// _screenSettings. Bad text falls back to defaults. For example, width "-1" or "" gives
        /// 1920, crop "abc" gives 0, and brightness "250" is clamped to 100.
        /// </summary>
        private VideoScreenSettings ReadScreenSettingsFromUI()
        {
            return new VideoScreenSettings
            {
                Rotation = ParseRotationMode(GetSelectedTag(CmbRotationMode)),
                Mode = ParseScreenMode(GetSelectedTag(CmbScreenMode)),
                CustomWidth = ParseNonNegativeInt(TbxScreenCustomWidth.Text, 1920),
                CustomHeight = ParseNonNegativeInt(TbxScreenCustomHeight.Text, 1080),
                CropTop = ParseNonNegativeInt(TbxCropTop.Text, 0),
                CropBottom = ParseNonNegativeInt(TbxCropBottom.Text, 0),
                CropLeft = ParseNonNegativeInt(TbxCropLeft.Text, 0),
                CropRight = ParseNonNegativeInt(TbxCropRight.Text, 0),
                PadTop = ParseNonNegativeInt(TbxPadTop.Text, 0),
                PadBottom = ParseNonNegativeInt(TbxPadBottom.Text, 0),
                PadLeft = ParseNonNegativeInt(TbxPadLeft.Text, 0),
                PadRight = ParseNonNegativeInt(TbxPadRight.Text, 0),
                PipelineOrder = ParsePipelineOrder(GetSelectedTag(CmbPipelineOrder)),
                DarMode = ParseDarMode(GetSelectedTag(CmbDarMode)),
                DeinterlaceMode = ParseDeinterlaceMode(GetSelectedTag(CmbDeinterlaceMode)),
                Brightness = ParseClampedInt(TbxBrightness.Text, -100, 100, 0),
                Contrast = ParseClampedInt(TbxContrast.Text, -100, 100, 0),
                Saturation = ParseClampedInt(TbxSaturation.Text, -100, 100, 0),
                Gamma = ParseClampedInt(TbxGamma.Text, -100, 100, 0)
            };
        }

        /// <summary>
        /// Returns the parsed value only when it is an integer of at least 0. For example, "12"
        /// gives 12, while "-5", "3.5" or "" give defaultValue.
        /// </summary>
        private static int ParseNonNegativeInt(string? text, int defaultValue)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int val) && val >= 0)
                return val;
            return defaultValue;
        }

        /// <summary>
        /// Out-of-range integers are clamped rather than rejected: "150" with range -100..100 gives
        /// 100, and "-300" gives -100. Only non-integer text returns defaultValue.
        /// </summary>
        private static int ParseClampedInt(string? text, int min, int max, int defaultValue)
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int val))
            {
                return Math.Clamp(val, min, max);
            }
            return defaultValue;
        }

        /// <summary>
        /// Lets through digits and minus signs in any position. Text such as "5-" can be typed but
        /// fails int.TryParse later and becomes the default.
        /// </summary>
        private void SignedNumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9\-]+$");
        }

        /// <summary>
        /// In copy mode every screen and filter control is disabled. Otherwise they are enabled,
        /// except that the custom width and height boxes follow the screen mode. CmbScreenMode is
        /// only touched in the copy-mode branch. Since SettingsDisabled is set only in the
        /// constructor, it keeps whatever state it already had.
        /// </summary>
        private void UpdateScreenControlsEnabledState()
        {
            if (SettingsDisabled)
            {
                if (CmbRotationMode != null) CmbRotationMode.IsEnabled = false;
                CmbScreenMode.IsEnabled = false;
                TbxScreenCustomWidth.IsEnabled = false;
                TbxScreenCustomHeight.IsEnabled = false;
                TbxCropTop.IsEnabled = false;
                TbxCropBottom.IsEnabled = false;
                TbxCropLeft.IsEnabled = false;
                TbxCropRight.IsEnabled = false;
                TbxPadTop.IsEnabled = false;
                TbxPadBottom.IsEnabled = false;
                TbxPadLeft.IsEnabled = false;
                TbxPadRight.IsEnabled = false;
                CmbPipelineOrder.IsEnabled = false;
                CmbDarMode.IsEnabled = false;
                BtnScreenReset.IsEnabled = false;
                BtnOpenCropPreview.IsEnabled = false;
                if (CmbDeinterlaceMode != null) CmbDeinterlaceMode.IsEnabled = false;
                if (BtnOpenColorPreview != null) BtnOpenColorPreview.IsEnabled = false;
                if (TbxBrightness != null) TbxBrightness.IsEnabled = false;
                if (TbxContrast != null) TbxContrast.IsEnabled = false;
                if (TbxSaturation != null) TbxSaturation.IsEnabled = false;
                if (TbxGamma != null) TbxGamma.IsEnabled = false;
                if (BtnFilterReset != null) BtnFilterReset.IsEnabled = false;
            }
            else
            {
                if (CmbRotationMode != null) CmbRotationMode.IsEnabled = true;
                // Custom width and height can be edited only when the screen mode is Custom.
                // CmbScreenMode_SelectionChanged calls this method again whenever the mode
                // changes.
                bool isCustom = ParseScreenMode(GetSelectedTag(CmbScreenMode)) == VideoScreenMode.Custom;
                TbxScreenCustomWidth.IsEnabled = isCustom;
                TbxScreenCustomHeight.IsEnabled = isCustom;

                BtnOpenCropPreview.IsEnabled = true;
                TbxCropTop.IsEnabled = true;
                TbxCropBottom.IsEnabled = true;
                TbxCropLeft.IsEnabled = true;
                TbxCropRight.IsEnabled = true;
                TbxPadTop.IsEnabled = true;
                TbxPadBottom.IsEnabled = true;
                TbxPadLeft.IsEnabled = true;
                TbxPadRight.IsEnabled = true;

                CmbPipelineOrder.IsEnabled = true;
                CmbDarMode.IsEnabled = true;
                BtnScreenReset.IsEnabled = true;

                if (CmbDeinterlaceMode != null) CmbDeinterlaceMode.IsEnabled = true;
                if (BtnOpenColorPreview != null) BtnOpenColorPreview.IsEnabled = true;
                if (TbxBrightness != null) TbxBrightness.IsEnabled = true;
                if (TbxContrast != null) TbxContrast.IsEnabled = true;
                if (TbxSaturation != null) TbxSaturation.IsEnabled = true;
                if (TbxGamma != null) TbxGamma.IsEnabled = true;
                if (BtnFilterReset != null) BtnFilterReset.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows a description of the selected filter order: crop-scale-pad, scale-crop-pad, or
        /// crop-pad-scale.
        /// </summary>
        private void UpdatePipelineOrderDescription()
        {
            if (TxtPipelineOrderDescription == null) return;
            var order = ParsePipelineOrder(GetSelectedTag(CmbPipelineOrder));
            TxtPipelineOrderDescription.Text = order switch
            {
                VideoPipelineOrder.CropScalePad => "※【標準】不要部分を切り落としてから目的の解像度にリサイズし、外枠に余白を追加します。",
                VideoPipelineOrder.ScaleCropPad => "※【基準サイズ加減算】動画を一旦基準解像度にリサイズした上で、ピクセル単位で引き算・足し算を行います。",
                VideoPipelineOrder.CropPadScale => "※【画面完成後リサイズ】不要部分のカットと黒帯の追加を行って画面を完成させてから、最後に全体を目的の解像度に当てはめます。",
                _ => ""
            };
        }

        /// <summary>
        /// A rotation change while any crop or pad value is non-zero asks whether to zero them. Yes
        /// zeroes all eight boxes and accepts the rotation. No puts the combo back to the last
        /// accepted rotation. With all values zero the rotation is accepted without asking.
        /// </summary>
        private void CmbRotationMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents) return;
            var selectedRotation = ParseRotationMode(GetSelectedTag(CmbRotationMode));
            if (selectedRotation != _currentUiRotation)
            {
                int cropT = ParseNonNegativeInt(TbxCropTop.Text, 0);
                int cropB = ParseNonNegativeInt(TbxCropBottom.Text, 0);
                int cropL = ParseNonNegativeInt(TbxCropLeft.Text, 0);
                int cropR = ParseNonNegativeInt(TbxCropRight.Text, 0);
                int padT = ParseNonNegativeInt(TbxPadTop.Text, 0);
                int padB = ParseNonNegativeInt(TbxPadBottom.Text, 0);
                int padL = ParseNonNegativeInt(TbxPadLeft.Text, 0);
                int padR = ParseNonNegativeInt(TbxPadRight.Text, 0);

                // Only positive values count: a box holding "-3" or text parses to 0 and does not
                // trigger the question.
                if (cropT > 0 || cropB > 0 || cropL > 0 || cropR > 0 || padT > 0 || padB > 0 || padL > 0 || padR > 0)
                {
                    var res = MessageBox.Show(
                        this,
                        "画面の向きや回転を変更すると、現在設定されている切り抜き（Crop）および余白（Pad）の値との間に不整合が生じる可能性があります。\n\n切り抜きと余白の値を「0」にリセットして変更を適用しますか？",
                        "向き・回転の変更確認",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning
                    );

                    if (res == MessageBoxResult.Yes)
                    {
                        TbxCropTop.Text = "0";
                        TbxCropBottom.Text = "0";
                        TbxCropLeft.Text = "0";
                        TbxCropRight.Text = "0";
                        TbxPadTop.Text = "0";
                        TbxPadBottom.Text = "0";
                        TbxPadLeft.Text = "0";
                        TbxPadRight.Text = "0";
                        _currentUiRotation = selectedRotation;
                    }
                    else
                    {
                        // Suppression makes the programmatic revert run this handler without
                        // effect. The return skips accepting the rejected rotation.
                        _suppressEvents = true;
                        try
                        {
                            SelectComboItemByTag(CmbRotationMode, RotationModeTag(_currentUiRotation));
                        }
                        finally
                        {
                            _suppressEvents = false;
                        }
                        return;
                    }
                }
                else
                {
                    _currentUiRotation = selectedRotation;
                }
            }
        }

        private void CmbScreenMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents) return;
            UpdateScreenControlsEnabledState();
        }

        private void CmbPipelineOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents) return;
            UpdatePipelineOrderDescription();
        }

        /// <summary>
        /// Requires an existing video file. It passes the current crop values, plus the rotation
        /// filter for the selected rotation alone, to CropPreviewWindow. Only the four crop boxes
        /// are updated, and only if the preview returns true. Any exception is shown as an error
        /// message.
        /// </summary>
        private void BtnOpenCropPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_videoPath) || !File.Exists(_videoPath))
                {
                    MessageBox.Show("動画ファイルが読み込まれていません。\n動画を開いてから「プレビュー画面から設定」をご利用ください。", "プレビュー画面から設定", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                int top = ParseNonNegativeInt(TbxCropTop.Text, 0);
                int bottom = ParseNonNegativeInt(TbxCropBottom.Text, 0);
                int left = ParseNonNegativeInt(TbxCropLeft.Text, 0);
                int right = ParseNonNegativeInt(TbxCropRight.Text, 0);

                var currentRot = ParseRotationMode(GetSelectedTag(CmbRotationMode));
                // The temporary settings carry only Rotation; all other fields stay at their
                // defaults for this filter build.
                string rotateFilterForPreview = VideoTranscode.BuildRotationFilter(new VideoScreenSettings { Rotation = currentRot });

                var previewWin = new CropPreviewWindow(_videoPath, _ffmpegPath, _currentSeconds, _durationSeconds, top, bottom, left, right, rotateFilterForPreview)
                {
                    Owner = this
                };

                if (previewWin.ShowDialog() == true)
                {
                    TbxCropTop.Text = previewWin.ResultCropTop.ToString(CultureInfo.InvariantCulture);
                    TbxCropBottom.Text = previewWin.ResultCropBottom.ToString(CultureInfo.InvariantCulture);
                    TbxCropLeft.Text = previewWin.ResultCropLeft.ToString(CultureInfo.InvariantCulture);
                    TbxCropRight.Text = previewWin.ResultCropRight.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("プレビュー画面の表示中にエラーが発生しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Passes the colour preview a rotation filter and a crop filter built from the current
        /// controls, plus the clamped colour values, so the adjustment is judged on the rotated and
        /// cropped image. Only the four colour boxes are written back when the preview returns
        /// true.
        /// </summary>
        private void BtnOpenColorPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_videoPath) || !File.Exists(_videoPath))
                {
                    MessageBox.Show("動画ファイルが読み込まれていません。\n動画を開いてから「プレビュー画面から設定」をご利用ください。", "プレビュー画面から設定", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var currentRot = ParseRotationMode(GetSelectedTag(CmbRotationMode));
                var uptoSettings = ReadScreenSettingsFromUI();
                uptoSettings.Rotation = currentRot;
                string rotateFilterForPreview = VideoTranscode.BuildRotationFilter(uptoSettings);

                string cropFilterForPreview = "";
                if (uptoSettings.CropTop > 0 || uptoSettings.CropBottom > 0 || uptoSettings.CropLeft > 0 || uptoSettings.CropRight > 0)
                {
                    // Width and height are rounded down to even numbers. For example, iw 1920 with
                    // left 5 and right 10 gives trunc(1905/2)*2 = 1904. The offsets are the left
                    // and top crop values.
                    cropFilterForPreview = $"crop=w='trunc((iw-{uptoSettings.CropLeft}-{uptoSettings.CropRight})/2)*2':h='trunc((ih-{uptoSettings.CropTop}-{uptoSettings.CropBottom})/2)*2':x={uptoSettings.CropLeft}:y={uptoSettings.CropTop}";
                }

                int br = ParseClampedInt(TbxBrightness.Text, -100, 100, 0);
                int co = ParseClampedInt(TbxContrast.Text, -100, 100, 0);
                int sa = ParseClampedInt(TbxSaturation.Text, -100, 100, 0);
                int ga = ParseClampedInt(TbxGamma.Text, -100, 100, 0);

                var previewWin = new ColorPreviewWindow(_videoPath, _ffmpegPath, _currentSeconds, _durationSeconds, rotateFilterForPreview, cropFilterForPreview, br, co, sa, ga)
                {
                    Owner = this
                };

                if (previewWin.ShowDialog() == true)
                {
                    TbxBrightness.Text = previewWin.ResultBrightness.ToString(CultureInfo.InvariantCulture);
                    TbxContrast.Text = previewWin.ResultContrast.ToString(CultureInfo.InvariantCulture);
                    TbxSaturation.Text = previewWin.ResultSaturation.ToString(CultureInfo.InvariantCulture);
                    TbxGamma.Text = previewWin.ResultGamma.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("色調整プレビュー画面の表示中にエラーが発生しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the screen tab to a fresh VideoScreenSettings. The colour and deinterlace values
        /// are read first so they survive the reset.
        /// </summary>
        private void BtnScreenReset_Click(object sender, RoutedEventArgs e)
        {
            int bx = ParseClampedInt(TbxBrightness.Text, -100, 100, 0);
            int cx = ParseClampedInt(TbxContrast.Text, -100, 100, 0);
            int sx = ParseClampedInt(TbxSaturation.Text, -100, 100, 0);
            int gx = ParseClampedInt(TbxGamma.Text, -100, 100, 0);
            // Colour values and the deinterlace mode are kept as the フィルタ tab shows them.
            var currentDeint = ParseDeinterlaceMode(GetSelectedTag(CmbDeinterlaceMode));

            _screenSettings = new VideoScreenSettings
            {
                Brightness = bx,
                Contrast = cx,
                Saturation = sx,
                Gamma = gx,
                DeinterlaceMode = currentDeint
            };
            // ApplyScreenSettingsToUI then writes the defaults into the controls and sets
            // _currentUiRotation from the new settings before selecting the rotation item.
            _currentUiRotation = VideoRotationMode.None;
            ApplyScreenSettingsToUI();
        }

        /// <summary>
        /// Clears deinterlacing and puts all four colour boxes back to "0". The screen tab controls
        /// are not touched.
        /// </summary>
        private void BtnFilterReset_Click(object sender, RoutedEventArgs e)
        {
            // Updates both the stored settings and the combo box.
            _screenSettings.DeinterlaceMode = VideoDeinterlaceMode.None;
            SelectComboItemByTag(CmbDeinterlaceMode, DeinterlaceModeTag(VideoDeinterlaceMode.None));
            TbxBrightness.Text = "0";
            TbxContrast.Text = "0";
            TbxSaturation.Text = "0";
            TbxGamma.Text = "0";
        }

        /// <summary>
        /// Restores the conversion tab to auto bitrate, CRF 23, auto FPS and preset "p4". The
        /// public result properties change here at once, before OK or Cancel is pressed.
        /// </summary>
        private void BtnTranscodeReset_Click(object sender, RoutedEventArgs e)
        {
            // 1. ビットレート: 「auto」 に選択、マニュアルのテキストをクリア
            SelectBitrateItem("auto");
            TxtManualBitrate.Text = string.Empty;

            // 2. CRF: 「23」 を入力
            Crf = 23;
            TxtVideoCrf.Text = "23";

            // 3. FPS: 「auto」 に選択、マニュアルのテキストをクリアし、指定Fpsを空に
            SelectFpsItem("auto");
            TxtManualFps.Text = string.Empty;
            SelectedFps = "auto";
            UpdateManualFpsInputState();

            // 4. プリセット: 「p4」 を選択
            if (!SelectComboItemByTag(CmbVideoPreset, "p4"))
            {
                // 万が一 p4 を見つけられなかった場合は、0番目の項目に選択
                if (CmbVideoPreset.Items.Count > 0)
                {
                    // Without "p4" the first preset is used and its trimmed tag is stored. With no
                    // presets at all, SelectedPreset becomes empty.
                    CmbVideoPreset.SelectedIndex = 0;
                    if (CmbVideoPreset.SelectedItem is ComboBoxItem item && item.Tag is string tagStr)
                    {
                        SelectedPreset = tagStr.Trim();
                    }
                }
                else
                {
                    SelectedPreset = string.Empty;
                }
            }
            else
            {
                SelectedPreset = "p4";
            }

            // --- 状態の再描画とプロパティ同期 ---
            SelectedBitrate = "auto";
            // The selection handlers already ran during the changes above. These calls make sure
            // the manual box and the CRF note reflect the reset state.
            UpdateManualBitrateInputState();
            UpdateCrfEnabledState();
        }

        /// <summary>
        /// The pattern has no anchors, so composed text is blocked only when it contains no digit
        /// at all. The parse helpers still reject anything that is not an integer.
        /// </summary>
        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Regex.IsMatch(e.Text, @"[0-9]");
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so selection changes in nested combos also
        /// reach this handler. It reads TabControlMain's own selected tab, so the confirmation view
        /// is rebuilt whenever that tab is showing.
        /// </summary>
        private void TabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressEvents) return;
            UpdateResetButtonVisibility();
            if (PnlConfirmContainer != null)
            {
                if (TabControlMain.SelectedItem is TabItem tab && (string)tab.Header == "設定確認")
                {
                    UpdateConfirmationView();
                }
            }
        }

        /// <summary>
        /// Shows only the reset button that belongs to the selected tab, chosen by matching the
        /// header text exactly ("変換", "画面", "フィルタ"). Renaming a tab header in the markup therefore
        /// hides its reset button.
        /// </summary>
        private void UpdateResetButtonVisibility()
        {
            if (BtnTranscodeReset == null || BtnScreenReset == null || BtnFilterReset == null) return;
            if (TabControlMain.SelectedItem is TabItem tab)
            {
                string header = tab.Header?.ToString() ?? "";
                BtnTranscodeReset.Visibility = header == "変換" ? Visibility.Visible : Visibility.Collapsed;
                BtnScreenReset.Visibility = header == "画面" ? Visibility.Visible : Visibility.Collapsed;
                BtnFilterReset.Visibility = header == "フィルタ" ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                BtnTranscodeReset.Visibility = Visibility.Collapsed;
                BtnScreenReset.Visibility = Visibility.Collapsed;
                BtnFilterReset.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Formats seconds as hours:minutes:seconds, counting total hours and clamping negatives to
        /// 0. For example, 3725 gives "01:02:05" and -4 gives "00:00:00".
        /// </summary>
        private static string FormatTime(double seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
        }

        /// <summary>
        /// Rebuilds the confirmation tab from the current control values, not from the public
        /// properties. Cards are added in processing order: deinterlace, rotation, then crop,
        /// scale, colour and pad in the chosen pipeline order, then aspect ratio, and finally the
        /// encode summary. It also sets up the test-preview button.
        /// </summary>
        private void UpdateConfirmationView()
        {
            PnlConfirmContainer.Children.Clear();

            // --- "テスト変換プレビュー" ボタンの表示と状態制御 ---
            if (BtnTestPreview != null && TxtTestPreviewNote != null)
            {
                // The test transcode is offered only outside copy mode and with an existing video
                // file. The note explains which of the two conditions blocks it.
                if (SettingsDisabled || string.IsNullOrEmpty(_videoPath) || !File.Exists(_videoPath))
                {
                    BtnTestPreview.IsEnabled = false;
                    TxtTestPreviewNote.Text = SettingsDisabled ? "※ 現在の形式は「コピー (無変換)」のため、テスト変換は無効です。" : "※ 動画ファイルが読み込まれていないため、テスト変換は無効です。";
                }
                else
                {
                    BtnTestPreview.IsEnabled = true;
                    // A clip of at most 10 seconds is converted whole. Longer clips use the middle
                    // 10 seconds.
                    if (_durationSeconds <= 10.0)
                    {
                        BtnTestPreview.Content = $"▶ テスト変換プレビュー（全編: {_durationSeconds:0.#}秒）";
                        TxtTestPreviewNote.Text = $"動画尺が10秒以下のため、全編（{_durationSeconds:0.#}秒）を音声なしでテスト変換して確認します。";
                    }
                    else
                    {
                        BtnTestPreview.Content = "▶ 10秒テスト変換プレビュー（動画中央部）";
                        // For a 70-second video, startSec = (70 - 10) / 2 = 30, so the window is
                        // 00:00:30 to 00:00:40. BtnTestPreview_Click uses the same formula, and
                        // the two must stay in step.
                        double startSec = (_durationSeconds - 10.0) / 2.0;
                        TxtTestPreviewNote.Text = $"動画の中央部分（{FormatTime(startSec)} 〜 {FormatTime(startSec + 10.0)} の10秒間）を音声なしでテスト変換して確認します。";
                    }
                }
            }
            // ----------------------------------------

            if (SettingsDisabled)
            {
                // In copy mode only a warning card is shown, and no step cards are built.
                var copyCard = CreateConfirmCard("⚠️ コピー（無変換）モード", "現在の映像形式は「コピー（無変換）」に設定されています。\n解像度・切り抜き・余白・向き・色調整などの画面フィルターは一切適用されず、元のストリームのまま無劣化で出力されます。\n\n※画面加工を適用したい場合は、「映像形式」を再エンコード（Hardware / CPU）に変更してください。", true);
                PnlConfirmContainer.Children.Add(copyCard);
                return;
            }

            // stepIndex is captured by reference by the card lambdas below, so steps are numbered
            // by the order in which cards are actually added. For example, crop plus 720p in
            // CropScalePad order gives Step 1 crop, Step 2 scale, Step 3 encode.
            int stepIndex = 1;
            var currentScreen = ReadScreenSettingsFromUI();

            // 0. インターレース解除 (Deinterlace)
            if (currentScreen.DeinterlaceMode != VideoDeinterlaceMode.None)
            {
                string deintDesc = currentScreen.DeinterlaceMode switch
                {
                    VideoDeinterlaceMode.BwdifStandard => "Bwdif（標準・推奨 約30fps）",
                    VideoDeinterlaceMode.BwdifBob => "Bwdif（滑らか倍速 約60fps）",
                    VideoDeinterlaceMode.Yadif => "Yadif（定番 約30fps）",
                    _ => ""
                };
                var d0 = CreateConfirmCard($"Step {stepIndex++}: インターレース解除 (Deinterlace)", deintDesc, false);
                PnlConfirmContainer.Children.Add(d0);
            }

            // 1. 回転
            if (currentScreen.Rotation != VideoRotationMode.None)
            {
                string rotDesc = currentScreen.Rotation switch
                {
                    VideoRotationMode.Clockwise90 => "右に90°回転 (時計回り)",
                    VideoRotationMode.Rotate180 => "180°回転 (上下反転＋左右反転)",
                    VideoRotationMode.CounterClockwise90 => "左に90°回転 (反時計回り)",
                    VideoRotationMode.FlipHorizontal => "左右反転 (水平ミラー)",
                    VideoRotationMode.FlipVertical => "上下反転 (垂直ミラー)",
                    _ => ""
                };
                var d1 = CreateConfirmCard($"Step {stepIndex++}: 向き・回転 (Rotation)", rotDesc, false);
                PnlConfirmContainer.Children.Add(d1);
            }

            // 各設定情報をクロージャで定義
            Action addCropCard = () =>
            {
                // Each lambda adds its card only when its setting is active, so empty steps take
                // no step number.
                if (currentScreen.CropTop > 0 || currentScreen.CropBottom > 0 || currentScreen.CropLeft > 0 || currentScreen.CropRight > 0)
                {
                    var desc = $"上: {currentScreen.CropTop}px ／ 下: {currentScreen.CropBottom}px ／ 左: {currentScreen.CropLeft}px ／ 右: {currentScreen.CropRight}px を切り落とし";
                    var d = CreateConfirmCard($"Step {stepIndex++}: 切り抜き (Crop)", desc, false);
                    PnlConfirmContainer.Children.Add(d);
                }
            };

            Action addScaleCard = () =>
            {
                if (currentScreen.Mode != VideoScreenMode.None)
                {
                    // The preset descriptions are fixed display text in this method and are not
                    // derived from other code.
                    string desc = currentScreen.Mode switch
                    {
                        VideoScreenMode.Preset1080p => $"1080p Full HD (1920×1080)",
                        VideoScreenMode.Preset720p => $"720p HD (1280×720)",
                        VideoScreenMode.Preset480p => $"480p SD (854×480)",
                        VideoScreenMode.PresetPortrait1080 => $"縦動画 Full HD (1080×1920)",
                        VideoScreenMode.Custom => $"カスタム指定 ({currentScreen.CustomWidth}px × {currentScreen.CustomHeight}px)",
                        _ => ""
                    };
                    var d = CreateConfirmCard($"Step {stepIndex++}: 解像度変更 (Scale)", desc, false);
                    PnlConfirmContainer.Children.Add(d);
                }
            };

            Action addColorCard = () =>
            {
                if (currentScreen.Brightness != 0 || currentScreen.Contrast != 0 || currentScreen.Saturation != 0 || currentScreen.Gamma != 0)
                {
                    var desc = $"明るさ: {currentScreen.Brightness}% ／ コントラスト: {currentScreen.Contrast}% ／ 彩度: {currentScreen.Saturation}% ／ ガンマ: {currentScreen.Gamma}%";
                    var d = CreateConfirmCard($"Step {stepIndex++}: 色調整 (Color)", desc, false);
                    PnlConfirmContainer.Children.Add(d);
                }
            };

            Action addPadCard = () =>
            {
                if (currentScreen.PadTop > 0 || currentScreen.PadBottom > 0 || currentScreen.PadLeft > 0 || currentScreen.PadRight > 0)
                {
                    var desc = $"上: {currentScreen.PadTop}px ／ 下: {currentScreen.PadBottom}px ／ 左: {currentScreen.PadLeft}px ／ 右: {currentScreen.PadRight}px に黒帯を追加";
                    var d = CreateConfirmCard($"Step {stepIndex++}: 余白追加 (Pad)", desc, false);
                    PnlConfirmContainer.Children.Add(d);
                }
            };

            // switch の出力順に従い解説カードをロード
            switch (currentScreen.PipelineOrder)
            {
                // Each case lists the same four cards in that order's sequence. Colour stays
                // before pad in all three orders.
                case VideoPipelineOrder.CropScalePad:
                    addCropCard();
                    addScaleCard();
                    addColorCard();
                    addPadCard();
                    break;
                case VideoPipelineOrder.ScaleCropPad:
                    addScaleCard();
                    addCropCard();
                    addColorCard();
                    addPadCard();
                    break;
                case VideoPipelineOrder.CropPadScale:
                    addCropCard();
                    addColorCard();
                    addPadCard();
                    addScaleCard();
                    break;
            }

            // 3. アスペクト比（dar）上書き
            if (currentScreen.DarMode != VideoDarMode.Auto)
            {
                // Aspect-ratio cards follow the pipeline steps and appear only when the mode is
                // not Auto.
                string darDesc = currentScreen.DarMode switch
                {
                    VideoDarMode.Dar16_9 => "16:9 に強制設定",
                    VideoDarMode.Dar4_3 => "4:3 に強制設定",
                    VideoDarMode.Dar1_1 => "1:1 に強制設定",
                    VideoDarMode.Dar9_16 => "9:16 に強制設定",
                    _ => ""
                };
                var dDar = CreateConfirmCard($"Step {stepIndex++}: アスペクト比メタデータ (setdar)", darDesc, false);
                PnlConfirmContainer.Children.Add(dDar);
            }

            // 3.5 エンコード（映像設定: ビットレート、品質/FPS、プリセット）
            string bitrateShort;
            // The summary shows the raw manual text, not the normalized value. For a preset item
            // it shows the item's label (Content), with "auto" when nothing is selected.
            if (IsManualBitrate)
            {
                bitrateShort = string.IsNullOrWhiteSpace(TxtManualBitrate.Text) ? "未入力" : TxtManualBitrate.Text.Trim();
            }
            else
            {
                bitrateShort = (CmbVideoBitrate.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "auto";
            }

            // The CRF text is shown as typed, even if BtnOk_Click would reject it.
            string crfShort = IsAutoBitrate ? $"CRF {TxtVideoCrf.Text}" : "無効 (固定ビットレート優先)";
            
            string fpsShort;
            if (IsManualFps)
            {
                fpsShort = string.IsNullOrWhiteSpace(TxtManualFps.Text) ? "未入力" : (TxtManualFps.Text.Trim() + " fps (固定CFR)");
            }
            else
            {
                // For a preset FPS item the tag is shown, such as "30 fps (固定CFR)", with "auto"
                // described as keeping the source frame rate.
                var fpsTag = (CmbVideoFps.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
                fpsShort = string.Equals(fpsTag, "auto", StringComparison.OrdinalIgnoreCase) ? "auto (元のfpsを維持)" : (fpsTag + " fps (固定CFR)");
            }

            string presetShort = (CmbVideoPreset.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "未設定";

            string encodeDesc = $"形式: {CurrentCodec}\nビットレート: {bitrateShort}\n品質: {crfShort}\nフレームレート: {fpsShort}\nプリセット: {presetShort}";
            var dEnc = CreateConfirmCard($"Step {stepIndex++}: 映像エンコード出力", encodeDesc, false);
            PnlConfirmContainer.Children.Add(dEnc);

            // エンコード出力以外のカードが一枚も無かった場合は「画面フィルターなし」と表示する
            if (stepIndex == 2)
            {
                // stepIndex starts at 1 and the encode card always adds one, so a value of 2 means
                // no filter card was added. The info card is then inserted at the top.
                var noOpCard = CreateConfirmCard("ℹ️ 画面フィルターなし", "解像度変更・切り抜き・回転・色調整などの画面フィルターは指定されていません。元映像の画面サイズ・向きを維持してエンコード出力します。", false);
                PnlConfirmContainer.Children.Insert(0, noOpCard);
            }
        }

        /// <summary>
        /// Builds one confirmation card: a rounded bordered box holding a bold title and a wrapped
        /// description. Warning cards get a translucent amber background and border. The caller
        /// adds the returned Border to the panel.
        /// </summary>
        private static Border CreateConfirmCard(string title, string description, bool isWarning = false)
        {
            var border = new Border
            {
                Background = isWarning ? new SolidColorBrush(Color.FromArgb(40, 255, 170, 0)) : new SolidColorBrush(Color.FromRgb(38, 40, 46)),
                BorderBrush = isWarning ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) : new SolidColorBrush(Color.FromRgb(53, 56, 66)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var panel = new StackPanel();
            var tbTitle = new TextBlock
            {
                Text = title,
                Foreground = isWarning ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) : new SolidColorBrush(Color.FromRgb(255, 170, 0)),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            var tbDesc = new TextBlock
            {
                Text = description,
                Foreground = isWarning ? new SolidColorBrush(Color.FromRgb(238, 238, 238)) : new SolidColorBrush(Color.FromRgb(159, 164, 178)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18
            };

            panel.Children.Add(tbTitle);
            panel.Children.Add(tbDesc);
            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Modal window built entirely in code that plays the test-transcode file muted and on a
        /// loop. A 50 ms timer moves the slider and the time text, and loops back to 0 near the
        /// end. The player is created on Loaded, once the host window handle exists, and disposed
        /// on Closed.
        /// </summary>
        internal sealed class TestPreviewPlaybackDialog : Window
        {
            private readonly string _filePath;
            private readonly double _targetDur;
            private MpvHwndHost? _mpvHost;
            private DirectMpvPlayer? _player;
            private readonly Slider _slider;
            private readonly TextBlock _txtTimeCode;
            private readonly DispatcherTimer _timer;
            private readonly Button _btnPlayPause;
            private bool _isDragging = false;
            private bool _isPlaying = true;

            public TestPreviewPlaybackDialog(string filePath, string title, double targetDur, Window? ownerWindow = null)
            {
                _filePath = filePath;
                // A minimum of 0.5 seconds keeps the slider maximum and the loop threshold
                // positive, even when a zero duration is passed.
                _targetDur = Math.Max(0.5, targetDur);
                if (ownerWindow != null) Owner = ownerWindow;
                Title = title;
                Width = 660;
                Height = 500;
                MinWidth = 450;
                MinHeight = 340;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Background = new SolidColorBrush(Color.FromRgb(27, 28, 32));
                Foreground = new SolidColorBrush(Color.FromRgb(238, 238, 238));

                if (ownerWindow != null)
                {
                    // Copies the owner's implicit Button style so the buttons built in code match
                    // the owner. TryFindResource searches the owner's resource tree and the
                    // application resources.
                    if (ownerWindow.TryFindResource(typeof(Button)) is Style btnStyle)
                    {
                        Resources[typeof(Button)] = btnStyle;
                    }
                }

                var mainGrid = new Grid { Margin = new Thickness(14) };
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var playerBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(17, 18, 21)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(53, 56, 66)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true
                };

                _mpvHost = new MpvHwndHost
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                playerBorder.Child = _mpvHost;
                Grid.SetRow(playerBorder, 0);
                mainGrid.Children.Add(playerBorder);

                var controlGrid = new Grid { Margin = new Thickness(0, 10, 0, 10) };
                controlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                controlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                controlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                _btnPlayPause = new Button
                {
                    Content = "⏸",
                    Width = 36,
                    Height = 28,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 13,
                    ToolTip = "再生 / 一時停止"
                };
                _btnPlayPause.Click += BtnPlayPause_Click;
                Grid.SetColumn(_btnPlayPause, 0);
                controlGrid.Children.Add(_btnPlayPause);

                _slider = new Slider
                {
                    Minimum = 0,
                    Maximum = _targetDur,
                    VerticalAlignment = VerticalAlignment.Center,
                    Focusable = false,
                    Margin = new Thickness(0, 0, 12, 0)
                };

                // While the mouse is held on the slider, the timer stops moving the thumb.
                // Releasing it seeks to the final value.
                _slider.PreviewMouseDown += (s, e) => _isDragging = true;
                _slider.PreviewMouseUp += (s, e) =>
                {
                    _isDragging = false;
                    _player?.SeekExact(_slider.Value);
                };
                // ValueChanged also fires when the timer sets Value. The _isDragging check keeps
                // those updates from seeking, so only user drags seek during playback.
                _slider.ValueChanged += (s, e) =>
                {
                    if (_isDragging)
                    {
                        _player?.SeekExact(_slider.Value);
                        UpdateTimeCodeText(_slider.Value);
                    }
                };
                Grid.SetColumn(_slider, 1);
                controlGrid.Children.Add(_slider);

                _txtTimeCode = new TextBlock
                {
                    Text = "00:00 / " + FormatTime(_targetDur),
                    Foreground = new SolidColorBrush(Color.FromRgb(159, 164, 178)),
                    FontFamily = new FontFamily("Consolas, Segoe UI"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 80,
                    TextAlignment = TextAlignment.Right
                };
                Grid.SetColumn(_txtTimeCode, 2);
                controlGrid.Children.Add(_txtTimeCode);

                Grid.SetRow(controlGrid, 1);
                mainGrid.Children.Add(controlGrid);

                var footerDock = new DockPanel();
                var btnClose = new Button
                {
                    Content = "閉じる",
                    Padding = new Thickness(20, 6, 20, 6),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    IsDefault = true,
                    IsCancel = true
                };

                var primaryStyle = ownerWindow?.TryFindResource("PrimaryButtonStyle") as Style;
                if (primaryStyle != null)
                {
                    btnClose.Style = primaryStyle;
                }

                btnClose.Click += (s, e) => Close();
                DockPanel.SetDock(btnClose, Dock.Right);
                footerDock.Children.Add(btnClose);

                var noteBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(38, 40, 46)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(53, 56, 66)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 4, 8, 4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var noteText = new TextBlock
                {
                    Text = "🔁 自動ループ再生（音声無し映像プレビュー）",
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 0)),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                };
                noteBorder.Child = noteText;
                footerDock.Children.Add(noteBorder);

                Grid.SetRow(footerDock, 2);
                mainGrid.Children.Add(footerDock);

                Content = mainGrid;

                // The 50 ms tick both drives the UI and checks for the loop point. It does nothing
                // until the player exists and reports that it is initialized.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                _timer.Tick += (s, e) =>
                {
                    if (_player == null || !_player.IsInitialized) return;
                    double cur = _player.Position;
                    if (!_isDragging)
                    {
                        _slider.Value = Math.Clamp(cur, 0, _targetDur);
                        UpdateTimeCodeText(cur);
                    }

                    // 完全なクローズドループ（再生中に終端 targetDur に達したら 0 秒にシーク）
                    if (_isPlaying && cur >= _targetDur - 0.12 && _targetDur > 0.0)
                    {
                        // The loop threshold is 0.12 seconds before the end. For a 10-second clip,
                        // a position of 9.88 or later seeks to 0 and plays again. This only
                        // happens while playing, so a paused clip stays at the end.
                        _player.SeekExact(0.0);
                        _player.Play();
                    }
                };

                Loaded += TestPreviewPlaybackDialog_Loaded;
                Closed += TestPreviewPlaybackDialog_Closed;
            }

            private void UpdateTimeCodeText(double currentSec)
            {
                if (_txtTimeCode != null)
                    _txtTimeCode.Text = FormatTime(currentSec) + " / " + FormatTime(_targetDur);
            }

            private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
            {
                if (_player == null || !_player.IsInitialized) return;
                if (_isPlaying)
                {
                    _player.Pause();
                    _isPlaying = false;
                    _btnPlayPause.Content = "▶";
                }
                else
                {
                    // Resuming within 0.15 seconds of the end restarts from 0, so pressing play
                    // after a pause at the end does not stall.
                    if (_player.Position >= _targetDur - 0.15)
                        _player.SeekExact(0.0);
                    _player.Play();
                    _isPlaying = true;
                    _btnPlayPause.Content = "⏸";
                }
            }

            /// <summary>
            /// Needs the host's window handle. If it is still zero, no player is created and the
            /// controls stay inert, since each of them checks _player. An initialization failure is
            /// shown to the user and the dialog stays open without playback.
            /// </summary>
            private void TestPreviewPlaybackDialog_Loaded(object sender, RoutedEventArgs e)
            {
                if (_mpvHost == null || _mpvHost.Hwnd == IntPtr.Zero) return;
                string dllDir = FindMpvDllFolder();

                try
                {
                    _player = new DirectMpvPlayer(_mpvHost.Hwnd, dllDir);
                    // The clip is loaded from 0 seconds. Volume is then set to 0, because the
                    // preview is video-only.
                    _player.LoadFile(_filePath, 0.0, false); // スタート秒数を 0.0 に固定して起動
                    _player.SetVolume(0.0);
                    _player.Play();
                    _isPlaying = true;
                    _btnPlayPause.Content = "⏸";
                    _timer.Start();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "mpv プレイヤーの初期化に失敗しました:\n" + ex.Message, "再生エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            /// <summary>
            /// Looks for the mpv library in a fixed order: FFmpeg\libmpv-2.dll, FFmpeg\mpv-2.dll,
            /// then the same two names in the application folder. It returns the folder of the
            /// first file that exists, or the application folder when none is found.
            /// </summary>
            internal static string FindMpvDllFolder()
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var candidates = new[]
                {
                    Path.Combine(baseDir, "FFmpeg", "libmpv-2.dll"),
                    Path.Combine(baseDir, "FFmpeg", "mpv-2.dll"),
                    Path.Combine(baseDir, "libmpv-2.dll"),
                    Path.Combine(baseDir, "mpv-2.dll")
                };
                string? found = candidates.FirstOrDefault(File.Exists);
                if (found == null) return baseDir;
                return Path.GetDirectoryName(found) ?? baseDir;
            }

            /// <summary>
            /// Stops the timer first so no tick reaches a disposed player. Errors from Stop and
            /// Dispose are ignored so closing always completes.
            /// </summary>
            private void TestPreviewPlaybackDialog_Closed(object? sender, EventArgs e)
            {
                _timer.Stop();
                try
                {
                    _player?.Stop();
                    _player?.Dispose();
                }
                catch { }
                _player = null;
            }
        }

        /// <summary>
        /// Encodes the chosen window of the source with the current (unsaved) settings into a temp
        /// MP4 on a worker thread. On success it plays the result in TestPreviewPlaybackDialog,
        /// otherwise it shows ffmpeg's stderr. The button is disabled and relabelled during the run
        /// and restored afterwards, and the temp file is deleted at the end.
        /// </summary>
        private async void BtnTestPreview_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_videoPath) || !File.Exists(_videoPath))
            {
                MessageBox.Show(this, "動画ファイルが見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Without a configured path, the bare name "ffmpeg.exe" is left for Process.Start to
            // resolve.
            string ffmpegPath = _ffmpegPath ?? "ffmpeg.exe";

            bool isShortVideo = _durationSeconds <= 10.0;
            // Same window as UpdateConfirmationView. For example, a 70-second source gives
            // startSec 30 and targetDur 10, while an 8-second source gives startSec 0 and
            // targetDur 8.
            double startSec = isShortVideo ? 0.0 : Math.Max(0, (_durationSeconds - 10.0) / 2.0);
            double targetDur = isShortVideo ? _durationSeconds : 10.0;

            // UI上の最新の設定を取得
            var currentScreen = ReadScreenSettingsFromUI();
            // Unlike BtnOk_Click, an invalid manual bitrate or FPS silently falls back to "auto"
            // here instead of stopping with a warning.
            string bitrate = (IsManualBitrate
                ? (TryNormalizeManualBitrate(TxtManualBitrate.Text, out string nb) ? nb : "auto")
                : ((CmbVideoBitrate.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto"));
            // The CRF is taken from the text as typed, or 23 when it is not an integer.
            int crf = int.TryParse(TxtVideoCrf.Text, out int cv) ? cv : 23;
            string fps = (IsManualFps
                ? (TryNormalizeManualFps(TxtManualFps.Text, out string nf) ? nf : "auto")
                : ((CmbVideoFps.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto"));
            string preset = (CmbVideoPreset.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

            var settings = new VideoEncodeSettings
            {
                Bitrate = bitrate,
                Crf = crf,
                FrameRate = fps,
                PresetValue = preset,
                Screen = currentScreen
            };

            // フィルター文字列をビルド
            string filterString = VideoTranscode.BuildVideoFilterString(settings);
            // An empty filter string gives no -vf option. The trailing space keeps the next
            // argument separate.
            string finalVf = string.IsNullOrWhiteSpace(filterString) ? "" : $"-vf \"{filterString}\" ";

            // ベースエンコーダのシグネチャから現在選択中のコーデックを検索
            VideoCodecSlot? selectedSlot = null;
            // Finds the codec slot for CurrentCodec, skipping the copy slot. Among slots whose
            // BaseName appears in the name, a hardware slot wins if the name contains "Hardware",
            // and a software slot wins if it contains "CPU". Otherwise the first BaseName match is
            // kept as a fallback.
            foreach (var slot in VideoTranscode.SlotDefinitions)
            {
                if (!string.Equals(slot.Tag, "copy", StringComparison.Ordinal) &&
                    CurrentCodec.Contains(slot.BaseName, StringComparison.OrdinalIgnoreCase))
                {
                    if (slot.IsHardware && CurrentCodec.Contains("Hardware", StringComparison.OrdinalIgnoreCase))
                    {
                        selectedSlot = slot;
                        break;
                    }
                    else if (!slot.IsHardware && CurrentCodec.Contains("CPU", StringComparison.OrdinalIgnoreCase))
                    {
                        selectedSlot = slot;
                        break;
                    }
                    // Records only the first BaseName match as a fallback; the loop keeps looking
                    // for a hardware or CPU match.
                    if (selectedSlot == null) selectedSlot = slot;
                }
            }

            // With no matching slot, the preview falls back to libx264 at the current CRF with the
            // medium preset.
            string finalVideoCodec = selectedSlot != null 
                ? VideoTranscode.BuildVideoEncodingArgs(selectedSlot, settings, false) 
                : $"-c:v libx264 -crf {crf} -preset medium";

            // A GUID in the file name keeps parallel or repeated previews from clashing in the
            // temp folder.
            string tempFile = Path.Combine(Path.GetTempPath(), $"test_preview_{Guid.NewGuid():N}.mp4");

            string origBtnContent = BtnTestPreview.Content?.ToString() ?? "▶ テスト変換プレビュー";
            BtnTestPreview.IsEnabled = false;
            BtnTestPreview.Content = "⏳ テスト動画を生成中...";

            try
            {
                // -ss before -i seeks the input. -t limits the output to targetDur. -an -sn -dn
                // drop audio, subtitle and data streams. -avoid_negative_ts make_zero shifts
                // timestamps to start at zero. -y overwrites. For a 70-second source this gives
                // "-ss 30.000 ... -t 10.000". The "F3" invariant format keeps a dot as the decimal
                // separator.
                string arguments = $"-ss {startSec.ToString("F3", CultureInfo.InvariantCulture)} -i \"{_videoPath}\" -t {targetDur.ToString("F3", CultureInfo.InvariantCulture)} {finalVf}{finalVideoCodec} -an -sn -dn -avoid_negative_ts make_zero -y \"{tempFile}\"";

                var errorSb = new StringBuilder();

                // 非同期ワーカースレッドでテンポラリ動画を生成
                int exitCode = await Task.Run(() =>
                {
                    // Task.Run moves the blocking WaitForExit off the UI thread, so the window
                    // stays responsive while ffmpeg runs.
                    var psi = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = arguments,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        StandardErrorEncoding = Encoding.UTF8
                    };

                    using (var proc = new Process { StartInfo = psi })
                    {
                        // ffmpeg's log lines are collected here and shown in full only when the
                        // encode fails.
                        proc.ErrorDataReceived += (s, ev) =>
                        {
                            if (ev.Data != null) errorSb.AppendLine(ev.Data);
                        };
                        proc.Start();
                        // BeginErrorReadLine reads stderr asynchronously, so the handler receives
                        // lines while WaitForExit blocks.
                        proc.BeginErrorReadLine();
                        proc.WaitForExit();
                        return proc.ExitCode;
                    }
                });

                // Success requires both exit code 0 and an existing output file.
                if (exitCode == 0 && File.Exists(tempFile))
                {
                    string previewTitle = isShortVideo
                        ? $"テスト変換プレビュー (全編: {targetDur:0.#}秒)"
                        : $"テスト変換プレビュー (中央10秒: {FormatTime(startSec)} 〜 {FormatTime(startSec + 10.0)})";

                    var dialog = new TestPreviewPlaybackDialog(tempFile, previewTitle, targetDur, this);
                    // ShowDialog blocks until the playback window closes. Its Closed handler
                    // disposes the player before the finally block deletes the temp file.
                    dialog.ShowDialog();
                }
                else
                {
                    MessageBox.Show(this, $"テスト変換中にエラーが発生しました (終了コード: {exitCode}):\n\n{errorSb}", "テスト変換エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "エラーが発生しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the button label saved before the run, which UpdateConfirmationView may
                // have set to the short-clip or middle-10-seconds wording.
                BtnTestPreview.IsEnabled = true;
                BtnTestPreview.Content = origBtnContent;
                // A failed delete is ignored, so the file may be left in the temp folder.
                try
                {
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                }
                catch { }
            }
        }
    }
}
