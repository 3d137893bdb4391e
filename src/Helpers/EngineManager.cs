/*
 * Keeps a single ffmpeg.exe in a per-user local application data folder. IsEngineReady only checks
 * that the exe exists. EnsureEngineAsync fills it in three steps: it streams a zip archive to
 * disk, extracts the entry named ffmpeg.exe over any existing copy, and deletes the archive.
 * Progress reaches the caller's callback as a percentage from 0 to 100.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace JaldeVik.Helpers;

/// <summary>
/// The ffmpeg engine: fetched once from a Windows build archive into a per-user folder.
/// </summary>
public static class EngineManager
{
    private const string ArchiveUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    public static string FfmpegPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeVik", "Engine", "ffmpeg.exe");

    public static bool IsEngineReady() => File.Exists(FfmpegPath);

    /// <summary>
    /// Downloads the archive, reporting 0 to 100 while it arrives, and extracts ffmpeg.exe to
    /// FfmpegPath.
    /// </summary>
    public static async Task EnsureEngineAsync(Action<double> percent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FfmpegPath)!);
        // The archive sits beside the exe as ffmpeg.exe.zip until extraction has finished.
        var archivePath = FfmpegPath + ".zip";
        percent(0);

        using (var client = new HttpClient())
        using (var response = await client.GetAsync(ArchiveUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // Without a Content-Length the total is -1, so no intermediate percentages are
            // reported, only the 0 and the final 100.
            var total = response.Content.Headers.ContentLength ?? -1L;
            using var source = await response.Content.ReadAsStreamAsync();
            using var target = File.Create(archivePath);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                // With a 40,000,000-byte archive, 10,000,000 bytes received report 25.
                if (total > 0) percent(received * 100.0 / total);
            }
        }

        // The using block above has already closed the written archive, so it can be opened here
        // for reading.
        using (var archive = ZipFile.OpenRead(archivePath))
        {
            // First throws when no entry has that name, and the exception reaches the caller.
            var entry = archive.Entries.First(e => e.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase));
            entry.ExtractToFile(FfmpegPath, true);
        }
        File.Delete(archivePath);
        percent(100);
    }
}
