/*
 * Modal first-start dialog that asks for one server name and address and shows examples of
 * accepted formats. Only the OK button runs Accept, which checks the address with
 * AddressStore.Normalize; the dialog closes with OK only when that passes, and the caller then
 * reads ResultUrl and ResultName. The later button, Esc and the title-bar close all end it with
 * Cancel and leave the results unset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BridaNix.Client
{
    /// <summary>
    /// 第一次打开客户端时的引导窗口 —— 告诉用户要往哪儿填服务器地址。
    /// 给「只会点鼠标的老板」用的，面对空白输入框他们根本不知道该写啥。
    /// </summary>
    internal class FirstRunDialog : Form
    {
        private readonly TextBox _nameBox = new TextBox();
        private readonly TextBox _urlBox = new TextBox();

        public string ResultUrl { get; private set; }
        public string ResultName { get; private set; }

        public FirstRunDialog()
        {
            Text = "欢迎使用金珠云账";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 268);
            Font = new Font("Microsoft YaHei UI", 9F);

            var title = new Label
            {
                Text = "第一次使用，先填一下你的金珠云账服务器地址：",
                Bounds = new Rectangle(20, 18, 480, 22),
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };

            var nameLabel = MakeLabel("名称", 20, 62);
            var urlLabel = MakeLabel("地址", 20, 98);

            _nameBox.SetBounds(90, 58, 400, 24);
            _urlBox.SetBounds(90, 94, 400, 24);
            // The name is prefilled, which is why Shown moves focus to the address box.
            _nameBox.Text = "mivoria";

            var hint = new Label
            {
                Text = "地址怎么填？\r\n" +
                       "  · 局域网单机版：192.168.1.100（一般就是路由器上的地址）\r\n" +
                       "  · 带端口的：192.168.1.100:8099\r\n" +
                       "  · 云端部署：https://erp.你的域名.com\r\n\r\n" +
                       "找不到？问一句给你装系统的人。",
                Bounds = new Rectangle(20, 128, 480, 76),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };

            var btnOk = new Button { Text = "开始使用", Bounds = new Rectangle(300, 216, 100, 32) };
            var btnLater = new Button { Text = "稍后再说", Bounds = new Rectangle(410, 216, 80, 32) };

            btnOk.Click += (s, e) =>
            {
                // The button itself has no DialogResult, so a failed Accept keeps the dialog open
                // for another try.
                if (Accept())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            btnLater.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // Enter runs the OK handler and Esc the later handler, so keyboard use goes through
            // the same checks.
            AcceptButton = btnOk;
            CancelButton = btnLater;

            Controls.AddRange(new Control[] { title, nameLabel, urlLabel, _nameBox, _urlBox, hint, btnOk, btnLater });

            Shown += (s, e) => _urlBox.Focus();
        }

        private static Label MakeLabel(string text, int x, int y)
        {
            // Callers pass a y four pixels below the matching box, and the label adds four more;
            // for example, the name label given 62 sits at 66 beside the box at 58.
            return new Label { Text = text, Bounds = new Rectangle(x, y + 4, 60, 20) };
        }

        private bool Accept()
        {
            // ResultUrl and ResultName are only set once Normalize succeeds, so an OK result always
            // carries a normalized address.
            var url = AddressStore.Normalize(_urlBox.Text, out var error);
            if (url == null)
            {
                // The message comes from Normalize, and focus returns to the address box so the
                // user can correct it straight away.
                MessageBox.Show(error, "地址不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _urlBox.Focus();
                return false;
            }

            ResultUrl = url;
            // A blank name falls back to the normalized address, as in AddressDialog.
            ResultName = string.IsNullOrWhiteSpace(_nameBox.Text) ? url : _nameBox.Text.Trim();
            return true;
        }
    }
}
