/*
 * Stores and reads a song folder: notes.csv with one start,end,pitch,velocity row per note, a
 * song.ini of key=value lines, and a melody MIDI named after the title. Save writes all three,
 * LoadNotes and ReadIni read them back, and FindMidi looks for the MIDI under the name
 * MidiFileName builds, so the two must agree. MigrateMidiName and MigrateVelocity upgrade older
 * folders in place and quietly do nothing on any error.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace PritaTia
{
    /// <summary>
    /// 曲目文件夹 = notes.csv + song.ini + 曲名.mid。
    /// </summary>
    public static class Project
    {
        // MIDI 文件名 = 曲名.mid（去掉文件名里不让用的字符）
        public static string MidiFileName(string title)
        {
            // Characters below 32 are dropped and the nine characters Windows forbids in file
            // names become underscores; e.g. "a/b?" gives a_b_.mid.
            string fn = title == null ? "" : title.Trim();
            StringBuilder SB = new StringBuilder();
            for (int i = 0; i < fn.Length; i++)
            {
                char c = fn[i];
                if (c < 32) { continue; }
                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|') { SB.Append('_'); }
                else { SB.Append(c); }
            }
            // Surrounding spaces and dots are trimmed, an empty result gets a fixed default name,
            // and the name is cut to 60 characters before .mid is added.
            fn = SB.ToString().Trim().Trim('.');
            if (fn.Length == 0) { fn = "曲目"; }
            if (fn.Length > 60) { fn = fn.Substring(0, 60); }
            return fn + ".mid";
        }

        // 曲目文件夹里的原始 MIDI：先找曲名.mid，再找 melody_only.mid，都没有就取文件夹里第一个 .mid。
        public static string FindMidi(string dir, string title)
        {
            try
            {
                if (dir == null || dir.Length == 0 || !Directory.Exists(dir)) { return ""; }
                // The title-based name is tried first, so a folder written by Save is found
                // without scanning.
                string named = Path.Combine(dir, MidiFileName(title));
                if (File.Exists(named)) { return named; }

                string melodyOnly = Path.Combine(dir, "melody_only.mid");
                if (File.Exists(melodyOnly)) { return melodyOnly; }

                // If several other .mid files exist, which one comes first is whatever order the
                // file system returns.
                string[] allMidis = Directory.GetFiles(dir, "*.mid");
                if (allMidis.Length > 0) { return allMidis[0]; }
            }
            catch { }
            // An empty string, not null, means nothing was found; callers test its Length.
            return "";
        }

        // 把曲目文件夹里的生成 MIDI 改用曲名命名（旧的 melody_only.mid 直接重命名）。
        public static void MigrateMidiName(string dir, string title)
        {
            try
            {
                string oldP = Path.Combine(dir, "melody_only.mid");
                string newP = Path.Combine(dir, MidiFileName(title));
                // A title of melody_only maps to the same name, so there is nothing to rename.
                if (oldP == newP) { return; }
                // The rename never overwrites: if a title-named MIDI already exists, the old file
                // stays in place.
                if (File.Exists(oldP) && !File.Exists(newP)) { File.Move(oldP, newP); }
            }
            catch { }
        }

        // 保存整首歌的音符、曲目信息和旋律 MIDI。
        public static void Save(string dir, List<MidiNote> melody, string title, double bpm, string sourcePath, int shift)
        {
            // notes.csv and song.ini are written before the MIDI, so they stay on disk even if the
            // MIDI write fails.
            AppEnv.EnsureDir(dir);
            StringBuilder SB = new StringBuilder();
            for (int i = 0; i < melody.Count; i++)
            {
                MidiNote n = melody[i];
                // Times use three decimals and invariant culture so a comma decimal separator
                // cannot break the CSV; a velocity of 0 or less is written as 90, so every row has
                // four fields and MigrateVelocity leaves the file alone.
                SB.Append(n.Start.ToString("0.000", CultureInfo.InvariantCulture)).Append(',').Append(n.End.ToString("0.000", CultureInfo.InvariantCulture)).Append(',').Append(n.Pitch.ToString(CultureInfo.InvariantCulture)).Append(',').Append((n.Velocity > 0 ? n.Velocity : 90).ToString(CultureInfo.InvariantCulture)).AppendLine();
            }
            File.WriteAllText(Path.Combine(dir, "notes.csv"), SB.ToString(), new UTF8Encoding(false));

            // Length is the latest note end, not the last row's end, and stays 0 for an empty
            // melody.
            double length = 0;
            for (int i = 0; i < melody.Count; i++)
            {
                if (melody[i].End > length) { length = melody[i].End; }
            }

            StringBuilder INI = new StringBuilder();
            INI.AppendLine("Title=" + title);
            // Bpm keeps up to two decimals without padding: 120 writes as 120, 120.456 as 120.46.
            INI.AppendLine("Bpm=" + bpm.ToString("0.##", CultureInfo.InvariantCulture));
            INI.AppendLine("Notes=" + melody.Count.ToString(CultureInfo.InvariantCulture));
            INI.AppendLine("Length=" + length.ToString("0.000", CultureInfo.InvariantCulture));
            INI.AppendLine("Shift=" + shift.ToString(CultureInfo.InvariantCulture));
            INI.AppendLine("Source=" + sourcePath);
            INI.AppendLine("Created=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            File.WriteAllText(Path.Combine(dir, "song.ini"), INI.ToString(), new UTF8Encoding(false));

            // 同时生成一个只含旋律的 MIDI 文件，写不出来也不影响上面已存好的数据。
            try
            {
                string MidiName = MidiFileName(title);
                MidiReader.WriteMelodyOnly(Path.Combine(dir, MidiName), melody, bpm, title);
            }
            catch { }
        }

        public static List<MidiNote> LoadNotes(string dir)
        {
            List<MidiNote> L = new List<MidiNote>();
            string path = Path.Combine(dir, "notes.csv");
            // A missing file gives an empty list; a file that exists but cannot be read still
            // throws.
            if (!File.Exists(path)) { return L; }
            string[] Lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < Lines.Length; i++)
            {
                string ln = Lines[i].Trim(); if (ln.Length == 0) { continue; }
                string[] f = ln.Split(',');
                double s, en; int pit;
                // Rows with fewer than three fields or an unparsable start, end or pitch are
                // dropped silently.
                if (f.Length >= 3 &&
                    double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out s) &&
                    double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out en) &&
                    int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out pit))
                {
                    MidiNote n = new MidiNote();
                    n.Start = s; n.End = en; n.Pitch = pit; n.Velocity = 90;
                    if (f.Length >= 4)
                    {
                        int vv = 0;
                        // A velocity outside 1 to 127, or one that does not parse, keeps the
                        // default 90.
                        if (int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out vv) && vv > 0 && vv <= 127) { n.Velocity = vv; }
                    }
                    L.Add(n);
                }
            }
            return L;
        }

        // 老曲目的 notes.csv 只有三列、没有力度：从原始 MIDI 取回力度补进去。补过（已有四列）就不再动。
        public static void MigrateVelocity(string dir, string title)
        {
            try
            {
                string csv = Path.Combine(dir, "notes.csv");
                if (!File.Exists(csv)) { return; }
                string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
                if (lines.Length == 0) { return; }
                // 第一行有内容的已经带四列了就不碰。
                for (int i = 0; i < lines.Length; i++) { string t = lines[i].Trim(); if (t.Length == 0) { continue; } if (t.Split(',').Length < 4) { break; } return; }
                string src = FindMidi(dir, title);
                if (src.Length == 0) { return; }
                MidiSong song = MidiReader.Read(src);
                List<MidiNote> all = new List<MidiNote>();
                // Notes from every track are pooled before matching.
                for (int t = 0; t < song.Tracks.Count; t++) { for (int i = 0; i < song.Tracks[t].Notes.Count; i++) { all.Add(song.Tracks[t].Notes[i]); } }
                if (all.Count == 0) { return; }  // 原始 MIDI 里读不出音符就别动
                StringBuilder sb = new StringBuilder();
                int hit = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i].Trim();
                    if (ln.Length == 0) { sb.AppendLine(); continue; }
                    string[] f = ln.Split(',');
                    // Rows too short to parse are copied unchanged; fields that fail to parse are
                    // written back as 0.
                    if (f.Length < 3) { sb.AppendLine(ln); continue; }
                    double s = 0, en = 0; int pit = 0;
                    double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out s);
                    double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out en);
                    int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out pit);
                    // Each row takes the velocity of the same-pitch MIDI note whose start is
                    // nearest, within 25 ms; e.g. a row at 1.000 s matches a note at 1.020 s but
                    // not one at 1.030 s, and an unmatched row gets 90.
                    int vel = 90; double bestD = 0.025;
                    for (int k = 0; k < all.Count; k++)
                    {
                        if (all[k].Pitch != pit) { continue; }
                        double d = Math.Abs(all[k].Start - s);
                        if (d < bestD) { bestD = d; vel = (all[k].Velocity > 0 ? all[k].Velocity : 90); }
                    }
                    // hit counts only rows whose velocity ended up different from 90.
                    if (vel != 90) { hit++; }
                    sb.Append(s.ToString("0.000", CultureInfo.InvariantCulture)).Append(',').Append(en.ToString("0.000", CultureInfo.InvariantCulture)).Append(',').Append(pit.ToString(CultureInfo.InvariantCulture)).Append(',').Append(vel.ToString(CultureInfo.InvariantCulture)).AppendLine();
                }
                // The whole file is rewritten with four columns, so the next call returns at the
                // first-line check.
                File.WriteAllText(csv, sb.ToString(), new UTF8Encoding(false));
                AppEnv.Log("曲目力度已补回：" + title + " · " + hit + "/" + lines.Length + " 个音");
            }
            catch { }
        }

        // 读 song.ini 里的一项，没有就返回 def。
        public static string ReadIni(string dir, string key, string def)
        {
            string p = Path.Combine(dir, "song.ini");
            if (!File.Exists(p)) { return def; }
            // Lines are scanned top to bottom and the first whose trimmed key equals key exactly,
            // case included, wins with its value trimmed; lines without = or starting with = are
            // skipped.
            string[] L = File.ReadAllLines(p, Encoding.UTF8);
            for (int i = 0; i < L.Length; i++)
            {
                int eq = L[i].IndexOf('=');
                if (eq > 0 && L[i].Substring(0, eq).Trim() == key) { return L[i].Substring(eq + 1).Trim(); }
            }
            return def;
        }
    }
}
