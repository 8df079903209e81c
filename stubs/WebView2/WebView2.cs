// Stand-in for the Edge WebView2 control and runtime (Microsoft.Web.WebView2), which need Windows
// and Microsoft Edge. Compiled in by src/BridaNix.Client.csproj on other systems, with only the
// members that MainForm calls. It does not render pages: Navigate fetches the address over HTTP,
// shows the returned text in the control and reports the result through NavigationCompleted.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Creates the profile folder, as the runtime does; a folder that can't be created fails
        /// the start like a missing runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CannotConnect,
        Timeout,
        HttpError
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Control _view;

        internal CoreWebView2(Control view)
        {
            _view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // Raised by pages that open a new window; a page shown as text never asks for one.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// Throws for an address that is not absolute; the load itself runs in the background and
        /// its result arrives on the calling thread.
        /// </summary>
        public void Navigate(string uri)
        {
            _ = LoadAsync(new Uri(uri));
        }

        private async Task LoadAsync(Uri uri)
        {
            var ok = false;
            var status = CoreWebView2WebErrorStatus.Unknown;
            string text;
            try
            {
                using (var resp = await Http.GetAsync(uri))
                {
                    text = await resp.Content.ReadAsStringAsync();
                    ok = resp.IsSuccessStatusCode;
                    if (!ok) status = CoreWebView2WebErrorStatus.HttpError;
                }
            }
            catch (TaskCanceledException ex)
            {
                status = CoreWebView2WebErrorStatus.Timeout;
                text = ex.Message;
            }
            catch (HttpRequestException ex)
            {
                status = CoreWebView2WebErrorStatus.CannotConnect;
                text = ex.Message;
            }
            _view.Text = text;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// Shows the fetched page as read-only text.
    /// </summary>
    public class WebView2 : TextBox
    {
        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Both;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
