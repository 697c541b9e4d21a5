/*
 * Installs a global low-level keyboard hook while enabled and returns 1 for every down and up
 * message of the left Windows key, passing all other input to the next hook. SetEnabled installs
 * or removes the hook and does nothing when the state is unchanged. The callback runs on the
 * thread that enabled it, which must keep pumping messages, as a WinForms UI thread does.
 */
using System.Runtime.InteropServices;

namespace Solsarix.Network.Booster.Client;

/// <summary>
/// 用低级键盘钩子吞掉单按 Win 键，
/// 不让"开始"菜单弹出来。
/// </summary>
internal static class WinKeyBlock
{
    private const int   WH_KEYBOARD_LL = 13;
    private const int   WM_KEYDOWN     = 0x0100;
    private const int   WM_KEYUP       = 0x0101;
    private const int   WM_SYSKEYDOWN  = 0x0104;
    private const int   WM_SYSKEYUP    = 0x0105;
    private const int   VK_LWIN        = 0x5B;

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn,
                                                  IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode,
                                                IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint   vkCode;
        public uint   scanCode;
        public uint   flags;
        public uint   time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// The delegate is kept in a static field so that the garbage collector never frees it while
    /// native code holds it as the hook.
    /// </summary>
    private static readonly HookProc callback = OnKey;
    private static IntPtr hook = IntPtr.Zero;
    private static bool enabled = false;

    /// <summary> UI 只读 </summary>
    public static bool Enabled => enabled;

    public static void SetEnabled(bool on)
    {
        if (on == enabled) return;

        if (on)
        {
            // Thread id 0 makes the hook global, and a low-level hook accepts this process's
            // module handle, which GetModuleHandle(null) returns.
            hook = SetWindowsHookEx(WH_KEYBOARD_LL, callback,
                                    GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
                throw new InvalidOperationException("没有挂上键盘钩子");
            enabled = true;
        }
        else
        {
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
            enabled = false;
        }
    }

    private static IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative nCode has to be passed straight on, as the hook chain requires.
        if (nCode >= 0 && enabled)
        {
            int msg = wParam.ToInt32();

            if (msg == WM_KEYDOWN || msg == WM_KEYUP ||
                msg == WM_SYSKEYDOWN || msg == WM_SYSKEYUP)
            {
                var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                // Only VK_LWIN is checked, so the right Windows key (0x5C) still reaches the
                // system.
                if (k.vkCode == VK_LWIN)
                    return 1;           // 吞掉 按下+释放 都吞
            }
        }
        return CallNextHookEx(hook, nCode, wParam, lParam);
    }
}
