/*
 * Declares a P/Invoke binding to MessageBeep in Coredll.dll, taking a beep type.
 */
using System.Runtime.InteropServices;

namespace caltatra.DevTools.Sound
{
    static class CE_Func//BuzzerCE
    {
        [DllImport("Coredll.dll", SetLastError = true)]
        public static extern bool MessageBeep(BeepFunction.MessageBeepType type);
    }
}
