/*
 * Measures how crowded playback gets. Densest rescales note start times by the speed factor and
 * slides a one-second window over them. Check turns that peak into a level and a label. SafeSpeed
 * lowers the speed in 0.05 steps, rerunning Densest each time, until the peak fits SafeNps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace PritaTia
{
    // 演奏速度体检：按当前倍速算「任意 1 秒内最多按几个音」，太密就标偏快 / 很快 / 危险，并给出安全倍速。
    public static class SpeedGuard
    {
        public const int SafeNps = 8;        // 1 秒内 ≤8 个音：像真人
        public static readonly string[] LevelName = { "", "偏快", "很快", "危险" };

        // 倍速 speed 下，任意 1 秒窗口里最多的起音数
        public static int Densest(List<MidiNote> notes, double speed)
        {
            if (notes == null || notes.Count == 0 || speed <= 0) return 0;
            List<double> on = new List<double>();
            for (int i = 0; i < notes.Count; i++) on.Add(notes[i].Start / speed);
            on.Sort();
            int best = 0, a = 0;
            for (int b = 0; b < on.Count; b++)
            {
                while (on[b] - on[a] >= 1.0 - 1e-9) a++;
                if (b - a + 1 > best) best = b - a + 1;
            }
            return best;
        }

        // 0 正常 / 1 偏快 / 2 很快 / 3 危险；tag 是列表里显示的标签（正常时为空）
        public static int Check(List<MidiNote> notes, double speed, out string tag)
        {
            tag = "";
            int n = Densest(notes, speed);
            // Counts of 9–10 give level 1, 11–13 give level 2, and 14 or more give level 3.
            int level = n <= SafeNps ? 0 : (n <= SafeNps + 2 ? 1 : (n <= SafeNps + 5 ? 2 : 3));
            if (level == 0) return 0;
            tag = LevelName[level] + " · 建议 " + SafeSpeed(notes, speed).ToString("0.00", CultureInfo.InvariantCulture) + "x";
            return level;
        }

        // 从当前倍速往下每次减 0.05，直到不超过安全密度（最低 0.2）
        public static double SafeSpeed(List<MidiNote> notes, double speed)
        {
            // Snaps to the 0.05 grid first, which can round up (1.23 becomes 1.25); a speed of 0
            // or below skips the loop and returns 0.2.
            double v = Math.Round(speed / 0.05) * 0.05;
            while (v > 0.2 + 1e-9 && Densest(notes, v) > SafeNps) v -= 0.05;
            return Math.Max(0.2, Math.Round(v, 2));
        }

        public static Color ColorOf(int level)
        {
            if (level <= 0) return Theme.Ok;
            if (level == 1) return Theme.Accent;
            if (level == 2) return Color.FromArgb(255, 120, 60);
            return Color.FromArgb(255, 80, 80);
        }
    }
}
