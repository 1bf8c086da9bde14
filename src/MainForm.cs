using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PritaTia
{
    // 主窗口：本地曲库 / 口琴曲谱 / 云曲库 三个视图共用一张 CardList
    public class MainForm : Form
    {
        public readonly CardList List = new CardList();
        public readonly Label Status = new Label();
        readonly ComboBox viewBox = new ComboBox(), filterBox = new ComboBox(), timbreBox = new ComboBox(), sortBox = new ComboBox();
        readonly TextBox searchBox = new TextBox();
        readonly NumericUpDown speedBox = new NumericUpDown();
        readonly ContextMenuStrip ctx = new ContextMenuStrip();
        FlatBtn searchBtn, flipBtn;
        public int View;                                   // 0 本地曲库 / 1 口琴曲谱 / 2 云曲库
        List<SongEntry> localAll = new List<SongEntry>();
        List<SongEntry> scoreAll = new List<SongEntry>();
        List<SongEntry> cloudAll = new List<SongEntry>();
        bool loading;
        int downAt = -1;                                   // 按下鼠标时的行：拖放结束的那次松开不算点标题

        static Settings S { get { return AppEnv.S; } }

        public MainForm()
        {
            Text = "Precision Player v" + AppEnv.Version;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F(9.5f);
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(640, 420);
            Bounds = AppEnv.FitScreenRectangle(S.WinW > 0 ? S.WinX : 80, S.WinW > 0 ? S.WinY : 60, S.WinW > 0 ? S.WinW : 920, S.WinH > 0 ? S.WinH : 660);

            MenuStrip menu = new MenuStrip();
            menu.BackColor = Theme.Panel2; menu.ForeColor = Theme.Text;
            ToolStripMenuItem lib = new ToolStripMenuItem("曲库");
            lib.DropDownItems.Add("导入 MIDI...", null, delegate { OnImportMidi(); });
            lib.DropDownItems.Add("音频扒谱...", null, delegate { OnAudio(); });
            lib.DropDownItems.Add("导入曲库文件夹...", null, delegate { OnImportLibrary(); });
            lib.DropDownItems.Add("复制曲库到文件夹...", null, delegate { OnCopyLibrary(); });
            lib.DropDownItems.Add(new ToolStripSeparator());
            lib.DropDownItems.Add("新建分组...", null, delegate { string n = Prompt.Ask(this, "新建分组", "分组名：", ""); if (n != null) { LibraryGroups.AcceptGroup(n); ShowRows(); } });
            lib.DropDownItems.Add("重命名分组...", null, delegate { OnRenameGroup(); });
            lib.DropDownItems.Add("删除分组", null, delegate { OnDeleteGroup(); });
            lib.DropDownItems.Add(new ToolStripSeparator());
            lib.DropDownItems.Add("选曲谱文件夹...", null, delegate { OnSongDir(); });
            lib.DropDownItems.Add("刷新", null, delegate { Reload(); });
            ToolStripMenuItem play = new ToolStripMenuItem("播放");
            play.DropDownItems.Add("示范", null, delegate { OnDemo(); });
            play.DropDownItems.Add("演奏（送键）", null, delegate { OnAutoPlay(); });
            play.DropDownItems.Add("停止", null, delegate { StopAll(); Status.Text = "已停止"; });
            ToolStripMenuItem cloud = new ToolStripMenuItem("云曲库");
            cloud.DropDownItems.Add("登录...", null, delegate { OnLogin(); });
            cloud.DropDownItems.Add("注册...", null, delegate { OnRegister(); });
            cloud.DropDownItems.Add("退出登录", null, delegate { Cloud.Logout(); Status.Text = "已退出登录"; });
            cloud.DropDownItems.Add("我的积分", null, delegate { string e; int b = Cloud.GetBalance(out e); Status.Text = b >= 0 ? "当前积分：" + b : "查不到积分：" + e; });
            cloud.DropDownItems.Add("我的收藏", null, delegate { string e; List<string> f = Cloud.Favs(out e); Prompt.ShowText(this, "我的收藏", e.Length > 0 ? e : (f.Count == 0 ? "还没有收藏" : string.Join("\n", f.ToArray()))); });
            cloud.DropDownItems.Add("公告", null, delegate { Prompt.ShowText(this, "公告", AnnouncementText(false)); });
            cloud.DropDownItems.Add("捐赠榜", null, delegate { string e; string r = Cloud.DonateBoard(out e); Prompt.ShowText(this, "捐赠榜", r ?? e); });
            ToolStripItem dAdd = cloud.DropDownItems.Add("新增捐赠...", null, delegate { OnDonateAdd(); });
            ToolStripItem dDel = cloud.DropDownItems.Add("删除捐赠...", null, delegate { string n = Prompt.Ask(this, "删除捐赠", "捐赠人名字：", ""); if (n != null) { string e; Status.Text = Cloud.DonateDel(n, out e) ?? e; } });
            cloud.DropDownOpening += delegate { dAdd.Visible = dDel.Visible = Cloud.IsAdmin(); };
            cloud.DropDownItems.Add("检查更新", null, delegate { string m; Cloud.CheckUpdate(out m); Prompt.ShowText(this, "检查更新", m); });
            cloud.DropDownItems.Add("云曲库自检", null, delegate { Prompt.ShowText(this, "云曲库自检", Cloud.SelfTest()); });
            ToolStripMenuItem help = new ToolStripMenuItem("帮助");
            help.DropDownItems.Add("说明", null, delegate { using (GuideForm g = new GuideForm()) g.ShowDialog(this); });
            menu.Items.AddRange(new ToolStripItem[] { lib, play, cloud, help });
            MainMenuStrip = menu;

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top; bar.Height = 38; bar.Padding = new Padding(6, 5, 6, 0); bar.BackColor = Theme.Bg;
            Drop(viewBox, 96, "本地曲库", "口琴曲谱", "云曲库");
            Drop(filterBox, 64, "全部", "收藏", "想学");
            Drop(sortBox, 64, "时间", "名称", "热度", "下载");
            for (int i = 0; i < MidiOut.TimbreCount; i++) timbreBox.Items.Add(MidiOut.TimbreName(i));
            Drop(timbreBox, 150);
            searchBox.Width = 140; searchBox.BackColor = Theme.Card; searchBox.ForeColor = Theme.Text;
            speedBox.Minimum = 0.2m; speedBox.Maximum = 2.0m; speedBox.Increment = 0.05m; speedBox.DecimalPlaces = 2; speedBox.Width = 58;
            speedBox.BackColor = Theme.Card; speedBox.ForeColor = Theme.Text;
            bar.Controls.AddRange(new Control[] { viewBox, filterBox, searchBox, searchBtn = Btn("搜索", delegate { SearchCloud(searchBox.Text); }), sortBox,
                flipBtn = Btn("⇅", delegate { FlipSort(); }), Lbl("倍速"), speedBox, timbreBox,
                Btn("示范", delegate { OnDemo(); }), Btn("演奏", delegate { OnAutoPlay(); }), Btn("停止", delegate { StopAll(); Status.Text = "已停止"; }) });

            Status.Dock = DockStyle.Bottom; Status.Height = 24; Status.ForeColor = Theme.Muted; Status.BackColor = Theme.Panel2;
            Status.TextAlign = ContentAlignment.MiddleLeft; Status.AutoEllipsis = true;
            List.Dock = DockStyle.Fill;
            List.ContextMenuStrip = ctx;
            Controls.Add(List); Controls.Add(bar); Controls.Add(Status); Controls.Add(menu);

            viewBox.SelectedIndex = 0;
            filterBox.SelectedIndex = Math.Max(0, Math.Min(2, SongMarks.Filter));
            sortBox.SelectedIndex = S.CloudSort;
            timbreBox.SelectedIndex = MidiOut.TimbreFix(S.Timbre);
            speedBox.Value = (decimal)Math.Max(0.2, Math.Min(2.0, S.Speed));
            viewBox.SelectedIndexChanged += delegate { View = viewBox.SelectedIndex; Reload(); };
            filterBox.SelectedIndexChanged += delegate { SongMarks.Filter = filterBox.SelectedIndex; ShowRows(); };
            sortBox.SelectedIndexChanged += delegate { S.CloudSort = sortBox.SelectedIndex; S.Save(AppEnv.SettingsPath); ShowRows(); };
            timbreBox.SelectedIndexChanged += delegate { S.Timbre = MidiOut.TimbreFix(timbreBox.SelectedIndex); S.Save(AppEnv.SettingsPath); };
            searchBox.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SearchCloud(searchBox.Text); } };
            speedBox.ValueChanged += delegate { OnSpeedChanged(); };
            List.SelectedIndexChanged += delegate { OnSelect(); };
            List.MouseDown += delegate (object s, MouseEventArgs e) { downAt = List.IndexFromPoint(e.Location); if (e.Button == MouseButtons.Right && downAt >= 0) List.SelectedIndex = downAt; };
            List.MouseClick += delegate (object s, MouseEventArgs e) { int i = List.IndexFromPoint(e.Location); SongEntry h = At(i); if (h != null && h.IsGroupHeader && e.Button == MouseButtons.Left && i == downAt) ToggleGroup(h.GroupName); };
            List.DoubleClick += delegate { OnDemo(); };
            List.ItemMark += delegate { SongEntry m = At(List.MarkIndex); if (m != null && !m.IsGroupHeader) { SongMarks.ToggleFav(SongMarks.KeyOf(m)); ShowRows(); } };
            List.ItemDropOn += delegate { MoveToGroupOf(At(List.DropFrom), At(List.DropTo)); };
            List.ItemLike += delegate { Status.Text = LikeRow(At(List.LikeIndex)); };
            ctx.Opening += delegate (object s, System.ComponentModel.CancelEventArgs e) { BuildContext(); e.Cancel = ctx.Items.Count == 0; };

            Reload();
        }

        void Drop(ComboBox c, int w, params string[] items)
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList; c.Width = w; c.BackColor = Theme.Card; c.ForeColor = Theme.Text;
            c.Items.AddRange(items);
        }
        static FlatBtn Btn(string text, EventHandler click)
        {
            FlatBtn b = new FlatBtn(); b.Text = text; b.Size = new Size(text.Length > 1 ? 56 : 30, 26); b.Click += click;
            return b;
        }
        static Label Lbl(string text) { Label l = new Label(); l.Text = text; l.AutoSize = true; l.Padding = new Padding(4, 6, 0, 0); return l; }

        SongEntry At(int i) { return i >= 0 && i < List.Items.Count ? List.Items[i] as SongEntry : null; }
        public SongEntry Selected { get { return At(List.SelectedIndex); } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 新公告只弹一次
            new Thread(delegate ()
            {
                string t = AnnouncementText(true);
                if (t.Length > 0) try { BeginInvoke((Action)delegate { Prompt.ShowText(this, "公告", t); }); } catch { }
            }) { IsBackground = true }.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            StopAll();
            MidiOut.Close();
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            S.WinX = r.X; S.WinY = r.Y; S.WinW = r.Width; S.WinH = r.Height;
            S.Save(AppEnv.SettingsPath);
            base.OnFormClosing(e);
        }

        // ---------- 列表 ----------

        // 重新读当前视图的数据再显示
        public void Reload()
        {
            if (View == 0) localAll = LocalSongs();
            else if (View == 1) scoreAll = ScoreSongs();
            else Cloud.KickExtras(delegate { try { BeginInvoke((Action)delegate { RefreshCloudText(); }); } catch { } });
            filterBox.Visible = View == 0;
            searchBox.Visible = sortBox.Visible = searchBtn.Visible = flipBtn.Visible = View == 2;
            ShowRows();
        }

        // 切到某个视图并重新读取（下拉框换了会自己 Reload，没换就手动 Reload 一次）
        void ShowView(int v)
        {
            if (viewBox.SelectedIndex != v) viewBox.SelectedIndex = v;
            else Reload();
        }

        public void ShowRows()
        {
            List<SongEntry> rows = View == 0 ? GroupedRows() : (View == 1 ? scoreAll : SortedCloud());
            loading = true;
            List.BeginUpdate();
            List.Items.Clear();
            for (int i = 0; i < rows.Count; i++) List.Items.Add(rows[i]);
            List.EndUpdate();
            loading = false;
            if (View == 0) List.EmptyText = HarmonicaScore.HasPlayableLibrary() && SongMarks.Filter != 0 ? "这个筛选下没有曲目" : "曲库是空的：用菜单「曲库 → 导入 MIDI...」导入，或把 .mid 放进 " + S.MidiFolder;
            else if (View == 1) List.EmptyText = "没有找到口琴曲谱：菜单「曲库 → 选曲谱文件夹...」选一个放 .txt 曲谱的文件夹";
            else List.EmptyText = "输入歌名搜索云曲库（留空回车看全部）";
            List.Invalidate();
        }

        // 曲库文件夹里的曲目 + 原始 MIDI 目录和播放文件夹里的 .mid/.midi
        public static List<SongEntry> LocalSongs()
        {
            List<SongEntry> L = new List<SongEntry>();
            try
            {
                string[] dirs = Directory.GetDirectories(AppEnv.LibraryDir);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < dirs.Length; i++)
                {
                    string nm = Path.GetFileName(dirs[i]);
                    if (nm.StartsWith("_") || !File.Exists(Path.Combine(dirs[i], "song.ini"))) continue;
                    SongEntry e = new SongEntry();
                    e.Dir = dirs[i]; e.Badge = "可演奏";
                    e.Title = Project.ReadIni(dirs[i], "Title", nm);
                    double len;
                    double.TryParse(Project.ReadIni(dirs[i], "Length", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out len);
                    e.Sub = Project.ReadIni(dirs[i], "Notes", "0") + " 个音 · " + AppEnv.Fmt(len);
                    L.Add(e);
                }
            }
            catch { }
            List<string> seen = new List<string>();
            foreach (string folder in new string[] { S.MidiFolder, S.PlayFolder })
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                bool dup = false;
                for (int k = 0; k < seen.Count; k++) if (AppEnv.SamePath(seen[k], folder)) dup = true;
                if (dup) continue;
                seen.Add(folder);
                List<string> files = new List<string>();
                foreach (string f in Directory.GetFiles(folder))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".mid" || ext == ".midi") files.Add(f);
                }
                files.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                {
                    SongEntry e = new SongEntry();
                    e.MidiPath = f; e.Badge = "MIDI";
                    e.Title = Path.GetFileNameWithoutExtension(f);
                    e.Sub = "MIDI 文件 · " + Path.GetFileName(folder);
                    L.Add(e);
                }
            }
            for (int i = 0; i < L.Count; i++) Guard(L[i]);
            return L;
        }

        public static List<SongEntry> ScoreSongs()
        {
            List<SongEntry> L = new List<SongEntry>();
            foreach (string p in HarmonicaScore.ListSongs(HarmonicaScore.FindDefaultDir()))
            {
                List<HNote> hn; string title; double bpm;
                HarmonicaScore.Load(p, out hn, out title, out bpm);
                SongEntry e = new SongEntry();
                e.ScorePath = p; e.Title = title; e.Badge = "口琴谱";
                e.Sub = "BPM " + bpm.ToString("0.#", CultureInfo.InvariantCulture) + " · " + hn.Count + " 个音";
                Guard(e, ScoreNotes(hn));
                L.Add(e);
            }
            return L;
        }

        // 分组标题 + 组内曲目（折叠的组只留标题），按收藏 / 想学筛选
        List<SongEntry> GroupedRows()
        {
            List<SongEntry> shown = new List<SongEntry>();
            for (int i = 0; i < localAll.Count; i++)
            {
                string k = SongMarks.KeyOf(localAll[i]);
                if (SongMarks.Filter == 1 && !SongMarks.IsFav(k)) continue;
                if (SongMarks.Filter == 2 && !SongMarks.IsWish(k)) continue;
                shown.Add(localAll[i]);
            }
            List<string> groups = LibraryGroups.Groups();
            if (groups.Count == 0) return shown;
            List<SongEntry> rows = new List<SongEntry>();
            groups.Add(LibraryGroups.Ungrouped);
            // 每首歌的分组只查一次；分组名单里没有的算未分组
            string[] of = new string[shown.Count];
            for (int i = 0; i < shown.Count; i++)
            {
                of[i] = LibraryGroups.GroupOf(KeyOf(shown[i]));
                if (!LibraryGroups.Has(of[i])) of[i] = LibraryGroups.Ungrouped;
            }
            for (int g = 0; g < groups.Count; g++)
            {
                List<SongEntry> members = new List<SongEntry>();
                for (int i = 0; i < shown.Count; i++)
                    if (string.Equals(of[i], groups[g], StringComparison.OrdinalIgnoreCase)) members.Add(shown[i]);
                SongEntry h = new SongEntry();
                h.IsGroupHeader = true; h.GroupName = groups[g]; h.GroupCount = members.Count; h.Title = LibraryGroups.Show(groups[g]);
                rows.Add(h);
                if (!LibraryGroups.IsCollapsed(groups[g])) rows.AddRange(members);
            }
            return rows;
        }

        // 分组 / 速度记忆用的歌曲键
        public static string KeyOf(SongEntry e)
        {
            if (e == null) return "";
            if (e.Dir.Length > 0) return LibraryGroups.KeyOfProject(e.Dir);
            if (e.MidiPath.Length > 0) return LibraryGroups.KeyOfMidi(e.MidiPath);
            return LibraryGroups.KeyOfProject(e.ScorePath);
        }

        public void ToggleGroup(string g)
        {
            LibraryGroups.SetCollapsed(g, !LibraryGroups.IsCollapsed(g));
            ShowRows();
            for (int i = 0; i < List.Items.Count; i++) if (At(i).IsGroupHeader && At(i).GroupName == g) List.SelectedIndex = i;
        }

        // 拖到一行上 = 进那一行所在的组；拖到标题上 = 进那个组
        public void MoveToGroupOf(SongEntry from, SongEntry to)
        {
            if (from == null || to == null || from.IsGroupHeader || View != 0) return;
            string g = to.IsGroupHeader ? to.GroupName : LibraryGroups.GroupOf(KeyOf(to));
            LibraryGroups.SetGroup(KeyOf(from), g);
            Status.Text = "「" + from.Title + "」→ " + LibraryGroups.Show(g);
            ShowRows();
        }

        // 选中行所在的分组（标题行就是它自己）
        string SelectedGroup()
        {
            SongEntry e = Selected;
            if (e == null) return null;
            string g = e.IsGroupHeader ? e.GroupName : LibraryGroups.GroupOf(KeyOf(e));
            return g.Length > 0 ? g : null;
        }

        void OnRenameGroup()
        {
            string g = SelectedGroup();
            if (g == null) { Status.Text = "先选中一个分组（或组里的一首歌）"; return; }
            string n = Prompt.Ask(this, "重命名分组", "「" + g + "」改名为：", g);
            if (n != null) { LibraryGroups.Rename(g, n); ShowRows(); }
        }

        void OnDeleteGroup()
        {
            string g = SelectedGroup();
            if (g == null) { Status.Text = "先选中一个分组（或组里的一首歌）"; return; }
            if (MessageBox.Show(this, "删除分组「" + g + "」？组里的歌回到「未分组」，文件不动。", "删除分组", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            LibraryGroups.Delete(g);
            ShowRows();
        }

        void OnSelect()
        {
            if (loading) return;
            SongEntry e = Selected;
            List.BgImage = CoverArt.For(e);
            List.Invalidate();
            if (e == null || e.IsGroupHeader || e.FromCloud != null) return;
            decimal v = (decimal)Math.Max(0.2, Math.Min(2.0, SpeedOf(e)));
            loading = true; speedBox.Value = v; loading = false;
        }

        // ---------- 速度 ----------

        public static double SpeedOf(SongEntry e)
        {
            double v;
            if (SongSpeed.TryGet(KeyOf(e), out v)) return v;
            return S.Speed > 0 ? S.Speed : 1.0;
        }

        static void Guard(SongEntry e)
        {
            string err;
            List<MidiNote> ns = null;
            try { ns = NotesOf(e, out err); } catch { }
            Guard(e, ns);
        }

        static void Guard(SongEntry e, List<MidiNote> ns)
        {
            string tag;
            e.SpeedLevel = SpeedGuard.Check(ns, SpeedOf(e), out tag);
            e.SpeedTag = tag;
        }

        void OnSpeedChanged()
        {
            if (loading) return;
            SongEntry e = Selected;
            if (e == null || e.IsGroupHeader || e.FromCloud != null) return;
            SetSpeed(e, (double)speedBox.Value);
        }

        public void SetSpeed(SongEntry e, double v)
        {
            SongSpeed.Remember(KeyOf(e), v);
            Guard(e);
            List.Invalidate();
            Status.Text = "「" + e.Title + "」倍速 " + SpeedOf(e).ToString("0.00", CultureInfo.InvariantCulture) + (e.SpeedTag.Length > 0 ? " · " + e.SpeedTag : "");
        }

        // ---------- 音符 ----------

        // 曲库曲目读 notes.csv；MIDI 取旋律（和导入同一套）；口琴谱按键位换成音高
        public static List<MidiNote> NotesOf(SongEntry e, out string err)
        {
            err = "";
            if (e.Dir.Length > 0)
            {
                Project.MigrateMidiName(e.Dir, e.Title);
                Project.MigrateVelocity(e.Dir, e.Title);
                return Project.LoadNotes(e.Dir);
            }
            if (e.MidiPath.Length > 0)
            {
                int shift;
                MidiSong song;
                try { song = MidiReader.Read(e.MidiPath); }
                catch (Exception ex) { err = "读不了这个 MIDI：" + ex.Message; return null; }
                return Melody(song, out shift, out err);
            }
            if (e.ScorePath.Length > 0)
            {
                List<HNote> hn; string t; double bpm;
                HarmonicaScore.Load(e.ScorePath, out hn, out t, out bpm);
                return ScoreNotes(hn);
            }
            return null;
        }

        // KeyMap.Resolve 反过来：8 个键 = C4 起的 C D E F G A B C，左键降八度、右键升八度、中键升半音
        static readonly int[] KeyOffset = { 0, 2, 4, 5, 7, 9, 11, 12 };
        public static List<MidiNote> ScoreNotes(List<HNote> hn)
        {
            List<MidiNote> L = new List<MidiNote>();
            for (int i = 0; i < hn.Count; i++)
            {
                HNote h = hn[i];
                int p = 60 + KeyOffset[h.Key];
                if (h.Mod == EditorForm.ModDown || h.Mod == EditorForm.ModDownHalf) p -= 12;
                if (h.Mod == EditorForm.ModUp || h.Mod == EditorForm.ModUpHalf) p += 12;
                if (h.Mod == EditorForm.ModHalf || h.Mod == EditorForm.ModDownHalf || h.Mod == EditorForm.ModUpHalf) p += 1;
                MidiNote n = new MidiNote();
                n.Pitch = p; n.Start = h.Start; n.End = h.Start + h.Dur; n.Velocity = 90;
                L.Add(n);
            }
            return L;
        }

        // 选旋律轨 → 提取 → 转调（没设 Shift 就用八度规划）→ 可选裁长空白
        public static List<MidiNote> Melody(MidiSong song, out int shift, out string err)
        {
            shift = 0; err = "";
            List<TrackStat> stats = Analyzer.Analyze(song);
            int best = Analyzer.Recommend(stats);
            if (best < 0 || stats[best].IsDrum) { err = "没有能当旋律的音轨（需要一条不少于 8 个音、不是打击乐的轨）"; return null; }
            List<int> tracks = new List<int>(); tracks.Add(best);
            shift = S.Shift;
            if (shift == 0) shift = Analyzer.PlanOctave(Analyzer.ExtractMelody(song, tracks, false, 0, false, 0)).Shift;
            List<MidiNote> m = Analyzer.ExtractMelody(song, tracks, S.ReconstructRhythm, 0.05, S.FoldOutOfRange, shift);
            if (S.TrimSilence) Analyzer.TrimLongGaps(m, 3.0, 1.0);
            return m;
        }

        // 存进曲库的新文件夹（以曲名命名，重名加序号）；返回 Analyzer.Summary 或出错说明
        public static string ImportSong(MidiSong song, string title, string source, out string dir)
        {
            dir = "";
            int shift; string err;
            List<MidiNote> m = Melody(song, out shift, out err);
            if (m == null) return err;
            if (m.Count == 0) return "没有音符";
            string name = Project.MidiFileName(title);
            name = name.Substring(0, name.Length - 4);
            string d = Path.Combine(AppEnv.LibraryDir, name);
            for (int k = 2; Directory.Exists(d); k++) d = Path.Combine(AppEnv.LibraryDir, name + " (" + k + ")");
            Project.Save(d, m, title, song.BpmFirst, source, shift);
            dir = d;
            AppEnv.Log("导入曲库：" + source + " → " + d);
            return "已存入曲库「" + title + "」：" + Analyzer.Summary(m, 0);
        }

        public static string ImportMidi(string path, out string dir)
        {
            dir = "";
            MidiSong song;
            try { song = MidiReader.Read(path); }
            catch (Exception ex) { return "读不了这个 MIDI：" + ex.Message; }
            return ImportSong(song, Path.GetFileNameWithoutExtension(path), path, out dir);
        }

        void OnImportMidi()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "MIDI 文件|*.mid;*.midi|所有文件|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                ImportAndShow(d.FileName);
            }
        }

        void ImportAndShow(string path)
        {
            string dir;
            string r = ImportMidi(path, out dir);
            if (dir.Length > 0) ShowView(0);
            Status.Text = r;
            MessageBox.Show(this, r, "导入 MIDI");
        }

        void OnImportLibrary()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "选要并入的曲库文件夹（同名曲目跳过）";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                int n = AppEnv.ImportLibrary(d.SelectedPath);
                Status.Text = "从 " + d.SelectedPath + " 导入 " + n + " 首";
                Reload();
            }
        }

        void OnCopyLibrary()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "把曲库复制到这个文件夹（已有的不动）";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Status.Text = "已复制 " + AppEnv.CopyLibraryTo(d.SelectedPath) + " 首到 " + d.SelectedPath;
            }
        }

        void OnSongDir()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "选放口琴曲谱（.txt）的文件夹";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                S.SongDir = d.SelectedPath;
                S.Save(AppEnv.SettingsPath);
                ShowView(1);
            }
        }

        // ---------- 音频扒谱 ----------

        void OnAudio()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "音频|*.wav;*.mp3;*.flac;*.m4a;*.ogg|所有文件|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string audio = d.FileName;
                Status.Text = "正在扒谱：" + Path.GetFileName(audio) + " …";
                new Thread(delegate ()
                {
                    ConvResult res; string dir;
                    string r = AudioToLibrary(audio, out res, out dir);
                    BeginInvoke((Action)delegate
                    {
                        Status.Text = r;
                        if (dir.Length > 0) ShowView(0);
                        else Prompt.ShowText(this, "扒谱失败", r + "\n\n" + res.Log);
                    });
                }) { IsBackground = true }.Start();
            }
        }

        // 音频 → MIDI（Prism / basic-pitch）→ 清理 → 存入曲库
        public static string AudioToLibrary(string audio, out ConvResult res, out string dir)
        {
            dir = "";
            string flog;
            EnvFix.FfmpegBinDir(S.PythonExe, out flog);
            res = AudioMidi.Convert(audio, S.MidiFolder, S.PythonExe);
            if (!res.Ok) return "扒谱失败：没有生成 MIDI";
            MidiSong song;
            try { song = MidiReader.Read(res.MidFile); }
            catch (Exception ex) { return "读不了扒出来的 MIDI：" + ex.Message; }
            CleanStat st = NoteClean.ApplyTo(song, S.BuildCleanCfg());
            string r = ImportSong(song, Path.GetFileNameWithoutExtension(audio), audio, out dir);
            return r + " · 清理：" + st.Text() + " · " + res.UsedCmd;
        }

        // ---------- 播放 ----------

        // 按倍速换算时间后的音符
        static List<MidiNote> Timed(List<MidiNote> ns, double speed)
        {
            List<MidiNote> L = new List<MidiNote>();
            for (int i = 0; i < ns.Count; i++) { MidiNote n = ns[i].Clone(); n.Start /= speed; n.End /= speed; L.Add(n); }
            return L;
        }

        public static bool Demo(SongEntry e, out string msg)
        {
            List<MidiNote> ns = NotesOf(e, out msg);
            if (ns == null || ns.Count == 0) { if (msg.Length == 0) msg = "曲目里没有音符"; return false; }
            StopAll();
            List<MidiNote> t = Timed(ns, SpeedOf(e));
            int tb = MidiOut.TimbreFix(S.Timbre);
            HarmonicaSynth.Volume = S.Volume;
            MidiOut.SetVolume(S.Volume);
            if (MidiOut.TimbreIsSample(tb) && HarmonicaSynth.Available) return HarmonicaSynth.Play(t, out msg);
            if (!MidiOut.PlayDemo(t, MidiOut.TimbreProgram(tb), out msg)) return false;
            msg = "示范（" + MidiOut.TimbreName(tb) + "）：" + t.Count + " 个音，" + AppEnv.Fmt(MidiOut.DemoTotal(t));
            return true;
        }

        public static void StopAll()
        {
            KeyPlayer.Stop();
            HarmonicaSynth.Stop();
            MidiOut.StopDemo();
        }

        void OnDemo()
        {
            SongEntry e = Selected;
            if (e == null || e.IsGroupHeader) { Status.Text = "先选一首歌"; return; }
            string msg;
            if (e.FromCloud != null) { Listen(e.FromCloud); return; }
            Demo(e, out msg);
            Status.Text = msg;
        }

        // 自动演奏：返回状态说明
        public string AutoPlay(SongEntry e)
        {
            string err;
            List<MidiNote> ns = NotesOf(e, out err);
            if (ns == null || ns.Count == 0) return err.Length > 0 ? err : "曲目里没有音符";
            StopAll();
            KeyPlayer.Start(ns, SpeedOf(e), S.StartDelay, S.Humanize, delegate
            {
                try { BeginInvoke((Action)delegate { Status.Text = "演奏结束：送出 " + KeyPlayer.Sent + " 个音，跳过不可演奏的 " + KeyPlayer.Skipped + " 个"; }); } catch { }
            });
            return S.StartDelay + " 秒后开始演奏「" + e.Title + "」—— 现在切到游戏窗口";
        }

        void OnAutoPlay()
        {
            SongEntry e = Selected;
            if (e == null || e.IsGroupHeader || e.FromCloud != null) { Status.Text = "先选一首本地的歌"; return; }
            Status.Text = AutoPlay(e);
        }

        // ---------- 右键菜单 ----------

        void BuildContext()
        {
            ctx.Items.Clear();
            SongEntry e = Selected;
            if (e == null || e.IsGroupHeader) return;
            if (e.FromCloud != null)
            {
                CloudItem it = e.FromCloud;
                ctx.Items.Add("下载", null, delegate { Status.Text = DownloadRow(e); List.Invalidate(); });
                ctx.Items.Add("试听", null, delegate { Listen(it); });
                ctx.Items.Add("收藏 / 取消收藏", null, delegate { bool on; int n; string m; Cloud.Fav(it.Name, out on, out n, out m); Status.Text = m + "（共 " + n + " 人收藏）"; });
                ctx.Items.Add("评论...", null, delegate { OnComments(it); });
                ctx.Items.Add("举报...", null, delegate { string r = Prompt.Ask(this, "举报", "举报「" + it.Title() + "」的原因：", ""); if (r != null) { string m; Cloud.Report(it.Name, r, out m); Status.Text = m; } });
                ctx.Items.Add("删除", null, delegate { OnCloudDelete(it); });
                ctx.Items.Add("详情", null, delegate { string m = Cloud.MetaOf(it.Name); Prompt.ShowText(this, "详情", it.Name + "\n" + it.SizeText() + " · " + it.Stamp + "\n\n" + (m.Length > 0 ? m : "没有更多信息")); });
                ctx.Items.Add("积分榜", null, delegate { string err; string r = Cloud.ScoreBoard(it.Title(), out err); Prompt.ShowText(this, "积分榜 · " + it.Title(), r ?? err); });
                return;
            }
            string k = SongMarks.KeyOf(e);
            ctx.Items.Add(SongMarks.IsFav(k) ? "取消收藏" : "收藏", null, delegate { SongMarks.ToggleFav(k); ShowRows(); });
            ctx.Items.Add(SongMarks.IsWish(k) ? "取消想学" : "想学", null, delegate { SongMarks.ToggleWish(k); ShowRows(); });
            ctx.Items.Add("示范", null, delegate { OnDemo(); });
            ctx.Items.Add("演奏（送键）", null, delegate { OnAutoPlay(); });
            if (e.ScorePath.Length > 0) return;
            ToolStripMenuItem mv = new ToolStripMenuItem("移到分组");
            List<string> gs = LibraryGroups.Groups(); gs.Add(LibraryGroups.Ungrouped);
            foreach (string g in gs) { string g2 = g; mv.DropDownItems.Add(LibraryGroups.Show(g), null, delegate { LibraryGroups.SetGroup(KeyOf(e), g2); ShowRows(); }); }
            ctx.Items.Add(mv);
            if (e.MidiPath.Length > 0) ctx.Items.Add("存入曲库", null, delegate { ImportAndShow(e.MidiPath); });
            ctx.Items.Add("上传到云曲库...", null, delegate { OnUpload(e); });
        }

        // ---------- 云曲库 ----------

        public string SearchCloud(string kw)
        {
            string msg;
            List<CloudItem> items = Cloud.Search(kw, out msg);
            HashSet<string> names = Cloud.LocalNames();
            cloudAll = new List<SongEntry>();
            for (int i = 0; i < items.Count; i++)
            {
                SongEntry e = new SongEntry();
                e.FromCloud = items[i];
                e.Title = items[i].Title();
                e.Badge = items[i].OnMachine() || Cloud.HasLocal(names, items[i].Name) ? "本地已有" : (items[i].Downloaded ? "已下载" : "在线");
                cloudAll.Add(e);
            }
            RefreshCloudText();
            Status.Text = msg;
            return msg;
        }

        // 副标题里有捐赠人 / 来源 / 作曲者（KickExtras 拉回来以后要刷新）
        void RefreshCloudText()
        {
            for (int i = 0; i < cloudAll.Count; i++) cloudAll[i].Sub = cloudAll[i].FromCloud.SubText() + " · " + cloudAll[i].FromCloud.SizeText();
            if (View == 2) ShowRows();
        }

        // CloudSort：0 时间 1 名称 2 热度 3 下载；CloudSortDir 每种一位，1=从大到小
        List<SongEntry> SortedCloud()
        {
            List<SongEntry> L = cloudAll;
            int mode = S.CloudSort;
            string[] dirs = (S.CloudSortDir ?? "").Split(',');
            int sign = mode < dirs.Length && dirs[mode].Trim() == "0" ? 1 : -1;
            Comparison<SongEntry> cmp = delegate (SongEntry a, SongEntry b)
            {
                CloudItem x = a.FromCloud, y = b.FromCloud;
                int c;
                if (mode == 0) c = string.CompareOrdinal(x.Stamp, y.Stamp);
                else if (mode == 1) c = string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                else if (mode == 2) c = (x.Likes + x.Downloads).CompareTo(y.Likes + y.Downloads);
                else c = x.Downloads.CompareTo(y.Downloads);
                return c * sign;
            };
            // OrderBy 是稳定排序：同值保持服务器给的顺序
            return L.OrderBy(e => e, Comparer<SongEntry>.Create(cmp)).ToList();
        }

        void FlipSort()
        {
            List<string> dirs = new List<string>((S.CloudSortDir ?? "").Split(','));
            while (dirs.Count < 4) dirs.Add("1");
            dirs[S.CloudSort] = dirs[S.CloudSort].Trim() == "0" ? "1" : "0";
            S.CloudSortDir = string.Join(",", dirs.ToArray());
            S.Save(AppEnv.SettingsPath);
            ShowRows();
        }

        public string LikeRow(SongEntry e)
        {
            if (e == null || e.FromCloud == null) return "";
            int n; bool on; string err;
            if (!Cloud.Like(e.FromCloud.Name, out n, out on, out err)) return "点赞失败：" + err;
            e.FromCloud.Likes = n; e.FromCloud.Mine = on;
            e.Sub = e.FromCloud.SubText() + " · " + e.FromCloud.SizeText();
            List.Invalidate();
            return on ? "已点赞「" + e.Title + "」" : "已取消点赞「" + e.Title + "」";
        }

        public string DownloadRow(SongEntry e)
        {
            string path, msg;
            if (!Cloud.DownloadTo(e.FromCloud, out path, out msg)) return msg;
            e.FromCloud.LocalPath = path;
            e.Badge = "本地已有";
            return msg + (Cloud.LastFree ? "（免费）" : "");
        }

        // 试听：下载到缓存目录，不扣分，然后示范
        public string Listen(CloudItem it)
        {
            string path, msg;
            if (!Cloud.DownloadToDir(it, AppEnv.CacheDir, out path, out msg, true)) { Status.Text = msg; return msg; }
            SongEntry e = new SongEntry(); e.MidiPath = path; e.Title = it.Title();
            Demo(e, out msg);
            Status.Text = msg;
            return msg;
        }

        void OnComments(CloudItem it)
        {
            string err;
            List<string[]> cs = Cloud.Comments(it.Name, out err);
            StringBuilder sb = new StringBuilder();
            foreach (string[] c in cs) sb.Append(c[2]).Append(" · ").Append(c[3]).Append("\n").Append(c[4]).Append("\n\n");
            string t = Prompt.Ask(this, "评论 · " + it.Title(), (cs.Count == 0 ? (err.Length > 0 ? err : "还没有评论") : cs.Count + " 条评论（点「取消」只看）") + "\n写一条：", "");
            if (sb.Length > 0) Prompt.ShowText(this, "评论 · " + it.Title(), sb.ToString());
            if (t != null && t.Length > 0) { string m; Cloud.AddComment(it.Name, t, out m); Status.Text = m; }
        }

        void OnCloudDelete(CloudItem it)
        {
            if (MessageBox.Show(this, "从云曲库删除「" + it.Name + "」？", "删除", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            string m;
            if (Cloud.Delete(it, out m)) SearchCloud(searchBox.Text);
            Status.Text = m;
        }

        // 上传：既不是管理员也没登记过，先登记（名字 + 邀请码）
        public static bool UploadSong(SongEntry e, string src, string by, string name, string invite, out string msg)
        {
            if (!Cloud.IsAdmin() && !Cloud.HasDevice())
            {
                if (!Cloud.Enroll(name, invite, out msg)) { msg = "登记失败：" + msg; return false; }
                Cloud.SaveInviteHint(invite);
                string m2;
                Cloud.SetUserName(name, out m2);
            }
            string mid = e.Dir.Length > 0 ? Project.FindMidi(e.Dir, e.Title) : e.MidiPath;
            return Cloud.Upload(mid, e.Title, src, by, out msg);
        }

        void OnUpload(SongEntry e)
        {
            string name = "", invite = "";
            if (!Cloud.IsAdmin() && !Cloud.HasDevice())
            {
                name = Prompt.Ask(this, "登记上传者", "第一次上传：你的名字（会显示在曲名后面）", Cloud.UserName());
                if (name == null) return;
                invite = Prompt.Ask(this, "登记上传者", "站长给的邀请码：", Cloud.InviteHint());
                if (invite == null) return;
            }
            string src = Prompt.Ask(this, "上传", "来源（游戏 / 动画 / 专辑，可留空）：", "");
            if (src == null) return;
            string by = Prompt.Ask(this, "上传", "原曲作者（可留空）：", "");
            if (by == null) return;
            string msg;
            UploadSong(e, src, by, name, invite, out msg);
            MessageBox.Show(this, msg, "上传到云曲库");
        }

        void OnLogin()
        {
            string n = Prompt.Ask(this, "登录", "名字或邮箱：", Cloud.UserName());
            if (n == null) return;
            string p = Prompt.Ask(this, "登录", "密码：", "", true);
            if (p == null) return;
            string m;
            Cloud.Login(n, p, out m);
            Status.Text = m;
        }

        void OnRegister()
        {
            string mail = Prompt.Ask(this, "注册", "邮箱（验证码会发到这里）：", "");
            if (mail == null) return;
            string m;
            if (!Cloud.SendRegCode(mail, out m)) { Status.Text = m; return; }
            string code = Prompt.Ask(this, "注册", m + "\n验证码：", "");
            if (code == null) return;
            string pwd = Prompt.Ask(this, "注册", "设一个密码：", "", true);
            if (pwd == null) return;
            string name = Prompt.Ask(this, "注册", "名字：", Cloud.UserName());
            if (name == null) return;
            Cloud.Register(mail, code, pwd, name, out m);
            Status.Text = m;
        }

        void OnDonateAdd()
        {
            string n = Prompt.Ask(this, "新增捐赠", "捐赠人名字：", "");
            if (n == null) return;
            string a = Prompt.Ask(this, "新增捐赠", "金额：", "");
            double amt;
            if (a == null || !double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out amt)) return;
            string note = Prompt.Ask(this, "新增捐赠", "备注：", "") ?? "";
            string e;
            Status.Text = Cloud.DonateAdd(n, amt, note, out e) ?? e;
        }

        // 公告：onlyNew 时只给没看过的，并记进 AnnounceSeen
        public static string AnnouncementText(bool onlyNew)
        {
            string err;
            List<string[]> list = Cloud.Announcements(out err);
            if (list.Count == 0) return onlyNew ? "" : (err.Length > 0 ? err : "没有公告");
            List<string> seen = new List<string>((S.AnnounceSeen ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            StringBuilder sb = new StringBuilder();
            int before = seen.Count;
            foreach (string[] a in list)
            {
                if (onlyNew && seen.Contains(a[0])) continue;
                if (!seen.Contains(a[0])) seen.Add(a[0]);
                sb.Append(a[1]).Append(a[2].Length > 0 ? "（" + a[2] + "）" : "").Append("\n").Append(a[3]).Append("\n\n");
            }
            // 有新看过的公告才存盘
            if (seen.Count > before) { S.AnnounceSeen = string.Join(",", seen.ToArray()); S.Save(AppEnv.SettingsPath); }
            return sb.ToString().Trim();
        }
    }
}
