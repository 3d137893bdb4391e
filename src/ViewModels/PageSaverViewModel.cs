/*
 * SaveAsync loads the page and names the output after the page's title, or after its host when
 * there is no title. It downloads every img and script src and every stylesheet href into a
 * <title>_files folder and points each attribute at its copy. It then writes the changed document
 * as <title>.html in NortaLia Pages. A failed resource only increases the failed count and keeps
 * an absolute online address. A failure of the page itself ends in an error status. SavePath is
 * set just before the page is written, and the folder command selects it in Explorer.
 */
using System.IO;
using HtmlAgilityPack;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Saves a page with its images, scripts and stylesheets under Downloads\NortaLia Pages, so it
    /// opens offline.
    /// </summary>
    public class PageSaverViewModel : ViewModelBase
    {
        private string _url = string.Empty;
        private bool _isSaving;
        private string _statusMessage = "Enter a URL to save for offline reading";
        private string _savePath = string.Empty;
        private bool _showSuccess;

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public bool IsSaving
        {
            get => _isSaving;
            set => SetProperty(ref _isSaving, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string SavePath
        {
            get => _savePath;
            set => SetProperty(ref _savePath, value);
        }

        public bool ShowSuccess
        {
            get => _showSuccess;
            set => SetProperty(ref _showSuccess, value);
        }

        private RelayCommand? _saveCommand;
        public RelayCommand SaveCommand => _saveCommand ??= new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving && !string.IsNullOrEmpty(Url));

        private RelayCommand? _openFolderCommand;
        public RelayCommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(OpenFolder);

        private async Task SaveAsync()
        {
            IsSaving = true;
            ShowSuccess = false;
            StatusMessage = "Loading page...";

            try
            {
                var page = await WebPage.LoadAsync(Url);
                var root = page.Document.DocumentNode;
                var title = WebPage.Title(page.Document);
                // Each invalid file-name character splits the title and the pieces are joined with
                // _, so "A/B: C" becomes "A_B_ C".
                var safeTitle = string.IsNullOrEmpty(title)
                    ? page.Address.Host
                    : string.Join("_", title.Split(Path.GetInvalidFileNameChars()));

                var folder = DownloadFolders.Get("NortaLia Pages");
                // Saving another page with the same title reuses this folder, and its resources
                // get fresh names through UniquePath.
                var filesFolder = Path.Combine(folder, safeTitle + "_files");
                Directory.CreateDirectory(filesFolder);

                // Each reference is downloaded beside the page and pointed at its copy; one that
                // fails keeps its online address.
                var references = root.Descendants("img").Select(n => n.Attributes["src"])
                    .Concat(root.Descendants("script").Select(n => n.Attributes["src"]))
                    .Concat(WebPage.Stylesheets(page.Document).Select(n => n.Attributes["href"]))
                    .OfType<HtmlAttribute>().ToList();

                int saved = 0, failed = 0;
                foreach (var attribute in references)
                {
                    var uri = WebPage.Resolve(page.Address, attribute.Value);
                    // An empty or unresolvable value is left as it is and counted neither as saved
                    // nor as failed.
                    if (uri == null) continue;
                    StatusMessage = $"Saving {uri}...";
                    try
                    {
                        var filePath = await WebPage.DownloadAsync(uri, filesFolder, "resource");
                        // The path is relative to the saved .html, so with a page titled News,
                        // logo.png becomes News_files/logo.png, or logo_1.png when that name was
                        // taken.
                        attribute.Value = safeTitle + "_files/" + Path.GetFileName(filePath);
                        saved++;
                    }
                    catch (Exception)
                    {
                        // A relative reference is written back in absolute form, so it still loads
                        // online from the saved copy.
                        attribute.Value = uri.ToString();
                        failed++;
                    }
                }

                SavePath = Path.Combine(folder, safeTitle + ".html");
                // The .html is written over any earlier page saved with the same title.
                page.Document.Save(SavePath);
                ShowSuccess = true;
                StatusMessage = $"Page saved ({saved} resources, {failed} failed)";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsSaving = false;
            }
        }

        private void OpenFolder(object? p) => ProcessRunner.SelectInExplorer(SavePath);
    }
}
