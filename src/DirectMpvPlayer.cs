/*
 * Wraps the libmpv C client API through P/Invoke so that video is drawn into an existing native
 * window. The constructor installs an assembly-wide DLL import resolver once, creates an mpv
 * handle, sets its startup options and initializes it. After that, every public method goes
 * through Command or SetProperty, and both do nothing while the handle is zero. Times and volumes
 * are sent as invariant-culture strings because mpv parses them as text. Dispose clears the handle
 * before destroying it, so later calls become no-ops.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// libmpv（libmpv-2.dll / mpv-2.dll）の C クライアント API を直接呼び、指定ウィンドウ（wid）に描画するプレイヤー。
    /// </summary>
    public sealed class DirectMpvPlayer : IDisposable
    {
        /// <summary>
        /// Logical library name used by every DllImport below; ResolveMpv turns it into a real file
        /// in the chosen folder.
        /// </summary>
        private const string MpvLib = "mpv";
        /// <summary>
        /// Format code passed to mpv_get_property to request a double result; it must match the
        /// value in mpv's format enumeration.
        /// </summary>
        private const int MPV_FORMAT_DOUBLE = 5;
        /// <summary>
        /// Tried in this order inside the DLL folder; the first file that exists and loads wins.
        /// </summary>
        private static readonly string[] DllNames = { "libmpv-2.dll", "mpv-2.dll" };
        /// <summary>
        /// Static and overwritten by each constructor; ResolveMpv reads it whenever the runtime
        /// asks it to load the library.
        /// </summary>
        private static string? _dllDir;
        /// <summary>
        /// Needed because SetDllImportResolver throws InvalidOperationException if a resolver is
        /// already set for the assembly.
        /// </summary>
        private static bool _resolverSet;

        /// <summary>
        /// Zero until mpv_initialize succeeds and again after Dispose; IsInitialized tests this.
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// True only after an audio-add command succeeded, so that LoadExternalAudio knows it must
        /// remove that track first.
        /// </summary>
        private bool _externalAudioLoaded;

        public bool IsInitialized => _handle != IntPtr.Zero;

        /// <summary>dllDir の libmpv を読み込み、hwnd に描画する mpv ハンドルを作る。失敗時は例外。</summary>
        public DirectMpvPlayer(IntPtr hwnd, string dllDir)
        {
            // Must be set before mpv_create, the first native call, which is when the resolver
            // runs.
            _dllDir = dllDir;
            if (!_resolverSet)
            {
                NativeLibrary.SetDllImportResolver(typeof(DirectMpvPlayer).Assembly, ResolveMpv);
                _resolverSet = true;
            }

            // If neither DLL can be found or loaded, the resulting DllNotFoundException reaches
            // the caller from here.
            IntPtr handle = mpv_create();
            if (handle == IntPtr.Zero) throw new InvalidOperationException("mpv_create に失敗しました。");

            // The window handle is written as a plain decimal integer, e.g. handle 0x1234 becomes
            // "4660".
            mpv_set_option_string(handle, "wid", hwnd.ToInt64().ToString(CultureInfo.InvariantCulture));
            // idle keeps mpv running without a file, keep-open holds the last frame at the end,
            // hr-seek makes seeks precise, volume-max 150 matches the SetVolume clamp, and the
            // input and osc options leave keys and on-screen controls to the host window.
            mpv_set_option_string(handle, "idle", "yes");
            mpv_set_option_string(handle, "keep-open", "yes");
            mpv_set_option_string(handle, "hr-seek", "yes");
            mpv_set_option_string(handle, "volume-max", "150");
            mpv_set_option_string(handle, "input-default-bindings", "no");
            mpv_set_option_string(handle, "input-vo-keyboard", "no");
            mpv_set_option_string(handle, "osc", "no");

            // Options have to be set before this call; a negative result is an mpv error code.
            int err = mpv_initialize(handle);
            if (err < 0)
            {
                // The handle is destroyed before throwing, so no native context is left behind and
                // _handle stays zero.
                mpv_terminate_destroy(handle);
                throw new InvalidOperationException("mpv_initialize に失敗しました: " + Marshal.PtrToStringUTF8(mpv_error_string(err)));
            }
            _handle = handle;
        }

        /// <summary>
        /// Returning zero for any other library name leaves those imports to the runtime's default
        /// search.
        /// </summary>
        private static IntPtr ResolveMpv(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName != MpvLib) return IntPtr.Zero;
            foreach (var name in DllNames)
            {
                // With a null folder, Path.Combine yields the bare file name, which File.Exists
                // checks relative to the current directory.
                string path = Path.Combine(_dllDir ?? "", name);
                if (File.Exists(path) && NativeLibrary.TryLoad(path, out IntPtr lib)) return lib;
            }
            // Not found in dllDir: the runtime's own search runs next and throws DllNotFoundException.
            return IntPtr.Zero;
        }

        /// <summary>startSeconds から読み込み、paused なら一時停止のまま表示する。</summary>
        public void LoadFile(string path, double startSeconds, bool paused)
        {
            // start and pause are set before loadfile so the new file opens at that time and in
            // that state; e.g. 12.3456 is sent as "12.346".
            SetProperty("start", startSeconds.ToString("0.###", CultureInfo.InvariantCulture));
            SetProperty("pause", paused ? "yes" : "no");
            // Cleared so that the next LoadExternalAudio call does not send audio-remove for the
            // newly loaded file.
            _externalAudioLoaded = false;
            Command("loadfile", path, "replace");
        }

        /// <summary>外部音声を追加して再生トラックにする。null で元の音声に戻す。</summary>
        public void LoadExternalAudio(string? path)
        {
            // Without a track id, audio-remove acts on the currently selected audio track, which
            // is the one that audio-add selected.
            if (_externalAudioLoaded) Command("audio-remove");
            _externalAudioLoaded = false;
            if (path == null)
            {
                // auto lets mpv choose the file's default audio track again.
                SetProperty("aid", "auto");
                return;
            }
            // The flag is set only when mpv returns a non-negative code for the command.
            _externalAudioLoaded = Command("audio-add", path, "select") >= 0;
        }

        public void Play() => SetProperty("pause", "no");

        public void Pause() => SetProperty("pause", "yes");

        public void Stop() => Unload();

        public void Unload()
        {
            _externalAudioLoaded = false;
            // mpv's stop unloads the file; because idle is on, the player itself stays alive.
            Command("stop");
        }

        /// <summary>キーフレームではなく指定秒の正確な位置へシークする。</summary>
        public void SeekExact(double seconds) =>
            Command("seek", Math.Max(0, seconds).ToString("0.###", CultureInfo.InvariantCulture), "absolute+exact");

        /// <summary>再生位置（秒）。ファイル未読み込みなどで取得できないときは 0。</summary>
        public double Position
        {
            get
            {
                // time-pos cannot be read while no file is loaded; the negative error then maps to
                // 0.
                if (!IsInitialized) return 0;
                return mpv_get_property(_handle, "time-pos", MPV_FORMAT_DOUBLE, out double pos) >= 0 ? pos : 0;
            }
        }

        /// <summary>mpv の音量スケール（0〜150）。</summary>
        public void SetVolume(double volume) =>
            SetProperty("volume", Math.Clamp(volume, 0, 150).ToString("0.##", CultureInfo.InvariantCulture));

        /// <summary>
        /// Seconds; a positive value plays audio later than video, e.g. MainWindow sends 250 ms as
        /// 0.25.
        /// </summary>
        public void SetAudioDelay(double seconds) =>
            SetProperty("audio-delay", seconds.ToString("0.###", CultureInfo.InvariantCulture));

        public void Dispose()
        {
            // The field is cleared first so that any call made afterwards sees IsInitialized as
            // false.
            IntPtr handle = _handle;
            _handle = IntPtr.Zero;
            if (handle != IntPtr.Zero) mpv_terminate_destroy(handle);
        }

        /// <summary>
        /// Returns mpv's status code, or -1 without sending anything when the player is not
        /// initialized.
        /// </summary>
        private int Command(params string[] args)
        {
            if (!IsInitialized) return -1;
            // mpv_command takes a NULL-terminated array of UTF-8 strings.
            var argv = new IntPtr[args.Length + 1];
            try
            {
                // The extra last slot stays IntPtr.Zero and acts as the terminator; each argument
                // is copied into unmanaged memory as UTF-8.
                for (int i = 0; i < args.Length; i++) argv[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
                return mpv_command(_handle, argv);
            }
            finally
            {
                // Every slot is freed, including the terminator and any slots left unfilled after
                // a failed allocation; FreeCoTaskMem ignores IntPtr.Zero.
                foreach (var ptr in argv) Marshal.FreeCoTaskMem(ptr);
            }
        }

        private void SetProperty(string name, string value)
        {
            // The mpv status is discarded; when the player is not initialized the call does
            // nothing.
            if (IsInitialized) mpv_set_property_string(_handle, name, value);
        }

        /// <summary>
        /// Each import uses Cdecl, the calling convention of the libmpv C API.
        /// </summary>
        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_create();

        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_initialize(IntPtr ctx);

        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void mpv_terminate_destroy(IntPtr ctx);

        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr mpv_error_string(int error);

        /// <summary>
        /// Names and values are marshalled as UTF-8, the string encoding that libmpv uses.
        /// </summary>
        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_set_option_string(IntPtr ctx,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

        /// <summary>
        /// The array of pointers is passed as it is; Command builds it and later frees it.
        /// </summary>
        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_command(IntPtr ctx, IntPtr[] args);

        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_set_property_string(IntPtr ctx,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

        /// <summary>
        /// data is meaningful only when the call returns a non-negative code.
        /// </summary>
        [DllImport(MpvLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int mpv_get_property(IntPtr ctx,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, out double data);
    }
}
