/*
 * Holds the app's fixed dark palette and fonts, plus two color mixers used for tints such as the
 * selected-row highlight.
 */
using System.Drawing;

namespace PritaTia
{
    // 深色主题：配色 + 字体
    public static class Theme
    {
        /// <summary>
        /// Bg is also the dialog background in Prompt and the overlay color in Skin.FillScrim; Card
        /// fills the text boxes there.
        /// </summary>
        public static readonly Color Bg = Color.FromArgb(18, 19, 23);
        public static readonly Color Text = Color.FromArgb(232, 236, 242);
        public static readonly Color Accent = Color.FromArgb(255, 170, 60);
        public static readonly Color Accent2 = Color.FromArgb(96, 165, 250);
        public static readonly Color Ok = Color.FromArgb(74, 210, 130);
        public static readonly Color Muted = Color.FromArgb(140, 148, 160);
        public static readonly Color Dim = Color.FromArgb(100, 106, 116);
        public static readonly Color Card = Color.FromArgb(30, 32, 38);
        public static readonly Color Panel2 = Color.FromArgb(40, 43, 51);
        public static readonly Color Line = Color.FromArgb(52, 56, 66);
        public static readonly Color Line2 = Color.FromArgb(78, 84, 98);
        public static readonly Color Heart = Color.FromArgb(255, 110, 150);
        public const float SelTint = 0.18f;   // 选中行往 Accent 混多少

        // 每次都是新字体，调用方用完自己释放
        public static Font F(float size) { return new Font("Microsoft YaHei UI", size, FontStyle.Regular, GraphicsUnit.Point); }
        public static Font FB(float size) { return new Font("Microsoft YaHei UI", size, FontStyle.Bold, GraphicsUnit.Point); }

        public static Color Blend(Color a, Color b, float t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            // Mixes each channel linearly, alpha included, and truncates to int; t is clamped to
            // 0..1, so 0 returns a and 1 returns b. Bg blended halfway to white gives red 18 +
            // 237×0.5 = 136.
            return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Moves toward white but keeps c's alpha, so only the color channels change.
        /// </summary>
        public static Color Lighten(Color c, float t) { return Blend(c, Color.FromArgb(c.A, 255, 255, 255), t); }
    }
}
