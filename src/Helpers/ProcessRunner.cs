using System.Diagnostics;
using System.IO;
using System.Text;

namespace JaldeVik.Helpers
{
    /// <summary>
    /// Runs yt-dlp or ffmpeg without a window. Output lines are handed over on the caller's
    /// context, so they may set bound properties.
    /// </summary>
    public static class ProcessRunner
    {
        /// <summary>
        /// A program name without a folder is found beside the exe or on PATH. Returns the exit
        /// code and everything written to standard error.
        /// </summary>
        public static async Task<(int ExitCode, string Errors)> RunAsync(string fileName, IEnumerable<string> arguments, Action<string> outputLine)
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var argument in arguments) psi.ArgumentList.Add(argument);

            using var process = Process.Start(psi)!;
            var errors = process.StandardError.ReadToEndAsync();
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                outputLine(line);
            }
            await process.WaitForExitAsync();
            return (process.ExitCode, await errors);
        }

        /// <summary>
        /// Opens Explorer with the saved file selected; does nothing when the file is missing, so
        /// Explorer is not asked to select it.
        /// </summary>
        public static void SelectInExplorer(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
        }

        /// <summary>
        /// The last "ERROR:" line yt-dlp wrote, without its prefix, else its last line.
        /// </summary>
        public static string LastError(string errors)
        {
            var lines = errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var error = lines.LastOrDefault(l => l.StartsWith("ERROR:")) ?? lines.LastOrDefault() ?? "yt-dlp failed.";
            return error.StartsWith("ERROR:") ? error["ERROR:".Length..].Trim() : error;
        }
    }
}
