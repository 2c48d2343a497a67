// Replacement for the global keyboard hook package that the player listens to, which is not served
// here. It installs a low-level keyboard hook of Windows on the calling thread, which must pump
// messages, and raises KeyUp for each key released in any program. Windows-only at run time. It
// holds only the members the player calls.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardMouseEvents : IDisposable
    {
        event KeyEventHandler KeyUp;
    }

    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new KeyboardHook();
        }

        private class KeyboardHook : IKeyboardMouseEvents
        {
            private const int WH_KEYBOARD_LL = 13;
            private const int WM_KEYUP = 0x0101;
            private const int WM_SYSKEYUP = 0x0105;

            private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

            // Windows calls this delegate until the hook is removed, so it is kept referenced here
            // for the life of the object.
            private readonly HookProc proc;
            private IntPtr hookHandle;

            public event KeyEventHandler KeyUp;

            public KeyboardHook()
            {
                proc = HookCallback;
                hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
            }

            private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
            {
                var message = wParam.ToInt32();
                if (nCode >= 0 && (message == WM_KEYUP || message == WM_SYSKEYUP))
                {
                    // The virtual-key code is the first field of the KBDLLHOOKSTRUCT that lParam
                    // points at. The modifiers are read from the keyboard as it is now, since the
                    // key may be released in another program.
                    var keyData = (Keys)Marshal.ReadInt32(lParam)
                        | (IsDown(Keys.ControlKey) ? Keys.Control : Keys.None)
                        | (IsDown(Keys.ShiftKey) ? Keys.Shift : Keys.None)
                        | (IsDown(Keys.Menu) ? Keys.Alt : Keys.None);
                    var e = new KeyEventArgs(keyData);
                    KeyUp?.Invoke(this, e);
                    if (e.Handled)
                    {
                        // A nonzero result keeps the key from the other programs.
                        return (IntPtr)1;
                    }
                }
                return CallNextHookEx(hookHandle, nCode, wParam, lParam);
            }

            private static bool IsDown(Keys key)
            {
                return (GetAsyncKeyState((int)key) & 0x8000) != 0;
            }

            public void Dispose()
            {
                if (hookHandle != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(hookHandle);
                    hookHandle = IntPtr.Zero;
                }
            }

            [DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            private static extern short GetAsyncKeyState(int vKey);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            private static extern IntPtr GetModuleHandle(string lpModuleName);
        }
    }
}
