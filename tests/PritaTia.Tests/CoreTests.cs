/*
 * Checks the parts that work without the cloud: settings migration and library merge in
 * AppEnv.Init, MIDI round trips, melody extraction and octave planning, gap trimming and note
 * cleaning, key layouts, harmonica score parsing, project files, and the small stores kept under
 * AppEnv.Root. Many of these touch static state or shared files, so tests restore them in finally
 * blocks or toggle entries back. The lock tests reset private fields through reflection so the
 * next call reads from disk. The helpers N, Seq, Track and Midi come from the static AppFixture
 * import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PritaTia;
using Xunit;
using static PritaTia.Tests.AppFixture;

namespace PritaTia.Tests
{
    /// <summary>
    /// Shares the "app" collection, so these tests never run in parallel with the other classes
    /// that touch the same settings and files.
    /// </summary>
    [Collection("app")]
    public class CoreTests
    {
        [Fact]
        public void InitMigratesOldSettingsAndMergesAnUnpinnedLibrary()
        {
            string old = Path.Combine(Tmp, "oldlib");
            Project.Save(Path.Combine(old, "Old Song"), Seq(60, 62), "Old Song", 120, "", 0);
            string keep = File.ReadAllText(AppEnv.SettingsPath);
            // Setting CfgVer=1 makes Init run every migration step on the appended keys. The
            // LibraryDir line points at the old library, so Init can merge it.
            File.WriteAllText(AppEnv.SettingsPath, keep.Replace("CfgVer=6", "CfgVer=1") + "LibraryDir=" + old + "\nCleanMergeGap=16\nPrismFrameThr=0.15\nCleanPreset=9\n");
            try
            {
                AppEnv.Init();
                Settings s = AppEnv.S;
                Assert.Equal(6, s.CfgVer);
                Assert.Equal("off", s.MonoMode);
                Assert.Equal(-1, s.CleanMergeGap);      // v4 set 16, v5 turned it back off
                // The old frame threshold of 0.15 is replaced by 0.3 during migration.
                Assert.Equal(0.3, s.PrismFrameThr);
                // The old song is copied into the current library; LibraryDir does not switch to
                // the old folder, and the old copy stays where it was.
                Assert.True(File.Exists(Path.Combine(AppEnv.LibraryDir, "Old Song", "song.ini")));
                Assert.NotEqual(old, AppEnv.LibraryDir);
                Assert.True(File.Exists(Path.Combine(old, "Old Song", "notes.csv")));   // source untouched
                // The migrated settings are written back with the new CfgVer.
                Assert.Contains("CfgVer=6", File.ReadAllText(AppEnv.SettingsPath));
            }
            finally { File.WriteAllText(AppEnv.SettingsPath, keep); AppEnv.Init(); ClearLibrary(); }
        }

        [Fact]
        public void MidiWriteAndReadRoundTrip()
        {
            string p = Path.Combine(Tmp, "rt.mid");
            // N takes start, end, pitch and velocity; the file is written at 90 BPM with the track
            // name "rt".
            MidiReader.WriteMelodyOnly(p, new List<MidiNote> { N(0, 0.5, 60, 100), N(0.5, 1.25, 67, 70) }, 90, "rt");
            MidiSong s = MidiReader.Read(p);
            Assert.Equal(90, s.BpmFirst, 1);
            MidiNote[] ns = s.Tracks[0].Notes.OrderBy(n => n.Start).ToArray();
            Assert.Equal(new[] { 60, 67 }, ns.Select(n => n.Pitch));
            Assert.Equal(new[] { 100, 70 }, ns.Select(n => n.Velocity));
            // 1.25 s must survive the conversion to ticks and back to three decimals.
            Assert.Equal(1.25, ns[1].End, 3);
            Assert.Equal("rt", s.Tracks[0].Name);
        }

        [Fact]
        public void ReadRejectsAFileThatIsNotMidi()
        {
            string p = Path.Combine(Tmp, "bad.mid");
            File.WriteAllText(p, "this is not a midi file at all");
            // Assert.Throws needs the exact type System.Exception; a subclass would fail this
            // test.
            Assert.Throws<System.Exception>(() => MidiReader.Read(p));
        }

        [Fact]
        public void AnalyzerPicksTheMelodyTrackAndPlansTheOctave()
        {
            List<MidiNote> chords = new List<MidiNote>();
            // Ten two-note chords (40 and 43), one every 0.5 s, each 0.4 s long.
            for (int i = 0; i < 10; i++) { chords.Add(N(i * 0.5, i * 0.5 + 0.4, 40)); chords.Add(N(i * 0.5, i * 0.5 + 0.4, 43)); }
            // Track 2 repeats pitch 35 only, which the analyzer must flag as drums; Recommend must
            // then choose the melody track at index 1.
            string p = Midi(Path.Combine(Tmp, "an.mid"), Track("Piano", chords), Track("Melody", Seq(36, 38, 40, 41, 43, 45, 47, 48, 50)),
                Track("Drums", Seq(35, 35, 35, 35, 35, 35, 35, 35, 35)));
            MidiSong song = MidiReader.Read(p);
            List<TrackStat> st = Analyzer.Analyze(song);
            Assert.True(st[2].IsDrum);
            Assert.Equal(1, Analyzer.Recommend(st));
            // Merging tracks 0 and 1 without folding or rhythm fixing gives ten notes.
            List<MidiNote> raw = Analyzer.ExtractMelody(song, new List<int> { 0, 1 }, false, 0, false, 0);
            Assert.Equal(10, raw.Count);                      // one note per onset: the highest
            Assert.Equal(43, raw[9].Pitch);
            OctavePlan plan = Analyzer.PlanOctave(Analyzer.ExtractMelody(song, new List<int> { 1 }, false, 0, false, 0));
            // A shift of 12 moves the melody up one octave, with all notes then in range (coverage
            // 1.0).
            Assert.Equal(12, plan.Shift);
            Assert.Equal(1.0, plan.Coverage);
            // Turning on the first and fifth arguments folds every note into LOW..HIGH and closes
            // the gaps between notes.
            List<MidiNote> folded = Analyzer.ExtractMelody(song, new List<int> { 1 }, true, 0, true, 0);
            Assert.All(folded, n => Assert.InRange(n.Pitch, Analyzer.LOW, Analyzer.HIGH));
            Assert.Equal(folded[1].Start, folded[0].End, 6);  // rhythm reconstruction fills the gap
        }

        [Fact]
        public void TrimLongGapsShortensSilence()
        {
            List<MidiNote> ns = new List<MidiNote> { N(10, 10.5, 60), N(20, 20.5, 62) };
            // The first note moves from 10 to 1.0. The second goes from 20 to 2.5, one second
            // after the first note's end at 1.5. So both the leading silence and the 9.5 s gap end
            // up 1 s long, and both notes count as moved.
            Assert.Equal(2, Analyzer.TrimLongGaps(ns, 3, 1));
            Assert.Equal(1.0, ns[0].Start, 6);
            Assert.Equal(2.5, ns[1].Start, 6);
        }

        [Fact]
        public void NoteCleanFollowsTheSettingsPreset()
        {
            Settings s = new Settings();
            // The inputs are a normal note, a weak note (velocity 40), a 30 ms note and another
            // normal note.
            List<MidiNote> input = new List<MidiNote> { N(0, 0.5, 60, 100), N(0.5, 1.0, 62, 40), N(1.0, 1.03, 64, 100), N(1.5, 2, 65, 90) };
            CleanStat st;
            s.CleanPreset = 0;
            // Preset 0 keeps all four notes and reports cleaning as off.
            Assert.Equal(4, NoteClean.Process(input, s.BuildCleanCfg(), out st).Count);
            Assert.StartsWith("清理已关闭", st.Text());
            s.CleanPreset = 1;
            List<MidiNote> std = NoteClean.Process(input, s.BuildCleanCfg(), out st);
            // Preset 1 drops only the weak note. It keeps the 30 ms note but stretches its end
            // towards the next note.
            Assert.Equal(new[] { 60, 64, 65 }, std.Select(n => n.Pitch));
            Assert.Equal(1, st.RemovedWeak);
            Assert.True(std[1].End > 1.03);                   // tail filled towards the next note
            // A custom preset with CleanVel=30 and CleanMinDur=100 inverts the result: velocity 40
            // now passes, but the 30 ms note is cut.
            File.WriteAllText(Path.Combine(Tmp, "custom.ini"), "CleanPreset=5\nCleanVel=30\nCleanMinDur=100\n");
            Settings c = Settings.Load(Path.Combine(Tmp, "custom.ini"));
            Assert.Equal(5, c.CleanPreset);
            List<MidiNote> cus = NoteClean.Process(input, c.BuildCleanCfg(), out st);
            Assert.Equal(new[] { 60, 62, 65 }, cus.Select(n => n.Pitch));
            Assert.Equal(1, st.RemovedShort);
        }

        [Fact]
        public void NoteCleanApplyToCleansEveryTrackOfASong()
        {
            MidiSong song = new MidiSong();
            // The velocity-20 note in track 0 is the only one preset 1 drops, so 3 raw notes
            // become 2 kept.
            song.Tracks.Add(new MidiTrackInfo { Notes = new List<MidiNote> { N(0, 1, 60, 20), N(1, 2, 62, 100) } });
            song.Tracks.Add(new MidiTrackInfo { Notes = new List<MidiNote> { N(0, 3, 70, 100) } });
            CleanStat st = NoteClean.ApplyTo(song, NoteClean.Preset(1));
            Assert.Equal(3, st.Raw);
            Assert.Equal(2, st.Kept);
            Assert.Single(song.Tracks[0].Notes);
            // The song length is taken again after cleaning, from the longest note end of 3 s.
            Assert.Equal(3, song.Length, 6);
        }

        [Fact]
        public void KeyMapResolvesPitchesAndLoadsLayouts()
        {
            int k, o; bool sh;
            // Resolve gives a key index, an octave and a shift flag; pitches 47 and 85 are outside
            // what the layout can play.
            Assert.True(KeyMap.Resolve(49, out k, out o, out sh));
            Assert.Equal(new object[] { 0, 1, true }, new object[] { k, o, sh });
            Assert.True(KeyMap.Resolve(84, out k, out o, out sh));
            Assert.Equal(new object[] { 7, 2, false }, new object[] { k, o, sh });
            Assert.True(KeyMap.Resolve(71, out k, out o, out sh));
            Assert.Equal(new object[] { 6, 0, false }, new object[] { k, o, sh });
            Assert.False(KeyMap.Resolve(47, out k, out o, out sh));
            Assert.False(KeyMap.Resolve(85, out k, out o, out sh));
            Assert.Equal("左键+中键+Z", KeyMap.Describe(49));
            try
            {
                // "asdf" loads the layout ASDFGHJK, with the A key at index 0.
                KeyMap.LoadFrom("asdf");
                Assert.Equal((int)'A', KeyMap.KEYS_VK[0]);
                Assert.Equal("ASDFGHJK", KeyMap.CurrentSpec);
                // Keys may be separated by spaces, and "space" maps to key code 32.
                KeyMap.LoadFrom("Q W E R T Y U space");
                Assert.Equal(32, KeyMap.KEYS_VK[7]);
                KeyMap.LoadFrom("AB");                        // not eight keys: layout stays
                KeyMap.LoadFrom("QWERTYU§");                  // an unknown key: layout stays
                Assert.Equal(32, KeyMap.KEYS_VK[7]);
            }
            finally { KeyMap.LoadFrom(""); }
            Assert.Equal(188, KeyMap.KEYS_VK[7]);
        }

        [Fact]
        public void HarmonicaScoreLoadsBothFormats()
        {
            string simple = Path.Combine(Tmp, "simple.txt");
            // Digits are keys counted from 1, "-" holds the previous note, b, # and ^ are
            // modifiers, and 0 is a rest.
            File.WriteAllText(simple, "TITLE=小星星\nBPM=120\n1 1 5 - | b3 #4 ^b#2 0 8\n");
            List<HNote> ns; string title; double bpm;
            HarmonicaScore.Load(simple, out ns, out title, out bpm);
            Assert.Equal("小星星", title);
            Assert.Equal(120, bpm);
            // Key numbers count from 0 here, so the digits 1, 5 and 8 become 0, 4 and 7.
            Assert.Equal(new[] { 0, 0, 4, 2, 3, 1, 7 }, ns.Select(n => n.Key));
            Assert.Equal(new[] { 0, 0, 0, EditorForm.ModDown, EditorForm.ModHalf, EditorForm.ModDownHalf, 0 }, ns.Select(n => n.Mod));
            // At 120 BPM a beat is 0.5 s, so "5 -" lasts 1.0 s.
            Assert.Equal(1.0, ns[2].Dur, 6);                   // "5 -" holds two beats
            Assert.True(ns[2].Hold);
            // 1, 1, the held 5, b3, #4, ^b#2 and the rest add up to 0.5+0.5+1+0.5+0.5+0.5+0.5 =
            // 4.0 s, so 8 starts at 4.0.
            Assert.Equal(4.0, ns[6].Start, 6);                 // after the rest
            string measures = Path.Combine(Tmp, "measures.txt");
            // Measure format: the title follows the dash in the BPM line, 键位 lists the keys with
            // modifier suffixes, and 节奏 gives note values where 4 is a beat and 8 half a beat.
            File.WriteAllText(measures, "BPM 60 — 欢乐颂\n小节 1(3/4)\n简谱 3 3 4\n键位 3 3+ 4#\n节奏 4 8 8\n小节 2(4/4)\n键位 5-\n节奏 2\n");
            HarmonicaScore.Load(measures, out ns, out title, out bpm);
            Assert.Equal("欢乐颂", title);
            Assert.Equal(60, bpm);
            // At 60 BPM the 4, 8, 8 rhythm starts notes at 0, 1 and 1.5. The 3/4 measure ends at
            // 3.0, where the half note starts and lasts 2.0.
            Assert.Equal(new[] { 0.0, 1.0, 1.5, 3.0 }, ns.Select(n => n.Start));
            Assert.Equal(new[] { 0, EditorForm.ModUp, EditorForm.ModHalf, EditorForm.ModDown }, ns.Select(n => n.Mod));
            Assert.Equal(2.0, ns[3].Dur, 6);
        }

        [Fact]
        public void ProjectSavesLoadsAndMigratesVelocity()
        {
            string dir = Path.Combine(Tmp, "proj", "歌");
            // The colon in the title becomes "_" in the MIDI file name, and the note count and
            // length (with three decimals) go into the ini file.
            Project.Save(dir, new List<MidiNote> { N(0, 0.5, 60, 101), N(0.5, 1.5, 64, 0) }, "歌:名", 100, "src.mid", 2);
            Assert.True(File.Exists(Path.Combine(dir, "歌_名.mid")));
            Assert.Equal("2", Project.ReadIni(dir, "Notes", ""));
            Assert.Equal("1.500", Project.ReadIni(dir, "Length", ""));
            List<MidiNote> back = Project.LoadNotes(dir);
            // A velocity of 0 is saved as 80 in the MIDI but loads from notes.csv as 90.
            Assert.Equal(new[] { 101, 90 }, back.Select(n => n.Velocity));
            // an old three-column notes.csv gets its velocities back from the song's MIDI
            File.WriteAllText(Path.Combine(dir, "notes.csv"), "0.000,0.500,60\n0.500,1.500,64\n");
            // Renames the MIDI to the name melody_only.mid; MigrateMidiName must bring back the
            // title-based name.
            File.Move(Path.Combine(dir, "歌_名.mid"), Path.Combine(dir, "melody_only.mid"));
            Project.MigrateMidiName(dir, "歌:名");
            Assert.True(File.Exists(Path.Combine(dir, "歌_名.mid")));
            Project.MigrateVelocity(dir, "歌:名");
            Assert.Equal(new[] { 101, 80 }, Project.LoadNotes(dir).Select(n => n.Velocity));   // 0 was written as 80
        }

        [Fact]
        public void SongSpeedIsClampedAndPersisted()
        {
            SongSpeed.Remember("speed-a", 5);
            // 5 is clamped to 2.0, and 0.756 is stored rounded to two decimals as 0.76.
            SongSpeed.Remember("speed-b", 0.756);
            double v;
            Assert.True(SongSpeed.TryGet("speed-a", out v));
            Assert.Equal(2.0, v);
            Assert.False(SongSpeed.TryGet("speed-none", out v));
            string file = File.ReadAllText(Path.Combine(AppEnv.Root, "song_speed.ini"));
            Assert.Contains("speed-a|2.00", file);
            Assert.Contains("speed-b|0.76", file);

            // a file another program holds at start-up is not overwritten with only the new speed
            FieldInfo map = typeof(SongSpeed).GetField("map", BindingFlags.NonPublic | BindingFlags.Static);
            // Clearing the private map makes the next call reload. The exclusive lock then makes
            // that load fail, so TryGet finds nothing.
            map.SetValue(null, null);
            using (new FileStream(Path.Combine(AppEnv.Root, "song_speed.ini"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(SongSpeed.TryGet("speed-a", out v));
            // A save after a failed read must not replace the file with only the new entry; the
            // earlier speed-a line is still there.
            SongSpeed.Remember("speed-c", 1.5);
            Assert.Contains("speed-a|2.00", File.ReadAllText(Path.Combine(AppEnv.Root, "song_speed.ini")));
            map.SetValue(null, null);
            // Resets the private unreadable flag so later tests read the file normally.
            typeof(SongSpeed).GetField("unreadable", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void GroupsAndMarksPersistToTheirFiles()
        {
            // Renaming a group moves its members with it, and the song key lookup ignores case.
            LibraryGroups.SetGroup("song-x", "练习");
            LibraryGroups.SetGroup("midi:y.mid", "练习");
            LibraryGroups.Rename("练习", "考级");
            Assert.Equal("考级", LibraryGroups.GroupOf("SONG-X"));
            LibraryGroups.SetCollapsed("考级", true);
            // The ini file keeps one G= line per group, S= for song|group and C= for each
            // collapsed group.
            string ini = File.ReadAllText(Path.Combine(AppEnv.Root, "library_groups.ini"));
            Assert.Contains("G=考级", ini);
            Assert.Contains("S=midi:y.mid|考级", ini);
            Assert.Contains("C=考级", ini);
            // Deleting a group ungroups its songs and clears its collapsed flag.
            LibraryGroups.Delete("考级");
            Assert.Equal("", LibraryGroups.GroupOf("song-x"));
            Assert.False(LibraryGroups.IsCollapsed("考级"));
            LibraryGroups.AcceptGroup("未分组");                 // the ungrouped bucket's name is refused
            Assert.False(LibraryGroups.Has("未分组"));
            // a group file another program holds for a moment is read again, not saved over
            string gf = Path.Combine(AppEnv.Root, "library_groups.ini");
            File.WriteAllText(gf, "G=甲\nS=song-z|甲\n");
            File.SetLastWriteTimeUtc(gf, DateTime.UtcNow.AddMinutes(-5));
            // While another handle locks the file, Groups returns nothing.
            using (new FileStream(gf, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Empty(LibraryGroups.Groups());
            // The following write reloads the file instead of saving over it, so the group read
            // from the file survives.
            LibraryGroups.SetGroup("song-x", "乙");
            Assert.Equal("甲", LibraryGroups.GroupOf("song-z"));
            Assert.Contains("S=song-z|甲", File.ReadAllText(gf));
            LibraryGroups.Delete("甲"); LibraryGroups.Delete("乙");

            // Each toggle returns the new state; an empty name is refused. Entries are stored as
            // tab-separated lines with f or w in front.
            Assert.True(SongMarks.ToggleFav("星"));
            Assert.True(SongMarks.ToggleWish("月"));
            Assert.False(SongMarks.ToggleFav(""));
            string marks = File.ReadAllText(Path.Combine(AppEnv.Root, "marks.txt"));
            Assert.Contains("f\t星", marks);
            Assert.Contains("w\t月", marks);
            Assert.False(SongMarks.ToggleFav("星"));
            Assert.False(SongMarks.IsFav("星"));
            // Toggled back so the marks file ends as it started.
            SongMarks.ToggleWish("月");
        }

        [Fact]
        public void CloudBlockWordsAndVersionCompare()
        {
            // Spaces and punctuation between the words do not stop a match.
            Assert.Equal("魔法科高中的劣等生", Cloud.HitBlockWord("魔法科高中的 - 劣等生 OP"));
            Assert.Equal("taliban", Cloud.HitBlockWord("The Taliban song"));
            Assert.Equal("", Cloud.HitBlockWord("talibans"));   // English words match on word boundaries
            Assert.Equal("", Cloud.HitBlockWord("小星星"));
            // Versions are compared number by number, so 10 beats 9, and missing parts count as 0.
            Assert.Equal(1, Cloud.CompareVer("1.10", "1.9"));
            Assert.Equal(0, Cloud.CompareVer("1.0", "1.0.0"));
            Assert.Equal(-1, Cloud.CompareVer("0.9.9", "1"));
        }
    }
}
