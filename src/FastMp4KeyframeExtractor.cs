/*
 * Finds keyframe times in an MP4 or MOV file from its sample tables, without decoding.
 * TryExtractKeyframes locates the top-level moov and passes each trak to TryParseTrak, which
 * collects the handler type, the media time scale and the stss, stts and ctts tables.
 * ComputeKeyframePts then replays stts to turn sync sample numbers into seconds. Box walking goes
 * through TryReadBoxHeader, and each level repositions the shared stream from box start plus size,
 * so partial reads never shift the next box. The first track that yields keyframes wins, and any
 * failure gives null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// MP4/MOV 快速关键帧时间戳提取器。
    /// 直接跳过编解码大数据块，仅流式读取顶层 ISOBMFF 容器头部（moov），
    /// 深入解析 trak -> stbl -> stss (关键帧索引), stts (时间戳), ctts (合成顺序偏移)，
    /// 计算出每一处关键帧的时间戳（秒为单位）。
    /// </summary>
    public static class FastMp4KeyframeExtractor
    {
        /// <summary>
        /// Returns the sorted keyframe times in seconds of the first track whose tables yield at
        /// least one keyframe. It returns null when moov, a usable track or the file itself cannot
        /// be read.
        /// </summary>
        public static List<double>? TryExtractKeyframes(string filePath)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
                long fileLen = fs.Length;
                if (fileLen < 16) return null;

                long moovBoxStart = -1;
                long moovSize = -1;

                // 顺序扫描定位顶层 'moov' 容器块
                while (fs.Position < fileLen - 8)
                {
                    long boxStart = fs.Position;
                    // On success the stream sits just past the header: 8 bytes in, or 16 with a
                    // 64-bit size.
                    if (!TryReadBoxHeader(fs, out uint size32, out string type, out ulong actualSize))
                        break;

                    if (type == "moov")
                    {
                        moovBoxStart = boxStart;
                        moovSize = (long)actualSize;
                        break;
                    }

                    if (actualSize == 0 || (long)actualSize < 8)
                        break;

                    long nextBox = boxStart + (long)actualSize;
                    if (nextBox >= fileLen || nextBox <= boxStart) break;
                    fs.Position = nextBox;
                }

                if (moovBoxStart < 0 || moovSize <= 8)
                    return null;

                // 扫描 moov 内部的 trak 轨道. The scan above stopped just past moov's header, which
                // is 16 bytes long when it carries a 64-bit size.
                long moovContentStart = fs.Position;
                fs.Position = moovContentStart;
                // The end is clipped to the file length, so in a truncated file the child scan
                // ends instead of reading past it.
                long moovEnd = Math.Min(fileLen, moovBoxStart + moovSize);

                while (fs.Position < moovEnd - 8)
                {
                    long childStart = fs.Position;
                    if (!TryReadBoxHeader(fs, out uint cSize32, out string cType, out ulong cActualSize))
                        break;

                    if (cType == "trak")
                    {
                        // A track that is not video or lacks a sync table gives null, and the scan
                        // moves on to the next trak.
                        var keyframes = TryParseTrak(fs, fs.Position, childStart + (long)cActualSize);
                        if (keyframes != null && keyframes.Count > 0)
                            return keyframes;
                    }

                    long childNext = childStart + (long)cActualSize;
                    if (childNext >= moovEnd || childNext <= childStart) break;
                    fs.Position = childNext;
                }
            }
            catch
            {
                // 解析器遭遇任何格式发生异常均返回 null，由上层执行传统 FFmpeg 探针兜底机制
            }
            return null;
        }

        /// <summary>
        /// 解析轨道盒(trak)，判断是否为视频轨并提取 stbl 关键帧表。
        /// </summary>
        private static List<double>? TryParseTrak(FileStream fs, long trakContentStart, long trakEnd)
        {
            // These hold what the mdia walk finds. All of them must be set for a result, except
            // ctts, which is optional.
            bool isVideo = false;
            uint timeScale = 0;
            List<uint>? syncSamples = null;
            List<(uint Count, uint Delta)>? sttsEntries = null;
            List<(uint Count, int Offset)>? cttsEntries = null;

            fs.Position = trakContentStart;
            long mdiaStart = -1;

            // 查找 mdia 容器
            while (fs.Position < trakEnd - 8)
            {
                long childStart = fs.Position;
                if (!TryReadBoxHeader(fs, out uint cSize32, out string cType, out ulong cActualSize))
                    break;

                if (cType == "mdia")
                {
                    // mdiaStart receives the offset just past mdia, while the stream is left right
                    // after mdia's header, so the next loop walks mdia's children up to that end.
                    mdiaStart = childStart + (long)cActualSize;
                    break;
                }

                fs.Position = childStart + (long)cActualSize;
            }

            if (mdiaStart <= 0) return null;

            // 扫描 mdia 下的 hdlr / mdhd / minf
            while (fs.Position < mdiaStart - 8)
            {
                long childStart = fs.Position;
                if (!TryReadBoxHeader(fs, out uint cSize32, out string cType, out ulong cActualSize))
                    break;

                if (cType == "hdlr")
                {
                    // 处理器类型检测 handler_type (Offset 8 处的 FOURCC)
                    var hdlrData = new byte[16];
                    // hdlr is a full box: 4 bytes of version and flags, 4 bytes of pre_defined,
                    // then the handler type at offset 8.
                    if (fs.Read(hdlrData, 0, 16) == 16)
                    {
                        string handlerType = Encoding.ASCII.GetString(hdlrData, 8, 4);
                        if (handlerType == "vide")
                            isVideo = true;
                    }
                }
                else if (cType == "mdhd")
                {
                    // 解析媒介时钟基准 time_scale
                    var mdhdData = new byte[24];
                    if (fs.Read(mdhdData, 0, 24) >= 20)
                    {
                        // A version 1 mdhd stores 64-bit creation and modification times, which
                        // moves the time scale from offset 12 to 20. Reading 24 bytes covers both
                        // layouts.
                        int offset = (mdhdData[0] == 1) ? 20 : 12;
                        if (mdhdData.Length >= offset + 4)
                            timeScale = ReadUInt32BE(mdhdData, offset);
                    }
                }
                else if (cType == "minf")
                {
                    // 深入 minf -> stbl
                    long minfEnd = childStart + (long)cActualSize;
                    while (fs.Position < minfEnd - 8)
                    {
                        long minfChild = fs.Position;
                        if (!TryReadBoxHeader(fs, out uint mcSize32, out string mcType, out ulong mcActualSize))
                            break;

                        if (mcType == "stbl")
                        {
                            // 在 stbl 中枚举提取 stss, stts, ctts
                            long stblEnd = minfChild + (long)mcActualSize;
                            while (fs.Position < stblEnd - 8)
                            {
                                long stblChild = fs.Position;
                                if (!TryReadBoxHeader(fs, out uint sppSize32, out string sppType, out ulong sppActualSize))
                                    break;

                                // Each reader is given the box end and starts just past the box
                                // header.
                                if (sppType == "stss")
                                    syncSamples = ReadStss(fs, stblChild + (long)sppActualSize);
                                else if (sppType == "stts")
                                    sttsEntries = ReadStts(fs, stblChild + (long)sppActualSize);
                                else if (sppType == "ctts")
                                    cttsEntries = ReadCtts(fs, stblChild + (long)sppActualSize);

                                // Repositioning from the box start skips whatever a reader left
                                // unread.
                                fs.Position = stblChild + (long)sppActualSize;
                            }
                            break;
                        }
                        fs.Position = minfChild + (long)mcActualSize;
                    }
                }

                // This jump returns the stream to mdia's level after the nested minf and stbl
                // walks have moved it.
                fs.Position = childStart + (long)cActualSize;
            }

            // A track without the vide handler, with a zero time scale or with an empty stts table
            // gives no result.
            if (!isVideo || timeScale == 0 || sttsEntries == null || sttsEntries.Count == 0)
                return null;

            // 如果未找到 stss 索引表（说明视频全是关键帧，如全 I 帧录像），则返回 null 回退
            if (syncSamples == null || syncSamples.Count == 0)
                return null;

            // 遍历计算 PTS 时间点
            return ComputeKeyframePts(syncSamples, sttsEntries, cttsEntries, timeScale);
        }

        /// <summary>
        /// 根据 stts/stss/ctts 游标，将关键帧索引转换为秒为单位的时间戳。
        /// </summary>
        private static List<double> ComputeKeyframePts(List<uint> syncSamples, List<(uint Count, uint Delta)> stts, List<(uint Count, int Offset)>? ctts, uint timeScale)
        {
            var keyframes = new List<double>(syncSamples.Count);
            double scale = (double)timeScale;

            // Walks the samples one by one with 1-based numbers, adding each stts delta to a
            // running decode time. When the sample number equals the next stss entry, its time
            // plus the current ctts offset, divided by the time scale, is recorded. For example,
            // stts (100, 512), time scale 12800 and stss [1, 51] give 0 s for sample 1 and 50 ×
            // 512 / 12800 = 2.0 s for sample 51.
            int sttsIdx = 0;
            uint sttsRem = stts[0].Count;
            uint sttsDelta = stts[0].Delta;

            int cttsIdx = 0;
            uint cttsRem = (ctts != null && ctts.Count > 0) ? ctts[0].Count : 0;
            int cttsOffset = (ctts != null && ctts.Count > 0) ? ctts[0].Offset : 0;

            int sIdx = 0;
            uint nextSync = syncSamples[sIdx];
            uint currentSampleIdx = 1; // ISOBMFF 规定的 1 基定位
            ulong currentDts = 0;

            // The walk ends once every sync sample is matched or stts runs out. The stss numbers
            // must be ascending, since a number already passed is never matched again.
            while (sIdx < syncSamples.Count && sttsIdx < stts.Count)
            {
                if (currentSampleIdx == nextSync)
                {
                    // 计算当前关键帧的 DTS + CTS 偏移
                    long pts = (long)currentDts;
                    if (ctts != null && ctts.Count > 0)
                        pts += cttsOffset;

                    // Negative results from negative offsets are clamped to 0.
                    double timeSec = Math.Max(0.0, pts / scale);
                    keyframes.Add(timeSec);

                    sIdx++;
                    if (sIdx >= syncSamples.Count) break;
                    nextSync = syncSamples[sIdx];
                }

                // 步进到下一帧
                currentDts += sttsDelta;
                currentSampleIdx++;

                // stts 游标自增
                sttsRem--;
                // When the current stts run is used up, the next run's count and delta take over.
                // Past the last run, sttsIdx equals stts.Count and the loop stops.
                if (sttsRem == 0)
                {
                    sttsIdx++;
                    if (sttsIdx < stts.Count)
                    {
                        sttsRem = stts[sttsIdx].Count;
                        sttsDelta = stts[sttsIdx].Delta;
                    }
                }

                // ctts 游标自增
                if (ctts != null && ctts.Count > 0)
                {
                    cttsRem--;
                    if (cttsRem == 0)
                    {
                        cttsIdx++;
                        if (cttsIdx < ctts.Count)
                        {
                            cttsRem = ctts[cttsIdx].Count;
                            cttsOffset = ctts[cttsIdx].Offset;
                        }
                    }
                }
            }

            // Composition offsets can put presentation times out of decode order, so the list is
            // sorted.
            keyframes.Sort();
            return keyframes;
        }

        // ===== 各类 Sample 表高速提取函数 =====

        private static List<uint>? ReadStss(FileStream fs, long boxEnd)
        {
            // The stream is just past the box header. stss, stts and ctts each begin with 4 bytes
            // of version and flags and a 4-byte entry count.
            var header = new byte[8];
            if (fs.Read(header, 0, 8) < 8) return null;

            uint entryCount = ReadUInt32BE(header, 4);
            if (entryCount == 0 || entryCount > 5_000_000) return null;

            var list = new List<uint>((int)Math.Min(entryCount, 100_000));
            var buf = new byte[4096];
            int filled = 0;
            int carry = 0;
            // The bytes to read are limited to what the box still holds; for example, 1000 entries
            // need 4000 bytes, but only 3000 are read if the box ends 3000 bytes after the count.
            int remainingRead = (int)Math.Min((long)entryCount * 4, boxEnd - fs.Position);

            while (remainingRead > 0 && (filled = fs.Read(buf, carry, Math.Min(buf.Length - carry, remainingRead))) > 0)
            {
                // A read may end mid-entry. If a read brings 10 bytes, two sample numbers are
                // taken and the 2 leftover bytes are moved to the front as carry.
                int totalFilled = carry + filled;
                int usable = totalFilled / 4 * 4;
                for (int i = 0; i < usable; i += 4)
                    list.Add(ReadUInt32BE(buf, i));

                // 不足 4 字节的剩余部分移到缓冲区开头，留待下一轮拼接
                carry = totalFilled - usable;
                for (int j = 0; j < carry; j++)
                    buf[j] = buf[usable + j];

                remainingRead -= filled;
            }
            return list;
        }

        private static List<(uint, uint)>? ReadStts(FileStream fs, long boxEnd)
        {
            var header = new byte[8];
            if (fs.Read(header, 0, 8) < 8) return null;

            uint entryCount = ReadUInt32BE(header, 4);
            // Each entry is a run of count samples that share one decode-time delta; for example,
            // (100, 512) means 100 samples 512 ticks apart. More than two million entries are
            // refused.
            if (entryCount == 0 || entryCount > 2_000_000) return null;

            var list = new List<(uint, uint)>((int)Math.Min(entryCount, 10_000));
            var entryBuf = new byte[8];

            for (uint i = 0; i < entryCount && fs.Position < boxEnd; i++)
            {
                if (fs.Read(entryBuf, 0, 8) < 8) break;
                uint count = ReadUInt32BE(entryBuf, 0);
                uint delta = ReadUInt32BE(entryBuf, 4);
                list.Add((count, delta));
            }
            return list;
        }

        private static List<(uint, int)>? ReadCtts(FileStream fs, long boxEnd)
        {
            var header = new byte[8];
            if (fs.Read(header, 0, 8) < 8) return null;

            byte version = header[0];
            uint entryCount = ReadUInt32BE(header, 4);
            if (entryCount == 0 || entryCount > 2_000_000) return null;

            var list = new List<(uint, int)>((int)Math.Min(entryCount, 10_000));
            var entryBuf = new byte[8];

            for (uint i = 0; i < entryCount && fs.Position < boxEnd; i++)
            {
                if (fs.Read(entryBuf, 0, 8) < 8) break;
                uint count = ReadUInt32BE(entryBuf, 0);
                // version 1 为有符号 int32，version 0 为无符号 uint32
                int offsetVal = (version == 0) ? (int)ReadUInt32BE(entryBuf, 4) : ReadInt32BE(entryBuf, 4);
                list.Add((count, offsetVal));
            }
            return list;
        }

        // ===== 底层通用解析工具 =====

        private static bool TryReadBoxHeader(FileStream fs, out uint size32, out string type, out ulong actualSize)
        {
            size32 = 0;
            type = "";
            actualSize = 0;

            var header = new byte[8];
            if (fs.Read(header, 0, 8) < 8) return false;

            size32 = ReadUInt32BE(header, 0);
            type = Encoding.ASCII.GetString(header, 4, 4);
            // A size of 1 means a 64-bit size follows the type. A size under 8 (0 included) cannot
            // hold the header itself, so it fails; skipping by it would read the same box again.
            actualSize = size32;

            if (size32 == 1)
            {
                var ext = new byte[8];
                if (fs.Read(ext, 0, 8) < 8) return false;
                // For example, extended bytes 00 00 00 01 00 00 00 00 give 4294967296, a 4 GiB
                // box.
                actualSize = ReadUInt64BE(ext, 0);
            }

            // A 64-bit size too large for long turns negative here and fails in the same way as
            // any size under 8.
            return (long)actualSize >= 8;
        }

        private static uint ReadUInt32BE(byte[] b, int offset)
        {
            // Big-endian: bytes 00 00 00 10 give 16.
            return (uint)((b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3]);
        }

        private static int ReadInt32BE(byte[] b, int offset)
        {
            // Same byte order as ReadUInt32BE but kept signed, so FF FF FF FF gives -1.
            return (b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3];
        }

        private static ulong ReadUInt64BE(byte[] b, int offset)
        {
            return ((ulong)ReadUInt32BE(b, offset) << 32) | ReadUInt32BE(b, offset + 4);
        }
    }
}
