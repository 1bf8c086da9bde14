/*
 * Scores MIDI tracks by how melody-like they look, pulls a single-line melody out of chosen
 * tracks, and edits or measures that melody against the playable range LOW..HIGH. Analyze builds
 * one TrackStat per track, and Recommend picks a track index from those stats. ExtractMelody
 * merges the chosen tracks, keeps the highest note at each start tick, then transposes, folds into
 * range and sets note ends. TrimLongGaps, PlanOctave, Evaluate, DeleteRange and Summary work on a
 * note list measured in seconds. LOW and HIGH are shared by the folding step, Evaluate and
 * Summary's coverage figure.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PritaTia
{
    /// <summary>
    /// Per-track figures filled by Analyze. Empty tracks keep the defaults (MinPitch 127, MaxPitch
    /// 0, Score 0), which is why RangeText checks NoteCount.
    /// </summary>
    public class TrackStat
    {
        public int Index;
        public string Name = "";
        public string Instrument = "";
        public int Channel = -1;
        public int NoteCount;
        public int OnsetCount;
        public int MaxSimultaneous;
        public int MinPitch = 127;
        public int MaxPitch;
        public double Duration;
        /// <summary>
        /// Share of onsets (distinct start ticks) that hold exactly one note, from 0 to 1.
        /// </summary>
        public double Monophony;
        public double AvgPitch;
        public bool IsDrum;
        public int Score;
        public string Reason = "";

        /// <summary>
        /// For example, a Monophony of 0.834 gives "83%".
        /// </summary>
        public string MonoText { get { return (int)Math.Round(Monophony * 100) + "%"; } }
        public string RangeText { get { return NoteCount == 0 ? "-" : NoteName(MinPitch) + "~" + NoteName(MaxPitch); } }
        /// <summary>
        /// Duration is rounded to whole seconds first, so 125.6 gives 126, shown as "2:06".
        /// </summary>
        public string DurText { get { int s = (int)Math.Round(Duration); return (s / 60) + ":" + (s % 60).ToString("00"); } }
        public static string NoteName(int p)
        {
            string[] n = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            // Expects 0..127, and Summary clamps before calling. For example, 60 gives octave
            // 60/12-1 = 4 and name index 0, so "C4".
            int oct = p / 12 - 1;
            return n[p % 12] + oct;
        }
    }

    /// <summary>
    /// Result of Evaluate for one shift. MinPitch and MaxPitch are shifted pitches and can fall
    /// outside 0..127.
    /// </summary>
    public class OctavePlan
    {
        public int Shift;
        public int InRange;
        public int Total;
        public int OutOfRange;
        public double Coverage;
        public int MaxPitch;
        public int MinPitch = 127;
    }

    public static class Analyzer
    {
        /// <summary>
        /// Inclusive playable range. By NoteName this is C3..C6, three octaves (37 pitches).
        /// </summary>
        public const int LOW = 48, HIGH = 84;

        /// <summary>
        /// Lowers only the name, so keys must already be lower case. The match is a plain substring
        /// test, and a null name never matches.
        /// </summary>
        static bool NameHas(string name, string[] keys)
        {
            if (name == null) return false;
            string l = name.ToLower();
            for (int i = 0; i < keys.Length; i++)
                if (l.IndexOf(keys[i]) >= 0) return true;
            return false;
        }

        public static List<TrackStat> Analyze(MidiSong song)
        {
            var list = new List<TrackStat>();
            for (int i = 0; i < song.Tracks.Count; i++)
            {
                var ti = song.Tracks[i];
                var st = new TrackStat();
                st.Index = i;
                st.Name = ti.Name;
                st.Instrument = ti.Instrument;
                st.Channel = ti.Channel;
                st.IsDrum = ti.IsDrum;
                st.NoteCount = ti.Notes.Count;
                // Empty tracks are still listed so Index lines up with song.Tracks. Their Score of
                // 0 is never chosen, because Recommend skips tracks with fewer than 8 notes.
                if (ti.Notes.Count == 0) { list.Add(st); continue; }

                // Works on a sorted copy, so the order of the track's own note list is untouched.
                List<MidiNote> ns = Sorted(ti.Notes);
                st.MinPitch = 127; st.MaxPitch = 0;
                double sum = 0, minS = double.MaxValue, maxS = 0;
                for (int k = 0; k < ns.Count; k++)
                {
                    MidiNote n = ns[k];
                    if (n.Pitch < st.MinPitch) st.MinPitch = n.Pitch;
                    if (n.Pitch > st.MaxPitch) st.MaxPitch = n.Pitch;
                    sum += n.Pitch;
                    if (n.Start < minS) minS = n.Start;
                    if (n.End > maxS) maxS = n.End;
                }
                st.AvgPitch = sum / ns.Count;
                // Span from earliest start to latest end, not the sum of note lengths.
                st.Duration = maxS - minS;

                // 单声部度：同一起始时间只保留一个音的比例
                int onsets = 0, ones = 0;
                // Needs the tick-sorted order from Sorted: equal ticks form one run, which is
                // counted when the tick changes. For ticks 0, 0, 480, 960 this gives onsets 3 and
                // ones 2, so Monophony is 0.667.
                long lastTick = -1; int cnt = 0;
                for (int k = 0; k < ns.Count; k++)
                {
                    if (ns[k].StartTick != lastTick)
                    {
                        if (lastTick >= 0) { onsets++; if (cnt == 1) ones++; }
                        lastTick = ns[k].StartTick; cnt = 1;
                    }
                    else cnt++;
                }
                // Flushes the last run, which the loop never closes.
                if (lastTick >= 0) { onsets++; if (cnt == 1) ones++; }
                st.OnsetCount = onsets;
                st.Monophony = onsets > 0 ? (double)ones / onsets : 0;

                // 最大同时发声
                var events = new List<double[]>();
                for (int k = 0; k < ns.Count; k++)
                {
                    events.Add(new double[] { ns[k].Start, 1 });
                    events.Add(new double[] { ns[k].End, -1 });
                }
                // Sweep with +1 at each start and -1 at each end. The peak running total is the
                // most notes sounding at once.
                // At the same time an end (-1) comes before a start (+1), so legato notes do not overlap.
                events.Sort(delegate (double[] a, double[] b) { int c = a[0].CompareTo(b[0]); return c != 0 ? c : a[1].CompareTo(b[1]); });
                int cur = 0, mx = 0;
                for (int k = 0; k < events.Count; k++)
                {
                    cur += (int)events[k][1];
                    if (cur > mx) mx = cur;
                }
                st.MaxSimultaneous = mx;

                // 评分
                int score = 0;
                var reason = new StringBuilder();
                // The -200 penalty puts drum tracks below any ordinary track, but Recommend can
                // still pick one if nothing else has 8 notes.
                if (st.IsDrum || NameHas(st.Name, new string[] { "drum", "perc", "鼓", "打击" }))
                { score -= 200; reason.Append("打击乐;"); }
                // The melody and solo bonuses exclude each other. The accompaniment check below is
                // separate, so a name such as "melody piano" gets both +70 and -35.
                if (NameHas(st.Name, new string[] { "melody", "vocal", "lyrics", "主旋律", "旋律", "人声", "演唱", "主音", "song" }))
                { score += 70; reason.Append("轨道名像主旋律;"); }
                else if (NameHas(st.Name, new string[] { "solo", "guide", "flute", "长笛", "violin", "小提琴", "principal", "lead", "笛" }))
                { score += 45; reason.Append("轨道名像独奏;"); }
                if (NameHas(st.Name, new string[] { "bass", "低音", "伴奏", "accomp", "chord", "和弦", "harmony", "和声", "pad", "strings", "弦乐", "piano", "钢琴" }))
                { score -= 35; reason.Append("轨道名像伴奏;"); }

                // Monophony adds 0..50 points.
                score += (int)Math.Round(st.Monophony * 50);
                if (st.Monophony > 0.9) reason.Append("几乎全单声部;");
                else if (st.Monophony < 0.5) reason.Append("多声部较多;");

                // Bands: 50 or more notes gives +15, 20..49 gives +8, 8..19 gives 0, and under 8
                // gives -40.
                if (st.NoteCount >= 50) score += 15;
                else if (st.NoteCount >= 20) score += 8;
                else if (st.NoteCount < 8) score -= 40;

                // Adds 0.4 points per semitone of average pitch above 60, clamped to -10..15. An
                // average of 72 gives 4.8, rounded to +5, and 100 gives 16, capped at 15.
                double pitchScore = (st.AvgPitch - 60) * 0.4;
                if (pitchScore > 15) pitchScore = 15;
                if (pitchScore < -10) pitchScore = -10;
                score += (int)Math.Round(pitchScore);

                if (NameHas(st.Instrument, new string[] { "flute", "violin", "sax", "lead", "recorder", "oboe", "trumpet", "长笛", "小提琴" }))
                { score += 15; reason.Append("乐器像独奏;"); }

                // Worked case: name "melody", Monophony 0.9, 60 notes, average pitch 72 gives
                // 70+45+15+5 = 135.
                st.Score = score;
                st.Reason = reason.ToString().TrimEnd(';');
                list.Add(st);
            }
            return list;
        }

        /// <summary>
        /// Orders by StartTick, then by descending pitch, so the highest note of each chord comes
        /// first. Analyze and ExtractMelody rely on this.
        /// </summary>
        public static List<MidiNote> Sorted(List<MidiNote> notes)
        {
            var l = new List<MidiNote>(notes);
            l.Sort(delegate (MidiNote a, MidiNote b)
            {
                if (a.StartTick != b.StartTick) return a.StartTick.CompareTo(b.StartTick);
                return b.Pitch.CompareTo(a.Pitch);
            });
            return l;
        }

        /// <summary>
        /// Returns the Index of the highest Score among tracks with at least 8 notes. On a tie the
        /// first one wins, and it returns -1 when no track qualifies.
        /// </summary>
        public static int Recommend(List<TrackStat> stats)
        {
            int best = -1, bestScore = int.MinValue;
            for (int i = 0; i < stats.Count; i++)
            {
                if (stats[i].NoteCount < 8) continue;
                if (stats[i].Score > bestScore) { bestScore = stats[i].Score; best = stats[i].Index; }
            }
            return best;
        }

        // ---------- 旋律提取 ----------
        // reconstructRhythm: 每个音延长到下一个音开始（保留节奏）
        // minDur: 每个音最小时长（秒）
        // foldOutOfRange: 超出 48~84 的音自动按八度折进可弹范围
        // shift: 整体移调半音
        public static List<MidiNote> ExtractMelody(MidiSong song, List<int> trackIndexes, bool reconstructRhythm,
                                                   double minDur, bool foldOutOfRange, int shift)
        {
            // Out-of-range indexes are ignored. A repeated index adds the same notes twice, and
            // the per-tick pass below collapses them back to one.
            var pool = new List<MidiNote>();
            for (int i = 0; i < trackIndexes.Count; i++)
            {
                int ti = trackIndexes[i];
                if (ti < 0 || ti >= song.Tracks.Count) continue;
                List<MidiNote> ns = song.Tracks[ti].Notes;
                for (int k = 0; k < ns.Count; k++) pool.Add(ns[k].Clone());
            }
            pool.Sort(delegate (MidiNote a, MidiNote b)
            {
                if (a.StartTick != b.StartTick) return a.StartTick.CompareTo(b.StartTick);
                return b.Pitch.CompareTo(a.Pitch);
            });

            // 每个起始时间只留最高音（主旋律）
            var mono = new List<MidiNote>();
            // The long.MinValue sentinel ensures the first note is always kept.
            long last = long.MinValue;
            for (int i = 0; i < pool.Count; i++)
            {
                // Keeps only the first note of each start tick, which is the highest across all
                // selected tracks. Notes that start at different ticks but overlap survive here
                // and are trimmed in the rhythm pass.
                if (pool[i].StartTick != last)
                {
                    mono.Add(pool[i].Clone());   // 已按高音优先排序，第一个即最高
                    last = pool[i].StartTick;
                }
            }

            // 移调
            if (shift != 0)
                for (int i = 0; i < mono.Count; i++)
                {
                    // After transposing, the pitch is wrapped by whole octaves into 0..127. For
                    // example, 120 shifted by +12 gives 132, which wraps back to 120.
                    mono[i].Pitch += shift;
                    while (mono[i].Pitch < 0) mono[i].Pitch += 12;
                    while (mono[i].Pitch > 127) mono[i].Pitch -= 12;
                }

            // 八度折叠
            if (foldOutOfRange)
                for (int i = 0; i < mono.Count; i++)
                {
                    // Moves the pitch by octaves into LOW..HIGH. For example, 30 becomes 42 and
                    // then 54, and 100 becomes 88 and then 76.
                    int p = mono[i].Pitch;
                    while (p < LOW) p += 12;
                    while (p > HIGH) p -= 12;
                    if (p < LOW) p = LOW;
                    if (p > HIGH) p = HIGH;
                    mono[i].Pitch = p;
                }

            // 节奏
            for (int i = 0; i < mono.Count; i++)
            {
                // The end is chosen in order: the original end or the next start, then clipped to
                // the next start, then stretched to minDur without passing the next start. For
                // example, a note 0.00–0.05 followed by one at 0.5 with minDur 0.1 ends at 0.1.
                MidiNote n = mono[i];
                double endT = n.End;
                if (reconstructRhythm && i + 1 < mono.Count) endT = mono[i + 1].Start;
                if (i + 1 < mono.Count && endT > mono[i + 1].Start) endT = mono[i + 1].Start; // 不重叠
                if (endT - n.Start < minDur)
                {
                    endT = n.Start + minDur;
                    if (i + 1 < mono.Count && endT > mono[i + 1].Start) endT = mono[i + 1].Start;
                }
                // If clipping leaves no length, the note gets 20 ms so it still sounds.
                if (endT <= n.Start) endT = n.Start + 0.02;
                n.End = endT;
            }
            return mono;
        }

        // 去掉长空白：把超过 gapSec 的静音段压缩为 keepSec。
        // 作用于 seconds 列表；时间整体前移，不改音高。
        public static int TrimLongGaps(List<MidiNote> ns, double gapSec, double keepSec)
        {
            if (ns == null || ns.Count == 0) return 0;
            int trimmed = 0;
            // 开头空白：从第一个音起点算
            if (ns[0].Start > gapSec)
            {
                double cut = ns[0].Start - keepSec;
                if (cut > 0)
                {
                    for (int k = 0; k < ns.Count; k++) { ns[k].Start -= cut; ns[k].End -= cut; }
                    trimmed++;
                }
            }
            for (int i = 0; i + 1 < ns.Count; i++)
            {
                double gap = ns[i + 1].Start - ns[i].End; // 音符结束 → 下一音开始的静音
                if (gap <= gapSec) continue;
                // Every later note moves back by the same cut, so the remaining gaps keep their
                // size and are checked on the shifted values.
                double cut = gap - keepSec;
                if (cut <= 0) continue;
                for (int k = i + 1; k < ns.Count; k++) { ns[k].Start -= cut; ns[k].End -= cut; }
                trimmed++;
            }
            return trimmed;
        }

        // ---------- 八度覆盖最优化 ----------
        public static OctavePlan PlanOctave(List<MidiNote> melody)
        {
            // Order matters for ties: when coverage is equal within 1e-4, only a strictly smaller
            // absolute shift replaces the current best. So +12 beats -12, and 0 beats everything.
            int[] shifts = { 0, 12, -12, 24, -24, 5, -5, 7, -7, 3, -3, 2, -2 };
            OctavePlan best = null;
            for (int i = 0; i < shifts.Length; i++)
            {
                OctavePlan p = Evaluate(melody, shifts[i]);
                if (best == null) { best = p; continue; }
                if (p.Coverage > best.Coverage + 1e-4) best = p;
                else if (Math.Abs(p.Coverage - best.Coverage) <= 1e-4 && Math.Abs(p.Shift) < Math.Abs(best.Shift)) best = p;
            }
            if (best == null) best = Evaluate(melody, 0);
            return best;
        }

        /// <summary>
        /// Reads pitches without changing the melody. An empty melody returns Coverage 0, MinPitch
        /// 127 and MaxPitch 0.
        /// </summary>
        public static OctavePlan Evaluate(List<MidiNote> melody, int shift)
        {
            var p = new OctavePlan();
            p.Shift = shift;
            p.Total = melody.Count;
            if (melody.Count == 0) return p;
            int inRange = 0;
            p.MinPitch = 127; p.MaxPitch = 0;
            for (int i = 0; i < melody.Count; i++)
            {
                int x = melody[i].Pitch + shift;
                if (x < p.MinPitch) p.MinPitch = x;
                if (x > p.MaxPitch) p.MaxPitch = x;
                if (x >= LOW && x <= HIGH) inRange++;
            }
            p.InRange = inRange;
            p.OutOfRange = melody.Count - inRange;
            p.Coverage = melody.Count > 0 ? (double)inRange / melody.Count : 0;
            return p;
        }

        // ---------- 删除选中范围内的音符 ----------
        // 删除 [a,b] 秒内的音符：
        //   - 完全落在范围内 → 整个丢弃
        //   - 与范围交叉 → 裁掉交叉部分（左侧保留 a 之前，右侧保留 b 之后并左移）
        //   - 完全在范围之后 → 整体左移 (b-a)，抹除空白
        // 返回新列表，原列表不变；removed=被删除/裁剪的音数，trimmed=被裁剪的音数
        public static List<MidiNote> DeleteRange(List<MidiNote> melody, double a, double b, out int removed, out int trimmed)
        {
            // A range of zero or negative length returns copies with both counts at 0.
            removed = 0; trimmed = 0;
            var result = new List<MidiNote>();
            if (melody == null) return result;
            double span = b - a;
            if (span <= 0)
            {
                for (int i = 0; i < melody.Count; i++) result.Add(melody[i].Clone());
                return result;
            }
            for (int i = 0; i < melody.Count; i++)
            {
                MidiNote n = melody[i];
                // A note ending exactly at a is kept whole, and one starting exactly at b is only
                // shifted.
                if (n.End <= a) { result.Add(n.Clone()); continue; }           // 完全在范围之前，原样保留
                if (n.Start >= b)                                             // 完全在范围之后，左移
                {
                    MidiNote m = n.Clone();
                    m.Start -= span; m.End -= span;
                    result.Add(m);
                    continue;
                }
                // 与范围交叉
                removed++;
                // The 1e-6 tolerances stop pieces from being made when an edge meets the range by
                // rounding, and pieces of 0.03 s or less are dropped. With range [2,4], a note 1–3
                // keeps 1–2, and a note 3–6 becomes 2–4.
                if (n.Start < a - 1e-6)
                {
                    MidiNote left = n.Clone();
                    left.End = a;
                    if (left.End - left.Start > 0.03) { result.Add(left); trimmed++; }
                }
                if (n.End > b + 1e-6)
                {
                    MidiNote right = n.Clone();
                    right.Start = b;
                    right.End = n.End;
                    // 右侧音符整体左移 span，和"没有被这段删除前的时间轴"对齐
                    right.Start -= span; right.End -= span;
                    if (right.End - right.Start > 0.03) { result.Add(right); trimmed++; }
                }
                // 完全在范围内 → 整段丢弃
            }
            // Shifted right-hand pieces can land among other notes, so the list is re-sorted by
            // Start. List.Sort is unstable, so notes with equal starts may swap.
            result.Sort(delegate (MidiNote x, MidiNote y) { return x.Start.CompareTo(y.Start); });
            return result;
        }

        /// <summary>
        /// Duration is the latest End measured from time 0, so 95.4 s shows as "1:35". Shifted
        /// pitches are clamped before naming, because Evaluate can return values outside 0..127.
        /// </summary>
        public static string Summary(List<MidiNote> melody, int shift)
        {
            if (melody.Count == 0) return "没有音符";
            OctavePlan p = Evaluate(melody, shift);
            double dur = 0;
            for (int i = 0; i < melody.Count; i++) if (melody[i].End > dur) dur = melody[i].End;
            int di = (int)Math.Round(dur);
            return string.Format("音符 {0} 个 · 时长 {1}:{2} · 音域 {3}~{4} · 三八度覆盖率 {5}%{6}",
                melody.Count, di / 60, (di % 60).ToString("00"),
                TrackStat.NoteName(Math.Max(0, Math.Min(127, p.MinPitch))),
                TrackStat.NoteName(Math.Max(0, Math.Min(127, p.MaxPitch))),
                (int)Math.Round(p.Coverage * 100),
                p.OutOfRange > 0 ? "（超范围 " + p.OutOfRange + " 个音）" : "");
        }
    }
}
