/*
 * Fills a rectangle with an image scaled to cover it without distortion, and draws a translucent
 * Theme.Bg layer over a given area.
 */
using System.Drawing;

namespace PritaTia
{
    // 封面铺底：等比放大铺满、居中裁掉多余部分；再盖一层主题底色
    public static class Skin
    {
        public static void DrawCover(Graphics g, Image img, Rectangle r)
        {
            if (img == null || r.Width <= 0 || r.Height <= 0 || img.Width <= 0 || img.Height <= 0) return;
            // The larger ratio wins so both sides are covered; the source crop is r's size divided
            // by s, centered. For a 1000×500 image in a 400×400 rectangle, s=0.8 and the crop is
            // 500×500 from x=250, y=0.
            float s = System.Math.Max(r.Width / (float)img.Width, r.Height / (float)img.Height);
            float w = r.Width / s, h = r.Height / s;
            RectangleF src = new RectangleF((img.Width - w) / 2f, (img.Height - h) / 2f, w, h);
            g.DrawImage(img, r, src, GraphicsUnit.Pixel);
        }

        public static void FillScrim(Graphics g, Rectangle r, int alpha)
        {
            if (alpha < 0) alpha = 0;
            if (alpha > 255) alpha = 255;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, Theme.Bg))) { g.FillRectangle(b, r); }
        }
    }
}
