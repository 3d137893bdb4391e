/*
 * Scanning loads the page at Url and looks at each img. It takes the largest srcset candidate, or
 * else the src, and makes it absolute against the page address. It adds the result to Images
 * unless that address is already listed. Downloading then fetches the listed images one after
 * another into a folder named after the scanned page's host, recording where each one landed and
 * updating progress per image. Both commands report CanExecute false while IsBusy is set.
 * _scannedPage, set by a successful scan, is what ties the scan to the later download and folder
 * commands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Finds a page's images, at the largest size its srcset offers, and downloads them under
    /// Downloads\NortaLia Images\&lt;page host&gt;.
    /// </summary>
    public class ImageDownloaderViewModel : ViewModelBase
    {
        private string _url = string.Empty;
        private bool _isBusy;
        private int _downloadProgress;
        private string _statusMessage = "Enter a URL to find its images";
        private ObservableCollection<ImageInfo> _images = new();
        /// <summary>
        /// The page the images were found on; its host names the download folder.
        /// </summary>
        private Uri? _scannedPage;

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public int DownloadProgress
        {
            get => _downloadProgress;
            set => SetProperty(ref _downloadProgress, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public ObservableCollection<ImageInfo> Images
        {
            get => _images;
            set => SetProperty(ref _images, value);
        }

        private RelayCommand? _scanCommand;
        public RelayCommand ScanCommand => _scanCommand ??= new RelayCommand(async _ => await ScanAsync(), _ => !IsBusy && !string.IsNullOrEmpty(Url));

        private RelayCommand? _downloadCommand;
        public RelayCommand DownloadCommand => _downloadCommand ??= new RelayCommand(async _ => await DownloadAsync(), _ => !IsBusy && Images.Count > 0);

        private RelayCommand? _openFolderCommand;
        public RelayCommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(OpenFolder);

        /// <summary>
        /// Before any successful scan the host part is empty, so the path is the NortaLia Images
        /// folder itself.
        /// </summary>
        private string ImageFolder => Path.Combine(DownloadFolders.Get("NortaLia Images"), _scannedPage?.Host ?? string.Empty);

        private async Task ScanAsync()
        {
            IsBusy = true;
            // The list is emptied before loading, so a scan whose page fails to load leaves no
            // images.
            Images.Clear();
            DownloadProgress = 0;
            StatusMessage = "Scanning page...";

            try
            {
                var page = await WebPage.LoadAsync(Url);
                _scannedPage = page.Address;
                foreach (var img in page.Document.DocumentNode.Descendants("img"))
                {
                    // A srcset wins over src; an img with neither yields null and is skipped
                    // below.
                    var source = LargestCandidate(img.GetAttributeValue("srcset", null)) ?? img.GetAttributeValue("src", null);
                    var uri = WebPage.Resolve(page.Address, source);
                    // Duplicates are compared as absolute address strings, so a relative and an
                    // absolute reference to the same image keep one entry.
                    if (uri == null || Images.Any(i => i.Url == uri.ToString())) continue;
                    Images.Add(new ImageInfo { Url = uri.ToString(), Text = img.GetAttributeValue("alt", string.Empty), Domain = uri.Host });
                }
                StatusMessage = $"Found {Images.Count} images";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The srcset candidate with the largest width or density descriptor ("a.jpg 480w, b.jpg
        /// 960w" gives b.jpg); a candidate without one counts as 1x. Null for no srcset.
        /// </summary>
        private static string? LargestCandidate(string? srcset)
        {
            if (string.IsNullOrWhiteSpace(srcset)) return null;
            // For "a.jpg 1.5x, b.jpg" the descriptors give 1.5 and 1, so a.jpg is chosen; an
            // unparsable descriptor counts as 1, and on a tie the stable sort keeps the earlier
            // candidate.
            return srcset.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(c => c.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .OrderByDescending(parts => parts.Length > 1 && double.TryParse(parts[1].TrimEnd('w', 'x', 'W', 'X'), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : 1)
                .First()[0];
        }

        private async Task DownloadAsync()
        {
            IsBusy = true;
            DownloadProgress = 0;
            // Read once, so every image of this run goes to the same folder.
            var folder = ImageFolder;
            // Get only creates the NortaLia Images folder, so the host subfolder is created here.
            Directory.CreateDirectory(folder);

            int done = 0, downloaded = 0;
            foreach (var image in Images)
            {
                StatusMessage = $"Downloading {done + 1} of {Images.Count}...";
                try
                {
                    // UniquePath gives two images named x.jpg the names x.jpg and x_1.jpg; an
                    // address with no file name is saved as "image".
                    image.LocalFilePath = await WebPage.DownloadAsync(new Uri(image.Url), folder, "image");
                    downloaded++;
                }
                catch (Exception)
                {
                    // A failed image keeps an empty LocalFilePath and shows in the final count.
                }
                done++;
                // With 3 images, integer division gives 33, 66, then 100.
                DownloadProgress = done * 100 / Images.Count;
            }

            StatusMessage = $"Downloaded {downloaded} of {Images.Count} images";
            IsBusy = false;
        }

        private void OpenFolder(object? p)
        {
            // Does nothing until the folder has been created.
            if (Directory.Exists(ImageFolder))
            {
                Process.Start("explorer.exe", ImageFolder);
            }
        }
    }
}
