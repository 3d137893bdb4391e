/*
 * ExtractAsync loads the page at Url and resolves every anchor's href against the page address. It
 * keeps only http and https results and fills Links in page order. Distinct drops repeats of the
 * same full address string, keeping the first one. Schemes such as mailto: or javascript: are left
 * out. CopyLinks puts the current list on the clipboard, one link per line.
 */
using System.Collections.ObjectModel;
using System.Windows;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Lists every http and https link of a page, made absolute, each once, in page order.
    /// </summary>
    public class LinkExtractorViewModel : ViewModelBase
    {
        private string _url = string.Empty;
        private bool _isExtracting;
        private string _statusMessage = "Enter a URL to extract its links";
        private ObservableCollection<string> _links = new();

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public bool IsExtracting
        {
            get => _isExtracting;
            set => SetProperty(ref _isExtracting, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public ObservableCollection<string> Links
        {
            get => _links;
            set => SetProperty(ref _links, value);
        }

        private RelayCommand? _extractCommand;
        public RelayCommand ExtractCommand => _extractCommand ??= new RelayCommand(async _ => await ExtractAsync(), _ => !IsExtracting && !string.IsNullOrEmpty(Url));

        private RelayCommand? _copyCommand;
        public RelayCommand CopyCommand => _copyCommand ??= new RelayCommand(CopyLinks, _ => Links.Count > 0);

        private async Task ExtractAsync()
        {
            IsExtracting = true;
            // Cleared before loading, so a page that fails to load leaves the list empty.
            Links.Clear();
            StatusMessage = "Extracting links...";

            try
            {
                var page = await WebPage.LoadAsync(Url);
                var links = page.Document.DocumentNode.Descendants("a")
                    .Select(a => WebPage.Resolve(page.Address, a.GetAttributeValue("href", null)))
                    .Where(uri => uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    .Select(uri => uri!.ToString())
                    .Distinct();
                foreach (var link in links)
                {
                    Links.Add(link);
                }
                StatusMessage = $"Found {Links.Count} links";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsExtracting = false;
            }
        }

        private void CopyLinks(object? p)
        {
            // Joined with the system newline; CopyCommand is enabled only while at least one link
            // is listed.
            Clipboard.SetText(string.Join(Environment.NewLine, Links));
            StatusMessage = $"Copied {Links.Count} links to clipboard";
        }
    }
}
