/*
 * Lists every file, at any depth, inside folders whose names start with "NortaLia " directly under
 * the user's Downloads folder, newest write first. The list is built on construction and rebuilt
 * by the refresh command. Open, show-in-folder and delete act on the FileInfo passed as the
 * command parameter. Deleting removes the file from disk first, and it removes the list entry only
 * when that succeeded.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// The library: every file the tools saved into the Downloads folder's "NortaLia ..." folders,
    /// newest first.
    /// </summary>
    public class SavedVideosViewModel : ViewModelBase
    {
        private ObservableCollection<FileInfo> _files = new();
        private string _statusMessage = string.Empty;

        public SavedVideosViewModel()
        {
            LoadFiles(null);
        }

        public ObservableCollection<FileInfo> Files
        {
            get => _files;
            set => SetProperty(ref _files, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private RelayCommand? _refreshCommand;
        public RelayCommand RefreshCommand => _refreshCommand ??= new RelayCommand(LoadFiles);

        private RelayCommand? _openFileCommand;
        public RelayCommand OpenFileCommand => _openFileCommand ??= new RelayCommand(OpenFile);

        private RelayCommand? _openFolderCommand;
        public RelayCommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(OpenFolder);

        private RelayCommand? _deleteCommand;
        public RelayCommand DeleteCommand => _deleteCommand ??= new RelayCommand(DeleteFile);

        private void LoadFiles(object? p)
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // The pattern matches only folders directly under Downloads, while files are gathered
            // from all their subfolders, such as the per-host image folders.
            var files = Directory.Exists(downloads)
                ? Directory.GetDirectories(downloads, "NortaLia *")
                    .SelectMany(folder => new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories))
                    .OrderByDescending(f => f.LastWriteTime)
                : Enumerable.Empty<FileInfo>();
            // Files is replaced as a whole rather than refilled.
            Files = new ObservableCollection<FileInfo>(files);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            StatusMessage = $"{Files.Count} files in your library";
        }

        private void OpenFile(object? p)
        {
            if (p is FileInfo file && file.Exists)
            {
                // With UseShellExecute the file opens in the program Windows associates with its
                // type.
                Process.Start(new ProcessStartInfo(file.FullName) { UseShellExecute = true });
            }
        }

        private void OpenFolder(object? p)
        {
            if (p is FileInfo file) ProcessRunner.SelectInExplorer(file.FullName);
        }

        private void DeleteFile(object? p)
        {
            if (p is FileInfo file)
            {
                try
                {
                    file.Delete();
                    // FileInfo does not override Equals, so Remove takes out the very instance the
                    // list showed.
                    Files.Remove(file);
                    UpdateStatus();
                }
                catch (Exception ex)
                {
                    // When the delete throws, the entry stays listed and the status shows the
                    // reason.
                    StatusMessage = $"Error: {ex.Message}";
                }
            }
        }
    }
}
