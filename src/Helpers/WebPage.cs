using System.IO;
using System.Net.Http;
using HtmlAgilityPack;

namespace JaldeVik.Helpers
{
    /// <summary>
    /// What the web tools share: one HTTP client, address preparation, page loading and resolving
    /// a page's references.
    /// </summary>
    public static class WebPage
    {
        public static readonly HttpClient Client = CreateClient();

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("JaldeVik/1.0");
            return client;
        }

        /// <summary>
        /// Puts "https://" before an address with no scheme; returns empty when the result is still
        /// not an absolute URI.
        /// </summary>
        public static string PrepareUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }

            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return uri.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Loads and parses the page; throws "Invalid URL format." for an unusable address and the
        /// client's error for a page that does not load.
        /// </summary>
        public static async Task<(Uri Address, HtmlDocument Document, string Html)> LoadAsync(string url)
        {
            var address = PrepareUrl(url);
            if (string.IsNullOrEmpty(address))
            {
                throw new Exception("Invalid URL format.");
            }

            var html = await Client.GetStringAsync(address);
            var document = new HtmlDocument();
            document.LoadHtml(html);
            return (new Uri(address), document, html);
        }

        /// <summary>
        /// An attribute value made absolute against the page's address; null when it is empty or
        /// does not form an address.
        /// </summary>
        public static Uri? Resolve(Uri page, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return Uri.TryCreate(page, HtmlEntity.DeEntitize(value.Trim()), out var uri) ? uri : null;
        }

        /// <summary>
        /// A tool's folder under the user's Downloads folder, created when missing.
        /// </summary>
        public static string DownloadsFolder(string name)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The file name in the folder, or, when it is taken, the first free name_1, name_2 and so
        /// on. For example, with a.zip taken and a_1.zip taken, it picks a_2.zip. The check and the
        /// later create are separate steps, so two files with the same name can race for the same
        /// path.
        /// </summary>
        public static string UniquePath(string folder, string fileName)
        {
            var fullPath = Path.Combine(folder, fileName);
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            int counter = 1;
            while (File.Exists(fullPath))
            {
                fullPath = Path.Combine(folder, $"{name}_{counter}{ext}");
                counter++;
            }
            return fullPath;
        }
    }
}
