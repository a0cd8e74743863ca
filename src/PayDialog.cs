/*
 * Builds a fixed-layout payment and activation dialog: two payment QR images, the read-only
 * machine id with a copy button, an email box that launches a prefilled mailto message, and an
 * activation code box. Activation goes through License.Activate. On success, ActivatedNow is set
 * and the dialog closes itself shortly after. Otherwise the result label explains the rejection
 * and shows the machine id. Enter triggers activation and Escape triggers the later button.
 * Callers can read ActivatedNow after ShowDialog to learn whether a licence was applied.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace XCompose
{
    /// <summary>免费版用完后弹出：展示支付引导 + 提交激活码。</summary>
    public class PayDialog : Form
    {
        private TextBox tbCode;
        private TextBox tbEmail;
        private Label lbResult;
        /// <summary>
        /// This is set only by a successful DoActivate and stays false after cancel or rejected
        /// codes. The automatic close after success assigns no DialogResult of its own, so this
        /// flag is the indicator.
        /// </summary>
        public bool ActivatedNow;

        public PayDialog()
        {
            Text = "升级永久版 - X 快速发帖";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 476);
            Font = new Font("微软雅黑", 9f);

            var lbTitle = new Label();
            lbTitle.Text = "解锁永久版 ¥9.9，快捷键不限次数";
            lbTitle.Font = new Font("微软雅黑", 12f, FontStyle.Bold);
            lbTitle.SetBounds(24, 16, 512, 28);
            Controls.Add(lbTitle);

            var lbPayHint = new Label();
            lbPayHint.ForeColor = Color.DimGray;
            lbPayHint.Text = "长按识别/截图扫码付款后，把你的设备码发给开发者获取激活码";
            lbPayHint.SetBounds(24, 50, 512, 20);
            Controls.Add(lbPayHint);

            // 左右两栏，避免两张码挤在一行导致底部文字被截断
            var wxBox = MakeQrBox("微信收款码", Path.Combine(Program.BaseDir,  "assets", "pay-wechat.png"), 24);
            var apBox = MakeQrBox("支付宝收款码", Path.Combine(Program.BaseDir, "assets", "pay-alipay.png"), 296);
            Controls.Add(wxBox);
            Controls.Add(apBox);

            var lbMailHint = new Label();
            lbMailHint.Text = "付款后在下方填入你的邮箱，一键通知开发者发码：";
            lbMailHint.SetBounds(24, 268, 420, 20);
            Controls.Add(lbMailHint);

            var tbDev = new TextBox();
            // The machine id is read-only so the user can select and copy it but not change it.
            tbDev.Text = License.MachineId();
            tbDev.ReadOnly = true;
            tbDev.Font = new Font("Consolas", 11f, FontStyle.Bold);
            tbDev.SetBounds(24, 292, 200, 26);
            Controls.Add(tbDev);

            var btnDev = new Button();
            btnDev.Text = "复制设备码";
            btnDev.SetBounds(232, 291, 88, 26);
            // Any clipboard failure is swallowed, so the button then simply does nothing.
            btnDev.Click += delegate { try { Clipboard.SetText(tbDev.Text); } catch { } };
            Controls.Add(btnDev);

            var lbEmail = new Label();
            lbEmail.Text = "你的邮箱：";
            lbEmail.SetBounds(24, 330, 120, 20);
            Controls.Add(lbEmail);
            tbEmail = new TextBox();
            tbEmail.Font = new Font("微软雅黑", 10f);
            tbEmail.SetBounds(112, 327, 240, 26);
            Controls.Add(tbEmail);
            var btnMail = new Button();
            btnMail.Text = "邮件通知开发者";
            btnMail.SetBounds(364, 326, 140, 28);
            btnMail.Click += delegate { DoMailTo(); };
            Controls.Add(btnMail);

            var lbCodeHint = new Label();
            lbCodeHint.Text = "收到邮件后，把激活码填到这里：";
            lbCodeHint.SetBounds(24, 366, 280, 20);
            Controls.Add(lbCodeHint);
            tbCode = new TextBox();
            tbCode.Font = new Font("Consolas", 10f);
            tbCode.SetBounds(24, 388, 380, 26);
            Controls.Add(tbCode);

            var btnAct = new Button();
            btnAct.Text = "激活";
            btnAct.SetBounds(416, 387, 88, 28);
            btnAct.Click += delegate { DoActivate(); };
            Controls.Add(btnAct);
            // Enter pressed in any text box, including the email box, runs DoActivate.
            AcceptButton = btnAct;

            lbResult = new Label();
            lbResult.ForeColor = Color.Firebrick;
            lbResult.SetBounds(24, 424, 480, 20);
            Controls.Add(lbResult);

            var btnLater = new Button();
            btnLater.Text = "稍后再说";
            // DialogResult.Cancel on this button closes a modal dialog without a click handler.
            btnLater.DialogResult = DialogResult.Cancel;
            btnLater.SetBounds(448, 424, 88, 28);
            Controls.Add(btnLater);
            CancelButton = btnLater;
        }

        /// <summary>打开默认邮件客户端，收件人=开发者邮箱，正文预填设备码+用户邮箱和购买说明。付款后买家只需监听发码邮件。</summary>
        private void DoMailTo()
        {
            // The check is minimal: "a@b" passes, while "@b", "abc" and blank input fail. No other
            // format checks are made.
            var userEmail = (tbEmail.Text == null ? "" : tbEmail.Text.Trim());
            if (userEmail.Length == 0 || userEmail.IndexOf('@') < 1)
            {
                lbResult.ForeColor = Color.Firebrick;
                lbResult.Text = "请先填写你的邮箱，再点击通知开发者";
                return;
            }
            try
            {
                var devEmail = ReadDevEmail();
                // EscapeDataString percent-encodes the Chinese text, spaces and newlines as UTF-8
                // so the subject and body survive inside the mailto URI.
                var subject = Uri.EscapeDataString("[X快速发帖] 购买激活码 - 设备 " + License.MachineId());
                var body = Uri.EscapeDataString(
                    "开发者你好：\n\n我已通过微信/支付宝支付 ¥9.9，请把激活码发送到本邮箱。\n\n设备码："
                    + License.MachineId() + "\n联系邮箱：" + userEmail + "\n\n谢谢！");
                // A mailto URI is handed to the shell's registered mail handler. If none exists,
                // Process.Start throws and the catch tells the user to send the machine id by
                // hand.
                System.Diagnostics.Process.Start("mailto:" + devEmail + "?subject=" + subject + "&body=" + body);
                lbResult.ForeColor = Color.DimGray;
                lbResult.Text = "已打开邮件客户端，发送后开发者会把激活码发到你的邮箱";
            }
            catch (Exception ex)
            {
                Log.Error("mailto 打开失败: " + ex.Message);
                lbResult.ForeColor = Color.Firebrick;
                lbResult.Text = "打开邮件客户端失败，请手动发送设备码 " + License.MachineId() + " 给开发者";
            }
        }

        /// <summary>
        /// Reads dev-email.txt next to the program. The content is accepted only if it is longer
        /// than 3 characters with '@' after the first character. A missing or invalid file, or any
        /// read error, returns the built-in fallback address.
        /// </summary>
        private static string ReadDevEmail()
        {
            try
            {
                var f = Path.Combine(Program.BaseDir, "dev-email.txt");
                if (File.Exists(f))
                {
                    var s = File.ReadAllText(f, System.Text.Encoding.UTF8).Trim();
                    if (s.Length > 3 && s.IndexOf('@') > 0) return s;
                }
            }
            catch { }
            return "your-email@example.com";
        }

        /// <summary>
        /// Builds the 240x180 payment QR PictureBox at x. Without a readable image it paints the
        /// caption as a placeholder.
        /// </summary>
        private PictureBox MakeQrBox(string caption, string imgPath, int x)
        {
            var box = new PictureBox();
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Size = new Size(240, 180);
            // At y=76 with a height of 180, the box ends at y=256, just above the mail hint at
            // y=268.
            box.Location = new Point(x, 76);
            box.SizeMode = PictureBoxSizeMode.Zoom;
            try
            {
                // A corrupt or unreadable image throws here and is swallowed, leaving Image null
                // so the placeholder path runs.
                if (File.Exists(imgPath)) box.Image = Image.FromFile(imgPath);
            }
            catch { }
            if (box.Image == null)
            {
                // 图还没到位时只绘制占位文字
                using (var g = box.CreateGraphics()) { }
                box.Paint += delegate(object s, PaintEventArgs e)
                {
                    e.Graphics.Clear(Color.WhiteSmoke);
                    var txt = caption + "\n(待配置:assets\\" + Path.GetFileName(imgPath) + ")";
                    var f = new Font("微软雅黑", 8.5f);
                    var m = e.Graphics.MeasureString(txt, f);
                    // This centres the text in the box. For example, a 150x30 measurement draws at
                    // ((240-150)/2, (180-30)/2) = (45, 75).
                    e.Graphics.DrawString(txt, f, Brushes.Gray, (box.Width - m.Width) / 2f, (box.Height - m.Height) / 2f);
                };
                // Refresh forces an immediate repaint. The handler also runs on every later paint.
                box.Refresh();
            }
            return box;
        }

        private void DoActivate()
        {
            var codeText = tbCode.Text;
            // Only the code length is logged, never the code itself.
            Log.Info("PAY-DIALOG: 激活尝试 code.len=" + (codeText == null ? 0 : codeText.Length));
            if (License.Activate(codeText))
            {
                ActivatedNow = true;
                lbResult.ForeColor = Color.Green;
                lbResult.Text = "激活成功！永久版已解锁。";
                // BeginInvoke queues the close to run after the click handler returns. There it
                // waits about 600 ms on the UI thread and then calls Close.
                this.BeginInvoke((Action)delegate { System.Threading.Thread.Sleep(600); Close(); });
            }
            else
            {
                Log.Info("PAY-DIALOG: 激活被拒");
                lbResult.ForeColor = Color.Firebrick;
                // Activate returns a single false for both wrong codes and codes for another
                // machine, so this message covers both cases.
                lbResult.Text = "激活码无效或不属于本机(设备码 " + License.MachineId() + ")，请核对后重试";
            }
        }
    }
}
