/*
 * Imports Win32 GetKeyState, where a set high bit means the key is pressed and a set low bit means
 * it is toggled.
 */
using System.Runtime.InteropServices;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern short GetKeyState(int keyCode);
    }
}
