/*
 * Data holders for a parsed MIDI song: tempo change points, notes carrying both tick and second
 * positions, tracks, and the song itself. TimeAt converts ticks to seconds using Division as ticks
 * per beat. It expects Tempos sorted by tick, with SecondsAtTick already accumulated for each
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PritaTia
{
    // 一个拍速变化点（tick 要按拍速换算成秒）
    public class TempoEvent
    {
        public long Tick;               // 发生在第几个 tick
        public double Uspq;             // 从这里起，每拍几微秒
        public double SecondsAtTick;    // 对应的时间（秒）
        /// <summary>
        /// Example: 500000 microseconds per beat gives 120 BPM.
        /// </summary>
        public double Bpm { get { return 60000000.0 / Uspq; } }
    }

    // 一个音符
    public class MidiNote
    {
        public int Track;
        public int Channel;
        public int Pitch;
        public int Velocity;
        public long StartTick;
        public long EndTick;
        public double Start;            // 秒
        public double End;              // 秒

        public MidiNote Clone()
        {
            // Every field is a value type, so the copy shares nothing with the source.
            return new MidiNote
            {
                Track = Track,
                Channel = Channel,
                Pitch = Pitch,
                Velocity = Velocity,
                StartTick = StartTick,
                EndTick = EndTick,
                Start = Start,
                End = End
            };
        }
    }

    // 一条音轨
    public class MidiTrackInfo
    {
        public int Index;
        public bool IsDrum;
        public string Name = "";
        public string Instrument = "";
        public int Channel = -1;
        public List<MidiNote> Notes = new List<MidiNote>();
    }

    // 整首 MIDI
    public class MidiSong
    {
        public string Path = "";
        public int Format;
        public int Division = 480;
        public double Length;           // 秒
        public List<MidiTrackInfo> Tracks = new List<MidiTrackInfo>();
        public List<TempoEvent> Tempos = new List<TempoEvent>();
        public double BpmFirst = 120;
        public int FixedNotes;
        public int DroppedNotes;
        public bool HasTempo;

        // 把一个 tick 换算成秒（没有拍速记录时按 120 BPM）
        public double TimeAt(long tick)
        {
            // Falls back to 500000 us per beat: with Division 480, tick 960 gives 1.0 s.
            if (Tempos.Count == 0) return tick * 500000.0 / Division / 1000000.0;
            TempoEvent cur = Tempos[0];
            // Picks the last tempo at or before tick. A tick before the first entry is measured
            // from that first entry with a negative offset.
            for (int i = 0; i < Tempos.Count; i++)
            {
                if (Tempos[i].Tick > tick) break;
                cur = Tempos[i];
            }
            // Example: tempo at tick 0 with Uspq 600000 and Division 480 makes tick 480 land at
            // 0.6 s.
            return cur.SecondsAtTick + (tick - cur.Tick) * cur.Uspq / Division / 1000000.0;
        }

        public int TotalNotes()
        {
            int n = 0;
            for (int i = 0; i < Tracks.Count; i++) n += Tracks[i].Notes.Count;
            return n;
        }
    }
}
