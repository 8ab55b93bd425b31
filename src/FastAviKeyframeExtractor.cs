/*
 * Reads an AVI file's RIFF chunks directly to list keyframe times in seconds, without decoding.
 * TryExtractKeyframes walks the top-level chunks once: it hands hdrl to ParseHdrlFps for the video
 * frame rate and stream number, jumps over movi, and stops at the first idx1. The idx1 entries are
 * then read in batches and the video entries are numbered in order. Each entry flagged as a
 * keyframe becomes its number divided by the frame rate, and any failure or empty result gives
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// 基于 AVI 索引（idx1）的快速关键帧时间戳解析器。
    /// 不解码视频，只读取 hdrl 中的帧率和 idx1 中的关键帧标志。
    ///
    /// 支持格式：
    ///   - 标准 AVI RIFF (.avi)
    ///   - 以 AVIX 为形式类型的 RIFF 头
    /// </summary>
    public static class FastAviKeyframeExtractor
    {
        /// <summary>
        /// 尝试快速从 AVI 文件底层索引提取关键帧。
        /// 返回 null 表示解析失败（文件损坏、格式不兼容）或未找到关键帧，调用方应回退到传统探针模式。
        /// </summary>
        public static List<double>? TryExtractKeyframes(string filePath)
        {
            try
            {
                // 使用 FileShare.ReadWrite 允许文件仍在写入时继续读取
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
                long fileLength = fs.Length;
                if (fileLength < 32) return null;

                // The RIFF header is a 4-byte signature, a 4-byte little-endian size that is not
                // used here, and a 4-byte form type.
                var headerBuf = new byte[12];
                if (fs.Read(headerBuf, 0, 12) < 12) return null;

                string magic = Encoding.ASCII.GetString(headerBuf, 0, 4);
                string formType = Encoding.ASCII.GetString(headerBuf, 8, 4);
                if (magic != "RIFF" || (formType != "AVI " && formType != "AVIX")) return null;

                // These are not-found markers: fps stays 0 without a usable video strh,
                // videoStreamId keeps "00" unless hdrl names another stream, and idx1Offset stays
                // -1 until an idx1 chunk is met.
                double fps = 0.0;
                string videoStreamId = "00";
                long idx1Offset = -1;
                long idx1Size = -1;

                // 顺序扫描外层 RIFF 块，定位 hdrl / movi / idx1
                while (fs.Position < fileLength - 8)
                {
                    // Every skip is computed from blockStart, so it does not matter how far
                    // ParseHdrlFps or the list-type read moved the stream.
                    long blockStart = fs.Position;
                    var chunkHeader = new byte[8];
                    if (fs.Read(chunkHeader, 0, 8) < 8) break;

                    string chunkId = Encoding.ASCII.GetString(chunkHeader, 0, 4);
                    uint chunkSize = ReadUInt32LE(chunkHeader, 4);

                    if (chunkId == "LIST")
                    {
                        var listType = new byte[4];
                        if (fs.Read(listType, 0, 4) < 4) break;
                        string listTypeStr = Encoding.ASCII.GetString(listType, 0, 4);

                        if (listTypeStr == "hdrl")
                        {
                            // The stream is now just past the hdrl list type, and the end passed
                            // in is one past the list's last byte; for example, blockStart 12 and
                            // size 200 give 220.
                            fps = ParseHdrlFps(fs, blockStart + 8 + chunkSize, ref videoStreamId);
                        }
                        else if (listTypeStr == "movi")
                        {
                            // movi 内部数据极大，跳过整个 movi 块直接到末尾寻找 idx1
                            long moviEnd = blockStart + 8 + chunkSize;
                            if ((chunkSize % 2) != 0) moviEnd++; // RIFF chunk 按 2 字节对齐
                            fs.Position = moviEnd;
                            continue;
                        }
                    }
                    else if (chunkId == "idx1")
                    {
                        // The stream now sits at the first index entry, and the walk stops here,
                        // so chunks after idx1 are never looked at.
                        idx1Offset = fs.Position;
                        idx1Size = chunkSize;
                        break;
                    }

                    // 跳到下一个块（包括 hdrl 及其它顶层 chunk）
                    long nextPos = blockStart + 8 + chunkSize;
                    if ((chunkSize % 2) != 0) nextPos++; // 按 2 字节对齐
                    if (nextPos >= fileLength || nextPos <= blockStart) break; // 防止死循环
                    fs.Position = nextPos;
                }

                // The code needs an index with at least one 16-byte entry and also a positive
                // frame rate. Without hdrl, fps stays 0 and the caller falls back.
                if (idx1Offset < 0 || idx1Size < 16 || fps <= 0) return null;

                fs.Position = idx1Offset;
                int entryCount = (int)(idx1Size / 16);
                if (entryCount <= 0 || entryCount > 5_000_000) return null;

                // 按索引条目数的 1/30 预分配列表容量（上限 50000）
                var keyframes = new List<double>(Math.Min(entryCount / 30, 50000));

                // 一次性分批读入 Buffer (1024 条索引条目 × 16 字节 = 16 KB)
                var buffer = new byte[16384];
                long remainingInIdx1 = idx1Size;
                long frameIndex = 0;

                string tagDc = videoStreamId + "dc";
                string tagDb = videoStreamId + "db";

                while (remainingInIdx1 >= 16)
                {
                    int toRead = (int)Math.Min(buffer.Length, remainingInIdx1);
                    // This rounds down to whole entries: with 40 bytes left, toRead becomes 32 and
                    // the trailing 8 bytes are never read.
                    toRead = (toRead / 16) * 16; // 确保只读取整条索引条目
                    int actualRead = fs.Read(buffer, 0, toRead);
                    if (actualRead < 16) break;

                    for (int i = 0; i < actualRead; i += 16)
                    {
                        // Each idx1 entry is 16 bytes: a 4-byte chunk id such as "00dc", then the
                        // little-endian flags, offset and size.
                        string streamId = Encoding.ASCII.GetString(buffer, i, 4);
                        // 兼容多路视频流，或者不需 strl 解析，统一检查常见的 dc/db 结尾
                        if (streamId == tagDc || streamId == tagDb || streamId.EndsWith("dc") || streamId.EndsWith("db"))
                        {
                            uint dwFlags = ReadUInt32LE(buffer, i + 4);
                            const uint AVIIF_KEYFRAME = 0x00000010;
                            if ((dwFlags & AVIIF_KEYFRAME) != 0)
                            {
                                // Frames are counted from zero, so at 25 fps the 51st video entry
                                // (frameIndex 50) maps to 2.0 seconds.
                                double pts = (double)frameIndex / fps;
                                keyframes.Add(pts);
                            }
                            frameIndex++;
                        }
                    }

                    remainingInIdx1 -= actualRead;
                }

                if (keyframes.Count > 0)
                {
                    keyframes.Sort();
                    return keyframes;
                }
            }
            catch
            {
                // 索引读取失败，请求调用方使用回退方案
            }
            return null;
        }

        /// <summary>
        /// Walks hdrl's children from the current position to hdrlEnd. It returns the rate of the
        /// first video stream whose strh has nonzero scale and rate, or 0 if there is none. Each
        /// strl list counts as one stream, and the matching stream's number goes to videoStreamId
        /// as two digits, so the second strl gives "01".
        /// </summary>
        private static double ParseHdrlFps(FileStream fs, long hdrlEnd, ref string videoStreamId)
        {
            double fps = 0.0;
            int streamIndex = 0;

            while (fs.Position < hdrlEnd - 8)
            {
                long chunkStart = fs.Position;
                var chunkHeader = new byte[8];
                if (fs.Read(chunkHeader, 0, 8) < 8) break;

                string chunkId = Encoding.ASCII.GetString(chunkHeader, 0, 4);
                uint chunkSize = ReadUInt32LE(chunkHeader, 4);

                if (chunkId == "LIST")
                {
                    var listType = new byte[4];
                    if (fs.Read(listType, 0, 4) < 4) break;
                    string listTypeStr = Encoding.ASCII.GetString(listType, 0, 4);

                    if (listTypeStr == "strl")
                    {
                        long strlEnd = chunkStart + 8 + chunkSize;
                        while (fs.Position < strlEnd - 8)
                        {
                            long subChunkStart = fs.Position;
                            var subChunkHeader = new byte[8];
                            if (fs.Read(subChunkHeader, 0, 8) < 8) break;

                            string subChunkId = Encoding.ASCII.GetString(subChunkHeader, 0, 4);
                            uint subChunkSize = ReadUInt32LE(subChunkHeader, 4);

                            if (subChunkId == "strh")
                            {
                                // At most 56 bytes are read, and at least 32 are needed to reach
                                // the type, scale and rate fields.
                                var strhData = new byte[Math.Min(subChunkSize, (uint)56)];
                                if (fs.Read(strhData, 0, strhData.Length) >= 32)
                                {
                                    string fccType = Encoding.ASCII.GetString(strhData, 0, 4);
                                    if (fccType == "vids" && fps <= 0)
                                    {
                                        // The rate is dwRate over dwScale, taken from offsets 24
                                        // and 20; for example, 30000 / 1001 gives about 29.97 fps.
                                        // The fps <= 0 test keeps the first video stream found.
                                        uint dwScale = ReadUInt32LE(strhData, 20);
                                        uint dwRate = ReadUInt32LE(strhData, 24);
                                        if (dwScale > 0 && dwRate > 0)
                                        {
                                            fps = (double)dwRate / dwScale;
                                            videoStreamId = streamIndex.ToString("D2");
                                        }
                                    }
                                }
                            }

                            // 跳过 subChunk 剩余部分并对齐
                            fs.Position = subChunkStart + 8 + subChunkSize + (subChunkSize % 2 == 0 ? 0 : 1);
                        }
                        // Only strl lists are counted, so other hdrl children do not shift the
                        // stream numbers.
                        streamIndex++;
                    }
                }

                // 跳过当前大块并检查 2 字节对齐
                long hdrlNextPos = chunkStart + 8 + chunkSize + (chunkSize % 2 == 0 ? 0 : 1);
                if (hdrlNextPos >= hdrlEnd || hdrlNextPos <= chunkStart) break;
                fs.Position = hdrlNextPos;
            }
            return fps;
        }

        private static uint ReadUInt32LE(byte[] b, int offset)
        {
            return (uint)(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24));
        }
    }
}
