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
        /// The page's decoded &lt;title&gt;, trimmed; empty when it has none.
        /// </summary>
        public static string Title(HtmlDocument document) =>
            HtmlEntity.DeEntitize(document.DocumentNode.SelectSingleNode("//title")?.InnerText ?? string.Empty).Trim();

        /// <summary>
        /// The page's &lt;link rel="stylesheet"&gt; elements.
        /// </summary>
        public static IEnumerable<HtmlNode> Stylesheets(HtmlDocument document) =>
            document.DocumentNode.Descendants("link")
                .Where(n => n.GetAttributeValue("rel", string.Empty).Equals("stylesheet", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Downloads the address into the folder under its file name (fallbackName when the
        /// address has none), taking the first free name; returns the file's path.
        /// </summary>
        public static async Task<string> DownloadAsync(Uri uri, string folder, string fallbackName)
        {
            var bytes = await Client.GetByteArrayAsync(uri);
            var name = Path.GetFileName(uri.LocalPath);
            var filePath = DownloadFolders.UniquePath(folder, string.IsNullOrEmpty(name) ? fallbackName : name);
            await File.WriteAllBytesAsync(filePath, bytes);
            return filePath;
        }
    }
}
