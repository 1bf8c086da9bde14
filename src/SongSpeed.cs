/*
 * Keeps a per-song playback speed in a static dictionary backed by a text file of key|value lines.
 * The first TryGet or Remember loads the file. Each real change rewrites the whole file. If
 * reading the file throws, unreadable is set and Save stops writing for the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PritaTia
{
    // 记住每首歌最后一次设置的速度（保存在 song_speed.ini）。
    // 不同歌有不同的”歌性”：有的歌 1.0 已经很快、撑到 1.2 就吃力了；
    // 有的原始 BPM 偏慢、调到 1.35 还游刃有余。所以速度按歌记忆。
    // 速度范围限定为 0.2 ~ 2.0：读取时超出范围的行被忽略，写入时钳到该范围。
    public static class SongSpeed
    {
        static Dictionary<string, double> map;
        static string file;
        static bool unreadable;   // 文件在却读不出：不写盘，免得只剩新记的几首
        static void Load()
        {
            // A non-null map means Load already ran, so a failed read is not retried. File may
            // then still be null, which is why Save rebuilds the path.
            if (map != null) return;
            map = new Dictionary<string, double>();
            try
            {
                file = Path.Combine(AppEnv.Root, "song_speed.ini");
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    if (line == null) continue;
                    // The value follows the last bar, so keys may contain bars: "a|b|1.25" gives
                    // key "a|b" and 1.25. When i <= 0 the line has no bar or an empty key.
                    int i = line.LastIndexOf('|');
                    if (i <= 0) continue;
                    double v;
                    if (double.TryParse(line.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                        v >= 0.2 && v <= 2.0)
                        map[line.Substring(0, i)] = v;
                }
            }
            catch (Exception ex) { unreadable = true; AppEnv.Log("读取歌曲速度记录失败：" + ex.Message); }
        }
        public static bool TryGet(string key, out double v)
        {
            v = 0;
            if (key == null || key.Length == 0) return false;
            Load();
            return map.TryGetValue(key, out v);
        }
        public static void Remember(string key, double v)
        {
            if (key == null || key.Length == 0) return;
            if (v < 0.2) v = 0.2;
            if (v > 2.0) v = 2.0;
            Load();
            double old;
            // Changes under 0.001 skip the rewrite. With 1.25 stored, 1.2504 saves nothing.
            if (map.TryGetValue(key, out old) && Math.Abs(old - v) < 0.001) return;
            map[key] = v;
            Save();
        }
        static void Save()
        {
            if (unreadable) return;
            try
            {
                if (file == null || file.Length == 0) file = Path.Combine(AppEnv.Root, "song_speed.ini");
                StringBuilder sb = new StringBuilder();
                // With 803 entries the first 3 are skipped. At 800 or fewer, skip is zero or
                // negative and every entry is written.
                int skip = map.Count - 800;
                foreach (KeyValuePair<string, double> kv in map)
                {
                    // Only the last 800 entries in dictionary order are written, so a newly
                    // remembered song is kept; older ones beyond that are dropped.
                    if (skip-- > 0) continue;
                    // Two decimals are kept, so 1.234 is written as 1.23 and reloads as 1.23.
                    sb.AppendLine(kv.Key + "|" + kv.Value.ToString("0.00", CultureInfo.InvariantCulture));
                }
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
