/*
 * Holds application preferences in static properties and persists them as key=value lines under a
 * single [Settings] section in setting.ini in the application base directory. Load reads the file
 * through ReadIni and overwrites only the properties whose keys are present and parse, so the
 * other properties keep their defaults. Save rebuilds the whole file from the current values,
 * writing booleans in lower case and numbers in invariant culture. Nothing is persisted
 * automatically, so Load must run before the values are read and Save must run after changes.
 * Other sections, unknown keys and comment lines are dropped on the next Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// Very small INI-style settings store in setting.ini next to the exe.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Serves both as the header Save writes and as the only section ReadIni accepts, so
        /// renaming it orphans the values already stored in existing files.
        /// </summary>
        private const string SectionName = "Settings";

        /// <summary>
        /// These strings are the on-disk key names. ReadIni matches them case-insensitively, so
        /// changing only their case is harmless, but changing their spelling loses stored values.
        /// </summary>
        private const string KeySnapKeyframe = "SnapKeyframe";
        private const string KeyAutoSelectKeyframe = "AutoSelectKeyframe";
        private const string KeyVolume = "Volume";
        private const string KeyShowKeyframes = "ShowKeyframes";
        private const string KeyShowWarnings = "ShowWarnings";
        private const string KeyWindowLeft = "WindowLeft";
        private const string KeyWindowTop = "WindowTop";
        private const string KeyWindowWidth = "WindowWidth";
        private const string KeyWindowHeight = "WindowHeight";
        private const string KeySaveDirectory = "SaveDirectory";
        private const string KeyKeepSubtitles = "KeepSubtitles";

        private const string KeyFastStart = "FastStart";

        // ----- Cached GPU encoder probe results --------------------------------
        // The scan results are cached after the first completed scan and
        // restored on subsequent launches.
        private const string KeyGpuScanDate = "GpuScanDate";

        private const string KeyGpuScanH264Encoder = "GpuScanH264Encoder";
        private const string KeyGpuScanH264Label = "GpuScanH264Label";

        private const string KeyGpuScanH265Encoder = "GpuScanH265Encoder";
        private const string KeyGpuScanH265Label = "GpuScanH265Label";

        private const string KeyGpuScanAv1Encoder = "GpuScanAv1Encoder";
        private const string KeyGpuScanAv1Label = "GpuScanAv1Label";

        /// <summary>
        /// Load replaces a default only when the key is present and parses.
        /// </summary>
        public static bool FastStart { get; set; } = true;

        // Nullable: null = "never cached", string = the last completed scan.
        public static string GpuScanDate { get; set; } = null;

        /// <summary>
        /// Blank stored values come back as null, and Save omits null or blank values, so null
        /// survives a save-load round trip.
        /// </summary>
        public static string GpuScanH264Encoder { get; set; } = null;
        public static string GpuScanH264Label { get; set; } = null;

        public static string GpuScanH265Encoder { get; set; } = null;
        public static string GpuScanH265Label { get; set; } = null;

        public static string GpuScanAv1Encoder { get; set; } = null;
        public static string GpuScanAv1Label { get; set; } = null;

        public static bool SnapKeyframe { get; set; } = false;
        public static bool AutoSelectKeyframe { get; set; } = false;
        /// <summary>
        /// No range is enforced here. Save keeps at most three decimals, so 0.66666 is written as
        /// "0.667" and reloads slightly changed.
        /// </summary>
        public static double Volume { get; set; } = 0.7;
        public static bool ShowKeyframes { get; set; } = true;
        public static bool ShowWarnings { get; set; } = true;
        /// <summary>
        /// Null means no stored value, and unlike most properties these four are reassigned on
        /// every non-empty Load.
        /// </summary>
        public static double? WindowLeft { get; set; }
        public static double? WindowTop { get; set; }
        public static double? WindowWidth { get; set; }
        public static double? WindowHeight { get; set; }
        public static string SaveDirectory { get; set; } = null;
        public static bool KeepSubtitles { get; set; } = false;

        /// <summary>
        /// Recomputed on each access. If the directory is not writable, Save fails silently and the
        /// settings are lost.
        /// </summary>
        private static string FilePath =>
            Path.Combine(AppContext.BaseDirectory, "setting.ini");

        public static void Load()
        {
            var values = ReadIni();
            // An empty result, from a missing file or one with no valid keys in [Settings],
            // returns early and leaves everything untouched, including the window values below,
            // which would otherwise be reset to null.
            if (values.Count == 0)
                return;

            // bool.TryParse accepts "true" or "false" in any case. Text such as "1" fails to parse
            // and keeps the current value.
            if (values.TryGetValue(KeySnapKeyframe, out var s) && bool.TryParse(s, out var snap)) SnapKeyframe = snap;
            if (values.TryGetValue(KeyAutoSelectKeyframe, out var a) && bool.TryParse(a, out var auto)) AutoSelectKeyframe = auto;
            // Invariant culture makes "0.7" parse the same way under every system locale, matching
            // how Save writes it.
            if (values.TryGetValue(KeyVolume, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var vol)) Volume = vol;
            if (values.TryGetValue(KeyShowKeyframes, out var k) && bool.TryParse(k, out var keys)) ShowKeyframes = keys;
            if (values.TryGetValue(KeyShowWarnings, out var w) && bool.TryParse(w, out var warn)) ShowWarnings = warn;

            // These assignments are unconditional, so a missing or unparsable key resets a window
            // value that was set earlier to null.
            WindowLeft = ReadNullableDouble(values, KeyWindowLeft);
            WindowTop = ReadNullableDouble(values, KeyWindowTop);
            WindowWidth = ReadNullableDouble(values, KeyWindowWidth);
            WindowHeight = ReadNullableDouble(values, KeyWindowHeight);

            // A blank directory is ignored, and the previous value stays in place.
            if (values.TryGetValue(KeySaveDirectory, out var dir) && !string.IsNullOrWhiteSpace(dir)) SaveDirectory = dir;
            if (values.TryGetValue(KeyKeepSubtitles, out var ks) && bool.TryParse(ks, out var keepSub)) KeepSubtitles = keepSub;
            if (values.TryGetValue(KeyFastStart, out var fs) && bool.TryParse(fs, out var fastStart)) FastStart = fastStart;

            // GPU scan cache.
            if (values.TryGetValue(KeyGpuScanDate, out var gsd) && !string.IsNullOrWhiteSpace(gsd)) GpuScanDate = gsd;
            // A key that is present but blank clears the property to null, while an absent key
            // leaves the property unchanged.
            if (values.TryGetValue(KeyGpuScanH264Encoder, out var gs264)) GpuScanH264Encoder = string.IsNullOrWhiteSpace(gs264) ? null : gs264;
            if (values.TryGetValue(KeyGpuScanH264Label, out var gsl264)) GpuScanH264Label = string.IsNullOrWhiteSpace(gsl264) ? null : gsl264;
            if (values.TryGetValue(KeyGpuScanH265Encoder, out var gs265)) GpuScanH265Encoder = string.IsNullOrWhiteSpace(gs265) ? null : gs265;
            if (values.TryGetValue(KeyGpuScanH265Label, out var gsl265)) GpuScanH265Label = string.IsNullOrWhiteSpace(gsl265) ? null : gsl265;
            if (values.TryGetValue(KeyGpuScanAv1Encoder, out var gsa)) GpuScanAv1Encoder = string.IsNullOrWhiteSpace(gsa) ? null : gsa;
            if (values.TryGetValue(KeyGpuScanAv1Label, out var gsla)) GpuScanAv1Label = string.IsNullOrWhiteSpace(gsla) ? null : gsla;
        }

        /// <summary>
        /// Returns null both when the key is missing and when its text is not a number.
        /// </summary>
        private static double? ReadNullableDouble(Dictionary<string, string> values, string key)
        {
            if (values.TryGetValue(key, out var s) &&
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return d;
            return null;
        }

        /// <summary>
        /// Rewrites the entire file from the current property values, so the key order is fixed by
        /// this method and not by the old file.
        /// </summary>
        public static void Save()
        {
            try
            {
                // The section header must come first, or ReadIni would skip every key that follows
                // it.
                var lines = new List<string>
                {
                    $"[{SectionName}]",
                    $"{KeySnapKeyframe}={SnapKeyframe.ToString().ToLowerInvariant()}",
                    $"{KeyAutoSelectKeyframe}={AutoSelectKeyframe.ToString().ToLowerInvariant()}",
                    $"{KeyVolume}={Volume.ToString("0.###", CultureInfo.InvariantCulture)}",
                    $"{KeyShowKeyframes}={ShowKeyframes.ToString().ToLowerInvariant()}",
                    $"{KeyShowWarnings}={ShowWarnings.ToString().ToLowerInvariant()}",
                };

                lines.Add($"{KeyKeepSubtitles}={KeepSubtitles.ToString().ToLowerInvariant()}");
                lines.Add($"{KeyFastStart}={FastStart.ToString().ToLowerInvariant()}");

                // GPU scan cache (only persist if a scan has been completed at
                // least once — otherwise leave the keys absent so the next
                // launch knows there's nothing to restore).
                if (!string.IsNullOrWhiteSpace(GpuScanDate))
                    lines.Add($"{KeyGpuScanDate}={GpuScanDate}");
                // Each encoder and label is written independently, so a pair can be stored
                // half-filled.
                if (!string.IsNullOrWhiteSpace(GpuScanH264Encoder))
                    lines.Add($"{KeyGpuScanH264Encoder}={GpuScanH264Encoder}");
                if (!string.IsNullOrWhiteSpace(GpuScanH264Label))
                    lines.Add($"{KeyGpuScanH264Label}={GpuScanH264Label}");
                if (!string.IsNullOrWhiteSpace(GpuScanH265Encoder))
                    lines.Add($"{KeyGpuScanH265Encoder}={GpuScanH265Encoder}");
                if (!string.IsNullOrWhiteSpace(GpuScanH265Label))
                    lines.Add($"{KeyGpuScanH265Label}={GpuScanH265Label}");
                if (!string.IsNullOrWhiteSpace(GpuScanAv1Encoder))
                    lines.Add($"{KeyGpuScanAv1Encoder}={GpuScanAv1Encoder}");
                if (!string.IsNullOrWhiteSpace(GpuScanAv1Label))
                    lines.Add($"{KeyGpuScanAv1Label}={GpuScanAv1Label}");

                // A null value omits its key, so the next Load restores null. "0.###" rounds, so
                // 123.45678 is written as "123.457".
                if (WindowLeft.HasValue) lines.Add($"{KeyWindowLeft}={WindowLeft.Value.ToString("0.###", CultureInfo.InvariantCulture)}");
                if (WindowTop.HasValue) lines.Add($"{KeyWindowTop}={WindowTop.Value.ToString("0.###", CultureInfo.InvariantCulture)}");
                if (WindowWidth.HasValue) lines.Add($"{KeyWindowWidth}={WindowWidth.Value.ToString("0.###", CultureInfo.InvariantCulture)}");
                if (WindowHeight.HasValue) lines.Add($"{KeyWindowHeight}={WindowHeight.Value.ToString("0.###", CultureInfo.InvariantCulture)}");
                // ReadIni trims values, so any leading or trailing spaces in the directory are
                // lost on reload.
                if (!string.IsNullOrWhiteSpace(SaveDirectory)) lines.Add($"{KeySaveDirectory}={SaveDirectory}");

                // Replaces any existing file completely.
                File.WriteAllLines(FilePath, lines);
            }
            catch
            {
                // Settings are non-essential; never block app shutdown on IO errors.
            }
        }

        /// <summary>
        /// Returns the key=value pairs found inside [Settings] only, with later duplicates
        /// overwriting earlier ones.
        /// </summary>
        private static Dictionary<string, string> ReadIni()
        {
            // Case-insensitive keys let "volume=0.5" match KeyVolume.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(FilePath))
                return values;

            // Stays null until a header is seen, so keys that appear before any header are
            // skipped.
            string currentSection = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with ';' or '#' count as comments.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The header name is trimmed, so "[ Settings ]" still matches SectionName.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var eq = line.IndexOf('=');
                // Skips lines without '=' and lines that begin with '=', which would give an empty
                // key.
                if (eq <= 0)
                    continue;

                // Only accept keys from our known section. Anything else is ignored.
                if (!string.Equals(currentSection, SectionName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The split is at the first '=', so "a=b=c" yields key "a" and value "b=c".
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                // Indexer assignment means a duplicate key keeps its last value rather than
                // throwing.
                values[key] = value;
            }

            return values;
        }
    }
}
