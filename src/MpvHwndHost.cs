/*
 * Hosts a disabled Win32 "static" child window inside the WPF visual tree so native rendering can
 * target it through Hwnd. WPF calls BuildWindowCore to create the window under the parent handle
 * and DestroyWindowCore to remove it. Hwnd is zero before creation and is reset to zero after
 * destruction.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace FFmpegGUI_Cutter
{
    /// <summary>
    /// mpv の描画先になる子ウィンドウを WPF のビジュアルツリーに置くホスト。Hwnd を DirectMpvPlayer に渡す。
    /// </summary>
    public class MpvHwndHost : HwndHost
    {
        /// <summary>
        /// Win32 style bits combined in BuildWindowCore.
        /// </summary>
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        private const int WS_DISABLED = 0x08000000;

        /// <summary>
        /// Zero until BuildWindowCore runs and again after DestroyWindowCore, so callers can tell
        /// whether a live window exists.
        /// </summary>
        public IntPtr Hwnd { get; private set; }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // 無効化した子ウィンドウ（と mpv がその中に作るウィンドウ）はマウスの宛先判定で無視されるので、
            // クリック・ホイール・ドロップは WPF のウィンドウに届く。
            Hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_DISABLED,
                0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // The window starts at zero size; HwndHost later positions and sizes it to this
            // element's layout.
            return new HandleRef(this, Hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
            // Cleared so Hwnd never holds a handle that DestroyWindow has already freed.
            Hwnd = IntPtr.Zero;
        }

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle,
            int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
