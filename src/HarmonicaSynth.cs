/*
 * Renders a list of notes into one mono 16-bit WAV by mixing per-pitch samples from a local
 * library, then plays that file through one shared SoundPlayer. RenderToFile adds each note's
 * sample into a float buffer at the note's start offset, scaled by velocity. Samples longer than
 * the note are cut with a short fade. It then normalizes the peak, applies Volume, and hands the
 * bytes to WriteWav. GetSample loads files on demand through ReadWav and keeps every result,
 * including misses, in a cache that is never cleared. Play and Stop share one lock around the
 * player.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PritaTia
{
    // 示范播放：用 assets\harmonica\lib 的采样库把音符渲染成一条 WAV 再播放。
    // 按音符的力度选 loud/soft 层，采样比音符长时截尾并淡出，再叠加。
    public static class HarmonicaSynth
    {
        /// <summary>
        /// Used for the output header and for every time-to-sample offset. ReadWav ignores the fmt
        /// chunk, so library samples are taken as raw 16-bit values at this rate.
        /// </summary>
        const int SR = 22050;
        /// <summary>
        /// Guards player; only Play and Stop take it.
        /// </summary>
        static readonly object sync = new object();
        static System.Media.SoundPlayer player;

        public static string LibDir
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "harmonica", "lib");
            }
        }

        /// <summary>
        /// Clamped to 0..100 inside RenderToFile, so out-of-range values just mean silence or full
        /// level.
        /// </summary>
        public static int Volume = 60;   // 试听音量（0-100）

        public static bool Available
        {
            get
            {
                // Availability rests on this one file (pitch 60, loud). Other pitches can still be
                // absent; RenderToFile counts those as misses.
                try { return File.Exists(Path.Combine(LibDir, "060_loud.wav")); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Key is "pitch_layer". A null value records a missing or unreadable file so the disk is
        /// not checked again.
        /// </summary>
        static readonly Dictionary<string, short[]> cache = new Dictionary<string, short[]>();

        // 读采样库 WAV（16-bit PCM）
        static short[] ReadWav(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 44) return new short[0];
            // Chunk walk starts at offset 12, after the RIFF header and the WAVE id.
            int pos = 12, dataOff = -1, dataLen = 0;
            while (pos + 8 <= data.Length)
            {
                int size = BitConverter.ToInt32(data, pos + 4);
                string id = ((char)data[pos]) + "" + ((char)data[pos + 1]) + "" + ((char)data[pos + 2]) + "" + ((char)data[pos + 3]);
                if (id == "data") { dataOff = pos + 8; dataLen = size; break; }
                // Chunks are padded to even length: a chunk of size 17 advances pos by 8 + 17 + 1
                // = 26.
                pos += 8 + size + (size & 1);
            }
            if (dataOff < 0) return new short[0];
            // For a truncated file, reads only the bytes actually present.
            if (dataOff + dataLen > data.Length) dataLen = data.Length - dataOff;
            // An odd trailing byte is dropped.
            int n = dataLen / 2;
            short[] s = new short[n];
            for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(data, dataOff + i * 2);
            return s;
        }

        // 取一个采样（按音高 + 力度选层；没有就用另一层顶上）
        static short[] GetSample(int pitch, string layer)
        {
            string key = pitch + "_" + layer;
            // The cache key uses the requested layer, so a fallback file found below is cached
            // under the requested layer's key.
            if (cache.ContainsKey(key)) return cache[key];
            string f = Path.Combine(LibDir, string.Format("{0:000}_{1}.wav", pitch, layer));
            if (!File.Exists(f))
            {
                // Falls back to the other velocity layer before giving up.
                string other = layer == "loud" ? "soft" : "loud";
                f = Path.Combine(LibDir, string.Format("{0:000}_{1}.wav", pitch, other));
                if (!File.Exists(f)) { cache[key] = null; return null; }
            }
            short[] s = null;
            // A read failure is cached as null like a missing file.
            try { s = ReadWav(f); } catch { s = null; }
            cache[key] = s;
            return s;
        }

        // 把一段曲目渲染成一条 WAV 文件
        public static bool RenderToFile(List<MidiNote> notes, string outPath, out string msg)
        {
            msg = "";
            if (notes == null || notes.Count == 0) { msg = "曲目里没有音符"; return false; }
            if (!Available) { msg = "找不到采样库：" + LibDir; return false; }

            // 整曲长度
            double total = 0;
            // Song length is taken from the latest note end, in seconds.
            for (int i = 0; i < notes.Count; i++) if (notes[i].End > total) total = notes[i].End;
            total += 1.5;                       // 留一点尾巴
            // Buffer gets one more second beyond the tail. Example: last note ends at 10.0 s, so
            // total = 11.5 and nS = 253575 + 22050 = 275625 samples (12.5 s).
            int nS = (int)(total * SR) + SR;
            float[] mix = new float[nS];

            int miss = 0;
            const int FADE = 551;               // ≈25ms 淡出，截短时不爆音
            for (int i = 0; i < notes.Count; i++)
            {
                MidiNote nt = notes[i];
                if (nt.Pitch < Analyzer.LOW || nt.Pitch > Analyzer.HIGH) { miss++; continue; }   // 采样库范围 C3..C6
                // Velocity 64 and above uses the loud layer. Velocity 0 lands on soft, though its
                // gain below is computed as if it were 90.
                string layer = nt.Velocity >= 64 ? "loud" : "soft";
                short[] s = GetSample(nt.Pitch, layer);
                if (s == null || s.Length == 0) { miss++; continue; }

                double dur = nt.End - nt.Start;
                // Example: a 0.5 s note needs 11025 samples. Zero or negative durations are
                // skipped without counting as a miss.
                int need = (int)(dur * SR);
                if (need <= 0) continue;
                int len = s.Length;
                bool clip = false;
                // A sample shorter than the note plays in full and is not stretched, so the note
                // only lasts as long as the sample.
                if (len > need) { len = need; clip = true; }        // 只截尾巴，起音保留

                int vel = nt.Velocity > 0 ? nt.Velocity : 90;
                // Gain runs from 0.45 to 1.0. Velocity 127 gives 1.0, velocity 64 gives about
                // 0.727, and the default 90 gives about 0.84.
                double vGain = 0.45 + 0.55 * (vel / 127.0);
                int off = (int)(nt.Start * SR);
                for (int k = 0; k < len; k++)
                {
                    double v = (s[k] / 32768.0) * vGain;
                    // The fade covers only the last FADE samples of a clipped note. f falls from
                    // 550/551 down to 1/551 at the final sample.
                    if (clip && FADE > 0 && k > len - FADE)
                    {
                        double f = (len - k) / (double)FADE;   // 1 → 0
                        if (f < 0) f = 0;
                        v *= f;
                    }
                    int idx = off + k;
                    // Samples that land outside the buffer are dropped.
                    if (idx >= 0 && idx < nS) mix[idx] += (float)v;
                }
            }

            // 归一化（留余量）
            double peak = 0;
            for (int i = 0; i < nS; i++) { double a = mix[i] < 0 ? -mix[i] : mix[i]; if (a > peak) peak = a; }
            // Scales the loudest point to 0.5 whatever the number of overlapping notes. A silent
            // buffer keeps a factor of 1.
            double norm = peak > 1e-6 ? (0.5 / peak) : 1.0;     // 峰值压到 ~0.5
            int vp = Volume < 0 ? 0 : (Volume > 100 ? 100 : Volume);
            // Example: Volume 60 puts the final peak at 0.3 of full scale.
            norm *= vp / 100.0;

            byte[] pcm = new byte[nS * 2];
            for (int i = 0; i < nS; i++)
            {
                // Clamped to the 16-bit range, then stored little-endian, low byte first.
                int v = (int)(mix[i] * norm * 32767.0);
                if (v > 32767) v = 32767; if (v < -32768) v = -32768;
                pcm[i * 2] = (byte)(v & 0xff);
                pcm[i * 2 + 1] = (byte)((v >> 8) & 0xff);
            }

            try { WriteWav(outPath, pcm, nS); }
            catch (Exception ex) { msg = "写文件失败：" + ex.Message; return false; }

            // Only range and sample misses are subtracted here; skipped zero-length notes still
            // count as rendered.
            msg = string.Format("示范渲染完成：{0} 个音（超出音域跳过 {1} 个），{2:0.0} 秒", notes.Count - miss, miss, nS / (double)SR);
            return true;
        }

        // 写 16-bit 单声道 PCM WAV
        static void WriteWav(string path, byte[] pcm, int samples)
        {
            // The RIFF size written below is 36 + bytes: 4 for WAVE, 24 for the fmt chunk and 8
            // for the data header.
            int bytes = samples * 2;
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                var w = new BinaryWriter(fs);
                w.Write((byte)'R'); w.Write((byte)'I'); w.Write((byte)'F'); w.Write((byte)'F');
                w.Write(36 + bytes);
                w.Write((byte)'W'); w.Write((byte)'A'); w.Write((byte)'V'); w.Write((byte)'E');
                w.Write((byte)'f'); w.Write((byte)'m'); w.Write((byte)'t'); w.Write((byte)' ');
                w.Write(16);
                w.Write((short)1);     // PCM
                w.Write((short)1);     // 单声道
                w.Write(SR);
                w.Write(SR * 2);       // byte rate
                w.Write((short)2);     // block align
                w.Write((short)16);    // bits
                w.Write((byte)'d'); w.Write((byte)'a'); w.Write((byte)'t'); w.Write((byte)'a');
                w.Write(bytes);
                w.Write(pcm);
                w.Flush();
            }
        }

        // 渲染并播放；用一个 SoundPlayer，播放前先停上一次
        public static bool Play(List<MidiNote> notes, out string msg)
        {
            msg = "";
            // Fixed temp name, so each call overwrites the previous render.
            string tmp = Path.Combine(Path.GetTempPath(), "dms_demo.wav");
            if (!RenderToFile(notes, tmp, out msg)) return false;
            lock (sync)
            {
                try
                {
                    // Stops any earlier playback before the player is replaced.
                    if (player != null) try { player.Stop(); } catch { }
                    player = new System.Media.SoundPlayer(tmp);
                    // Load reads the whole file synchronously; Play then returns while the sound
                    // continues.
                    player.Load();
                    player.Play();
                }
                catch (Exception ex) { msg = "播放失败：" + ex.Message; return false; }
            }
            return true;
        }

        /// <summary>
        /// Halts current playback. The player object is kept, so a later Play or Stop can call Stop
        /// on it again.
        /// </summary>
        public static void Stop()
        {
            lock (sync)
            {
                if (player != null) try { player.Stop(); } catch { }
            }
        }
    }
}
