/*
 * Shows progress for a cutting job in a dialog that worker code can update from any thread,
 * because every public update runs its UI work through Dispatcher.Invoke. Report clamps the
 * percent, keeps the bar from moving backward and estimates remaining time from a stopwatch it
 * starts itself. Complete pins the bar at 100 and shows total time taken. The cancel button only
 * sets IsCancelRequested, so running work must poll that flag to stop.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// 切り出し中の進捗を表示するダイアログ
    /// </summary>
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// ユーザーがキャンセルボタンを押したか
        /// </summary>
        public bool IsCancelRequested { get; private set; }

        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Highest percent shown so far; Report never displays less, and after Complete it holds
        /// every later Report at 100.
        /// </summary>
        private double _lastPercent;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// メッセージを更新する
        /// </summary>
        public void SetMessage(string message)
        {
            Dispatcher.Invoke(() => TxtMessage.Text = message);
        }

        /// <summary>
        /// 詳細メッセージを更新する
        /// </summary>
        public void SetDetail(string detail)
        {
            Dispatcher.Invoke(() => TxtDetail.Text = detail);
        }

        /// <summary>
        /// 進捗割合（0〜100）を更新する
        /// </summary>
        public void Report(double percent, string detail = null)
        {
            Dispatcher.Invoke(() =>
            {
                // NaN or negative input becomes 0 and input above 100 becomes 100, before the
                // no-backward floor applies.
                if (double.IsNaN(percent) || percent < 0) percent = 0;
                if (percent > 100) percent = 100;

                // 戻ることはあり得る前提だが、VALUE は必ず前進させる
                if (percent < _lastPercent) percent = _lastPercent;
                _lastPercent = percent;

                ProgressBar.Value = percent;
                TxtPercent.Text = $"{percent:0.#} %";

                if (detail != null) TxtDetail.Text = detail;

                // Timing starts at the first Report, so Complete shows no duration if Report was
                // never called.
                if (!_stopwatch.IsRunning) _stopwatch.Start();
                // Below 1% no estimate is shown, which also avoids dividing by zero. Example: 25%
                // after 30 s gives 30 × 75 / 25 = 90 s, shown as "1:30".
                if (percent >= 1)
                {
                    var elapsed = _stopwatch.Elapsed.TotalSeconds;
                    var remainSec = elapsed * (100 - percent) / percent;
                    TxtEta.Text = "残り時間 約 " + FormatSpan(TimeSpan.FromSeconds(remainSec));
                }
                else
                {
                    TxtEta.Text = "";
                }
            });
        }

        /// <summary>
        /// 進捗を「完了」状態に更新する
        /// </summary>
        public void Complete(string message)
        {
            Dispatcher.Invoke(() =>
            {
                _lastPercent = 100;
                ProgressBar.Value = 100;
                TxtPercent.Text = "100 %";
                TxtMessage.Text = message;
                TxtDetail.Text = "";
                TxtEta.Text = _stopwatch.IsRunning ? "所要時間 " + FormatSpan(_stopwatch.Elapsed) : "";
                BtnCancel.IsEnabled = false; // 完了後のキャンセルボタンは不要
            });
        }

        private static string FormatSpan(TimeSpan span)
        {
            if (span.TotalHours >= 1)
            {
                // Hours come from TotalHours so spans of a day or more are not wrapped; 1 h 5 min
                // 3 s gives "1:05:03".
                return $"{(int)span.TotalHours}:{span:mm\\:ss}";
            }
            return span.ToString(@"m\:ss");
        }

        /// <summary>
        /// Runs on the UI thread, so it sets controls directly; repeated clicks are ignored.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (IsCancelRequested) return;
            IsCancelRequested = true;
            BtnCancel.IsEnabled = false;
            TxtMessage.Text = "キャンセルしています...";
            TxtDetail.Text = "";
        }
    }
}
