/*
 * Client for a remote MIDI library server, built on HttpWebRequest and plain UTF-8 text replies.
 * Url() picks a base address once per session by pinging candidates in order. Every request is
 * built by Make, which adds the token, version and channel headers, the optional no-cache header
 * and the shared cookie jar. GetText, PostText and PostTextAuth retry across six request variants
 * and turn exceptions into readable text through Friendly; the two-argument GetText and Report try
 * only once. Identity lives in small files under AppEnv.Root, and static fields such as picked,
 * cookieJar, freshUntilTicks, donors, metaMap and MinVer carry state between calls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace PritaTia
{
    // 云曲库 v3.81
    // 设计原则：默认拿来就用（已经夹了一个云端地址兜底），设置里填地址只是「可选的临时优化」。
    // 走 HTTPS，连不通自动退回 HTTP；头里带 X-DM-Token 做极简身份校验。
    // 响应体都是明文 UTF-8：路径 | 大小 | 上传时间。
    public static class Cloud
    {
        /// <summary>
        /// The loop index 0 to 5 of every retry loop picks the variant: 1 sends HTTP/1.0, 2 skips
        /// the proxy, 3 sends a chunked POST body, 4 forces TLS 1.0, and 0 and 5 use the ordinary
        /// settings.
        /// </summary>
        const int Attempts = 6;     // 六种发法轮流试
                                     // v3.81 积分反刷 · DL 下载单价
        public const int DlCost = 2;
        public const int DlDayMax = 20;

        /// <summary>
        /// Url() is the only place that assigns this, and nothing in this class clears it, so a
        /// later change to the CloudUrl setting is not probed again during the same process.
        /// </summary>
        static string picked;   // 本次会话实际选用的地址

        /// <summary>
        /// CheckUpdate replaces this when the version file carries an entry starting with "http".
        /// </summary>
        public static string UpdateUrl = "http://203.0.113.10/beldara/";
        public static string DownloadPage = "http://203.0.113.10/beldara/download";
        /// <summary>
        /// Empty means there is no gate: IsTooOld returns false until CheckUpdate fills this from a
        /// "minver=" line.
        /// </summary>
        public static string MinVer = "";       // 新版下限：低于它的旧版连不上云曲库
        /// <summary>
        /// Search sets this when a failed listing's error text contains the server's old-version
        /// marker.
        /// </summary>
        public static string LastBlocked = "";  // 最近一次被挡的原因

        // 云曲库不收录含下列词的歌名。
        // 匹配时会去掉空格/短横线/~ _ . ' 之类符号再比对：「魔法科高中的の劣等生」会命中「魔法科高中的劣等生」。
        // 想再加就往下面继续追加。
        public static readonly string[] BlockWords = new string[] {
            // ── v3.15 新增：政治 / 极端意识形态 / 恐怖主义 ──
            // 中文
            "台独", "藏独", "疆独", "港独", "东突", "反共", "反华", "反政府", "颠覆政权",
            "法轮功", "六四", "支那", "东亚病夫", "辱华", "排华", "中国猪", "滚回中国",
            "chingchong", "ching chong",
            // 纳粹 / 极端意识形态
            "纳粹", "纳粹主义", "希特勒", "第三帝国", "党卫军",
            // 恐怖主义
            "恐怖主义", "恐怖分子", "伊斯兰国", "基地组织", "塔利班",
            // 英文
            "nazi", "hitler", "third reich", "waffen ss", "heil hitler",
            "isis", "isil", "al qaeda", "taliban", "jihad",
            // v3.33
            "陈柏源", "闽南狼", "大支", "田馥甄", "林宥嘉",
            "奥野晃士", "the rampage", "soldier love", "堀越耕平", "志贺丸太",
            "李香兰", "山口淑子", "支那之夜", "南京沦陷歌", "汉口攻略之歌",
            "神风特攻队", "离岛", "辣的",
            "我的英雄学院", "在异世界开拓第二人生", "吉伊卡哇", "雷电18号", "魔法科高中的劣等生",
        };

        /// <summary>
        /// Jar() creates this lazily and seeds it from cloud_cookie.txt. Make attaches the same
        /// instance to every request, so cookies set by one reply go out with the next. Logout
        /// swaps in an empty container.
        /// </summary>
        static CookieContainer cookieJar;   // v3.29：登录状态靠这个在请求之间保一次就行

        // v3.50：有操作的那一刻置位，之后一小段时间请求服务器绕过缓存
        static long freshUntilTicks;

        // 最近一次下载拿回来的「免费下载」标记
        public static bool LastFree;
        /// <summary>
        /// Null until the KickExtras background thread finishes, so IsDonorCached answers false
        /// before then. The set is built case-insensitive.
        /// </summary>
        static HashSet<string> donors;
        /// <summary>
        /// Filled by KickExtras from trimmed first fields, using the default case-sensitive
        /// comparer, so MetaField lookups must match case.
        /// </summary>
        static Dictionary<string, string[]> metaMap; // name -> [src, composer]  v3.51
        /// <summary>
        /// KickExtras sets each flag to true and nothing resets it, so each list is fetched at most
        /// once per process.
        /// </summary>
        static bool donorsBusy, metaBusy;

        /// <summary>
        /// Each global setting sits in its own try, so one failing assignment does not stop the
        /// others. Make later overwrites SecurityProtocol on every attempt.
        /// </summary>
        static Cloud()
        {
            // v3.7：.NET 4.x 默认只协商 TLS 1.0，连不上 HTTPS 443；显式打开新协议。
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            try { ServicePointManager.Expect100Continue = false; } catch { }   // 省一次 100-continue 往返
            try { ServicePointManager.DefaultConnectionLimit = 8; } catch { }
        }

        static string Clean(string u)
        {
            if (u == null) return "";
            u = u.Trim();
            while (u.Length > 8 && u[u.Length - 1] == '/') u = u.Substring(0, u.Length - 1);
            return u;
        }

        // ===== 候选地址：按优先级一路试下去，第一个通的就用 =====
        static string[] Candidates()
        {
            // Order is priority: the user's setting comes first if it is non-empty after Clean,
            // then the four built-in addresses. Url() tries them in this order.
            List<string> l = new List<string>();
            string c = AppEnv.S != null ? Clean(AppEnv.S.CloudUrl) : "";
            if (c.Length > 0) l.Add(c);                                                     // 用户填的
            l.Add("https://203.0.113.10/beldara");                                       // IP + HTTPS
            l.Add("http://203.0.113.10/beldara");                                        // IP + HTTP
            l.Add("https://mirror.example/beldara");                                     // 域名 + HTTPS
            l.Add("http://203.0.113.10:8321/beldara");                                   // 旧通路
            return l.ToArray();
        }

        /// <summary>
        /// Each probe is a full GetText with up to six attempts at 8 s each, so a session with no
        /// working address can wait through many requests before settling.
        /// </summary>
        public static string Url()
        {
            if (picked != null) return picked;          // 本次会话只测一次
            string[] cand = Candidates();
            for (int i = 0; i < cand.Length; i++)
            {
                string why;
                string r = GetText(cand[i] + "/ping", 8000, out why);
                // A reply counts only if its trimmed text is non-empty, so an empty 200 body moves
                // on to the next candidate.
                if (r != null && r.Trim().Length > 0)
                {
                    picked = cand[i];
                    try { AppEnv.Log("云曲库选定地址：" + picked + " → " + r.Trim()); } catch { }
                    return picked;
                }
            }
            // The fallback is cached like a success, so later calls in this session do not probe
            // again.
            picked = cand[0];                            // 全不通就用第一个，让错误信息有出处
            try { AppEnv.Log("云曲库所有地址都探不通，先用：" + picked); } catch { }
            return picked;
        }

        /// <summary>
        /// Falls back to a fixed literal when the setting is missing or blank. The result is always
        /// trimmed.
        /// </summary>
        public static string Token()
        {
            string t = AppEnv.S != null ? AppEnv.S.CloudToken : "";
            if (t == null || t.Trim().Length == 0) t = "YOUR_CLOUD_TOKEN";
            return t.Trim();
        }

        /// <summary>
        /// Null becomes an empty parameter value instead of throwing. Every query value in this
        /// class passes through here.
        /// </summary>
        static string Esc(string s)
        {
            return Uri.EscapeDataString(s == null ? "" : s);
        }

        // 服务器拒绝旧版本时返回的提示
        const string TooOld = "云曲库需要 v";
        /// <summary>
        /// Search and callers of this method look for the marker anywhere in the text, because
        /// Friendly passes the server's error body through unchanged.
        /// </summary>
        public static bool TooOldText(string s) { return s != null && s.IndexOf(TooOld) >= 0; }

        /// <summary>
        /// Any exception counts as "not too old", and so does an empty MinVer. Example: with MinVer
        /// "2.10" and version "2.9", CompareVer gives -1, so the result is true.
        /// </summary>
        public static bool IsTooOld()
        {
            try { return MinVer.Length > 0 && CompareVer(AppEnv.Version, MinVer) < 0; } catch { return false; }
        }

        // ===== 管理员口令（只有站长本机有这个文件；同伴的电脑上没有）=====
        public static string AdminToken()
        {
            // The file is read again on every call, with no caching. A missing or unreadable file
            // gives "", which CanUpload and IsAdmin treat as "not admin".
            try
            {
                string p = Path.Combine(AppEnv.Root, "cloud_admin.txt");
                if (!File.Exists(p)) return "";
                return File.ReadAllText(p).Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// CanUpload and IsAdmin apply the same test, so they always agree.
        /// </summary>
        public static bool CanUpload() { return AdminToken().Length > 0; }
        public static bool IsAdmin() { return AdminToken().Length > 0; }   // 本机有管理员口令文件 → 本机 UI 不设任何拦截（管理直通）

        // ============ 违规词过滤（v3.15）============

        // 只留字母和数字（统一小写），用来做「魔法科高中的劣等生」内对「魔法科高中的の劣等生」的容错匹配
        static string BlockNorm(string s)
        {
            // Keeps every char.IsLetterOrDigit character, CJK included, lowercased invariantly,
            // and drops spaces and punctuation. Example: "A-b c" becomes "abc".
            if (s == null) return "";
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (char.IsLetterOrDigit(ch)) b.Append(char.ToLowerInvariant(ch));
            }
            return b.ToString();
        }

        // 只保留拉丁字母和数字并用空格隔开 —— 做「按单词边界的表达式匹配」用
        static string BlockLatin(string s)
        {
            // Builds a string that starts with a space. Each run of non-ASCII-alphanumeric
            // characters becomes one space, and the string is closed with a space. Example:
            // "Third-Reich!" becomes " third reich ". Because both needle and haystack are wrapped
            // this way, IndexOf only matches whole words.
            StringBuilder b = new StringBuilder();
            b.Append(' ');
            bool gap = true;
            if (s != null)
                for (int i = 0; i < s.Length; i++)
                {
                    char ch = s[i];
                    if (ch >= 'a' && ch <= 'z') { b.Append(ch); gap = false; }
                    else if (ch >= 'A' && ch <= 'Z') { b.Append((char)(ch + 32)); gap = false; }
                    else if (ch >= '0' && ch <= '9') { b.Append(ch); gap = false; }
                    else if (!gap) { b.Append(' '); gap = true; }
                }
            if (!gap) b.Append(' ');
            return b.ToString();
        }

        // 纯英文词条（用单词边界匹配，防止 "taliban" 命中 "talibanss" 这种粘连）
        static bool IsAsciiWord(string w)
        {
            // Any character above 127 sends the entry to the normalized substring path in
            // HitBlockWord. Null or empty entries are never ASCII words.
            if (w == null || w.Length == 0) return false;
            for (int i = 0; i < w.Length; i++) if (w[i] > 127) return false;
            return true;
        }

        // 命中返回包含的违规词，没命中返回空串。抽出来方便排障。
        public static string HitBlockWord(string name)
        {
            // Both forms of the title are computed once and reused for every entry. The first
            // match in array order is returned.
            string n = BlockNorm(name);
            string lat = BlockLatin(name);
            for (int k = 0; k < BlockWords.Length; k++)
            {
                string w = BlockWords[k];
                if (w == null || w.Length == 0) continue;
                if (IsAsciiWord(w))
                {
                    // Example: the title "Taliban Song" gives " taliban song ", which contains "
                    // taliban ", so it is a hit; "Talibans" gives " talibans ", which does not.
                    string wl = BlockLatin(w);
                    // 前后都是空格（或字符串边界）才算命中 —— 单词里碰巧含这个词的不能误杀
                    if (wl.Trim().Length > 0 && lat.IndexOf(wl) >= 0) return w;
                }
                else
                {
                    // Non-ASCII entries match as plain substrings of the normalized title, so they
                    // hit even inside longer words.
                    string wn = BlockNorm(w);
                    if (wn.Length > 0 && n.IndexOf(wn) >= 0) return w;
                }
            }
            // Empty means no hit. A null or empty title reaches here, because its normalized forms
            // contain nothing that can match.
            return "";
        }

        // ============ 设备凭据（v3.26）============
        // 登记时用户填名字 + 邀请码，服务器生成一对
        // 设备号 + 设备密钥，保存到 AppRoot\cloud_id.txt（第一行设备号，第二行密钥）。

        static string DevicePath() { return Path.Combine(AppEnv.Root, "cloud_id.txt"); }

        public static string DeviceUid()
        {
            try
            {
                string p = DevicePath();
                if (!File.Exists(p)) return "";
                string[] l = File.ReadAllLines(p, Encoding.UTF8);
                return l.Length > 0 ? l[0].Trim() : "";
            }
            catch { return ""; }
        }

        public static string DeviceSecret()
        {
            try
            {
                string p = DevicePath();
                if (!File.Exists(p)) return "";
                string[] l = File.ReadAllLines(p, Encoding.UTF8);
                return l.Length > 1 ? l[1].Trim() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Both lines must be non-empty. This is the check Upload and Delete use to gate non-admin
        /// users.
        /// </summary>
        public static bool HasDevice()
        {
            return DeviceUid().Length > 0 && DeviceSecret().Length > 0;
        }

        /// <summary>
        /// Sends name and invite key as query parameters with an empty body. The first reply line
        /// must be "OK &lt;uid&gt;" and a second line must hold the secret. Example: "OK d42\nxyz"
        /// saves uid "d42" and secret "xyz".
        /// </summary>
        public static bool Enroll(string name, string inviteKey, out string msg)
        {
            msg = "";
            try
            {
                string resp = PostText(Url() + "/enroll?name=" + Esc(name) + "&key=" + Esc(inviteKey), new byte[0], 30000, Token(), out msg);
                // On a network failure, msg already holds PostText's last error text.
                if (resp == null) return false;
                string[] lines = resp.Replace("\r", "").Split(new char[] { '\n' });
                string first = lines.Length > 0 ? lines[0].Trim() : "";
                // Any other reply, such as a refusal text, is returned verbatim in msg.
                if (first.IndexOf("OK ") != 0 || lines.Length < 2) { msg = resp.Trim(); return false; }
                string uid = first.Substring(3).Trim();
                string secret = lines[1].Trim();
                if (uid.Length == 0 || secret.Length == 0) { msg = "服务器返回的设备卡看不懂"; return false; }
                // Overwrites any earlier device pair. The file is written as UTF-8 without a BOM,
                // one value per CRLF line, in the layout DeviceUid and DeviceSecret read.
                File.WriteAllText(DevicePath(), uid + "\r\n" + secret + "\r\n", new UTF8Encoding(false));
                // UserName() reads this file, so the enrolled name becomes the uploader name used
                // in file names and score posts.
                try { File.WriteAllText(Path.Combine(AppEnv.Root, "cloud_user.txt"), name + "\r\n", new UTF8Encoding(false)); } catch { }
                AppEnv.Log("云曲库登记成功：" + name + " · " + uid);
                msg = "登记成功";
                return true;
            }
            catch (Exception ex) { msg = Friendly(ex); return false; }
        }

        // 登记后把上传者名字推到服务器设备表（v3.36：修 v3.26 漏掉的一环——
        // 服务器那行永远是「访客」，存盘上传者名永远做不出来）
        public static bool SetUserName(string name, out string msg)
        {
            msg = "";
            try
            {
                // Sends the device pair as headers. Without enrollment both are empty strings and
                // the request still goes out.
                string resp = PostTextAuth(Url() + "/setname?name=" + Esc(name), new byte[0], 20000, Token(), DeviceUid(), DeviceSecret(), out msg);
                if (resp == null) return false;
                resp = resp.Trim();
                // Success means the trimmed reply starts with "OK"; anything else is returned as
                // the message.
                if (resp.IndexOf("OK") != 0) { msg = resp; return false; }
                msg = "已同步";
                return true;
            }
            catch (Exception ex) { msg = ex.Message; return false; }
        }

        /// <summary>
        /// Empty when Url() cannot be parsed as a URI; Jar then skips seeding the cookie.
        /// </summary>
        static string HostOf()
        {
            try { return new Uri(Url()).Host; } catch { return ""; }
        }

        /// <summary>
        /// The cookie is seeded only once, when the container is first created. It is added for
        /// path "/beldara/" on the chosen host, so it goes out with every request under that base.
        /// </summary>
        static CookieContainer Jar()
        {
            if (cookieJar != null) return cookieJar;
            cookieJar = new CookieContainer();
            try
            {
                string p = CookiePath();
                if (File.Exists(p))
                {
                    string tok = File.ReadAllText(p).Trim();
                    string h = HostOf();
                    if (tok.Length > 0 && h.Length > 0)
                        cookieJar.Add(new Cookie("dmsid", tok, "/beldara/", h));
                }
            }
            catch { }
            return cookieJar;
        }

        static string CookiePath() { return Path.Combine(AppEnv.Root, "cloud_cookie.txt"); }

        /// <summary>
        /// Looks up cookies that apply to the base URL and persists only the dmsid value. If none
        /// is present, the file keeps its previous contents.
        /// </summary>
        static void SaveCookie()
        {
            try
            {
                CookieCollection cc = Jar().GetCookies(new Uri(Url() + "/"));
                for (int i = 0; i < cc.Count; i++)
                    if (cc[i].Name == "dmsid") { File.WriteAllText(CookiePath(), cc[i].Value + "\r\n", new UTF8Encoding(false)); return; }
            }
            catch { }
        }

        /// <summary>
        /// Only checks that a non-blank cookie file exists; it does not ask the server whether the
        /// session is still valid.
        /// </summary>
        public static bool HasCookie()
        {
            try { string p = CookiePath(); return File.Exists(p) && File.ReadAllText(p).Trim().Length > 0; }
            catch { return false; }
        }

        // v3.51：有登录 cookie 或登记过设备都算登录
        public static bool LoggedIn() { return HasCookie() || HasDevice(); }

        /// <summary>
        /// Returns true whenever the server answered without an error status. msg then carries the
        /// server text for the caller to judge.
        /// </summary>
        public static bool SendRegCode(string email, out string msg)
        {
            string why;
            string r = PostText(Url() + "/sendcode?email=" + Esc(email), new byte[0], 30000, Token(), out why);
            if (r == null) { msg = why; return false; }
            msg = r.Trim(); return true;
        }

        public static bool Register(string email, string code, string pwd, string name, out string msg)
        {
            // All credentials go as query parameters with an empty body.
            string u = Url() + "/reg?email=" + Esc(email) + "&code=" + Esc(code) + "&pwd=" + Esc(pwd) + "&name=" + Esc(name);
            string why;
            string r = PostText(u, new byte[0], 30000, Token(), out why);
            if (r == null) { msg = why; return false; }
            // Order matters: the ping lets any cookie from the server land in the shared jar
            // before SaveCookie copies dmsid to disk.
            RefreshCookie(); SaveCookie();
            msg = r.Trim(); return true;
        }

        public static bool Login(string nameOrEmail, string pwd, out string msg)
        {
            // Login uses the same reply handling as Register. True only means the server answered,
            // and its text is returned in msg.
            string u = Url() + "/login?name=" + Esc(nameOrEmail) + "&pwd=" + Esc(pwd);
            string why;
            string r = PostText(u, new byte[0], 30000, Token(), out why);
            if (r == null) { msg = why; return false; }
            RefreshCookie(); SaveCookie();
            msg = r.Trim(); return true;
        }

        public static void Logout()
        {
            // Only the cookie is cleared; cloud_id.txt stays, so LoggedIn() can still be true
            // through HasDevice().
            try { cookieJar = new CookieContainer(); if (File.Exists(CookiePath())) File.Delete(CookiePath()); }
            catch { }
        }

        /// <summary>
        /// A ping through Make uses the shared jar, so any Set-Cookie in its reply is stored there.
        /// A failure is ignored.
        /// </summary>
        static void RefreshCookie()
        {
            try { string w; Ping(out w); } catch { }   // 刷新 cookie
        }

        // 上次填的邀请码
        public static string InviteHint()
        {
            // Returns the trimmed invite key saved by SaveInviteHint, or "" when none is stored.
            try { string p = Path.Combine(AppEnv.Root, "cloud_invite.txt"); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; } catch { return ""; }
        }
        public static void SaveInviteHint(string key)
        {
            // Null is stored as an empty line rather than deleting the file.
            try { File.WriteAllText(Path.Combine(AppEnv.Root, "cloud_invite.txt"), (key == null ? "" : key.Trim()) + "\r\n", new UTF8Encoding(false)); } catch { }
        }

        // ============ 基础：取名字 / 错误描述 / HTTPS 优先 + HTTP 兜底 ============

        public static string UserName()
        {
            // 「上传者」= 登录名，不是 Windows 的机器名
            try
            {
                // The enrolled name written by Enroll takes priority. A blank or missing file
                // falls back to the Windows account name, and then to a fixed label if that
                // throws.
                string p = Path.Combine(AppEnv.Root, "cloud_user.txt");
                if (File.Exists(p))
                {
                    string s = File.ReadAllText(p).Trim();
                    if (s.Length > 0) return s;
                }
            }
            catch { }
            try { return Environment.UserName; } catch { return "匿名"; }
        }

        /// <summary>
        /// Turns an exception into one line of UI text. For HTTP error statuses the server's own
        /// body is returned when it has one, which is how server messages such as the old-version
        /// marker reach Search and the UI.
        /// </summary>
        static string Friendly(Exception ex)
        {
            WebException we = ex as WebException;
            if (we != null)
            {
                if (we.Status == WebExceptionStatus.Timeout) return "连接超时（服务器没响应）";
                if (we.Status == WebExceptionStatus.NameResolutionFailure) return "域名解析失败（检查网络/DNS）";
                if (we.Status == WebExceptionStatus.ConnectFailure) return "连不上服务器";
                if (we.Status == WebExceptionStatus.TrustFailure) return "证书校验失败";
                if (we.Status == WebExceptionStatus.ProtocolError && we.Response != null)
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            string body = sr.ReadToEnd().Trim();
                            if (body.Length > 0) return body;
                        }
                    }
                    catch { }
                    return "服务器返回错误";
                }
                return "网络错误：" + we.Status;
            }
            // Other exceptions fall through to the type name plus message.
            if (ex is IOException) return "读写失败：" + ex.Message;
            return ex.GetType().Name + " " + ex.Message;
        }

        // 第 6 次仍用原地址：不把 https:// 换成 http://，密码、设备证件和令牌不走明文
        static string UrlFor(string url, int attempt)
        {
            // Every attempt index gets the URL unchanged, so all six attempts go to the same
            // address and scheme.
            return url;
        }

        /// <summary>
        /// Uses the session token. Callers that need the admin token pass it to the five-argument
        /// overload.
        /// </summary>
        static HttpWebRequest Make(string url, string method, int timeoutMs, int attempt)
        {
            return Make(url, method, timeoutMs, attempt, Token());
        }

        // v3.50：你搜东西、下了 MIDI、点赞/收藏/评论 —— 每一步都算一次「操作」。
        // 之后一小段时间带上 X-DM-NoCache，让服务器不走缓存、拿实时数据。
        public static void MarkFresh() { try { freshUntilTicks = DateTime.Now.Ticks + 80000000L; } catch { } }   // v3.70
        static bool FreshNow() { try { return DateTime.Now.Ticks < freshUntilTicks; } catch { return false; } }
        /// <summary>
        /// Builds one request for the given attempt index. SecurityProtocol is a process-wide
        /// setting, so attempt 4 switches every new connection in the process to TLS 1.0 until the
        /// next Make call switches it back.
        /// </summary>
        static HttpWebRequest Make(string url, string method, int timeoutMs, int attempt, string tok)
        {
            // 第5次（attempt==4）强制 TLS1.0，兜底「服务端只开了老协议」的场景
            try { ServicePointManager.SecurityProtocol = attempt == 4 ? SecurityProtocolType.Tls : (SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12); } catch { }
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(UrlFor(url, attempt));
            // 登录状态靠 cookie；匿名才靠 X-DM-Token 兜底
            try { r.CookieContainer = Jar(); } catch { }
            r.Method = method;
            // Example: a 60,000 ms download timeout stays 60 s on attempt 0 and becomes 45 s from
            // attempt 1 on; the 8,000 ms probe timeout is never changed.
            if (attempt > 0 && timeoutMs > 45000) timeoutMs = 45000;   // 重试时最多 45s
            r.Timeout = timeoutMs; r.ReadWriteTimeout = timeoutMs;
            r.UserAgent = "PrecisionMIDI/1.0";
            r.Headers["X-DM-Token"] = tok ?? "";
            r.Headers["X-DM-Ver"] = AppEnv.Version ?? "";
            // v3.33：单独再打一个通道标记，服务器优先用它区分来源。
            try { r.Headers["X-DM-Line"] = "midi"; } catch { }
            // v3.50：带操作时才绕缓存
            if (FreshNow()) { try { r.Headers["X-DM-NoCache"] = "1"; } catch { } }
            // KeepAlive is off on every attempt, so each request opens its own connection.
            r.KeepAlive = false;
            r.AllowAutoRedirect = true;
            if (attempt == 1) r.ProtocolVersion = HttpVersion.Version10;   // 照搬 v3.8 HTTP 通
            if (attempt == 2) r.Proxy = null;                              // 绕过系统/IE 代理
            if (attempt == 4) { r.KeepAlive = false; }                     // 重启一条全新连接
            try { r.ServicePoint.Expect100Continue = false; } catch { }
            return r;
        }

        /// <summary>
        /// Log labels only; any index from 5 up gets the last label.
        /// </summary>
        static string AttemptName(int a)
        {
            if (a == 0) return "常规";
            if (a == 1) return "HTTP/1.0";
            if (a == 2) return "直连不走代理";
            if (a == 3) return "分块发送";
            if (a == 4) return "TLS1.0";
            return "原地址再试";
        }

        // 统一取响应体为字符串
        static string ReadText(WebResponse resp)
        {
            // Decodes the whole body as UTF-8 whatever charset the server declares.
            using (Stream s = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // GET 文本，失败返回 null（并把错误说明写到 err）
        static string GetText(string url, int timeoutMs, out string err)
        {
            // Returns the first successful body. Any exception, including an HTTP error status,
            // moves on to the next variant. After six failures err holds only the last attempt's
            // message, while every attempt's full exception is logged.
            err = "";
            string last = "";
            for (int i = 0; i < Attempts; i++)
            {
                try
                {
                    HttpWebRequest req = Make(url, "GET", timeoutMs, i);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        return ReadText(resp);
                }
                catch (Exception ex) { last = Friendly(ex); try { AppEnv.Log("云曲库 GET 第" + (i + 1) + "次失败（" + AttemptName(i) + "）：" + ex.ToString()); } catch { } }
            }
            err = last; return null;
        }

        // 原始请求体 POST 文本
        static string PostText(string url, byte[] body, int timeoutMs, out string err)
        {
            // Same as the five-argument overload, with the session token.
            return PostText(url, body, timeoutMs, Token(), out err);
        }

        static string PostText(string url, byte[] body, int timeoutMs, string tok, out string err)
        {
            // The body is written on every attempt, so callers can pass an empty array; its length
            // of 0 is then sent as the content length.
            err = "";
            string last = "";
            for (int i = 0; i < Attempts; i++)
            {
                try
                {
                    HttpWebRequest req = Make(url, "POST", timeoutMs, i, tok);
                    req.ContentType = "application/octet-stream";
                    // 第4次（attempt==3）用分块发送，兜底安全软件误报拦截
                    if (i == 3) { req.SendChunked = true; }
                    else { req.ContentLength = body.Length; }
                    using (Stream s = req.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                        s.Flush();
                    }
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        return ReadText(resp);
                }
                catch (Exception ex) { last = Friendly(ex); try { AppEnv.Log("云曲库 POST 第" + (i + 1) + "次失败（" + AttemptName(i) + "）：" + ex.ToString()); } catch { } }
            }
            err = last; return null;
        }

        // 带设备证件的 POST —— 和 PostText 一样但多带两个头，
        // 服务器便按「这台设备帐户」归档。
        static string PostTextAuth(string url, byte[] body, int timeoutMs, string tok, string uid, string secret, out string err)
        {
            // Same retry loop as PostText, plus the device pair headers. If setting a header
            // throws, the request still goes out without it.
            err = "";
            string last = "";
            for (int i = 0; i < Attempts; i++)
            {
                try
                {
                    HttpWebRequest req = Make(url, "POST", timeoutMs, i, tok);
                    try { req.Headers["X-DM-Uid"] = uid; req.Headers["X-DM-Secret"] = secret; } catch { }
                    req.ContentType = "application/octet-stream";
                    if (i == 3) { req.SendChunked = true; }
                    else { req.ContentLength = body.Length; }
                    using (Stream s = req.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                        s.Flush();
                    }
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        return ReadText(resp);
                }
                catch (Exception ex) { last = Friendly(ex); try { AppEnv.Log("云曲库提交第" + (i + 1) + "次失败（" + AttemptName(i) + "）：" + ex.ToString()); } catch { } }
            }
            err = last; return null;
        }

        // ============ 公开 API ============

        // 连通性检测（设置页「检测连通性」按钮）
        public static bool Ping(out string msg)
        {
            // Url() is evaluated first, so the first Ping of a session may also run the whole
            // candidate probe.
            msg = "";
            string err = "";
            string r = GetText(Url() + "/ping", 12000, out err);
            if (r == null) { msg = err; return false; }
            msg = r.Trim();
            return true;
        }

        // 上传一次成绩
        public static string ScoreUpload(string title, int score, string grade, int combo, int p, int gr, int gd, int m, out string err)
        {
            // Every field goes in the query string with an empty body; the player name comes from
            // UserName(). Returns the trimmed reply, or null with err set.
            string url = Url() + "/score?title=" + Esc(title)
                + "&score=" + score + "&grade=" + Esc(grade)
                + "&combo=" + combo + "&p=" + p + "&gr=" + gr + "&gd=" + gd + "&m=" + m
                + "&user=" + Esc(UserName());
            string r = PostText(url, new byte[0], 15000, out err);
            return r == null ? null : r.Trim();
        }

        // 某首歌的云端积分榜
        public static string ScoreBoard(string title, out string err)
        {
            // 顺带带上本人名字
            string url = Url() + "/score?title=" + Esc(title) + "&user=" + Esc(UserName());
            // GET on the same /score path that ScoreUpload posts to; the method tells the server
            // which action is meant.
            string r = GetText(url, 15000, out err);
            return r == null ? null : r.Trim();
        }

        public static string DonateBoard(out string err)
        {
            // Returns the trimmed reply, or null with err set after all retries fail.
            string r = GetText(Url() + "/donate", 15000, out err);
            return r == null ? null : r.Trim();
        }
        public static string DonateAdd(string name, double amount, string note, out string err)
        {
            // The invariant culture keeps a dot as the decimal separator. Example: 12.5 becomes
            // "12.50" even under locales that write "12,50".
            string a = amount.ToString("0.00", CultureInfo.InvariantCulture);
            string url = Url() + "/donate?name=" + Esc(name) + "&amount=" + a + "&note=" + Esc(note == null ? "" : note);
            // The admin token replaces the session token here. Without the admin file it is "",
            // sent as an empty X-DM-Token header.
            string r = PostText(url, new byte[0], 15000, AdminToken(), out err);
            return r == null ? null : r.Trim();
        }

        // 删
        public static string DonateDel(string name, out string err)
        {
            // Also sent with the admin token, and the reply is returned trimmed.
            string url = Url() + "/donate/del?name=" + Esc(name);
            string r = PostText(url, new byte[0], 15000, AdminToken(), out err);
            return r == null ? null : r.Trim();
        }

        // 调试：按关键词拉列表、原始响应
        public static string DebugListUrl(string kw)
        {
            // Builds the same path Search uses, but without the uid, did and version parameters.
            string u = Url() + "/list";
            if (kw != null && kw.Trim().Length > 0) u += "?kw=" + Esc(kw.Trim());
            return u;
        }

        public static string DebugListRaw(string kw, out string err)
        {
            err = "";
            // Returns the raw body untrimmed, or null with err from the last attempt.
            return GetText(DebugListUrl(kw), 20000, out err);
        }

        // 搜索/拉取云曲库列表。kw 为空拉整库索引。
        public static List<CloudItem> Search(string kw, out string msg)
        {
            // Always returns a list, empty on failure. msg explains the outcome either way.
            msg = "";
            List<CloudItem> list = new List<CloudItem>();
            string url = Url() + "/list";
            if (kw != null && kw.Trim().Length > 0)
                url += "?kw=" + Esc(kw.Trim());
            // v3.15：把当前身份带上，供服务端标出「自己传的歌」并开放删除
            string ue = ActUid(); string de = AnonId();
            // ActUid falls back to the anonymous id, so uid is normally present; its separator
            // depends on whether kw already opened the query.
            if (ue.Length > 0) url += (url.IndexOf('?') >= 0 ? "&" : "?") + "uid=" + Esc(ue);   // v3.51
            if (de.Length > 0) url += "&did=" + Esc(de);                                         // 带匿名设备 ID
            url += (url.IndexOf('?') >= 0 ? "&" : "?") + "v=" + Esc(AppEnv.Version);            // v3.30：顺手报版本，服务端统计用
            string err = "";
            string r = GetText(url, 20000, out err);
            // Failure path: an old-version marker in the error is passed through as-is and
            // remembered in LastBlocked. Other errors are prefixed. In both cases the empty list
            // is returned.
            if (r == null) { if (err != null && err.IndexOf(TooOld) >= 0) { msg = err; LastBlocked = err; } else msg = "云曲库连不上：" + err; try { AppEnv.Log("云曲库搜索失败：" + err); } catch { } return list; }
            string norm = r.Replace('\r', '\n');
            foreach (string line in norm.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                // Fields by index: 0 name, 1 byte size, 2 stamp, 3 likes, 4 mine flag, 5
                // downloads, 8 downloaded flag. Example: "a.mid|2048|t|3|1|10|x|y|1" gives 2048
                // bytes, 3 likes, mine and downloaded both true, 10 downloads. Numbers that fail
                // to parse become 0.
                string[] c = t.Split('|');
                if (c.Length < 1 || c[0].Length == 0) continue;
                CloudItem it = new CloudItem();
                it.Name = c[0];
                if (c.Length > 1)
                {
                    long n = 0; long.TryParse(c[1], out n);
                    it.Bytes = n;
                }
                if (c.Length > 2) it.Stamp = c[2];
                if (c.Length > 3) { int lk = 0; int.TryParse(c[3], out lk); it.Likes = lk; }
                if (c.Length > 4) it.Mine = c[4].Trim() == "1";
                if (c.Length > 5) { int dl = 0; int.TryParse(c[5], out dl); it.Downloads = dl; }   // v3.33
                if (c.Length > 8) it.Downloaded = c[8].Trim() == "1";   // v3.51
                // 本地是否已有同名文件
                try
                {
                    // LocalPath is set only when a file with exactly this name exists in the MIDI
                    // folder. If AppEnv.S is null, the exception is swallowed and the item is kept
                    // without it.
                    string lp = Path.Combine(AppEnv.S.MidiFolder, it.Name);
                    if (File.Exists(lp)) it.LocalPath = lp;
                }
                catch { }
                list.Add(it);
            }
            // The count message differs for a keyword search and a full listing.
            msg = (kw != null && kw.Trim().Length > 0) ? "云曲库匹配 " + list.Count + " 首" : "云曲库共 " + list.Count + " 首";
            try { AppEnv.Log("云曲库搜索 " + kw + " → " + list.Count + " 条"); } catch { }
            return list;
        }

        static string AnonPath() { return Path.Combine(AppEnv.Root, "anon_id.txt"); }

        // 匿名设备 ID：第一次用到时随机生成并落盘，不含设备/账号信息，仅用于点赞去重
        public static string AnonId()
        {
            // An existing id of at least 8 characters after trimming is reused; anything shorter
            // is replaced by a new one. Any read or write failure gives "", which callers treat as
            // "no identity".
            try
            {
                string p = AnonPath();
                if (File.Exists(p))
                {
                    string id = File.ReadAllText(p, Encoding.UTF8).Trim();
                    if (id.Length >= 8) return id;
                }
                // v3.26：**不能用时间做 ID** —— 同一秒登记的两台机器会撞号，导致点赞/删除挂错人。
                // 改用 32 位随机 hex（GUID）。
                string id2 = Guid.NewGuid().ToString("N");
                // Persisted right away, so later calls in this and future sessions reuse the same
                // id.
                File.WriteAllText(p, id2 + "\r\n", new UTF8Encoding(false));
                try { AppEnv.Log("生成匿名设备 ID（点赞去重用）：" + id2.Substring(0, 8) + "…"); } catch { }
                return id2;
            }
            catch { return ""; }
        }

        // 点赞：每个身份每首歌 +1，二次点击取消
        public static bool Like(string name, out int count, out bool already, out string err)
        {
            // The active id goes in X-DM-Uid with an empty secret. The reply is space-separated
            // integers and missing or non-numeric fields stay 0.
            count = 0; already = false; err = "";
            string uid = ActUid();
            if (uid.Length == 0) { err = "生成不了设备标识（没有写权限？）"; return false; }
            // 当前身份 ID 放在 X-DM-Uid 头里带给服务器
            string url = Url() + "/like?name=" + Esc(name);
            string why;
            string r = PostTextAuth(url, new byte[0], 15000, Token(), uid, "", out why);
            if (r == null) { err = why; return false; }
            string[] f = r.Trim().Split(' ');
            int a = 0, ac = 0, al = 0;
            if (f.Length >= 1) int.TryParse(f[0], out a);
            if (f.Length >= 2) int.TryParse(f[1], out ac);
            if (f.Length >= 3) int.TryParse(f[2], out al);
            // Example: the reply "5 1 0" gives count 5 and already true; "5 1 1" gives already
            // false.
            count = a; already = al == 0;   // 取消了就是 already=false
            return true;
        }

        // 收藏/取消：返回 [是否已收藏, 总收藏数]
        public static bool Fav(string name, out bool on, out int total, out string msg)
        {
            on = false; total = 0; msg = "";
            try
            {
                // On a network failure msg already holds the last error text.
                string resp = PostText(Url() + "/fav?name=" + Esc(name), new byte[0], 20000, Token(), out msg);
                if (resp == null) return false;
                resp = resp.Trim();
                // 约定：「提示|总收藏数」
                string[] lines = resp.Split('|');
                string f1 = lines.Length > 0 ? lines[0].Trim() : resp;
                // Example: "已收藏|12" gives on = true and total 12. Any text containing "取消" gives
                // on = false, even if it also contains "已收藏".
                on = f1.IndexOf("取消") < 0 && f1.IndexOf("已收藏") >= 0;
                if (lines.Length > 1) { int t = 0; int.TryParse(lines[1].Trim(), out t); total = t; }
                msg = f1;
                return true;
            }
            catch (Exception e) { msg = e.Message; return false; }
        }

        // 我收藏的曲目名
        public static List<string> Favs(out string err)
        {
            err = "";
            List<string> names = new List<string>();
            try
            {
                // Single attempt with no error detail, so any failure shows up as the fixed
                // message. Each non-blank line is one track name.
                string r0 = GetText("/favs", true);
                if (r0 == null) { err = "连不上服务器"; return names; }
                string[] lines = r0.Replace("\r", "").Split('\n');
                foreach (string l in lines)
                {
                    string s = l.Trim();
                    if (s.Length > 0) names.Add(s);
                }
            }
            catch (Exception e) { err = e.Message; }
            return names;
        }

        // 评论：每首歌各自一份
        public static List<string[]> Comments(string name, out string err)
        {
            err = "";
            List<string[]> list = new List<string[]>();
            try
            {
                // Lines with fewer than five '|' fields are skipped, and fields beyond the fifth
                // are dropped.
                string r0 = GetText("/comments?name=" + Esc(name), false);
                if (r0 == null) { err = "连不上服务器"; return list; }
                string[] lines = r0.Replace("\r", "").Split('\n');
                foreach (string l in lines)
                {
                    string s = l.Trim();
                    if (s.Length == 0) continue;
                    string[] f = s.Split('|');
                    if (f.Length >= 5) list.Add(new string[] { f[0], f[1], f[2], f[3], f[4] });
                }
            }
            catch (Exception e) { err = e.Message; }
            return list;
        }

        // 评论提交：带 cookie（登录账号）
        public static bool AddComment(string name, string text, out string msg)
        {
            msg = "";
            try
            {
                // On a network failure, msg already holds the last error text.
                string resp = PostText(Url() + "/comment?name=" + Esc(name) + "&text=" + Esc(text), new byte[0], 20000, Token(), out msg);
                if (resp == null) return false;
                msg = resp.Trim();
                // Only a reply starting with "OK" counts as posted; other server text is returned
                // as the message.
                return msg.IndexOf("OK") == 0;
            }
            catch (Exception e) { msg = e.Message; return false; }
        }

        // 下载到 MIDI 目录；成功返回最终路径
        public static bool DownloadTo(CloudItem it, out string localPath, out string msg)
        {
            // Downloads into the configured MIDI folder.
            return DownloadToDir(it, AppEnv.S.MidiFolder, out localPath, out msg);
        }

        // v3.49：下载到指定目录
        public static bool DownloadToDir(CloudItem it, string dir, out string localPath, out string msg)
        { return DownloadToDir(it, dir, out localPath, out msg, false); }

        // v3.50：probe=true 只问一句「免费不免费」，不扣分
        public static bool DownloadToDir(CloudItem it, string dir, out string localPath, out string msg, bool probe)
        {
            // With probe true the only change is the extra probe=1 query flag; the response body
            // is still saved to the target file in the same way.
            localPath = ""; msg = "";
            if (it == null || it.Name.Length == 0) { msg = "没选中曲目"; return false; }
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
            catch (Exception e) { msg = "原始 MIDI 目录建不出来：" + e.Message; return false; }
            string fp;
            try
            {
                fp = Path.Combine(dir, it.Name);
                // Containment check: both paths are resolved and the target must start with the
                // base plus a separator. Example: the name "..\x.mid" resolves outside the folder
                // and is refused. The added separator stops a base of "C:\midi" from accepting
                // "C:\midi2\a".
                string baseFull = Path.GetFullPath(dir);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                    baseFull += Path.DirectorySeparatorChar;
                string fpFull = Path.GetFullPath(fp);
                if (!fpFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                { msg = "曲目名不合法：" + it.Name; return false; }
            }
            catch (Exception e) { msg = "曲目名不合法：" + it.Name + "（" + e.Message + "）"; return false; }
            // Data goes to a ".part" file first, so an existing copy is only replaced after a
            // complete transfer.
            string tmp = fp + ".part";
            string last = "";
            for (int i = 0; i < Attempts; i++)
            {
                try
                {
                    HttpWebRequest req = Make(Url() + "/get?name=" + Esc(it.Name) + (probe?"&probe=1":"") + "&uid=" + Esc(ActUid()) + "&did=" + Esc(AnonId()), "GET", 60000, i);
                    // v3.32 结算：头里报 X-DM-Free==1 表示「这首免费下载，本次不扣分」
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        string fr = null; try { fr = resp.Headers["X-DM-Free"]; } catch { }
                        // Set from each successful response; a missing header counts as not free.
                        LastFree = (fr == "1");
                        using (Stream src = resp.GetResponseStream())
                        using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                            src.CopyTo(fs);
                    }
                    // Replaces any earlier file of the same name, because File.Move does not
                    // overwrite.
                    if (File.Exists(fp)) File.Delete(fp);
                    File.Move(tmp, fp);
                    localPath = fp;
                    msg = "已下载：" + it.Name;
                    try { AppEnv.Log("云曲库下载 " + it.Name + " → " + fp); } catch { }
                    return true;
                }
                catch (Exception ex)
                {
                    last = Friendly(ex);
                    // A failed attempt removes its partial file before the next variant is tried.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    try { AppEnv.Log("云曲库下载第" + (i + 1) + "次失败（" + AttemptName(i) + "）：" + ex.ToString()); } catch { }
                }
            }
            msg = "下载失败：" + last; return false;
        }
        // v3.36：登录 cookie 就是「帐号」—— 没登录才退回匿名设备 ID

        public static string LoginUid()
        {
            // Takes the cookie text before the first '.', trimmed. Example: "u42.abc" gives "u42";
            // text with no dot, or with a dot at index 0, is returned whole.
            try { string p = CookiePath(); if (!File.Exists(p)) return ""; string t = File.ReadAllText(p).Trim(); int d = t.IndexOf('.'); if (d > 0) t = t.Substring(0, d); return t.Trim(); } catch { return ""; }
        }
        public static string ActUid()
        {
            // A login cookie takes priority; otherwise the anonymous device id is used. Search,
            // Like and downloads all send this value.
            string u = LoginUid(); return u.Length > 0 ? u : AnonId();
        }

        // 查当前积分余额；没登录返回 -1
        public static int GetBalance(out string err)
        {
            err = "";
            try
            {
                // LoggedIn also accepts an enrolled device, so a device-only install still asks
                // the server.
                if (!LoggedIn()) { err = "未登录"; return -1; }   // ★v3.75：dmsid cookie 也算登录
                string line = GetText("/points", true);   // v3.51：账户页要显示当前分
                if (line == null || line.Trim().Length == 0) { err = "服务器没回应"; return -1; }
                // Only the first line's first '|' field is read. Example: "120|x" gives 120. Every
                // failure returns -1, and err says why.
                string raw = line.Replace("\r","").Split('\n')[0];
                string[] f = raw.Split('|'); int b = 0;
                if (f.Length < 1 || !int.TryParse(f[0].Trim(), out b)) { err = "返回格式看不懂"; return -1; }
                return b;
            }
            catch (Exception ex) { err = ex.Message; return -1; }
        }

        // GET 的文本，好处是支持 cookie
        static string GetText(string pathAndQuery, bool needAuth)
        {
            // Single attempt, 15 s, with the path appended to Url(). Any exception returns null
            // with nothing logged.
            try
            {
                HttpWebRequest req = Make(Url() + pathAndQuery, "GET", 15000, 0);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch { return null; }
        }

        public static bool IsDonorCached(string name) {
            // Lookup trims the name and ignores case, because the set was built with
            // OrdinalIgnoreCase.
            try { if(donors==null||name==null) return false; string k=name.Trim(); return k.Length>0&&donors.Contains(k); }
            catch { return false; }
        }
        // v3.51 来源/原曲作者·空=无信息
        public static string SrcOf(string name) { return MetaField(name, 0); }
        public static string ComposerOf(string name) { return MetaField(name, 1); }
        /// <summary>
        /// Index 0 is the source and 1 the composer. An unknown name, a null map or a short array
        /// gives "".
        /// </summary>
        static string MetaField(string name, int idx) {
            try { if(metaMap==null||name==null) return ""; string[] a; if(!metaMap.TryGetValue(name.Trim(), out a)) return ""; return (a!=null && a.Length>idx) ? a[idx] : ""; }
            catch { return ""; }
        }
        /// <summary>
        /// Starts up to two background threads, one per list, each only once per process because
        /// the busy flags stay set. Each thread calls done after it finishes, on that thread and
        /// whether it succeeded or not, so done can run twice and must marshal to the UI itself.
        /// </summary>
        public static void KickExtras(Action done) {
            // v3.51：捐赠人 + 曲目元数据一起拉（线程防卡 UI）
            if(!donorsBusy){ donorsBusy=true; new System.Threading.Thread(delegate(){ try{
                HashSet<string> ns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string t = GetText("/donors", false);
                // The donor name is the trimmed first field of each line.
                if(t!=null){ string rep = t.Replace('\r','\n'); foreach(string ln in rep.Split('\n')){ string s=ln.Trim(); if(s.Length==0) continue; string[] p=s.Split('|'); if(p.Length>0 && p[0].Trim().Length>0) ns.Add(p[0].Trim()); } }
                donors = ns;
                try { AppEnv.Log("云曲库捐赠人名单：" + ns.Count + " 位"); } catch { }
            }catch{ donors=new HashSet<string>(); } if(done!=null) try { done(); } catch { } }){ IsBackground=true }.Start(); }
            if(!metaBusy){ metaBusy=true; new System.Threading.Thread(delegate(){ try{
                Dictionary<string, string[]> m = new Dictionary<string, string[]>();
                string t = GetText("/meta", false);
                // Only lines with at least three fields count, and a later line with the same name
                // overwrites an earlier one. Fields 1 and 2 are stored untrimmed.
                if(t!=null){ string rep = t.Replace('\r','\n'); foreach(string ln in rep.Split('\n')){ string s=ln.Trim(); if(s.Length==0) continue; string[] p=s.Split('|'); if(p.Length>=3) m[p[0].Trim()] = new string[] { p[1], p[2] }; } }
                metaMap = m;
                try { AppEnv.Log("云曲库曲目元数据：" + m.Count + " 条"); } catch { }
            }catch{ metaMap=new Dictionary<string, string[]>(); } if(done!=null) try { done(); } catch { } }){ IsBackground=true }.Start(); }
        }

        /// <summary>
        /// Single POST attempt with no body written. True means the server answered, and its reply
        /// text comes back in msg.
        /// </summary>
        public static bool Report(string name, string reason, out string msg) {
            msg = "";
            if (name == null || name.Trim().Length == 0) { msg = "没选中曲目"; return false; }
            try {
                // Uses attempt index 0, so this report gets the ordinary variant only and no
                // retries.
                HttpWebRequest req = Make(Url() + "/report?name=" + Esc(name) + "&reason=" + Esc(reason == null ? "" : reason), "POST", 20000, 0);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) {
                    msg = sr.ReadToEnd().Trim();
                }
                try { AppEnv.Log("云曲库举报：" + name + "（" + (reason == null ? "" : reason) + "）"); } catch { }
                return true;
            } catch (Exception ex) { msg = Friendly(ex); return false; }
        }

        // ============ v3.28 拿某首歌的原始元数据 ============

        public static string MetaOf(string name)
        {
            // Single attempt; any failure returns "".
            string r = GetText("/meta?name=" + Esc(name), false);
            return r == null ? "" : r.Trim();
        }

        // v3.33：来源（src） + 作者（by）作为 query 参数附上
        static string MetaQuery(string src, string by)
        {
            // v3.36：中文先转 URL 编码
            StringBuilder sb = new StringBuilder();
            // Blank values are left out entirely. Example: src "Game" and an empty by give
            // "&src=Game".
            if (src != null && src.Trim().Length > 0) sb.Append("&src=").Append(Esc(src.Trim()));
            if (by  != null && by.Trim().Length  > 0) sb.Append("&by=" ).Append(Esc(by.Trim()));
            return sb.ToString();
        }

        // 上传一个本地 .mid 到云端（POST /put 或 /submit）
        public static bool Upload(string localMid, string title, out string msg) { return Upload(localMid, title, "", "", out msg); }
        // v3.32：可附带来源（src）和作者（by）
        public static bool Upload(string localMid, string title, string src, string by, out string msg)
        {
            // Checks run in a fixed order: the file exists, the title passes the block-word
            // filter, the caller is admin or enrolled, the file name is built, then the size is
            // checked. Only after all of them pass is anything sent.
            msg = "";
            if (localMid == null || localMid.Length == 0 || !File.Exists(localMid))
            { msg = "找不到要上传的 .mid 文件"; return false; }

            // 先过违规词过滤 —— 不能让这种歌上到云端被人搜到
            string hit = HitBlockWord(title);
            if (hit.Length > 0)
            {
                msg = "这首不能上传。\n\n歌名里含违规词：「" + hit + "」\n\n云曲库不接受反政治、辱华一类的曲子。\n如果你觉得是误判（比如正常歌名里正好含这个词），找站长处理。";
                try { AppEnv.Log("云曲库上传被拦（含违规词「" + hit + "」）：" + title); } catch { }
                return false;
            }

            // v3.26：管理员走 /put（用 cloud_admin.txt 里的密钥直传、直接入库）；
            //        普通用户走 /submit（带设备号 + 设备密钥，可能要站长审核）
            bool admin = IsAdmin();
            if (!admin && !HasDevice())
            { msg = "还没有登记过上传者身份。\n\n需要：① 你的名字\u3000② 站长给的邀请码。\n（点右键菜单再传一次，软件会弹框让你填）"; return false; }

            // 只保留安全字符做文件名：防路径穿越 / 非法字符
            string fn = SafeName(title);
            if (fn.Length == 0) fn = "未命名";
            if (fn.Length > 60) fn = fn.Substring(0, 60);
            fn += "_" + SafeName(UserName()) + ".mid";

            byte[] data;
            try { data = File.ReadAllBytes(localMid); }
            catch (Exception ex) { msg = "读文件失败：" + ex.Message; return false; }
            // Bounds: fewer than 14 bytes is refused, and so is anything above 3 × 1024 × 1024 =
            // 3,145,728 bytes.
            if (data.Length < 14) { msg = "这个文件不像 MIDI（太小）"; return false; }
            if (data.Length > 3 * 1024 * 1024) { msg = "文件超过 3MB 上限（" + (data.Length / 1024) + " KB）"; return false; }

            string err = "";
            string resp;
            // Admins post to /put with the admin token. Others post to /submit with the session
            // token and device pair. The 90 s timeout is cut to 45 s by Make from the second
            // attempt on.
            if (admin)
                resp = PostText(Url() + "/put?name=" + Esc(fn) + MetaQuery(src, by), data, 90000, AdminToken(), out err);
            else
                resp = PostTextAuth(Url() + "/submit?name=" + Esc(fn) + MetaQuery(src, by), data, 90000, Token(), DeviceUid(), DeviceSecret(), out err);
            if (resp == null) { msg = "上传失败：" + err + "（已自动试过 常规 / HTTP1.0 / 不走代理 / 分块 / TLS1.0 / 纯HTTP 六种发法，都不通）"; return false; }

            resp = resp.Trim();
            // 成功判定：OK 开头（但不是 OK-）或 PENDING
            bool succeeded = (resp.IndexOf("OK") == 0 && resp.IndexOf("OK-") != 0) || resp.IndexOf("PENDING") == 0;
            if (!succeeded)
            {
                // Rejections are sorted by phrases in the server text, and the raw reply is kept
                // in the message.
                if (resp.IndexOf("同名") >= 0)
                    msg = "上传被拒绝：云端已经有这个名字了\n\n" + resp + "\n\n（换个歌名，或者在歌名后面加个数字再传）";
                else if (resp.IndexOf("内容完全相同") >= 0)
                    msg = "这首云端已经有了（内容一模一样），不用重复上传 ✓\n\n" + resp;
                else
                    msg = "服务器没接受：" + resp;
                return false;
            }
            // Opens the 8 s no-cache window, so an immediate re-list reflects the upload.
            MarkFresh();   // v3.50：上传是操作
            if (admin) msg = "已上传到云曲库：" + fn + "（" + (data.Length / 1024) + " KB）";
            else if (resp.IndexOf("PENDING") == 0) msg = "已提交到云端 ✓（" + fn + "，" + (data.Length / 1024) + " KB）\n\n站长开的是「人工审核」：等他在管理页点通过后，别人才搜得到。";
            else msg = "已上传到云曲库 ✓（" + fn + "，" + (data.Length / 1024) + " KB）\n\n现在大家都能在云曲库里搜到这首了。";
            try { AppEnv.Log("云曲库上传成功 " + localMid + " → " + fn + (admin ? "（管理员直传）" : (resp.IndexOf("PENDING") == 0 ? "（待审）" : "（免审直入库）"))); } catch { }
            return true;
        }

        // ============ 曲目库：匹配本地 .mid + 检查更新 ============

        // 本地曲库里各曲目的标题，加上 MIDI 目录里所有 .mid/.midi 的「不含扩展名的名字」
        public static HashSet<string> LocalNames()
        {
            // Case-insensitive set. Each source has its own try, so a failure reading one still
            // keeps the names from the other.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(AppEnv.S.LibraryDir))
                {
                    string[] dirs = Directory.GetDirectories(AppEnv.S.LibraryDir);
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        string nm = "";
                        // A library folder's Title from its ini file is preferred; a blank title
                        // falls back to the folder name.
                        try { nm = Project.ReadIni(dirs[i], "Title", ""); } catch { }
                        if (nm.Length == 0) nm = Path.GetFileName(dirs[i]);
                        if (nm.Length > 0) set.Add(nm);
                    }
                }
            }
            catch { }
            try
            {
                if (Directory.Exists(AppEnv.S.MidiFolder))
                {
                    // Only stems without extension are added, so "a.mid" and "a.midi" both count
                    // as "a".
                    string[] f = Directory.GetFiles(AppEnv.S.MidiFolder, "*.mid");
                    for (int i = 0; i < f.Length; i++) set.Add(Path.GetFileNameWithoutExtension(f[i]));
                    string[] m2 = Directory.GetFiles(AppEnv.S.MidiFolder, "*.midi");
                    for (int i = 0; i < m2.Length; i++) set.Add(Path.GetFileNameWithoutExtension(m2[i]));
                }
            }
            catch { }
            return set;
        }

        // 判断云端曲目有没有本地的同名文件（大小写不敏感，去掉扩展名）
        // 云端文件名常带「_上传者」后缀 —— 全名对不上时按前缀比
        public static bool HasLocal(HashSet<string> names, string cloudName)
        {
            // First an exact stem match, then a linear scan for a local name followed by "_".
            // Example: the cloud name "Song_ann.mid" has stem "Song_ann", which matches a local
            // "Song".
            if (names == null || cloudName == null) return false;
            string stem = Path.GetFileNameWithoutExtension(cloudName);
            if (stem.Length == 0) return false;
            if (names.Contains(stem)) return true;
            // 歌名全名匹配不上时，用「前缀=本地歌名」兜底
            foreach (string n in names)
                if (n.Length > 0 && stem.StartsWith(n + "_", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // 检查更新：GET /dl/version-music.txt，第一行版本号，第二行说明，第三行下载地址（可选），之后可带 minver=
        public static bool CheckUpdate(out string msg)
        {
            msg = "";
            string why = "";
            // Uses the retrying GetText, so why holds the last attempt's error when all fail.
            string txt = GetText(Url() + "/dl/version-music.txt", 15000, out why);   // v3.3：路径 dl-music → dl，和下载同走一条
            if (txt == null || txt.Trim().Length == 0)
            {
                msg = "检查更新失败：" + (why.Length > 0 ? why : "服务器没有返回版本信息");
                return false;
            }
            string[] lines = txt.Replace('\r', '\n').Split('\n');
            string ver = lines.Length > 0 ? lines[0].Trim() : "";
            string note = lines.Length > 1 ? lines[1].Trim() : "";
            string url = lines.Length > 2 ? lines[2].Trim() : "";
            // Only a value starting with "http" replaces UpdateUrl; anything else leaves the
            // previous address.
            if (url.StartsWith("http")) UpdateUrl = url;
            // 低于 minver 的版本连不上云曲库，先说清楚
            MinVer = "";
            // MinVer is cleared first and then set from every "minver=" line from index 3 on, so
            // the last one wins and a file without one lifts the gate.
            for (int i = 3; i < lines.Length; i++) { string l = lines[i].Trim(); if (l.StartsWith("minver=")) MinVer = l.Substring(7).Trim(); }
            if (ver.Length == 0) { msg = "服务器返回的版本信息看不懂"; return false; }
            bool tooOld = IsTooOld();
            string gate = tooOld ? "\n\n★ 云曲库现在只对 v" + MinVer + " 以上开放：更新之后才能看云曲库、下载、点赞、上传。" : "";
            // When there is no newer version the result is true only if the current version is
            // below MinVer, so true always means the caller has something to show.
            if (CompareVer(ver, AppEnv.Version) <= 0) { msg = "已经是最新版（v" + AppEnv.Version + "）" + gate; return tooOld; }
            msg = "发现新版本 v" + ver + "（你现在是 v" + AppEnv.Version + "）"
                + (note.Length > 0 ? "\n\n" + note : "") + gate;
            return true;
        }

        // 点分数字版本号比较：a>b 返回 1，相等 0，a<b 返回 -1
        public static int CompareVer(string a, string b)
        {
            // Missing or non-numeric parts count as 0. Example: "2.10" vs "2.9" gives 1 because 10
            // > 9, and "1.2" vs "1.2.0" gives 0. A null argument throws inside the try and gives
            // 0.
            try
            {
                string[] pa = a.Split('.');
                string[] pb = b.Split('.');
                int n = Math.Max(pa.Length, pb.Length);
                for (int i = 0; i < n; i++)
                {
                    int x = 0, y = 0;
                    if (i < pa.Length) int.TryParse(pa[i], out x);
                    if (i < pb.Length) int.TryParse(pb[i], out y);
                    if (x != y) return x > y ? 1 : -1;
                }
                return 0;
            }
            catch { return 0; }
        }

        public static bool Delete(CloudItem it, out string msg)
        {
            msg = "";
            // A null item or an empty name is refused before any request.
            if (it == null || it.Name.Length == 0) { msg = "没选中曲目"; return false; }

            // v3.15：管理员 → 走 /del（任意删）；普通用户 → 走 /mine，服务端校验是本人上传的才让删
            bool admin = IsAdmin();
            if (!admin && !HasDevice())
            { msg = "这台电脑没有管理员口令，也没登记过上传者身份，不能删除云端文件"; return false; }

            // Non-admins send DELETE to /mine with the session token and the device pair in
            // headers; the server decides ownership.
            if (!admin)
            {
                string url2 = Url() + "/mine?name=" + Esc(it.Name);
                string err2 = "";
                for (int i = 0; i < Attempts; i++)
                {
                    try
                    {
                        HttpWebRequest req = Make(url2, "DELETE", 60000, i, Token());
                        try { req.Headers["X-DM-Uid"] = DeviceUid(); req.Headers["X-DM-Secret"] = DeviceSecret(); } catch { }
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            // Any non-error response counts as deleted; the server's text is only
                            // logged.
                            string r = ReadText(resp).Trim();
                            msg = "已从云曲库删除：" + it.Name;
                            try { AppEnv.Log("云曲库删除自己的 " + it.Name + " → " + r); } catch { }
                            return true;
                        }
                    }
                    catch (Exception ex) { err2 = Friendly(ex); try { AppEnv.Log("云曲库删除（自己的）第" + (i + 1) + "次失败：" + ex.ToString()); } catch { } }
                }
                msg = "删除失败：" + err2 + "（普通用户只能删自己传的曲目）";
                return false;
            }
            else
            {
                // Admins send DELETE to /del with the admin token and retry the same six variants.
                string url = Url() + "/del?name=" + Esc(it.Name);
                string last = "";
                for (int i = 0; i < Attempts; i++)
                {
                    try
                    {
                        HttpWebRequest req = Make(url, "DELETE", 60000, i, AdminToken());
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            string r = ReadText(resp).Trim();
                            msg = "已从云曲库删除：" + it.Name;
                            try { AppEnv.Log("云曲库删除 " + it.Name + " → " + r); } catch { }
                            return true;
                        }
                    }
                    catch (Exception ex) { last = Friendly(ex); try { AppEnv.Log("云曲库删除第" + (i + 1) + "次失败：" + ex.ToString()); } catch { } }
                }
                msg = "删除失败：" + last;
                return false;
            }
        }

        // 只保留安全字符，去掉路径穿越/文件系统非法字符
        static string SafeName(string s)
        {
            // Control characters are dropped, the reserved characters \ / : * ? " < > | become
            // '_', and then spaces and dots are trimmed from both ends. Example: " ..a/b?.. "
            // becomes "a_b_". No directory separator can remain.
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < 32) continue;                       // 控制字符
                if (c == '\\' || c == '/' || c == ':' || c == '*' || c == '?'
                    || c == '"' || c == '<' || c == '>' || c == '|') { sb.Append('_'); continue; }
                sb.Append(c);
            }
            return sb.ToString().Trim().Trim('.');          // 去掉首尾点 → 防 ".." 这种相对路径
        }

        // v3.15：站长公告
        public static List<string[]> Announcements(out string err)
        {
            List<string[]> list = new List<string[]>();
            err = "";
            try
            {
                // Single attempt with no error detail, so any failure gives the fixed message.
                string r0 = GetText("/announce", true);
                if (r0 == null) { err = "连不上服务器"; return list; }
                string[] lines = r0.Replace("\r", "").Split('\n');
                foreach (string l in lines)
                {
                    string s = l.Trim();
                    if (s.Length == 0) continue;
                    string[] f = s.Split('|');
                    // Lines with four or more fields are kept whole. Shorter lines become [first
                    // field, "", "", whole line]; example: "Hello" gives ["Hello", "", "",
                    // "Hello"].
                    if (f.Length >= 4) list.Add(f);
                    else if (f.Length >= 1) list.Add(new string[] { f[0], "", "", s });  // 兼容旧单行
                }
            }
            catch (Exception e) { err = e.Message; }
            return list;
        }

        // v3.37：云曲库自检 —— 遇到「搜不到 / 下载失败 / 上传失败」，直接点按钮这里就能看到问题出在哪一步
        public static string SelfTest()
        {
            // Runs the checks one after another and records each result in the text instead of
            // stopping at the first failure. Url() runs early, so this may trigger the session's
            // address probe.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("— 云曲库自检 —");
            sb.AppendLine("  运行时：" + Environment.Version
                + " · 64位进程=" + Environment.Is64BitProcess);
            sb.AppendLine("  地址：" + Url());
            sb.AppendLine("  上传者名字：" + UserName());
            sb.AppendLine("  管理员口令：" + (CanUpload() ? "有 → 可以上传/删除" : "没有 → 只能搜索/下载"));   // ★v3.48

            // 网络代理：把「系统到底用不用代理」也说出来，方便区分问题出在哪。
            IWebProxy wp;
            try
            {
                // Reports the proxy the system would use for the chosen base address.
                wp = WebRequest.DefaultWebProxy;
                if (wp == null) sb.AppendLine("  系统代理：无");
                else
                {
                    Uri up = wp.GetProxy(new Uri(Url()));
                    sb.AppendLine("  系统代理：" + (up == null ? "无" : up.ToString()));
                }
            }
            catch (Exception px) { sb.AppendLine("  系统代理：读不出来（" + px.Message + "）"); }

            string wh = "";
            // The same ping that Url() relies on, with a 12 s timeout.
            bool r = Ping(out wh);
            sb.AppendLine("  在线检查：" + (r ? "成功 · " + wh : "失败 · " + wh));

            string err = "";
            // Counts non-blank lines in an unfiltered listing, without the identity parameters
            // Search adds.
            string lst = GetText(Url() + "/list", 20000, out err);
            if (lst == null) sb.AppendLine("  取列表：失败 · " + err);
            else
            {
                int n = 0;
                string norm = lst.Replace('\r', '\n');
                foreach (string ln in norm.Split('\n'))
                    if (ln.Trim().Length > 0) n++;
                sb.AppendLine("  取列表：成功 · " + n + " 首");
            }

            // 上传测试只用 /put?test=1 发一个最小的 MIDI，服务端只校验、不保存。
            byte[] probe = new byte[] { 0x4D, 0x54, 0x68, 0x64, 0x00, 0x00, 0x00, 0x06,
                                        0x00, 0x01, 0x00, 0x01, 0x01, 0xE0,
                                        0x4D, 0x54, 0x72, 0x6B, 0x00, 0x00, 0x00, 0x04,
                                        0x00, 0xFF, 0x2F, 0x00 };
            string putErr = "";
            // Posts a fixed byte payload with test=1. The admin token is used when present,
            // otherwise the session token, so a refusal is expected without admin rights.
            string putResp = PostText(Url() + "/put?name=" + "_selftest_.mid&test=1", probe,
                                      30000, CanUpload() ? AdminToken() : Token(), out putErr);
            if (putResp == null) sb.AppendLine("  上传测试：失败 · " + putErr
                + (CanUpload() ? "" : "（没有管理员口令，被拒是正常的）"));
            else sb.AppendLine("  上传测试：成功 · " + putResp.Trim() + "（服务端只校验、不保存）");
            // Returns the whole report text, starting with a blank line.
            return sb.ToString();
        }
    }
}
