/*
 * Tests for the main window: tool switching through MainViewModel, the sidebar toggle, spending
 * the trial through LicenseService, and a failing YouTube analysis.
 */
using JaldeVik.Services;
using JaldeVik.ViewModels;
using Xunit;

namespace JaldeVik.Tests;

public class MainWindowTests
{
    [Fact]
    public void SelectingToolsSwapsTheirViewModelsAndKeepsEachOne()
    {
        var main = new MainViewModel();
        var first = Assert.IsType<YouTubeDownloaderViewModel>(main.CurrentViewModel);

        main.SelectToolCommand.Execute(main.Tools.Single(t => t.Id == "analyzer"));
        Assert.IsType<WebAnalyzerViewModel>(main.CurrentViewModel);
        main.SelectToolCommand.Execute(main.Tools.Single(t => t.Id == "headers"));
        Assert.IsType<HttpHeaderAnalyzerViewModel>(main.CurrentViewModel);

        // Setting SelectedTool directly switches tools as well. Assert.Same shows the first view
        // model is reused, not created again.
        main.SelectedTool = main.Tools[0];
        Assert.Same(first, main.CurrentViewModel);

        main.ToggleSidebarCommand.Execute(null);
        Assert.False(main.IsSidebarVisible);
        main.ToggleSidebarCommand.Execute(null);
        Assert.True(main.IsSidebarVisible);
    }

    [Fact]
    public void TrialSpendsEachUseAndStopsAtZero()
    {
        var main = new MainViewModel();
        Assert.Equal("TRIAL MODE - 10 / 10 USES", main.TrialStatusText);

        // UseTrial returns the count before spending a use. It returns 10 here, and the text then
        // shows 9.
        Assert.Equal(10, LicenseService.UseTrial());
        Assert.Equal("TRIAL MODE - 9 / 10 USES", main.TrialStatusText);
        for (int i = 9; i >= 1; i--) Assert.Equal(i, LicenseService.UseTrial());

        // With nothing left, UseTrial returns 0 and the count stays at 0 instead of going
        // negative.
        Assert.Equal(0, LicenseService.UseTrial());
        Assert.Equal(0, LicenseService.GetRemainingTrialUses());
        Assert.Equal("TRIAL MODE - 0 / 10 USES", main.TrialStatusText);
        Assert.True(main.IsTrialVisible);
        Assert.False(LicenseService.IsActivated());
    }

    [Fact]
    public async Task YouTubeAnalyzeOfAnAddressThatIsNotYouTubeFails()
    {
        var youtube = TestSupport.OpenTool<YouTubeDownloaderViewModel>("youtube");
        youtube.VideoUrl = "https://example.com/not-a-video";

        youtube.AnalyzeCommand.Execute(null);

        // The test waits on the status prefix, then confirms the failure left nothing downloading
        // or displayed.
        await TestSupport.Until(() => youtube.StatusMessage.StartsWith("Analysis failed: "));
        Assert.False(youtube.IsDownloading);
        Assert.False(youtube.ShowVideoInfo);
    }
}
