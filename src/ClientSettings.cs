/*
 * Holds per-user client settings, namely window size and position plus two one-time flags, in
 * settings.json under the same application-data folder as the address list. Current loads the file
 * once and then caches one shared instance; Save writes an instance and makes it the cached one.
 * CaptureFrom records the window at close and ApplyTo restores it at the next start, falling back
 * to a centred default when nothing usable was recorded.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace BridaNix.Client
{
    public class ClientSettings
    {
        private static ClientSettings _current;

        // 窗口大小和位置（关闭客户端时记下）
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        /// <summary>
        /// -1 means no position has been recorded yet; ApplyTo then centres the window.
        /// </summary>
        public int WindowLeft { get; set; } = -1;
        public int WindowTop { get; set; } = -1;

        // 首次使用指引是否已经完成
        public bool FirstRunDone { get; set; }

        // 点过「现在不再提醒」后不再弹出更新提示
        public bool UpdateNoticeDismissed { get; set; }

        private static string StoreDir
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(folder, "mivoria");
            }
        }

        private static string StoreFile => Path.Combine(StoreDir, "settings.json");

        public static ClientSettings Current
        {
            get
            {
                // Any read or parse failure is swallowed and leaves a fresh default instance, so
                // callers always get a non-null object.
                if (_current != null) return _current;
                try
                {
                    if (File.Exists(StoreFile))
                        _current = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(StoreFile));
                }
                catch { }
                if (_current == null) _current = new ClientSettings();
                return _current;
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(StoreDir);
                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(StoreFile, JsonSerializer.Serialize(this, options));
                // Only a successful write replaces the cached instance; write errors are silently
                // ignored.
                _current = this;
            }
            catch { }
        }

        /// <summary>
        /// 把窗口摆到上次关客户端时的位置；没记录就退回默认中间摆。
        /// 位置和当前屏幕对不上（比如换了显示器）也退回默认，免得窗口摆到屏幕外去。
        /// </summary>
        public void ApplyTo(Form form, Size fallback)
        {
            // Sizes at or below the thresholds, including the default 0, count as unrecorded: a
            // stored width of 0 gives fallback.Width, while a stored 1000 is kept.
            int w = WindowWidth > 600 ? WindowWidth : fallback.Width;
            int h = WindowHeight > 400 ? WindowHeight : fallback.Height;
            form.ClientSize = new Size(w, h);

            if (WindowLeft >= 0 && WindowTop >= 0 && IsOnScreen(WindowLeft, WindowTop, w, h))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(WindowLeft, WindowTop);
            }
            else
            {
                form.StartPosition = FormStartPosition.CenterScreen;
            }
        }

        public void CaptureFrom(Form form)
        {
            if (form.WindowState != FormWindowState.Normal) return; // 最大化状态下不记，免得下次起来窗口是死的
            WindowWidth = form.ClientSize.Width;
            WindowHeight = form.ClientSize.Height;
            WindowLeft = form.Left;
            WindowTop = form.Top;
        }

        private static bool IsOnScreen(int left, int top, int width, int height)
        {
            foreach (var screen in Screen.AllScreens)
            {
                var wa = screen.WorkingArea;
                // Computes the overlap of the window rectangle with each screen's working area;
                // any positive overlap keeps the saved place. Example: left 3000 and width 1280 on
                // a screen spanning 0 to 1920 gives iw = 1920 - 3000 = -1080, so that screen does
                // not count.
                var ix = Math.Max(left, wa.Left);
                var iy = Math.Max(top, wa.Top);
                var iw = Math.Min(left + width, wa.Right) - ix;
                var ih = Math.Min(top + height, wa.Bottom) - iy;
                if (iw > 0 && ih > 0) return true;
            }
            return false;
        }
    }
}
