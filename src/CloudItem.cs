/*
 * Holds one cloud work's listing data and derives display text from it: Uploader and Title split
 * the file name at its last underscore, and SubText combines the uploader with source, composer,
 * likes and downloads looked up through Cloud.
 */
using System;
using System.IO;
using System.Text;

namespace PritaTia
{
    // 一条云端作品
    #region CloudItem
    public class CloudItem
    {
        public string Name = "";
        public string Stamp = "";
        public long Bytes;
        public int Likes;
        public int Downloads;
        public bool Mine;

        public bool Downloaded;

        // 本机是不是已经有这首歌：看记下的本地路径
        public bool OnMachine()
        {
            // True only when LocalPath is set and the file exists right now; any exception counts
            // as not present.
            try { return LocalPath != null && LocalPath.Length > 0 && File.Exists(LocalPath); }
            catch { return false; }
        }

        public string LocalPath = "";

        // 上传者：用下划线接在歌名后面的昵称
        public string Uploader()
        {
            try
            {
                // For Song_abc.mid the last underscore gives abc; an underscore at the start or
                // end, or a suffix over 16 characters, means no uploader.
                string t = Path.GetFileNameWithoutExtension(Name);
                int i = t.LastIndexOf('_');
                if (i <= 0 || i >= t.Length - 1) return "";
                string s = t.Substring(i + 1).Trim();
                if (s.Length == 0 || s.Length > 16) return "";
                return s;
            }
            catch { return ""; }
        }

        // 真实歌名：去掉末尾的上传者昵称
        public string Title()
        {
            try
            {
                string t = Path.GetFileNameWithoutExtension(Name);
                string u = Uploader();
                if (u.Length > 0)
                {
                    // Uploader already confirmed an underscore after the first character, so this
                    // index is positive; a blank head falls back to the full name.
                    int i = t.LastIndexOf('_');
                    string head = t.Substring(0, i).Trim();
                    if (head.Length > 0) return head;
                }
                return t;
            }
            catch { return Name; }
        }

        public string SizeText()
        {
            // MB shows one decimal and KB is a whole number by integer division: 1536 bytes gives
            // 1 KB, 1572864 gives 1.5 MB.
            if (Bytes >= 1024 * 1024) return (Bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            if (Bytes >= 1024)        return (Bytes / 1024) + " KB";
            return Bytes + " B";
        }

        public string SubText()
        {
            StringBuilder sb = new StringBuilder();

            // ① 上传者
            string who = Uploader();
            if (who.Length > 0)
            {
                sb.Append(who);
                // The heart marks uploaders that Cloud has cached as donors.
                if (Cloud.IsDonorCached(who)) sb.Append("♥");
                sb.Append(" · ");
            }

            // ② 来源
            string src = Cloud.SrcOf(Name);
            if (src.Length > 0) sb.Append(src).Append(" · ");

            // ③ 作曲者
            string com = Cloud.ComposerOf(Name);
            if (com.Length > 0) sb.Append(com).Append(" · ");

            // ④ 点赞和下载次数
            if (Likes > 0) sb.Append(Likes).Append(" 人觉得很赞");
            else           sb.Append("还没人觉得很赞");
            if (Downloads > 0) sb.Append(" · ").Append(Downloads).Append(" 人下过");

            return sb.ToString();
        }

        private string ShortStamp()
        {
            try
            {
                string s = (Stamp == null) ? "" : Stamp.Trim();
                // A stamp of at least 16 characters with a dash at index 4, shaped like YYYY-MM-DD
                // hh:mm, loses its first five characters, leaving MM-DD hh:mm.
                if (s.Length >= 16 && s[4] == '-') return s.Substring(5);
                return s;
            }
            catch { return (Stamp == null) ? "" : Stamp; }
        }
    }
    #endregion
}
