/*
 * Shows a modal dialog for adding or editing one server address. The constructor fills three text
 * boxes, either from an existing entry or with a default name. The Save button runs Save, which
 * normalizes the URL through AddressStore.Normalize and closes the dialog with OK only when that
 * succeeds. Afterwards Value holds either the passed-in entry, changed in place, or a new
 * ServerAddress. After Cancel, or a Save that never succeeded, Value stays null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BridaNix.Client
{
    internal class AddressDialog : Form
    {
        private readonly TextBox _nameBox = new TextBox();
        private readonly TextBox _urlBox = new TextBox();
        private readonly TextBox _noteBox = new TextBox();

        // Save writes into this entry, so the caller's list sees the edit in place.
        private readonly ServerAddress _existing;

        public ServerAddress Value { get; private set; }

        public AddressDialog(ServerAddress existing)
        {
            _existing = existing;
            // A null entry means add mode, and the title and default values below follow from
            // that.
            Text = existing == null ? "添加服务器地址" : "编辑服务器地址";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(460, 210);
            Font = new Font("Microsoft YaHei UI", 9F);

            Label nameLabel = MakeLabel("名称", 20,24);
            Label urlLabel = MakeLabel("地址", 20,60);
            Label noteLabel = MakeLabel("备注", 20,96);
            _nameBox.SetBounds(90,20,340,24);
            _urlBox.SetBounds(90,56,340,24);
            _noteBox.SetBounds(90,92,340,24);
            Label hint = new Label { Text="支持：192.168.1.100  /  192.168.1.100:8080  /  erp.example.com  /  https://erp.example.com", Bounds=new Rectangle(20,124,410,20), ForeColor=Color.Gray, Font=new Font("Microsoft YaHei UI",8F) };
            Button ok = new Button { Text="保存", Bounds=new Rectangle(270,160,80,30) };
            Button cancel = new Button { Text="取消", Bounds=new Rectangle(360,160,80,30) };
            // When Save returns false, DialogResult stays unset and the dialog remains open so the
            // user can correct the address.
            ok.Click += (s,e)=> { if (Save()) { DialogResult = DialogResult.OK; Close(); } };
            cancel.Click += (s,e)=> { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { nameLabel,urlLabel,noteLabel,_nameBox,_urlBox,_noteBox,hint,ok,cancel });

            if (existing != null)
            {
                _nameBox.Text = existing.Name;
                _urlBox.Text = existing.Url;
                _noteBox.Text = existing.Note;
            }
            else
            {
                // A new entry starts with this default name, and Save still replaces a blank name
                // with the normalized URL.
                _nameBox.Text = "服务器";
            }
        }

        /// <summary>
        /// The label sits 4 pixels below the given y so it lines up with its text box; the name
        /// label is called with y 24, lands at 28, and sits beside a box at 20.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y) =>
            new Label { Text = text, Bounds = new Rectangle(x, y + 4, 60, 20) };

        private bool Save()
        {
            string err;
            // Normalize signals rejection by returning null and puts the reason into err, which is
            // shown to the user.
            string norm = AddressStore.Normalize(_urlBox.Text, out err);
            if (norm == null)
            {
                MessageBox.Show(err, "地址不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _urlBox.Focus();
                return false;
            }
            // A blank or whitespace-only name falls back to the normalized URL, so the entry
            // always gets a visible name.
            string name = string.IsNullOrWhiteSpace(_nameBox.Text) ? norm : _nameBox.Text.Trim();
            Value = _existing ?? new ServerAddress();
            Value.Name = name;
            Value.Url = norm;
            Value.Note = _noteBox.Text.Trim();
            return true;
        }
    }
}
