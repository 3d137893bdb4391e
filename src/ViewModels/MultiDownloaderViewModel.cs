/*
 * Keeps a list of file downloads, each added from a URL string, and runs them side by side into
 * files in a chosen folder. StartDownloads launches DownloadItemAsync for every item that is
 * neither completed nor running, without awaiting it. Each task streams its response to a new,
 * uniquely named file and reports progress on its item. When it ends it sets the item's flags and
 * calls UpdateStatistics and then CheckAllCompleted, which recount totals from the items and set
 * the status text. Pause and Remove stop running items through each item's
 * CancellationTokenSource.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using Application = System.Windows.Application;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Batch downloader: starts each pending item as a separate task on the UI thread, whose awaits
    /// return there, and sets UI-visible state through the Dispatcher.
    /// </summary>
    public class MultiDownloaderViewModel : ViewModelBase
    {
        private ObservableCollection<DownloadItem> _downloads = new ObservableCollection<DownloadItem>();
        /// <summary>
        /// Desktop by default. Each item copies this path when it is added, so changing the folder
        /// later only affects items added afterwards.
        /// </summary>
        private string _downloadFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        private string _statusMessage = "Ready to download";
        private bool _isDownloading;
        private int _completedDownloads = 0;
        private int _failedDownloads = 0;
        private int _totalDownloads = 0;
        /// <summary>
        /// Static, so every download in every instance of this view model goes through the same
        /// client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private RelayCommand _addDownloadCommand;
        private RelayCommand _startDownloadCommand;
        private RelayCommand _pauseDownloadCommand;
        private RelayCommand _removeDownloadCommand;
        private RelayCommand _clearCompletedCommand;
        private RelayCommand _selectFolderCommand;

        public MultiDownloaderViewModel()
        {
        }

        public ObservableCollection<DownloadItem> Downloads
        {
            get => _downloads;
            set => SetProperty(ref _downloads, value);
        }

        public string DownloadFolder
        {
            get => _downloadFolder;
            set => SetProperty(ref _downloadFolder, value);
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set => SetProperty(ref _isDownloading, value);
        }

        public int CompletedDownloads
        {
            get => _completedDownloads;
            set => SetProperty(ref _completedDownloads, value);
        }

        public int FailedDownloads
        {
            get => _failedDownloads;
            set => SetProperty(ref _failedDownloads, value);
        }

        public int TotalDownloads
        {
            get => _totalDownloads;
            set => SetProperty(ref _totalDownloads, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public RelayCommand AddDownloadCommand => _addDownloadCommand ?? (_addDownloadCommand = new RelayCommand(AddDownloadItem));
        
        /// <summary>
        /// Enabled while any item is neither completed nor running. Failed items count as
        /// completed, so only pending, paused or cancelled items enable it.
        /// </summary>
        public RelayCommand StartDownloadCommand => _startDownloadCommand ?? (_startDownloadCommand = new RelayCommand(
            StartDownloads, 
            param => Downloads.Any(d => !d.IsCompleted && !d.IsDownloading)));
            
        /// <summary>
        /// Enabled only while IsDownloading is true, which UpdateStatistics sets to whether any
        /// item is running.
        /// </summary>
        public RelayCommand PauseDownloadCommand => _pauseDownloadCommand ?? (_pauseDownloadCommand = new RelayCommand(
            PauseDownloads, 
            param => IsDownloading));
            
        public RelayCommand RemoveDownloadCommand => _removeDownloadCommand ?? (_removeDownloadCommand = new RelayCommand(RemoveDownloadItem));
        
        public RelayCommand ClearCompletedCommand => _clearCompletedCommand ?? (_clearCompletedCommand = new RelayCommand(ClearCompletedDownloads));
        
        public RelayCommand SelectFolderCommand => _selectFolderCommand ?? (_selectFolderCommand = new RelayCommand(SelectDownloadFolder));

        private void AddDownloadItem(object parameter)
        {
            if (parameter is string url)
            {
                var downloadItem = new DownloadItem 
                { 
                    Url = url,
                    FileName = Path.GetFileName(url), 
                    Status = "Pending",
                    Progress = 0,
                    DownloadFolder = DownloadFolder
                };
                Downloads.Add(downloadItem);
                UpdateStatistics();
            }
        }

        private void StartDownloads(object parameter)
        {
            // Set before any task starts; the first item to finish recomputes it through
            // UpdateStatistics.
            IsDownloading = true;
            StatusMessage = "Downloading...";

            // An item with an empty URL returns from DownloadItemAsync without setting any flag,
            // so it stays pending and is picked again on every start.
            foreach (var item in Downloads.Where(d => !d.IsCompleted && !d.IsDownloading))
            {
                // Start download in a separate task; its flags are set before Start returns
                _ = DownloadItemAsync(item);
            }
        }

        private void PauseDownloads(object parameter)
        {
            IsDownloading = false;
            StatusMessage = "Paused";

            foreach (var item in Downloads.Where(d => d.IsDownloading))
            {
                // The transfer stops; its task then deletes the partial file and clears
                // IsDownloading, so Start begins it again.
                item.Cts?.Cancel();
                // Set after Cancel. The cancelled task resumes on the UI thread only after this
                // loop has run, so its catch finds "Paused" and keeps it instead of writing
                // "Cancelled".
                item.Status = "Paused";
            }
        }

        private void RemoveDownloadItem(object parameter)
        {
            if (parameter is DownloadItem item)
            {
                if (item.IsDownloading)
                {
                    // The running task still runs its catch after the item is gone: it deletes the
                    // partial file, marks the removed item Cancelled and recounts the remaining
                    // list.
                    item.Cts?.Cancel();
                }
                Downloads.Remove(item);
                UpdateStatistics();
            }
        }

        private void ClearCompletedDownloads(object parameter)
        {
            // Copied to a list first, because removing from Downloads while enumerating a query
            // over it would throw. Failed items also have IsCompleted set, so they are cleared
            // too.
            var completedItems = Downloads.Where(d => d.IsCompleted).ToList();
            foreach (var item in completedItems)
            {
                Downloads.Remove(item);
            }
            UpdateStatistics();
        }

        private void SelectDownloadFolder(object parameter)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // The dialog opens at the current folder; any result other than OK leaves
            // DownloadFolder unchanged.
            dialog.SelectedPath = DownloadFolder;
            
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DownloadFolder = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Called on the UI thread, so item fields are set there. A cancelled or failed transfer
        /// deletes its file.
        /// </summary>
        private async Task DownloadItemAsync(DownloadItem item)
        {
            // A null or empty URL returns before any flag is set.
            if (string.IsNullOrEmpty(item.Url)) return;

            // Stays null if the work fails before a path is chosen. File.Exists(null) returns
            // false, so the catch blocks then delete nothing.
            string? fullPath = null;
            try
            {
                item.Status = "Starting";
                item.IsDownloading = true;
                item.Cts = new CancellationTokenSource();

                // The address's path without its query; "download" when it ends in a slash.
                var fileName = Path.GetFileName(new Uri(item.Url).LocalPath);
                if (fileName.Length == 0) fileName = "download";
                // Ensure unique filename if file exists; the file is created at once, so another
                // item of the same name takes the next one.
                fullPath = Helpers.DownloadFolders.UniquePath(item.DownloadFolder, fileName);
                File.Create(fullPath).Dispose();

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // in pieces below rather than held in memory whole.
                using (var response = await _httpClient.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, item.Cts.Token))
                {
                    // A status outside the success range throws here and ends in the general catch
                    // as "Failed: ...", which deletes the empty file.
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length the total is -1, so no progress or sizes are
                    // reported and Progress stays 0 until the item ends.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    using (var contentStream = await response.Content.ReadAsStreamAsync(item.Cts.Token))
                    using (var fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        var totalRead = 0L;
                        int read;

                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length, item.Cts.Token)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read, item.Cts.Token);
                            totalRead += read;

                            if (totalBytes != -1)
                            {
                                // Multiplied before dividing so the integer percentage is not cut
                                // to 0. E.g. 4096 of 16384 bytes gives 409600 / 16384 = 25.
                                var progress = (int)((totalRead * 100) / totalBytes);
                                // Update progress on UI thread
                                Application.Current.Dispatcher.Invoke(() => 
                                {
                                    item.Progress = progress;
                                    item.DownloadedSize = FormatBytes(totalRead);
                                    item.TotalSize = FormatBytes(totalBytes);
                                });
                            }
                        }
                    }
                }

                // Mark as completed on UI thread
                Application.Current.Dispatcher.Invoke(() => 
                {
                    // IsCompleted stops StartDownloads from picking the item again. The counter
                    // incremented here is then recomputed from the items by UpdateStatistics.
                    item.Status = "Completed";
                    item.IsCompleted = true;
                    item.IsDownloading = false;
                    CompletedDownloads++;
                    UpdateStatistics();
                    CheckAllCompleted();
                });
            }
            catch (OperationCanceledException)
            {
                // The partial file is deleted, so a paused or cancelled item starts again from the
                // first byte next time. An HttpClient timeout also lands here, because its
                // TaskCanceledException derives from OperationCanceledException, so a timeout is
                // recorded as Cancelled rather than Failed.
                if (File.Exists(fullPath)) File.Delete(fullPath);
                Application.Current.Dispatcher.Invoke(() => 
                {
                    // A paused item keeps its status.
                    if (item.Status != "Paused") item.Status = "Cancelled";
                    // IsCompleted stays false, so Start can run the item again.
                    item.IsDownloading = false;
                    UpdateStatistics();
                    CheckAllCompleted();
                });
            }
            catch (Exception ex)
            {
                if (File.Exists(fullPath)) File.Delete(fullPath);
                Application.Current.Dispatcher.Invoke(() => 
                {
                    item.Status = "Failed: " + ex.Message;
                    // Counted as completed, so the item is never retried and CheckAllCompleted can
                    // report the batch as finished.
                    item.IsCompleted = true;
                    item.IsDownloading = false;
                    FailedDownloads++;
                    UpdateStatistics();
                    CheckAllCompleted();
                });
            }
        }

        private void UpdateStatistics()
        {
            TotalDownloads = Downloads.Count;
            // Status tells the two kinds of completed item apart, and the && keeps StartsWith from
            // being called on items that have not finished. E.g. 5 items with 2 completed, 1
            // failed and 1 running gives "Downloading 3/5".
            CompletedDownloads = Downloads.Count(d => d.IsCompleted && d.Status == "Completed");
            FailedDownloads = Downloads.Count(d => d.IsCompleted && d.Status.StartsWith("Failed"));
            
            // Keep IsDownloading as true if any item is still downloading
            IsDownloading = Downloads.Any(d => d.IsDownloading);
            
            if (IsDownloading)
            {
                StatusMessage = $"Downloading {CompletedDownloads + FailedDownloads}/{TotalDownloads}";
            }
            else if (TotalDownloads > 0)
            {
                StatusMessage = $"Completed {CompletedDownloads}/{TotalDownloads}";
            }
            else
            {
                StatusMessage = "Ready to download";
            }
        }

        private void CheckAllCompleted()
        {
            // If all downloads are completed, reset the downloading state
            var allCompleted = Downloads.All(d => d.IsCompleted);
            // Paused and cancelled items are not completed, so this message stays hidden while any
            // of them remain. An empty list counts as all completed and gives "0 succeeded, 0
            // failed". This runs after UpdateStatistics, so its text replaces that message.
            if (allCompleted)
            {
                IsDownloading = false;
                StatusMessage = $"All downloads completed: {CompletedDownloads} succeeded, {FailedDownloads} failed";
            }
        }

        public static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            decimal size = bytes;
            // Divides by 1024 while the next unit would round to at least 1, that is while size is
            // 512 or more; Math.Round on decimal rounds halves to even. E.g. 600 gives "0.6 KB"
            // and 1536 gives "1.5 KB", while 512 stays "512.0 B" because 0.5 rounds to 0.
            while (Math.Round(size / 1024) >= 1)
            {
                size /= 1024;
                order++;
            }
            return $"{size:n1} {sizes[order]}";
        }
    }

    /// <summary>
    /// Bindable state for one download. Each setter raises PropertyChanged on every assignment,
    /// even when the value is equal.
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        private string _url;
        private string _fileName;
        private string _status;
        private int _progress;
        private string _downloadedSize;
        private string _totalSize;
        private string _downloadFolder;
        private bool _isDownloading;
        private bool _isCompleted;
        /// <summary>
        /// Replaced with a new source each time the item starts; Pause and Remove cancel the
        /// current run through it.
        /// </summary>
        private CancellationTokenSource _cts;

        public string Url
        {
            get => _url;
            set { _url = value; OnPropertyChanged(nameof(Url)); }
        }

        public string FileName
        { 
            get => _fileName;
            set { _fileName = value; OnPropertyChanged(nameof(FileName)); }
        }
        
        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }
        
        public int Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(nameof(Progress)); }
        }
        
        public string DownloadedSize
        {
            get => _downloadedSize;
            set { _downloadedSize = value; OnPropertyChanged(nameof(DownloadedSize)); }
        }
        
        public string TotalSize
        {
            get => _totalSize;
            set { _totalSize = value; OnPropertyChanged(nameof(TotalSize)); }
        }
        
        public string DownloadFolder
        {
            get => _downloadFolder;
            set { _downloadFolder = value; OnPropertyChanged(nameof(DownloadFolder)); }
        }
        
        public bool IsDownloading
        {
            get => _isDownloading;
            set { _isDownloading = value; OnPropertyChanged(nameof(IsDownloading)); }
        }
        
        public bool IsCompleted
        {
            get => _isCompleted;
            set { _isCompleted = value; OnPropertyChanged(nameof(IsCompleted)); }
        }
        
        public CancellationTokenSource Cts
        {
            get => _cts;
            set { _cts = value; OnPropertyChanged(nameof(Cts)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
