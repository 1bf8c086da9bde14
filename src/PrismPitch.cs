/*
 * Runs the Prism Python script on one audio file and returns the MIDI file it writes. Ready only
 * checks that the script exists. Convert builds the command line from the threshold settings and
 * judges success by the exit code plus the output file.
 */
using System.Globalization;
using System.IO;

namespace PritaTia
{
    // Prism 音高模型：装在 ToolsDir\prism 里，用 Python 跑，输出 <音频名>_prism.mid
    public static class PrismPitch
    {
        public static string ModelDir { get { return Path.Combine(AppEnv.ToolsDir, "prism"); } }
        static string Script { get { return Path.Combine(ModelDir, "prism_predict.py"); } }

        public static bool Ready()
        {
            try { return File.Exists(Script); }
            catch { return false; }
        }

        // 成功返回新 .mid 的路径；失败返回 "" 并在 err 里说明
        public static string Convert(string audio, string outDir, string py, out string err)
        {
            err = "";
            string exe, pre;
            AudioMidi.Split(py, out exe, out pre);
            string mid = Path.Combine(outDir, Path.GetFileNameWithoutExtension(audio) + "_prism.mid");
            // Any earlier output is removed first, so the File.Exists check after the run can only
            // see a file that this run wrote.
            try { if (File.Exists(mid)) File.Delete(mid); } catch { }
            // Invariant culture keeps "." as the decimal separator whatever the system locale is.
            CultureInfo ic = CultureInfo.InvariantCulture;
            string args = (pre.Length > 0 ? pre + " " : "") + "\"" + Script + "\" \"" + audio + "\" \"" + mid + "\""
                + " --frame-threshold " + AppEnv.S.PrismFrameThr.ToString(ic)
                + " --onset-threshold " + AppEnv.S.PrismOnsetThr.ToString(ic)
                + " --min-frames " + AppEnv.S.PrismMinFrames.ToString(ic);
            int rc;
            // Waits up to 600000 ms, that is ten minutes.
            string o = AudioMidi.RunCapture(exe, args, 600000, out rc);
            if (rc == 0 && File.Exists(mid)) return mid;
            err = "Prism 扒谱失败（退出码 " + rc + "）：" + o.Trim() + "\n";
            return "";
        }
    }
}
