/*
 * Builds the ffmpeg audio option strings for the save modes, chooses save-dialog formats and
 * default encoders for audio-only output, and runs pre-save container checks that can stop a save
 * through Yes/No dialogs. Stream copy is used only when no audio filter is active and the target
 * accepts the source codec. Otherwise the audio is re-encoded, with a bitrate taken from the UI
 * selection, then the probed bitrate, then 192k. The methods read shared window state such as
 * _audioCodec, _audioBitrate, the _replacedAudio* fields, _keyframeList and Settings. A null or
 * false result means the user declined and the caller should not proceed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FFmpegGUI_Cutter;

public partial class MainWindow
{
    private string BuildAudioEncodingArgs(string inputFilePath, string chosenExt, bool hasFilter, string filterString)
    {
        // When a replacement audio file is set, its codec and bitrate are used in place of the
        // source's for every decision below.
        string activeCodec = _replacedAudioPath != null ? _replacedAudioCodec : _audioCodec;
        long activeBitrate = _replacedAudioPath != null ? _replacedAudioBitrate : _audioBitrate;

        // An empty codec means no audio stream is known, so audio is dropped rather than handing
        // ffmpeg a codec it cannot map.
        if (string.IsNullOrEmpty(activeCodec))
        {
            return "-an";
        }

        string selectedCodec = SelectedAudioCodec;
        if (IsAudioRemoveRequested(selectedCodec))
        {
            return "-an";
        }

        string inputExt = Path.GetExtension(inputFilePath).ToLowerInvariant();
        bool isMpegInput = IsMpegContainerExtension(inputExt);
        bool isMp4Output = string.Equals(chosenExt, ".mp4", StringComparison.OrdinalIgnoreCase);
        bool isAac = string.Equals(activeCodec, "aac", StringComparison.OrdinalIgnoreCase);

        // Copy is only possible without a filter, because -af needs decoded samples; a copy
        // request with a filter falls through to re-encoding with the source's encoder.
        if (IsAudioCopyRequested(selectedCodec) && !hasFilter)
        {
            // AAC taken from an MPEG-style container carries ADTS headers, which MP4 cannot hold;
            // aac_adtstoasc rewrites them during the copy.
            if (isMpegInput && isAac && isMp4Output)
            {
                return "-c:a copy -bsf:a aac_adtstoasc";
            }
            return "-c:a copy";
        }

        // 再エンコード (コピーを指定しているが無変換コピーが不可な場合、または選択コーデックが指定されている場合)
        string targetCodec = IsAudioCopyRequested(selectedCodec)
            ? ResolveAudioEncoderName(activeCodec)
            : selectedCodec;

        // Lossless targets get no -b:a at all, since a bitrate has no meaning for them.
        bool isLosslessTarget = IsLosslessAudioCodec(targetCodec);
        string bitrateArgs = "";
        if (!isLosslessTarget)
        {
            string selectedBitrate = SelectedAudioBitrate;
            // Priority is explicit UI bitrate, then the probed bitrate, then 192k. For example,
            // "auto" with an activeBitrate of 0 yields "-b:a 192k".
            if (!string.Equals(selectedBitrate, "auto", StringComparison.OrdinalIgnoreCase))
            {
                bitrateArgs = $"-b:a {selectedBitrate} ";
            }
            else if (activeBitrate > 0)
            {
                // The probed value is written as a bare number with no unit suffix.
                bitrateArgs = $"-b:a {activeBitrate} ";
            }
            else
            {
                bitrateArgs = "-b:a 192k ";
            }
        }

        // The filter is quoted as one argument and placed before -c:a, so the option order is
        // filter, codec, bitrate.
        string filterArgs = hasFilter && !string.IsNullOrWhiteSpace(filterString)
            ? "-af \"" + filterString + "\" "
            : "";

        // TrimEnd removes the trailing space left by bitrateArgs. For example, "libopus" at "128k"
        // gives "-c:a libopus -b:a 128k", while "flac" gives just "-c:a flac".
        return $"{filterArgs}-c:a {targetCodec} {bitrateArgs}".TrimEnd();
    }

    /// <summary>
    /// Unlike BuildAudioEncodingArgs, this ignores any replacement audio and never stream-copies: a
    /// copy request is turned into re-encoding with the container's default encoder.
    /// </summary>
    private string BuildSeamlessAudioArgs(string chosenExt, bool hasAudioStream)
    {
        if (IsAudioRemoveRequested(SelectedAudioCodec) || !hasAudioStream)
        {
            return "-an";
        }

        if (IsAudioCopyRequested(SelectedAudioCodec))
        {
            // The encoder is picked by output extension, for example ".webm" gives "libopus" and
            // an unknown extension gives "aac".
            string targetCodec = GetDefaultEncoderForExtension(chosenExt);
            if (string.Equals(targetCodec, "copy", StringComparison.OrdinalIgnoreCase))
            {
                targetCodec = "aac";
            }
            // In this copy branch a bitrate is always appended, using the same priority as
            // elsewhere: UI value, then _audioBitrate, then 192k.
            string codecBitrate = !string.Equals(SelectedAudioBitrate, "auto", StringComparison.OrdinalIgnoreCase)
                ? SelectedAudioBitrate
                : (_audioBitrate > 0 ? $"{_audioBitrate}" : "192k");
            return $"-c:a {targetCodec} -b:a {codecBitrate}";
        }

        string audioBitrateArgs = "";
        // An explicitly chosen lossless codec gets no bitrate option.
        if (!IsLosslessAudioCodec(SelectedAudioCodec))
        {
            string selectedBitrate = SelectedAudioBitrate;
            audioBitrateArgs = !string.Equals(selectedBitrate, "auto", StringComparison.OrdinalIgnoreCase)
                ? $"-b:a {selectedBitrate} "
                : (_audioBitrate > 0 ? $"-b:a {_audioBitrate} " : "-b:a 192k ");
        }

        // TrimEnd drops the trailing space when no bitrate was added.
        return $"-c:a {SelectedAudioCodec} {audioBitrateArgs}".TrimEnd();
    }

    private void CmbAudioCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Opens the audio settings dialog pre-filled from the current state, and writes its bitrate
    /// and volume back only when the user confirms.
    /// </summary>
    private void BtnAudioSettings_Click(object sender, RoutedEventArgs e)
    {
        string activeCodec = SelectedAudioCodec;
        string codecName = GetAudioCodecDisplayName(activeCodec);

        double currentVolPercent = 100.0;
        // The volume value is formatted with at most two decimals and parsed back, which rounds
        // it; it is then clamped at 0. It falls back to 100 if the parse fails.
        if (double.TryParse(_audioVolumeRatio.ToString("0.##", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double p))
        {
            currentVolPercent = Math.Max(0.0, p);
        }

        // The dialog is told to ignore bitrate for codecs listed in BitrateIgnoredAudioCodecs,
        // matched case-insensitively.
        bool ignoreBitrate = BitrateIgnoredAudioCodecs.Contains(activeCodec, StringComparer.OrdinalIgnoreCase);
        var win = new AudioSettingsWindow(codecName, _selectedAudioBitrate, currentVolPercent, ignoreBitrate)
        {
            Owner = this
        };

        // Cancelling leaves _selectedAudioBitrate and _audioVolumeRatio unchanged.
        if (win.ShowDialog() == true)
        {
            _selectedAudioBitrate = win.SelectedBitrate;
            _audioVolumeRatio = win.VolumeRatio;
            TxtStatus.Text = $"音声設定を更新しました（ビットレート: {win.SelectedBitrate} / 音量倍率: {win.VolumeRatio:0.##}%）";
        }
    }

    /// <summary>
    /// Maps ffmpeg codec names to UI labels. Unknown names are shown trimmed and uppercased, for
    /// example " wmav2" becomes "WMAV2", and blank input shows 不明.
    /// </summary>
    private static string GetAudioCodecDisplayName(string codec)
    {
        if (string.IsNullOrWhiteSpace(codec)) return "不明";
        return codec.Trim().ToLowerInvariant() switch
        {
            "copy" => "コピー (無変換)",
            "aac" => "AAC",
            "libmp3lame" => "MP3",
            "libopus" => "Opus",
            "ac3" => "AC-3",
            "libvorbis" => "Ogg Vorbis",
            "flac" => "FLAC",
            "pcm_s16le" => "リニアPCM (非圧縮)",
            "none" => "音声を削除 (無音化)",
            _ => codec.Trim().ToUpperInvariant()
        };
    }

    /// <summary>
    /// 元の音声設定を保つための最適なネイティブ保存形式（拡張子・フィルター文字列）を定義する共通メソッド。
    /// originalAudioSettingsモードと継続動画の両方で使用する。
    /// </summary>
    private static (string Ext, string Filter) GetNativeAudioContainerInfo(string codecName)
    {
        // With no codec known, Matroska Audio is offered because it can hold any codec.
        if (string.IsNullOrWhiteSpace(codecName))
        {
            return (".mka", "Matroska Audio (*.mka)");
        }

        // The checks below run in order, so the substring test for "mp3" catches variants such as
        // "mp3float" before any other rule.
        string code = codecName.ToLowerInvariant().Trim();

        if (code.Contains("mp3") || code == "libmp3lame")
        {
            return (".mp3", "MP3 音声 (*.mp3)");
        }
        if (code == "aac")
        {
            return (".m4a", "AAC 音声 (*.m4a)");
        }
        if (code == "alac")
        {
            return (".m4a", "Apple Lossless (*.m4a)");
        }
        if (code == "ac3")
        {
            return (".ac3", "AC-3 Dolby Digital (*.ac3)");
        }
        if (code == "eac3")
        {
            return (".eac3", "Enhanced AC-3 (*.eac3)");
        }
        if (code == "opus" || code == "libopus")
        {
            return (".opus", "Opus 音声 (*.opus)");
        }
        if (code == "vorbis" || code == "libvorbis")
        {
            return (".ogg", "Ogg Vorbis (*.ogg)");
        }
        if (code == "flac")
        {
            return (".flac", "FLAC 音声 (*.flac)");
        }
        // Any pcm_ variant maps to WAV, for example "pcm_s24le" gives ".wav".
        if (code.StartsWith("pcm_") || code.Contains("wav"))
        {
            return (".wav", "リニアPCM / WAV (*.wav)");
        }
        if (code == "dts" || code == "dca")
        {
            return (".dts", "DTS 音声 (*.dts)");
        }
        if (code.StartsWith("wma"))
        {
            return (".wma", "Windows Media Audio (*.wma)");
        }
        if (code == "truehd")
        {
            return (".thd", "Dolby TrueHD (*.thd)");
        }

        // Any unmatched codec falls back to .mka, with the codec name uppercased in the filter
        // label.
        return (".mka", $"元の音声形式 ({codecName.ToUpperInvariant()}) (*.mka)");
    }

    /// <summary>
    /// 選択されたネイティブ拡張子が元の音声コーデックと無変換コピー互換性を持つか判定する。
    /// 互換性がある場合は 0秒継続保存時に無変換コピーを行い、ユーザー確認ダイアログを挟まずに保存できる。
    /// </summary>
    private static bool IsAudioCodecCompatibleWithExtension(string codec, string ext)
    {
        // A blank codec is never treated as compatible, which forces the re-encode path in
        // BuildAudioModeEncodingArgs.
        if (string.IsNullOrWhiteSpace(codec)) return false;
        string c = codec.ToLowerInvariant().Trim();
        string e = ext.ToLowerInvariant().Trim();

        // Matroska accepts any audio codec, so .mka always allows copy.
        if (e == ".mka") return true;

        // Matching uses decoder-side names, so "libopus" is not accepted for ".opus" while "opus"
        // is. Some containers accept more than one codec, for example ("ac3", ".eac3") is true.
        return e switch
        {
            ".mp3" => c.Contains("mp3"),
            ".m4a" => c == "aac" || c == "alac",
            ".aac" => c == "aac",
            ".ac3" => c == "ac3",
            ".eac3" => c == "eac3" || c == "ac3",
            ".opus" => c == "opus",
            ".ogg" or ".oga" => c == "vorbis" || c == "opus" || c == "flac",
            ".flac" => c == "flac",
            ".wav" => c.StartsWith("pcm_") || c.Contains("wav"),
            ".dts" => c == "dts" || c == "dca",
            ".wma" => c.StartsWith("wma"),
            ".thd" => c == "truehd",
            _ => false
        };
    }

    /// <summary>
    /// 保存拡張子に基づいた、再エンコード時（無変換コピー不可）のデフォルト・エンコーダーを取得する。
    /// </summary>
    private static string GetDefaultEncoderForExtension(string ext)
    {
        // The returned text is inserted directly after -c:a, which is why the DTS and TrueHD
        // entries can carry an extra option. Unlisted extensions, including ".mka", fall back to
        // "aac".
        string e = ext.ToLowerInvariant().Trim();
        return e switch
        {
            ".mp3" => "libmp3lame",
            ".m4a" or ".aac" => "aac",
            ".ac3" => "ac3",
            ".eac3" => "eac3",
            ".opus" or ".webm" => "libopus",
            ".ogg" or ".oga" => "libvorbis",
            ".flac" => "flac",
            ".wav" => "pcm_s16le",
            ".wma" => "wmav2",
            // ffmpeg's DTS and TrueHD encoders are experimental, so each brings the -strict -2
            // that enables it.
            ".dts" => "dca -strict -2",
            ".thd" => "truehd -strict -2",
            _ => "aac"
        };
    }

    /// <summary>
    /// 指定された音声コーデック向けに、最適なネイティブコンテナ形式（拡張子とフィルター）を展開して
    /// SaveFileDialog インスタンスを構築する。originalAudioSettings と 継続動画 の両モードで共用。
    /// </summary>
    private static SaveFileDialog CreateAudioSaveDialog(string referenceFilePath, string defaultSuffix, string currentAudioCodec, string selectedAudioCodec)
    {
        // Both the folder and the default file name come from the reference file; a missing
        // directory becomes an empty string.
        string dir = Path.GetDirectoryName(referenceFilePath) ?? "";
        string baseName = Path.GetFileNameWithoutExtension(referenceFilePath);

        string initialDir = dir;
        // A remembered SaveDirectory takes precedence, but only if it still exists on disk.
        if (!string.IsNullOrEmpty(Settings.SaveDirectory) && Directory.Exists(Settings.SaveDirectory))
        {
            initialDir = Settings.SaveDirectory;
        }

        // With copy requested, the container is chosen for the current source codec; otherwise it
        // is chosen for the codec being encoded to.
        string targetCodec = IsAudioCopyRequested(selectedAudioCodec) ? currentAudioCodec : selectedAudioCodec;
        var (bestExt, bestFilterName) = GetNativeAudioContainerInfo(targetCodec);

        var dialog = new SaveFileDialog
        {
            Title = "編集後の音声の保存先を指定してください",
            InitialDirectory = initialDir,
            FileName = baseName + "_" + defaultSuffix
        };

        // The order of this list is the order of the dialog's filter dropdown, and its first entry
        // is the one preselected.
        var formats = new List<(string Filter, string Ext)>();

        // 1. ターゲットの最適フォーマットを第一優先として登録
        formats.Add((bestFilterName, bestExt));

        // 2. 元の音声形式のフォーマットが異なる場合は第二優先として登録
        var origInfo = GetNativeAudioContainerInfo(currentAudioCodec);
        // The source codec's native format is added second only when its extension differs from
        // the first entry.
        if (!string.Equals(origInfo.Ext, bestExt, StringComparison.OrdinalIgnoreCase))
        {
            formats.Add((origInfo.Filter, origInfo.Ext));
        }

        // 3. 主要な音声・汎用コンテナフォーマットを順次追加 (重複は無視)
        var commonFormats = new[]
        {
            ("MP3 音声 (*.mp3)", ".mp3"),
            ("AAC 音声 (*.m4a)", ".m4a"),
            ("AC-3 音声 (*.ac3)", ".ac3"),
            ("WAV 音声 (*.wav)", ".wav"),
            ("FLAC 音声 (*.flac)", ".flac"),
            ("Opus 音声 (*.opus)", ".opus"),
            ("Ogg Vorbis (*.ogg)", ".ogg"),
            ("Matroska 音声 (*.mka)", ".mka")
        };

        // Formats are deduplicated by extension, case-insensitively, so a common format already
        // added as the best or original format is not repeated.
        foreach (var fmt in commonFormats)
        {
            if (!formats.Any(f => string.Equals(f.Ext, fmt.Item2, StringComparison.OrdinalIgnoreCase)))
            {
                formats.Add(fmt);
            }
        }

        // Each entry becomes the "label|*.ext" pair that Filter expects, and an all-files entry is
        // added last.
        var filters = formats.Select(f => $"{f.Filter}|*{f.Ext}").ToList();
        filters.Add("すべてのファイル (*.*)|*.*");

        dialog.Filter = string.Join("|", filters);
        // FilterIndex is 1-based, so 1 selects the best-fit format built first.
        dialog.FilterIndex = 1;
        dialog.DefaultExt = bestExt;

        return dialog;
    }

    /// <summary>
    /// Returns the audio-only ffmpeg options, or null when the user declines the re-encode
    /// confirmation.
    /// </summary>
    private string? BuildAudioModeEncodingArgs(string chosenExt)
    {
        var (hasFilter, filterString) = BuildAudioFilterString();
        string selectedAudioCodec = SelectedAudioCodec;
        bool needsCopy = IsAudioCopyRequested(selectedAudioCodec);
        // Compatibility is judged against the source codec _audioCodec, not against any
        // replacement audio.
        bool isCompatible = IsAudioCodecCompatibleWithExtension(_audioCodec, chosenExt);

        // 両方とも無変換コピーで処理可能な場合 (互換性があり、かつ無変換コピー要求で、音量倍率100%・音声シフト0秒の場合のみ)
        if (needsCopy && !hasFilter && isCompatible)
        {
            string copyArgs = "";
            // AAC copied into .m4a or .mp4 gets aac_adtstoasc so that ADTS-framed AAC becomes
            // valid in the MP4 family.
            if (string.Equals(_audioCodec, "aac", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(chosenExt, ".m4a", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(chosenExt, ".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    copyArgs = "-bsf:a aac_adtstoasc ";
                }
            }
            // Trim removes the leading space when no bitstream filter was added.
            return (copyArgs + "-c:a copy").Trim();
        }

        // 無変換にしたいが、音量シフトや形式の不一致などで無変換コピーが不可な場合は、ユーザーに警告して確認
        if (needsCopy)
        {
            // The message names the first reason found: an active filter is reported in preference
            // to a container mismatch.
            string warningMessage = hasFilter
                ? $"音量調整や音声シフト等の加工が有効なため"
                : $"現在の元音声形式 ({_audioCodec ?? "不明"}) は指定された拡張子 ({chosenExt}) への無変換コピーに対応していないため";

            var result = MessageBox.Show(
                "【再エンコードの確認】\n\n" +
                $"{warningMessage}、無変換コピーではなく再エンコード（音質変換）が必要です。\n\n" +
                $"形式: {chosenExt} 用エンコーダー\n" +
                $"このまま再エンコードして保存しますか？\n\n" +
                $"※無変換で保存したい場合は「いいえ」を押し、元の音声形式に合った拡張子を選択するか、音量・シフトを初期値に戻してください。",
                "再エンコードの確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes cancels the save by returning null.
            if (result != MessageBoxResult.Yes)
            {
                return null;
            }
        }

        // When copy is not possible, the container's default encoder is used. For example, ".dts"
        // gives "dca -strict -2", and the final result becomes "-c:a dca -strict -2 -b:a 192k"
        // when both the UI bitrate and the probed bitrate are unset.
        string targetCodec = needsCopy
            ? GetDefaultEncoderForExtension(chosenExt)
            : selectedAudioCodec;

        bool isLosslessTarget = IsLosslessAudioCodec(targetCodec);
        string bitrateArgs = "";
        // This bitrate step follows the same priority as BuildAudioEncodingArgs, but always reads
        // _audioBitrate.
        if (!isLosslessTarget)
        {
            string selectedBitrate = SelectedAudioBitrate;
            if (!string.Equals(selectedBitrate, "auto", StringComparison.OrdinalIgnoreCase))
            {
                bitrateArgs = $"-b:a {selectedBitrate} ";
            }
            else if (_audioBitrate > 0)
            {
                bitrateArgs = $"-b:a {_audioBitrate} ";
            }
            else
            {
                bitrateArgs = "-b:a 192k ";
            }
        }

        string filterArgs = hasFilter && !string.IsNullOrWhiteSpace(filterString)
            ? "-af \"" + filterString + "\" "
            : "";

        return $"{filterArgs}-c:a {targetCodec} {bitrateArgs}".TrimEnd();
    }

    /// <summary>
    /// 指定された保存拡張子用の保存ダイアログを生成する（映像・継続動画モードで共用）。
    /// </summary>
    private static SaveFileDialog CreateResolvedContainerSaveDialog(string referenceFilePath, string defaultSuffix, string resolvedExt, string label)
    {
        // Builds a dialog that offers only the already resolved extension plus all files, with the
        // same rules for the starting folder and file name as CreateAudioSaveDialog.
        string dir = Path.GetDirectoryName(referenceFilePath) ?? "";
        string baseName = Path.GetFileNameWithoutExtension(referenceFilePath);

        // 記憶されている保存先があれば優先
        string initialDir = dir;
        if (!string.IsNullOrEmpty(Settings.SaveDirectory) && Directory.Exists(Settings.SaveDirectory))
        {
            initialDir = Settings.SaveDirectory;
        }

        // DefaultExt is set without the leading dot here, for example ".mkv" becomes "mkv".
        return new SaveFileDialog
        {
            Title = "保存先を指定してください",
            InitialDirectory = initialDir,
            FileName = baseName + "_" + defaultSuffix,
            Filter = $"{label} (*{resolvedExt})|*{resolvedExt}|すべてのファイル (*.*)|*.*",
            FilterIndex = 1,
            DefaultExt = resolvedExt.TrimStart('.')
        };
    }

    /// <summary>
    /// ユーザーが選択したコンテナ形式コンボボックスから、保存時の拡張子を解決する。
    /// </summary>
    private string ResolveContainerExtension(string referenceFilePath)
    {
        // Before the combo box exists, the reference file's own extension is used.
        if (CmbContainer is null)
        {
            return Path.GetExtension(referenceFilePath).ToLowerInvariant();
        }

        // The item's Tag holds an extension without a dot, so "mkv" gives ".mkv"; "same" keeps the
        // input's extension.
        if (CmbContainer.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            if (tag == "same")
            {
                return Path.GetExtension(referenceFilePath).ToLowerInvariant();
            }
            return $".{tag}";
        }

        // With no selection, or with a non-string Tag, the input's extension is used.
        return Path.GetExtension(referenceFilePath).ToLowerInvariant();
    }

    /// <summary>
    /// MP4 コンテナに無変換コピーで格納可能か、各映像コーデックの対応状況を判定する。
    /// </summary>
    private static bool CanVideoFitInMp4(string videoCodec)
    {
        // An unknown or blank video codec is not flagged, so no warning is raised for it.
        if (string.IsNullOrWhiteSpace(videoCodec)) return true;
        var code = videoCodec.ToLowerInvariant().Trim();

        // MP4 で非推奨・規格外となる主要な映像コーデック
        return code switch
        {
            "mpeg2video" or "mpeg1video" => false, // M2V等の旧式MPEG
            "msmpeg4v1" or "msmpeg4v2" or "msmpeg4v3" or "msmpeg4" => false, // divx3/msmpeg4v2
            "vc1" or "wmv3" or "wmv1" or "wmv2" => false, // WMV, VC1
            "vp8" or "vp9" => false, // WebM用のため、MP4の無変換コピーは非推奨
            "theora" => false, // Ogg/Theora
            _ => true
        };
    }

    /// <summary>
    /// MP4 コンテナに無変換コピーで格納可能か、各音声コーデックの対応状況を判定する。
    /// </summary>
    private static bool CanAudioFitInMp4(string audioCodec, bool isAudioReencodingToAac = false)
    {
        // When audio is being re-encoded to AAC, the source codec no longer matters for MP4.
        if (isAudioReencodingToAac)
        {
            return true; // 再エンコードでAACにするのでOK
        }
        if (string.IsNullOrWhiteSpace(audioCodec)) return true;
        // Encoder names are mapped to decoder names so that both spellings are judged alike, for
        // example "libtwolame" becomes "mp2" and is rejected.
        var code = audioCodec.ToLowerInvariant().Trim();

        // エイリアス等のサニタイズ
        code = code switch
        {
            "libmp3lame" or "libshine" => "mp3",
            "libvorbis" => "vorbis",
            "libopus" => "opus",
            "libtwolame" => "mp2",
            _ => code
        };

        // MP4 で非推奨・規格外となる主要な音声コーデック
        return code switch
        {
            "mp2" or "mp1" => false, // VLC等では再生可能だがMP4規格外
            "pcm_s16le" or "pcm_s16be" or "pcm_s24le" or "pcm_u8" => false, // 非圧縮PCM (MP4で非対応)
            "wmapro" or "wmav2" => false,
            "vorbis" => false, // WebM用
            _ => true
        };
    }

    /// <summary>
    /// MP4 コンテナを選択した際の、無変換コピー互換性を事前検証し、
    /// 非互換コーデックが検出された場合は警告ダイアログを表示する。
    /// <paramref name="isAudioReencoding"/> が true の場合は、音声も再エンコードでAACに変換する前提を考慮し、
    /// 音声のコーデック互換性警告を抑止・緩和する（映像は無変換コピーなので常に厳密に判定する）。
    /// </summary>
    private static bool ValidateMp4MuxingCompatibility(string chosenExt, string videoCodec, string audioCodec, string selectedAudioCodec, bool hasAudioFilter, bool isAudioReencoding = false)
    {
        // With warnings turned off, every combination passes without any dialog.
        if (!Settings.ShowWarnings)
        {
            return true;
        }

        // Only MP4 output is checked here; every other extension passes.
        if (!string.Equals(chosenExt, ".mp4", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // 映像の互換性を判定
        bool isVideoMp4 = CanVideoFitInMp4(videoCodec);

        // 音声無し等の場合
        if (string.IsNullOrEmpty(audioCodec))
        {
            if (isVideoMp4)
            {
                return true;
            }

            var resultOnlyVideo = MessageBox.Show(
                "選択された保存形式 (MP4) は、現在の映像形式の無変換コピーに対応していません。\n\n" +
                $"・映像コーデック: {GetCodecDisplayName(videoCodec)} (MP4無変換コピー非対応)\n\n" +
                "※処理が失敗するか、正常に再生できない恐れがあります。\n" +
                "MKV コンテナ形式を選択すると正常に保存できます。\n\n" +
                "このまま MP4 形式で保存処理を続行しますか？",
                "互換性警告",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            return resultOnlyVideo == MessageBoxResult.Yes;
        }

        // The value is trimmed but its case is kept as given, despite the variable name.
        string selCodecLower = (selectedAudioCodec ?? "").Trim();
        bool isRemoveRequested = IsAudioRemoveRequested(selCodecLower);

        // 音声無変換コピー要求かつ、音声に加工（シフト・音量変更）が有効な場合 (再エンコードの整合性警告)
        if (IsAudioCopyRequested(selCodecLower) && hasAudioFilter)
        {
            bool isReplacedAudioCompatible = CanAudioFitInMp4(audioCodec, false);
            if (!isReplacedAudioCompatible)
            {
                var resultRecode = MessageBox.Show(
                    "【互換性警告（音声）】\n\n" +
                    "音声形式に「コピー (無変換)」が指定されていますが、音量調整または音声シフトが有効なため再エンコードが必要です。\n\n" +
                    $"現在の音声形式 ({audioCodec}) は MP4 コンテナへの格納に標準対応していません。\n" +
                    "※処理がエラーで中断するか、出力ファイルが再生できなくなる恐れがあります。\n\n" +
                    "このまま MP4 形式で保存処理を続行しますか？",
                    "互換性警告",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                return resultRecode == MessageBoxResult.Yes;
            }
        }

        // 評価対象の音声コーデック (シフト時は設定されている場合は画面上の選択値を採用、無変換時は元ファイルのコーデック)
        string evaluatedAudioCodec = audioCodec;
        // An explicitly chosen codec is judged in place of the source codec, unless audio is being
        // removed or nothing is selected.
        if (!isRemoveRequested && selCodecLower.Length > 0 && !IsAudioCopyRequested(selCodecLower))
        {
            evaluatedAudioCodec = selCodecLower;
        }

        // Removing audio always counts as MP4-compatible for the audio side.
        bool isAudioMp4 = isRemoveRequested || CanAudioFitInMp4(evaluatedAudioCodec, isAudioReencoding);

        // Both problems are collected into one dialog, so the user answers a single Yes/No
        // question.
        if (!isVideoMp4 || !isAudioMp4)
        {
            var issues = new List<string>();
            if (!isVideoMp4)
            {
                issues.Add($"・映像コーデック: {GetCodecDisplayName(videoCodec)} (MP4無変換コピー非対応)");
            }
            if (!isAudioMp4)
            {
                issues.Add($"・音声コーデック: {evaluatedAudioCodec ?? "不明"} (MP4規格外)");
            }
            var result = MessageBox.Show(
                "選択された保存形式 (MP4) は、現在のストリームの無変換コピーに対応していないか、再生互換性の問題が発生する可能性があります。\n\n" +
                "【非互換の項目】\n" +
                string.Join("\n", issues) + "\n\n" +
                "※処理がエラーで中断するか、出力ファイルが再生できなくなる恐れがあります。\n" +
                "MKV コンテナ形式を選択すると、すべてのストリームを無劣化で正常に保存できます。\n\n" +
                "このまま MP4 形式で保存処理を続行しますか？",
                "互換性警告",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            return result == MessageBoxResult.Yes;
        }

        return true;
    }

    /// <summary>
    /// 保存コンテナ形式ごとに、選択されたコーデックとの不適合がないかチェックして警告を表示する。
    /// </summary>
    private static bool ValidateContainerCompatibility(string chosenExt, string videoCodec, string audioCodec, string selectedAudioCodec, bool hasAudioFilter, bool isAudioReencoding = false)
    {
        // Checks run in order: WebM, then AVI, then MP4. A No answer at any stage stops the save,
        // and a Yes continues to the next stage.
        if (!Settings.ShowWarnings)
        {
            return true;
        }
        // The extension is lowercased so that ".WEBM" and ".webm" are treated the same.
        var lowerExt = chosenExt.ToLowerInvariant();

        // 1. WebM 厳格チェック
        if (lowerExt == ".webm")
        {
            var issues = new List<string>();

            // 映像コーデック: VP8 / VP9 / AV1 のみ許可
            string vidCodecLower = (videoCodec ?? "").ToLowerInvariant();
            // Substring matching accepts encoder names as well, for example "libvpx-vp9" passes as
            // VP9.
            bool isVideoWebmOk = vidCodecLower.Contains("vp8") || vidCodecLower.Contains("vp9") || vidCodecLower.Contains("av1");
            if (!isVideoWebmOk)
            {
                string displayCodec = GetCodecDisplayName(videoCodec);
                issues.Add($"・映像コーデック: {displayCodec} (WebM標準規格外)");
            }

            // 音声コーデックの特定 (ユーザーが選択しているコーデック、または無変換ならば元のコーデック)
            string audCodecLower = (selectedAudioCodec ?? "").ToLowerInvariant();
            // "copy" or an empty selection means the source codec is what ends up in the file, so
            // that is the codec checked.
            if (audCodecLower == "copy" || string.IsNullOrEmpty(audCodecLower))
            {
                audCodecLower = (audioCodec ?? "").ToLowerInvariant();
            }

            // No audio, or audio being removed, skips the audio rule.
            if (!string.IsNullOrEmpty(audCodecLower) && audCodecLower != "none")
            {
                // 音声コーデック: Opus / Vorbis のみ許可
                bool isAudioWebmOk = audCodecLower.Contains("opus") || audCodecLower.Contains("vorbis");
                if (!isAudioWebmOk)
                {
                    issues.Add($"・音声コーデック: {audCodecLower} (WebM標準規格外)");
                }
            }

            if (issues.Count > 0)
            {
                var result = MessageBox.Show(
                    "選択された保存形式 (WebM) は、現在のストリーム規格に標準対応していません。\n\n" +
                    "【非互観の項目】\n" +
                    string.Join("\n", issues) + "\n\n" +
                    "※WebM規格では「VP8 / VP9 / AV1」映像および「Opus / Vorbis」音声のみが許可されています。\n" +
                    "処理がエラーで中断するか、出力ファイルが再生できなくなる恐れがあります。\n\n" +
                    "このまま WebM 形式で保存処理を続行しますか？",
                    "互換性警告",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Only a refusal returns here; a Yes continues to the later checks.
                if (result != MessageBoxResult.Yes)
                {
                    return false;
                }
            }
        }

        // 2. AVI レガシー規格チェック
        if (lowerExt == ".avi")
        {
            var issues = new List<string>();

            // 映像コーデック: VP9 / AV1 / H.265 は非対応
            string vidCodecLower = (videoCodec ?? "").ToLowerInvariant();
            // Flags HEVC, anything containing "265", AV1 and VP9; all other video codecs pass the
            // AVI check.
            bool isVideoAviBad = vidCodecLower.Contains("hevc") || vidCodecLower.Contains("265") || vidCodecLower.Contains("av1") || vidCodecLower.Contains("vp9");
            if (isVideoAviBad)
            {
                string displayCodec = GetCodecDisplayName(videoCodec);
                issues.Add($"・映像コーデック: {displayCodec} (AVI非推奨/非互換)");
            }

            // 音声コーデックの特定
            string audCodecLower = (selectedAudioCodec ?? "").ToLowerInvariant();
            // The audio codec is resolved the same way as in the WebM check.
            if (audCodecLower == "copy" || string.IsNullOrEmpty(audCodecLower))
            {
                audCodecLower = (audioCodec ?? "").ToLowerInvariant();
            }

            if (!string.IsNullOrEmpty(audCodecLower) && audCodecLower != "none")
            {
                // 音声コーデック: AAC / Opus / Vorbis / FLAC は非対応 (PCM / MP3 / AC-3 等は対応)
                bool isAudioAviBad = audCodecLower.Contains("aac") || audCodecLower.Contains("opus") || audCodecLower.Contains("vorbis") || audCodecLower.Contains("flac");
                if (isAudioAviBad)
                {
                    issues.Add($"・音声コーデック: {audCodecLower} (AVI非推奨/再生互換性の問題)");
                }
            }

            if (issues.Count > 0)
            {
                var result = MessageBox.Show(
                    "選択された保存形式 (AVI) は、現在のストリームの格納に推奨されていません。\n\n" +
                    "【注意項目】\n" +
                    string.Join("\n", issues) + "\n\n" +
                    "※AVI コンテナは古い規格のため、最新の映像・音声形式を格納すると一部のプレイヤーで正常に再生できない恐れがあります。\n\n" +
                    "このまま AVI 形式で保存処理を続行しますか？",
                    "互換性警告",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                {
                    return false;
                }
            }
        }

        // 3. MP4 互換性警告
        return ValidateMp4MuxingCompatibility(chosenExt, videoCodec, audioCodec, selectedAudioCodec, hasAudioFilter, isAudioReencoding);
    }

    /// <summary>
    /// 映像コピーモードにおいて、カット境界がキーフレーム位置
    /// であるかをチェックし、そうでない場合はコピーモードのデメリット（前後へのキーフレームスナップ・全長ズレ）を警告表示する。
    /// ※キーフレーム情報がない場合はチェックをスキップ。
    /// </summary>
    private bool ValidateCopyCutBoundaryWarning(List<(double Start, double End)> keeps)
    {
        // Warns only when video is stream-copied and keyframe data exists; any of the three early
        // returns lets the save proceed.
        if (!Settings.ShowWarnings)
        {
            return true;
        }

        // 映像コピーモード以外では警告不要
        if (!IsVideoCopyRequested())
        {
            return true;
        }

        // キーフレームリストが空なら、技術的にチェックできないのでスキップ
        if (_keyframeList.Count == 0)
        {
            return true;
        }

        var badBoundaries = new List<string>();
        // Each kept segment contributes up to two entries, one for its start and one for its end.
        foreach (var seg in keeps)
        {
            double sS = seg.Start;
            double eS = seg.End;

            // 開始位置がキーフレームに乗っていない場合
            if (!IsKeyframeAligned(sS, 0))
            {
                badBoundaries.Add("開始: " + FormatTime(TimeSpan.FromSeconds(sS)));
            }

            // 終了位置が動画最後尾 (全長) ではなく、かつキーフレームに乗っていない場合
            if (!(_durationSeconds > 0 && eS >= (_durationSeconds - 0.05)) && !IsKeyframeAligned(eS, 0))
            {
                badBoundaries.Add("終了: " + FormatTime(TimeSpan.FromSeconds(eS)));
            }
        }

        if (badBoundaries.Count == 0)
        {
            return true;
        }

        // Distinct removes repeated labels, such as the same time being listed more than once
        // across segments.
        string badListStr = string.Join("\n", badBoundaries.Distinct().Select(m => "・" + m));
        var result = MessageBox.Show(
            "映像をキーフレーム以外の位置で区切ってコピー（無変換）しようとしています。\n\n" +
            "【キーフレームではない境界】\n" +
            badListStr + "\n\n" +
            "※コピーでは指定位置の直前のキーフレームから再生開始位置がずれる場合があり、本編の直前にわずかな内容が混ざることがあります。\n\n" +
            "※正確な位置で切り出したい場合は、映像形式でコピー以外の変換を指定してください。\n" +
            "　（コピー →「Hardware / CPU（再エンコード）」に変更してください）\n\n" +
            "このままコピー保存してよろしいですか？",
            "コピー保存の警告",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// シークの時刻計算を統一するヘルパー
    /// </summary>
    private static string CalculateSeekTime(double targetSeconds)
    {
        // Targets at or below 0.05 s are treated as the very start, so tiny offsets do not produce
        // a seek.
        if (targetSeconds <= 0.05)
        {
            return "00:00:00.000";
        }
        // 1 ms is added before formatting, for example 12.5 becomes 12.501 s, so the seek does not
        // land just before the intended time.
        return FormatTime(TimeSpan.FromSeconds(targetSeconds + 0.001));
    }

    /// <summary>
    /// カット・区間処理 の再エンコードモード（映像コピー以外）において、
    /// 指定区間長を計算する。キーフレーム境界をまたぐ端数が一度だけ出る挙動を防止する。
    /// 評価対象のカット区間と、終端超過によるタイムスタンプジャンプを防止するための保護を行う。
    /// </summary>
    private double CalculateSegmentDuration(double startSec, double endSec, double totalDuration = 0, double globalEndSec = -1.0)
    {
        // Zero or negative lengths return 0 and never reach the keyframe logic.
        double length = endSec - startSec;
        if (length <= 0)
        {
            return 0;
        }

        // An explicit totalDuration overrides the loaded file's duration.
        double maxDuration = totalDuration > 0 ? totalDuration : _durationSeconds;
        // A segment ending within 0.05 s of the end is returned unchanged, because it cannot
        // overrun into another segment.
        bool isAtVideoEnd = maxDuration > 0 && endSec >= (maxDuration - 0.05);
        if (isAtVideoEnd)
        {
            return length;
        }

        // When a globalEndSec is supplied, keyframe alignment is checked at that time instead of
        // at the segment's own end.
        double checkEndSec = globalEndSec >= 0 ? globalEndSec : endSec;
        bool isAtKeyframe = IsKeyframeAligned(checkEndSec, 0);
        // The trim below applies only when the end sits on a keyframe; otherwise the plain length
        // is returned.
        if (!isAtKeyframe)
        {
            return length;
        }

        // Falls back to 30 fps when no frame rate is known.
        double fps = _frameRate > 0 ? _frameRate : 30.0;
        // Half a frame is removed so that the keyframe at the end is not included. For example, 10
        // to 15 s at 30 fps gives 5 - 0.016667 = 4.98333 s.
        double frameTolerance = 0.5 / fps;
        double adjustedDur = length - frameTolerance;

        // If trimming would leave 0.01 s or less, the untrimmed length is kept.
        if (!(adjustedDur > 0.01))
        {
            return length;
        }
        return adjustedDur;
    }
}
