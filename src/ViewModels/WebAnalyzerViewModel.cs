/*
 * Analyses a single page. It loads the page through WebPage and reads the title, meta description
 * and text size from the parsed HtmlAgilityPack document. It then counts anchors, images, external
 * scripts and stylesheets, and resolves each resource address against page.Address into Resources.
 * AnalyzeCommand is disabled while IsAnalyzing is true. ShowResults becomes true only when every
 * step succeeds, and any exception is reported in StatusMessage instead.
 */
using System.Collections.ObjectModel;
using System.Text;
using HtmlAgilityPack;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Reads one page and reports its title, description, size, counts and the resources it loads.
    /// </summary>
    public class WebAnalyzerViewModel : ViewModelBase
    {
        private string _url = string.Empty;
        private bool _isAnalyzing;
        private bool _showResults;
        private string _statusMessage = "Enter a URL to analyze";
        private string _pageTitle = string.Empty;
        private string _metaDescription = string.Empty;
        private string _pageSize = string.Empty;
        private int _linkCount;
        private int _imageCount;
        private int _scriptCount;
        private int _stylesheetCount;
        /// <summary>
        /// AnalyzeAsync clears and refills this same instance, so a view bound to it sees the
        /// changes through CollectionChanged.
        /// </summary>
        private ObservableCollection<WebResource> _resources = new();

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set => SetProperty(ref _isAnalyzing, value);
        }

        public bool ShowResults
        {
            get => _showResults;
            set => SetProperty(ref _showResults, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string PageTitle
        {
            get => _pageTitle;
            set => SetProperty(ref _pageTitle, value);
        }

        public string MetaDescription
        {
            get => _metaDescription;
            set => SetProperty(ref _metaDescription, value);
        }

        public string PageSize
        {
            get => _pageSize;
            set => SetProperty(ref _pageSize, value);
        }

        public int LinkCount
        {
            get => _linkCount;
            set => SetProperty(ref _linkCount, value);
        }

        public int ImageCount
        {
            get => _imageCount;
            set => SetProperty(ref _imageCount, value);
        }

        public int ScriptCount
        {
            get => _scriptCount;
            set => SetProperty(ref _scriptCount, value);
        }

        public int StylesheetCount
        {
            get => _stylesheetCount;
            set => SetProperty(ref _stylesheetCount, value);
        }

        public ObservableCollection<WebResource> Resources
        {
            get => _resources;
            set => SetProperty(ref _resources, value);
        }

        private RelayCommand? _analyzeCommand;
        /// <summary>
        /// Execute returns at the first await, so callers must watch IsAnalyzing to learn when the
        /// analysis finishes.
        /// </summary>
        public RelayCommand AnalyzeCommand => _analyzeCommand ??= new RelayCommand(async _ => await AnalyzeAsync(), _ => !IsAnalyzing && !string.IsNullOrEmpty(Url));

        private async Task AnalyzeAsync()
        {
            IsAnalyzing = true;
            // Only the list and the visibility flag are reset. Title, size and counts keep their
            // previous values until they are overwritten, so after a failure they still hold the
            // old run's data, hidden because ShowResults stays false.
            ShowResults = false;
            Resources.Clear();
            StatusMessage = "Analyzing page...";

            try
            {
                var page = await WebPage.LoadAsync(Url);
                var root = page.Document.DocumentNode;
                PageTitle = WebPage.Title(page.Document);
                // The XPath match on the value is case-sensitive, so name="Description" is not
                // read. A missing tag or content gives an empty string, and DeEntitize turns
                // "&amp;" into "&".
                MetaDescription = HtmlEntity.DeEntitize(root.SelectSingleNode("//meta[@name='description']")?.GetAttributeValue("content", string.Empty) ?? string.Empty);
                // The size is the HTML text re-encoded as UTF-8, not the bytes that were
                // transferred. For example, "é" counts as 2 bytes.
                PageSize = MultiDownloaderViewModel.FormatBytes(Encoding.UTF8.GetByteCount(page.Html));

                // Null sources are kept, so ImageCount counts every img element, including those
                // without src.
                var images = root.Descendants("img").Select(n => n.GetAttributeValue("src", null)).ToList();
                // Scripts without src are inline code and are dropped, so ScriptCount counts only
                // external files.
                var scripts = root.Descendants("script").Select(n => n.GetAttributeValue("src", null)).Where(s => s != null).ToList();
                // Like images, stylesheets without href are still counted.
                var stylesheets = WebPage.Stylesheets(page.Document).Select(n => n.GetAttributeValue("href", null)).ToList();
                // An anchor counts if it has an href attribute at all, even an empty one. Links
                // are never added to Resources.
                LinkCount = root.Descendants("a").Count(n => n.Attributes.Contains("href"));
                ImageCount = images.Count;
                ScriptCount = scripts.Count;
                StylesheetCount = stylesheets.Count;

                // The list is grouped by kind in this order: images, then scripts, then
                // stylesheets.
                AddResources("Image", images, page.Address);
                AddResources("Script", scripts, page.Address);
                AddResources("Stylesheet", stylesheets, page.Address);

                ShowResults = true;
                StatusMessage = "Analysis completed";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsAnalyzing = false;
            }
        }

        private void AddResources(string type, List<string?> addresses, Uri page)
        {
            // Addresses that WebPage.Resolve turns into null are skipped, so Resources can hold
            // fewer entries than ImageCount, ScriptCount and StylesheetCount together.
            foreach (var uri in addresses.Select(a => WebPage.Resolve(page, a)).Where(u => u != null))
            {
                // The filter above has already excluded null, which is why the ! operator is used
                // here.
                Resources.Add(new WebResource { Type = type, Url = uri!.ToString() });
            }
        }
    }

    /// <summary>
    /// One resource the page loads: its kind (Image, Script, Stylesheet) and absolute address.
    /// </summary>
    public class WebResource
    {
        /// <summary>
        /// Type holds one of the three kind names that AnalyzeAsync passes to AddResources.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }
}
