/*
 * Main window of the desktop client: a toolbar for choosing and managing saved server addresses,
 * above a WebView2 browser that shows the chosen server. The constructor restores geometry, builds
 * controls, loads addresses, may show the first-run guide, and starts the browser without awaiting
 * it. Selecting a combo item drives navigation, but Navigate only posts a status until the browser
 * is ready; InitWebViewAsync then opens the current selection and checks for updates. _addresses
 * and the combo items share one order, and every list change is saved through AddressStore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace BridaNix.Client
{
    public class MainForm : Form
    {
        // 从启动参数接进来的地址
        public static string StartupUrl = null;

        // 客户端自己的版本号，供服务器端的客户端更新检查比对
        public static readonly string AppVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.ExecutablePath).FileVersion ?? "1.0.0";

        private readonly List<ServerAddress> _addresses = new List<ServerAddress>();
        private readonly ComboBox _comboBox = new ComboBox();
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView = new Microsoft.Web.WebView2.WinForms.WebView2();
        private readonly Label _currentLabel = new Label();
        private readonly Button _btnRefresh = new Button();
        private readonly StatusStrip _statusStrip = new StatusStrip();
        private readonly ToolStripStatusLabel _statusLabel = new ToolStripStatusLabel();

        public MainForm()
        {
            Text = "lorrotro  v" + AppVersion;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Restores the saved size and position before MinimumSize is set; the fallback is 1280
            // by 820 when no size was recorded.
            ClientSettings.Current.ApplyTo(this, new Size(1280, 820));
            MinimumSize = new Size(900, 600);
            Font = new Font("Microsoft YaHei UI", 9F);

            BuildUi();
            LoadAddresses();

            // 第一次打开且没有任何地址 —— 弹引导窗口告诉老板该填啥
            if (_addresses.Count == 0 && !ClientSettings.Current.FirstRunDone)
                ShowFirstRunGuide();

            // 关闭时记住窗口大小和位置
            FormClosing += (s, e) =>
            {
                // Uses the shared cached instance, so flags set during the session are written
                // together with the geometry; a maximized or full-screen window records no new
                // geometry.
                var settings = ClientSettings.Current;
                settings.CaptureFrom(this);
                settings.Save();
            };

            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F11)
                {
                    ToggleFullScreen();
                    e.Handled = true;
                }
            };
            ActiveControl = _btnRefresh; // 别让焦点落到 WebView2 上，免得弹 F11 之类快捷键有干扰

            // Not awaited: the method runs to its first await and the constructor returns; the
            // rest continues on the UI thread, and its own catch handles failures.
            InitWebViewAsync();
        }

        private void ToggleFullScreen()
        {
            // A borderless window is taken as the full-screen state. Leaving it always returns to
            // Normal, even if the window was maximized before.
            if (FormBorderStyle == FormBorderStyle.None)
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                TopMost = false;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                TopMost = true;
            }
        }

        private void ShowFirstRunGuide()
        {
            using (var dlg = new FirstRunDialog())
            {
                // Only an OK result with a URL adds an entry; since the guide runs only on an
                // empty list, the new entry is at index 0, and selecting it goes through
                // OnAddressSelected.
                if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.ResultUrl))
                {
                    var addr = new ServerAddress { Name = dlg.ResultName, Url = dlg.ResultUrl, Note = "" };
                    _addresses.Add(addr);
                    AddressStore.Save(_addresses);
                    RefreshList();
                    if (_comboBox.Items.Count > 0) _comboBox.SelectedIndex = 0;

                    var settings = ClientSettings.Current;
                    settings.FirstRunDone = true;
                    settings.Save();
                }
            }
        }

        /// <summary>
        /// 启动时问一句服务器端是不是有客户端更新。只在内置浏览器起来且当前地址可用时才跑。
        /// 老板点「现在不再提醒」后就记着别再打扰。
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            var cur = Current;
            // Runs only with a selected address and while the user has not dismissed notices.
            if (cur == null) return;
            if (ClientSettings.Current.UpdateNoticeDismissed) return;

            // Nothing further happens unless VersionChecker reports an update for the current
            // server URL and this client's version.
            var (has, remote, downloadUrl, notes) = await VersionChecker.CheckAsync(cur.Url, AppVersion);
            if (!has) return;

            var message = "服务器上的金珠云账系统已经更新到 " + remote + "，建议更新客户端。";
            if (!string.IsNullOrWhiteSpace(notes)) message += "\r\n\r\n" + notes;
            if (!string.IsNullOrWhiteSpace(downloadUrl)) message += "\r\n\r\n下载地址：" + downloadUrl;
            message += "\r\n\r\n现在不再提醒？";

            var r = MessageBox.Show(this, message, "lorrotro", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            // Yes answers the closing question, so it stops all future notices; No keeps notices
            // on and opens the download address in the default browser when that address is an
            // http or https URL.
            if (r == DialogResult.Yes)
            {
                var settings = ClientSettings.Current;
                settings.UpdateNoticeDismissed = true;
                settings.Save();
            }
            else if (!string.IsNullOrWhiteSpace(downloadUrl))
            {
                // 不是「不再提醒」就顺手把下载页打开
                if (IsWebUri(downloadUrl))
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloadUrl) { UseShellExecute = true }); }
                    catch { }
                }
            }
        }

        private static bool IsWebUri(string value)
        {
            // Accepts only absolute http or https URIs; a relative path or a file: URI returns
            // false, so nothing else is handed to the shell.
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        // ---------------------- UI ----------------------

        private void BuildUi()
        {
            // 顶部工具栏
            var topPanel = new Panel { Dock = DockStyle.Top, Height = 42 };

            // 自定义绘制下拉列表：用户懂名称不懂IP地址，主行显示名称、副行显示地址
            _comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Owner drawing makes OnDrawComboItem paint each entry.
            _comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            _comboBox.ItemHeight = 24;
            _comboBox.SetBounds(6, 8, 300, 28);
            _comboBox.DropDownWidth = 400;
            _comboBox.Font = new Font("Microsoft YaHei UI", 10F);
            // Every selection change, whether made by the user or by code setting SelectedIndex,
            // navigates through OnAddressSelected.
            _comboBox.SelectedIndexChanged += (s, e) => OnAddressSelected();
            _comboBox.DrawItem += OnDrawComboItem;

            var btnAdd = MakeButton("添加", 62, (s, e) => OnAddAddress());
            var btnEdit = MakeButton("编辑", 62, (s, e) => OnEditAddress());
            var btnDel = MakeButton("删除", 62, (s, e) => OnDeleteAddress());

            var flow = new FlowLayoutPanel
            { Dock = DockStyle.Left, Width = 520, Height = 42, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0) };
            flow.Controls.Add(_comboBox);
            flow.Controls.Add(btnAdd);
            flow.Controls.Add(btnEdit);
            flow.Controls.Add(btnDel);

            _currentLabel.Dock = DockStyle.Fill;
            _currentLabel.TextAlign = ContentAlignment.MiddleLeft;
            _currentLabel.Padding = new Padding(8, 0, 0, 0);
            _currentLabel.Text = "未连接";
            _currentLabel.AutoEllipsis = true;

            _btnRefresh.Text = "刷新";
            _btnRefresh.Dock = DockStyle.Right;
            _btnRefresh.Width = 68;
            _btnRefresh.Click += (s, e) => Reload();

            // Docking is laid out from the last added control back to the first, so flow takes the
            // left, the refresh button the right, and the label, added first, fills what remains.
            topPanel.Controls.Add(_currentLabel);
            topPanel.Controls.Add(_btnRefresh);
            topPanel.Controls.Add(flow);

            // 主区域：WebView2
            var mainPanel = new Panel { Dock = DockStyle.Fill };
            _webView.Dock = DockStyle.Fill;
            mainPanel.Controls.Add(_webView);
            // By the same rule, topPanel is docked to the top first and the browser fills the
            // space below it.
            mainPanel.Controls.Add(topPanel);

            // 底部状态栏
            _statusLabel.Text = "就绪";
            _statusStrip.Items.Add(_statusLabel);
            _statusStrip.Dock = DockStyle.Bottom;

            Controls.Add(mainPanel);
            Controls.Add(_statusStrip);
        }

        private Button MakeButton(string text, int width, EventHandler handler)
        {
            var b = new Button
            {
                Text = text,
                Width = width,
                Height = 28,
                Margin = new Padding(4, 8, 0, 0)
            };
            b.Click += handler;
            return b;
        }

        private void OnDrawComboItem(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when there is no item to draw, and items that are not ServerAddress are
            // skipped.
            if (e.Index < 0 || e.Index >= _comboBox.Items.Count) return;
            var addr = _comboBox.Items[e.Index] as ServerAddress;
            if (addr == null) return;

            e.DrawBackground();
            var g = e.Graphics;
            using (var nameFont = new Font("Microsoft YaHei UI", 10F))
            using (var urlFont = new Font("Microsoft YaHei UI", 8.5F))
            using (var grayBrush = new SolidBrush(SystemColors.GrayText))
            {
                // A selected item is drawn one pixel higher; the URL goes at x 152 in the smaller
                // gray font, four pixels below the name, and the fonts and brush are created and
                // disposed on each call.
                int y = e.Bounds.Top + ((e.State & DrawItemState.Selected) != 0 ? 3 : 4);
                g.DrawString(addr.Name, nameFont, Brushes.Black, 2, y);
                g.DrawString(addr.Url, urlFont, grayBrush, 152, y + 4);
            }
            e.DrawFocusRectangle();
        }

        private async Task InitWebViewAsync()
        {
            try
            {
                // The browser profile goes to a WebView2 folder under local application data; the
                // null browser folder means the installed runtime is used.
                var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mivoria", "WebView2");
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await _webView.EnsureCoreWebView2Async(env);

                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    if (!e.IsSuccess)
                    {
                        SetStatus("页面加载失败：" + e.WebErrorStatus.ToString());
                    }
                    else
                    {
                        SetStatus("就绪");
                    }
                };

                // 在默认浏览器里打开新窗口（比如报表导出下载）
                _webView.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    if (IsWebUri(e.Uri))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
                        }
                        catch { }
                    }
                    // Always marked handled, so no popup window opens inside the client; web
                    // addresses go to the default browser and any other kind is dropped.
                    e.Handled = true;
                };

                SetStatus("就绪");

                var cur = Current;
                // Opens the selection made while the browser was still starting, since Navigate
                // only set a status then.
                if (cur != null) Navigate(cur.Url);

                // 放在最后：条件不满足就直接返回，App 起来了就不再打扰用户
                _ = CheckForUpdateAsync();
            }
            catch (Exception ex)
            {
                SetStatus("内置浏览器不可用");

                // 内置浏览器起不来时，提示缺运行时，并提供用系统浏览器打开当前地址
                var url = Current?.Url;
                var message = "这台电脑缺少「Microsoft Edge WebView2 Runtime」，客户端内置的浏览器窗口起不来。\n\n" +
                              "**不影响使用** —— 金珠云账本来就是网页系统，用系统浏览器打开，功能完全一样。\n\n" +
                              (string.IsNullOrWhiteSpace(url) ? "" : "现在用系统浏览器打开吗？\n" + url + "\n\n") +
                              "错误：" + ex.Message + "\n\n" +
                              "点「否」可以打开微软官网下载运行时，装完后重开客户端就能用内置窗口。";
                var r = MessageBox.Show(this, message, "lorrotro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                // Yes with a known address opens it in the system browser and closes the client;
                // No, or Yes when no address is selected, opens the runtime download page instead.
                if (r == DialogResult.Yes && !string.IsNullOrWhiteSpace(url))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                        Close();
                    }
                    catch (Exception ex2)
                    {
                        // If the shell cannot start a browser, the client stays open and shows the
                        // address for copying.
                        MessageBox.Show(this, "自动打开浏览器失败：" + ex2.Message + "\n\n请手动把地址复制到浏览器打开：\n" + url, "lorrotro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); }
                    catch { }
                }
            }
        }

        // ---------------------- 地址管理 ----------------------

        private void LoadAddresses()
        {
            _addresses.Clear();
            _addresses.AddRange(AddressStore.Load());

            // 从启动参数接进来的地址（桌面快捷方式 / 浏览器协议）——
            // 先整理、再查重：同一个地址存过就直接选中，没存过就顺手收藏一份。
            if (!string.IsNullOrWhiteSpace(StartupUrl))
            {
                string error;
                var norm = AddressStore.Normalize(StartupUrl, out error);
                // An address that Normalize rejects is ignored without a message, and loading
                // continues as if none was given.
                if (error == null && !string.IsNullOrWhiteSpace(norm))
                {
                    var entry = _addresses.FirstOrDefault(a =>
                        string.Equals(a.Url, norm, StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        // The raw argument text becomes the name, and the list is saved at once.
                        entry = new ServerAddress { Name = StartupUrl, Url = norm, Note = "来自启动参数" };
                        _addresses.Add(entry);
                        AddressStore.Save(_addresses);
                    }

                    var index = _addresses.IndexOf(entry);
                    RefreshList();
                    if (index >= 0 && index < _comboBox.Items.Count)
                    {
                        _comboBox.SelectedIndex = index;
                        return;
                    }
                    if (_comboBox.Items.Count > 0) _comboBox.SelectedIndex = 0;
                    return;
                }
            }

            // Without a usable startup address, the first saved entry is selected, which starts
            // navigation; otherwise the empty state is shown.
            RefreshList();
            if (_comboBox.Items.Count > 0)
            {
                _comboBox.SelectedIndex = 0;
            }
            else
            {
                _currentLabel.Text = "未连接";
                SetStatus("还没有添加服务器地址，点上方「添加」录入，或用桌面「打开金珠云账」快捷方式直接进入");
            }
        }

        private void RefreshList()
        {
            _comboBox.BeginUpdate();
            // Items are rebuilt from _addresses in the same order, so a list index equals a combo
            // index; clearing drops the selection, so callers set SelectedIndex afterwards.
            _comboBox.Items.Clear();
            foreach (var a in _addresses)
            {
                _comboBox.Items.Add(a);
            }
            _comboBox.EndUpdate();
        }

        private ServerAddress Current => _comboBox.SelectedItem as ServerAddress;

        private void OnAddressSelected()
        {
            var cur = Current;
            if (cur == null) return;
            _currentLabel.Text = "当前服务器：" + cur.Name;
            Navigate(cur.Url);
        }

        private void Navigate(string url)
        {
            // Before InitWebViewAsync finishes there is no CoreWebView2, so only a status is
            // shown, and the init method opens the current selection once the browser is ready.
            if (_webView.CoreWebView2 == null)
            {
                SetStatus("正在启动内置浏览器内核，稍后自动打开 ...");
                return;
            }

            SetStatus("正在打开 " + url + " ...");
            try
            {
                _webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                // Errors thrown while starting navigation appear in the status bar instead of
                // propagating.
                SetStatus("打开失败：" + ex.Message);
            }
        }

        private void Reload()
        {
            var cur = Current;
            if (cur == null)
            {
                SetStatus("先在上面选一个地址");
                return;
            }
            // Navigates to the saved address again rather than reloading the page, so the browser
            // returns to the server's start address.
            Navigate(cur.Url);
        }

        private void OnAddAddress()
        {
            using (var dlg = new AddressDialog(null))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _addresses.Add(dlg.Value);
                RefreshList();
                // Selecting the new last item navigates to it before the list is written.
                _comboBox.SelectedIndex = _addresses.Count - 1;
                AddressStore.Save(_addresses);
            }
        }

        private void OnEditAddress()
        {
            var cur = Current;
            if (cur == null)
            {
                MessageBox.Show("先在上面选中一个地址。", "lorrotro");
                return;
            }
            using (var dlg = new AddressDialog(cur))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // No result is copied back from the dialog, so the saved list holds whatever the
                // dialog changed on cur itself; the loop then reselects that same object by
                // reference, which navigates to it again.
                AddressStore.Save(_addresses);
                RefreshList();
                // 定位到编辑后的位置
                for (int i = 0; i < _addresses.Count; i++)
                {
                    if (_addresses[i] == cur)
                    {
                        _comboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        private void OnDeleteAddress()
        {
            var cur = Current;
            if (cur == null)
            {
                MessageBox.Show("先在上面选中一个地址。", "lorrotro");
                return;
            }
            var r = MessageBox.Show("确定删除地址「" + cur.Name + "」吗？\n（只是删掉这条收藏，不会影响服务器上的任何数据）", "lorrotro", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            // Removes the entry by reference, then rebuilds the combo and saves; only the local
            // entry is removed.
            _addresses.Remove(cur);
            RefreshList();
            AddressStore.Save(_addresses);
            if (_addresses.Count > 0)
            {
                // Falls back to the first remaining entry, which navigates there; with none left,
                // the browser keeps its last page while the label and status show the empty state.
                _comboBox.SelectedIndex = 0;
            }
            else
            {
                _currentLabel.Text = "未连接";
                SetStatus("还没有添加服务器地址，点上方「添加」录入");
            }
        }

        private void SetStatus(string s)
        {
            _statusLabel.Text = s;
        }
    }
}
