// Stand-in for the system-wide keyboard hook that the player listens to. A global hook is a
// service of the operating system; this stand-in installs none, so KeyUp is never raised and the
// player's own buttons remain the way to drive it. It holds only the members the player calls.
using System;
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
            return new NoHook();
        }

        private class NoHook : IKeyboardMouseEvents
        {
            public event KeyEventHandler KeyUp
            {
                add { }
                remove { }
            }

            public void Dispose()
            {
            }
        }
    }
}
