/*
 * Stores, per song key, which group a song belongs to, along with the list of group names and
 * which groups are collapsed, all in one UTF-8 file under AppEnv.Root. Every public LibraryGroups
 * method first calls Load. Load rereads the file whenever its last-write time differs from the
 * cached stamp, so edits made outside this class replace in-memory state. Mutators change the
 * lists, then call Save, which rewrites the whole file and records the new stamp so the write does
 * not trigger a reload. Group names compare case-insensitively; an empty name means ungrouped, and
 * its display label is reserved. SongMarks separately keeps favorite and wish-to-learn keys,
 * loading once and rewriting its own file after every toggle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PritaTia
{
    // 曲库分组（纯本地保存）。
    // 按歌曲键记下所属分组，另存分组列表和折叠状态。
    public static class LibraryGroups
    {
        /// <summary>
        /// Stored value for ungrouped; such map entries are never written to the file.
        /// </summary>
        public const string Ungrouped = "";                       // 未分组
        /// <summary>
        /// Display label for ungrouped; also used as the collapse key for the ungrouped section.
        /// </summary>
        public const string UngroupedShow = "未分组";
        /// <summary>
        /// Last-write time seen at the last load or save; MinValue while the file is missing.
        /// </summary>
        static DateTime stamp = DateTime.MinValue;
        static List<string> groups;     // 分组名
        static Dictionary<string, string> map;   // songId → 分组名
        static List<string> collapsed;  // 折叠的分组
        static string file;
        static bool unread;   // 文件在却读不出：下次再读，读到之前不写盘

        // 歌曲键：工程 = 目录名 / MIDI 曲 = "midi:" + 文件名
        public static string KeyOfProject(string dir)
        {
            // Key is the last path segment, e.g. a directory ending in "Foo" gives "Foo"; a path
            // ending in a separator gives "".
            try { return dir == null || dir.Length == 0 ? "" : Path.GetFileName(dir); }
            catch { return ""; }
        }
        public static string KeyOfMidi(string path)
        {
            // The "midi:" prefix keeps a MIDI file's key apart from a project directory of the
            // same name.
            try { return path == null || path.Length == 0 ? "" : "midi:" + Path.GetFileName(path); }
            catch { return ""; }
        }
        public static string Show(string name)
        {
            return name != null && name.Length > 0 ? name : UngroupedShow;
        }
        /// <summary>
        /// Same mapping as Show, used to build keys for the collapsed list.
        /// </summary>
        static string CKey(string name)   { return name != null && name.Length > 0 ? name : UngroupedShow; }

        static string FilePath()
        {
            // Path is built once on first use and cached.
            if (file == null || file.Length == 0)
                file = Path.Combine(AppEnv.Root, "library_groups.ini");
            return file;
        }

        static DateTime FileStamp()
        {
            try
            {
                string f = FilePath();
                return File.Exists(f) ? File.GetLastWriteTimeUtc(f) : DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
        }

        // 文件的修改时间一变，就丢弃内存里的数据重新读取。
        static void Load()
        {
            DateTime fs = FileStamp();
            // Skips rereading only when data is loaded, the stamp is unchanged and the last read
            // succeeded.
            if (groups != null && fs == stamp && !unread) return;
            // State is reset before reading. If reading throws, the lists keep whatever was parsed
            // before the failure and unread stays true.
            stamp = fs; unread = false;
            groups = new List<string>();
            map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            collapsed = new List<string>();
            try
            {
                string f = FilePath();
                if (!File.Exists(f)) return;
                string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i];
                    // Line forms are G=group, S=songId|group and C=collapsed key; any other line
                    // is ignored.
                    if (ln.StartsWith("G="))
                    {
                        string g = ln.Substring(2).Trim();
                        // List.Contains is case-sensitive here, so "Rock" and "rock" lines both
                        // load.
                        if (g.Length > 0 && !groups.Contains(g)) groups.Add(g);
                    }
                    else if (ln.StartsWith("S="))
                    {
                        string rest = ln.Substring(2);
                        int p = rest.IndexOf('|');
                        // p > 0 requires a non-empty id. Everything after the first '|' is the
                        // group, and a later line for the same id overwrites an earlier one.
                        if (p > 0)
                        {
                            string sid = rest.Substring(0, p).Trim();
                            string gg = rest.Substring(p + 1).Trim();
                            if (sid.Length > 0) map[sid] = gg;
                        }
                    }
                    else if (ln.StartsWith("C="))
                    {
                        string c = ln.Substring(2).Trim();
                        if (c.Length > 0 && !collapsed.Contains(c)) collapsed.Add(c);
                    }
                }
            }
            catch (Exception ex) { unread = true; AppEnv.Log("读取曲库分组失败：" + ex.Message); }
        }

        public static void Save()
        {
            try
            {
                Load();   // 文件若已被改过，先重新读入
                // Leaves the file untouched until it can be read. A change by the caller is
                // replaced if the file changed between the caller's Load and this one.
                if (unread) return;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < groups.Count; i++) sb.AppendLine("G=" + groups[i]);
                foreach (KeyValuePair<string, string> kv in map)
                    if (kv.Value != null && kv.Value.Length > 0) sb.AppendLine("S=" + kv.Key + "|" + kv.Value);
                for (int i = 0; i < collapsed.Count; i++) sb.AppendLine("C=" + collapsed[i]);
                File.WriteAllText(FilePath(), sb.ToString(), new UTF8Encoding(false));
                // Records this write's own time so the next Load does not reread it.
                stamp = FileStamp();
            }
            catch { }
        }

        public static List<string> Groups()
        {
            Load();
            // Returns a copy so callers cannot change the internal list.
            return new List<string>(groups);
        }

        public static bool Has(string name)
        {
            Load();
            if (name == null) return false;
            for (int i = 0; i < groups.Count; i++)
                if (string.Equals(groups[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static string GroupOf(string songId)
        {
            Load();
            if (songId == null) return "";
            string g;
            // Unknown songs and null entries read as ungrouped.
            return map.TryGetValue(songId, out g) && g != null ? g : Ungrouped;
        }

        public static void AcceptGroup(string name)
        {
            Load();
            if (name == null || name.Trim().Length == 0) return;
            name = name.Trim();
            // The ungrouped label cannot become a real group.
            if (string.Equals(name, UngroupedShow, StringComparison.OrdinalIgnoreCase)) return;
            // Has compares case-insensitively, so "rock" is not added when "Rock" exists.
            if (!Has(name))
            {
                groups.Add(name);
                Save();
            }
        }

        // 设某首歌的分组 —— group 为空即未分组
        public static void SetGroup(string songId, string group)
        {
            Load();
            if (songId == null || songId.Length == 0) return;
            if (group == null) group = "";
            group = group.Trim();
            // Typing the ungrouped label means no group.
            if (string.Equals(group, UngroupedShow, StringComparison.OrdinalIgnoreCase)) group = "";   // 「未分组」即不分组
            // AcceptGroup may itself save; the assignment is saved again below.
            if (group.Length > 0) AcceptGroup(group);
            map[songId] = group;
            Save();
        }

        public static void Rename(string oldName, string newName)
        {
            Load();
            if (oldName == null || newName == null) return;
            newName = newName.Trim();
            if (newName.Length == 0 || string.Equals(newName, UngroupedShow, StringComparison.OrdinalIgnoreCase)) return;
            // 改成已有的组名：并入那个组，不留重复的名字
            bool taken = Has(newName) && !string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase);
            int i;
            for (i = groups.Count - 1; i >= 0; i--)
                if (string.Equals(groups[i], oldName, StringComparison.OrdinalIgnoreCase)) { if (taken) groups.RemoveAt(i); else groups[i] = newName; }
            // Keys are copied because assigning through the indexer while enumerating the
            // dictionary would invalidate the enumerator.
            List<string> keys = new List<string>(map.Keys);
            for (i = 0; i < keys.Count; i++)
                if (string.Equals(map[keys[i]], oldName, StringComparison.OrdinalIgnoreCase)) map[keys[i]] = newName;
            for (i = 0; i < collapsed.Count; i++)
                if (string.Equals(collapsed[i], CKey(oldName), StringComparison.OrdinalIgnoreCase)) collapsed[i] = CKey(newName);
            Save();
        }

        public static void Delete(string name)
        {
            Load();
            if (name == null) return;
            int i;
            for (i = groups.Count - 1; i >= 0; i--)
                if (string.Equals(groups[i], name, StringComparison.OrdinalIgnoreCase)) groups.RemoveAt(i);
            List<string> keys = new List<string>(map.Keys);
            for (i = 0; i < keys.Count; i++)
                if (string.Equals(map[keys[i]], name, StringComparison.OrdinalIgnoreCase)) map[keys[i]] = Ungrouped;
            for (i = collapsed.Count - 1; i >= 0; i--)
                if (string.Equals(collapsed[i], CKey(name), StringComparison.OrdinalIgnoreCase)) collapsed.RemoveAt(i);
            Save();
        }

        public static bool IsCollapsed(string name)
        {
            Load();
            // A null or empty name refers to the ungrouped section.
            string n = CKey(name);
            for (int i = 0; i < collapsed.Count; i++)
                if (string.Equals(collapsed[i], n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static void SetCollapsed(string name, bool on)
        {
            Load();
            if (name == null) return;
            string n = CKey(name);
            bool has = IsCollapsed(name);
            // Removal below clears every case variant of the key.
            if (on && !has) collapsed.Add(n);
            else if (!on && has)
            {
                for (int i = collapsed.Count - 1; i >= 0; i--)
                    if (string.Equals(collapsed[i], n, StringComparison.OrdinalIgnoreCase)) collapsed.RemoveAt(i);
            }
            // Saves even when nothing changed.
            Save();
        }

        // 去掉某首歌的分组记录
        public static void Forget(string songId)
        {
            Load();
            if (songId == null || songId.Length == 0) return;
            // Writes only when a record was actually removed.
            if (map.Remove(songId)) Save();
        }

        // 歌曲键改名 → 分组记录跟着换名，否则那首歌会回到「未分组」
        public static void RenameKey(string oldKey, string newKey)
        {
            Load();
            if (oldKey == null || newKey == null) return;
            if (oldKey.Length == 0 || newKey.Length == 0) return;
            // The map ignores case, so a case-only change needs no move.
            if (string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase)) return;
            string g;
            if (!map.TryGetValue(oldKey, out g)) return;
            map.Remove(oldKey);
            // Removes any old record for newKey so the song reads as ungrouped, matching oldKey's
            // state; otherwise newKey's group is overwritten.
            if (g == null || g.Length == 0) map.Remove(newKey);   // 未分组不记记录
            else map[newKey] = g;
            Save();
        }
    }

    // 歌曲标记：收藏（喜欢）/ 想学。纯本地保存。
    public static class SongMarks
    {
        /// <summary>
        /// Keys differing only in case count as the same song.
        /// </summary>
        static readonly HashSet<string> Fav = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> Wish = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static bool loaded;
        public static int Filter;   // 0 全部 / 1 收藏 / 2 想学

        static string FilePath() { return Path.Combine(AppEnv.Root, "marks.txt"); }

        public static void Load()
        {
            if (loaded) return;
            // Set before reading, so a failed read is not retried and later outside edits are not
            // picked up.
            loaded = true;
            try
            {
                string f = FilePath();
                if (!File.Exists(f)) return;
                foreach (string ln in File.ReadAllLines(f, Encoding.UTF8))
                {
                    string t = ln == null ? "" : ln.Trim();
                    // A usable line needs a type letter, a tab and at least one key character,
                    // e.g. "f\tName" marks "Name" as a favorite.
                    if (t.Length < 3) continue;
                    if (t[0] == 'f' && t[1] == '\t') Fav.Add(t.Substring(2).Trim());
                    else if (t[0] == 'w' && t[1] == '\t') Wish.Add(t.Substring(2).Trim());
                }
            }
            catch { }
        }

        static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string k in Fav) sb.Append("f\t").Append(k).Append("\r\n");
                foreach (string k in Wish) sb.Append("w\t").Append(k).Append("\r\n");
                // Rewrites the whole file; line order follows set enumeration order.
                File.WriteAllText(FilePath(), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        // 歌的稳定键：云端显示名（FromCloud.Name）优先，其次标题
        public static string KeyOf(string cloudName, string title)
        {
            // The result is never null: with both inputs null it is "".
            if (cloudName != null && cloudName.Trim().Length > 0) return cloudName.Trim();
            return title == null ? "" : title.Trim();
        }
        public static string KeyOf(SongEntry se)
        {
            if (se == null) return "";
            // Without cloud data the title is the key.
            string cn = se.FromCloud != null ? se.FromCloud.Name : "";
            return KeyOf(cn, se.Title);
        }

        /// <summary>
        /// An empty key is never marked.
        /// </summary>
        public static bool IsFav(string k) { Load(); return k.Length > 0 && Fav.Contains(k); }
        public static bool IsWish(string k) { Load(); return k.Length > 0 && Wish.Contains(k); }
        public static int FavCount { get { Load(); return Fav.Count; } }
        public static int WishCount { get { Load(); return Wish.Count; } }

        // 切换；返回切换后的值
        public static bool ToggleFav(string k)
        {
            Load();
            // An empty key is rejected without change and reports false.
            if (k.Length == 0) return false;
            bool v;
            if (Fav.Contains(k)) { Fav.Remove(k); v = false; }
            else { Fav.Add(k); v = true; }
            Save();
            return v;
        }
        public static bool ToggleWish(string k)
        {
            Load();
            if (k.Length == 0) return false;
            bool v;
            if (Wish.Contains(k)) { Wish.Remove(k); v = false; }
            else { Wish.Add(k); v = true; }
            Save();
            return v;
        }
    }
}
