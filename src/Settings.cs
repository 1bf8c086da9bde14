/*
 * Holds the program's user preferences as public fields with defaults and stores them as a UTF-8
 * text file of key=value lines. Load starts from a default instance and overwrites only fields
 * whose key it recognizes and whose value parses and passes its range check, so missing, unknown
 * or bad lines leave defaults in place. Save writes each field back in a fixed order, using
 * invariant-culture numbers and 1/0 flags, which is the form Load parses. BuildCleanCfg turns the
 * Clean* fields into a CleanCfg by starting from a NoteClean preset and laying field values over
 * it. Both file methods catch every exception, so neither throws to its caller.
 */
using System;
using System.IO;
using System.Text;

namespace PritaTia
{
    // 配置：k=v 文本；缺失 / 损坏一律取默认，不崩
    public class Settings
    {
        public string MidiFolder = "";
        /// <summary>
        /// Stored as a plain number; Load accepts only positive values, so a 0 or a negative number
        /// in the file leaves 0x79.
        /// </summary>
        public int StopKey = 0x79;     // VK_F10 — 可在「播放」选项卡改
        public string PlayListDir = "";   // 播放列表选择器当前目录（下次从这里开始）
        public string PlayGroup = "";     // 播放选项卡「分组」(为空=自动第一个分组/旧扁平列表)
        /// <summary>
        /// Load drops out-of-range values instead of clamping them, e.g. PlayOpacity=20 in the file
        /// leaves 80.
        /// </summary>
        public int PlayOpacity = 80;  // 播放器窗口透明度 30–100（%，默认 80）
        /// <summary>
        /// Load accepts this and the two keys below only when the value is positive; otherwise the
        /// defaults stay.
        /// </summary>
        public int PlayKey = 122;      // VK_F11 连播最小化全局热键（播放选项卡可改）
        public int PlayPrevKey = 33;   // VK_PRIOR(PageUp) 上一首
        public int PlayNextKey = 34;   // VK_NEXT(PageDown) 下一首
        public string LibraryDir = "";
        /// <summary>
        /// Load takes any integer here with no range check.
        /// </summary>
        public int StartDelay = 10;
        /// <summary>
        /// Parsed and written with the invariant culture, so the file uses a dot as decimal
        /// separator, e.g. 1.25, whatever the system locale is; Load applies no range check.
        /// </summary>
        public double Speed = 1.0;
        public string LastSource = "";
        public string LastKeyword = "";
        public string CloudUrl = "";
        public string CloudToken = "";
        public string CustomName = "";
        public string CustomSearchUrl = "";
        public string CustomLinkRegex = "";
        public string HiddenMidi = "";
        public string PythonExe = "";      // 含 demucs/requests 的 python（留空自动探测）
        public string AudioCmd = "";       // 音频→MIDI 命令模板
        /// <summary>
        /// Load keeps a file value only above 20 here and only above 100 for AudioHighHz.
        /// </summary>
        public int AudioLowHz = 130;       // 深色预设：低音线
        public int AudioHighHz = 1100;     // 深色预设：高音线（反涩）
        /// <summary>
        /// Load accepts only values strictly between 0.05 and 0.95; Save writes at most three
        /// decimals, so 0.6123 is stored as 0.612.
        /// </summary>
        public double AudioOnset = 0.6;    // 起音灵敏度
        /// <summary>
        /// Load accepts 0 or more.
        /// </summary>
        public int AudioMinNoteMs = 100;   // 最短音符 ms
        /// <summary>
        /// Load accepts only -1 to 3; anything else keeps 1.
        /// </summary>
        public int BpLevel = 1;        // basic-pitch 质量：-1=跳过(fast组合才用) 0=fast 1=推荐整体 2=整体上限 3=可配分轨(demucs)
        public string StemPick = "other"; // 用哪个分轨转：other|vocals|guitar|piano（other=旋律）
        public string YtDlpCmd = "";       // yt-dlp 路径（空=内置 libs\yt-dlp.exe）
        public string ToolsUrl = "";       // 装环境包代理地址
        /// <summary>
        /// Load accepts only 0 to 2.
        /// </summary>
        public int Humanize = 1;           // 0=机械演奏 1=人味 2=极人味
        public string AnnounceSeen = "";   // 已收到的公告ID（逗号分隔）
        /// <summary>
        /// Load accepts only 0 to 2.
        /// </summary>
        public int VelDyn = 1;            // 0=平(统一力度) 1=轻 2=强
        /// <summary>
        /// Stays 0 when the key is absent; Load accepts any integer.
        /// </summary>
        public int CfgVer;                // 配置版本：用于一次性覆盖旧默认(AudioExtraArgs等)
        public string KeyMap = "";        // 按键→音符 覆盖, 如 "A=C4,S=D4"
        /// <summary>
        /// A value outside 0–100 in the file is ignored, e.g. Volume=150 loads as 60.
        /// </summary>
        public int Volume = 60;           // 自带音源 主音量 0-100
        /// <summary>
        /// Load turns any nonzero integer into 1, e.g. SendKeys=5 becomes 1, while a non-number
        /// keeps the default 1.
        /// </summary>
        public int SendKeys = 1;          // 1=也发 PC 按键  0=只声音
        public string PlayFolder = "";    // 「本地录媒体MIDI播放」连播文件夹
        /// <summary>
        /// Load accepts only 0 up to one less than MidiOut.TimbreCount; otherwise 1 stays.
        /// </summary>
        public int Timbre = 1;            // 音色
        /// <summary>
        /// Load accepts only positive values.
        /// </summary>
        public int RestartKey = 0x78;     // F9=停→重载→重播
        /// <summary>
        /// Load reads this and most other bool fields by comparing with "1", so any other text,
        /// including "true", loads as false; the default true survives only when the key is absent.
        /// </summary>
        public bool TrayOnClose = true;
        public string FfmpegPath = "";    // 本机 ffmpeg.exe
        public string DouyinCookies = "";  // 抖音：Edge/Chrome 名字，自动带你在该浏览器登录的 cookie（放大分辨率）
        public string CookiesFile = "";    // 通用：Netscape 格式 cookies.txt 路径（双保险，适用全部平台）
        public string AudioExtraArgs = ""; // 透传给 basic-pitch 的额外参数, 如 "--multiple-pitch-bends --melodia-trick"
        public string MonoMode = "off";      // demucs 轨道模式
        /// <summary>
        /// Load turns any nonzero integer into 1; a non-number keeps 1.
        /// </summary>
        public int Denoise = 1;            // 0=关 1=开(早起音微声降噪：去底噪/齿音/声效，只动早起音不动主体)
        /// <summary>
        /// The default contains '=' signs of its own; it survives a save and reload because Load
        /// splits each line only at its first '='.
        /// </summary>
        public string DenoiseFilter = "afftdn=nf=-30,highpass=f=90,lowpass=f=4500"; // 早起音降噪 ffmpeg 滤镜链
        public string StemOrder = "other,vocals,guitar,piano"; // 可配分轨处理顺序模板
        /// <summary>
        /// Load turns any nonzero integer into 1.
        /// </summary>
        public int NormStem = 1;           // 1=音高分轨转换后整体乘 REAPER gain 拉齐（取MIDI里唯一非0的轨专属gain）；0=关=geommix 现状
        public string ReaperPath = "";     // reaper.exe 路径（空=build 时自动搜；找不到则 play 走 gain1 分轨回退）
        public string SepModel = "htdemucs_6s";  // 分离模型: htdemucs(4轨)/htdemucs_ft(4轨慢)/htdemucs_6s(6轨+ft慢)
        public string SepBackend = "demucs"; // 分离后端: demucs(需CUDA重型torch)/bemix(纯ONNX,内置模型,免demucs/torch)
        /// <summary>
        /// Load accepts only 0 to 5.
        /// </summary>
        public int SepShifts;                 // demucs 质量预设：0=自动(demucs默认) 3=精品(贵3倍时)
        /// <summary>
        /// Load accepts only 20–300, so the default 0, which Save writes out, is ignored on reload
        /// and the field stays 0.
        /// </summary>
        public int MonoBpm;                   // mono BPM
        public string MonoPitcher = "crepe"; // 单声道音高检测器：crepe(神经网络质量高) / pyin(纯DSP快)
        public bool MonoQuantize;
        /// <summary>
        /// Load accepts only 1 to 8.
        /// </summary>
        public int MonoGridDiv = 4;        // 单声道吸附格（BPM准时），独立于高级里的量化/节奏重建
        /// <summary>
        /// Load accepts only 0–80 here and 0–500 for MonoMinNoteMs.
        /// </summary>
        public int MonoGateDb;
        public int MonoMinNoteMs;
        /// <summary>
        /// Load checks each of the Mono* limits below against its own fixed range: 40–2000 Hz here,
        /// 200–8000 Hz for MonoFmax, 1–15 for MonoMedian, 20–500 for MonoMinSegMs, 0–1000 for
        /// MonoJoinMs and 0–500 for MonoMergeMs.
        /// </summary>
        public int MonoFmin = 65;           // 净化单声道：音符音高下限 Hz
        public int MonoFmax = 2200;         // 净化单声道：音符音高上限 Hz
        public int MonoMedian = 5;          // 净化单声道：音高平滑(5=去抖/1=原样)
        public int MonoMinSegMs = 93;       // 净化单声道：合并短于 N ms 的段
        public int MonoJoinMs = 120;        // 净化单声道：音符间隙短于 N ms 时相同音高连接
        public int MonoMergeMs;             // 净化单声道：补噪时值下限 ms（0=关=保留断音）
        /// <summary>
        /// Load accepts any index of NoteClean.PresetName. BuildCleanCfg treats the last index of
        /// the preset table as custom.
        /// </summary>
        public int CleanPreset = 1;          // 清理转换预设：0关 1标准 2宽松 3像SongMaster 4严格 5自定义
        // 下面几项「清理转换」与 MidiClean 同名 key，用于 Settings↔UI 往返；坏值容忍回退默认
        public int CleanVel = 50;           // 力度阈值
        /// <summary>
        /// Load accepts 0–2000; BuildCleanCfg uses this, together with CleanVel, only for the
        /// custom slot.
        /// </summary>
        public int CleanMinDur = 60;        // 音符最短 ms
        /// <summary>
        /// Load accepts 0–127 for this and CleanHiPitch; both default to 0 and are copied into the
        /// CleanCfg for every preset.
        /// </summary>
        public int CleanLoPitch;            // 下限 MIDI
        public int CleanHiPitch;            // 上限 MIDI
        /// <summary>
        /// Load accepts -1 to 1000.
        /// </summary>
        public int CleanMergeGap = -1;      // 合并间隙(-1=按预设,0=关,>0=ms)
        /// <summary>
        /// Load accepts -1 to 1000.
        /// </summary>
        public int CleanTailKeep = 60;      // 尾音保留 ms(-1=按预设,0=关)
        /// <summary>
        /// Load accepts 0–5000.
        /// </summary>
        public int CleanTailMax = 400;      // 尾音上限
        /// <summary>
        /// BuildCleanCfg passes null on as an empty string.
        /// </summary>
        public string CleanMono = "";      // 单旋律模式 roof/bass/""
        public int CleanChordWin;           // 和弦判定窗 ms
        /// <summary>
        /// Load accepts 0–32.
        /// </summary>
        public int CleanMaxChord;           // 最多 N 音(0=不限)
        /// <summary>
        /// Load accepts 0.0–1.0; BuildCleanCfg uses it only for the custom slot, and Save writes at
        /// most three decimals.
        /// </summary>
        public double CleanRangeKeep;       // 音域适配阈
        public string SmRoot = "";        // 分离根目录（为空=媒体库\分离）
        /// <summary>
        /// Load turns any nonzero integer into 1.
        /// </summary>
        public int SmStems = 1;            // 0=全部 1=常用
        /// <summary>
        /// Unlike the other bool fields, Load parses this as an integer: nonzero gives true, 0
        /// gives false, and a non-number keeps true.
        /// </summary>
        public bool PrismPitch = true;     // Prism 单声道：AI 音高检测（off=演奏时移调）
        public bool Loop;                  // 连播：一轮播完重走分组队列
        public bool PlayTopMost;           // 播放器置顶
        public bool HookKeys;              // 播放时截获（热键外的）按键
        /// <summary>
        /// Load takes any parsable double for this and PrismOnsetThr, and any integer for
        /// PrismMinFrames, with no range check.
        /// </summary>
        public double PrismFrameThr = 0.3; // Prism 多音分：帧阈
        public double PrismOnsetThr = 0.5; // Prism 多音分：起音阈
        public int PrismMinFrames = 5;     // Prism 多音分：最少音帧
        /// <summary>
        /// Load accepts 0–1000.
        /// </summary>
        public int AppLegatoMs;            // app演奏断音修补：≤N ms（0=关）
        /// <summary>
        /// Window geometry fields take any integer, including negatives, and stay 0 when never
        /// saved.
        /// </summary>
        public int WinX;
        public int WinY;
        public int WinW;                   // 主窗口上次大小
        public int WinH;
        /// <summary>
        /// Handled like the main window fields: any integer is accepted and 0 means never saved.
        /// </summary>
        public int SheetX;               // 简谱游离窗上次位置/大小（换曲/重启记住）
        public int SheetY;
        public int SheetW;
        public int SheetH;
        public int PlayWinX;               // 播放器上次左上角
        public int PlayWinY;
        public bool PlayFolded = false;    // 播放器上次折叠状态
        /// <summary>
        /// Load accepts any integer here and for PlayWinH.
        /// </summary>
        public int PlayWinW = 0;           // 播放器展开状态整窗宽
        public int PlayWinH = 0;           // 播放器整窗高
        public bool ReconstructRhythm = false;  // 节奏重建：关=按原速播(默认)，开=BPM+网格对齐
        public bool TrimSilence = false;        // 裁头去空白
        public bool LibDirPinned = false;       // 资料库目录=用户主动设的，更新不被重定向覆盖
        public bool FoldOutOfRange = false;     // 折叠模式：弹出播放器窗口时直接折叠（固定条）
        /// <summary>
        /// Load takes any integer with no range check.
        /// </summary>
        public int Shift = 0;                   // 转调，半音
        public bool TrayTold = false;           // 托盘提示仅首次显示
        public string SongDir = "";
        /// <summary>
        /// Load accepts only 0 to 3; otherwise 2 stays.
        /// </summary>
        public int CloudSort = 2;
        /// <summary>
        /// Stored and loaded as plain text with no check of its format.
        /// </summary>
        public string CloudSortDir = "1,0,1,1";

        // 清理转换「当前生效 CleanCfg」。预设 != 4(自定义) 时以预设基线为准再覆盖 vel/mindur/range；
        // 自定义(=4)时一律走控件值。
        public CleanCfg BuildCleanCfg()
        {
            // Normalizes the index: negatives go to 0, and indices past the table fall back to 1,
            // not to the last (custom) entry; e.g. -2 gives preset 0, and a value equal to
            // PresetName.Length gives preset 1.
            int p = CleanPreset;
            if (p < 0) p = 0;
            if (p >= NoteClean.PresetName.Length) p = 1;
            // The preset supplies every CleanCfg member not set below; for a non-custom preset
            // that includes On, VelFloor, MinDurMs and RangeKeep.
            CleanCfg c = NoteClean.Preset(p);
            // The custom slot is the last entry of NoteClean.PresetName, not a literal. Load caps
            // CleanPreset at the same table, so the two change together.
            if (p == NoteClean.PresetName.Length - 1) // 自定义: 以控件为准
            {
                // Only the custom slot forces cleaning on and takes threshold, minimum duration
                // and range-keep from the fields, so CleanVel, CleanMinDur and CleanRangeKeep have
                // no effect under other presets.
                c.On = true;
                c.VelFloor = CleanVel;
                c.MinDurMs = CleanMinDur;
                c.RangeKeep = CleanRangeKeep;
            }
            // These assignments run for every preset, custom or not, so e.g. the defaults
            // CleanLoPitch=0 and CleanMergeGap=-1 replace whatever the preset held.
            c.LoPitch = CleanLoPitch;
            c.HiPitch = CleanHiPitch;
            c.MergeGapMs = CleanMergeGap;
            c.TailKeepMs = CleanTailKeep;
            c.TailMaxMs = CleanTailMax;
            // Null is mapped to an empty string so the config always carries a string.
            c.MonoMode = CleanMono == null ? "" : CleanMono;
            c.ChordWinMs = CleanChordWin;
            c.MaxChord = CleanMaxChord;
            // The caller gets the preset object with the fields laid over it.
            return c;
        }

        /// <summary>
        /// Never throws: a missing file gives all defaults, and because File.ReadAllLines reads the
        /// whole file before any field is set, a read failure also returns pure defaults.
        /// </summary>
        public static Settings Load(string path)
        {
            // Every field starts from its initializer, so any key absent from the file keeps its
            // default.
            Settings s = new Settings();
            try
            {
                // A missing file is not created here; only Save writes one.
                if (File.Exists(path))
                {
                    // The file is decoded as UTF-8, one setting per line.
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        // The split is at the first '=', so values may contain '=' themselves; eq
                        // <= 0 skips lines with no '=' and lines whose key would be empty.
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        // Key and value are trimmed, so leading and trailing spaces in a value are
                        // lost. Keys match case-sensitively, unknown keys fall through every
                        // branch and are ignored, and a key repeated later in the file overwrites
                        // the earlier one.
                        string k = line.Substring(0, eq).Trim();
                        string v = line.Substring(eq + 1).Trim();
                        // Numeric branches use TryParse plus a range check, and a value that fails
                        // either keeps the default rather than being clamped; doubles are parsed
                        // with the invariant culture to match what Save writes.
                        if (k == "MidiFolder") s.MidiFolder = v;
                        else if (k == "LibraryDir") s.LibraryDir = v;
                        else if (k == "LibDirPinned") s.LibDirPinned = v == "1";
                        else if (k == "CloudUrl") s.CloudUrl = v;
                        else if (k == "CloudToken") s.CloudToken = v;
                        else if (k == "StartDelay") { int d; if (int.TryParse(v, out d)) s.StartDelay = d; }
                        else if (k == "Speed") { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) s.Speed = d; }
                        else if (k == "ReconstructRhythm") s.ReconstructRhythm = (v == "1");
                        else if (k == "TrimSilence") s.TrimSilence = (v == "1");
                        else if (k == "FoldOutOfRange") s.FoldOutOfRange = (v == "1");
                        else if (k == "Shift") { int d; if (int.TryParse(v, out d)) s.Shift = d; }
                        else if (k == "LastSource") s.LastSource = v;
                        else if (k == "LastKeyword") s.LastKeyword = v;
                        else if (k == "CustomName") s.CustomName = v;
                        else if (k == "CustomSearchUrl") s.CustomSearchUrl = v;
                        else if (k == "CustomLinkRegex") s.CustomLinkRegex = v;
                        else if (k == "Loop") s.Loop = (v == "1");
                        else if (k == "HiddenMidi") s.HiddenMidi = v;
                        else if (k == "PythonExe") s.PythonExe = v;
                        else if (k == "AudioCmd") s.AudioCmd = v;
                        else if (k == "AudioLowHz") { int d; if (int.TryParse(v, out d) && d > 20) s.AudioLowHz = d; }
                        else if (k == "AudioHighHz") { int d; if (int.TryParse(v, out d) && d > 100) s.AudioHighHz = d; }
                        else if (k == "AudioOnset") { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) && d > 0.05 && d < 0.95) s.AudioOnset = d; }
                        else if (k == "AudioMinNoteMs") { int d; if (int.TryParse(v, out d) && d >= 0) s.AudioMinNoteMs = d; }
                        else if (k == "CfgVer") { int d; if (int.TryParse(v, out d)) s.CfgVer = d; }
                        else if (k == "BpLevel") { int d; if (int.TryParse(v, out d) && d >= -1 && d <= 3) s.BpLevel = d; }
                        else if (k == "StemPick") s.StemPick = v;
                        else if (k == "YtDlpCmd") s.YtDlpCmd = v;
                        else if (k == "FfmpegPath") s.FfmpegPath = v;
                        else if (k == "ToolsUrl") s.ToolsUrl = v;
                        else if (k == "PlayTopMost") s.PlayTopMost = (v == "1");
                        else if (k == "HookKeys") s.HookKeys = (v == "1");
                        else if (k == "Humanize") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 2) s.Humanize = d; }
                        else if (k == "AnnounceSeen") s.AnnounceSeen = v;
                        else if (k == "VelDyn") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 2) s.VelDyn = d; }
                        else if (k == "KeyMap") s.KeyMap = v;
                        else if (k == "Volume") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 100) s.Volume = d; }
                        else if (k == "SendKeys") { int d; if (int.TryParse(v, out d)) s.SendKeys = (d == 0) ? 0 : 1; }
                        else if (k == "PlayFolder") s.PlayFolder = v;
                        else if (k == "Timbre") { int d; if (int.TryParse(v, out d) && d >= 0 && d < MidiOut.TimbreCount) s.Timbre = d; }
                        else if (k == "RestartKey") { int d; if (int.TryParse(v, out d) && d > 0) s.RestartKey = d; }
                        else if (k == "TrayOnClose") s.TrayOnClose = (v == "1");
                        else if (k == "TrayTold") s.TrayTold = (v == "1");
                        else if (k == "DouyinCookies") s.DouyinCookies = v;
                        else if (k == "CookiesFile") s.CookiesFile = v;
                        else if (k == "AudioExtraArgs") s.AudioExtraArgs = v;
                        else if (k == "MonoMode") s.MonoMode = v;
                        else if (k == "Denoise") { int d; if (int.TryParse(v, out d)) s.Denoise = (d == 0) ? 0 : 1; }
                        else if (k == "DenoiseFilter") s.DenoiseFilter = v;
                        else if (k == "StemOrder") s.StemOrder = v;
                        else if (k == "NormStem") { int d; if (int.TryParse(v, out d)) s.NormStem = (d == 0) ? 0 : 1; }
                        else if (k == "ReaperPath") s.ReaperPath = v;
                        else if (k == "SepModel") s.SepModel = v;
                        else if (k == "SepBackend") s.SepBackend = v;
                        else if (k == "SepShifts") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 5) s.SepShifts = d; }
                        else if (k == "MonoBpm") { int d; if (int.TryParse(v, out d) && d >= 20 && d <= 300) s.MonoBpm = d; }
                        else if (k == "MonoPitcher") s.MonoPitcher = v;
                        else if (k == "MonoQuantize") s.MonoQuantize = (v == "1");
                        else if (k == "MonoGridDiv") { int d; if (int.TryParse(v, out d) && d >= 1 && d <= 8) s.MonoGridDiv = d; }
                        else if (k == "MonoGateDb") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 80) s.MonoGateDb = d; }
                        else if (k == "MonoMinNoteMs") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 500) s.MonoMinNoteMs = d; }
                        else if (k == "MonoFmin") { int d; if (int.TryParse(v, out d) && d >= 40 && d <= 2000) s.MonoFmin = d; }
                        else if (k == "MonoFmax") { int d; if (int.TryParse(v, out d) && d >= 200 && d <= 8000) s.MonoFmax = d; }
                        else if (k == "MonoMedian") { int d; if (int.TryParse(v, out d) && d >= 1 && d <= 15) s.MonoMedian = d; }
                        else if (k == "MonoMinSegMs") { int d; if (int.TryParse(v, out d) && d >= 20 && d <= 500) s.MonoMinSegMs = d; }
                        else if (k == "MonoJoinMs") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 1000) s.MonoJoinMs = d; }
                        else if (k == "MonoMergeMs") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 500) s.MonoMergeMs = d; }
                        else if (k == "CleanPreset") { int d; if (int.TryParse(v, out d) && d >= 0 && d < NoteClean.PresetName.Length) s.CleanPreset = d; }
                        else if (k == "CleanVel") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 127) s.CleanVel = d; }
                        else if (k == "CleanMinDur") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 2000) s.CleanMinDur = d; }
                        else if (k == "CleanLoPitch") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 127) s.CleanLoPitch = d; }
                        else if (k == "CleanHiPitch") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 127) s.CleanHiPitch = d; }
                        else if (k == "CleanMergeGap") { int d; if (int.TryParse(v, out d) && d >= -1 && d <= 1000) s.CleanMergeGap = d; }
                        else if (k == "CleanTailKeep") { int d; if (int.TryParse(v, out d) && d >= -1 && d <= 1000) s.CleanTailKeep = d; }
                        else if (k == "CleanTailMax") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 5000) s.CleanTailMax = d; }
                        else if (k == "CleanMono") s.CleanMono = v;
                        else if (k == "CleanChordWin") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 500) s.CleanChordWin = d; }
                        else if (k == "CleanMaxChord") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 32) s.CleanMaxChord = d; }
                        else if (k == "CleanRangeKeep") { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) && d >= 0.0 && d <= 1.0) s.CleanRangeKeep = d; }
                        else if (k == "SmRoot") s.SmRoot = v;
                        else if (k == "SmStems") { int d; if (int.TryParse(v, out d)) s.SmStems = (d == 0) ? 0 : 1; }
                        else if (k == "PrismPitch") { int d; if (int.TryParse(v, out d)) s.PrismPitch = (d != 0); }
                        else if (k == "PrismFrameThr") { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) s.PrismFrameThr = d; }
                        else if (k == "PrismOnsetThr") { double d; if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) s.PrismOnsetThr = d; }
                        else if (k == "PrismMinFrames") { int d; if (int.TryParse(v, out d)) s.PrismMinFrames = d; }
                        else if (k == "AppLegatoMs") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 1000) s.AppLegatoMs = d; }
                        else if (k == "WinX") { int d; if (int.TryParse(v, out d)) s.WinX = d; }
                        else if (k == "WinY") { int d; if (int.TryParse(v, out d)) s.WinY = d; }
                        else if (k == "WinW") { int d; if (int.TryParse(v, out d)) s.WinW = d; }
                        else if (k == "WinH") { int d; if (int.TryParse(v, out d)) s.WinH = d; }
                        else if (k == "SheetX") { int d; if (int.TryParse(v, out d)) s.SheetX = d; }
                        else if (k == "SheetY") { int d; if (int.TryParse(v, out d)) s.SheetY = d; }
                        else if (k == "SheetW") { int d; if (int.TryParse(v, out d)) s.SheetW = d; }
                        else if (k == "SheetH") { int d; if (int.TryParse(v, out d)) s.SheetH = d; }
                        else if (k == "SongDir") s.SongDir = v;
                        else if (k == "StopKey") { int d; if (int.TryParse(v, out d) && d > 0) s.StopKey = d; }
                        else if (k == "PlayListDir") s.PlayListDir = v;
                        else if (k == "PlayGroup") s.PlayGroup = v;
                        else if (k == "PlayOpacity") { int d; if (int.TryParse(v, out d) && d >= 30 && d <= 100) s.PlayOpacity = d; }
                        else if (k == "PlayWinX") { int d; if (int.TryParse(v, out d)) s.PlayWinX = d; }
                        else if (k == "PlayWinY") { int d; if (int.TryParse(v, out d)) s.PlayWinY = d; }
                        else if (k == "PlayFolded") s.PlayFolded = (v == "1");
                        else if (k == "PlayWinW") { int d; if (int.TryParse(v, out d)) s.PlayWinW = d; }
                        else if (k == "PlayWinH") { int d; if (int.TryParse(v, out d)) s.PlayWinH = d; }
                        else if (k == "PlayKey") { int d; if (int.TryParse(v, out d) && d > 0) s.PlayKey = d; }
                        else if (k == "PlayPrevKey") { int d; if (int.TryParse(v, out d) && d > 0) s.PlayPrevKey = d; }
                        else if (k == "PlayNextKey") { int d; if (int.TryParse(v, out d) && d > 0) s.PlayNextKey = d; }
                        else if (k == "CloudSort") { int d; if (int.TryParse(v, out d) && d >= 0 && d <= 3) s.CloudSort = d; }
                        else if (k == "CloudSortDir") s.CloudSortDir = v;
                    }
                }
            }
            catch { }
            // Returned even when the try block failed, holding defaults for everything not parsed.
            return s;
        }

        /// <summary>
        /// Writes "1" or "0", the only spellings that Load's comparisons with "1" read back as true
        /// and false.
        /// </summary>
        static string Flag(bool b)
        {
            return b ? "1" : "0";
        }

        static string Str(string v)
        {
            // Maps null to empty text, so the key is still written and Load reads it back as an
            // empty string.
            return v == null ? "" : v;
        }

        /// <summary>
        /// Writes every field, defaults included, one key=value line each, replacing the whole
        /// file. Values are not range-checked here, so an out-of-range value is saved and then
        /// dropped in favour of the default on the next Load.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // Invariant formatting keeps decimals as a dot, e.g. Speed 1.5 is written as 1.5
                // rather than 1,5, which matches Load's invariant parse.
                System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
                StringBuilder sb = new StringBuilder();
                // Each key name here must match a string comparison in Load exactly; each key
                // written below has a branch there, and a key renamed on only one side would load
                // as its default.
                sb.AppendLine("MidiFolder=" + MidiFolder);
                sb.AppendLine("LibraryDir=" + LibraryDir);
                sb.AppendLine("LibDirPinned=" + Flag(LibDirPinned));
                sb.AppendLine("CloudUrl=" + CloudUrl);
                sb.AppendLine("CloudToken=" + CloudToken);
                sb.AppendLine("StartDelay=" + StartDelay.ToString(ic));
                sb.AppendLine("Speed=" + Speed.ToString(ic));
                sb.AppendLine("ReconstructRhythm=" + Flag(ReconstructRhythm));
                sb.AppendLine("TrimSilence=" + Flag(TrimSilence));
                sb.AppendLine("FoldOutOfRange=" + Flag(FoldOutOfRange));
                sb.AppendLine("Shift=" + Shift.ToString(ic));
                sb.AppendLine("LastSource=" + LastSource);
                sb.AppendLine("LastKeyword=" + LastKeyword);
                sb.AppendLine("CustomName=" + CustomName);
                sb.AppendLine("CustomSearchUrl=" + CustomSearchUrl);
                sb.AppendLine("CustomLinkRegex=" + CustomLinkRegex);
                sb.AppendLine("Loop=" + Flag(Loop));
                sb.AppendLine("HiddenMidi=" + HiddenMidi);
                sb.AppendLine("PythonExe=" + PythonExe);
                sb.AppendLine("AudioCmd=" + AudioCmd);
                sb.AppendLine("AudioLowHz=" + AudioLowHz.ToString(ic));
                sb.AppendLine("AudioHighHz=" + AudioHighHz.ToString(ic));
                // The "0.###" format keeps at most three decimals, so 0.12345 is written as 0.123
                // and 0.6 as 0.6.
                sb.AppendLine("AudioOnset=" + AudioOnset.ToString("0.###", ic));
                sb.AppendLine("AudioMinNoteMs=" + AudioMinNoteMs.ToString(ic));
                sb.AppendLine("CfgVer=" + CfgVer.ToString(ic));
                sb.AppendLine("BpLevel=" + BpLevel.ToString(ic));
                sb.AppendLine("StemPick=" + StemPick);
                sb.AppendLine("YtDlpCmd=" + YtDlpCmd);
                sb.AppendLine("ToolsUrl=" + ToolsUrl);
                sb.AppendLine("PlayTopMost=" + Flag(PlayTopMost));
                sb.AppendLine("HookKeys=" + Flag(HookKeys));
                sb.AppendLine("Humanize=" + Humanize.ToString(ic));
                sb.AppendLine("AnnounceSeen=" + Str(AnnounceSeen));
                sb.AppendLine("VelDyn=" + VelDyn.ToString(ic));
                sb.AppendLine("KeyMap=" + KeyMap);
                sb.AppendLine("Volume=" + Volume.ToString(ic));
                sb.AppendLine("SendKeys=" + SendKeys.ToString(ic));
                sb.AppendLine("PlayFolder=" + PlayFolder);
                sb.AppendLine("Timbre=" + Timbre.ToString(ic));
                sb.AppendLine("RestartKey=" + RestartKey.ToString(ic));
                sb.AppendLine("TrayOnClose=" + Flag(TrayOnClose));
                sb.AppendLine("TrayTold=" + Flag(TrayTold));
                sb.AppendLine("FfmpegPath=" + FfmpegPath);
                sb.AppendLine("DouyinCookies=" + DouyinCookies);
                sb.AppendLine("CookiesFile=" + CookiesFile);
                sb.AppendLine("AudioExtraArgs=" + AudioExtraArgs);
                sb.AppendLine("MonoMode=" + MonoMode);
                sb.AppendLine("Denoise=" + Denoise.ToString(ic));
                sb.AppendLine("DenoiseFilter=" + DenoiseFilter);
                sb.AppendLine("StemOrder=" + StemOrder);
                sb.AppendLine("NormStem=" + NormStem.ToString(ic));
                sb.AppendLine("ReaperPath=" + ReaperPath);
                sb.AppendLine("SepModel=" + SepModel);
                sb.AppendLine("SepBackend=" + SepBackend);
                sb.AppendLine("SepShifts=" + SepShifts.ToString(ic));
                sb.AppendLine("MonoBpm=" + MonoBpm.ToString(ic));
                sb.AppendLine("MonoPitcher=" + MonoPitcher);
                sb.AppendLine("MonoQuantize=" + Flag(MonoQuantize));
                sb.AppendLine("MonoGridDiv=" + MonoGridDiv.ToString(ic));
                sb.AppendLine("MonoGateDb=" + MonoGateDb.ToString(ic));
                sb.AppendLine("MonoMinNoteMs=" + MonoMinNoteMs.ToString(ic));
                sb.AppendLine("MonoFmin=" + MonoFmin.ToString(ic));
                sb.AppendLine("MonoFmax=" + MonoFmax.ToString(ic));
                sb.AppendLine("MonoMedian=" + MonoMedian.ToString(ic));
                sb.AppendLine("MonoMinSegMs=" + MonoMinSegMs.ToString(ic));
                sb.AppendLine("MonoJoinMs=" + MonoJoinMs.ToString(ic));
                sb.AppendLine("MonoMergeMs=" + MonoMergeMs.ToString(ic));
                sb.AppendLine("CleanPreset=" + CleanPreset.ToString(ic));
                sb.AppendLine("CleanVel=" + CleanVel.ToString(ic));
                sb.AppendLine("CleanMinDur=" + CleanMinDur.ToString(ic));
                sb.AppendLine("CleanLoPitch=" + CleanLoPitch.ToString(ic));
                sb.AppendLine("CleanHiPitch=" + CleanHiPitch.ToString(ic));
                sb.AppendLine("CleanMergeGap=" + CleanMergeGap.ToString(ic));
                sb.AppendLine("CleanTailKeep=" + CleanTailKeep.ToString(ic));
                sb.AppendLine("CleanTailMax=" + CleanTailMax.ToString(ic));
                sb.AppendLine("CleanMono=" + Str(CleanMono));
                sb.AppendLine("CleanChordWin=" + CleanChordWin.ToString(ic));
                sb.AppendLine("CleanMaxChord=" + CleanMaxChord.ToString(ic));
                // Same three-decimal format as AudioOnset, so 0.12345 is stored as 0.123.
                sb.AppendLine("CleanRangeKeep=" + CleanRangeKeep.ToString("0.###", ic));
                sb.AppendLine("SmRoot=" + Str(SmRoot));
                sb.AppendLine("SmStems=" + SmStems.ToString(ic));
                sb.AppendLine("PrismPitch=" + Flag(PrismPitch));
                // Unlike AudioOnset and CleanRangeKeep, the Prism thresholds are written with the
                // default number format rather than "0.###".
                sb.AppendLine("PrismFrameThr=" + PrismFrameThr.ToString(ic));
                sb.AppendLine("PrismOnsetThr=" + PrismOnsetThr.ToString(ic));
                sb.AppendLine("PrismMinFrames=" + PrismMinFrames.ToString(ic));
                sb.AppendLine("AppLegatoMs=" + AppLegatoMs.ToString(ic));
                sb.AppendLine("WinX=" + WinX.ToString(ic));
                sb.AppendLine("WinY=" + WinY.ToString(ic));
                sb.AppendLine("WinW=" + WinW.ToString(ic));
                sb.AppendLine("WinH=" + WinH.ToString(ic));
                sb.AppendLine("SheetX=" + SheetX.ToString(ic));
                sb.AppendLine("SheetY=" + SheetY.ToString(ic));
                sb.AppendLine("SheetW=" + SheetW.ToString(ic));
                sb.AppendLine("SheetH=" + SheetH.ToString(ic));
                sb.AppendLine("SongDir=" + Str(SongDir));
                sb.AppendLine("StopKey=" + StopKey.ToString(ic));
                sb.AppendLine("PlayListDir=" + Str(PlayListDir));
                sb.AppendLine("PlayGroup=" + Str(PlayGroup));
                sb.AppendLine("PlayOpacity=" + PlayOpacity.ToString(ic));
                sb.AppendLine("PlayWinX=" + PlayWinX.ToString(ic));
                sb.AppendLine("PlayWinY=" + PlayWinY.ToString(ic));
                sb.AppendLine("PlayFolded=" + Flag(PlayFolded));
                sb.AppendLine("PlayWinW=" + PlayWinW.ToString(ic));
                sb.AppendLine("PlayWinH=" + PlayWinH.ToString(ic));
                sb.AppendLine("PlayKey=" + PlayKey.ToString(ic));
                sb.AppendLine("PlayPrevKey=" + PlayPrevKey.ToString(ic));
                sb.AppendLine("PlayNextKey=" + PlayNextKey.ToString(ic));
                sb.AppendLine("CloudSort=" + CloudSort.ToString(ic));
                sb.AppendLine("CloudSortDir=" + CloudSortDir);
                // Written as UTF-8 without a byte-order mark, matching the UTF-8 read in Load; any
                // failure is swallowed by the catch below, so the caller gets no signal.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
