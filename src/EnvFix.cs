/*
 * Prepares the Python tool environment. FfmpegBinDir finds ffmpeg through NetAudio.FindFfmpeg and,
 * unless it is already callable by name, copies it as ffmpeg.exe into a bin folder under
 * AppEnv.Root. Once ffmpeg is found, it caches that folder for CachedBinDir. EnsureNumpy1 runs the
 * chosen Python to read package versions and test pkg_resources, then pip-installs pinned versions
 * only for the packages whose checks fail. Both methods report through an out log instead of
 * throwing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace PritaTia
{
    // 环境自愈：在程序目录的 bin 下放一份 ffmpeg 命令副本（audio-separator 只认命令叫 ffmpeg）+ numpy 修复
    public static class EnvFix
    {
        static string cachedBinDir = "";
        /// <summary>
        /// Set before the check runs, so the work happens once per process; later calls return true
        /// with an empty log even after a failed first attempt.
        /// </summary>
        static bool numpyChecked;

        // 返回 ffmpeg 副本所在目录（bin）；没找到 ffmpeg 时 log 里是说明
        public static string FfmpegBinDir(string python, out string log)
        {
            log = "";
            // This folder is returned on every exit, failures included; only log and cachedBinDir
            // show whether ffmpeg is really there.
            string dir = Path.Combine(AppEnv.Root, "bin");
            try
            {
                AppEnv.EnsureDir(dir);
                string exe = Path.Combine(dir, "ffmpeg.exe");
                string where;
                string found = NetAudio.FindFfmpeg(python, out where);
                if (found.Length == 0) { log = where; return dir; }       // 没找到 ffmpeg —— where 里是说明
                if (found == "ffmpeg") { log = "PATH 上已有 ffmpeg，无需副本"; cachedBinDir = dir; return dir; }
                string src = found.Trim().Trim('"');
                bool need = true;
                // Equal sizes count as an up-to-date copy, so the overwrite is skipped; an error
                // while comparing leaves need true.
                try { if (File.Exists(exe) && File.Exists(src) && new FileInfo(exe).Length == new FileInfo(src).Length) need = false; } catch { }
                if (need && File.Exists(src)) { File.Copy(src, exe, true); log = "已生成 ffmpeg 命令副本（给 audio-separator 这类工具用）"; }
                else log = "ffmpeg 命令副本已存在";
                cachedBinDir = dir;
                return dir;
            }
            catch (Exception ex) { log = "建立 ffmpeg 副本失败：" + ex.Message; return dir; }
        }
        public static string CachedBinDir { get { return cachedBinDir; } }

        // 从版本输出里抠出包版本
        static string PickVer(string outp, string key)
        {
            // E.g. the output line "NUMPYVER 1.26.4" gives "1.26.4"; null output or no match gives
            // an empty string.
            var m = Regex.Match(outp ?? "", key + @"\s+([0-9][0-9.]*)");
            return m.Success ? m.Groups[1].Value : "";
        }

        // basic-pitch 依赖 TensorFlow 2.15，只支持 numpy 1.x、protobuf<5、ml-dtypes 0.2.x；
        // 新版 setuptools 不再带 pkg_resources，这里一并检查修复。
        public static bool EnsureNumpy1(string python, out string log)
        {
            log = "";
            if (numpyChecked) return true;
            numpyChecked = true;
            try
            {
                string py = python;
                string fn;
                if (py == null || py.Length == 0) py = AudioMidi.FindPython(out fn);
                if (py.Length == 0) { log = "没找到 Python"; return false; }
                string exe, pre;
                AudioMidi.Split(py, out exe, out pre);
                // One script imports all three packages, so a single failed import leaves all
                // three versions empty.
                string verCmd = (pre.Length > 0 ? pre + " " : "") + "-c \"import numpy,google.protobuf,ml_dtypes;print('NUMPYVER',numpy.__version__);print('PROTOVER',google.protobuf.__version__);print('MLDTYPES',ml_dtypes.__version__)\"";
                int rc;
                string outp = AudioMidi.RunCapture(exe, verCmd, 300000, out rc);
                string v = PickVer(outp, "NUMPYVER");
                string p = PickVer(outp, "PROTOVER");
                string m = PickVer(outp, "MLDTYPES");
                log = "numpy " + (v.Length > 0 ? v : "?") + " · protobuf " + (p.Length > 0 ? p : "?") + " · ml-dtypes " + (m.Length > 0 ? m : "?");
                // An empty version never triggers a repair; protobuf "5.28.0" is repaired but
                // "4.25.3" is not, and ml-dtypes "0.3.2" is repaired but "0.2.0" is not.
                bool needNumpy = v.StartsWith("2");
                bool needProto = p.Length > 0 && !p.StartsWith("3") && !p.StartsWith("4");
                bool needMLDtypes = m.Length > 0 && !m.StartsWith("0.2");
                string prOut = AudioMidi.RunCapture(exe, pre + (pre.Length > 0 ? " " : "") + "-c \"import pkg_resources;print('PKGRES OK')\"", 180000, out rc);
                bool needSetuptools = prOut == null || prOut.IndexOf("PKGRES OK") < 0;
                log = log + " · pkg_resources " + (needSetuptools ? "缺失" : "正常");
                if (!needNumpy && !needProto && !needMLDtypes && !needSetuptools) return true;
                string pkgs = "";
                if (needNumpy) pkgs += " \"numpy<2\"";
                if (needProto) pkgs += " \"protobuf<5,>=3.20.3\"";
                if (needMLDtypes) pkgs += " \"ml-dtypes~=0.2.0\"";
                if (needSetuptools) pkgs += " \"setuptools<81\"";
                log = log + " → 与 TensorFlow 2.15 / basic-pitch 不匹配，自动修复：" + pkgs.Trim() + " …";
                string pipOut = AudioMidi.RunCapture(exe, pre + (pre.Length > 0 ? " " : "") + "-m pip install" + pkgs + " -i https://pypi.tuna.tsinghua.edu.cn/simple", 30 * 60000, out rc);
                // Only the last 700 characters of pip output are kept, with line breaks turned
                // into a separator so the log stays on one line.
                string tail = (pipOut ?? "").Trim().Replace("\r", " ").Replace("\n", " ｜ ");
                if (tail.Length > 700) tail = tail.Substring(tail.Length - 700);
                log = log + " 退出码 " + rc + " · " + tail;
                return rc == 0;
            }
            catch (Exception ex) { log = "检查依赖失败：" + ex.Message; return false; }
        }
    }
}
