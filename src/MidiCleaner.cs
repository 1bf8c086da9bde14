using System;
using System.Collections.Generic;

namespace PritaTia
{
/// <summary>
/// 扒出来的谱子自动清理 —— 删掉识别里的误判，只留主旋律骨架。
/// MIDI 自带的那些噪音（弱音、过短碎音、重复、音域外离谱音、和弦音）由这里按固定规则先做掉，
/// 用户只管改少数判断不了的音。处理顺序：
///   1. 同音相邻合并 gap ≤ mergeGapMs —— 去重组成连续旋律骨架
///   2. 力度地板 vel ≥ floor —— 去掉弱音
///   3. 过短碎音 < minDurMs 丢弃
///   4. 音域硬下限 / 硬上限
///   5. 主音域开窗 —— 从中位音高向两侧扩张，直到盖住 RangeKeep 比例的音
///   6. 和弦过窗 —— 同一小窗内只留最强的 N 个
///   7. 单音收敛（strong / 最高音）
///   8. 补尾
/// </summary>
public class CleanCfg
{
    public bool On = true;
    /// <summary>力度地板（0=关）</summary>
    public int VelFloor = 60;
    /// <summary>音符最短时长 ms（0=关）。</summary>
    public int MinDurMs;
    /// <summary>主音域百分比：0(默认)=关（不做主音域收窄）、0.8=像 Song Master。</summary>
    public double RangeKeep;
    /// <summary>低音硬下限（0=不限）。</summary>
    public int LoPitch;
    /// <summary>高音硬上限（0=不限）。</summary>
    public int HiPitch;
    /// <summary>同音相邻合并阈值 ms（-1=关）。</summary>
    public int MergeGapMs = -1;
    /// <summary>合并后单段最长时长 ms（0=不限）。</summary>
    public int MergeSpanMs;
    /// <summary>和弦过窗 ms（0=关）。</summary>
    public int ChordWinMs;
    /// <summary>过窗后最多留 N 个（0=关）。</summary>
    public int MaxChord;
    /// <summary>单音收敛：strong=按强度挑、其他非空=挑最高音、""=关。</summary>
    public string MonoMode = "";
    /// <summary>补尾时离下一个音留的空隙 ms（负数=关，默认 60）。</summary>
    public int TailKeepMs = 60;
    /// <summary>补尾上限 ms（默认 400）。</summary>
    public int TailMaxMs = 400;
}

public class CleanStat
{
    public bool On;
    public int Raw, Kept;
    public int RemovedWeak, RemovedShort, RemovedRange, Merged, RemovedChord, RemovedMono, TailFilled;
    public int VelFloorUsed;
    public string RangeUsed = "";

    public string Text()
    {
        // An empty input reports no notes even when cleaning is off.
        if (Raw == 0) return "没有音符";
        if (!On) return "清理已关闭（" + Raw + " 个音原样保留）";
        string s = Raw + " → " + Kept + " 个音";
        List<string> parts = new List<string>();
        if (RemovedWeak > 0) parts.Add("力度<" + VelFloorUsed + " 去掉 " + RemovedWeak);
        if (RemovedShort > 0) parts.Add("太短去掉 " + RemovedShort);
        if (RemovedRange > 0) parts.Add("音域外去掉 " + RemovedRange);
        if (Merged > 0) parts.Add("合并 " + Merged);
        if (RemovedChord > 0) parts.Add("和弦限制去掉 " + RemovedChord);
        if (RemovedMono > 0) parts.Add("单音收敛去掉 " + RemovedMono);
        if (TailFilled > 0) parts.Add("补尾 " + TailFilled + " 个音");
        if (parts.Count == 0) parts.Add("没有东西被去掉");
        return s + "（" + String.Join(" · ", parts.ToArray()) + "）";
    }
}

public static class NoteClean
{
    /// <summary>预置档：0=关 1=标准 2=宽松 3=SongMaster 4=严格</summary>
    public static CleanCfg Preset(int i)
    {
        CleanCfg c = new CleanCfg();
        if (i == 0) { c.On = false; return c; }
        if (i == 2) { c.VelFloor = 55; c.RangeKeep = 0.95; return c; }
        if (i == 3) { c.VelFloor = 60; c.RangeKeep = 0.8; return c; }
        if (i == 4) { c.VelFloor = 70; c.RangeKeep = 0.9; return c; }
        // Index 1 and any unlisted index, including 5, get the standard settings.
        c.VelFloor = 60; c.RangeKeep = 0; // 1=标准
        return c;
    }

    /// <summary>单音强度：力度优先，时长次之，靠中音域其次。</summary>
    static double Strength(MidiNote n)
    {
        // Velocity 0 or less counts as 0.65. Duration saturates at 0.65 s, and pitch closeness
        // falls to zero 34 semitones from 67. Example: velocity 127, 0.325 s long, pitch 67 gives
        // 1.55 + 0.36 + 0.2 = 2.11.
        double v = n.Velocity <= 0 ? 0.65 : n.Velocity / 127.0;
        double d = Math.Min(1.0, (n.End - n.Start) / 0.65);
        double r = 1.0 - Math.Min(1.0, Math.Abs(n.Pitch - 67) / 34.0);
        return v * 1.55 + d * 0.72 + r * 0.2;
    }

    static int ByStart(MidiNote a, MidiNote b)
    {
        if (a.Start != b.Start) return a.Start.CompareTo(b.Start);
        return a.Pitch.CompareTo(b.Pitch);
    }

    /// <summary>清理 —— 返回处理后的音符列表，输入集合不受影响。</summary>
    public static List<MidiNote> Process(List<MidiNote> input, CleanCfg c, out CleanStat st)
    {
        st = new CleanStat();
        List<MidiNote> r = new List<MidiNote>();
        // Notes are cloned because merging and tail filling change End and Velocity in place. The
        // caller's notes stay untouched.
        if (input != null) for (int i = 0; i < input.Count; i++) if (input[i] != null) r.Add(input[i].Clone());
        st.Raw = r.Count;
        if (c == null || !c.On) { st.Kept = r.Count; st.On = false; return r; }
        st.On = true;
        r.Sort(ByStart);

        // 合并：同音与上一个同音间隔 ≤ mergeGap 的并进上一个
        if (c.MergeGapMs >= 0)
        {
            r.Sort(ByStart);
            List<MidiNote> merged = new List<MidiNote>();
            Dictionary<int, MidiNote> lastP = new Dictionary<int, MidiNote>();
            for (int i = 0; i < r.Count; i++)
            {
                MidiNote n = r[i];
                MidiNote p;
                if (lastP.TryGetValue(n.Pitch, out p))
                {
                    double gap = (n.Start - p.End) * 1000.0;
                    double span = (n.End - p.Start) * 1000.0;
                    // The 0.5 ms slack absorbs rounding from seconds to milliseconds. Overlapping
                    // notes give a negative gap and always pass the gap test. Span runs from the
                    // first note of the run, so MergeSpanMs caps the whole merged length.
                    if (gap <= c.MergeGapMs + 0.5 && (c.MergeSpanMs <= 0 || span <= c.MergeSpanMs + 0.5))
                    {
                        if (n.End > p.End) p.End = n.End;
                        if (n.Velocity > p.Velocity) p.Velocity = n.Velocity;
                        st.Merged++;
                        continue;
                    }
                }
                merged.Add(n);
                // Only surviving notes enter lastP, so a later repeat extends the note already in
                // merged and a chain keeps growing from one head.
                lastP[n.Pitch] = n;
            }
            r = merged;
        }

        // 力度地板
        int vf = c.VelFloor;
        // A floor of 127 or more also counts as off. VelFloorUsed stays 0 when no floor is
        // applied.
        if (vf > 0 && vf < 127)
        {
            st.VelFloorUsed = vf;
            List<MidiNote> keep = new List<MidiNote>();
            for (int i = 0; i < r.Count; i++) { if (r[i].Velocity >= vf) keep.Add(r[i]); else st.RemovedWeak++; }
            r = keep;
        }

        // 过短碎音
        if (c.MinDurMs > 0)
        {
            List<MidiNote> keep = new List<MidiNote>();
            for (int i = 0; i < r.Count; i++)
            {
                if ((r[i].End - r[i].Start) * 1000.0 >= c.MinDurMs) keep.Add(r[i]); else st.RemovedShort++;
            }
            r = keep;
        }

        // 音域硬下限 / 硬上限
        if (c.LoPitch > 0 || c.HiPitch > 0)
        {
            // Zero means unbounded on that side, and hi then defaults to 127, the top MIDI pitch.
            int lo = c.LoPitch > 0 ? c.LoPitch : 0, hi = c.HiPitch > 0 ? c.HiPitch : 127;
            List<MidiNote> keep = new List<MidiNote>();
            for (int i = 0; i < r.Count; i++)
            {
                if (r[i].Pitch >= lo && r[i].Pitch <= hi) keep.Add(r[i]); else st.RemovedRange++;
            }
            r = keep;
        }

        // 主音域开窗（从中位音高向两侧扩张）
        if (c.RangeKeep > 0 && c.RangeKeep < 1 && r.Count > 0)
        {
            Dictionary<int, double> w = new Dictionary<int, double>();
            double tot = 0;
            for (int i = 0; i < r.Count; i++)
            {
                int p = r[i].Pitch;
                if (w.ContainsKey(p)) w[p] = w[p] + 1; else w[p] = 1;
                tot++;
            }
            List<int> pitches = new List<int>(w.Keys);
            pitches.Sort();
            double cum = 0;
            int center = pitches[0];
            for (int i = 0; i < pitches.Count; i++)
            {
                cum += w[pitches[i]];
                // Center is the lowest pitch at which the cumulative count reaches half the total.
                // Example: 60×3, 62×1, 64×2 gives tot 6 and center 60, since 3 ≥ 3.
                if (cum >= tot / 2) { center = pitches[i]; break; }
            }
            int down = 0, up = 0;
            double kc = w.ContainsKey(center) ? w[center] : 0;
            // Expand one semitone at a time, taking the lower side first whenever down equals up,
            // until the window holds RangeKeep of all notes. The 60-step cap ends the loop even
            // when the notes never reach that share. Example: with 10 notes and RangeKeep 0.8 it
            // stops once the window holds at least 8.
            while (kc < tot * c.RangeKeep && down + up < 60)
            {
                if (down <= up) { down++; if (w.ContainsKey(center - down)) kc += w[center - down]; }
                else { up++; if (w.ContainsKey(center + up)) kc += w[center + up]; }
            }
            int a = center - down, b = center + up;
            List<MidiNote> keep = new List<MidiNote>();
            for (int i = 0; i < r.Count; i++)
            {
                if (r[i].Pitch >= a && r[i].Pitch <= b) keep.Add(r[i]); else st.RemovedRange++;
            }
            st.RangeUsed = a + "-" + b;
            r = keep;
        }

        // 和弦过窗：同一小窗内的非单音，除最强前 N 个外砍掉
        if (c.ChordWinMs > 0 && c.MaxChord > 0)
        {
            r.Sort(ByStart);
            List<MidiNote> keep = new List<MidiNote>();
            int i2 = 0;
            while (i2 < r.Count)
            {
                double t0 = r[i2].Start;
                List<MidiNote> grp = new List<MidiNote>();
                int j = i2;
                // The group is anchored at its first note rather than sliding. A note joins only
                // if it starts within ChordWinMs of that first start, inclusive.
                while (j < r.Count && r[j].Start - t0 <= c.ChordWinMs / 1000.0) { grp.Add(r[j]); j++; }
                if (grp.Count <= c.MaxChord) keep.AddRange(grp);
                else
                {
                    grp.Sort(delegate(MidiNote a, MidiNote b)
                    {
                        // Strongest first. On equal strength the higher pitch wins.
                        int rc = Strength(b).CompareTo(Strength(a));
                        if (rc != 0) return rc;
                        return b.Pitch.CompareTo(a.Pitch);
                    });
                    List<MidiNote> win = grp.GetRange(0, c.MaxChord);
                    st.RemovedChord += grp.Count - c.MaxChord;
                    // Survivors go back into start order so keep stays sorted.
                    win.Sort(ByStart);
                    keep.AddRange(win);
                }
                i2 = j;
            }
            r = keep;
        }

        // 单音收敛
        if (c.MonoMode != null && c.MonoMode.Length > 0)
        {
            r.Sort(ByStart);
            List<MidiNote> keep = new List<MidiNote>();
            int i2 = 0;
            while (i2 < r.Count)
            {
                double t0 = r[i2].Start;
                List<MidiNote> grp = new List<MidiNote>();
                int j = i2;
                // Mono grouping uses a fixed 45 ms window regardless of ChordWinMs.
                while (j < r.Count && r[j].Start - t0 <= 0.045) { grp.Add(r[j]); j++; }
                MidiNote pick = grp[0];
                if (grp.Count > 1)
                {
                    for (int k = 1; k < grp.Count; k++)
                    {
                        // The comparison is exact, so any other non-empty value, including
                        // "Strong", picks the highest pitch.
                        if (c.MonoMode == "strong")
                        {
                            double s2 = Strength(grp[k]);
                            double sP = Strength(pick);
                            if (s2 > sP || (s2 == sP && grp[k].Pitch > pick.Pitch)) pick = grp[k];
                        }
                        else
                        {
                            if (grp[k].Pitch > pick.Pitch) pick = grp[k];
                        }
                    }
                    st.RemovedMono += grp.Count - 1;
                }
                keep.Add(pick);
                i2 = j;
            }
            r = keep;
        }

        // 补尾
        if (c.TailKeepMs >= 0 && c.TailMaxMs > 0 && r.Count > 1)
        {
            r.Sort(ByStart);
            double maxTail = c.TailMaxMs / 1000.0;
            for (int i = 0; i < r.Count - 1; i++)
            {
                // Example: end 1.0 s, next start 1.5 s and TailKeepMs 60 give a target of 1.44 s.
                // The 0.44 s gap exceeds the 0.4 s cap, so End becomes 1.4 s. A note already
                // reaching the target is never shortened.
                double target = r[i + 1].Start - c.TailKeepMs / 1000.0;
                if (target > r[i].End)
                {
                    double add = target - r[i].End;
                    r[i].End += (add > maxTail) ? maxTail : add;
                    st.TailFilled++;
                }
            }
        }

        st.Kept = r.Count;
        return r;
    }

    /// <summary>对整首 MidiSong 就地清理（每一轨独立做，回清算表）。</summary>
    public static CleanStat ApplyTo(MidiSong song, CleanCfg c)
    {
        CleanStat all = new CleanStat();
        if (song == null) return all;
        for (int ti = 0; ti < song.Tracks.Count; ti++)
        {
            MidiTrackInfo tk = song.Tracks[ti];
            if (tk.Notes == null || tk.Notes.Count == 0) continue;
            CleanStat s;
            List<MidiNote> after = Process(tk.Notes, c, out s);
            tk.Notes = after;
            all.Raw += s.Raw; all.Kept += s.Kept;
            all.RemovedWeak += s.RemovedWeak; all.RemovedShort += s.RemovedShort;
            all.RemovedRange += s.RemovedRange; all.Merged += s.Merged;
            all.RemovedChord += s.RemovedChord; all.RemovedMono += s.RemovedMono; all.TailFilled += s.TailFilled;
            // VelFloorUsed and On come from the last track that had notes.
            all.VelFloorUsed = s.VelFloorUsed;
            all.On = s.On;
        }
        double lastEnd = 0;
        for (int ti = 0; ti < song.Tracks.Count; ti++)
        {
            if (song.Tracks[ti].Notes == null) continue;
            for (int i2 = 0; i2 < song.Tracks[ti].Notes.Count; i2++)
                if (song.Tracks[ti].Notes[i2].End > lastEnd) lastEnd = song.Tracks[ti].Notes[i2].End;
        }
        // If no note ends after 0, the previous song length is kept.
        if (lastEnd <= 0) lastEnd = song.Length;
        song.Length = lastEnd;
        return all;
    }

    /// <summary>力度地板以上的音域（无音返回 "-"）。</summary>
    public static string RangeText(List<MidiNote> notes, int velFloor)
    {
        if (notes == null || notes.Count == 0) return "-";
        // 200 lies above any MIDI pitch. If hi is still -1 afterwards, no note passed the floor.
        int lo = 200, hi = -1;
        for (int i = 0; i < notes.Count; i++)
        {
            MidiNote n = notes[i];
            if (velFloor > 0 && n.Velocity < velFloor) continue;
            if (n.Pitch < lo) lo = n.Pitch;
            if (n.Pitch > hi) hi = n.Pitch;
        }
        if (hi < 0) return "-";
        return lo + "-" + hi;
    }

    public static readonly string[] PresetName = new string[]
    {
        "关（不做清理，扒出来什么样就是什么样）",
        "标准（力度 60 · 不做音域收窄）\u3000推荐：不漏高音、音符完整",
        "宽松（力度 55 + 音域收窄 95%）\u3000怕误删真音就选这个",
        "像 Song Master（力度 60 + 音域收窄 80%）\u3000形态最像它，音符更少更干净",
        "严格（力度 70 + 音域收窄 90%）\u3000只留最清楚的主旋律",
        "自定义（settings.ini 里自己写 CleanVel / CleanRangeKeep 等）"
    };
}

/// <summary>
/// 音名 → 虚拟键码 的总表 + 解析。
/// 8 个键位可以自己换，但必须是认得出的键。
/// </summary>
public static class KeyMap
{
    /// <summary>当前 8 个键的虚拟键码 / 显示名</summary>
    public static int[] KEYS_VK = ParseVk("ZXCVBNM,");
    public static string[] KEYS_NAME = ParseName("ZXCVBNM,");
    public static string CurrentSpec = "ZXCVBNM,";
    public const string DefaultSpec = "ZXCVBNM,";
    public const int MOD_NONE = 0, MOD_LOW = 1, MOD_HIGH = 2;

    /// <summary>单个键名 → 虚拟键码；不认识返回 0</summary>
    public static int NameToVk(string n)
    {
        if (n == null) return 0;
        string t = n.Trim();
        if (t.Length == 0) return 0;
        if (t.Length == 1)
        {
            char c = char.ToUpper(t[0]);
            // Letters and digits use their uppercase ASCII codes, which equal the Windows
            // virtual-key codes. The punctuation values are Windows OEM key codes.
            if (c >= 'A' && c <= 'Z') return (int)c;
            if (c >= '0' && c <= '9') return (int)c;
            switch (c)
            {
                case ';': return 186;
                case ',': return 188;
                case '.': return 190;
                case '/': return 191;
                case '[': return 219;
                case ']': return 221;
                case '\'': return 222;
                case '\\': return 220;
                case '-': return 189;
                case '=': return 187;
                case '`': return 192;
                case ' ': return 32;
                default: return 0;
            }
        }
        string s = t.ToLower();
        if (s == "space" || s == "空格") return 32;
        if (s == "comma" || s == "逗号") return 188;
        if (s == "period" || s == "dot" || s == "句号") return 190;
        if (s == "slash" || s == "斜杠") return 191;
        if (s == "semicolon" || s == "分号") return 186;
        if (s == "minus" || s == "减号") return 189;
        if (s == "equal" || s == "等号") return 187;
        return 0;
    }

    /// <summary>把键位配置（如 "ZXCVBNM," 或 "Q W E R"）拆成键名</summary>
    static string[] SplitSpec(string spec)
    {
        // Exactly eight blank-separated tokens allow multi-letter names such as "space". Otherwise
        // every non-blank character is its own key.
        string[] p = spec.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 8) return p;
        List<string> ch = new List<string>();
        for (int i = 0; i < spec.Length; i++)
        {
            char c = spec[i];
            if (c == ' ' || c == '\t') continue;
            ch.Add(c.ToString());
        }
        return ch.ToArray();
    }

    /// <summary>把键位配置解析成 8 个 VK（不够 8 个的用 0 补、多出来的忽略）</summary>
    static int[] ParseVk(string spec)
    {
        string[] p = SplitSpec(spec);
        int[] o = new int[8];
        // Missing entries resolve through NameToVk("") to 0.
        for (int i = 0; i < 8; i++) o[i] = NameToVk(i < p.Length ? p[i] : "");
        return o;
    }

    static string[] ParseName(string spec)
    {
        string[] p = SplitSpec(spec);
        string[] o = new string[8];
        for (int i = 0; i < 8; i++) o[i] = i < p.Length ? p[i].Trim().ToUpper() : "?";
        return o;
    }

    /// <summary>换键位 —— 不是 8 个认得出的键就保持原键位不变</summary>
    public static void LoadFrom(string spec)
    {
        if (spec == null) spec = "";
        spec = spec.Trim();
        if (spec.Length == 0) spec = DefaultSpec;
        string low = spec.ToLower();
        if (low == "default" || low == "zxcv") spec = DefaultSpec;
        else if (low == "asdf") spec = "ASDFGHJK";
        else if (low == "qwer") spec = "QWERTYUI";
        else if (low == "1234") spec = "12345678";
        string[] parts = SplitSpec(spec);
        // Anything other than eight keys leaves the current layout as it is.
        if (parts.Length != 8) return;
        int[] vks = new int[8];
        string[] names = new string[8];
        for (int i = 0; i < 8; i++)
        {
            int v = NameToVk(parts[i]);
            if (v == 0) return; // 有不认识的键 → 整体不换，不要出半截
            vks[i] = v;
            names[i] = parts[i].Trim().ToUpper();
        }
        // CurrentSpec stores the expanded spec, so the alias "qwer" is kept as "QWERTYUI".
        KEYS_VK = vks; KEYS_NAME = names; CurrentSpec = spec;
    }

    /// <summary>音高 → (键下标 0..7, 八度切换 0/1/2, 是不是半音)</summary>
    public static bool Resolve(int pitch, out int keyIndex, out int octMod, out bool sharp)
    {
        keyIndex = -1; octMod = 0; sharp = false;
        // The playable range is 48–84. 48–59 need MOD_LOW, 72–84 need MOD_HIGH, and 60–71 need no
        // modifier.
        if (pitch < Analyzer.LOW || pitch > Analyzer.HIGH) return false;
        int d;
        if (pitch <= 59) { octMod = 1; d = pitch - 48; }
        else if (pitch >= 72) { octMod = 2; d = pitch - 72; }
        else { octMod = 0; d = pitch - 60; }
        // d reaches 12 only for pitch 84.
        if (d == 12) { keyIndex = 7; sharp = false; return true; } // 最高音 C(84) 归到第 8 个键
        int n = d % 12;
        // Natural steps map to keys 0–6. Each sharp shares the key of the note a semitone below it
        // and sets sharp. Example: 61 gives key 0 sharp, and 51 gives key 1 sharp with octMod 1.
        switch (n)
        {
            case 0: keyIndex = 0; break;
            case 1: keyIndex = 0; sharp = true; break;
            case 2: keyIndex = 1; break;
            case 3: keyIndex = 1; sharp = true; break;
            case 4: keyIndex = 2; break;
            case 5: keyIndex = 3; break;
            case 6: keyIndex = 3; sharp = true; break;
            case 7: keyIndex = 4; break;
            case 8: keyIndex = 4; sharp = true; break;
            case 9: keyIndex = 5; break;
            case 10: keyIndex = 5; sharp = true; break;
            default: keyIndex = 6; break;
        }
        return true;
    }

    /// <summary>人话描述一个音高</summary>
    public static string Describe(int pitch)
    {
        int k, o; bool s;
        if (!Resolve(pitch, out k, out o, out s)) return "不可演奏";
        string name = KEYS_NAME[k];
        // The octave prefix wraps the sharp prefix. With the default keys, pitch 49 reads
        // "左键+中键+Z".
        if (s) name = "中键+" + name;
        if (o == 1) name = "左键+" + name;
        if (o == 2) name = "右键+" + name;
        return name;
    }
}
}
