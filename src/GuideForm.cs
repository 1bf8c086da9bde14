/*
 * Builds a fixed-size guide dialog in which a scrollable panel holds a warning block, two headed
 * text sections and two link buttons, stacked top to bottom by a running y coordinate. The close
 * button sits on the form itself, below the panel. AddHead and AddText each place one label at the
 * given y and return the y for the next control, so the constructor threads y through them in
 * order.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PritaTia
{
    // 说明窗口：风险提示 + 功能介绍 + 编辑器下载入口
    public class GuideForm : Form
    {
        const string DownloadUrl = "http://203.0.113.10/app/download";

        public GuideForm()
        {
            Text = "说明 · Precision Player";
            ClientSize = new Size(660, 640);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.F(9.5f);
            // Scaling is off because every control uses fixed pixel coordinates sized to the 660
            // by 640 client area.
            AutoScaleMode = AutoScaleMode.None;

            Panel body = new Panel();
            // The panel stops at 578 pixels, leaving a strip below for the close button so it
            // stays visible however far the text scrolls.
            body.SetBounds(0, 0, 660, 578);
            body.AutoScroll = true;
            body.BackColor = Theme.Bg;
            Controls.Add(body);

            int y = 14;
            int w = 600;

            Label warnHead = new Label();
            warnHead.Text = "⚠ 使用前必读（风险提示）";
            warnHead.Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold, GraphicsUnit.Point);
            warnHead.ForeColor = Color.FromArgb(255, 120, 120);
            warnHead.AutoSize = true;
            warnHead.Location = new Point(16, y);
            body.Controls.Add(warnHead);
            y += 30;

            Label warn = new Label();
            warn.Text = "本播放器会向你【当前前台窗口】发送键盘按键（模拟真人演奏）。请先确认这在你要用的游戏 / 平台规则里是允许的；\n因使用本软件产生的账号风险（封号、处罚、判定为宏等）由使用者自行承担。\n\n· 别在竞技、排位、举报敏感的场景使用；\n· 曲子速度别拉到「危险」档 —— 播放器会在列表里标「偏快 / 很快 / 危险」并给出安全倍速；\n· 「演奏自然化」建议保持「自然」（±10ms），「关」= 精确到毫秒，最像脚本。";
            warn.Font = Theme.F(10.5f);
            warn.ForeColor = Color.FromArgb(255, 190, 190);
            // Turning AutoSize off and setting fixed bounds makes the long warning wrap within the
            // 600-pixel width; its 112-pixel height is fixed, not measured.
            warn.AutoSize = false;
            warn.SetBounds(16, y, w, 112);
            body.Controls.Add(warn);
            y += 122;

            y = AddHead(body, "这个播放器能做什么", y);
            y = AddText(body, y, w, "1. 自动演奏：把曲谱按时间「送键」进你正在玩的游戏（口琴键位可自定义，起始延迟 / 倍速 / 循环都能调）。\n2. 本地示范播放：不往游戏送键，只在软件里出声（口琴采样库 / 系统音源）。\n3. 试听：云曲库里的曲子不下载也能先听一遍。\n4. 曲库：本地曲库 + 云曲库（搜索、下载、收藏、分组、按热度 / 时间排序，能直接收「本地播放文件夹」里的 .mid）。\n5. 音色 10 种：口琴音（采样库）/ 原音 / 钢琴 / 吉他 / 小提琴 / 古筝 / 电钢琴 / 长笛 / 中音萨克斯 / 八音盒。\n6. 演奏自然化三档：关（精确到毫秒）/ 自然（±10ms）/ 明显（±20ms）—— 跟编辑器、网页同一套。\n7. 演奏速度体检：太快的曲子会标「偏快 / 很快 / 危险」，并给出建议的安全倍速。\n8. 窗口：置顶、鼠标穿透（F8）、透明度、迷你模式；换歌曲 / 暂停 / 急停都有热键。\n9. 读键钩子（乐器练习用）、云曲库登录、公告接收（管理员发的公告会弹出来）。");
            y += 8;
            y = AddHead(body, "想成为创作者？请下载「Precision MIDI 编辑器」", y);
            y = AddText(body, y, w, "本播放器只会「播放」，不能作曲、不能上传。要上传自己的曲子、参加赏金任务、被别人搜到，得用编辑器：\n\n· 作曲：导入本地 MIDI / 简谱图片识谱 / 音频扒谱（AI 分离伴奏 + 扒谱）/ 数字简谱直接粘进来；\n· 修谱：时间轴 A–B 裁剪、音块（卷帘）上点选微调、力度滑杆、演奏范围与音色、演奏自然化；\n· 生成：一键生成可演奏曲目（自动折八度、删长空段、连音），生成前会做速度与空音体检；\n· 上传：传进云曲库（远超音域 / 同按 3 键 / 超 3 秒空音的会先进待审，由站长放行）；\n· 管理：「创作中心」看自己传的曲子（改歌名、改来源 / 作曲人、换文件、删除）；「后台管理」审核待审、看举报、封号、发公告。\n\n下载地址：  " + DownloadUrl);
            y += 10;

            FlatBtn openBtn = new FlatBtn();
            openBtn.Text = "打开下载页";
            openBtn.Primary = true;
            openBtn.SetBounds(16, y, 120, 30);
            openBtn.Click += delegate (object s, EventArgs e)
            {
                // Failures to open the page are swallowed, so the button then just does nothing.
                try { Process.Start(DownloadUrl); } catch { }
            };
            body.Controls.Add(openBtn);

            FlatBtn copyBtn = new FlatBtn();
            copyBtn.Text = "复制地址";
            copyBtn.SetBounds(144, y, 100, 30);
            copyBtn.Click += delegate (object s, EventArgs e)
            {
                try
                {
                    // If setting the clipboard throws, the confirmation box is skipped and nothing
                    // is reported.
                    Clipboard.SetText(DownloadUrl);
                    MessageBox.Show("下载地址已复制。", "说明");
                }
                catch { }
            };
            body.Controls.Add(copyBtn);

            FlatBtn okBtn = new FlatBtn();
            okBtn.Text = "知道了";
            okBtn.SetBounds(240, y, 100, 30);
            okBtn.Click += delegate (object s, EventArgs e) { Close(); };
            // Added to the form rather than the panel, and moved to 280,592 after SetBounds, so it
            // lies outside the scrolled area; AcceptButton lets Enter close the dialog.
            Controls.Add(okBtn);
            AcceptButton = okBtn;
            okBtn.Location = new Point(280, 592);
        }

        // 小标题
        int AddHead(Control parent, string text, int y)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold, GraphicsUnit.Point);
            l.ForeColor = Theme.Accent;
            l.AutoSize = true;
            l.Location = new Point(16, y);
            parent.Controls.Add(l);
            return y + 26;
        }

        // 多行正文：高度按行数估算
        int AddText(Control parent, int y, int w, string text)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = Theme.F(9.5f);
            l.ForeColor = Theme.Text;
            l.AutoSize = false;
            // Height counts only explicit newlines, plus one spare line and 16 pixels; a 9-line
            // text gives 16 + 16 × 10 = 176, returning y + 182. Lines wrapped by the 600-pixel
            // width are not counted.
            int h = 16 + 16 * (text.Split('\n').Length + 1);
            l.SetBounds(16, y, w, h);
            parent.Controls.Add(l);
            return y + h + 6;
        }
    }
}
