/*
 * Keeps the user's saved server addresses as an indented JSON list in a "mivoria" folder under the
 * roaming application-data directory, and cleans typed addresses before they are stored. Load and
 * Save handle the whole list at once, so callers keep the list in memory and save it after every
 * change. Normalize turns free text into an absolute http or https URL, or returns null with a
 * message for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace BridaNix.Client
{
    public class ServerAddress
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public string Note { get; set; } = "";

        public override string ToString()
        {
            // A whitespace-only name counts as missing, so list views that fall back to ToString
            // show the URL instead.
            if (!string.IsNullOrWhiteSpace(Name)) return Name;
            return Url;
        }
    }

    public static class AddressStore
    {
        private static string StoreDir
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(folder, "mivoria");
            }
        }

        private static string StoreFile => Path.Combine(StoreDir, "addresses.json");

        public static List<ServerAddress> Load()
        {
            // Every failure, whether unreadable text or bad JSON, ends in an empty list, and a
            // file holding JSON null also gives an empty list through the ?? fallback, so callers
            // never get null or an exception.
            try
            {
                if (!File.Exists(StoreFile)) return new List<ServerAddress>();
                var text = File.ReadAllText(StoreFile);
                return JsonSerializer.Deserialize<List<ServerAddress>>(text) ?? new List<ServerAddress>();
            }
            catch
            {
                return new List<ServerAddress>();
            }
        }

        public static void Save(List<ServerAddress> list)
        {
            try
            {
                // The folder may not exist on first save; errors here or in any later step go to a
                // warning box instead of being thrown, so the caller's in-memory list stays as it
                // was even when the file is not written.
                Directory.CreateDirectory(StoreDir);
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(list, options);
                File.WriteAllText(StoreFile, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存地址失败：" + ex.Message, "lorrotro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 把用户输入的地址整理干净。
        /// 只填 IP:端口 或 主机名:端口 时，自动补 http://（局域网部署基本都是 http）；
        /// 去掉尾部多余的斜杠；非法地址返回 null。
        /// </summary>
        public static string Normalize(string raw, out string error)
        {
            error = null;
            var text = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(text))
            {
                error = "地址不能为空。";
                return null;
            }
            if (text.Contains(" "))
            {
                error = "地址里不能有空格。";
                return null;
            }

            // Only an address without any scheme gets http://, so another scheme is refused below.
            if (!text.Contains("://"))
            {
                text = "http://" + text;
            }
            text = text.TrimEnd('/');

            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            {
                error = "这个地址格式不对，请检查。";
                return null;
            }
            if (uri.Scheme != "http" && uri.Scheme != "https")
            {
                error = "只支持 http:// 或 https:// 开头的地址。";
                return null;
            }
            if (string.IsNullOrEmpty(uri.Host))
            {
                error = "地址里没有主机名，请检查。";
                return null;
            }
            return uri.ToString();
        }
    }
}
