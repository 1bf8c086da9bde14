/*
 * Turns an audio file into a MIDI file by running basic-pitch, or a configured command, as a child
 * process. RunCapture starts each process with UTF-8 and path environment set up. It collects
 * stdout and stderr through OnOut into one static buffer, which it clears at the start of every
 * call. Convert finds Python via FindPython when none is given and builds arguments from
 * ProfileArgs or RangeArgs, which read the values ApplyLevel writes into settings. It tries
 * PrismPitch first, then command templates until a new MIDI file appears, and on total failure
 * EnvProbe adds a module import report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace PritaTia
{
    public static class AudioMidi
    {
        // ---------- 外部进程执行 ----------
        private static readonly object bufLock = new object();
        /// <summary>
        /// Holds the tail of a child process's combined stdout and stderr; guarded by bufLock
        /// because the output handlers run on threads other than the caller of RunCapture.
        /// </summary>
        private static readonly StringBuilder bufOut = new StringBuilder();

        /// <summary>
        /// Returns any launch error text followed by the captured output; code gets the exit code,
        /// -9 when the process is killed after timeoutMs, or -1 when it could not be started.
        /// </summary>
        public static string RunCapture(string exe, string args, int timeoutMs, out int code)
        {
            code = -1;
            StringBuilder tmp = new StringBuilder();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                // Each environment tweak sits in its own try, so a failure in one still lets the
                // process launch with the remaining settings.
                try { psi.StandardOutputEncoding = Encoding.UTF8; } catch {}
                try { psi.StandardErrorEncoding  = Encoding.UTF8; } catch {}
                // Python 子进程统一走 UTF-8
                try
                {
                    psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                    psi.EnvironmentVariables["PYTHONUTF8"] = "1";
                }
                catch { }
                // 程序目录下有 models\ 时，指向本地预下载的权重目录
                try
                {
                    string bdir       = AppDomain.CurrentDomain.BaseDirectory;
                    string modelsDir = Path.Combine(bdir, "models");
                    // TORCH_HOME and HF_HOME are set only when the models folder exists; otherwise
                    // the child keeps whatever values it inherits.
                    if (Directory.Exists(modelsDir))
                    {
                        psi.EnvironmentVariables["TORCH_HOME"] = modelsDir;
                        psi.EnvironmentVariables["HF_HOME"]    = modelsDir;
                    }
                }
                catch { }
                // 程序自带的 bin\ 放到 PATH 最前面
                try
                {
                    string binDir    = Path.Combine(AppEnv.Root, "bin");
                    string pathVar   = Environment.GetEnvironmentVariable("PATH");
                    // The bin folder goes first with a Windows ';' separator, so tools there win
                    // over same-named ones further along PATH; a missing PATH leaves just the bin
                    // folder and a trailing ';'.
                    string prepended = binDir + ";" + (pathVar == null ? "" : pathVar);
                    psi.EnvironmentVariables["PATH"] = prepended;
                }
                catch { }
                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    p.OutputDataReceived += OnOut;
                    p.ErrorDataReceived += OnOut;
                    // Cleared right before start so the returned text belongs to this run.
                    lock (bufLock) { bufOut.Length = 0; }
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The timed wait is followed by the parameterless WaitForExit, which in .NET
                    // also waits until redirected output has been fully read, so the last lines
                    // reach the buffer before it is copied.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        // Kill can throw if the process has just exited; the -9 code still marks
                        // the timeout.
                        try { p.Kill(); } catch { }
                        code = -9;
                    }
                    else
                    {
                        p.WaitForExit();
                        code = p.ExitCode;
                    }
                }
            }
            catch (Exception ex)
            {
                tmp.Append("启动失败：").Append(ex.Message);
                code = -1;
            }
            // On a launch error the message comes first, then whatever the buffer holds; the copy
            // is taken under the lock.
            lock (bufLock) { tmp.Append(bufOut.ToString()); }
            return tmp.ToString();
        }
        /// <summary>
        /// Appends one line per event; null Data marks the end of a stream. Past 60000 characters
        /// the oldest 20000 are dropped, e.g. 60050 becomes 40050, so the most recent output is
        /// kept.
        /// </summary>
        private static void OnOut(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            lock (bufLock) { bufOut.AppendLine(e.Data); if (bufOut.Length > 60000) bufOut.Remove(0, 20000); }
        }

        // 把用户给的一整条命令（可能带引号、也可能带参数）拆成 exe + args
        public static void Split(string cmd, out string exe, out string args)
        {
            // Null or blank input gives empty exe and args. A leading quote takes the text up to
            // the next quote as exe, e.g. "C:\Py\python.exe" -X utf8 gives exe C:\Py\python.exe
            // and args -X utf8; an unclosed quote makes the whole text, stripped of quotes, the
            // exe.
            cmd = cmd == null ? "" : cmd.Trim();
            exe = "";
            args = "";
            if (cmd.Length == 0) return;
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                if (end < 0) { exe = cmd.Trim('"'); return; }
                exe = cmd.Substring(1, end - 1);
                args = cmd.Substring(end + 1).Trim();
                return;
            }
            // Unquoted commands split at the first space, so py -3 gives exe py and args -3.
            int sp = cmd.IndexOf(' ');
            if (sp < 0) { exe = cmd; return; }
            exe = cmd.Substring(0, sp);
            args = cmd.Substring(sp + 1).Trim();
        }

        // ---------- Python ----------
        public static string FindPython(out string log)
        {
            log = "";
            // Candidates are tried in this order and the first that exits with 0 and prints Python
            // 3 wins; the candidate string itself is returned, so callers pass it through Split
            // again.
            string[] probe = new string[] { "python", "py -3", "python3" };
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < probe.Length; i++)
            {
                string exe, args;
                Split(probe[i], out exe, out args);
                int code;
                // Each probe may take up to 10 seconds; stderr is part of the captured text too,
                // so the version is found on either stream.
                string outp = RunCapture(exe, (args.Length > 0 ? args + " " : "") + "--version", 10000, out code);
                // One flattened line per candidate goes into log, whether it succeeds or not.
                sb.Append(probe[i]).Append(" → 退出码 ").Append(code).Append(" · ")
                  .Append(outp.Trim().Replace("\r", " ").Replace("\n", " "))
                  .AppendLine();
                if (code == 0 && outp.IndexOf("Python 3") >= 0)
                {
                    log = sb.ToString();
                    return probe[i];
                }
            }
            log = sb.ToString();
            return "";
        }

        // basic-pitch 的 console_scripts（Windows 上就是 Scripts\basic-pitch.exe），从 python.exe 所在目录反推
        public static string FindPitchExe(string py)
        {
            try
            {
                string exe, args;
                Split(py, out exe, out args);
                // A bare command such as python has no directory, so nothing can be derived and an
                // empty string comes back.
                string dir = Path.GetDirectoryName(exe);
                if (dir == null || dir.Length == 0) return "";
                string parent = Path.GetDirectoryName(dir);
                // Looks in the Scripts subfolder, in the interpreter's own folder, and in the
                // parent's Scripts folder; the first existing file in this order is returned.
                string[] cands = new string[] {
                    Path.Combine(dir, "Scripts", "basic-pitch.exe"),
                    Path.Combine(dir, "Scripts", "basic-pitch"),
                    Path.Combine(dir, "basic-pitch.exe"),
                    Path.Combine(dir, "basic-pitch"),
                    parent == null ? "" : Path.Combine(parent, "Scripts", "basic-pitch.exe")
                };
                for (int i = 0; i < cands.Length; i++)
                {
                    if (cands[i] == null || cands[i].Length == 0) continue;
                    try { if (File.Exists(cands[i])) return cands[i]; } catch { }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Lists top-level .mid and .midi files with their paths as listed, so a found file can be
        /// opened on a case-sensitive file system. Returns an empty list if the folder is missing
        /// or unreadable.
        /// </summary>
        private static List<string> EnumerateMidiArtifacts(string outDir)
        {
            List<string> r = new List<string>();
            try
            {
                if (!Directory.Exists(outDir)) return r;
                string[] mids = Directory.GetFiles(outDir, "*.mid", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < mids.Length; i++) r.Add(mids[i]);
                // On Windows a three-letter extension pattern like *.mid also matches longer
                // extensions, so a .midi file can be listed twice; Convert only checks membership,
                // so duplicates do not change its result.
                string[] mids2 = Directory.GetFiles(outDir, "*.midi", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < mids2.Length; i++) r.Add(mids2[i]);
            }
            catch { }
            return r;
        }

        // ---------- 从一段音频里扒出基础旋律（basic-pitch）----------
        public static ConvResult Convert(string audioPath, string outDir, string pythonExe)
        {
            // Same as the four-argument overload with harmonicaOnly set to false.
            return Convert(audioPath, outDir, pythonExe, false);
        }

        // 探测 Python 当前环境里 numpy / tensorflow / onnxruntime / librosa / basic-pitch 等的导入版本，
        // 扒谱失败时附在日志里。
        public static string EnvProbe(string py, string workDir)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // The probe script is written into workDir, so that folder must be writable;
                // Convert passes its output folder here.
                AppEnv.EnsureDir(workDir);
                string probeFile = Path.Combine(workDir, "_envprobe.py");
                StringBuilder code = new StringBuilder();
                code.AppendLine("import sys");
                code.AppendLine("print('python', sys.version.split()[0])");
                code.AppendLine("print('exe', sys.executable)");
                code.AppendLine("mods = ['numpy', 'tensorflow', 'onnxruntime', 'librosa', 'soundfile', 'pretty_midi', 'basic_pitch']");
                code.AppendLine("for m in mods:");
                code.AppendLine("    try:");
                code.AppendLine("        x = __import__(m)");
                code.AppendLine("        print(m, 'OK', getattr(x, '__version__', '?'))");
                code.AppendLine("    except Exception as e:");
                code.AppendLine("        print(m, 'FAIL', type(e).__name__, str(e)[:300])");
                code.AppendLine("try:");
                code.AppendLine("    import basic_pitch as bp");
                code.AppendLine("    print('TF_PRESENT', bp.TF_PRESENT, 'ONNX_PRESENT', bp.ONNX_PRESENT, 'CT_PRESENT', bp.CT_PRESENT, 'TFLITE_PRESENT', bp.TFLITE_PRESENT)");
                code.AppendLine("except Exception as e:");
                code.AppendLine("    print('basic_pitch flags FAIL', type(e).__name__, str(e)[:300])");
                File.WriteAllText(probeFile, code.ToString(), new UTF8Encoding(false));
                string exe, args; Split(py, out exe, out args);
                int pc;
                // Runs the script with the same interpreter arguments as py and a 300000 ms limit;
                // output lines are then joined with ' ｜ ' so the whole report fits on one log
                // line.
                string op = RunCapture(exe, (args.Length > 0 ? args + " " : "") + "\"" + probeFile + "\"", 300000, out pc);
                sb.Append("环境体检（退出码 ").Append(pc).Append("）：")
                  .Append(op.Trim().Replace("\r", " ").Replace("\n", " ｜ "));
            }
            catch (Exception ex)
            {
                sb.Append("环境体检本身出错：").Append(ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Labels indexed by level 0 to 3, the range ApplyLevel accepts; the leading number is
        /// AudioOnset times 100 for that level, e.g. level 2 sets onset 0.45.
        /// </summary>
        public static readonly string[] LevelName = new string[] {
            "70 · 低（只要明显的音，碎音最少）",
            "60 · 中（默认）",
            "45 · 高（抓更多音）",
            "35 · 极高（宁多勿缺，碎音会多）"
        };

        // 扒谱灵敏度档位（0 低 / 1 中 / 2 高 / 3 极高）写进 AppEnv.S；越界时记为 -1
        public static void ApplyLevel(int level)
        {
            Settings S = AppEnv.S;
            if (S == null) return;
            // An out-of-range level only marks BpLevel as -1 and leaves every other setting as it
            // was.
            if (level < 0 || level > 3) { S.BpLevel = -1; return; }
            // Higher levels lower the onset threshold and the minimum note and segment lengths, so
            // more and shorter notes pass; MonoGateDb is 0 at every level.
            if (level == 0)      { S.AudioOnset = 0.70; S.AudioMinNoteMs = 40; S.MonoMinNoteMs = 40; S.MonoMinSegMs = 30; S.MonoGateDb = 0; }
            else if (level == 1) { S.AudioOnset = 0.60; S.AudioMinNoteMs = 40; S.MonoMinNoteMs = 30; S.MonoMinSegMs = 25; S.MonoGateDb = 0; }
            else if (level == 2) { S.AudioOnset = 0.45; S.AudioMinNoteMs = 30; S.MonoMinNoteMs = 20; S.MonoMinSegMs = 20; S.MonoGateDb = 0; }
            else                 { S.AudioOnset = 0.35; S.AudioMinNoteMs = 20; S.MonoMinNoteMs = 15; S.MonoMinSegMs = 15; S.MonoGateDb = 0; }
            // These two values are the same for every level.
            S.MonoJoinMs = 0; S.MonoMedian = 5;
            S.BpLevel = level;
            try {
                // Logging sits in a try so a logging failure cannot affect the settings already
                // written; the range shown comes from AudioLowHz and AudioHighHz, which this
                // method does not change.
                AppEnv.Log("扒谱灵敏度=" + LevelName[level]
                    + "（onset " + S.AudioOnset.ToString("0.##", CultureInfo.InvariantCulture)
                    + " · 最短音 " + S.AudioMinNoteMs + "ms · 音域 " + S.AudioLowHz + "-" + S.AudioHighHz + "Hz）");
            } catch {}
        }

        // 按文件名判断是不是人声轨，给出 onset / frame / 最短音符参数
        public static string ProfileArgs(string audioPath)
        {
            // The file name is lowercased, so Vocals.wav counts as a vocal track; names containing
            // no_vocal or no-vocal do not.
            string bn = "";
            try { bn = Path.GetFileNameWithoutExtension(audioPath == null ? "" : audioPath).ToLower(); } catch {}
            // Vocal tracks keep onset 0.55 and get frame 0.30 and minimum note 70, e.g. vocals.wav
            // yields --onset-threshold 0.55 --frame-threshold 0.3 --minimum-note-length 70; any
            // other name gets onset 0.50, frame 0.45 and minimum 46.
            double onset = 0.55, frame = 0.45;
            int minNote = 46;
            if (bn.IndexOf("vocal") >= 0 && bn.IndexOf("no_vocal") < 0 && bn.IndexOf("no-vocal") < 0)
            { minNote = 70; frame = 0.30; }
            else onset = 0.50;
            // The string starts with a space and uses invariant culture, so it can be appended
            // straight after a quoted path and always uses a dot as decimal separator.
            return " --onset-threshold " + onset.ToString("0.###", CultureInfo.InvariantCulture)
                 + " --frame-threshold "  + frame.ToString("0.###", CultureInfo.InvariantCulture)
                 + " --minimum-note-length " + minNote.ToString(CultureInfo.InvariantCulture);
        }

        public static string RangeArgs(bool filterForHarmonica)
        {
            // Without filtering, fixed thresholds are used and no frequency limits are passed.
            if (!filterForHarmonica)
            {
                return " --onset-threshold 0.35 --frame-threshold 0.2 --minimum-note-length 50";
            }
            return RangeArgs();
        }
        public static string RangeArgs()
        {
            // 音域、onset、最短音符取「扒谱设置」里的值，不合法时用默认值；帧阈值 = onset × 0.75
            int lo = AppEnv.S.AudioLowHz > 20  ? AppEnv.S.AudioLowHz  : 130;
            // lo falls back to 130 when the setting is 20 or less, and hi falls back to 1100
            // unless the setting is above lo.
            int hi = AppEnv.S.AudioHighHz > lo ? AppEnv.S.AudioHighHz : 1100;
            // Onset must lie strictly between 0.05 and 0.95, otherwise 0.6 is used; the frame
            // threshold is derived from it, e.g. 0.6 gives 0.45.
            double onset = (AppEnv.S.AudioOnset > 0.05 && AppEnv.S.AudioOnset < 0.95)
                         ? AppEnv.S.AudioOnset : 0.6;
            // A minimum note length of 0 is kept; only negative values fall back to 100.
            int minNote = AppEnv.S.AudioMinNoteMs >= 0 ? AppEnv.S.AudioMinNoteMs : 100;
            return " --minimum-frequency " + lo.ToString(CultureInfo.InvariantCulture)
                 + " --maximum-frequency " + hi.ToString(CultureInfo.InvariantCulture)
                 + " --onset-threshold " + onset.ToString("0.###", CultureInfo.InvariantCulture)
                 + " --frame-threshold " + (onset * 0.75).ToString("0.###", CultureInfo.InvariantCulture)
                 + " --minimum-note-length " + minNote.ToString(CultureInfo.InvariantCulture);
        }

        public static ConvResult Convert(string audioPath, string outDir, string pythonExe, bool harmonicaOnly)
        {
            ConvResult res = new ConvResult();
            AppEnv.EnsureDir(outDir);

            // Listing taken before any attempt; a MIDI file missing from it afterwards counts as
            // the result, whatever its name.
            List<string> before = EnumerateMidiArtifacts(outDir);

            string py = pythonExe;
            string plog = "";
            // An empty pythonExe triggers the search, and the search log is shown if nothing is
            // found.
            if (py.Length == 0) py = FindPython(out plog);
            if (py.Length == 0)
            {
                res.Log = "找不到 Python。请先安装 Python 3.11（安装时勾选 Add python.exe to PATH）。\n\n" + plog;
                return res;
            }

            // basic-pitch 的输出文件名 = 输入音频文件名 + "_basic_pitch.mid"
            string expected = Path.Combine(outDir, Path.GetFileNameWithoutExtension(audioPath) + "_basic_pitch.mid");
            // An old file at the expected path is deleted first, because the fallback check after
            // each attempt accepts that path just by its existence.
            try { if (File.Exists(expected)) File.Delete(expected); } catch { }

            string profileArgs = ProfileArgs(audioPath);

            // 不是分离出来的标准轨时，改用「扒谱设置」里的音域和阈值
            try
            {
                // Only exact stem names keep ProfileArgs; any other file uses RangeArgs(true)
                // built from the settings, e.g. vocals.wav keeps the vocal profile while
                // my_vocals.wav gets the settings-based arguments.
                string an = Path.GetFileNameWithoutExtension(audioPath == null ? "" : audioPath).ToLower();
                bool isStem =
                       an == "other"   || an == "vocals"       || an == "no_vocals"
                    || an == "drums"   || an == "bass"          || an == "guitar" || an == "piano";
                if (!isStem) profileArgs = RangeArgs(true);
            }
            catch { }

            // Extra arguments go after the profile, so they come last in every command that
            // carries {range}.
            string extraArgs = AppEnv.S.AudioExtraArgs.Trim();
            if (extraArgs.Length > 0) profileArgs = profileArgs + " " + extraArgs;

            string prismFailLog = "";
            string prismErr = "";
            string prismMid = "";
            // PrismPitch runs first when enabled and ready; a MIDI from it ends Convert at once,
            // and on failure its error text is kept for the final log.
            if (AppEnv.S.PrismPitch && PrismPitch.Ready())
            {
                prismMid = PrismPitch.Convert(audioPath, outDir, py, out prismErr);
                if (prismMid.Length > 0) { res.Ok = true; res.MidFile = prismMid; res.UsedCmd = "prism-model3"; res.Log = prismErr; return res; }
                prismFailLog = prismErr;
            }

            List<string> cmds = new List<string>();
            // A custom command gets the profile arguments at its {range} marker, or at its end
            // when it has none.
            if (AppEnv.S.AudioCmd.Trim().Length > 0)
            {
                string r = AppEnv.S.AudioCmd.Trim();
                if (r.IndexOf("{range}") >= 0) r = r.Replace("{range}", profileArgs);
                else r = r + profileArgs;
                cmds.Add(r);
            }
            else
            {
                // Default order: the basic-pitch script next to Python, then the module and the
                // PATH command, each first with the range arguments and then without, then with
                // ONNX serialization, then two python -m basic_pitch forms.
                string pitchExe = FindPitchExe(py);
                if (pitchExe.Length > 0)
                {
                    cmds.Add("\"" + pitchExe + "\" \"{outdir}\" \"{audio}\"{range}");
                    cmds.Add("\"" + pitchExe + "\" \"{outdir}\" \"{audio}\"");
                }
                cmds.Add("{python} -X utf8 -m basic_pitch.predict \"{outdir}\" \"{audio}\"{range}");
                cmds.Add("basic-pitch \"{outdir}\" \"{audio}\"{range}");
                cmds.Add("{python} -X utf8 -m basic_pitch.predict \"{outdir}\" \"{audio}\"");
                cmds.Add("basic-pitch \"{outdir}\" \"{audio}\"");

                cmds.Add("{python} -X utf8 -m basic_pitch.predict \"{outdir}\" \"{audio}\" --model-serialization onnx");
                cmds.Add("basic-pitch \"{outdir}\" \"{audio}\" --model-serialization onnx");

                cmds.Add("{python} -m basic_pitch \"{outdir}\" \"{audio}\"");
                cmds.Add("{python} -m basic_pitch \"{audio}\" -o \"{outdir}\"");
            }

            StringBuilder allLog = new StringBuilder();
            allLog.Append("Python：").Append(py).AppendLine();
            allLog.Append("预期输出：").Append(expected).AppendLine();
            string envLog = "";
            // EnsureNumpy1 runs once before all attempts, and its report goes into the log.
            EnvFix.EnsureNumpy1(py, out envLog);
            allLog.Append("环境检查：").Append(envLog).AppendLine();
            allLog.Append("扒谱方式：").Append("通用 Profile（等同 Song Master 的 the rest 轨）").Append(profileArgs).AppendLine();
            for (int i = 0; i < cmds.Count; i++)
            {
                // Placeholders are filled per attempt; {audio} and {outdir} sit inside quotes in
                // the templates, so paths with spaces stay single arguments.
                string cmd = cmds[i]
                    .Replace("{python}", py)
                    .Replace("{audio}", audioPath)
                    .Replace("{outdir}", outDir)
                    .Replace("{range}", profileArgs);
                string exe, args;
                Split(cmd, out exe, out args);
                allLog.Append("尝试 ").Append(i + 1).Append("：").Append(cmd).AppendLine();
                int code;
                // Each attempt may run for up to ten minutes.
                string outp = RunCapture(exe, args, 600000, out code);
                allLog.Append("  退出码 ").Append(code).AppendLine();
                if (outp.Trim().Length > 0) allLog.Append("  输出：").Append(outp.Trim()).AppendLine();

                // Success is judged by a new MIDI file, not by the exit code, so an attempt that
                // exits with an error but still writes a file is accepted; with several new files
                // the last in listing order is taken.
                List<string> after = EnumerateMidiArtifacts(outDir);
                string found = "";
                for (int k = 0; k < after.Count; k++) if (!before.Contains(after[k])) found = after[k];
                // If no new name shows up, the expected path still counts, e.g. when the folder
                // listing could not be read.
                if (found.Length == 0 && File.Exists(expected)) found = expected;
                if (found.Length > 0) {
                    res.Ok = true;
                    res.MidFile = found;
                    res.UsedCmd = cmd;
                    res.Log = allLog.ToString();
                    return res;
                }
            }
            // Only after every attempt fails is the environment probe run, writing its script into
            // the output folder.
            string envNote = "\n" + EnvProbe(py, outDir);

            res.Log = allLog.ToString()
                + prismFailLog
                + "\n没有生成 MIDI。"
                + envNote
                + "\n请确认已安装 basic-pitch：pip install \"basic-pitch[onnx]\"" ;
            return res;
        }
    }
}
