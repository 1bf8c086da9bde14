/*
 * Builds small themed modal dialogs on one shared Make helper: Ask shows a label, a text box and
 * OK/Cancel, and ShowText shows read-only scrolling text. Each dialog is disposed by its using
 * block after ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PritaTia
{
    // 小输入框（名字、邀请码等）和可滚动的长文本窗（日志、评论、公告）
    public static class Prompt
    {
        // 取消返回 null
        public static string Ask(IWin32Window owner, string title, string label, string def, bool secret = false)
        {
            using (Form f = Make(title, 420, 150))
            {
                Label l = new Label(); l.Text = label; l.AutoSize = false; l.SetBounds(14, 12, 390, 36); l.ForeColor = Theme.Text;
                TextBox t = new TextBox(); t.Text = def ?? ""; t.SetBounds(14, 50, 390, 24); t.BackColor = Theme.Card; t.ForeColor = Theme.Text;
                if (secret) t.UseSystemPasswordChar = true;
                FlatBtn ok = new FlatBtn(); ok.Text = "确定"; ok.Primary = true; ok.SetBounds(218, 90, 90, 30); ok.DialogResult = DialogResult.OK;
                FlatBtn no = new FlatBtn(); no.Text = "取消"; no.SetBounds(314, 90, 90, 30); no.DialogResult = DialogResult.Cancel;
                f.Controls.AddRange(new Control[] { l, t, ok, no });
                // Enter clicks OK and Esc clicks Cancel; closing with the title-bar button also
                // gives Cancel, so Ask returns null.
                f.AcceptButton = ok; f.CancelButton = no;
                // The text is read before the using block disposes the form; surrounding
                // whitespace is dropped, so an answer of only spaces comes back as "".
                return f.ShowDialog(owner) == DialogResult.OK ? t.Text.Trim() : null;
            }
        }

        public static void ShowText(IWin32Window owner, string title, string text)
        {
            using (Form f = Make(title, 640, 460))
            {
                TextBox t = new TextBox(); t.Multiline = true; t.ReadOnly = true; t.ScrollBars = ScrollBars.Both; t.WordWrap = true;
                // Turns lone "\n" into "\r\n" without doubling existing ones, since a multiline
                // TextBox only breaks lines on "\r\n": "a\r\nb\nc" becomes "a\r\nb\r\nc", and null
                // shows as empty.
                t.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
                t.SetBounds(10, 10, 620, 400); t.BackColor = Theme.Card; t.ForeColor = Theme.Text;
                FlatBtn ok = new FlatBtn(); ok.Text = "知道了"; ok.Primary = true; ok.SetBounds(540, 418, 90, 30); ok.DialogResult = DialogResult.OK;
                f.Controls.AddRange(new Control[] { t, ok });
                f.AcceptButton = ok;
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Creates a fixed-size dialog of client size w×h, with no maximize or minimize box,
        /// centered on its owner.
        /// </summary>
        static Form Make(string title, int w, int h)
        {
            Form f = new Form();
            f.Text = title; f.ClientSize = new Size(w, h);
            f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Theme.Bg; f.ForeColor = Theme.Text; f.Font = Theme.F(9.5f);
            return f;
        }
    }
}
