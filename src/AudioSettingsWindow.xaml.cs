/*
 * Dialog that shows the current audio format, preselects a bitrate item by its tag and shows a
 * volume ratio, then exposes the chosen bitrate tag and a non-negative volume ratio through its
 * properties once OK is pressed. The caller decides whether bitrate applies; when it does not, the
 * combo is disabled and the note names the format. Cancel closes without setting DialogResult, so
 * the properties keep their initial values rather than the constructor arguments.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// オーディオ設定ダイアログ。
    /// ビットレートと音量調整を設定する。
    /// 現在の音声フォーマットを表示し、可逆／無変換形式ではビットレートを無視する旨を案内する。
    /// </summary>
    public partial class AudioSettingsWindow : Window
    {
        public string SelectedBitrate { get; private set; } = "auto";
        public double VolumeRatio { get; private set; } = 100;
        public string CurrentCodec { get; private set; } = "";
        /// <summary>現在の形式がビットレート無視の形式かどうか</summary>
        public bool BitrateIgnored { get; private set; }

        /// <summary>
        /// オーディオ設定ダイアログを初期化する。
        /// 現在の音声フォーマットが可逆／無変換形式の場合はビットレートを無視する旨を表示し、
        /// ビットレートコンボを無効化する。
        /// </summary>
        public AudioSettingsWindow(string currentCodec, string bitrateTag, double volumeRatio, bool bitrateIgnored)
        {
            InitializeComponent();
            CurrentCodec = string.IsNullOrWhiteSpace(currentCodec) ? "不明" : currentCodec;
            BitrateIgnored = bitrateIgnored;

            TxtCurrentCodec.Text = CurrentCodec;
            // Formatted with invariant culture and up to two decimals, the same way BtnOk_Click
            // parses it back, e.g. 150.5 shows as "150.5".
            TxtVolumeRatio.Text = volumeRatio.ToString("0.##", CultureInfo.InvariantCulture);
            SelectBitrateItem(bitrateTag);

            CmbAudioBitrate.IsEnabled = !BitrateIgnored;
            if (BitrateIgnored)
            {
                TxtBitrateNote.Text = "※ 現在の形式「" + CurrentCodec + "」ではビットレート設定は使用されません。";
            }
            else
            {
                TxtBitrateNote.Text = "※ コピー（無変換）・FLAC・WAV などの可逆／無変換形式ではビットレートは無視されます。";
            }
        }

        private void SelectBitrateItem(string tag)
        {
            // A blank tag, or one matching no item, leaves the combo on whatever selection it
            // already has.
            if (string.IsNullOrWhiteSpace(tag)) return;
            for (int i = 0; i < CmbAudioBitrate.Items.Count; i++)
            {
                if (CmbAudioBitrate.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag as string, tag, System.StringComparison.OrdinalIgnoreCase))
                {
                    CmbAudioBitrate.SelectedIndex = i;
                    return;
                }
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // A selection without a non-blank tag leaves SelectedBitrate at "auto", not at the tag
            // passed to the constructor.
            if (CmbAudioBitrate.SelectedItem is ComboBoxItem sel && sel.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
                SelectedBitrate = tag.Trim();

            // A percent sign is stripped before the invariant parse, so "120%" gives 120; negative
            // values clamp to 0 and unparsable text falls back to 100.
            if (double.TryParse((TxtVolumeRatio.Text ?? "").Trim().Replace("%", ""),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                VolumeRatio = System.Math.Max(0, v);
            else
                VolumeRatio = 100;

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
