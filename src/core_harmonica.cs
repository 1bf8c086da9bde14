/*
 * Turns harmonica score text files into time-ordered HNote lists and supplies the key and
 * blowing-modifier tables the rest of the program draws with. Load reads a file and takes the
 * title and BPM from its first eight lines. It then picks ParseRhythm when any line is a measure
 * header or a spaced key line, and ParseSimple otherwise; both convert beats to seconds with 60 /
 * bpm and append notes. Load then marks long notes as held and sorts them by start time. The
 * folder helpers read AppEnv.S settings, and FindDefaultDir also falls back to desktop and program
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;

namespace PritaTia
{
    // 口琴曲线：谱面里的一个音
    public class HNote
    {
        public int Key;        // 0..7 偏移
        public int Mod;        // ModNone / ModDown / ModHalf / ModUp / ModDownHalf / ModUpHalf
        public double Start;   // 相对曲子开头，秒
        public double Dur;     // 时值，秒
        public string Src = "";// 谱面里的写法（如 4+ 0#），方便对照
        public bool Hold;      // 长按音（时值较长，应按住）

        // 复制这一音
        public HNote Clone()
        {
            // Strings are immutable, so copying the six fields gives a fully independent note.
            return new HNote { Key = Key, Mod = Mod, Start = Start, Dur = Dur, Src = Src, Hold = Hold };
        }
    }

    // 读取口琴曲谱 + 键名/颜色对照
    public static class HarmonicaScore
    {
        // 键名：Z X C V B N M ,（键盘位置）；数字网格 1 2 3 4 5 6 7 8 也认
        public static readonly string[] KEY_NAME = new string[] { "Z", "X", "C", "V", "B", "N", "M", "," };
        /// <summary>
        /// Parallel to KEY_NAME by index, spelling the comma key as a word.
        /// </summary>
        public static readonly string[] KEY_VK_NAME = new string[] { "z", "x", "c", "v", "b", "n", "m", "comma" };

        // 每种吹法的颜色：本音白 / 降调绿 / 半音紫 / 升调蓝 / 半音+降调 黄 / 半音+升调 红
        public static Color ModColor(int mod)
        {
            switch (mod)
            {
                case EditorForm.ModDown: return Color.FromArgb(110, 214, 132);
                case EditorForm.ModHalf: return Color.FromArgb(190, 130, 240);
                case EditorForm.ModUp: return Color.FromArgb(110, 170, 245);
                case EditorForm.ModDownHalf: return Color.FromArgb(240, 214, 90);
                case EditorForm.ModUpHalf: return Color.FromArgb(240, 110, 110);
                // ModNone and any unrecognised value fall back to white.
                default: return Color.FromArgb(240, 244, 250);
            }
        }

        public static string ModName(int mod)
        {
            switch (mod)
            {
                case EditorForm.ModDown: return "降调(左键)";
                case EditorForm.ModHalf: return "半音(中键)";
                case EditorForm.ModUp: return "升调(右键)";
                case EditorForm.ModDownHalf: return "半音+降调";
                case EditorForm.ModUpHalf: return "半音+升调";
                default: return "本音";
            }
        }

        /// <summary>
        /// Maps held mouse buttons to a modifier. Middle combined with left or right is tested
        /// first; left and right together without middle give ModDown because left is tested first;
        /// no button gives 0.
        /// </summary>
        public static int ModOf(bool left, bool mid, bool right)
        {
            if (mid && left) return EditorForm.ModDownHalf;
            if (mid && right) return EditorForm.ModUpHalf;
            if (mid) return EditorForm.ModHalf;
            if (left) return EditorForm.ModDown;
            if (right) return EditorForm.ModUp;
            return 0;
        }

        // 0..7 → 键名；越界给 "?"
        public static string KeyNameOf(int key)
        {
            if (key < 0 || key >= KEY_NAME.Length) return "?";
            return KEY_NAME[key];
        }

        // 把键名/数字标记转成 0..7（认 Z X C V B N M , 和 1 2 3 4 5 6 7 8）
        public static int KeyIndex(string s)
        {
            if (s == null) return -1;
            // Trimming and upper-casing let " z " match Z; null, empty, multi-character or unknown
            // input gives -1.
            s = s.Trim().ToUpperInvariant();
            if (s.Length == 0) return -1;
            switch (s)
            {
                case "Z": case "1": return 0;
                case "X": case "2": return 1;
                case "C": case "3": return 2;
                case "V": case "4": return 3;
                case "B": case "5": return 4;
                case "N": case "6": return 5;
                case "M": case "7": return 6;
                case ",": case "8": return 7;
                default: return -1;
            }
        }

        // 默认曲谱文件夹
        public static string FindDefaultDir()
        {
            // 程序记住的「曲谱库」优先（用户没设过就退化到桌面上的「三角洲口琴曲谱\songs」）
            try
            {
                // A remembered folder is used only if it still exists; any exception here just
                // moves on to the fallbacks.
                string mem = AppEnv.S != null ? AppEnv.S.SongDir : "";
                if (mem != null && mem.Length > 0 && Directory.Exists(mem)) return mem;
            }
            catch { }
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string[] cands = new string[] {
                    Path.Combine(desktop, "三角洲口琴曲谱", "songs"),
                    Path.Combine(desktop, "三角洲口琴曲谱"),
                    Path.Combine(AppEnv.Root, "songs")
                };
                // The first existing candidate wins, in the listed order.
                for (int i = 0; i < cands.Length; i++) if (Directory.Exists(cands[i])) return cands[i];
            }
            catch { }
            return "";      // 真没找到：返回空串，调用方会提示「请先设置曲库文件夹」，别给个不存在的默认路径
        }

        // 本地曲库里有没有能用的曲子（库里有带 notes.csv 的曲子文件夹，或播放文件夹里有 .mid / .midi）
        public static bool HasPlayableLibrary()
        {
            try
            {
                string lib = AppEnv.S != null ? AppEnv.S.LibraryDir : "";
                // A library counts only if some subfolder holds notes.csv; loose files in the
                // library folder itself are not checked.
                if (lib != null && lib.Length > 0 && Directory.Exists(lib))
                    foreach (string d in Directory.GetDirectories(lib))
                        if (File.Exists(Path.Combine(d, "notes.csv"))) return true;
            }
            catch { }
            try
            {
                string folder = AppEnv.S != null ? AppEnv.S.MidiFolder : "";
                if (folder != null && folder.Length > 0 && Directory.Exists(folder))
                    if (Directory.GetFiles(folder, "*.mid").Length > 0 || Directory.GetFiles(folder, "*.midi").Length > 0) return true;
            }
            catch { }
            return false;
        }

        // 列出曲谱里的 .txt（排除说明文件、指法说明书）
        public static List<string> ListSongs(string dir)
        {
            List<string> list = new List<string>();
            try
            {
                if (!Directory.Exists(dir)) return list;
                string[] all = Directory.GetFiles(dir, "*.txt");
                for (int i = 0; i < all.Length; i++)
                {
                    string name = Path.GetFileName(all[i]);
                    if (name.StartsWith("使用说明") || name.StartsWith("1分钟")) continue;
                    list.Add(all[i]);
                }
                // Ordinal case-insensitive sorting keeps the order independent of the current
                // culture; a missing folder yields an empty list.
                list.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return list;
        }

        static string StripComment(string line)
        {
            // Everything from the first // is dropped, even inside a title or note text.
            int i = line.IndexOf("//");
            if (i >= 0) line = line.Substring(0, i);
            return line.Trim();
        }

        // 入口：解析 txt 文件 → 音符列表 + 标题 + bpm
        public static void Load(string path, out List<HNote> notes, out string title, out double bpm)
        {
            notes = new List<HNote>();
            // These defaults hold if the file is unreadable or empty: 90 BPM, the file name as
            // title, and no notes.
            bpm = 90;
            title = Path.GetFileNameWithoutExtension(path);
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch { return; }
            if (lines.Length == 0) return;

            // 文件头：TITLE= / BPM= / BPM 90 — XXX 曲名
            for (int i = 0; i < Math.Min(lines.Length, 8); i++)
            {
                string l = StripComment(lines[i]);
                if (l.Length == 0) continue;
                if (l.StartsWith("TITLE="))
                {
                    title = l.Substring(6).Trim();
                }
                else if (l.StartsWith("BPM="))
                {
                    double d;
                    // BPM= accepts any value above 20 with no upper limit, parsed with invariant
                    // culture so a dot is always the decimal mark.
                    if (double.TryParse(l.Substring(4).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) && d > 20) bpm = d;
                }
                else if (l.StartsWith("BPM "))
                {
                    string[] parts = l.Split(' ');
                    double d;
                    for (int k = 0; k < parts.Length; k++)
                    {
                        // The first token strictly between 20 and 400 wins, e.g. "BPM 90 — Song"
                        // gives 90.
                        if (double.TryParse(parts[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) && d > 20 && d < 400)
                        {
                            bpm = d;
                            break;
                        }
                    }
                    // The title is the text after the first em dash, up to any second one.
                    if (l.IndexOf("—") > 0) title = l.Split(new char[] { '—' })[1].Trim();
                }
                else if (l.IndexOf("三角洲口琴谱") >= 0 && l.IndexOf("—") > 0)
                {
                    // Here the title is the text before the first dash.
                    title = l.Split(new char[] { '—' })[0].Trim();
                }
            }

            // 识别谱面格式
            bool hasMeasure = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string l = StripComment(lines[i]);
                if (l.StartsWith("小节")) { hasMeasure = true; break; }
                // A key line with a space, such as the key label followed by "Z X C", also selects
                // the measure format; the key-legend line is excluded so simple files carrying a
                // legend stay simple.
                if (l.StartsWith("键位") && l.IndexOf(' ') > 0 && !l.StartsWith("键位标记")) { hasMeasure = true; break; }
            }

            if (hasMeasure) ParseRhythm(lines, bpm, notes);
            else ParseSimple(lines, bpm, notes);

            // 标记"长按"音：时值 ≥1.5 拍的音保持按住
            double beat = 60.0 / bpm;
            // The small epsilon keeps exactly 1.5 beats from missing by rounding: at 90 BPM a beat
            // is 0.667 s, so a dotted quarter of 1.0 s is held.
            for (int i = 0; i < notes.Count; i++)
                notes[i].Hold = notes[i].Dur >= beat * 1.5 - 1e-6;

            // List.Sort is not stable, so notes with equal start times may swap order.
            notes.Sort(delegate (HNote a, HNote b) { return a.Start.CompareTo(b.Start); });
        }

        // 小节/节奏型格式：「小节 1(4/4)」行，随后几行里有「简谱」「键位」「节奏」行（节奏写 4 / 8 / 4· 这类音符时值）
        static void ParseRhythm(string[] lines, double bpm, List<HNote> notes)
        {
            double beat = 60.0 / bpm;
            double t = 0;
            int i = 0;
            while (i < lines.Length)
            {
                string l = StripComment(lines[i]);
                if (l.StartsWith("小节"))
                {
                    // 拍号：小节长度取 "(4/4)" 括号里第一个数（拍数），默认 4
                    int len = 4;
                    int open = l.IndexOf('(');
                    if (open >= 0)
                    {
                        int slash = l.IndexOf('/', open);
                        int close = l.IndexOf(')', open);
                        if (slash > open && close > slash)
                        {
                            int beats = 0;
                            // Only the number before the slash counts, e.g. (3/4) gives 3 beats; a
                            // missing, malformed or non-positive value keeps 4.
                            if (int.TryParse(l.Substring(open + 1, slash - open - 1).Trim(), out beats) && beats > 0) len = beats;
                        }
                    }
                    // 找下一行的简谱、键位、节奏
                    string jian = "";
                    string keys = "";
                    string rhy = "";
                    // Looks at most five lines ahead and stops early at the next measure header,
                    // so each measure reads only its own rows.
                    for (int j = i + 1; j < Math.Min(lines.Length, i + 6); j++)
                    {
                        string x = StripComment(lines[j]);
                        if (x.StartsWith("简谱")) jian = x.Substring(2).Trim();
                        else if (x.StartsWith("键位")) keys = x.Substring(2).Trim();
                        else if (x.StartsWith("节奏")) rhy = x.Substring(2).Trim();
                        else if (x.StartsWith("小节")) break;
                    }
                    // The three rows are matched by token position: key k takes rhythm k and
                    // notation k; a missing rhythm means one beat.
                    string[] kp = keys.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] rh = rhy.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] js = jian.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    double mStart = t;
                    double used = 0;
                    for (int k = 0; k < kp.Length; k++)
                    {
                        string mark = kp[k];
                        // The first character is the key and the rest is the modifier, e.g. "4+"
                        // is key 3 with ModUp.
                        int key = KeyIndex(mark.Substring(0, 1));
                        if (key < 0) continue;          // 认不出的键位跳过
                        int mod = ModFromToken(mark.Length > 1 ? mark.Substring(1) : "");
                        double dur = (k < rh.Length) ? BeatsOfRhythm(rh[k]) * beat : beat;
                        if (dur <= 0) dur = beat;
                        HNote n = new HNote();
                        n.Key = key;
                        n.Mod = mod;
                        n.Start = mStart + used * beat;
                        n.Dur = dur;
                        n.Src = ((k < js.Length) ? js[k] : "") + " " + kp[k];
                        notes.Add(n);
                        // used counts beats so far, laying notes end to end; a skipped key adds
                        // nothing, so later notes shift earlier.
                        used += dur / beat;
                    }
                    // E.g. at 120 BPM (0.5 s beats), a 4/4 measure with rhythms 4 4 8 8 uses 3
                    // beats but still spans 2.0 s; 5 beats would span 2.5 s.
                    t = mStart + (used > len ? used : len) * beat;     // 按实际时值推进，最短也走满一小节；不管怎样都要往前走
                    // Only one line advances here; the rows read ahead are passed over later
                    // because they do not start with the measure label.
                    i++;
                }
                else
                {
                    i++;
                }
            }
        }

        // 节奏型标记 → 拍
        static double BeatsOfRhythm(string s)
        {
            if (s == null || s.Length == 0) return 1;
            // Any '·' or '.' anywhere marks a dot, which multiplies the length by 1.5.
            bool dot = s.IndexOf('·') >= 0 || s.IndexOf('.') >= 0;
            string num = "";
            // All digits are joined, ignoring other characters.
            for (int i = 0; i < s.Length; i++) if (char.IsDigit(s[i])) num += s[i];
            double n;
            if (!double.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) || n <= 0) return 1;
            // Rhythm n lasts 4/n beats: "4" is 1, "8" is 0.5, "16" is 0.25 and "4·" is 1.5; no
            // digits or 0 give 1 beat.
            double beats = 4.0 / n;
            if (dot) beats *= 1.5;
            return beats;
        }

        static int ModFromToken(string s)
        {
            if (s == null || s.Length == 0) return 0;
            bool down = s.IndexOf('-') >= 0;
            bool up = s.IndexOf('+') >= 0;
            bool half = s.IndexOf('#') >= 0;
            // '#' combined with '-' or '+' is tested first; '-' and '+' together without '#' give
            // ModDown.
            if (half && down) return EditorForm.ModDownHalf;
            if (half && up) return EditorForm.ModUpHalf;
            if (half) return EditorForm.ModHalf;
            if (down) return EditorForm.ModDown;
            if (up) return EditorForm.ModUp;
            return 0;
        }

        // 简化格式：TITLE= / BPM= 头 + 逐个音（前缀 b / # / ^ 表示吹法）+ |（小节线）+ -（延长）+ 0（休止）
        static void ParseSimple(string[] lines, double bpm, List<HNote> notes)
        {
            double beat = 60.0 / bpm;
            double t = 0;
            for (int li = 0; li < lines.Length; li++)
            {
                string l = StripComment(lines[li]);
                if (l.Length == 0) continue;
                // Header and legend lines are skipped wherever they appear, not just in the first
                // eight lines.
                if (l.StartsWith("BPM") || l.StartsWith("TITLE") || l.IndexOf("键位标记") >= 0 || l.IndexOf("三角洲口琴谱") >= 0) continue;
                string[] toks = l.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < toks.Length; i++)
                {
                    string tok = toks[i];
                    if (tok == "|") continue;
                    if (tok == "-")
                    {
                        // A '-' before any note is ignored and does not advance time.
                        if (notes.Count > 0)
                        {
                            // Extending the previous note lets Load later mark it held once it
                            // reaches 1.5 beats.
                            HNote prev = notes[notes.Count - 1];
                            prev.Dur += beat;
                            t += beat;
                        }
                        continue;
                    }
                    int pend = 0;
                    while (tok.Length > 0)
                    {
                        char c = tok[0];
                        // Prefixes stack: b# and #b both give ModDownHalf, and ^# and #^ give
                        // ModUpHalf; mixing b with ^ lets the later one replace the earlier.
                        if (c == 'b') { pend = (pend == EditorForm.ModHalf) ? EditorForm.ModDownHalf : EditorForm.ModDown; tok = tok.Substring(1); }
                        else if (c == '#') { pend = (pend == EditorForm.ModUp ? EditorForm.ModUpHalf : (pend == EditorForm.ModDown ? EditorForm.ModDownHalf : EditorForm.ModHalf)); tok = tok.Substring(1); }
                        else if (c == '^') { pend = (pend == EditorForm.ModHalf) ? EditorForm.ModUpHalf : EditorForm.ModUp; tok = tok.Substring(1); }
                        else break;
                    }
                    // A token made only of prefixes is dropped without using time.
                    if (tok.Length == 0) continue;
                    // 0 is a one-beat rest, even after prefixes.
                    if (tok[0] == '0') { t += beat; continue; }
                    int key = KeyIndex(tok.Substring(0, 1));
                    // Unknown keys add no time.
                    if (key < 0) continue;
                    HNote n = new HNote();
                    n.Key = key;
                    n.Mod = pend;
                    n.Start = t;
                    // Every simple-format note starts at one beat; only '-' tokens lengthen it.
                    n.Dur = beat;
                    n.Src = toks[i];
                    notes.Add(n);
                    t += beat;
                }
            }
        }
    }
}
