/*
 * Each test gets a temporary work folder with ffmpeg-made media and a local TestServer. The media
 * are a 1-second clip with no subtitles and an .mkv with an embedded .srt track. The server offers
 * the clip, a page whose track points at talk.vtt, and that .vtt file. The tests then run the
 * tools against these through the real external programs. Dispose removes the server and the
 * folder.
 */
using System.Diagnostics;
using JaldeVik.ViewModels;
using Xunit;

namespace JaldeVik.Tests;

/// <summary>
/// Social Pro and the Subtitle Tool through Debian's yt-dlp and ffmpeg, the engine linked where the
/// program keeps it.
/// </summary>
public class MediaToolTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test builds its own folder and media.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("jaldevik-media-").FullName;
    private readonly TestServer _server = new();
    private readonly byte[] _clip;

    public MediaToolTests()
    {
        TestSupport.LinkEngine();
        File.WriteAllText(Path.Combine(_work, "hello.srt"), "1\n00:00:00,000 --> 00:00:01,000\nHello there\n");
        // The lavfi testsrc generator produces a short silent video with no subtitle stream, which
        // serves as the "No subtitles found" case.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=duration=1:size=64x64:rate=10", "-pix_fmt", "yuv420p", "clip.mp4");
        // The name contains a space so the file path must reach ffmpeg as a single argument. "-c:s
        // srt" stores hello.srt as the subtitle stream.
        Ffmpeg("-i", "clip.mp4", "-i", "hello.srt", "-c", "copy", "-c:s", "srt", "with subs.mkv");
        _clip = File.ReadAllBytes(Path.Combine(_work, "clip.mp4"));
        _server.Map("clip.mp4", "video/mp4", _clip)
            .Map("watch.html", "text/html", """
                <html><head><title>Talk</title></head><body>
                <video src="clip.mp4"><track kind="subtitles" src="talk.vtt" srclang="en" label="English"></video>
                </body></html>
                """)
            .Map("talk.vtt", "text/vtt", "WEBVTT\n\n00:00.000 --> 00:01.000\nHello from the web\n");
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_work, true);
    }

    private void Ffmpeg(params string[] arguments)
    {
        var psi = new ProcessStartInfo("ffmpeg") { WorkingDirectory = _work, RedirectStandardError = true };
        // -y lets ffmpeg overwrite files in the work folder, and "-loglevel error" limits output
        // to errors.
        foreach (var argument in new[] { "-y", "-loglevel", "error" }.Concat(arguments)) psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi)!;
        process.WaitForExit();
        // A failing ffmpeg fails the assertion here, which fails every test in the class.
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public async Task SocialProDownloadsIntoItsFolder()
    {
        var social = TestSupport.OpenTool<SocialMediaViewModel>("socialmedia");
        social.VideoUrl = _server.Url("clip.mp4");

        social.DownloadCommand.Execute(null);
        await TestSupport.Until(() => !social.IsDownloading);

        Assert.Equal("Successfully downloaded!", social.StatusMessage);
        // The file name comes from the link's last segment, and the comparison below checks the
        // saved bytes match the served clip exactly.
        Assert.Equal(Path.Combine(TestSupport.Downloads, "NortaLia Social", "clip.mp4"), social.SavePath);
        Assert.Equal(_clip, File.ReadAllBytes(social.SavePath));
        Assert.Equal(100, social.DownloadProgress);
        Assert.True(social.ShowDownloadSuccess);
    }

    [Fact]
    public async Task SocialProReportsYtDlpsError()
    {
        var social = TestSupport.OpenTool<SocialMediaViewModel>("socialmedia");
        social.VideoUrl = _server.Url("gone.mp4");

        social.DownloadCommand.Execute(null);
        await TestSupport.Until(() => !social.IsDownloading);

        Assert.StartsWith("Error: ", social.StatusMessage);
        // The server has no mapping for gone.mp4, so the 404 reported by yt-dlp must appear in the
        // status.
        Assert.Contains("404", social.StatusMessage);
        Assert.False(social.ShowDownloadSuccess);
    }

    [Fact]
    public async Task SubtitleToolExtractsAVideoFilesSubtitleBesideIt()
    {
        var subtitles = TestSupport.OpenTool<SubtitleViewModel>("subtitle");
        subtitles.Source = Path.Combine(_work, "with subs.mkv");

        subtitles.ExtractCommand.Execute(null);
        await TestSupport.Until(() => !subtitles.IsExtracting);

        Assert.Equal(Path.Combine(_work, "with subs.srt"), subtitles.OutputFilePath);
        Assert.Contains("Hello there", File.ReadAllText(subtitles.OutputFilePath));
        Assert.True(subtitles.ShowSuccess);

        // The same view model is run again. The second run has to clear the earlier success
        // itself.
        subtitles.Source = Path.Combine(_work, "clip.mp4");
        subtitles.ExtractCommand.Execute(null);
        await TestSupport.Until(() => !subtitles.IsExtracting);

        Assert.Equal("No subtitles found", subtitles.StatusMessage);
        Assert.False(subtitles.ShowSuccess);
    }

    [Fact]
    public async Task SubtitleToolFetchesALinksSubtitles()
    {
        var subtitles = TestSupport.OpenTool<SubtitleViewModel>("subtitle");
        subtitles.Source = _server.Url("watch.html");

        subtitles.ExtractCommand.Execute(null);
        await TestSupport.Until(() => !subtitles.IsExtracting);

        // The file name depends on the page title, so only the folder and extension are checked.
        Assert.Equal(Path.Combine(TestSupport.Downloads, "NortaLia Subtitles"), Path.GetDirectoryName(subtitles.OutputFilePath));
        Assert.EndsWith(".vtt", subtitles.OutputFilePath);
        Assert.Contains("Hello from the web", File.ReadAllText(subtitles.OutputFilePath));
    }
}
