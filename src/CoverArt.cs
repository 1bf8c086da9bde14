using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace PritaTia
{
    // 曲目封面：曲目文件夹里的图片，或 MIDI 旁边同名的图片；读过就缓存（没有也记下）
    public static class CoverArt
    {
        static readonly Dictionary<string, Image> cache = new Dictionary<string, Image>();
        static readonly string[] Exts = { ".jpg", ".jpeg", ".png", ".bmp" };

        public static Image For(SongEntry e)
        {
            if (e == null || e.IsGroupHeader) return null;
            string key = e.Dir.Length > 0 ? e.Dir : e.MidiPath;
            if (key.Length == 0) return null;
            Image img;
            if (cache.TryGetValue(key, out img)) return img;
            try
            {
                if (e.Dir.Length > 0)
                {
                    string[] files = Directory.GetFiles(e.Dir);
                    System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < files.Length && img == null; i++)
                        if (System.Array.IndexOf(Exts, Path.GetExtension(files[i]).ToLowerInvariant()) >= 0) img = Load(files[i]);
                }
                else
                {
                    for (int i = 0; i < Exts.Length && img == null; i++)
                    {
                        string p = Path.ChangeExtension(e.MidiPath, Exts[i]);
                        if (File.Exists(p)) img = Load(p);
                    }
                }
            }
            catch { img = null; }
            cache[key] = img;
            return img;
        }

        // 读进内存，不锁住文件
        static Image Load(string p)
        {
            using (FileStream fs = File.OpenRead(p))
            using (Image im = Image.FromStream(fs))
                return new Bitmap(im);
        }
    }
}
