/*
 * Defines the video re-encode options and turns them into ffmpeg arguments. BuildVideoEncodingArgs
 * takes the encoder from a VideoCodecSlot and can prepend the -vf chain from
 * BuildVideoFilterString. It then maps the shared p1–p7 preset position onto the encoder family's
 * own preset or quality list and chooses between a fixed bitrate and a quality value. The filter
 * chain is built from optional pieces (deinterlace, rotation, crop, scale, eq, pad, setdar), and
 * empty pieces are dropped before joining. Hardware slots take their encoder from GPU scan results
 * read through Settings, while CPU slots use a fixed encoder name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// Rotate180 is produced as a horizontal plus a vertical flip; None adds no filter.
    /// </summary>
    public enum VideoRotationMode { None, Clockwise90, Rotate180, CounterClockwise90, FlipHorizontal, FlipVertical }

    /// <summary>
    /// Presets scale to a fixed size without keeping the aspect ratio; Custom uses CustomWidth and
    /// CustomHeight, and None adds no scale filter.
    /// </summary>
    public enum VideoScreenMode { None, Preset1080p, Preset720p, Preset480p, PresetPortrait1080, Custom }

    /// <summary>
    /// The names give the order of crop, scale and pad; in every order the eq colour filter sits
    /// directly before pad.
    /// </summary>
    public enum VideoPipelineOrder { CropScalePad, ScaleCropPad, CropPadScale }

    /// <summary>
    /// Auto adds no setdar filter.
    /// </summary>
    public enum VideoDarMode { Auto, Dar16_9, Dar4_3, Dar1_1, Dar9_16 }

    /// <summary>
    /// BwdifStandard outputs one frame per input frame, while BwdifBob outputs one per field, which
    /// doubles the frame rate.
    /// </summary>
    public enum VideoDeinterlaceMode { None, BwdifStandard, BwdifBob, Yadif }

    /// <summary>
    /// 画面フィルタの設定。Brightness/Contrast/Saturation/Gamma は % のオフセット（0 = 変更なし）。
    /// </summary>
    public class VideoScreenSettings
    {
        public VideoRotationMode Rotation { get; set; }
        public VideoScreenMode Mode { get; set; }
        /// <summary>
        /// Read only when Mode is Custom.
        /// </summary>
        public int CustomWidth { get; set; } = 1920;
        public int CustomHeight { get; set; } = 1080;
        /// <summary>
        /// Pixels removed from each edge; only positive values produce a crop filter.
        /// </summary>
        public int CropTop { get; set; }
        public int CropBottom { get; set; }
        public int CropLeft { get; set; }
        public int CropRight { get; set; }
        /// <summary>
        /// Pixels of black added on each edge; only positive values produce a pad filter.
        /// </summary>
        public int PadTop { get; set; }
        public int PadBottom { get; set; }
        public int PadLeft { get; set; }
        public int PadRight { get; set; }
        public VideoPipelineOrder PipelineOrder { get; set; }
        public VideoDarMode DarMode { get; set; }
        public VideoDeinterlaceMode DeinterlaceMode { get; set; }
        public int Brightness { get; set; }
        public int Contrast { get; set; }
        public int Saturation { get; set; }
        public int Gamma { get; set; }

        /// <summary>
        /// Every member is an int or an enum, so the memberwise copy shares nothing with the
        /// original.
        /// </summary>
        public VideoScreenSettings Clone() => (VideoScreenSettings)MemberwiseClone();
    }

    public class PresetOption
    {
        /// <summary>
        /// Label is shown to the user; Value is compared with PresetValue and, for NVENC, passed on
        /// unchanged.
        /// </summary>
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public class VideoEncodeSettings
    {
        /// <summary>"auto"（CRF を使用）または "3500k" などの値。</summary>
        public string Bitrate { get; set; } = "auto";
        /// <summary>
        /// Used only when Bitrate is auto, as each encoder's own quality setting.
        /// </summary>
        public int Crf { get; set; } = 23;
        /// <summary>"auto"（元の fps を維持）または "29.970" などの値。</summary>
        public string FrameRate { get; set; } = "auto";
        /// <summary>
        /// Matched case-insensitively against PresetOptions values; an unknown value falls back to
        /// p4.
        /// </summary>
        public string PresetValue { get; set; } = "p4";
        public VideoScreenSettings Screen { get; set; } = new VideoScreenSettings();
    }

    /// <summary>
    /// 映像形式の選択肢。copy、または H.264 / H.265 / AV1 の Hardware（GPU スキャン結果のエンコーダ）と CPU。
    /// </summary>
    public class VideoCodecSlot
    {
        /// <summary>
        /// "copy" marks stream passthrough, which is what IsCopy tests.
        /// </summary>
        public string Tag { get; }
        public string BaseName { get; }
        public bool IsHardware { get; }
        /// <summary>出力の映像コーデック名（ffprobe の codec_name）。copy では空。</summary>
        public string CodecName { get; }
        /// <summary>
        /// Set only for CPU slots; it is empty for hardware slots and for copy.
        /// </summary>
        private readonly string _cpuEncoder;

        public VideoCodecSlot(string tag, string baseName, bool isHardware, string codecName, string cpuEncoder)
        {
            Tag = tag;
            BaseName = baseName;
            IsHardware = isHardware;
            CodecName = codecName;
            _cpuEncoder = cpuEncoder;
        }

        /// <summary>起動時に選ばれている形式（コピー）。</summary>
        public static VideoCodecSlot Selected => VideoTranscode.SlotDefinitions[0];

        public bool IsCopy => Tag == "copy";

        /// <summary>GPU スキャンでこのコーデックに動作したエンコーダとその表示名（未スキャン・未検出なら null）。</summary>
        private (string? Encoder, string? Label) Scanned => CodecName switch
        {
            "h264" => (Settings.GpuScanH264Encoder, Settings.GpuScanH264Label),
            "hevc" => (Settings.GpuScanH265Encoder, Settings.GpuScanH265Label),
            _ => (Settings.GpuScanAv1Encoder, Settings.GpuScanAv1Label)
        };

        /// <summary>使う ffmpeg エンコーダ。Hardware は GPU スキャンで動作したもの、未スキャン・未検出なら null。</summary>
        public string? Encoder => IsHardware ? Scanned.Encoder : _cpuEncoder;

        /// <summary>
        /// For example, h264_cpu gives "H.264 (CPU: libx264)" and a scanned hardware slot shows the
        /// scanned encoder label.
        /// </summary>
        public string Label
        {
            get
            {
                if (IsCopy) return BaseName;
                if (!IsHardware) return $"{BaseName} (CPU: {_cpuEncoder})";
                string? gpu = Scanned.Label;
                if (gpu != null) return $"{BaseName} (Hardware: {gpu})";
                // A null GpuScanDate gives the not-scanned text; otherwise a missing label is
                // reported as unavailable.
                return Settings.GpuScanDate == null ? $"{BaseName} (Hardware: 未スキャン)" : $"{BaseName} (Hardware: 利用できません)";
            }
        }

        /// <summary>
        /// Every slot shares the same seven steps; BuildVideoEncodingArgs translates them for each
        /// encoder family.
        /// </summary>
        public PresetOption[] PresetOptions => VideoTranscode.PresetOptions;
    }

    /// <summary>
    /// 映像の再エンコード用に ffmpeg のフィルタ文字列とエンコーダ引数を組み立てる。
    /// </summary>
    public static class VideoTranscode
    {
        /// <summary>
        /// Seven slots: copy first, then a hardware and a CPU slot for each of H.264, H.265 and
        /// AV1.
        /// </summary>
        public static readonly VideoCodecSlot[] SlotDefinitions =
        {
            new VideoCodecSlot("copy", "コピー（無変換）", false, "", ""),
            new VideoCodecSlot("h264_hw", "H.264", true, "h264", ""),
            new VideoCodecSlot("h264_cpu", "H.264", false, "h264", "libx264"),
            new VideoCodecSlot("hevc_hw", "H.265", true, "hevc", ""),
            new VideoCodecSlot("hevc_cpu", "H.265", false, "hevc", "libx265"),
            new VideoCodecSlot("av1_hw", "AV1", true, "av1", ""),
            new VideoCodecSlot("av1_cpu", "AV1", false, "av1", "libsvtav1"),
        };

        /// <summary>全エンコーダ共通の 7 段階プリセット。p4 が標準で、各エンコーダの値に読み替える。</summary>
        public static readonly PresetOption[] PresetOptions =
        {
            new PresetOption { Label = "p1 (最速)", Value = "p1" },
            new PresetOption { Label = "p2", Value = "p2" },
            new PresetOption { Label = "p3", Value = "p3" },
            new PresetOption { Label = "p4 (標準)", Value = "p4" },
            new PresetOption { Label = "p5", Value = "p5" },
            new PresetOption { Label = "p6", Value = "p6" },
            new PresetOption { Label = "p7 (最高画質)", Value = "p7" },
        };

        /// <summary>
        /// Indexed by PresetValue's position in PresetOptions, so each list runs from fastest
        /// (index 0) to highest quality (index 6) and needs seven entries. For example, p2 (index
        /// 1) gives veryfast for x264/x265, faster for QSV, 10 for SVT-AV1 and speed for AMF.
        /// </summary>
        private static readonly string[] X26xPresets = { "ultrafast", "veryfast", "faster", "medium", "slow", "slower", "veryslow" };
        private static readonly string[] QsvPresets = { "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow" };
        private static readonly string[] SvtAv1Presets = { "12", "10", "9", "8", "6", "5", "4" };
        /// <summary>
        /// AMF has three quality levels, so the seven steps collapse onto them.
        /// </summary>
        private static readonly string[] AmfQualities = { "speed", "speed", "balanced", "balanced", "balanced", "quality", "quality" };

        /// <summary>
        /// transpose=1 rotates 90° clockwise and transpose=2 rotates 90° counter-clockwise.
        /// </summary>
        public static string BuildRotationFilter(VideoScreenSettings s) => s.Rotation switch
        {
            VideoRotationMode.Clockwise90 => "transpose=1",
            VideoRotationMode.CounterClockwise90 => "transpose=2",
            VideoRotationMode.Rotate180 => "hflip,vflip",
            VideoRotationMode.FlipHorizontal => "hflip",
            VideoRotationMode.FlipVertical => "vflip",
            _ => ""
        };

        /// <summary>eq フィルタ。明るさは ±100% で ±1.0、その他は 1.0 ± 割合。すべて 0 なら空。</summary>
        public static string BuildColorFilter(VideoScreenSettings s)
        {
            var parts = new List<string>();
            // For example, Brightness 25 gives brightness=0.25, Contrast -20 gives contrast=0.8
            // and Saturation 50 gives saturation=1.5.
            if (s.Brightness != 0) parts.Add("brightness=" + Num(s.Brightness / 100.0));
            if (s.Contrast != 0) parts.Add("contrast=" + Num(1.0 + s.Contrast / 100.0));
            if (s.Saturation != 0) parts.Add("saturation=" + Num(1.0 + s.Saturation / 100.0));
            // Clamped to at least 0.1 so that values at or below -90 never give a zero or negative
            // gamma; Gamma -95 yields 0.1.
            if (s.Gamma != 0) parts.Add("gamma=" + Num(Math.Max(0.1, 1.0 + s.Gamma / 100.0)));
            return parts.Count == 0 ? "" : "eq=" + string.Join(":", parts);
        }

        /// <summary>
        /// 設定確認タブの順序：インターレース解除 → 回転 → PipelineOrder に従う切り抜き/解像度/色調整/余白 → setdar。
        /// </summary>
        public static string BuildVideoFilterString(VideoEncodeSettings settings)
        {
            // A null Screen is treated as defaults, whose pieces are all empty, so the result is
            // an empty string.
            var s = settings.Screen ?? new VideoScreenSettings();
            // Deinterlacing comes first and rotation second, so crop and pad edges refer to the
            // rotated picture.
            var filters = new List<string>
            {
                s.DeinterlaceMode switch
                {
                    VideoDeinterlaceMode.BwdifStandard => "bwdif=mode=send_frame",
                    VideoDeinterlaceMode.BwdifBob => "bwdif=mode=send_field",
                    VideoDeinterlaceMode.Yadif => "yadif",
                    _ => ""
                },
                BuildRotationFilter(s)
            };

            // Width and height are rounded down to even numbers. For example, iw 1920 with
            // CropLeft 5 gives trunc(1915/2)*2 = 1914.
            string crop = s.CropTop > 0 || s.CropBottom > 0 || s.CropLeft > 0 || s.CropRight > 0
                ? $"crop=w='trunc((iw-{s.CropLeft}-{s.CropRight})/2)*2':h='trunc((ih-{s.CropTop}-{s.CropBottom})/2)*2':x={s.CropLeft}:y={s.CropTop}"
                : "";
            string scale = s.Mode switch
            {
                VideoScreenMode.Preset1080p => "scale=1920:1080",
                VideoScreenMode.Preset720p => "scale=1280:720",
                VideoScreenMode.Preset480p => "scale=854:480",
                VideoScreenMode.PresetPortrait1080 => "scale=1080:1920",
                VideoScreenMode.Custom => $"scale={s.CustomWidth}:{s.CustomHeight}",
                _ => ""
            };
            string color = BuildColorFilter(s);
            // The frame grows by the summed padding, with the input placed at the left and top
            // offsets. For example, PadLeft 10 and PadRight 10 give iw+20.
            string pad = s.PadTop > 0 || s.PadBottom > 0 || s.PadLeft > 0 || s.PadRight > 0
                ? $"pad=w=iw+{s.PadLeft + s.PadRight}:h=ih+{s.PadTop + s.PadBottom}:x={s.PadLeft}:y={s.PadTop}:color=black"
                : "";

            // With ScaleCropPad the crop pixels apply to the scaled frame. With CropPadScale the
            // padded frame is scaled, so the padding is inside the target size.
            filters.AddRange(s.PipelineOrder switch
            {
                VideoPipelineOrder.ScaleCropPad => new[] { scale, crop, color, pad },
                VideoPipelineOrder.CropPadScale => new[] { crop, color, pad, scale },
                _ => new[] { crop, scale, color, pad }
            });

            // Added last so the chosen display aspect ratio overrides anything set by earlier
            // filters.
            filters.Add(s.DarMode switch
            {
                VideoDarMode.Dar16_9 => "setdar=16/9",
                VideoDarMode.Dar4_3 => "setdar=4/3",
                VideoDarMode.Dar1_1 => "setdar=1/1",
                VideoDarMode.Dar9_16 => "setdar=9/16",
                _ => ""
            });

            // Dropping empty pieces avoids stray commas; with only Clockwise90 set, the result is
            // just "transpose=1".
            filters.RemoveAll(string.IsNullOrEmpty);
            return string.Join(",", filters);
        }

        /// <summary>
        /// 映像のエンコーダ引数。ビットレートが auto なら CRF（各エンコーダの品質指定）を使い、fps は auto 以外で -r。
        /// includeFilter のとき画面フィルタを -vf として先頭に付ける。copy は "-c:v copy"。
        /// </summary>
        public static string BuildVideoEncodingArgs(VideoCodecSlot slot, VideoEncodeSettings settings, bool includeFilter)
        {
            // Stream copy cannot be filtered or re-encoded, so every other setting is ignored.
            if (slot.IsCopy) return "-c:v copy";

            string encoder = slot.Encoder ?? "";
            var args = new List<string>();
            if (includeFilter)
            {
                string vf = BuildVideoFilterString(settings);
                // The chain is wrapped in double quotes so it reaches ffmpeg as one argument.
                if (vf.Length > 0) args.Add($"-vf \"{vf}\"");
            }
            args.Add($"-c:v {encoder}");

            int presetIdx = Array.FindIndex(PresetOptions, p => string.Equals(p.Value, settings.PresetValue, StringComparison.OrdinalIgnoreCase));
            // Index 3 is p4, the default.
            if (presetIdx < 0) presetIdx = 3;
            // The encoder family is chosen by name. Anything that is not NVENC, QSV, AMF or
            // libsvtav1 gets the x264/x265 names; for example, hevc_qsv with p6 gives "-preset
            // slower".
            if (encoder.Contains("nvenc")) args.Add($"-preset {PresetOptions[presetIdx].Value}");
            else if (encoder.Contains("qsv")) args.Add($"-preset {QsvPresets[presetIdx]}");
            else if (encoder.Contains("amf")) args.Add($"-quality {AmfQualities[presetIdx]}");
            else if (encoder == "libsvtav1") args.Add($"-preset {SvtAv1Presets[presetIdx]}");
            else args.Add($"-preset {X26xPresets[presetIdx]}");

            // An explicit bitrate takes priority and Crf is not written; for example, " 3500k "
            // becomes "-b:v 3500k".
            if (!IsAuto(settings.Bitrate)) args.Add($"-b:v {settings.Bitrate.Trim()}");
            else if (encoder.Contains("nvenc")) args.Add($"-rc vbr -cq {settings.Crf} -b:v 0");
            else if (encoder.Contains("qsv")) args.Add($"-global_quality {settings.Crf}");
            else if (encoder.Contains("amf")) args.Add($"-rc cqp -qp_i {settings.Crf} -qp_p {settings.Crf}");
            else args.Add($"-crf {settings.Crf}");

            // Auto keeps the source frame rate; otherwise the trimmed value, such as 29.970, is
            // passed to -r.
            if (!IsAuto(settings.FrameRate)) args.Add($"-r {settings.FrameRate.Trim()}");
            // For example, h264_cpu at p4 with auto bitrate, Crf 23, auto fps and no filters gives
            // "-c:v libx264 -preset medium -crf 23".
            return string.Join(" ", args);
        }

        /// <summary>
        /// Null, blank, and "auto" in any letter case all count as auto.
        /// </summary>
        private static bool IsAuto(string? value) =>
            string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "auto", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Invariant culture with at most three decimals and trailing zeros dropped, so 0.25 gives
        /// "0.25" and 1.0 gives "1".
        /// </summary>
        private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
