/*
 * Backs a media conversion screen. The user picks a file; an attached MediaElement previews it
 * when its extension is a video one; ConvertCommand then writes "<name>_converted.<format>" next
 * to the input. ConvertAsync checks the input and the trial counter, then routes by source and
 * target extension. A same extension is copied; video to video and any OGG target go through the
 * ffmpeg engine; MP3 and WAV targets are decoded with NAudio's Media Foundation reader.
 * IsConverting gates Browse and Convert and is cleared in a finally block, while StatusMessage,
 * ShowSuccess and ConversionProgress report each outcome.
 */
using NAudio.Lame;
using NAudio.Wave;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JaldeVik.Services;

namespace JaldeVik.ViewModels
{
    public class ConverterViewModel : ViewModelBase
    {
        private string _inputFilePath = string.Empty;
        private string _outputFilePath = string.Empty;
        /// <summary>
        /// Lowercased by ConvertAsync to become the output extension; NewConversion puts it back to
        /// "MP4".
        /// </summary>
        private string _selectedFormat = "MP4";
        private ObservableCollection<string> _formats;
        private bool _isConverting;
        private int _conversionProgress;
        private string _statusMessage = "Select a video or audio file to convert";
        private bool _showSuccess;
        private bool _hasVideo;
        private string _videoPreviewPath = string.Empty;
        private bool _isVideoPlaying;
        private double _seekPosition;
        private string _currentTimeText = "00:00";
        private string _totalTimeText = "00:00";
        /// <summary>
        /// Null until the view calls SetMediaElement, and every use checks for that, so preview and
        /// playback silently do nothing without it.
        /// </summary>
        private MediaElement? _mediaElement;

        public ConverterViewModel()
        {
            // Each entry is lowercased into the output extension, and ConvertAsync only routes
            // formats that IsAudioFile or IsVideoFile accept.
            _formats = new ObservableCollection<string>
            {
                "MP4", "MKV", "AVI", "WebM", "MP3", "WAV", "OGG"
            };
        }

        public string InputFilePath
        {
            get => _inputFilePath;
            set
            {
                // The preview reloads only when SetProperty returns true, so picking the same path
                // again leaves the player untouched.
                if (SetProperty(ref _inputFilePath, value))
                {
                    UpdateVideoPreview(value);
                }
            }
        }

        public string OutputFilePath
        {
            get => _outputFilePath;
            set => SetProperty(ref _outputFilePath, value);
        }

        public string SelectedFormat
        {
            get => _selectedFormat;
            set => SetProperty(ref _selectedFormat, value);
        }

        public ObservableCollection<string> Formats
        {
            get => _formats;
            set => SetProperty(ref _formats, value);
        }

        public bool IsConverting
        {
            get => _isConverting;
            set => SetProperty(ref _isConverting, value);
        }

        public int ConversionProgress
        {
            get => _conversionProgress;
            set => SetProperty(ref _conversionProgress, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool ShowSuccess
        {
            get => _showSuccess;
            set => SetProperty(ref _showSuccess, value);
        }

        public bool HasVideo
        {
            get => _hasVideo;
            set => SetProperty(ref _hasVideo, value);
        }

        public string VideoPreviewPath
        {
            get => _videoPreviewPath;
            set => SetProperty(ref _videoPreviewPath, value);
        }

        public bool IsVideoPlaying
        {
            get => _isVideoPlaying;
            set => SetProperty(ref _isVideoPlaying, value);
        }

        public double SeekPosition
        {
            get => _seekPosition;
            set => SetProperty(ref _seekPosition, value);
        }

        public string CurrentTimeText
        {
            get => _currentTimeText;
            set => SetProperty(ref _currentTimeText, value);
        }

        public string TotalTimeText
        {
            get => _totalTimeText;
            set => SetProperty(ref _totalTimeText, value);
        }

        private RelayCommand? _browseCommand;
        public RelayCommand BrowseCommand => _browseCommand ??= new RelayCommand(BrowseFile, _ => !IsConverting);

        private RelayCommand? _convertCommand;
        /// <summary>
        /// CanExecute re-checks File.Exists every time it is queried; the async lambda hands
        /// control back at its first await, so IsConverting is what keeps a second run out while
        /// one is in progress.
        /// </summary>
        public RelayCommand ConvertCommand => _convertCommand ??= new RelayCommand(async _ => await ConvertAsync(), _ => !IsConverting && !string.IsNullOrEmpty(InputFilePath) && File.Exists(InputFilePath));

        private RelayCommand? _openFolderCommand;
        public RelayCommand OpenFolderCommand => _openFolderCommand ??= new RelayCommand(OpenFolder);

        private RelayCommand? _playPauseCommand;
        public RelayCommand PlayPauseCommand => _playPauseCommand ??= new RelayCommand(PlayPauseVideo);

        private RelayCommand? _stopVideoCommand;
        public RelayCommand StopVideoCommand => _stopVideoCommand ??= new RelayCommand(StopVideo);

        private RelayCommand? _newConversionCommand;
        public RelayCommand NewConversionCommand => _newConversionCommand ??= new RelayCommand(NewConversion);

        /// <summary>
        /// Called by the view so the view model can drive its player; MediaOpened fills
        /// TotalTimeText and MediaEnded rewinds the player.
        /// </summary>
        public void SetMediaElement(MediaElement media)
        {
            _mediaElement = media;
            _mediaElement.MediaOpened += OnMediaOpened;
            _mediaElement.MediaEnded += OnMediaEnded;
        }

        private void OnMediaOpened(object sender, EventArgs e)
        {
            // NaturalDuration has no TimeSpan for some sources, so the total time stays "00:00".
            // One hour or more shows hh:mm:ss, as the view writes it.
            if (_mediaElement?.NaturalDuration.HasTimeSpan == true)
            {
                var duration = _mediaElement.NaturalDuration.TimeSpan;
                // A 3725-second clip gives "01:02:05" and a 245-second clip gives "04:05".
                TotalTimeText = duration.ToString(duration.TotalHours >= 1 ? @"hh\:mm\:ss" : @"mm\:ss");
            }
        }

        private void OnMediaEnded(object sender, EventArgs e)
        {
            IsVideoPlaying = false;
            if (_mediaElement != null)
            {
                // Rewinding before Stop leaves the player at the start, so the next PlayPause
                // press replays from zero.
                _mediaElement.Position = TimeSpan.Zero;
                _mediaElement.Stop();
            }
            SeekPosition = 0;
            CurrentTimeText = "00:00";
        }

        private void UpdateVideoPreview(string filePath)
        {
            // These resets run before the new path is checked, so an empty or missing path still
            // clears the old preview and times.
            IsVideoPlaying = false;
            SeekPosition = 0;
            CurrentTimeText = "00:00";
            TotalTimeText = "00:00";
            
            if (_mediaElement != null)
            {
                _mediaElement.Stop();
                _mediaElement.Source = null;
            }

            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // The extension keeps its dot and is lowercased, so "Clip.MOV" gives ".mov" and
                // counts as video even though MOV is not a target format; audio files set HasVideo
                // to false.
                var ext = Path.GetExtension(filePath).ToLower();
                var videoExtensions = new[] { ".mp4", ".mkv", ".avi", ".webm", ".mov", ".flv" };
                HasVideo = Array.Exists(videoExtensions, e => e == ext);
                
                if (HasVideo && _mediaElement != null)
                {
                    // UriKind.Absolute makes this constructor throw on a relative path; paths from
                    // the file dialog are absolute.
                    _mediaElement.Source = new Uri(filePath, UriKind.Absolute);
                    // Play then Pause opens the source and leaves it paused; IsVideoPlaying stays
                    // false, so the first PlayPause press calls Play.
                    _mediaElement.Play();
                    _mediaElement.Pause();
                    IsVideoPlaying = false;
                }
                
                VideoPreviewPath = HasVideo ? filePath : string.Empty;
            }
            else
            {
                HasVideo = false;
                VideoPreviewPath = string.Empty;
            }
        }

        /// <summary>
        /// Toggles on the tracked flag, not on the player's own state, so every path that starts,
        /// pauses or stops playback has to keep IsVideoPlaying in step.
        /// </summary>
        private void PlayPauseVideo(object? p)
        {
            if (_mediaElement == null) return;

            if (IsVideoPlaying)
            {
                _mediaElement.Pause();
                IsVideoPlaying = false;
            }
            else
            {
                _mediaElement.Play();
                IsVideoPlaying = true;
            }
        }

        private void StopVideo(object? p)
        {
            if (_mediaElement == null) return;
            
            _mediaElement.Stop();
            IsVideoPlaying = false;
            SeekPosition = 0;
            CurrentTimeText = "00:00";
        }

        private void NewConversion(object? p)
        {
            if (_mediaElement != null)
            {
                _mediaElement.Stop();
                _mediaElement.Source = null;
            }

            // Clearing a non-empty InputFilePath also runs UpdateVideoPreview through the setter;
            // the resets below still cover the case where it was already empty.
            InputFilePath = string.Empty;
            OutputFilePath = string.Empty;
            VideoPreviewPath = string.Empty;
            HasVideo = false;
            IsVideoPlaying = false;
            ShowSuccess = false;
            ConversionProgress = 0;
            SeekPosition = 0;
            CurrentTimeText = "00:00";
            TotalTimeText = "00:00";
            SelectedFormat = "MP4";
            StatusMessage = "Select a video or audio file to convert";
        }

        /// <summary>
        /// Files picked through "All Files" reach ConvertAsync and end at its last message unless
        /// IsAudioFile or IsVideoFile knows their extension.
        /// </summary>
        private void BrowseFile(object? p)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Media File",
                Filter = "Media Files|*.mp4;*.mkv;*.avi;*.webm;*.mov;*.flv;*.mp3;*.wav;*.ogg|All Files|*.*",
                InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            };

            if (dialog.ShowDialog() == true)
            {
                InputFilePath = dialog.FileName;
                StatusMessage = "Ready to convert";
            }
        }

        private async Task ConvertAsync()
        {
            // Repeats the CanExecute check because the file can disappear between the check and
            // the click.
            if (string.IsNullOrEmpty(InputFilePath) || !File.Exists(InputFilePath))
            {
                StatusMessage = "Please select a valid input file.";
                return;
            }

            // UseTrial runs before any format check, so it is called even for conversions that are
            // rejected below; a result of 0 stops here with no conversion state changed.
            var trialAttempts = LicenseService.UseTrial();
            if (trialAttempts == 0)
            {
                StatusMessage = "The trial period has ended (10 attempts). Please activate the program.";
                App.ShowLicenseDialog();
                return;
            }

            IsConverting = true;
            ShowSuccess = false;
            ConversionProgress = 0;
            StatusMessage = "Converting...";

            try
            {
                var targetExt = SelectedFormat.ToLower();
                var outputDir = Path.GetDirectoryName(InputFilePath) ?? "";
                var baseName = Path.GetFileNameWithoutExtension(InputFilePath);
                var originalExt = Path.GetExtension(InputFilePath).TrimStart('.').ToLower();
                // "D:\media\Clip.MKV" with MP3 selected gives originalExt "mkv" and output
                // "D:\media\Clip_converted.mp3"; the copy and ffmpeg paths overwrite an existing
                // file of that name.
                OutputFilePath = Path.Combine(outputDir, baseName + "_converted." + targetExt);

                var isSourceAudio = IsAudioFile(originalExt);
                var isTargetAudio = IsAudioFile(targetExt);
                var isSourceVideo = IsVideoFile(originalExt);
                var isTargetVideo = IsVideoFile(targetExt);

                if (isSourceAudio && isTargetVideo)
                {
                    StatusMessage = "Cannot convert audio to video.";
                    IsConverting = false;
                    return;
                }

                // Checked after the audio-to-video rejection but before routing, so MP4 to MP4 is
                // a plain copy whatever the file holds.
                if (targetExt == originalExt)
                {
                    StatusMessage = "Source and target formats are the same. File copied.";
                    File.Copy(InputFilePath, OutputFilePath, true);
                    ShowSuccess = true;
                    ConversionProgress = 100;
                    IsConverting = false;
                    return;
                }

                // Video to MP3 or WAV decodes the audio stream through Media Foundation; video to
                // OGG goes to ffmpeg with -vn.
                if (isSourceVideo && isTargetAudio)
                {
                    await ConvertToAudioAsync(targetExt);
                    return;
                }

                // Video-to-video is encoded by the ffmpeg engine, which picks the codecs of the
                // target's container.
                if (isSourceVideo && isTargetVideo)
                {
                    // A non-zero ffmpeg exit throws here and lands in the catch below, whose
                    // message replaces "Converting...".
                    await ConvertWithEngineAsync();

                    // ffmpeg has reported success here; an empty output file still counts as failed.
                    if (File.Exists(OutputFilePath) && new FileInfo(OutputFilePath).Length > 0)
                    {
                        StatusMessage = $"Conversion complete! Saved as .{targetExt}";
                        ShowSuccess = true;
                        ConversionProgress = 100;
                    }
                    else
                    {
                        StatusMessage = "Conversion failed.";
                    }
                    return;
                }

                if (isSourceAudio && isTargetAudio)
                {
                    await ConvertToAudioAsync(targetExt);
                    return;
                }

                // No branch matches an unknown source extension.
                StatusMessage = "This file type cannot be converted.";
            }
            catch (Exception ex)
            {
                // Catches copy, decode and engine failures alike; the finally clears IsConverting
                // on every return, including the early returns inside the try.
                StatusMessage = "Error: " + ex.Message;
                ShowSuccess = false;
            }
            finally
            {
                IsConverting = false;
            }
        }

        /// <summary>
        /// Decodes InputFilePath with Media Foundation on a worker thread and writes
        /// OutputFilePath; OGG is encoded by the ffmpeg engine. Progress jumps straight to 100 with
        /// no intermediate values.
        /// </summary>
        private async Task ConvertToAudioAsync(string targetExt)
        {
            // NAudio has no Vorbis encoder, and ffmpeg reads the input itself.
            if (targetExt == "ogg") await ConvertWithEngineAsync("-vn", "-c:a", "libvorbis", "-b:a", "48k");
            else await Task.Run(() =>
            {
                using (var reader = new MediaFoundationReader(InputFilePath))
                {
                    // Passed unchanged to both writers, so the WAV output keeps whatever PCM
                    // format the reader decodes to.
                    var format = reader.WaveFormat;

                    switch (targetExt)
                    {
                        case "mp3":
                            // 64 is the LAME bitrate in kbps.
                            using (var writer = new LameMP3FileWriter(OutputFilePath, format, 64))
                            {
                                reader.CopyTo(writer);
                            }
                            break;
                        case "wav":
                            using (var writer = new WaveFileWriter(OutputFilePath, format))
                            {
                                reader.CopyTo(writer);
                            }
                            break;
                        // Any target other than mp3 or wav copies the input bytes unchanged; OGG
                        // never reaches here because it is handled above.
                        default:
                            File.Copy(InputFilePath, OutputFilePath, true);
                            break;
                    }

                    // This lambda runs on a pool thread, so the bound property is set through the
                    // UI dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ConversionProgress = 100;
                    });
                }
            });

            // Runs after the await for both the OGG and the NAudio path; a missing or zero-length
            // output is reported as failure even when nothing threw.
            if (File.Exists(OutputFilePath) && new FileInfo(OutputFilePath).Length > 0)
            {
                StatusMessage = $"Audio extraction complete! Saved as .{targetExt}";
                ShowSuccess = true;
                ConversionProgress = 100;
            }
            else
            {
                StatusMessage = "Conversion failed.";
            }
        }

        /// <summary>
        /// Converts InputFilePath to OutputFilePath with the ffmpeg engine, set up on first use.
        /// ffmpeg takes the codecs from the target's extension unless the arguments name them;
        /// its error is thrown when it fails.
        /// </summary>
        private async Task ConvertWithEngineAsync(params string[] arguments)
        {
            // Readiness is checked on every call; setup reports through ConversionProgress with
            // the value truncated, so 42.9 shows as 42, and progress can already be non-zero
            // before ffmpeg starts.
            if (!Helpers.EngineManager.IsEngineReady())
            {
                StatusMessage = "Setting up the conversion engine (one-time set up)...";
                await Helpers.EngineManager.EnsureEngineAsync(p => ConversionProgress = (int)p);
                StatusMessage = "Converting...";
            }

            // The OGG call becomes: -y -v error -i <input> -vn -c:a libvorbis -b:a 48k <output>;
            // -y overwrites the output and -v error limits ffmpeg's log to errors, so the
            // collected text holds only errors.
            var (exitCode, errors) = await Helpers.ProcessRunner.RunAsync(Helpers.EngineManager.FfmpegPath,
                new[] { "-y", "-v", "error", "-i", InputFilePath }.Concat(arguments).Append(OutputFilePath), _ => { });
            if (exitCode != 0)
            {
                throw new Exception(Helpers.ProcessRunner.LastError(errors));
            }
        }

        /// <summary>
        /// Expects a lowercase extension without the dot: "mp3" is true, ".mp3" and "MP3" are
        /// false, so callers trim and lowercase first.
        /// </summary>
        private static bool IsAudioFile(string ext)
        {
            return ext == "mp3" || ext == "wav" || ext == "ogg" || ext == "aac" || ext == "flac";
        }

        private static bool IsVideoFile(string ext)
        {
            return ext == "mp4" || ext == "mkv" || ext == "avi" || ext == "webm" || ext == "mov" || ext == "flv";
        }

        private void OpenFolder(object? p)
        {
            if (!string.IsNullOrEmpty(OutputFilePath) && File.Exists(OutputFilePath))
            {
                // "/select," opens Explorer with the output file highlighted; the quotes keep
                // paths with spaces whole.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + OutputFilePath + "\"");
            }
            else if (!string.IsNullOrEmpty(InputFilePath))
            {
                // Falls back to the input's folder when no output file exists yet.
                var dir = Path.GetDirectoryName(InputFilePath);
                if (Directory.Exists(dir))
                {
                    System.Diagnostics.Process.Start("explorer.exe", dir);
                }
            }
        }
    }
}
