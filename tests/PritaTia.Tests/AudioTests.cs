/*
 * Checks that audio becomes a library song: each test synthesizes a WAV, passes it to
 * MainForm.AudioToLibrary, and inspects the returned status text, the ConvResult (success flag,
 * command used, MIDI path, log) and the saved project folder. These tests change process-wide
 * state such as AppEnv.S, PrismPitch.ModelDir and the library. Each one therefore clears the
 * library or restores the setting it changed in a finally block. The Prism test switches the
 * converter by copying a stub script into the model folder. The ffmpeg test points the setting at
 * a fake file and reads back the copy made in the bin folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PritaTia;
using Xunit;
using static PritaTia.Tests.AppFixture;

namespace PritaTia.Tests
{
    /// <summary>
    /// Shares the "app" collection with the other test classes, so xUnit runs none of them in
    /// parallel against the same settings and library folders.
    /// </summary>
    [Collection("app")]
    public class AudioTests
    {
        // 16-bit mono WAV: each pitch 0.4 s of sine, then 0.1 s of silence
        static string Wav(string name, params int[] pitches)
        {
            const int sr = 22050;
            List<short> s = new List<short>();
            foreach (int p in pitches)
            {
                // Standard MIDI-to-frequency formula: pitch 69 is 440 Hz and each step is one
                // semitone, so pitch 60 gives about 261.6 Hz.
                double hz = 440 * Math.Pow(2, (p - 69) / 12.0);
                // 0.4 s at 22050 Hz is 8820 samples. The envelope factor rises linearly over the
                // first 200 samples and falls over the last 200, so no tone starts or stops with a
                // jump.
                for (int i = 0; i < sr * 0.4; i++) s.Add((short)(12000 * Math.Sin(2 * Math.PI * hz * i / sr) * Math.Min(1, Math.Min(i, sr * 0.4 - i) / 200.0)));
                // 2205 zero samples of silence separate each tone from the next one.
                for (int i = 0; i < sr * 0.1; i++) s.Add(0);
            }
            string path = Path.Combine(Tmp, "audio", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts the 36 header bytes after this field plus two bytes per
                // sample. The fmt chunk that follows is 16 bytes: PCM format 1, one channel, the
                // sample rate, byte rate sr*2, block align 2 and 16 bits.
                w.Write("RIFF".ToCharArray()); w.Write(36 + s.Count * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(sr); w.Write(sr * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(s.Count * 2);
                // BinaryWriter writes little-endian, which is the byte order WAV needs.
                foreach (short v in s) w.Write(v);
            }
            return path;
        }

        /// <summary>
        /// C, E and G played three times; the tests expect all nine notes to survive cleanup and be
        /// saved in this order.
        /// </summary>
        static readonly int[] Tune = { 60, 64, 67, 60, 64, 67, 60, 64, 67 };

        [Fact]
        public void AudioBecomesALibrarySongThroughBasicPitch()
        {
            ClearLibrary();
            string wav = Wav("three tones.wav", Tune);
            ConvResult res; string dir;
            // The return value is the status text; res carries conversion details and dir receives
            // the new project folder.
            string r = MainForm.AudioToLibrary(wav, out res, out dir);
            Assert.True(res.Ok, res.Log);
            Assert.Contains("-m basic_pitch.predict", res.UsedCmd);
            // The MIDI goes to the MIDI folder, named after the WAV file with a "_basic_pitch"
            // suffix.
            Assert.Equal(Path.Combine(AppEnv.S.MidiFolder, "three tones_basic_pitch.mid"), res.MidFile);
            // The status shows the note count before and after cleanup, so 9 → 9 means no
            // synthesized tone was dropped.
            Assert.Contains("清理：9 → 9 个音", r);
            Assert.Equal(Tune, Project.LoadNotes(dir).Select(n => n.Pitch));
            Assert.Equal("three tones", Project.ReadIni(dir, "Title", ""));
            ClearLibrary();
        }

        [Fact]
        public void PrismIsUsedWhenItsModelIsInstalled()
        {
            ClearLibrary();
            // This check needs the model folder to be absent when the test starts.
            Assert.False(PrismPitch.Ready());
            Directory.CreateDirectory(PrismPitch.ModelDir);
            // The third argument, true, overwrites any script already there.
            File.Copy(Path.Combine(Top, "stubs", "prism", "prism_predict.py"), Path.Combine(PrismPitch.ModelDir, "prism_predict.py"), true);
            try
            {
                Assert.True(PrismPitch.Ready());
                ConvResult res; string dir;
                MainForm.AudioToLibrary(Wav("prism.wav", Tune), out res, out dir);
                // With the model ready, UsedCmd holds the prism label instead of a Python command
                // line.
                Assert.Equal("prism-model3", res.UsedCmd);
                Assert.EndsWith("prism_prism.mid", res.MidFile);
                Assert.Equal(Tune, Project.LoadNotes(dir).Select(n => n.Pitch));
            }
            finally { Directory.Delete(PrismPitch.ModelDir, true); ClearLibrary(); }
        }

        [Fact]
        public void AFailedConversionReportsItsLog()
        {
            string py = AppEnv.S.PythonExe;
            // A path that does not exist makes every converter attempt fail.
            AppEnv.S.PythonExe = Path.Combine(Tmp, "no-python");
            try
            {
                ConvResult res; string dir;
                string r = MainForm.AudioToLibrary(Wav("fail.wav", 60), out res, out dir);
                Assert.False(res.Ok);
                // On failure dir is empty and no project is created.
                Assert.Equal("", dir);
                Assert.StartsWith("扒谱失败", r);
                Assert.Contains("没有生成 MIDI", res.Log);
                // The log numbers each attempt and records its full command line, including "-X
                // utf8".
                Assert.Contains("尝试 1：" + AppEnv.S.PythonExe + " -X utf8 -m basic_pitch.predict", res.Log);
            }
            finally { AppEnv.S.PythonExe = py; }
        }

        [Fact]
        public void FfmpegComesFromTheSettingIntoTheBinFolder()
        {
            string fake = Path.Combine(Tmp, "ffmpeg-build");
            File.WriteAllText(fake, "not really ffmpeg");
            AppEnv.S.FfmpegPath = fake;
            try
            {
                string where;
                // While the configured file exists, FindFfmpeg returns that path unchanged.
                Assert.Equal(fake, NetAudio.FindFfmpeg("python3", out where));
                string log;
                string bin = EnvFix.FfmpegBinDir("python3", out log);
                // FfmpegBinDir copies the configured file into a bin folder under the name
                // ffmpeg.exe.
                Assert.Equal("not really ffmpeg", File.ReadAllText(Path.Combine(bin, "ffmpeg.exe")));
                AppEnv.S.FfmpegPath = fake + "-gone";
                string found = NetAudio.FindFfmpeg("python3", out where);
                // Once the configured file is gone, the result depends on the machine: either
                // plain "ffmpeg" from the search or an empty string with a not-found message.
                Assert.True(found == "ffmpeg" || (found == "" && where.StartsWith("没找到 ffmpeg")), where);
            }
            finally { AppEnv.S.FfmpegPath = ""; }
        }
    }
}
