/*
 * Exercises the Cloud client and MainForm's cloud view, checking server-side effects through the
 * fixture's CloudData folder and CloudOut output. Identity lives in files under AppEnv.Root.
 * cloud_admin.txt holds the admin token and cloud_user.txt the uploader name, and Forget deletes
 * these and cloud_id.txt and then logs out, so a scenario starts anonymous. Put uploads a freshly
 * generated MIDI as admin and returns the cloud name title_uploader.mid. Find searches that name
 * again so a test reads the server's current counters. The tests use distinct titles so their
 * uploads do not collide.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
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
    public class CloudTests
    {
        /// <summary>
        /// Bumped by every Mid call, giving each generated file a new path and different content.
        /// </summary>
        static int made;
        static string Root(string f) { return Path.Combine(AppEnv.Root, f); }

        static void Admin(bool on)
        {
            // Writing the fixture's AdminToken makes the following Cloud calls act as admin;
            // deleting the file removes that.
            if (on) File.WriteAllText(Root("cloud_admin.txt"), AdminToken);
            else File.Delete(Root("cloud_admin.txt"));
        }

        static void Forget()
        {
            Admin(false);
            File.Delete(Root("cloud_id.txt"));
            File.Delete(Root("cloud_user.txt"));
            // The three deletes come first: File.Delete does not throw when the file is missing,
            // so Forget works from any state.
            Cloud.Logout();
        }

        // a MIDI file whose content no other test uploads
        static string Mid(string title)
        {
            made++;
            // The second pitch is 60 + made % 20, so the content differs between calls (the third
            // call puts 63 there). The same pitch comes back every 20 calls, but the titles still
            // differ.
            return Midi(Path.Combine(Tmp, "up", made + ".mid"), Track(title, Seq(60, 60 + made % 20, 62, 64, 65, 67, 69, 71)));
        }

        // uploads as admin under the uploader name `who`; returns the cloud name
        static string Put(string title, string who, string src = "", string by = "")
        {
            // Clears any earlier identity and then uploads as admin, because an anonymous device's
            // upload is refused. Forget runs again afterwards so the calling test carries on
            // anonymous.
            Forget();
            Admin(true);
            File.WriteAllText(Root("cloud_user.txt"), who);
            string msg;
            Assert.True(Cloud.Upload(Mid(title), title, src, by, out msg), msg);
            Forget();
            return title + "_" + who + ".mid";
        }

        static CloudItem Find(string name)
        {
            string msg;
            // Single throws unless exactly one result has this exact name, which catches duplicate
            // uploads.
            return Cloud.Search(Path.GetFileNameWithoutExtension(name), out msg).Single(i => i.Name == name);
        }

        [Fact]
        public void SearchWithAndWithoutKeywordFillsTheCloudRows()
        {
            ClearLibrary();
            // Two uploads guarantee that the blank-keyword search below returns at least two rows.
            Put("晴天", "root");
            Put("稻香", "root");
            string msg;
            Assert.True(Cloud.Search("", out msg).Count >= 2);
            Assert.StartsWith("云曲库共", msg);
            using (MainForm f = new MainForm())
            {
                // With View set to 2, SearchCloud fills f.List with cloud rows and returns the
                // match summary.
                f.View = 2;
                Assert.Equal("云曲库匹配 1 首", f.SearchCloud("晴天"));
                SongEntry row = f.List.Items.Cast<SongEntry>().Single();
                Assert.Equal("晴天", row.Title);
                Assert.Equal("在线", row.Badge);
                Assert.StartsWith("root · 还没人觉得很赞", row.Sub);
                // Once a MIDI with the same title is in the MIDI folder, the next search marks the
                // row as already local.
                Midi(Path.Combine(AppEnv.S.MidiFolder, "晴天.mid"), Track("m", Seq(60)));
                f.SearchCloud("晴天");
                Assert.Equal("本地已有", ((SongEntry)f.List.Items[0]).Badge);
                // CloudSort picks the sort column and CloudSortDir holds one direction flag per
                // column. With column 1, changing the second flag from 0 to 1 must exactly reverse
                // the list, and the first order must equal an ordinal case-insensitive sort by
                // title.
                AppEnv.S.CloudSort = 1;
                AppEnv.S.CloudSortDir = "1,0,1,1";
                // "_root" matches every upload made by Put with uploader root, so several rows get
                // sorted.
                f.SearchCloud("_root");
                List<string> asc = f.List.Items.Cast<SongEntry>().Select(r => r.Title).ToList();
                AppEnv.S.CloudSortDir = "1,1,1,1";
                // ShowRows sorts the rows already loaded again without a new search.
                f.ShowRows();
                List<string> desc = f.List.Items.Cast<SongEntry>().Select(r => r.Title).ToList();
                Assert.Equal(asc.OrderBy(t => t, System.StringComparer.OrdinalIgnoreCase), asc);
                asc.Reverse();
                Assert.Equal(asc, desc);
            }
            // Restores the shared sort settings so later tests see the same order.
            AppEnv.S.CloudSort = 2; AppEnv.S.CloudSortDir = "1,0,1,1";
            ClearLibrary();
        }

        [Fact]
        public void DownloadAndListen()
        {
            ClearLibrary();
            string name = Put("下载曲", "root");
            using (MainForm f = new MainForm())
            {
                f.View = 2;
                f.SearchCloud("下载曲");
                SongEntry row = (SongEntry)f.List.Items[0];
                // The first download reports the cloud name, saves it into the MIDI folder and
                // turns the row's badge into already local.
                Assert.Equal("已下载：" + name, f.DownloadRow(row));
                Assert.Equal("本地已有", row.Badge);
                Assert.True(File.Exists(Path.Combine(AppEnv.S.MidiFolder, name)));
                Assert.EndsWith("（免费）", f.DownloadRow(row));      // the second time is free
                CloudItem it = Find(name);
                Assert.True(it.Downloaded && it.OnMachine());
                // Both download calls are counted, even the free second one.
                Assert.Equal(2, it.Downloads);
                AppEnv.S.Timbre = 1;
                // Listen renders a preview with the current Timbre and caches the file in
                // AppEnv.CacheDir.
                Assert.StartsWith("示范渲染完成：8 个音", f.Listen(it));
                Assert.True(File.Exists(Path.Combine(AppEnv.CacheDir, name)));
                Assert.Equal(2, Find(name).Downloads);               // listening is not counted
                // Stops the preview playback before the form is disposed.
                MainForm.StopAll();
            }
            // The downloaded file shows up as a local song with the MIDI badge, titled by its file
            // name.
            Assert.Contains(MainForm.LocalSongs(), e => e.Title == "下载曲_root" && e.Badge == "MIDI");
            ClearLibrary();
        }

        [Fact]
        public void LikeTogglesOnAndOff()
        {
            string name = Put("点赞曲", "root");
            using (MainForm f = new MainForm())
            {
                f.View = 2;
                f.SearchCloud("点赞曲");
                SongEntry row = (SongEntry)f.List.Items[0];
                // LikeRow toggles the like and updates the row in place: the Mine flag, the Likes
                // count and the subtitle text.
                Assert.Equal("已点赞「点赞曲」", f.LikeRow(row));
                Assert.True(row.FromCloud.Mine);
                Assert.Equal(1, row.FromCloud.Likes);
                Assert.StartsWith("root · 1 人觉得很赞", row.Sub);
                Assert.True(Find(name).Mine);
                // A second call takes the like back; Find confirms the server count returns to 0.
                Assert.Equal("已取消点赞「点赞曲」", f.LikeRow(row));
                Assert.Equal(0, Find(name).Likes);
            }
        }

        static string Register(string mail, string name)
        {
            string msg;
            Assert.True(Cloud.SendRegCode(mail, out msg), msg);
            string code = "";
            // Waits until the server's output, read under the CloudOut lock, shows a six-digit
            // code after this mail address.
            Poll(() => { lock (CloudOut) { Match m = Regex.Match(CloudOut.ToString(), Regex.Escape(mail) + " → (\\d{6})"); code = m.Success ? m.Groups[1].Value : ""; } return code.Length > 0; });
            // A wrong code is tried first, so the test proves the real code is what makes
            // registration succeed.
            Assert.False(Cloud.Register(mail, "000000x", "pw", name, out msg));
            Assert.Equal("验证码不对", msg);
            Assert.True(Cloud.Register(mail, code, "pw", name, out msg), msg);
            return msg;
        }

        [Fact]
        public void RegisterLoginBalanceAndLogout()
        {
            Forget();
            string name = Put("积分曲", "root");
            // Registering also logs in, so a session cookie and a uid starting with "u" exist
            // afterwards.
            Assert.StartsWith("注册成功", Register("ming@example.com", "小明"));
            Assert.True(Cloud.HasCookie());
            Assert.StartsWith("u", Cloud.LoginUid());
            string err;
            // A new account starts with 10 points, and the download below costs 2.
            Assert.Equal(10, Cloud.GetBalance(out err));
            string path, msg;
            Assert.True(Cloud.DownloadToDir(Find(name), Path.Combine(Tmp, "dl"), out path, out msg));
            Assert.Equal(8, Cloud.GetBalance(out err));               // a download costs Cloud.DlCost
            Cloud.Logout();
            Assert.Equal(-1, Cloud.GetBalance(out err));
            Assert.Equal("未登录", err);
            // Logging in with a wrong password fails; logging in by mail with the right one gets
            // the same balance back.
            Assert.False(Cloud.Login("小明", "wrong", out msg));
            Assert.Equal("名字或密码不对", msg);
            Assert.True(Cloud.Login("ming@example.com", "pw", out msg));
            Assert.Equal(8, Cloud.GetBalance(out err));
            Cloud.Logout();
            // an https address whose server does not speak TLS: the password is not sent again over plain http
            FieldInfo picked = typeof(Cloud).GetField("picked", BindingFlags.NonPublic | BindingFlags.Static);
            // The private static field "picked" holds the chosen server address; the test swaps
            // its scheme and restores it in the finally block.
            string url = (string)picked.GetValue(null);
            picked.SetValue(null, url.Replace("http://", "https://"));
            try { Assert.False(Cloud.Login("ming@example.com", "pw", out msg)); }
            finally { picked.SetValue(null, url); }
            // The failed https login leaves no cookie.
            Assert.False(Cloud.HasCookie());
        }

        [Fact]
        public void FavouritesAndCommentsNeedAnAccount()
        {
            Forget();
            string name = Put("收藏曲", "root");
            bool on; int total; string msg;
            // While anonymous, commenting is refused.
            Assert.False(Cloud.AddComment(name, "好听", out msg));
            Assert.Equal("请先登录再评论", msg);
            Register("hong@example.com", "小红");
            // Fav toggles: the first call turns it on with a total of 1, and the second call turns
            // it off and removes the song from Favs.
            Assert.True(Cloud.Fav(name, out on, out total, out msg));
            Assert.True(on);
            Assert.Equal(1, total);
            string err;
            Assert.Contains(name, Cloud.Favs(out err));
            Assert.True(Cloud.AddComment(name, "好听", out msg), msg);
            string[] c = Cloud.Comments(name, out err).Single();
            // Each comment is a string array; index 1 is the song, 2 the author and 4 the text.
            Assert.Equal(new[] { name, "小红", "好听" }, new[] { c[1], c[2], c[4] });
            Assert.True(Cloud.Fav(name, out on, out total, out msg));
            Assert.False(on);
            Assert.DoesNotContain(name, Cloud.Favs(out err));
            Cloud.Logout();
        }

        [Fact]
        public void ReportReachesTheServer()
        {
            string name = Put("举报曲", "root");
            string msg;
            Assert.True(Cloud.Report(name, "抄袭", out msg));
            Assert.Equal("已收到举报，站长会处理", msg);
            // A report is only checked by finding its reason in the server's state.json.
            Assert.Contains("抄袭", File.ReadAllText(Path.Combine(CloudData, "state.json")));
        }

        [Fact]
        public void UploadAsAnEnrolledDeviceAndDeleteOnlyYourOwn()
        {
            Forget();
            ClearLibrary();
            string others = Put("别人的", "root");
            // ClearLibrary above ensures this is the only local song, so LocalSongs().Single()
            // finds it.
            Project.Save(Path.Combine(AppEnv.LibraryDir, "小溪"), Seq(60, 62, 64, 65, 67, 69, 71, 73), "小溪", 120, "", 0);
            SongEntry e = MainForm.LocalSongs().Single();
            string msg;
            // With an uploader name given, UploadSong first enrolls this device with the invite
            // key; a wrong key fails before any upload.
            Assert.False(MainForm.UploadSong(e, "", "", "阿明", "wrong", out msg));
            Assert.Equal("登记失败：邀请码不对", msg);
            Assert.True(MainForm.UploadSong(e, "游戏", "某人", "阿明", InviteKey, out msg), msg);
            Assert.StartsWith("已上传到云曲库 ✓（小溪_阿明.mid", msg);
            // After enrolling, the invite key is kept and InviteHint returns it.
            Assert.Equal(InviteKey, Cloud.InviteHint());
            Assert.StartsWith("来源：游戏\n原曲作者：某人\n上传者：阿明", Cloud.MetaOf("小溪_阿明.mid"));
            // Blank fields reuse the stored identity. Uploading identical content again is refused
            // as a duplicate.
            Assert.False(MainForm.UploadSong(e, "", "", "", "", out msg));
            Assert.StartsWith("这首云端已经有了", msg);
            // The song is changed but keeps its title, so the refusal is now a name clash instead.
            Project.Save(Path.Combine(AppEnv.LibraryDir, "小溪"), Seq(72, 71), "小溪", 120, "", 0);
            Assert.False(MainForm.UploadSong(e, "", "", "", "", out msg));
            Assert.StartsWith("上传被拒绝：云端已经有这个名字了", msg);
            // An enrolled device may delete only its own uploads; once the admin token is present,
            // the other uploader's song can go too.
            Assert.False(Cloud.Delete(Find(others), out msg));
            Assert.StartsWith("删除失败", msg);
            Assert.True(Cloud.Delete(Find("小溪_阿明.mid"), out msg));
            Admin(true);
            Assert.True(Cloud.Delete(Find(others), out msg));
            Assert.Equal("已从云曲库删除：" + others, msg);
            Forget();
            ClearLibrary();
        }

        [Fact]
        public void UploadRefusesBlockWordsAndUnknownUploaders()
        {
            Forget();
            string msg;
            // Without an admin token or an enrolled uploader, an upload is refused.
            Assert.False(Cloud.Upload(Mid("x"), "我的曲", out msg));
            Assert.StartsWith("还没有登记过上传者身份", msg);
            Admin(true);
            // With admin rights, the block-word check still refuses the title, and the search
            // confirms nothing was stored.
            Assert.False(Cloud.Upload(Mid("x"), "纳粹进行曲", out msg));
            Assert.Contains("歌名里含违规词：「纳粹」", msg);
            Assert.Empty(Cloud.Search("纳粹进行曲", out msg));
            Forget();
        }

        [Fact]
        public void AnnouncementsAreShownOnce()
        {
            // With the seen marker reset, AnnouncementText(true) returns the announcement once. It
            // then saves the marker into the settings file, so a second call returns "". Passing
            // false returns the text anyway.
            AppEnv.S.AnnounceSeen = "";
            Assert.Equal("欢迎（2026-12-01）\n云曲库开张", MainForm.AnnouncementText(true));
            Assert.Equal("", MainForm.AnnouncementText(true));
            Assert.Equal("7", Settings.Load(AppEnv.SettingsPath).AnnounceSeen);
            Assert.Contains("云曲库开张", MainForm.AnnouncementText(false));
        }

        [Fact]
        public void UpdateCheckAndTheMinimumVersionGate()
        {
            string v = Path.Combine(CloudData, "version-music.txt");
            // The version file's lines are: version, release notes, download link, then a minver
            // line.
            File.WriteAllText(v, "1.2.0\n修了一些问题\nhttp://127.0.0.1/dl\nminver=1.1\n");
            try
            {
                string msg;
                Assert.True(Cloud.CheckUpdate(out msg));
                Assert.StartsWith("发现新版本 v1.2.0（你现在是 v1.0.0）\n\n修了一些问题", msg);
                Assert.Contains("云曲库现在只对 v1.1 以上开放", msg);
                // With minver above the running version, the cloud refuses searches; the finally
                // block clears Cloud.MinVer again.
                Assert.Empty(Cloud.Search("", out msg));
                Assert.StartsWith("云曲库需要 v1.1", msg);
                // The same version as the running one makes CheckUpdate return false.
                File.WriteAllText(v, "1.0.0\n\n");
                Assert.False(Cloud.CheckUpdate(out msg));
                Assert.Equal("已经是最新版（v1.0.0）", msg);
            }
            finally { File.Delete(v); Cloud.MinVer = ""; }
        }

        [Fact]
        public void DonorsAndSourcesShowInTheRows()
        {
            Forget();
            string name = Put("捐赠曲", "阿亮", "某游戏", "某作曲");
            string err;
            // Without admin rights DonateAdd returns null; as admin it returns text starting with
            // OK.
            Assert.Null(Cloud.DonateAdd("阿亮", 20, "加油", out err));
            Admin(true);
            Assert.StartsWith("OK", Cloud.DonateAdd("阿亮", 20, "加油", out err));
            Assert.Contains("阿亮 · 20.00 元 · 加油", Cloud.DonateBoard(out err));
            bool done = false;
            // KickExtras loads the donor and source data in the background and then calls the
            // delegate; Poll waits until both show up in the caches.
            Cloud.KickExtras(delegate { done = Cloud.IsDonorCached("阿亮") && Cloud.SrcOf(name) == "某游戏"; });
            Poll(() => done);
            // SubText starts with the donor name plus ♥, then the source and the original
            // composer.
            Assert.StartsWith("阿亮♥ · 某游戏 · 某作曲 · ", Find(name).SubText());
            Assert.StartsWith("OK", Cloud.DonateDel("阿亮", out err));
            Assert.DoesNotContain("阿亮", Cloud.DonateBoard(out err));
            Forget();
        }

        [Fact]
        public void SelfTestMetaAndScoreBoard()
        {
            Forget();
            // Anonymous, the upload step of the self-test fails; with the admin token both the
            // online and upload steps succeed.
            Assert.Contains("上传测试：失败", Cloud.SelfTest());
            Admin(true);
            string t = Cloud.SelfTest();
            Assert.Contains("在线检查：成功", t);
            Assert.Contains("上传测试：成功", t);
            string err;
            // A song without any scores gets a fixed text rather than an empty board.
            Assert.Equal("这首还没有成绩", Cloud.ScoreBoard("晴天", out err));
            Forget();
        }
    }
}
