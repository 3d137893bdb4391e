/*
 * DownloadAsync first makes sure the ffmpeg engine is present, fetching it once with its own
 * progress. It then runs yt-dlp on VideoUrl, naming the output after the video's title in NortaLia
 * Social. yt-dlp's standard output is read line by line: percentages drive DownloadProgress, and a
 * line not starting with "[" is taken as the saved file's path. A non-zero exit code shows
 * yt-dlp's last error. Success stores the path in SavePath for the folder command.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Downloads a video from TikTok, Instagram and the other sites yt-dlp knows into
    /// Downloads\NortaLia Social.
    /// </summary>
    public class SocialMediaViewModel : ViewModelBase
    {
        private string _videoUrl = string.Empty;
        private bool _isDownloading;
        private int _downloadProgress;
        private string _statusMessage = string.Empty;
        private string _savePath = string.Empty;
        private bool _showDownloadSuccess;

        private RelayCommand? _downloadCommand;
        private RelayCommand? _pasteCommand;
        private RelayCommand? _openFolderCommand;

        public string VideoUrl
        {
            get => _videoUrl;
            set => SetProperty(ref _videoUrl, value);
        }
        public bool IsDownloading
        {
            get => _isDownloading;
            set => SetProperty(ref _isDownloading, value);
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
        public string SavePath
        {
            get => _savePath;
            set => SetProperty(ref _savePath, value);
        }
        public bool ShowDownloadSuccess
        {
            get => _showDownloadSuccess;
            set => SetProperty(ref _showDownloadSuccess, value);
        }

        public RelayCommand DownloadCommand => _downloadCommand ??= new RelayCommand(async _ => await DownloadAsync(), _ => !IsDownloading && !string.IsNullOrEmpty(VideoUrl));
        public RelayCommand PasteCommand => _pasteCommand ??= new RelayCommand(PasteFromClipboard);
        public RelayCommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(OpenFolder);

        private async Task DownloadAsync()
        {
            IsDownloading = true;
            ShowDownloadSuccess = false;
            DownloadProgress = 0;
            StatusMessage = "Preparing download...";

            try
            {
                if (!EngineManager.IsEngineReady())
                {
                    StatusMessage = "Setting up the media engine (one-time set up)...";
                    // The engine download reuses the progress bar, cut to whole percents, and the
                    // bar goes back to 0 before the video starts.
                    await EngineManager.EnsureEngineAsync(p => DownloadProgress = (int)p);
                    DownloadProgress = 0;
                }

                var folder = DownloadFolders.Get("NortaLia Social");
                // Stays empty if yt-dlp prints no path line, and SelectInExplorer then does
                // nothing.
                string writtenFile = string.Empty;
                StatusMessage = "Downloading...";
                // yt-dlp prints each progress step on its own line and, once the file is in
                // place, the file's path.
                var (exitCode, errors) = await ProcessRunner.RunAsync("yt-dlp",
                    new[] { "--newline", "--progress", "--no-playlist", "--encoding", "utf-8",
                            "--ffmpeg-location", EngineManager.FfmpegPath,
                            "-o", Path.Combine(folder, "%(title)s.%(ext)s"),
                            "--print", "after_move:filepath", VideoUrl },
                    line =>
                    {
                        // A line like "[download]  42.7% of 10.00MiB" matches and sets 42.
                        var progress = Regex.Match(line, @"^\[download\]\s+([\d.]+)%");
                        // Other lines not starting with "[" are taken as the path printed by
                        // after_move:filepath; the last such line wins.
                        if (progress.Success) DownloadProgress = (int)double.Parse(progress.Groups[1].Value, CultureInfo.InvariantCulture);
                        else if (!line.StartsWith("[")) writtenFile = line.Trim();
                    });

                // Standard error was collected during the run; LastError picks its last "ERROR:"
                // line.
                if (exitCode != 0)
                {
                    StatusMessage = $"Error: {ProcessRunner.LastError(errors)}";
                    // The finally block still clears IsDownloading on this early return.
                    return;
                }

                SavePath = writtenFile;
                StatusMessage = "Successfully downloaded!";
                ShowDownloadSuccess = true;
                // Success sets 100 whatever percentage the last progress line reported.
                DownloadProgress = 100;
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsDownloading = false;
            }
        }

        private void OpenFolder(object? p) => ProcessRunner.SelectInExplorer(SavePath);

        private void PasteFromClipboard(object? p)
        {
            if (Clipboard.ContainsText())
            {
                // The text is taken as it is, surrounding whitespace included; a non-empty value
                // enables the download command.
                VideoUrl = Clipboard.GetText();
            }
        }
    }
}
