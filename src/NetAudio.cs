/*
 * Resolves the ffmpeg command to launch: first the configured FfmpegPath if that file exists, then
 * a bare "ffmpeg" run from PATH; otherwise it returns "" and puts the reason in where.
 */
using System.IO;

namespace PritaTia
{
    // 找 ffmpeg：设置里的 FfmpegPath 优先，其次 PATH 上的 ffmpeg
    public static class NetAudio
    {
        public static string FindFfmpeg(string python, out string where)
        {
            where = "";
            string p = AppEnv.S != null && AppEnv.S.FfmpegPath != null ? AppEnv.S.FfmpegPath.Trim().Trim('"') : "";
            if (p.Length > 0 && File.Exists(p)) { where = "设置里的 ffmpeg：" + p; return p; }
            int rc;
            // An exit code of 0 from "ffmpeg -version", with a 15 s timeout, counts as found.
            string o = AudioMidi.RunCapture("ffmpeg", "-version", 15000, out rc);
            if (rc == 0) { where = "PATH 上的 ffmpeg"; return "ffmpeg"; }
            where = "没找到 ffmpeg：设置里的 FfmpegPath " + (p.Length > 0 ? "（" + p + "）不存在" : "没填") + "，PATH 上也没有（" + o.Trim() + "）";
            return "";
        }
    }
}
