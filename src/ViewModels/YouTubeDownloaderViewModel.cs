/*
 * Drives the YouTube download panel: a typed or pasted URL is read for its title, duration and
 * thumbnail, then fetched through YoutubeExplode in the chosen format and quality into a fixed
 * folder under the user's Downloads. IsDownloading is the single busy flag, set by both analysis
 * and download, and both network commands' can-execute checks read it along with VideoUrl. A
 * download first passes a trial check, then takes one of three paths: MP3 re-encodes the best
 * audio with FFmpeg, high qualities fetch separate tracks for FFmpeg to merge, and lower qualities
 * fetch one combined stream. Progress and errors go to StatusMessage and DownloadProgress, and a
 * finished file's path goes to SavePath, which OpenFolder uses.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;
using System.Diagnostics;

namespace JaldeVik.ViewModels
{
    public class YouTubeDownloaderViewModel : ViewModelBase
    {
        private string _videoUrl = string.Empty;
        private bool _isDownloading;
        private int _downloadProgress;
        private string _statusMessage = string.Empty;
        private string _savePath = string.Empty;
        private bool _showDownloadSuccess;
        private string _selectedQuality = "Best";
        private string _selectedFormat = "MP4";
        private string _videoTitle = string.Empty;
        private string _videoDuration = string.Empty;
        private string _thumbnailUrl = string.Empty;
        private bool _showVideoInfo;

        /// <summary>
        /// One client serves the analysis and every download call.
        /// </summary>
        private readonly YoutubeClient _youtube = new YoutubeClient();
        private RelayCommand _downloadCommand;
        private RelayCommand _analyzeCommand;
        private RelayCommand _openFolderCommand;
        private RelayCommand _pasteCommand;
        private ObservableCollection<string> _qualities;
        private ObservableCollection<string> _formats;

        public YouTubeDownloaderViewModel()
        {
            // The starting selections "Best" and "MP4" are the first entries of these lists, and
            // DownloadAsync compares the selections against these exact strings.
            _qualities = new ObservableCollection<string> { "Best", "1080p", "720p", "480p", "360p" };
            _formats = new ObservableCollection<string> { "MP4", "WebM", "MP3" };
        }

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
        public string SelectedQuality
        {
            get => _selectedQuality;
            set => SetProperty(ref _selectedQuality, value);
        }
        public string SelectedFormat
        {
            get => _selectedFormat;
            set => SetProperty(ref _selectedFormat, value);
        }
        public string VideoTitle
        {
            get => _videoTitle;
            set => SetProperty(ref _videoTitle, value);
        }
        public string VideoDuration
        {
            get => _videoDuration;
            set => SetProperty(ref _videoDuration, value);
        }
        public bool ShowVideoInfo { get => _showVideoInfo; set => SetProperty(ref _showVideoInfo, value); }
        public string ThumbnailUrl { get => _thumbnailUrl; set => SetProperty(ref _thumbnailUrl, value); }

        public ObservableCollection<string> Qualities { get => _qualities; set => SetProperty(ref _qualities, value); }
        public ObservableCollection<string> Formats { get => _formats; set => SetProperty(ref _formats, value); }

        /// <summary>
        /// Each command is built on first read and then reused; the two network commands are
        /// enabled only while nothing is running and a URL has been entered.
        /// </summary>
        public RelayCommand DownloadCommand => _downloadCommand ??= new RelayCommand(async (p) => await DownloadAsync(p), (p) => !IsDownloading && !string.IsNullOrEmpty(VideoUrl));
        public RelayCommand AnalyzeCommand => _analyzeCommand ??= new RelayCommand(async (p) => await AnalyzeAsync(p), (p) => !IsDownloading && !string.IsNullOrEmpty(VideoUrl));
        public RelayCommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(OpenFolder);
        public RelayCommand PasteCommand => _pasteCommand ??= new RelayCommand(PasteFromClipboard);

        /// <summary>
        /// Fills the video info panel for the current URL without downloading anything; it borrows
        /// IsDownloading as its busy flag, so neither network command can start while it runs.
        /// </summary>
        private async Task AnalyzeAsync(object p)
        {
            if (string.IsNullOrEmpty(VideoUrl))
            {
                StatusMessage = "Please enter a YouTube URL";
                return;
            }

            IsDownloading = true;
            // Hides the previous result so that a failed analysis leaves no old info on show.
            ShowVideoInfo = false;
            StatusMessage = "Reading video data...";

            try
            {
                var video = await _youtube.Videos.GetAsync(VideoUrl);
                VideoTitle = video.Title;
                // A missing duration shows "Unknown"; otherwise 3725 seconds formats as
                // "01:02:05".
                VideoDuration = video.Duration?.ToString(@"hh\:mm\:ss") ?? "Unknown";
                // The widest thumbnail is picked, and with no thumbnails the URL is left empty.
                ThumbnailUrl = video.Thumbnails.OrderByDescending(t => t.Resolution.Width).FirstOrDefault()?.Url ?? "";
                StatusMessage = "Ready to download!";
                ShowVideoInfo = true;
            }
            catch (Exception ex)
            {
                // The info panel stays hidden, so only the error text is shown.
                StatusMessage = $"Analysis failed: {ex.Message}";
            }
            finally
            {
                // Runs on success and failure alike, which re-enables the commands.
                IsDownloading = false;
            }
        }

        /// <summary>
        /// Downloads the current URL as MP3, as merged high-quality video, or as a single combined
        /// stream, depending on SelectedFormat and SelectedQuality, after a trial check that runs
        /// before any network request.
        /// </summary>
        private async Task DownloadAsync(object p)
        {
            // These guards repeat the command's check, so a direct call while busy or with an
            // empty URL does nothing.
            if (string.IsNullOrEmpty(VideoUrl)) return;
            if (IsDownloading) return;

            IsDownloading = true;
            StatusMessage = "جاري التحضير...";
            await Task.Delay(500); // Ensure UI shows initial state

            // License / Trial Check (10 attempts)
            int remaining = Services.LicenseService.UseTrial();
            // Zero stops the run here, before any network request, clearing the busy flag and
            // opening the license dialog; any other value lets the download go on.
            if (remaining == 0)
            {
                IsDownloading = false;
                StatusMessage = "The trial period has ended (10 attempts). Please activate the program.";
                App.ShowLicenseDialog();
                return;
            }

            IsDownloading = true;
            ShowDownloadSuccess = false;
            // Clears the previous run's success banner and progress bar.
            DownloadProgress = 0;
            StatusMessage = "Analyzing best quality streams...";

            try
            {
                // The manifest lists every stream that the three branches below choose from.
                var streamManifest = await _youtube.Videos.Streams.GetManifestAsync(VideoUrl);
                // The file is named after the video at VideoUrl, not after an earlier analysis.
                var video = await _youtube.Videos.GetAsync(VideoUrl);
                // Each invalid character of the title becomes an underscore, so "a/b" yields "a_b".
                string safeTitle = string.Join("_", video.Title.Split(Path.GetInvalidFileNameChars()));

                // Create dedicated folder in User/Downloads
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var downloadsFolder = Path.Combine(userProfile, "Downloads", "NortaLia YouTube");
                
                // CreateDirectory also creates a missing Downloads folder on the way.
                if (!Directory.Exists(downloadsFolder))
                {
                    Directory.CreateDirectory(downloadsFolder);
                }

                // MP3 is the only path that re-encodes, and it ignores SelectedQuality.
                if (SelectedFormat == "MP3")
                {
                    // Auto-Setup FFmpeg Engine if missing
                    if (!Helpers.EngineManager.IsEngineReady())
                    {
                        StatusMessage = "Setting up High-Quality Audio Engine (one-time tiny set up)...";
                        // The engine setup reports its progress on the same bar, cast to int.
                        await Helpers.EngineManager.EnsureEngineAsync(p => DownloadProgress = (int)p);
                    }

                    StatusMessage = "Downloading audio stream...";
                    // The audio-only stream with the highest bitrate is the source for the MP3.
                    var streamInfo = streamManifest.GetAudioOnlyStreams().GetWithHighestBitrate();
                    
                    // Download to a temporary file
                    string tempAudio = Path.Combine(downloadsFolder, "temp_audio.m4a");

                    // Progress d runs from 0 to 1, so d = 0.37 shows 37.
                    await _youtube.Videos.Streams.DownloadAsync(streamInfo, tempAudio, new Progress<double>(d => 
                        DownloadProgress = (int)(d * 100)));

                    StatusMessage = "Converting to True 320kbps MP3 (Pro Quality)...";
                    
                    string finalFile = Path.Combine(downloadsFolder, safeTitle + ".mp3");

                    // ArgumentList passes each argument separately, so a title with spaces needs
                    // no quoting; -y overwrites an existing file of the same name and -b:a 320k
                    // sets the audio bitrate.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = Helpers.EngineManager.FfmpegPath,
                        ArgumentList = { "-y", "-i", tempAudio, "-b:a", "320k", finalFile },
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        // The temp file is deleted and SavePath set only after FFmpeg exits with
                        // code zero.
                        await proc.WaitForExitAsync();
                        // A failed conversion keeps the downloaded audio and reports the failure.
                        if (proc.ExitCode != 0) throw new Exception($"The converter failed with exit code {proc.ExitCode}.");
                        
                        // Cleanup temp audio
                        if (File.Exists(tempAudio)) File.Delete(tempAudio);
                        
                        SavePath = finalFile;
                    }
                }
                else
                {
                    // High Quality Video Track Logic
                    var videoStreams = streamManifest.GetVideoOnlyStreams();
                    // WebM takes only WebM streams, which a .webm file holds as they are; MP4 takes any.
                    Func<IStreamInfo, bool> fits = s => SelectedFormat != "WebM" || s.Container == Container.WebM;

                    // "4K" is matched here along with "Best" and "1080p"; these take the
                    // separate-track path, while "720p" and lower go to the combined-stream branch
                    // below.
                    if (SelectedQuality == "Best" || SelectedQuality == "4K" || SelectedQuality == "1080p")
                    {
                        // Auto-Setup FFmpeg Engine if missing
                        if (!Helpers.EngineManager.IsEngineReady())
                        {
                            StatusMessage = "Connecting to 4K Ultra Engine (one-time setup)...";
                            await Helpers.EngineManager.EnsureEngineAsync(p => DownloadProgress = (int)p);
                        }

                        StatusMessage = "Downloading Ultra HD video track...";
                        // Highest quality wins among the streams that fit the format.
                        var videoStream = videoStreams.Where(s => fits(s)).OrderByDescending(s => s.VideoQuality).First();
                        // Audio is filtered by the same rule, so a WebM download gets WebM audio.
                        var audioStream = streamManifest.GetAudioOnlyStreams().Where(s => fits(s)).GetWithHighestBitrate();
                        
                        // Fixed temp names in the output folder mean each run reuses and
                        // overwrites the same two files.
                        string tempVideo = Path.Combine(downloadsFolder, "temp_v.mp4");
                        string tempAudio = Path.Combine(downloadsFolder, "temp_a.m4a");
                        
                        // Video fills the first half of the bar and audio the second: video at d =
                        // 0.5 shows 25, and audio at d = 0.4 shows 70.
                        await _youtube.Videos.Streams.DownloadAsync(videoStream, tempVideo, new Progress<double>(d => DownloadProgress = (int)(d * 50)));
                        
                        StatusMessage = "Downloading Master audio track...";
                        await _youtube.Videos.Streams.DownloadAsync(audioStream, tempAudio, new Progress<double>(d => DownloadProgress = 50 + (int)(d * 50)));
                        
                        StatusMessage = "Muxing Ultra 4K streams (Merging)...";
                        // The extension follows the format choice, giving "mp4" or "webm".
                        string finalFile = Path.Combine(downloadsFolder, safeTitle + "." + SelectedFormat.ToLower());

                        // -c copy merges the two tracks without re-encoding, so the output
                        // container must hold both streams as they are.
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = Helpers.EngineManager.FfmpegPath,
                            ArgumentList = { "-y", "-i", tempVideo, "-i", tempAudio, "-c", "copy", finalFile },
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };

                        using (var proc = Process.Start(psi))
                        {
                            await proc.WaitForExitAsync();
                            // On failure both temp files stay and the error reaches the catch;
                            // they are deleted only after a clean exit.
                            if (proc.ExitCode != 0) throw new Exception($"The converter failed with exit code {proc.ExitCode}.");
                            if (File.Exists(tempVideo)) File.Delete(tempVideo);
                            if (File.Exists(tempAudio)) File.Delete(tempAudio);
                            SavePath = finalFile;
                        }
                    }
                    else
                    {
                        StatusMessage = $"Downloading {SelectedQuality} (Standard Quality)...";
                        // Contains lets "720p" also match a label such as "720p60"; among matches
                        // that fit the format, the highest quality wins.
                        var muxedStream = streamManifest.GetMuxedStreams().Where(s => s.VideoQuality.Label.Contains(SelectedQuality) && fits(s))
                                                                        .OrderByDescending(s => s.VideoQuality).FirstOrDefault();
                        // With no match, this falls back to the best muxed stream, which may differ
                        // from the chosen quality and format; the file is named by its container.
                        var streamInfo = (IVideoStreamInfo?)muxedStream ?? streamManifest.GetMuxedStreams().GetWithHighestVideoQuality();
                        
                        // The extension comes from the stream's container name, so "mp4" yields
                        // "Title.mp4".
                        string finalFile = Path.Combine(downloadsFolder, safeTitle + "." + streamInfo.Container.Name);

                        // A muxed stream already holds video and audio, so it is written straight
                        // to the final file with no FFmpeg step.
                        await _youtube.Videos.Streams.DownloadAsync(streamInfo, finalFile, new Progress<double>(d => 
                            DownloadProgress = (int)(d * 100)));

                        SavePath = finalFile;
                    }
                }

                // Reached only when a branch completed, so the bar is set to 100 whatever the last
                // progress report was.
                StatusMessage = "Successfully downloaded!";
                ShowDownloadSuccess = true;
                DownloadProgress = 100;
            }
            catch (Exception ex)
            {
                // Any failure from the network, the file system or FFmpeg ends here, and files
                // already written are not removed.
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                // Clears the busy flag on every path after the trial check, re-enabling both
                // network commands.
                IsDownloading = false;
            }
        }

        /// <summary>
        /// Opens Explorer with the last saved file selected; it does nothing when no download has
        /// finished or the file is no longer at SavePath.
        /// </summary>
        private void OpenFolder(object? p)
        {
            if (!string.IsNullOrEmpty(SavePath) && File.Exists(SavePath))
            {
                Process.Start("explorer.exe", $"/select,\"{SavePath}\"");
            }
        }

        private void PasteFromClipboard(object? p)
        {
            if (Clipboard.ContainsText())
            {
                // Replaces any typed URL with the clipboard text; non-text clipboard content
                // leaves the URL unchanged.
                VideoUrl = Clipboard.GetText();
            }
        }
    }
}
