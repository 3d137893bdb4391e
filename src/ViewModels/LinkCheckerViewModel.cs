/*
 * Each non-blank line of Urls, trimmed, is checked in turn. CheckLinkAsync prepares the address,
 * sends one GET through the shared client and turns the answer or the exception into a
 * LinkCheckResult, which is appended to Results. Checks run one after another, so the list grows
 * as each answer arrives, and the summary counts valid results once all are done.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using JaldeVik.Helpers;

namespace JaldeVik.ViewModels
{
    /// <summary>
    /// Checks each line of Urls with one GET, following redirects, and lists what came back.
    /// </summary>
    public class LinkCheckerViewModel : ViewModelBase
    {
        private string _urls = string.Empty;
        private bool _isChecking;
        private string _statusMessage = "Enter one link per line";
        private ObservableCollection<LinkCheckResult> _results = new();

        public string Urls
        {
            get => _urls;
            set => SetProperty(ref _urls, value);
        }

        public bool IsChecking
        {
            get => _isChecking;
            set => SetProperty(ref _isChecking, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public ObservableCollection<LinkCheckResult> Results
        {
            get => _results;
            set => SetProperty(ref _results, value);
        }

        private RelayCommand? _checkCommand;
        public RelayCommand CheckCommand => _checkCommand ??= new RelayCommand(async _ => await CheckAsync(), _ => !IsChecking && !string.IsNullOrWhiteSpace(Urls));

        private async Task CheckAsync()
        {
            IsChecking = true;
            Results.Clear();
            StatusMessage = "Checking links...";

            // Trimming after splitting on '\n' also removes the '\r' of Windows line ends.
            foreach (var line in Urls.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                Results.Add(await CheckLinkAsync(line));
            }

            int valid = Results.Count(r => r.IsValid);
            StatusMessage = $"Checked {Results.Count} links: {valid} valid, {Results.Count - valid} broken";
            IsChecking = false;
        }

        private static async Task<LinkCheckResult> CheckLinkAsync(string line)
        {
            var result = new LinkCheckResult { Url = line };
            var address = WebPage.PrepareUrl(line);
            if (string.IsNullOrEmpty(address))
            {
                result.Status = "Invalid URL";
                return result;
            }

            try
            {
                // ResponseHeadersRead completes once the headers arrive, so the body is not read;
                // disposing the response releases it.
                using var response = await WebPage.Client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead);
                result.Status = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                result.IsValid = response.IsSuccessStatusCode;
                // After redirects RequestMessage holds the final request, so an http link that
                // redirects to https counts as secure.
                result.IsSecure = response.RequestMessage?.RequestUri?.Scheme == Uri.UriSchemeHttps;
            }
            catch (Exception ex)
            {
                // Timeouts (30 seconds on the shared client), name lookup and connection failures
                // end here with IsValid still false.
                result.Status = $"Unreachable: {ex.Message}";
            }
            return result;
        }
    }

    /// <summary>
    /// One checked link: valid means a 2xx answer after redirects, secure an https final address.
    /// </summary>
    public class LinkCheckResult
    {
        public string Url { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public bool IsValid { get; set; }
        public bool IsSecure { get; set; }
    }
}
