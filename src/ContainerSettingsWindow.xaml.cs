/*
 * Shows a modal dialog for two container options: keeping subtitles and fast start. The
 * constructor seeds the properties and checkboxes from the caller's values, and only OK copies the
 * checkbox states back. Cancel leaves the properties at the values that were passed in.
 */
using System.Windows;

namespace FFmpegGUI_Cutter
{
    public partial class ContainerSettingsWindow : Window
    {
        public bool KeepSubtitles { get; private set; }
        public bool FastStart { get; private set; }

        public ContainerSettingsWindow(bool keepSubtitles, bool fastStart)
        {
            InitializeComponent();
            KeepSubtitles = keepSubtitles;
            FastStart = fastStart;
            ChkKeepSubtitles.IsChecked = keepSubtitles;
            ChkFastStart.IsChecked = fastStart;
        }

        /// <summary>
        /// Only resets the checkboxes; the properties change only if OK is then clicked.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            ChkKeepSubtitles.IsChecked = false;
            ChkFastStart.IsChecked = true;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) checkbox state counts as false.
            KeepSubtitles = ChkKeepSubtitles.IsChecked == true;
            FastStart = ChkFastStart.IsChecked == true;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
