using System;
using System.IO;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// FFmpeg/FFprobe 工具路径定位助手
    /// 优先查找同级 FFmpeg/ 子目录，其次查找当前目录，最后 fallback 到 PATH
    /// </summary>
    public static class FFmpegToolHelper
    {
        /// <summary>
        /// 获取工具完整路径。
        /// 搜索顺序：exe 同级 FFmpeg/ 子目录 → exe 同级 → 向上 4 层父目录 → 系统 PATH
        /// 找不到返回 null
        /// </summary>
        public static string? GetToolPath(string exeName)
        {
            // Base directory of the running app, ending with a separator.
            string workingDir = AppDomain.CurrentDomain.BaseDirectory;

            // 1) exe 同级 FFmpeg/ 子目录（最优先，简洁分发结构）
            string ffmpegSub = Path.Combine(workingDir, "FFmpeg", exeName);
            if (File.Exists(ffmpegSub))
                return ffmpegSub;

            // 2) exe 同级（兼容旧版）
            string local = Path.Combine(workingDir, exeName);
            if (File.Exists(local))
                return local;

            // 3) 向上最多 4 层父目录，支持调试时从 bin/Debug/net8.0-windows/ 向上查找
            var dir = new DirectoryInfo(workingDir);
            // up=0 is the base directory itself, rechecked here; up to three real parents follow.
            for (int up = 0; up < 4 && dir != null; up++, dir = dir.Parent)
            {
                string parentFfmpegSub = Path.Combine(dir.FullName, "FFmpeg", exeName);
                if (File.Exists(parentFfmpegSub))
                    return parentFfmpegSub;

                string parent = Path.Combine(dir.FullName, exeName);
                if (File.Exists(parent))
                    return parent;
            }

            // 4) Windows PATH 搜索
            string? pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (pathEnv != null)
            {
                // Empty entries are skipped; bad characters in an entry throw inside the try and
                // only that entry is skipped.
                foreach (string dirPath in pathEnv.Split(Path.PathSeparator,
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        string candidate = Path.Combine(dirPath.Trim(), exeName);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                    catch { /* 忽略无效 PATH 条目 */ }
                }
            }

            // Null means the tool was found nowhere; callers must handle it.
            return null;
        }
    }
}
