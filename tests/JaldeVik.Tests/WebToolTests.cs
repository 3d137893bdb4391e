using HtmlAgilityPack;
using JaldeVik.ViewModels;
using Xunit;

namespace JaldeVik.Tests;

/// <summary>
/// Link Checker, Link Scraper, Site Analyzer, Offline Saver and Image Bulk against pages served on
/// 127.0.0.1.
/// </summary>
public class WebToolTests : IDisposable
{
    /// <summary>
    /// Mixes a root-relative and a relative link to the same page, mailto, javascript, an external
    /// link with an encoded ampersand and an anchor without href, plus images, a script, an inline
    /// script, a stylesheet and an icon, so each tool's filtering can be checked against one page.
    /// </summary>
    private const string LinkPage = """
        <html><head><title>Links &amp; More</title><meta name="description" content="A page for tests">
        <link rel="stylesheet" href="site.css"><link rel="icon" href="favicon.ico">
        <script src="/js/app.js"></script><script>var inline = 1;</script></head>
        <body><a href="/about">About</a><a href="about">Again</a><a href="mailto:me@example.com">Mail</a>
        <a href="https://example.com/x?a=1&amp;b=2">Out</a><a href="javascript:void(0)">None</a><a>No href</a>
        <img src="img/a.png"><img src="https://cdn.example.com/b.jpg"></body></html>
        """;

    /// <summary>
    /// The bodies differ from each other, so a saved or downloaded file can be matched to the route
    /// it was served from.
    /// </summary>
    private static readonly byte[] Small = { 1, 2, 3 }, Large = { 4, 5, 6, 7 }, Css = "body{}"u8.ToArray();

    /// <summary>
    /// Neither gone.html nor img/missing.png is mapped, so both answer 404.
    /// </summary>
    private readonly TestServer _server = new TestServer()
        .Map("links.html", "text/html", LinkPage)
        .Map("gallery.html", "text/html", """
            <html><head><title>Gallery/Cats</title><link rel="stylesheet" href="css/site.css"></head>
            <body><img src="img/small.png" srcset="img/small.png 480w, img/large.png 960w, img/mid.png 720w" alt="Cat">
            <img src="img/missing.png" alt="Gone"><img src="img/small.png"></body></html>
            """)
        .Map("img/small.png", "image/png", Small)
        .Map("img/large.png", "image/png", Large)
        .Map("css/site.css", "text/css", Css);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task LinkCheckerReportsEachLink()
    {
        var checker = TestSupport.OpenTool<LinkCheckerViewModel>("linkchecker");
        // Four results are expected from five lines, so the blank entry is skipped; the port from
        // FreePort has had its listener stopped, so nothing answers there, and the space in the
        // last host makes it no valid URL.
        checker.Urls = string.Join("\r\n", _server.Url("links.html"), _server.Url("gone.html"), "",
            $"http://127.0.0.1:{TestSupport.FreePort()}/", "http://exa mple.com");

        checker.CheckCommand.Execute(null);
        await TestSupport.Until(() => !checker.IsChecking);

        // Only the part before the first colon is compared, so any detail the tool appends after
        // it does not matter.
        Assert.Equal(new[] { "200 OK", "404 Not Found", "Unreachable", "Invalid URL" },
            checker.Results.Select(r => r.Status.Split(':')[0]));
        Assert.Equal(new[] { true, false, false, false }, checker.Results.Select(r => r.IsValid));
        Assert.All(checker.Results, r => Assert.False(r.IsSecure));
        Assert.Equal("Checked 4 links: 1 valid, 3 broken", checker.StatusMessage);
    }

    [Fact]
    public async Task LinkScraperListsHttpLinksOnceInPageOrder()
    {
        var scraper = TestSupport.OpenTool<LinkExtractorViewModel>("extractor");
        scraper.Url = _server.Url("links.html");

        scraper.ExtractCommand.Execute(null);
        await TestSupport.Until(() => !scraper.IsExtracting);

        // Both about links resolve to one URL and appear once; the mailto, javascript and
        // href-less anchors are dropped, and &amp; is decoded in the kept query.
        Assert.Equal(new[] { _server.Url("about"), "https://example.com/x?a=1&b=2" }, scraper.Links);
        Assert.Equal("Found 2 links", scraper.StatusMessage);
    }

    [Fact]
    public async Task SiteAnalyzerReportsTheFiguresAndResources()
    {
        var analyzer = TestSupport.OpenTool<WebAnalyzerViewModel>("analyzer");
        analyzer.Url = _server.Url("links.html");

        analyzer.AnalyzeCommand.Execute(null);
        await TestSupport.Until(() => !analyzer.IsAnalyzing);

        Assert.Equal("Analysis completed", analyzer.StatusMessage);
        Assert.True(analyzer.ShowResults);
        Assert.Equal("Links & More", analyzer.PageTitle);
        Assert.Equal("A page for tests", analyzer.MetaDescription);
        Assert.Equal("0.5 KB", analyzer.PageSize);
        // Five links matches the anchors that carry an href, mailto and javascript included,
        // unlike the scraper's two.
        Assert.Equal((5, 2, 1, 1), (analyzer.LinkCount, analyzer.ImageCount, analyzer.ScriptCount, analyzer.StylesheetCount));
        // Relative sources are resolved against the page URL; the inline script and the icon link
        // are not listed.
        Assert.Equal(new[]
        {
            ("Image", _server.Url("img/a.png")), ("Image", "https://cdn.example.com/b.jpg"),
            ("Script", _server.Url("js/app.js")), ("Stylesheet", _server.Url("site.css"))
        }, analyzer.Resources.Select(r => (r.Type, r.Url)));
    }

    [Fact]
    public async Task AnAddressThatIsNotAUrlEndsInTheFormatError()
    {
        var scraper = TestSupport.OpenTool<LinkExtractorViewModel>("extractor");
        scraper.Url = "http://exa mple.com";

        scraper.ExtractCommand.Execute(null);
        await TestSupport.Until(() => !scraper.IsExtracting);

        Assert.Equal("Error: Invalid URL format.", scraper.StatusMessage);
    }

    [Fact]
    public async Task APageThatDoesNotLoadEndsInItsError()
    {
        var analyzer = TestSupport.OpenTool<WebAnalyzerViewModel>("analyzer");
        analyzer.Url = _server.Url("gone.html");

        analyzer.AnalyzeCommand.Execute(null);
        await TestSupport.Until(() => !analyzer.IsAnalyzing);

        Assert.StartsWith("Error: ", analyzer.StatusMessage);
        Assert.Contains("404", analyzer.StatusMessage);
        Assert.False(analyzer.ShowResults);
    }

    [Fact]
    public async Task OfflineSaverStoresThePageWithLocalCopies()
    {
        var saver = TestSupport.OpenTool<PageSaverViewModel>("saver");
        saver.Url = _server.Url("gallery.html");

        saver.SaveCommand.Execute(null);
        await TestSupport.Until(() => !saver.IsSaving);

        // The page references four resources, the stylesheet and three images; the one answering
        // 404 is the failure.
        Assert.Equal("Page saved (3 resources, 1 failed)", saver.StatusMessage);
        var folder = Path.Combine(TestSupport.Downloads, "NortaLia Pages");
        // The slash in the title Gallery/Cats becomes an underscore in the file name.
        Assert.Equal(Path.Combine(folder, "Gallery_Cats.html"), saver.SavePath);
        var page = new HtmlDocument();
        page.Load(saver.SavePath);
        var references = page.DocumentNode.SelectNodes("//img|//link")!
            .Select(n => n.GetAttributeValue(n.Name == "link" ? "href" : "src", "")).ToList();
        // The failed image keeps its absolute URL, and the second use of small.png is saved again
        // under a numbered name rather than sharing the first copy.
        Assert.Equal(new[] { "Gallery_Cats_files/site.css", "Gallery_Cats_files/small.png", _server.Url("img/missing.png"), "Gallery_Cats_files/small_1.png" }, references);
        Assert.Equal(Css, File.ReadAllBytes(Path.Combine(folder, references[0])));
        Assert.Equal(Small, File.ReadAllBytes(Path.Combine(folder, references[1])));
    }

    [Fact]
    public async Task ImageBulkTakesTheLargestSizeAndDownloadsUnderFreeNames()
    {
        var images = TestSupport.OpenTool<ImageDownloaderViewModel>("images");
        images.Url = _server.Url("gallery.html");

        images.ScanCommand.Execute(null);
        await TestSupport.Until(() => !images.IsBusy);

        Assert.Equal("Found 3 images", images.StatusMessage);
        // The srcset entry with the largest width, 960w, wins over the src; an image without alt
        // gets empty text.
        Assert.Equal(new[] { ("img/large.png", "Cat"), ("img/missing.png", "Gone"), ("img/small.png", "") },
            images.Images.Select(i => (i.Url.Replace(_server.BaseUrl, ""), i.Text)));
        Assert.All(images.Images, i => Assert.Equal("127.0.0.1", i.Domain));

        var folder = Path.Combine(TestSupport.Downloads, "NortaLia Images", "127.0.0.1");
        images.DownloadCommand.Execute(null);
        await TestSupport.Until(() => !images.IsBusy);

        // Progress reaches 100 even though the 404 image failed and was left with an empty path.
        Assert.Equal("Downloaded 2 of 3 images", images.StatusMessage);
        Assert.Equal(100, images.DownloadProgress);
        Assert.Equal(new[] { Path.Combine(folder, "large.png"), "", Path.Combine(folder, "small.png") }, images.Images.Select(i => i.LocalFilePath));
        Assert.Equal(Large, File.ReadAllBytes(images.Images[0].LocalFilePath));

        // Downloading again keeps the earlier file, so the new copy of large.png takes the next
        // free name.
        images.DownloadCommand.Execute(null);
        await TestSupport.Until(() => !images.IsBusy);
        Assert.Equal(Path.Combine(folder, "large_1.png"), images.Images[0].LocalFilePath);
    }
}
