/*
 * Each test opens a tool through TestSupport.OpenTool and drives it through its commands, then
 * checks lists and status text. The async tests start a command and poll TestSupport.Until until
 * the busy flag clears. Files are written under TestSupport.Downloads, and other tests write there
 * too.
 */
using JaldeVik.ViewModels;
using Xunit;

namespace JaldeVik.Tests;

/// <summary>
/// My Library over the temporary home's Downloads, the header analyzer against a served page, and
/// the multi downloader's list.
/// </summary>
public class LibraryAndHeaderTests
{
    /// <summary>
    /// Each file contains its own name and is back-dated by minutesAgo. Its place in the library
    /// therefore depends on that age, not on the order the files were created.
    /// </summary>
    private static string Put(string folder, string name, int minutesAgo)
    {
        var path = Path.Combine(TestSupport.Downloads, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, name);
        File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
        return path;
    }

    [Fact]
    public void LibraryListsTheToolsFilesNewestFirstAndDeletes()
    {
        // Other tests save into these folders too, so only this test's files are compared.
        var mine = new[] { Put("NortaLia YouTube", "lib-old.mp4", 300), Put("NortaLia Social", "lib-new.mp4", 200) };
        // This file is the newest, at 100 minutes, and its name contains "lib-". It still must not
        // appear, which shows the library skips a folder such as "Other App".
        Put("Other App", "lib-other.mp4", 100);

        var library = TestSupport.OpenTool<SavedVideosViewModel>("saved");
        // Newest first: the file from 200 minutes ago comes before the one from 300 minutes ago,
        // even though they sit in different tool folders.
        Assert.Equal(new[] { mine[1], mine[0] }, library.Files.Select(f => f.FullName).Where(p => p.Contains("lib-")));
        // The count covers the whole list, including files written by other tests.
        Assert.Equal($"{library.Files.Count} files in your library", library.StatusMessage);

        var added = Put("NortaLia YouTube", "lib-added.mp3", 250);
        library.RefreshCommand.Execute(null);
        // At 250 minutes, the added file falls between 200 and 300. Finding it in the middle shows
        // that Refresh re-reads the disk and sorts again.
        Assert.Equal(new[] { mine[1], added, mine[0] }, library.Files.Select(f => f.FullName).Where(p => p.Contains("lib-")));

        var count = library.Files.Count;
        // Delete takes the list item itself. It removes the file, drops the entry and updates the
        // count text.
        library.DeleteCommand.Execute(library.Files.Single(f => f.FullName == added));
        Assert.False(File.Exists(added));
        Assert.Equal(count - 1, library.Files.Count);
        Assert.DoesNotContain(library.Files, f => f.FullName == added);
        Assert.Equal($"{count - 1} files in your library", library.StatusMessage);
    }

    [Fact]
    public async Task HeaderAnalyzerReadsTheServedHeaders()
    {
        // The body "<p>hi</p>" is 9 bytes, which is where ContentLength "9" comes from. X-Extra is
        // a custom header used for the not-important case.
        using var server = new TestServer().Map("page.html", "text/html", "<p>hi</p>", new()
        {
            ["Server"] = "TestServer/1.0", ["Expires"] = "Thu, 01 Jan 2037 00:00:00 GMT",
            ["Last-Modified"] = "Mon, 01 Jan 2024 00:00:00 GMT", ["ETag"] = "\"abc\"", ["X-Extra"] = "1"
        });
        var headers = TestSupport.OpenTool<HttpHeaderAnalyzerViewModel>("headers");
        headers.Url = server.Url("page.html");

        headers.AnalyzeCommand.Execute(null);
        await TestSupport.Until(() => !headers.IsAnalyzing);

        Assert.Equal("HTTP headers analysis completed", headers.StatusMessage);
        // StatusCode joins the number and the reason, while StatusDescription holds the reason
        // alone.
        Assert.Equal(("200 OK", "OK"), (headers.StatusCode, headers.StatusDescription));
        Assert.Equal(("TestServer/1.0", "text/html", "9"), (headers.Server, headers.ContentType, headers.ContentLength));
        Assert.Equal(("Thu, 01 Jan 2037 00:00:00 GMT", "Mon, 01 Jan 2024 00:00:00 GMT", "\"abc\""), (headers.Expires, headers.LastModified, headers.Etag));
        Assert.Equal("Not specified", headers.Pragma);
        Assert.True(headers.Headers.Single(h => h.Name == "ETag").IsImportant);
        Assert.False(headers.Headers.Single(h => h.Name == "X-Extra").IsImportant);
    }

    [Fact]
    public async Task HeaderAnalyzerRefusesAnAddressThatIsNotAUrl()
    {
        var headers = TestSupport.OpenTool<HttpHeaderAnalyzerViewModel>("headers");
        // The space in the host makes this an invalid URL, and the test expects the analyzer's
        // invalid-format error with results kept hidden.
        headers.Url = "http://exa mple.com";

        headers.AnalyzeCommand.Execute(null);
        await TestSupport.Until(() => !headers.IsAnalyzing);

        Assert.Equal("Error: Invalid URL format.", headers.StatusMessage);
        Assert.False(headers.ShowResults);
    }

    [Fact]
    public void MultiDownloaderCountsAddedAndRemovedLinks()
    {
        var downloader = TestSupport.OpenTool<MultiDownloaderViewModel>("downloader");
        Assert.Equal("Ready to download", downloader.StatusMessage);

        // The link is passed as the command parameter, and the file name is taken from its last
        // path segment.
        downloader.AddDownloadCommand.Execute("https://files.example/a.zip");
        downloader.AddDownloadCommand.Execute("https://files.example/b.zip");
        Assert.Equal((2, 0, 0, "Completed 0/2"), (downloader.TotalDownloads, downloader.CompletedDownloads, downloader.FailedDownloads, downloader.StatusMessage));
        Assert.Equal(new[] { "a.zip", "b.zip" }, downloader.Downloads.Select(d => d.FileName));

        downloader.RemoveDownloadCommand.Execute(downloader.Downloads[0]);
        Assert.Equal((1, "Completed 0/1"), (downloader.TotalDownloads, downloader.StatusMessage));
        downloader.RemoveDownloadCommand.Execute(downloader.Downloads[0]);
        // Removing the last entry brings back the idle status instead of "Completed 0/0".
        Assert.Equal((0, "Ready to download"), (downloader.TotalDownloads, downloader.StatusMessage));
    }
}
