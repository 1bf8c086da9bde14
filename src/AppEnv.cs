/*
 * Sets up the application's data folders, log file and settings at startup, then upgrades old
 * settings and gathers song folders from earlier locations into one library. Init must run first:
 * it fills the static path fields that Log, the import and copy helpers and other classes read,
 * and until LogPath is set every Log call is silently dropped. All library moves go through
 * MergeLibraries, which only adds song folders the target lacks and never deletes or overwrites
 * existing ones, so running Init again adds nothing twice. FitScreenRectangle and Fmt are
 * standalone helpers for window placement and time display.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PritaTia
{
    /// <summary>启动环境：版本号、目录、日志、设置。</summary>
    public static class AppEnv
    {
        public static readonly string Version = "1.0.0"; // 发版时在这里修改版本号
        public static bool BatchMode = false;

        // 把 legacy 里各文件夹的曲目并入 want，目标里已有同名曲目就跳过（不覆盖、不删）。返回新并入的首数。
        private static int MergeLibraries(string want, List<string> legacy)
        {
            int added = 0;
            // Returns 0 without touching disk when there is no target or no source list.
            if (string.IsNullOrEmpty(want) || legacy == null) { return 0; }
            for (int k = 0; k < legacy.Count; k++)
            {
                string Old = legacy[k];
                try
                {
                    // Skipping a source that resolves to the target keeps a library from being
                    // merged into itself; missing sources are ignored rather than treated as
                    // errors.
                    if (string.IsNullOrEmpty(Old) || SamePath(Old, want)) { continue; }
                    if (!Directory.Exists(Old)) { continue; }
                    string[] Dirs = Directory.GetDirectories(Old);
                    for (int i = 0; i < Dirs.Length; i++)
                    {
                        string Name = Path.GetFileName(Dirs[i]);
                        // Only direct subfolders that hold song.ini and whose name does not start
                        // with an underscore count as songs, the same test CountSongs uses.
                        if (Name.Length > 0 && !Name.StartsWith("_") && File.Exists(Path.Combine(Dirs[i], "song.ini")))
                        {
                            string Dst = Path.Combine(want, Name);
                            // An existing folder of the same name in the target wins as a whole:
                            // nothing is copied into it, so two versions of a song are never mixed
                            // file by file.
                            if (!Directory.Exists(Dst))
                            {
                                // The count rises only after the whole tree has copied, so a
                                // failed folder is not counted.
                                try { CopyDir(Dirs[i], Dst); added++; }
                                catch (Exception ex) { try { Directory.Delete(Dst, true); } catch { } Log("曲库并入失败（" + Name + "）：" + ex.Message); }   // 拷了一半的删掉，下次再并
                            }
                        }
                    }
                }
                catch (Exception ex) { Log("曲库并入失败（" + Old + "）：" + ex.Message); }
            }
            return added;
        }

        // 「导入曲库」：指定一个文件夹，把里面的曲目并入当前曲库（重名不覆盖）。
        public static int ImportLibrary(string fromDir)
        {
            List<string> L = new List<string>(); L.Add(fromDir);
            // ImportLibrary and CopyLibraryTo are the same merge run in opposite directions; both
            // return the number of song folders added, which is 0 when every name already exists
            // in the target.
            int n = MergeLibraries(LibraryDir, L);
            if (n > 0) { Log("从 " + fromDir + " 导入曲目 " + n + " 首"); }
            return n;
        }

        // 「复制曲库到文件夹…」：把当前曲库并入目标文件夹（目标里已有的不动）。
        public static int CopyLibraryTo(string toDir)
        {
            List<string> L = new List<string>(); L.Add(LibraryDir);
            int n = MergeLibraries(toDir, L);
            if (n > 0) { Log("曲库复制到 " + toDir + "：" + n + " 首"); }
            return n;
        }

        // 数曲目文件夹（有 song.ini 的子文件夹）。读失败就当空的。
        private static int CountSongs(string dir)
        {
            try
            {
                // A missing path yields 0, which Init reads as an empty library.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { return 0; }
                int n = 0;
                string[] Dirs = Directory.GetDirectories(dir);
                for (int i = 0; i < Dirs.Length; i++)
                {
                    string Name = Path.GetFileName(Dirs[i]);
                    if (Name.Length > 0 && !Name.StartsWith("_") && File.Exists(Path.Combine(Dirs[i], "song.ini"))) { n++; }
                }
                return n;
            }
            catch { return 0; }
        }
        // 整个文件夹复制（含子文件夹）；目标已有同名文件就覆盖。
        private static void CopyDir(string from, string to)
        {
            // Recurses depth-first; a failure part-way throws to the caller, which in
            // MergeLibraries removes the partial target.
            Directory.CreateDirectory(to);
            string[] Files = Directory.GetFiles(from);
            for (int i = 0; i < Files.Length; i++) { File.Copy(Files[i], Path.Combine(to, Path.GetFileName(Files[i])), true); }
            string[] Subs = Directory.GetDirectories(from);
            for (int i = 0; i < Subs.Length; i++) { CopyDir(Subs[i], Path.Combine(to, Path.GetFileName(Subs[i]))); }
        }

        // 两条路径是不是指向同一个文件夹（大小写、尾部斜杠不同也算同一个）。
        public static bool SamePath(string a, string b)
        {
            try
            {
                // Null or empty input never matches anything, not even another empty string.
                if (a == null || b == null || a.Length == 0 || b.Length == 0) { return false; }
                // Both sides are made absolute before comparing, so relative and absolute forms
                // match; e.g. C:\Lib\ and c:\lib compare equal. Any path GetFullPath rejects makes
                // the result false.
                string pa = Path.GetFullPath(a).TrimEnd('\\');
                string pb = Path.GetFullPath(b).TrimEnd('\\');
                return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// These paths are set only by Init and are null before it runs.
        /// </summary>
        public static string Root;
        public static string LibraryDir;
        public static string CacheDir;
        public static string ToolsDir;
        public static string LogPath;
        public static string SettingsPath;
        /// <summary>
        /// Init loads, migrates and saves this settings object, so values read before Init returns
        /// may not be final.
        /// </summary>
        public static Settings S;

        public static void Init()
        {
            // Everything lives under one per-user folder in local application data; the library
            // path set here is only the default and may be replaced further down.
            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrecisionMIDI");
            LibraryDir = Path.Combine(Root, "library");
            CacheDir = Path.Combine(Root, "cache");
            ToolsDir = Path.Combine(Root, "tools");
            LogPath = Path.Combine(Root, "studio.log");
            SettingsPath = Path.Combine(Root, "settings.ini");
            EnsureDir(Root); EnsureDir(LibraryDir); EnsureDir(CacheDir); EnsureDir(ToolsDir);
            Http.DebugDir = Path.Combine(Root, "debug"); EnsureDir(Http.DebugDir);
            S = Settings.Load(SettingsPath);
            // An empty stored library path is filled with the default so the comparisons below
            // have a value.
            if (S.LibraryDir.Length == 0) { S.LibraryDir = LibraryDir; }
            // 配置迁移：按 CfgVer 一版一版往上升，每升一版存一次盘。
            try
            {
                // Each step tests CfgVer with less-than and they run in order, so an old file
                // climbs through every later step in one start.
                if (S.CfgVer < 2)
                {
                    S.MonoQuantize = false;
                    if (S.StemPick == null || S.StemPick.Trim().Length == 0) { S.StemPick = "other"; }
                    if (S.BpLevel == 0) { S.BpLevel = 1; }
                    S.CfgVer = 2;
                    // Saving after each step means an interrupted migration resumes from the last
                    // finished version; a failed save is ignored and the step simply repeats next
                    // start.
                    try { S.Save(SettingsPath); } catch { }
                    Log("配置已搬到新版：节奏量化关闭 · 分离轨 the rest · 灵敏度 60");
                }
                if (S.CfgVer < 3)
                {
                    S.MonoMode = "off";
                    S.MonoMergeMs = 0;
                    if (S.CleanPreset < 0 || S.CleanPreset > 4) { S.CleanPreset = 1; }
                    S.CfgVer = 3;
                    try { S.Save(SettingsPath); } catch { }
                    Log("配置已搬到新版：扒谱默认改用 basic-pitch（实测命中 24%→96%） · 打开「扒谱清理」（去掉多抓的杂音）· 单音模式取消「合并碎片」");
                }
                if (S.CfgVer < 4)
                {
                    if (S.CleanMergeGap < 0) { S.CleanMergeGap = 16; }
                    S.CfgVer = 4;
                    try { S.Save(SettingsPath); } catch { }
                    Log("配置已搬到新版：打开「合并同音高碎片」（间隔≤16ms 的同音高音接回一个） —— 修掉「一个音被切成好几段」的问题");
                }
                if (S.CfgVer < 5)
                {
                    // Example: a version 3 file with CleanMergeGap -1 gets 16 at step 4 and is set
                    // back to -1 here, ending at version 6.
                    if (S.CleanMergeGap > 0 && S.CleanMergeGap <= 16) { S.CleanMergeGap = -1; }
                    if (S.CleanTailKeep < 0) { S.CleanTailKeep = 60; }
                    if (S.CleanTailMax <= 0) { S.CleanTailMax = 400; }
                    S.CfgVer = 5;
                    try { S.Save(SettingsPath); } catch { }
                    Log("配置已搬到新版：关闭「合并同音高碎片」（它会前移起音、造成缺音） · 改用「补尾」（不动起音，只把音尾延到接近下一个音）");
                }
                if (S.CfgVer < 6)
                {
                    // Only values below 0.25 are raised, so a threshold already at or above that
                    // is kept.
                    if (S.PrismFrameThr < 0.25) { S.PrismFrameThr = 0.3; }
                    S.CfgVer = 6;
                    try { S.Save(SettingsPath); } catch { }
                    Log("配置已搬到新版：Prism 帧阈值 0.15 → 0.30（修「音符重叠、力度被误删」）");
                }
            }
            catch { }
            // A negative level is not applied, and any error is swallowed so startup continues.
            try { if (S.BpLevel >= 0) { AudioMidi.ApplyLevel(S.BpLevel); } }
            catch { }
            // 原始 MIDI 目录：没设过就放在 Root\midi；设过的建不出来也退回那里。
            try
            {
                // Root\midi is the fallback both when no folder is stored and when the stored one
                // cannot be created.
                if (S.MidiFolder == null || S.MidiFolder.Length == 0) { S.MidiFolder = Path.Combine(Root, "midi"); }
                try { Directory.CreateDirectory(S.MidiFolder); }
                catch
                {
                    S.MidiFolder = Path.Combine(Root, "midi");
                    Directory.CreateDirectory(S.MidiFolder);
                    Log("原始 MIDI 目录不可用，已改用：" + S.MidiFolder);
                }
            }
            catch { }
            // 本地播放文件夹：没选过就用 Downloads。
            try { if (S.PlayFolder == null || S.PlayFolder.Trim().Length == 0) { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); if (Directory.Exists(d)) { S.PlayFolder = d; Log("本地播放文件夹没设过，默认指到浏览器下载目录：" + d); } } }
            catch { }
            // 曲库默认放在 Root 下的 library；固定过「选曲库文件夹」就用那个。
            // 设置里原来记的曲库位置若不是目标，就把那里的曲目并入（重名不覆盖只跳过，原文件夹不动）。
            try
            {
                // OutDir is the program's own folder, whose library and midi subfolders serve as
                // an extra source and fallback.
                string OutDir = AppDomain.CurrentDomain.BaseDirectory;
                string OldDir = Path.Combine(OutDir, "library");
                // The stored library path is honoured only when pinned; otherwise the default
                // under Root is the target and the stored path becomes a merge source.
                string want = (S.LibDirPinned && S.LibraryDir != null && S.LibraryDir.Length > 0) ? S.LibraryDir : LibraryDir;
                EnsureDir(want);
                List<string> legacy = new List<string>();
                if (S.LibraryDir != null && S.LibraryDir.Length > 0 && !SamePath(S.LibraryDir, want)) { legacy.Add(S.LibraryDir); }
                // 程序目录的 library 并入：只在「目标文件夹里没歌」时才并——
                // 别让隔壁的存量测试曲目悄悄灌进你的曲库（那些通过「导入曲库」主动操作）。
                if (!SamePath(OldDir, want) && CountSongs(want) == 0) { legacy.Add(OldDir); }
                int merged = MergeLibraries(want, legacy);
                // 原始 MIDI 目录还是空的或不在了，就改用程序目录下的 midi
                try
                {
                    // Re-checks MidiFolder after the earlier attempt; if it is still empty or
                    // missing, the program folder's midi is used instead.
                    if (S.MidiFolder.Length == 0 || !Directory.Exists(S.MidiFolder))
                    {
                        string NewDir = Path.Combine(OutDir, "midi"); EnsureDir(NewDir);
                        S.MidiFolder = NewDir;
                    }
                }
                catch { }
                // LibraryDir switches to the resolved target only after merging, so later code and
                // ImportLibrary use the unified location.
                LibraryDir = want;
                if (!SamePath(S.LibraryDir, want)) { S.LibraryDir = want; Log("曲库位置已统一到：" + want + (merged > 0 ? "（从旧位置并入 " + merged + " 首曲目，原文件夹没动）" : "")); }
                else if (merged > 0) { Log("曲库并入 " + merged + " 首曲目 → " + want + "（原文件夹没动）"); }
                try { S.Save(SettingsPath); } catch { }
            }
            catch (Exception ex) { Log("曲库位置处理出错：" + ex.Message); }
            // 从老版本（PritaTia 文件夹）继承曲目和身份/登录信息——别让用户丢数据。
            try
            {
                string OldRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PritaTia");
                // The earlier data folder is only read, never removed; its songs merge into the
                // library just resolved above.
                if (Directory.Exists(OldRoot) && !SamePath(OldRoot, Root))
                {
                    string OldLib = Path.Combine(OldRoot, "library");
                    if (Directory.Exists(OldLib))
                    {
                        List<string> L = new List<string>(); L.Add(OldLib);
                        int n = MergeLibraries(LibraryDir, L); if (n > 0) { Log("已从旧版本目录搬入曲目 " + n + " 首：" + OldLib); }
                    }
                    string[] Keep = new string[] { "anon_id.txt", "cloud_user.txt", "cloud_admin.txt", "song_speed.ini", "library_groups.ini" };
                    // Each listed file is copied only when Root lacks it, with overwrite off, so
                    // current data wins; each file has its own catch so one failure does not stop
                    // the rest.
                    for (int k = 0; k < Keep.Length; k++) { try { string sf = Path.Combine(OldRoot, Keep[k]); string df = Path.Combine(Root, Keep[k]); if (File.Exists(sf) && !File.Exists(df)) { File.Copy(sf, df, false); Log("已继承旧版本文件：" + Keep[k]); } } catch { } }
                }
            }
            catch (Exception ex) { Log("继承旧版本数据出错：" + ex.Message); }
        }

        public static void EnsureDir(string d)
        {
            // Errors are swallowed, so callers cannot assume the folder exists afterwards.
            try { if (!Directory.Exists(d)) { Directory.CreateDirectory(d); } }
            catch { }
        }

        public static void Log(string msg)
        {
            // Each call opens, appends and closes the file, writing UTF-8 without a byte order
            // mark; any failure, including a null LogPath before Init, drops the message.
            try { File.AppendAllText(LogPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + msg + Environment.NewLine, new UTF8Encoding(false)); }
            catch { }
        }

        // 取一个桌面工作区里能呈现整个窗口的位置和大小（先转到这个点所在的那个屏幕）。
        public static Rectangle FitScreenRectangle(int x, int y, int w, int h)
        {
            // The primary screen's working area is kept when looking up the screen at the point
            // fails.
            Rectangle b = Screen.PrimaryScreen.WorkingArea;
            try { b = Screen.FromPoint(new Point(x, y)).WorkingArea; }
            catch { }
            // Size is clamped first so the moves below can always fit the window; e.g. in a
            // 1920x1040 area at 0,0, x=1800 with w=400 gives x+w=2200, so x becomes 1520.
            if (w > b.Width) { w = b.Width; }
            if (h > b.Height) { h = b.Height; }
            if (x < b.Left) { x = b.Left; }
            if (y < b.Top) { y = b.Top; }
            if (x + w > b.Right) { x = b.Right - w; }
            if (y + h > b.Bottom) { y = b.Bottom - h; }
            if (x < b.Left) { x = b.Left; }
            if (y < b.Top) { y = b.Top; }
            return new Rectangle(x, y, w, h);
        }

        // mm:ss / h:mm:ss
        public static string Fmt(double sec)
        {
            if (sec < 0) { sec = 0; }
            // Seconds are rounded before splitting: 59.6 shows as 1:00, 3725.4 as 1:02:05, and
            // negative input as 0:00.
            int s = (int)Math.Round(sec);
            if (s >= 3600) { return (s / 3600) + ":" + (s % 3600 / 60).ToString("00") + ":" + (s % 60).ToString("00"); }
            return (s / 60) + ":" + (s % 60).ToString("00");
        }
    }
}
