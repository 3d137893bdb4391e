using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using JaldeVik.ViewModels;
using Xunit;

// The tests share one temporary home and the trial count kept in it, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeVik.Tests;

public static class TestSupport
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "jaldevik-home-" + Guid.NewGuid().ToString("N"));
    public static string Downloads => Path.Combine(Home, "Downloads");

    /// <summary>
    /// Points HOME at a fresh folder before any app class runs, so the app's folders
    /// (ApplicationData, LocalApplicationData, Downloads) all lie inside it.
    /// </summary>
    [ModuleInitializer]
    public static void UseTemporaryHome()
    {
        foreach (var folder in new[] { ".config", ".local/share", "Downloads" })
            Directory.CreateDirectory(Path.Combine(Home, folder));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    /// <summary>
    /// Starts the program's main view model and selects a tool as the sidebar does.
    /// </summary>
    public static T OpenTool<T>(string id)
    {
        var main = new MainViewModel();
        main.SelectedTool = main.Tools.Single(t => t.Id == id);
        return (T)main.CurrentViewModel;
    }

    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The command did not finish.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Places Debian's ffmpeg where the program keeps its engine.
    /// </summary>
    public static void LinkEngine()
    {
        var path = Helpers.EngineManager.FfmpegPath;
        if (File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.CreateSymbolicLink(path, "/usr/bin/ffmpeg");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Serves fixed answers on 127.0.0.1; any other path answers 404.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (string Type, byte[] Body, Dictionary<string, string> Headers)> _routes = new();

    public string BaseUrl { get; }

    public TestServer()
    {
        BaseUrl = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url(string path) => BaseUrl + path;

    public TestServer Map(string path, string type, string body, Dictionary<string, string>? headers = null) =>
        Map(path, type, Encoding.UTF8.GetBytes(body), headers);

    public TestServer Map(string path, string type, byte[] body, Dictionary<string, string>? headers = null)
    {
        _routes["/" + path] = (type, body, headers ?? new());
        return this;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var response = context.Response;
            if (_routes.TryGetValue(context.Request.Url!.AbsolutePath, out var route))
            {
                response.ContentType = route.Type;
                foreach (var header in route.Headers) response.AddHeader(header.Key, header.Value);
                response.ContentLength64 = route.Body.Length;
                if (context.Request.HttpMethod != "HEAD") await response.OutputStream.WriteAsync(route.Body);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
