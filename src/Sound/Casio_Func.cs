/*
 * Holds buzzer tone numbers and plays a tone by passing it to Api.SysPlayBuzzer. The tone fields
 * are static but not readonly, so any caller can reassign them.
 */
using Calib.SystemLibNet;

namespace caltatra.DevTools.Sound
{
    static class Casio_Func//BuzzerCASIO
    {
        public static int BUZZER_Alarm = 1;
        public static int BUZZER_Warning = 2;
        public static int BUZZER_Scanend = 3;
        public static int BUZZER_Click = 0;
        public static int BUZZER_User = 4;

        private struct tagBUZZERSETTING
        {
            public bool bMute;
            public int dwVol;
            private tagBUZZERSETTING(bool bMute, int dwVol)
            {
                this.bMute = bMute;
                this.dwVol = dwVol;
            }
        }

        /// <summary>
        /// Passes the tone number straight through, e.g. BUZZER_Scanend gives 3; the other two
        /// arguments are always zero here.
        /// </summary>
        public static void BUZZER_PlayBuzzer(int BUZZER_Tone)
        {
            Api.SysPlayBuzzer(BUZZER_Tone, 0, 0);
        }
    }
}
