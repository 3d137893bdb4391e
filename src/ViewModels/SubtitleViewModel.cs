/*
 * Runs subtitle extraction in the background and reports it through bindable properties.
 * ExtractAsync picks the path: a Source that exists on disk goes to ffmpeg, and anything else is
 * treated as a link and goes to yt-dlp. Each helper returns the written file's path, or sets its
 * own status and returns null. ExtractAsync then either publishes the path with ShowSuccess or
 * leaves that status in place. IsExtracting is set for the whole run, and Browse and Extract check
 * it to stay disabled until the run ends.
 */
using System.IO;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Extracts subtitles: from a video file with ffmpeg, beside it; from a web link with yt-dlp,
    /// into Downloads\NortaLia Subtitles.
    /// </summary>
    public class SubtitleViewModel : ViewModelBase
    {
        /// <summary>
        /// yt-dlp prints this before each subtitle file it writes, and the rest of the line is
        /// taken as the path. For example, "[info] Writing video subtitles to: C:\d\Talk.en.vtt"
        /// yields "C:\d\Talk.en.vtt".
        /// </summary>
        private const string SubtitleLinePrefix = "[info] Writing video subtitles to: ";

        private string _source = string.Empty;
        private bool _isExtracting;
        private string _statusMessage = "Select a video file or enter a video link";
        private string _outputFilePath = string.Empty;
        private bool _showSuccess;

        public string Source
        {
            get => _source;
            set => SetProperty(ref _source, value);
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

        public string OutputFilePath
        {
            get => _outputFilePath;
            set => SetProperty(ref _outputFilePath, value);
        }

        public bool ShowSuccess
        {
            get => _showSuccess;
            set => SetProperty(ref _showSuccess, value);
        }

        private RelayCommand? _browseCommand;
        /// <summary>
        /// While a run is in progress, browsing cannot replace the Source that ExtractFromFileAsync
        /// reads after each await.
        /// </summary>
        public RelayCommand BrowseCommand => _browseCommand ??= new RelayCommand(BrowseFile, _ => !IsExtracting);

        private RelayCommand? _extractCommand;
        /// <summary>
        /// The async lambda means Execute returns before extraction finishes, so callers must watch
        /// IsExtracting to learn when it is done.
        /// </summary>
        public RelayCommand ExtractCommand => _extractCommand ??= new RelayCommand(async _ => await ExtractAsync(), _ => !IsExtracting && !string.IsNullOrEmpty(Source));

        private RelayCommand? _openFolderCommand;
        /// <summary>
        /// This has no CanExecute, so it passes on whatever OutputFilePath holds. ExtractAsync
        /// empties that path at the start of every run.
        /// </summary>
        public RelayCommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(OpenFolder);

        private void BrowseFile(object? p)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Video File",
                Filter = "Video Files|*.mp4;*.mkv;*.avi;*.webm;*.mov;*.flv|All Files|*.*",
                InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            };

            // ShowDialog returns a bool?, and only an explicit true changes Source. Cancelling
            // keeps the previous source and status.
            if (dialog.ShowDialog() == true)
            {
                Source = dialog.FileName;
                StatusMessage = "Ready to extract";
            }
        }

        private async Task ExtractAsync()
        {
            // Old results are cleared before starting, so a failed or empty run never shows the
            // previous file as a success.
            IsExtracting = true;
            ShowSuccess = false;
            OutputFilePath = string.Empty;
            StatusMessage = "Extracting subtitles...";

            try
            {
                // An existing path counts as a local video. Anything else, including a mistyped
                // local path, is handed to yt-dlp as a link.
                var output = File.Exists(Source) ? await ExtractFromFileAsync() : await ExtractFromLinkAsync();
                // Null means the helper has already set a specific status, such as "No subtitles
                // found". That status is kept and ShowSuccess stays false.
                if (output == null) return;

                OutputFilePath = output;
                ShowSuccess = true;
                StatusMessage = "Subtitles extracted!";
            }
            catch (Exception ex)
            {
                // Exceptions from either path end up here, including those from engine setup. The
                // finally block still turns IsExtracting off, which re-enables the commands.
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsExtracting = false;
            }
        }

        /// <summary>
        /// ffmpeg writes the first subtitle stream beside the video as "&lt;name&gt;.srt". Returns
        /// null, with the status set, when it writes none.
        /// </summary>
        private async Task<string?> ExtractFromFileAsync()
        {
            if (!EngineManager.IsEngineReady())
            {
                StatusMessage = "Setting up the media engine (one-time set up)...";
                // The engine is set up lazily on the first file extraction, and its progress
                // callback is ignored.
                await EngineManager.EnsureEngineAsync(_ => { });
                StatusMessage = "Extracting subtitles...";
            }

            // The output takes the video's name with an .srt extension, so "D:\v\with subs.mkv"
            // becomes "D:\v\with subs.srt". The -y flag overwrites any existing file of that name.
            var output = Path.Combine(Path.GetDirectoryName(Source) ?? "", Path.GetFileNameWithoutExtension(Source) + ".srt");
            // "0:s:0" selects the first subtitle stream of the input. A file with no subtitle
            // stream makes ffmpeg fail with an error containing "matches no streams".
            var (exitCode, errors) = await ProcessRunner.RunAsync(EngineManager.FfmpegPath,
                new[] { "-y", "-i", Source, "-map", "0:s:0", output }, _ => { });

            if (exitCode == 0) return output;
            // Only the no-stream error is reported as a plain message. Any other failure shows
            // what ProcessRunner.LastError extracts from stderr.
            StatusMessage = errors.Contains("matches no streams") ? "No subtitles found" : $"Error: {ProcessRunner.LastError(errors)}";
            return null;
        }

        /// <summary>
        /// yt-dlp writes the link's own and automatic subtitles, without the video. Returns the
        /// last file it wrote, or null, with the status set, when it writes none.
        /// </summary>
        private async Task<string?> ExtractFromLinkAsync()
        {
            var folder = DownloadFolders.Get("NortaLia Subtitles");
            string? written = null;
            // --skip-download fetches only subtitles, and --no-playlist limits a playlist link to
            // its one video. The template names each file after the page title.
            var (exitCode, errors) = await ProcessRunner.RunAsync("yt-dlp",
                new[] { "--skip-download", "--write-subs", "--write-auto-subs", "--no-playlist", "--encoding", "utf-8",
                        "-o", Path.Combine(folder, "%(title)s.%(ext)s"), Source },
                line =>
                {
                    // Several files can be written, one per language and kind, and each later line
                    // overwrites the last. For example, an .en and a .fr file leave the .fr path.
                    if (line.StartsWith(SubtitleLinePrefix)) written = line[SubtitleLinePrefix.Length..].Trim();
                });

            // The exit code is checked first, so a failing run returns null even if it wrote some
            // files.
            if (exitCode != 0)
            {
                StatusMessage = $"Error: {ProcessRunner.LastError(errors)}";
                return null;
            }
            // A successful exit with no announcement line means the link has no subtitles.
            if (written == null) StatusMessage = "No subtitles found";
            return written;
        }

        private void OpenFolder(object? p) => ProcessRunner.SelectInExplorer(OutputFilePath);
    }
}
