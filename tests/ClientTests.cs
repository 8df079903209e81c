/*
 * Runs the client's forms and its address, settings and version helpers against a throwaway
 * loopback web server and checks the results. Each test instance points the XDG folders at a fresh
 * temp folder and starts its own Server, which answers from its Pages table. All form work goes
 * through OnUi to one shared STA thread. On that thread, OnModal timers answer dialogs while they
 * are shown, and WaitFor pumps messages until asynchronous page loads finish. Dispose closes
 * leftover timers and forms on that thread, then stops the server and deletes the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaNix.Client.Tests
{
    /// <summary>
    /// Runs the client's forms on an Xvfb display; every test gets its own XDG config and data
    /// folders, so the user's real files are never touched.
    /// </summary>
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test gets a distinct folder
        /// name that can be used in a path as is.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "bridanix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each test instance starts its own listener on a newly chosen port, so pages set by one
        /// test never answer another.
        /// </summary>
        private readonly Server _server = new Server();
        /// <summary>
        /// OnModal timers dispose themselves only when they find a modal window, so any that never
        /// fired are collected here for Dispose.
        /// </summary>
        private readonly List<Timer> _timers = new List<Timer>();

        public ClientTests()
        {
            // Set before any settings or addresses are read, so ConfigFile and the error log path
            // resolve under this test's folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, "data"));
            // Without this, ClientSettings.Current would still hold the previous test's values,
            // read from that test's deleted folder.
            ForgetCachedSettings();
            // StartupUrl is static, and clearing it keeps one test's launch argument from reaching
            // the next test's form.
            MainForm.StartupUrl = null;
            // Several tests wait for the web view to show exactly this body after opening the
            // server's root address.
            _server.Pages["/"] = (200, "erp home");
        }

        public void Dispose()
        {
            // Timers and forms belong to the UI thread, so they are disposed there; ToList copies
            // OpenForms first because disposing a form removes it from that collection.
            OnUi(() =>
            {
                _timers.ForEach(t => t.Dispose());
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            });
            _server.Dispose();
            if (Directory.Exists(_home)) Directory.Delete(_home, true);
        }

        private string ConfigFile(string name) => Path.Combine(_home, "config", "mivoria", name);

        /// <summary>
        /// Runs the real entry point, and a 100 ms timer drives it step by step. The first tick
        /// reads the title and makes the next paint throw. Later ticks accept the error notice that
        /// appears, and a tick with no notice closes the window.
        /// </summary>
        [Fact]
        public void Main_OpensTitledWindow_AndLogsUiErrorsWithoutClosing() => OnUi(() =>
        {
            // With FirstRunDone saved, no first-run guide opens, so the only modal this timer
            // meets is the error notice.
            new ClientSettings { FirstRunDone = true }.Save();
            string title = null;
            var noticeShown = false;
            var timer = new Timer { Interval = 100 };
            _timers.Add(timer);
            timer.Tick += (s, e) =>
            {
                // Ticks that come before the entry point has created the main form do nothing.
                var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (main == null) return;
                if (title == null)
                {
                    title = main.Text;
                    // A paint message reaches the handler through the window procedure, as user input does.
                    PaintEventHandler fail = null;
                    // The handler removes itself before throwing, so later repaints succeed and
                    // only one notice is raised.
                    fail = (s2, e2) => { main.Paint -= fail; throw new InvalidOperationException("boom"); };
                    main.Paint += fail;
                    main.Invalidate();
                    return;
                }
                var notice = Modal();
                if (notice != null)
                {
                    noticeShown = true;
                    notice.DialogResult = DialogResult.OK;
                    return;
                }
                timer.Dispose();
                main.Close();
            };
            timer.Start();

            // Invoke is synchronous, so the assertions below run only after the entry point
            // returns once the timer has closed the window.
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });

            Assert.Equal("lorrotro  v" + MainForm.AppVersion, title);
            Assert.True(noticeShown);
            // The log goes under the data folder, not the config folder, with a "[UI]" tag before
            // the exception type and message.
            Assert.Contains("[UI] System.InvalidOperationException: boom", File.ReadAllText(Path.Combine(_home, "data", "mivoria", "error.log")));
        });

        [Fact]
        public void FirstRunGuide_RefusesEmptyAddress_ThenSavesTypedNameAndOpensIt() => OnUi(() =>
        {
            var warned = false;
            var stayedOpen = false;
            // The guide runs its own modal loop inside Open, and the first click opens a warning
            // inside it. So the warning watcher is set up from within the guide's handler, and
            // PerformClick returns only after that watcher closes the warning.
            OnModal(guide =>
            {
                OnModal(warning => { warned = true; warning.Close(); });
                Find<Button>(guide, "开始使用").PerformClick();
                stayedOpen = guide.Visible;
                Field<TextBox>(guide, "_nameBox").Text = "总部";
                Field<TextBox>(guide, "_urlBox").Text = _server.Url.Substring("http://".Length);
                Find<Button>(guide, "开始使用").PerformClick();
            });
            var form = Open();

            // The web view puts the fetched response body into its Text, so a match means the
            // saved address was actually loaded.
            WaitFor(() => Field<Control>(form, "_webView").Text == "erp home");
            Assert.True(warned && stayedOpen);
            var saved = AddressStore.Load().Single();
            Assert.Equal("总部", saved.Name);
            Assert.Equal(_server.Url, saved.Url);
            Assert.Equal(saved.Url, ((ServerAddress)Field<ComboBox>(form, "_comboBox").SelectedItem).Url);
            // The expected text has a space after the colon, so settings.json is assumed to be
            // written as indented JSON.
            Assert.Contains("\"FirstRunDone\": true", File.ReadAllText(ConfigFile("settings.json")));
        });

        [Fact]
        public void FirstRunGuide_Later_ComesAgainAtNextStart() => OnUi(() =>
        {
            var guides = 0;
            // "稍后再说" must leave FirstRunDone unset; the second start shows the guide again and
            // closes it by its window, and neither path saves an address.
            OnModal(guide => { guides++; Find<Button>(guide, "稍后再说").PerformClick(); });
            Open().Close();
            OnModal(guide => { guides++; guide.Close(); });
            Open();

            Assert.Equal(2, guides);
            Assert.Empty(AddressStore.Load());
        });

        [Fact]
        public void Add_NormalizesAddress_UsesItAsBlankName_SelectsOpensAndSaves() => OnUi(() =>
        {
            var form = OpenAfterFirstRun();
            OnModal(dlg =>
            {
                Field<TextBox>(dlg, "_nameBox").Text = " ";
                Field<TextBox>(dlg, "_urlBox").Text = _server.Url.Substring("http://".Length) + "//";
                Find<Button>(dlg, "保存").PerformClick();
            });
            // The add dialog is modal, so the click returns only after the OnModal handler above
            // has pressed save.
            Find<Button>(form, "添加").PerformClick();

            WaitFor(() => Field<Control>(form, "_webView").Text == "erp home");
            var saved = AddressStore.Load().Single();
            Assert.Equal(_server.Url, saved.Url);
            Assert.Equal(_server.Url, saved.Name);
            Assert.Equal(0, Field<ComboBox>(form, "_comboBox").SelectedIndex);
        });

        [Fact]
        public void Edit_ChangesTheSelectedEntryInPlace_AndSavesIt() => OnUi(() =>
        {
            AddressStore.Save(new List<ServerAddress> { new ServerAddress { Name = "mivoria", Url = _server.Url } });
            var form = Open();
            var entry = (ServerAddress)Field<ComboBox>(form, "_comboBox").SelectedItem;
            OnModal(dlg =>
            {
                Field<TextBox>(dlg, "_nameBox").Text = "HQ";
                Field<TextBox>(dlg, "_urlBox").Text = "erp.example.com/app/";
                Field<TextBox>(dlg, "_noteBox").Text = "总部 ";
                Find<Button>(dlg, "保存").PerformClick();
            });
            Find<Button>(form, "编辑").PerformClick();

            // Assert.Same requires the combo to keep the same ServerAddress object, edited in
            // place, rather than swapping in a new one.
            Assert.Same(entry, Field<ComboBox>(form, "_comboBox").SelectedItem);
            Assert.Equal("HQ", entry.Name);
            var saved = AddressStore.Load().Single();
            Assert.Equal(("HQ", "http://erp.example.com/app", "总部"), (saved.Name, saved.Url, saved.Note));
        });

        [Fact]
        public void Delete_AsksFirst_SelectsFirstLeft_ThenShowsNotConnected() => OnUi(() =>
        {
            AddressStore.Save(new List<ServerAddress>
            {
                new ServerAddress { Name = "a", Url = _server.Url },
                new ServerAddress { Name = "b", Url = "http://erp.example.com/" }
            });
            var form = Open();
            var combo = Field<ComboBox>(form, "_comboBox");
            combo.SelectedIndex = 1;

            // Setting DialogResult on a modal form closes it with that answer, which stands in for
            // the user pressing No in the confirmation.
            OnModal(ask => ask.DialogResult = DialogResult.No);
            Find<Button>(form, "删除").PerformClick();
            Assert.Equal(2, AddressStore.Load().Count);

            OnModal(ask => ask.DialogResult = DialogResult.Yes);
            Find<Button>(form, "删除").PerformClick();
            Assert.Equal("a", AddressStore.Load().Single().Name);
            // After deleting "b" at index 1, the selection must fall back to the first entry left.
            Assert.Equal(0, combo.SelectedIndex);

            OnModal(ask => ask.DialogResult = DialogResult.Yes);
            Find<Button>(form, "删除").PerformClick();
            Assert.Empty(AddressStore.Load());
            // Deleting the last entry leaves no selection, and the label must read "未连接".
            Assert.Equal("未连接", Field<Label>(form, "_currentLabel").Text);
        });

        [Fact]
        public void AddressStore_SavesInMivoriaFolder_AndReadsMissingOrCorruptFileAsEmpty()
        {
            Assert.Empty(AddressStore.Load());
            AddressStore.Save(new List<ServerAddress> { new ServerAddress { Name = "总部", Url = _server.Url, Note = "n" } });
            var saved = AddressStore.Load().Single();
            Assert.Equal(("总部", _server.Url, "n"), (saved.Name, saved.Url, saved.Note));

            // Truncated JSON must read as an empty list instead of throwing.
            File.WriteAllText(ConfigFile("addresses.json"), "[{\"Name\":");
            Assert.Empty(AddressStore.Load());
        }

        [Fact]
        public void Normalize_AddsSchemeDropsTrailingSlashes_AndRefusesBadAddresses()
        {
            Assert.Equal("http://erp.example.com/app", AddressStore.Normalize(" erp.example.com/app// ", out var error));
            Assert.Null(error);
            Assert.Equal("https://erp.example.com:8443/", AddressStore.Normalize("HTTPS://erp.example.com:8443", out _));

            Assert.Null(AddressStore.Normalize("", out error));
            Assert.Equal("地址不能为空。", error);
            Assert.Null(AddressStore.Normalize("erp example.com", out error));
            Assert.Equal("地址里不能有空格。", error);
            Assert.Null(AddressStore.Normalize("ftp://erp.example.com", out error));
            Assert.Equal("只支持 http:// 或 https:// 开头的地址。", error);
            // A scheme with no host passes the empty, space and scheme checks but fails the format
            // check.
            Assert.Null(AddressStore.Normalize("http://", out error));
            Assert.Equal("这个地址格式不对，请检查。", error);
        }

        [Fact]
        public void LaunchArgument_SelectsSavedEntry_OrAddsANewOne() => OnUi(() =>
        {
            AddressStore.Save(new List<ServerAddress> { new ServerAddress { Name = "b", Url = "http://erp.example.com/" }, new ServerAddress { Name = "a", Url = _server.Url } });
            // Without its scheme this still normalizes to entry "a", so "a" at index 1 is selected
            // and nothing is added.
            MainForm.StartupUrl = _server.Url.Substring("http://".Length);
            var form = Open();
            Assert.Equal(1, Field<ComboBox>(form, "_comboBox").SelectedIndex);
            Assert.Equal(2, AddressStore.Load().Count);
            form.Close();

            // An unknown address is appended at the end. Its Name is the raw argument, its Url is
            // normalized without the trailing slash, and it gets the note "来自启动参数".
            MainForm.StartupUrl = _server.Url + "new/";
            form = Open();
            var added = AddressStore.Load()[2];
            Assert.Equal((MainForm.StartupUrl, _server.Url + "new", "来自启动参数"), (added.Name, added.Url, added.Note));
            Assert.Equal(2, Field<ComboBox>(form, "_comboBox").SelectedIndex);
        });

        [Fact]
        public void Browser_ShowsSelectedPage_RefreshOpensItAgain() => OnUi(() =>
        {
            AddressStore.Save(new List<ServerAddress> { new ServerAddress { Name = "a", Url = _server.Url } });
            var form = Open();
            // Checked before any pumping: the load's continuation can only run when this thread
            // handles messages, so the status still shows the opening text.
            Assert.Equal("正在打开 " + _server.Url + " ...", Status(form));
            var web = Field<Control>(form, "_webView");
            WaitFor(() => web.Text == "erp home");
            Assert.Equal("就绪", Status(form));

            // Pages is concurrent because this thread writes it while the server loop reads it.
            _server.Pages["/"] = (200, "erp home 2");
            Find<Button>(form, "刷新").PerformClick();
            WaitFor(() => web.Text == "erp home 2");
        });

        [Fact]
        public void Browser_ReportsFailedLoads_AndRefreshWithoutSelectionAsksForOne() => OnUi(() =>
        {
            var form = OpenAfterFirstRun();
            Find<Button>(form, "刷新").PerformClick();
            Assert.Equal("先在上面选一个地址", Status(form));

            _server.Pages["/"] = (500, "oops");
            var combo = Field<ComboBox>(form, "_comboBox");
            combo.Items.Add(new ServerAddress { Name = "a", Url = _server.Url });
            // FreePort releases its port, so nothing listens there and the request fails to
            // connect, which the status must report as CannotConnect.
            combo.Items.Add(new ServerAddress { Name = "b", Url = "http://127.0.0.1:" + Server.FreePort() + "/" });
            combo.SelectedIndex = 0;
            // A 500 response has a body but fails IsSuccessStatusCode, so the web view reports
            // HttpError.
            WaitFor(() => Status(form) == "页面加载失败：HttpError");
            combo.SelectedIndex = 1;
            WaitFor(() => Status(form) == "页面加载失败：CannotConnect");
        });

        [Fact]
        public void NewWindowRequest_IsHandledOutsideTheClient() => OnUi(() =>
        {
            var form = OpenAfterFirstRun();
            var core = Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_webView").CoreWebView2;
            // A field-like event keeps its delegate in a private field of the same name. The field
            // is null unless the form subscribed, and then DynamicInvoke throws. It is raised
            // directly here because a page shown as text never raises it.
            var handler = (Delegate)typeof(CoreWebView2).GetField("NewWindowRequested", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core);
            var args = new CoreWebView2NewWindowRequestedEventArgs(_server.Url + "report");

            handler.DynamicInvoke(core, args);

            Assert.True(args.Handled);
        });

        [Fact]
        public void MissingBrowserRuntime_OffersSystemBrowser_AndClientStaysOnNo() => OnUi(() =>
        {
            AddressStore.Save(new List<ServerAddress> { new ServerAddress { Name = "a", Url = _server.Url } });
            Directory.CreateDirectory(Path.Combine(_home, "data", "mivoria"));
            // A plain file where the WebView2 profile folder goes makes Directory.CreateDirectory
            // in CreateAsync throw, which the client should treat as a missing runtime.
            File.WriteAllText(Path.Combine(_home, "data", "mivoria", "WebView2"), "");
            string caption = null;
            OnModal(notice => { caption = notice.Text; notice.DialogResult = DialogResult.No; });

            var form = Open();

            Assert.Equal("lorrotro", caption);
            Assert.Equal("内置浏览器不可用", Status(form));
            // Answering No to the system-browser offer must leave the main form open, not
            // disposed.
            Assert.False(form.IsDisposed);
        });

        [Fact]
        public void UpdateNotice_Yes_NeverRemindsAgain() => OnUi(() =>
        {
            // The version file is served from the address's own server root, and 999.0.0 is newer
            // than any real version.
            _server.Pages["/client-version.json"] = (200, "{\"version\":\"999.0.0\",\"url\":\"" + _server.Url + "setup.exe\",\"notes\":\"新功能\"}");
            AddressStore.Save(new List<ServerAddress> { new ServerAddress { Name = "a", Url = _server.Url } });
            OnModal(notice => notice.DialogResult = DialogResult.Yes);

            Open();

            // The version check runs in the background, so this polls until answering Yes has been
            // saved to disk.
            WaitFor(() => File.Exists(ConfigFile("settings.json")) && File.ReadAllText(ConfigFile("settings.json")).Contains("\"UpdateNoticeDismissed\": true"));
        });

        [Fact]
        public async Task VersionChecker_ReportsOnlyANewerVersion()
        {
            var current = "1.9.5";
            async Task<bool> HasUpdate(int status, string json)
            {
                _server.Pages["/client-version.json"] = (status, json);
                return (await VersionChecker.CheckAsync(_server.Url, current)).hasUpdate;
            }

            _server.Pages["/client-version.json"] = (200, "{\"version\":\"1.10.0\",\"url\":\"u\",\"notes\":\"n\"}");
            // Version parts compare as numbers: 10 is more than 9, so 1.10.0 is newer even though
            // "1.10" sorts before "1.9" as text.
            Assert.Equal((true, "1.10.0", "u", "n"), await VersionChecker.CheckAsync(_server.Url, current));

            Assert.False(await HasUpdate(200, "{\"version\":\"1.9.5\"}"));
            Assert.False(await HasUpdate(200, "{\"version\":\"1.9.4.1\"}"));
            // An error status, truncated JSON, an unreachable server and a non-numeric version all
            // count as no update, not as an exception.
            Assert.False(await HasUpdate(500, "{\"version\":\"2.0.0\"}"));
            Assert.False(await HasUpdate(200, "{\"version\":"));
            Assert.False((await VersionChecker.CheckAsync("http://127.0.0.1:" + Server.FreePort(), current)).hasUpdate);
            Assert.False(VersionChecker.IsNewer("2.0.rc1", current));
        }

        [Fact]
        public void WindowBounds_SavedAtClose_AndRestoredAtNextStart() => OnUi(() =>
        {
            new ClientSettings { FirstRunDone = true, WindowWidth = 1000, WindowHeight = 700, WindowLeft = 30, WindowTop = 40 }.Save();
            var form = Open();
            // Width and height apply to the client area, and left and top to the window position.
            Assert.Equal((1000, 700, 30, 40), (form.ClientSize.Width, form.ClientSize.Height, form.Left, form.Top));

            form.ClientSize = new System.Drawing.Size(1100, 750);
            form.Close();
            // Reloading from disk shows that closing the form wrote the new size to settings.json.
            ForgetCachedSettings();
            Assert.Equal((1100, 750), (ClientSettings.Current.WindowWidth, ClientSettings.Current.WindowHeight));
        });

        [Fact]
        public void WindowBounds_SmallSizeOrOffScreenPosition_FallBackToCentered() => OnUi(() =>
        {
            using var form = new Form();
            // The second argument acts as a minimum size: width 600 is below 1280 and is raised to
            // it, while height 900 is kept. The position 20,20 is accepted, so StartPosition is
            // Manual.
            new ClientSettings { WindowWidth = 600, WindowHeight = 900, WindowLeft = 20, WindowTop = 20 }.ApplyTo(form, new System.Drawing.Size(1280, 820));
            Assert.Equal((1280, 900, FormStartPosition.Manual), (form.ClientSize.Width, form.ClientSize.Height, form.StartPosition));

            // A left edge of 50000 lies off any screen, so the saved position is dropped and the
            // window is centered.
            new ClientSettings { WindowWidth = 1000, WindowHeight = 700, WindowLeft = 50000, WindowTop = 20 }.ApplyTo(form, new System.Drawing.Size(1280, 820));
            Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition);

            var settings = new ClientSettings();
            form.WindowState = FormWindowState.Maximized;
            // A maximized window must not record its bounds, so WindowWidth keeps its default of
            // 0.
            settings.CaptureFrom(form);
            Assert.Equal(0, settings.WindowWidth);
        });

        [Fact]
        public void F11_SwitchesFullScreenOnAndOff() => OnUi(() =>
        {
            var form = OpenAfterFirstRun();
            // OnKeyDown is protected, so it is called through reflection to simulate the key.
            var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);

            onKeyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.F11) });
            // Xvfb has no window manager to maximize the window, so WindowState is not asked here.
            Assert.Equal((FormBorderStyle.None, true), (form.FormBorderStyle, form.TopMost));
            onKeyDown.Invoke(form, new object[] { new KeyEventArgs(Keys.F11) });
            Assert.Equal((FormBorderStyle.Sizable, false), (form.FormBorderStyle, form.TopMost));
        });

        // ---------------------- helpers ----------------------

        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        /// <summary>
        /// Mono's WinForms posts every awaited continuation to the first thread that made a
        /// control, so all forms of all tests live on this one thread.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            // Runs jobs one at a time in the order added, forever. Background lets the test
            // process exit, and STA is the apartment WinForms expects for its UI thread.
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var job in work.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        private static void OnUi(Action body)
        {
            // Captured so the rethrow on the calling thread keeps the original stack trace and
            // xUnit reports the real assertion failure.
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                done.Set();
            });
            // Blocks the test thread until the job ends, so each test's body runs entirely on the
            // UI thread before the next test starts.
            done.Wait();
            error?.Throw();
        }

        // Drops the cached ClientSettings.Current, so the next read comes from settings.json.
        private static void ForgetCachedSettings() =>
            typeof(ClientSettings).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        private static MainForm Open()
        {
            // Show, not ShowDialog, so the call returns at once; any startup dialogs must already
            // be watched by OnModal.
            var form = new MainForm();
            form.Show();
            return form;
        }

        private static MainForm OpenAfterFirstRun()
        {
            // Changes only the cached settings, not settings.json, so the guide is skipped without
            // writing a file.
            ClientSettings.Current.FirstRunDone = true;
            return Open();
        }

        private static string Status(Form form) => Field<ToolStripStatusLabel>(form, "_statusLabel").Text;

        /// <summary>
        /// Takes the last visible modal form, so a warning opened over a dialog is found before the
        /// dialog itself.
        /// </summary>
        private static Form Modal() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);

        /// <summary>
        /// Hands the next modal window (a dialog or a message box) to act once it is shown.
        /// </summary>
        private void OnModal(Action<Form> act)
        {
            // Ticks only while the UI thread pumps messages: inside a modal loop, WaitFor or the
            // entry point's loop. It checks every 50 ms and disposes itself after acting once, so
            // each call handles one window.
            var timer = new Timer { Interval = 50 };
            _timers.Add(timer);
            timer.Tick += (s, e) =>
            {
                var dlg = Modal();
                if (dlg == null) return;
                timer.Dispose();
                act(dlg);
            };
            timer.Start();
        }

        private static void WaitFor(Func<bool> done)
        {
            // Allows 10 seconds for loads and background checks before giving up.
            var until = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < until)
            {
                // Pumping lets posted continuations and timers run on this thread while it waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Evaluates the condition once more so that a timeout fails the test.
            Assert.True(done());
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null, and the
        /// call then fails with a NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Searches depth-first in Controls order for the first control of type T whose Text
        /// matches exactly. FirstOrDefault stops the lazy search at the first hit, and the result
        /// is null when nothing matches.
        /// </summary>
        private static T Find<T>(Control root, string text) where T : Control =>
            root.Controls.Cast<Control>().Select(c => c is T t && c.Text == text ? t : Find<T>(c, text)).FirstOrDefault(c => c != null);

        /// <summary>
        /// A web server on 127.0.0.1 that answers each path from Pages, 404 for the rest.
        /// </summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public Server()
            {
                // HttpListener prefixes must end with "/", which also makes Url plus a path such
                // as "setup.exe" a valid address.
                Url = "http://127.0.0.1:" + FreePort() + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Serving runs in the background for the server's lifetime; its task is not
                // awaited.
                Task.Run(Serve);
            }

            public string Url { get; }
            /// <summary>
            /// Keyed by absolute path, such as "/" or "/client-version.json", and paired with a
            /// status code and a body.
            /// </summary>
            public ConcurrentDictionary<string, (int status, string body)> Pages { get; } = new ConcurrentDictionary<string, (int, string)>();

            public static int FreePort()
            {
                // Port 0 asks the system for a free port, which is read and then released.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return port;
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    // Once Dispose closes the listener, the pending wait fails and the loop ends.
                    var ctx = await _listener.GetContextAsync();
                    // AbsolutePath leaves out any query string, so "/?x=1" is answered by "/".
                    var found = Pages.TryGetValue(ctx.Request.Url.AbsolutePath, out var page);
                    ctx.Response.StatusCode = found ? page.status : 404;
                    // Unknown paths get a 404 with an empty body.
                    var body = Encoding.UTF8.GetBytes(found ? page.body : "");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }
    }
}
