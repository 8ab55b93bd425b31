/*
 * Appends timestamped diagnostic lines to a log file in the temp folder when the application
 * starts, when it exits (with the exit code and stack trace) and whenever the dispatcher reports
 * an unhandled exception.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;

namespace FFmpegGUI_Cutter
{
    public partial class App : Application
    {
        public static string DiagLogPath => Path.Combine(Path.GetTempPath(), "ffmpeggui_diag.log");
        public static void DiagWrite(string message) {
            // Any write failure is swallowed, so a locked or unwritable log cannot raise a second
            // exception inside the exit or exception handlers.
            try { File.AppendAllText(DiagLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\r\n"); } catch {}
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DiagWrite("STARTUP");
            Exit += (s, a) => DiagWrite($"APP EXIT code={a.ApplicationExitCode}\r\n{Environment.StackTrace}");
            DispatcherUnhandledException += (s, a) => DiagWrite($"UNHANDLED EXCEPTION: {a.Exception}\r\n{Environment.StackTrace}");
        }
    }
}
