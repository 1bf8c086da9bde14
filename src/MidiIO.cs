/*
 * Reads Standard MIDI Files into a MidiSong, writes note lists back out as single- or multi-track
 * files, and drives the Windows winmm MIDI output for live preview. Read checks the header, then
 * hands every MTrk chunk to ParseTrack, which pairs note-on and note-off events into raw notes
 * tagged with their track index and adds tempo events to the song. Only after every track is
 * parsed does Read build a seconds timeline from the tempo changes and convert each note's ticks
 * to seconds, so a tempo event in any track affects all tracks. The writers turn seconds back into
 * ticks at a fixed 480 per quarter note under a single tempo. MidiOut keeps one shared device
 * handle guarded by a lock, and a background thread plays a one-note-at-a-time preview that
 * StopDemo halts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PritaTia
{
    /// <summary>标准 MIDI 文件（SMF）读写 - 世界通用格式，多音轨/多音色</summary>
    public static class MidiReader
    {
        /// <summary>
        /// The 128 General MIDI program names in program order, separated by '|'; GmName splits the
        /// string on first use and caches the array in gmCache.
        /// </summary>
        private const string GM_LIST = "Acoustic Grand Piano|Bright Piano|Electric Grand Piano|Honky-tonk Piano|Electric Piano 1|Electric Piano 2|Harpsichord|Clavinet|Celesta|Glockenspiel|Music Box|Vibraphone|Marimba|Xylophone|Tubular Bells|Dulcimer|Drawbar Organ|Percussive Organ|Rock Organ|Church Organ|Reed Organ|Accordion|Harmonica|Tango Accordion|Nylon Guitar|Steel Guitar|Jazz Guitar|Clean Guitar|Muted Guitar|Overdriven Guitar|Distortion Guitar|Guitar Harmonics|Acoustic Bass|Finger Bass|Pick Bass|Fretless Bass|Slap Bass 1|Slap Bass 2|Synth Bass 1|Synth Bass 2|Violin|Viola|Cello|Contrabass|Tremolo Strings|Pizzicato Strings|Orchestral Harp|Timpani|String Ensemble 1|String Ensemble 2|Synth Strings 1|Synth Strings 2|Choir Aahs|Voice Oohs|Synth Voice|Orchestra Hit|Trumpet|Trombone|Tuba|Muted Trumpet|French Horn|Brass Section|Synth Brass 1|Synth Brass 2|Soprano Sax|Alto Sax|Tenor Sax|Baritone Sax|Oboe|English Horn|Bassoon|Clarinet|Piccolo|Flute|Recorder|Pan Flute|Blown Bottle|Shakuhachi|Whistle|Ocarina|Lead 1 square|Lead 2 sawtooth|Lead 3 calliope|Lead 4 chiff|Lead 5 charang|Lead 6 voice|Lead 7 fifths|Lead 8 bass+lead|Pad 1 new age|Pad 2 warm|Pad 3 polysynth|Pad 4 choir|Pad 5 bowed|Pad 6 metallic|Pad 7 halo|Pad 8 sweep|FX 1 rain|FX 2 soundtrack|FX 3 crystal|FX 4 atmosphere|FX 5 brightness|FX 6 goblins|FX 7 echoes|FX 8 sci-fi|Sitar|Banjo|Shamisen|Koto|Kalimba|Bagpipe|Fiddle|Shanai|Tinkle Bell|Agogo|Steel Drums|Woodblock|Taiko Drum|Melodic Tom|Synth Drum|Reverse Cymbal|Guitar Fret Noise|Breath Noise|Seashore|Bird Tweet|Telephone Ring|Helicopter|Applause|Gunshot";
        private static string[] gmCache;
        /// <summary>
        /// Big-endian 16-bit read, since SMF stores header and chunk integers most significant byte
        /// first; bytes 0x01 0xE0 give 480.
        /// </summary>
        private static int I16(byte[] d, int p) { return (d[p] << 8) | d[p + 1]; }
        /// <summary>
        /// Big-endian 32-bit read, used for chunk lengths.
        /// </summary>
        private static int I32(byte[] d, int p) { return (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]; }

        public static MidiSong Read(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            // The 14-byte minimum covers the 4-byte MThd tag, the 4-byte length and the 6 header
            // bytes read below (format, track count, division).
            if (d.Length < 14) throw new Exception("文件太小，不是 MIDI");
            if (Encoding.ASCII.GetString(d, 0, 4) != "MThd") throw new Exception("缺少 MThd 头，不是标准 MIDI 文件");
            // The stated header length is honoured rather than assumed to be 6, so the first chunk
            // is sought at 8 + hlen.
            int hlen = I32(d, 4);
            MidiSong s = new MidiSong();
            s.Path = path;
            s.Format = I16(d, 8);
            int ntrk = I16(d, 10);
            s.Division = I16(d, 12);
            // A set top bit marks SMPTE time division, which is not modelled here; it falls back
            // to 480 ticks per quarter note, as a zero division does.
            if ((s.Division & 0x8000) != 0) s.Division = 480;
            if (s.Division <= 0) s.Division = 480;
            int p = 8 + hlen;
            int trkIndex = 0;
            List<MidiNote> rawNotes = new List<MidiNote>();
            List<int> rawNoteTrack = new List<int>();
            // Scans for chunks; a position that does not begin an "MTrk" tag is stepped over one
            // byte at a time, so unknown chunks and padding are passed by scanning rather than by
            // their lengths.
            while (p + 8 <= d.Length)
            {
                if (Encoding.ASCII.GetString(d, p, 4) != "MTrk") { p++; continue; }
                int len = I32(d, p + 4);
                // A length running past the end of the file is clamped, so a truncated last track
                // is still parsed up to the last byte.
                int tend = p + 8 + len; if (tend > d.Length) tend = d.Length;
                MidiTrackInfo ti = new MidiTrackInfo();
                ti.Index = trkIndex;
                ParseTrack(d, p + 8, tend, ti, rawNotes, rawNoteTrack, s, trkIndex);
                s.Tracks.Add(ti);
                trkIndex++;
                p = tend;
            }
            // With no Set Tempo event anywhere, a single 500000 µs-per-quarter tempo (120 BPM) at
            // tick 0 is used, the SMF default.
            if (s.Tempos.Count == 0)
            {
                TempoEvent te = new TempoEvent();
                te.Tick = 0; te.Uspq = 500000; te.SecondsAtTick = 0;
                s.Tempos.Add(te);
            }
            // Tempo events arrive grouped by track, so they are sorted by tick before the
            // running-time pass.
            s.Tempos.Sort(delegate(TempoEvent a, TempoEvent b) { return a.Tick.CompareTo(b.Tick); });
            double cur = 0;
            long prev = 0;
            double prevUspq = 500000;
            // Each segment lasts tick delta × previous µs per quarter / division / 1e6 seconds.
            // Example: division 480 with 500000 µs until a change at tick 960 gives 960 × 500000 /
            // 480 / 1e6 = 1.0 s. Because prevUspq starts at 500000, time before the first tempo
            // event is counted at 120 BPM.
            for (int i = 0; i < s.Tempos.Count; i++)
            {
                TempoEvent te = s.Tempos[i];
                cur += (te.Tick - prev) * prevUspq / s.Division / 1e6;
                te.SecondsAtTick = cur;
                prev = te.Tick;
                prevUspq = te.Uspq;
            }
            s.BpmFirst = s.Tempos[0].Bpm;
            double total = 0;
            // Notes are timed only here because ParseTrack records ticks alone, and the tempo list
            // is complete only after every track is read.
            for (int i = 0; i < rawNotes.Count; i++)
            {
                MidiNote n = rawNotes[i];
                n.Track = rawNoteTrack[i];
                n.Start = s.TimeAt(n.StartTick);
                n.End = s.TimeAt(n.EndTick);
                // Sanitises each note: an end before its start is pulled up to the start, a
                // negative start is set to 0, a start beyond 7200 s is dropped, and a duration
                // over 30 s is cut to 30 s; FixedNotes and DroppedNotes count these corrections.
                if (n.End < n.Start) n.End = n.Start;
                if (n.Start < 0) { n.Start = 0; s.FixedNotes++; }
                if (n.Start > 7200) { s.DroppedNotes++; continue; }
                if (n.End - n.Start > 30) { n.End = n.Start + 30; s.FixedNotes++; }
                if (n.End > total) total = n.End;
                // Kept notes go to their own track's list; Length ends as the latest end time
                // among them, or 0 when none are kept.
                if (n.Track >= 0 && n.Track < s.Tracks.Count) s.Tracks[n.Track].Notes.Add(n);
            }
            s.Length = total;
            return s;
        }

        /// <summary>
        /// Decodes one MTrk body between p and end. Pending note-ons are held per channel and pitch
        /// in starts and vels at index channel × 128 + pitch (channel 9, pitch 36 is slot 1188), as
        /// first-in first-out queues, so overlapping notes of the same pitch close in the order
        /// they began. Each finished note goes into raw while its track index goes into rawTrack at
        /// the same position, keeping the two lists parallel for Read.
        /// </summary>
        private static void ParseTrack(byte[] d, int p, int end, MidiTrackInfo ti, List<MidiNote> raw, List<int> rawTrack, MidiSong song, int trackIndex)
        {
            long tick = 0;
            int running = 0;
            int chan = 0;
            List<int>[] starts = new List<int>[16 * 128];
            List<int>[] vels = new List<int>[16 * 128];
            for (int i = 0; i < starts.Length; i++) { starts[i] = new List<int>(); vels[i] = new List<int>(); }
            bool hasNote = false;
            while (p < end)
            {
                // The delta time is a variable-length quantity with seven bits per byte and the
                // high bit set on every byte but the last; bytes 0x81 0x48 give 200 ticks.
                int vlq = 0, b;
                do { b = d[p++]; vlq = (vlq << 7) | (b & 0x7F); }
                while ((b & 0x80) != 0 && p < end);
                tick += vlq;
                if (p >= end) break;
                int nb = d[p];
                // A status byte replaces running; chan keeps only the last channel-voice status
                // (below 0xF0), so meta and SysEx events do not break running status.
                if (nb >= 0x80) { running = nb; p++; if (nb < 0xF0) chan = nb; }
                else
                {
                    // A data byte with no earlier channel status to reuse is skipped on its own.
                    if (chan == 0) { p++; continue; }
                    running = chan;
                }
                int status = running & 0xF0;
                int cs = running & 0x0F;
                // A meta event is a type byte, a variable-length length and that many data bytes;
                // p steps over the data afterwards whatever the type.
                if (running == 0xFF)
                {
                    int type = d[p++];
                    int mlen = 0, mb;
                    do { mb = d[p++]; mlen = (mlen << 7) | (mb & 0x7F); } while ((mb & 0x80) != 0 && p < end);
                    if (type == 0x51 && mlen >= 3)
                    {
                        // Set Tempo holds microseconds per quarter note as three big-endian bytes;
                        // 0x07 0xA1 0x20 is 500000.
                        double us = (d[p] << 16) | (d[p + 1] << 8) | d[p + 2];
                        TempoEvent te = new TempoEvent();
                        te.Tick = tick; te.Uspq = us; song.Tempos.Add(te); song.HasTempo = true;
                    }
                    else if (type == 0x03) ti.Name = Encoding.UTF8.GetString(d, p, mlen).Trim();
                    else if (type == 0x04) ti.Instrument = Encoding.UTF8.GetString(d, p, mlen).Trim();
                    p += mlen;
                }
                else if (running == 0xF0 || running == 0xF7)
                {
                    // SysEx events are skipped using their variable-length length.
                    int mlen = 0, mb;
                    do { mb = d[p++]; mlen = (mlen << 7) | (mb & 0x7F); } while ((mb & 0x80) != 0 && p < end);
                    p += mlen;
                }
                else if (status == 0x90 || status == 0x80)
                {
                    int note = d[p++];
                    int vel = d[p++];
                    int key = cs * 128 + (note & 0x7F);
                    // A note-on with velocity 0 falls to the else branch and acts as a note-off,
                    // as SMF allows.
                    if (status == 0x90 && vel > 0)
                    {
                        starts[key].Add((int)tick);
                        vels[key].Add(vel);
                        // The track's channel is taken from its first sounding note-on while
                        // Channel is still negative.
                        if (ti.Channel < 0) ti.Channel = cs;
                        hasNote = true;
                    }
                    else if (starts[key].Count > 0)
                    {
                        MidiNote note2 = new MidiNote();
                        note2.Channel = cs;
                        note2.Pitch = note & 0x7F;
                        note2.Velocity = vels[key][0];
                        note2.StartTick = starts[key][0];
                        note2.EndTick = tick;
                        starts[key].RemoveAt(0);
                        vels[key].RemoveAt(0);
                        // A zero-length note is widened to one tick so that every note has a
                        // positive span.
                        if (note2.EndTick <= note2.StartTick) note2.EndTick = note2.StartTick + 1;
                        raw.Add(note2);
                        rawTrack.Add(trackIndex);
                    }
                }
                else if (status == 0xB0 || status == 0xA0 || status == 0xE0)
                {
                    // Controller, poly aftertouch and pitch bend each carry two data bytes.
                    p += 2;
                }
                else if (status == 0xC0)
                {
                    int prog = d[p];
                    // A program change sets the instrument only while the name is still empty.
                    if (ti.Instrument.Length == 0) ti.Instrument = GmName(prog);
                    p++;
                }
                else p += 1;
            }
            // Note-ons never closed in the track end at its final tick, keeping their start order
            // within each key.
            for (int k = 0; k < starts.Length; k++)
            {
                for (int x = 0; x < starts[k].Count; x++)
                {
                    MidiNote note = new MidiNote();
                    note.Channel = k / 128;
                    note.Pitch = k % 128;
                    note.Velocity = vels[k][x];
                    note.StartTick = starts[k][x];
                    note.EndTick = tick;
                    if (note.EndTick <= note.StartTick) note.EndTick = note.StartTick + 1;
                    raw.Add(note);
                    rawTrack.Add(trackIndex);
                }
            }
            if (hasNote && ti.Channel < 0) ti.Channel = 0;
            // A track counts as drums on channel 9 (the General MIDI percussion channel, counting
            // from 0) or when its name contains "drum", "perc" or "鼓", compared in lower case.
            ti.IsDrum = (ti.Channel == 9) || ContainsAny(ti.Name, "drum") || ContainsAny(ti.Name, "perc") || ContainsAny(ti.Name, "鼓");
        }

        public static string GmName(int prog)
        {
            // Programs outside 0..127 give ""; otherwise the name is looked up by zero-based
            // program number, so 0 is Acoustic Grand Piano and 22 is Harmonica.
            if (prog < 0 || prog > 127) return "";
            if (gmCache == null) gmCache = GM_LIST.Split('|');
            return (prog < gmCache.Length) ? gmCache[prog] : "";
        }
        private static bool ContainsAny(string s, string kw)
        {
            // Case-insensitive substring test via ToLower; a null string gives false.
            return s != null && s.ToLower().IndexOf(kw) >= 0;
        }

        public static void WriteMelodyOnly(string path, List<MidiNote> melody, double bpm, string title)
        {
            // Writes a format 0 file holding one track: a name, one tempo event, the notes' on and
            // off events, then end of track. Seconds become ticks at 480 per quarter: at 120 BPM
            // beatSec is 0.5, so a note starting at 1.25 s lands on 1.25 / 0.5 × 480 = 1200.
            int div = 480;
            // A BPM of 1 or less, including 0, is replaced by 120.
            double tempoBpm = (bpm <= 1) ? 120 : bpm;
            double beatSec = 60.0 / tempoBpm;
            List<byte> trk = new List<byte>();
            byte[] tname = Encoding.UTF8.GetBytes(title == null ? "melody" : title);
            WriteVar(trk, 0);
            trk.Add(0xFF); trk.Add(0x03); WriteVar(trk, tname.Length); trk.AddRange(tname);
            // Microseconds per quarter note, for example 60000000 / 120 = 500000.
            int usq = (int)Math.Round(60000000.0 / tempoBpm);
            WriteVar(trk, 0);
            trk.Add(0xFF); trk.Add(0x51); WriteVar(trk, 3);
            trk.Add((byte)((usq >> 16) & 0xFF)); trk.Add((byte)((usq >> 8) & 0xFF)); trk.Add((byte)(usq & 0xFF));
            List<long[]> ev = new List<long[]>();
            for (int i = 0; i < melody.Count; i++)
            {
                MidiNote n = melody[i];
                long on = (long)Math.Round(n.Start / beatSec * div);
                long off = (long)Math.Round(n.End / beatSec * div);
                // A note whose rounded end is not after its start gets 10 ticks.
                if (off <= on) off = on + 10;
                // Each event is {tick, kind, pitch, velocity}, with kind 1 for on and 0 for off.
                ev.Add(new long[] { on, 1, n.Pitch, n.Velocity });
                ev.Add(new long[] { off, 0, n.Pitch, 0 });
            }
            // Sorted by tick, then offs before ons, so a note ending where the next note of the
            // same pitch starts is released before it is struck again.
            ev.Sort(delegate(long[] a, long[] b)
            {
                if (a[0] != b[0]) return a[0].CompareTo(b[0]);
                return a[1].CompareTo(b[1]);
            });
            long prev = 0;
            for (int i = 0; i < ev.Count; i++)
            {
                long[] e = ev[i];
                // Deltas come from the sorted absolute ticks; WriteVar clamps any negative delta
                // to 0.
                WriteVar(trk, e[0] - prev); prev = e[0];
                // A velocity of 0 or less is written as 80, since a zero-velocity note-on means
                // note-off; note-offs use release velocity 64.
                if (e[1] == 1) { trk.Add(0x90); trk.Add((byte)e[2]); trk.Add((byte)(e[3] <= 0 ? 80 : e[3])); }
                else { trk.Add(0x80); trk.Add((byte)e[2]); trk.Add(64); }
            }
            WriteVar(trk, 0);
            trk.Add(0xFF); trk.Add(0x2F); trk.Add(0x00);
            List<byte> all = new List<byte>();
            all.AddRange(Encoding.ASCII.GetBytes("MThd"));
            // Header length 6, format 0 and one track; the division follows as two big-endian
            // bytes.
            all.AddRange(new byte[] { 0, 0, 0, 6, 0, 0, 0, 1 });
            all.Add((byte)((div >> 8) & 0xFF));
            all.Add((byte)(div & 0xFF));
            all.AddRange(Encoding.ASCII.GetBytes("MTrk"));
            int tl = trk.Count;
            // The track length is written big-endian once the events are built, because the chunk
            // length must come before its data.
            all.Add((byte)((tl >> 24) & 0xFF)); all.Add((byte)((tl >> 16) & 0xFF)); all.Add((byte)((tl >> 8) & 0xFF)); all.Add((byte)(tl & 0xFF));
            all.AddRange(trk);
            File.WriteAllBytes(path, all.ToArray());
        }

        /// <summary>多声部多音轨写出（format 1，每轨一个 MTrk，用于"仿人演奏"谱）</summary>
        public static void WriteMultiTrack(string path, List<string> titles, List<List<MidiNote>> notesList, double bpm)
        {
            // Writes a format 1 file with one MTrk per entry of notesList; the tempo goes only
            // into the first track, where format 1 keeps the tempo map, and applies to every
            // track.
            int div = 480;
            double tempoBpm = (bpm <= 1) ? 120 : bpm;
            double beatSec = 60.0 / tempoBpm;
            int usq = (int)Math.Round(60000000.0 / tempoBpm);
            // A null notesList writes a header with zero tracks.
            int nTracks = notesList == null ? 0 : notesList.Count;
            List<byte> all = new List<byte>();
            all.AddRange(Encoding.ASCII.GetBytes("MThd"));
            all.AddRange(new byte[] { 0, 0, 0, 6, 0, 1 });
            all.Add((byte)((nTracks >> 8) & 0xFF));
            all.Add((byte)(nTracks & 0xFF));
            all.Add((byte)((div >> 8) & 0xFF));
            all.Add((byte)(div & 0xFF));
            for (int tn = 0; tn < nTracks; tn++)
            {
                List<byte> trk = new List<byte>();
                // A missing or null title gets a default name built from the track index.
                string title = (titles != null && tn < titles.Count && titles[tn] != null) ? titles[tn] : ("轨" + tn);
                byte[] tname = Encoding.UTF8.GetBytes(title);
                WriteVar(trk, 0);
                trk.Add(0xFF); trk.Add(0x03); WriteVar(trk, tname.Length); trk.AddRange(tname);
                if (tn == 0)
                {
                    WriteVar(trk, 0);
                    trk.Add(0xFF); trk.Add(0x51); WriteVar(trk, 3);
                    trk.Add((byte)((usq >> 16) & 0xFF)); trk.Add((byte)((usq >> 8) & 0xFF)); trk.Add((byte)(usq & 0xFF));
                }
                List<MidiNote> notes = notesList[tn];
                List<long[]> ev = new List<long[]>();
                // A null note list still yields a track holding only its name, plus the tempo for
                // the first track.
                if (notes != null)
                {
                    for (int i = 0; i < notes.Count; i++)
                    {
                        MidiNote n = notes[i];
                        long on = (long)Math.Round(n.Start / beatSec * div);
                        long off = (long)Math.Round(n.End / beatSec * div);
                        // Unlike in WriteMelodyOnly, negative starts are clamped to tick 0 here.
                        if (on < 0) on = 0;
                        if (off <= on) off = on + 10;
                        ev.Add(new long[] { on, 1, n.Pitch, n.Velocity });
                        ev.Add(new long[] { off, 0, n.Pitch, 0 });
                    }
                }
                ev.Sort(delegate(long[] a, long[] b)
                {
                    if (a[0] != b[0]) return a[0].CompareTo(b[0]);
                    return a[1].CompareTo(b[1]);
                });
                long prev = 0;
                for (int i = 0; i < ev.Count; i++)
                {
                    long[] e = ev[i];
                    WriteVar(trk, e[0] - prev); prev = e[0];
                    if (e[1] == 1) { trk.Add(0x90); trk.Add((byte)e[2]); trk.Add((byte)(e[3] <= 0 ? 80 : e[3])); }
                    else { trk.Add(0x80); trk.Add((byte)e[2]); trk.Add(64); }
                }
                WriteVar(trk, 0);
                trk.Add(0xFF); trk.Add(0x2F); trk.Add(0x00);
                all.AddRange(Encoding.ASCII.GetBytes("MTrk"));
                int tl = trk.Count;
                all.Add((byte)((tl >> 24) & 0xFF)); all.Add((byte)((tl >> 16) & 0xFF)); all.Add((byte)((tl >> 8) & 0xFF)); all.Add((byte)(tl & 0xFF));
                all.AddRange(trk);
            }
            File.WriteAllBytes(path, all.ToArray());
        }

        /// <summary>
        /// Encodes v as an SMF variable-length quantity: 7-bit groups are collected least
        /// significant first, each group above the lowest gets the continuation bit, and they are
        /// appended in reverse. 200 gives 0x48 then 0x81, written as 0x81 0x48; 0 gives the single
        /// byte 0x00.
        /// </summary>
        private static void WriteVar(List<byte> b, long v)
        {
            if (v < 0) v = 0;
            List<byte> t = new List<byte>();
            t.Add((byte)(v & 0x7F)); v >>= 7;
            while (v > 0) { t.Add((byte)((v & 0x7F) | 0x80)); v >>= 7; }
            for (int i = t.Count - 1; i >= 0; i--) b.Add(t[i]);
        }
    }

    /// <summary>系统 MIDI 合成器输出：音色选择、音量、试听演奏</summary>
    public static class MidiOut
    {
        [DllImport("winmm.dll")] private static extern int midiOutOpen(out IntPtr h, int dev, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] private static extern int midiOutClose(IntPtr h);
        [DllImport("winmm.dll")] private static extern int midiOutShortMsg(IntPtr h, int msg);
        [DllImport("winmm.dll")] private static extern int midiOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int midiOutSetVolume(IntPtr h, int vol);

        /// <summary>
        /// The single output handle; each call that sends to it takes sync, and IntPtr.Zero means
        /// closed.
        /// </summary>
        private static IntPtr hMidi = IntPtr.Zero;
        private static readonly object sync = new object();
        /// <summary>
        /// Volume percentage 0–100, kept while the device is closed and applied when Open succeeds.
        /// </summary>
        private static int vol = 60;

        public const int PROG_PIANO = 0;
        public const int PROG_HARMONICA = 22;
        /// <summary>
        /// GM program for each timbre index, parallel to TIMBRE_NAME; indices 0 and 1 share program
        /// 22, and index 1 is the one TimbreIsSample reports as sample-based.
        /// </summary>
        private static readonly int[] TIMBRE_PROG = { 22, 22, 0,24,40,107,4,73,65,10 };
        private static readonly string[] TIMBRE_NAME = { "原音（GM 口琴）", "口琴音（采样库）", "钢琴音（GM 大钢琴）", "吉他（GM 24 尼龙弦）", "小提琴（GM 40）", "古筝（GM 107）", "电钢琴（GM 4）", "长笛（GM 73）", "中音萨克斯（GM 65）", "八音盒（GM 10）" };
        public static int TimbreCount { get { return TIMBRE_NAME.Length; } }
        public static bool TimbreIsSample(int i) { return i == 1; }
        public static string TimbreName(int i)
        {
            // An out-of-range index falls back to index 1 here and in TimbreFix, while
            // TimbreProgram falls back to PROG_HARMONICA, which is the same program.
            if (i < 0 || i >= TIMBRE_NAME.Length) return TIMBRE_NAME[1];
            return TIMBRE_NAME[i];
        }
        public static int TimbreProgram(int i)
        {
            if (i < 0 || i >= TIMBRE_PROG.Length) return PROG_HARMONICA;
            return TIMBRE_PROG[i];
        }
        public static int TimbreFix(int i) { return (i < 0 || i >= TimbreCount) ? 1 : i; }

        public static bool IsOpen { get { return hMidi != IntPtr.Zero; } }

        public static bool Open(out string msg)
        {
            msg = "";
            lock (sync)
            {
                // An already open device returns true without reopening.
                if (hMidi != IntPtr.Zero) return true;
                try
                {
                    // Device -1 is the MIDI mapper; a nonzero result or a zero handle leaves the
                    // class closed and puts the code in msg.
                    int r = midiOutOpen(out hMidi, -1, IntPtr.Zero, IntPtr.Zero, 0);
                    if (r != 0 || hMidi == IntPtr.Zero) { hMidi = IntPtr.Zero; msg = "打不开系统 MIDI 合成器（错误码 " + r + "）"; return false; }
                    ApplyVol();
                    return true;
                }
                catch (Exception ex) { msg = ex.Message; return false; }
            }
        }
        /// <summary>
        /// Scales the percentage to 16 bits and puts it in both the low (left) and high (right)
        /// words; 60 gives 60 × 65535 / 100 = 39321. Errors are swallowed.
        /// </summary>
        private static void ApplyVol() { try { int t = vol * 0xFFFF / 100 & 0xFFFF; midiOutSetVolume(hMidi, t | (t << 16)); } catch { } }
        /// <summary>
        /// The value is clamped to 0..100 before it is stored.
        /// </summary>
        public static void SetVolume(int v) { if (v < 0) v = 0; if (v > 100) v = 100; vol = v; lock (sync) { if (hMidi != IntPtr.Zero) ApplyVol(); } }
        /// <summary>
        /// A short message packs status and channel in the low byte, the first data byte in the
        /// next and the second data byte in the third; program 22 on channel 0 is 0x16C0.
        /// </summary>
        public static void Program(int ch, int prog) { lock (sync) { if (hMidi != IntPtr.Zero) midiOutShortMsg(hMidi, 0xC0 | (ch & 15) | ((prog & 127) << 8)); } }
        public static void NoteOn(int ch, int pitch, int vel)
        {
            // Pitch and velocity are clamped rather than rejected, and velocity is at least 1 so
            // the message is never read as a note-off; channel 0, pitch 60, velocity 100 packs to
            // 0x643C90.
            if (pitch < 0) pitch = 0;
            if (pitch > 127) pitch = 127;
            if (vel < 1) vel = 1;
            if (vel > 127) vel = 127;
            lock (sync) { if (hMidi != IntPtr.Zero) midiOutShortMsg(hMidi, 0x90 | (ch & 15) | (pitch << 8) | (vel << 16)); }
        }
        public static void NoteOff(int ch, int pitch)
        {
            // Unlike NoteOn, an out-of-range pitch sends nothing.
            if (pitch < 0 || pitch > 127) return;
            lock (sync) { if (hMidi != IntPtr.Zero) midiOutShortMsg(hMidi, 0x80 | (ch & 15) | (pitch << 8)); }
        }
        public static void AllOff()
        {
            lock (sync)
            {
                if (hMidi == IntPtr.Zero) return;
                // Sends a note-off for each of the 16 channels × 128 keys, 2048 messages, under
                // one lock.
                for (int ch = 0; ch < 16; ch++)
                    for (int k = 0; k < 128; k++) midiOutShortMsg(hMidi, 0x80 | ch | (k << 8));
            }
        }

        private static Thread demoThread;
        /// <summary>
        /// Volatile so that the demo thread sees StopDemo's flag without locking.
        /// </summary>
        private static volatile bool demoStop;

        public static bool PlayDemo(List<MidiNote> notes, int program, out string msg)
        {
            msg = "";
            if (notes == null || notes.Count == 0) { msg = "曲目里没有音符"; return false; }
            if (!Open(out msg)) return false;
            // Stops and silences any running preview, waits up to 500 ms for its thread, clears
            // the flag, sets the program on channel 0 and then starts a new background thread.
            StopDemo();
            Thread old = demoThread;
            if (old != null && old.IsAlive) old.Join(500);
            demoStop = false;
            Program(0, program);
            Thread t = new Thread(delegate() { DemoRun(notes); });
            t.IsBackground = true;
            t.Priority = ThreadPriority.AboveNormal;
            t.Start();
            demoThread = t;
            return true;
        }
        public static void StopDemo()
        {
            demoStop = true;
            try { AllOff(); } catch { }
        }
        public static double DemoTotal(List<MidiNote> notes)
        {
            double t = 0;
            // The latest end time of the notes; 0 for a null or empty list.
            if (notes != null) for (int i = 0; i < notes.Count; i++) if (notes[i].End > t) t = notes[i].End;
            return t;
        }
        /// <summary>
        /// Plays the notes in list order on channel 0, one at a time: it waits on a Stopwatch in 1
        /// ms sleeps until each start, releases the previous pitch, strikes the new one and holds
        /// it until its end. A note whose start has already passed sounds at once, notes with no
        /// length are skipped, velocity 0 plays at 90, and exceptions end the run silently.
        /// </summary>
        private static void DemoRun(List<MidiNote> notes)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                int curPitch = -1;
                for (int i = 0; i < notes.Count; i++)
                {
                    if (demoStop) break;
                    MidiNote n = notes[i];
                    double on = n.Start;
                    double off = n.End;
                    if (off <= on) continue;
                    while (sw.Elapsed.TotalSeconds < on) { if (demoStop) break; Thread.Sleep(1); }
                    if (demoStop) break;
                    if (curPitch >= 0) NoteOff(0, curPitch);
                    NoteOn(0, n.Pitch, n.Velocity > 0 ? n.Velocity : 90);
                    curPitch = n.Pitch;
                    while (sw.Elapsed.TotalSeconds < off) { if (demoStop) break; Thread.Sleep(1); }
                }
                // Releases the last note and silences everything, whether the list finished or a
                // stop was seen.
                if (curPitch >= 0) NoteOff(0, curPitch);
                AllOff();
            }
            catch { }
        }
        public static void Close()
        {
            // Silences, resets and closes the device, then clears the handle so Open can open it
            // again; errors while closing are ignored.
            lock (sync)
            {
                if (hMidi == IntPtr.Zero) return;
                try { AllOff(); midiOutReset(hMidi); midiOutClose(hMidi); } catch { }
                hMidi = IntPtr.Zero;
            }
        }
    }

    /// <summary>导入视频或网址音频的结果</summary>
    public class NetAudioResult
    {
        /// <summary>
        /// Plain result holder: every field is public, and its string fields start as empty strings
        /// rather than null.
        /// </summary>
        public bool Ok;
        public bool NeedCookies;
        public int ShortResult;
        public string Title = "";
        public string Media = "";
        public string Wav = "";
        public string UsedCookiePlan = "";
        public string Log = "";
        public NetAudioResult() { }
    }
}
