/*
 * Fetches a URL with one GET and shows what came back: the status line, every response and content
 * header in one list, and fixed fields for common headers. AnalyzeCommand runs
 * AnalyzeHeadersAsync, which clears the old results, normalizes the URL through WebPage.PrepareUrl
 * and gets the response, then fills Headers and the fields through ExtractHeaders and
 * ExtractCommonHeaders. IsAnalyzing blocks a second run while one is in flight, and ShowResults
 * gates copying. HttpHeader is the list row; its IsImportant flag comes from a fixed name list and
 * orders the copied text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace JaldeVik.ViewModels
{
    public class HttpHeaderAnalyzerViewModel : ViewModelBase
    {
        private string _url = string.Empty;
        private bool _showResults;
        private string _statusMessage = "Enter a URL to analyze HTTP headers";
        /// <summary>
        /// Cleared and refilled in place rather than replaced, so bindings keep the same
        /// collection.
        /// </summary>
        private ObservableCollection<HttpHeader> _headers = new();
        private string _statusCode = string.Empty;
        private string _statusDescription = string.Empty;
        private string _server = string.Empty;
        private string _contentType = string.Empty;
        private string _contentLength = string.Empty;
        private string _connection = string.Empty;
        private string _cacheControl = string.Empty;
        private string _pragma = string.Empty;
        private string _expires = string.Empty;
        private string _lastModified = string.Empty;
        private string _etag = string.Empty;
        private string _requestUrl = string.Empty;

        private bool _isAnalyzing;

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public bool ShowResults
        {
            get => _showResults;
            set => SetProperty(ref _showResults, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public ObservableCollection<HttpHeader> Headers
        {
            get => _headers;
            set => SetProperty(ref _headers, value);
        }

        public string StatusCode
        {
            get => _statusCode;
            set => SetProperty(ref _statusCode, value);
        }

        public string StatusDescription
        {
            get => _statusDescription;
            set => SetProperty(ref _statusDescription, value);
        }

        public string Server
        {
            get => _server;
            set => SetProperty(ref _server, value);
        }

        public string ContentType
        {
            get => _contentType;
            set => SetProperty(ref _contentType, value);
        }

        public string ContentLength
        {
            get => _contentLength;
            set => SetProperty(ref _contentLength, value);
        }

        public string Connection
        {
            get => _connection;
            set => SetProperty(ref _connection, value);
        }

        public string CacheControl
        {
            get => _cacheControl;
            set => SetProperty(ref _cacheControl, value);
        }

        public string Pragma
        {
            get => _pragma;
            set => SetProperty(ref _pragma, value);
        }

        public string Expires
        {
            get => _expires;
            set => SetProperty(ref _expires, value);
        }

        public string LastModified
        {
            get => _lastModified;
            set => SetProperty(ref _lastModified, value);
        }

        public string Etag
        {
            get => _etag;
            set => SetProperty(ref _etag, value);
        }

        public string RequestUrl
        {
            get => _requestUrl;
            set => SetProperty(ref _requestUrl, value);
        }

        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set => SetProperty(ref _isAnalyzing, value);
        }

        public HttpHeaderAnalyzerViewModel()
        {
        }

        private RelayCommand? _analyzeCommand;
        public RelayCommand AnalyzeCommand => _analyzeCommand ??= new RelayCommand(AnalyzeHeadersAsync, _ => !IsAnalyzing && !string.IsNullOrEmpty(Url));

        private RelayCommand? _clearCommand;
        public RelayCommand ClearCommand => _clearCommand ??= new RelayCommand(ClearResults);

        private RelayCommand? _copyHeadersCommand;
        public RelayCommand CopyHeadersCommand => _copyHeadersCommand ??= new RelayCommand(CopyHeadersToClipboard, _ => ShowResults);

        /// <summary>
        /// Any failure inside the try ends up in StatusMessage; ShowResults turns true only after
        /// extraction, so a failed run leaves the results hidden and the fields blank.
        /// </summary>
        private async void AnalyzeHeadersAsync(object? parameter)
        {
            if (string.IsNullOrEmpty(Url)) return;

            IsAnalyzing = true;
            ShowResults = false;
            StatusMessage = "Analyzing HTTP headers...";
            ClearHeaderFields();

            try
            {
                var requestUrl = Helpers.WebPage.PrepareUrl(Url);
                // An empty result from PrepareUrl is turned into an exception so it takes the same
                // catch path as network errors.
                if (string.IsNullOrEmpty(requestUrl))
                {
                    throw new Exception("Invalid URL format.");
                }

                // GetAsync returns non-success codes such as 404 as a normal response, so their
                // headers are shown too; network errors and the 30-second timeout throw instead.
                var response = await GetHttpResponseAsync(requestUrl);
                if (response == null)
                {
                    throw new Exception("Failed to get HTTP response.");
                }

                RequestUrl = requestUrl;
                ExtractHeaders(response);
                ShowResults = true;
                StatusMessage = "HTTP headers analysis completed";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsAnalyzing = false;
            }
        }

        /// <summary>
        /// A new client is created and disposed for each analysis, with the timeout and User-Agent
        /// set on it before the request.
        /// </summary>
        private async Task<HttpResponseMessage?> GetHttpResponseAsync(string url)
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("JaldeVik HeaderAnalyzer/1.0");
            return await client.GetAsync(url);
        }

        private void ExtractHeaders(HttpResponseMessage response)
        {
            // A 404 gives "404 NotFound" from the enum name, while StatusDescription holds the
            // server's reason phrase, such as "Not Found".
            StatusCode = $"{(int)response.StatusCode} {response.StatusCode}";
            StatusDescription = response.ReasonPhrase ?? string.Empty;

            Headers.Clear();
            // Response headers are listed before content headers, and a header with several values
            // becomes one row joined with ", ".
            foreach (var header in response.Headers)
            {
                Headers.Add(new HttpHeader
                {
                    Name = header.Key,
                    Value = string.Join(", ", header.Value),
                    IsImportant = IsImportantHeader(header.Key)
                });
            }

            foreach (var header in response.Content.Headers)
            {
                Headers.Add(new HttpHeader
                {
                    Name = header.Key,
                    Value = string.Join(", ", header.Value),
                    IsImportant = IsImportantHeader(header.Key)
                });
            }

            ExtractCommonHeaders(response);
        }

        private void ExtractCommonHeaders(HttpResponseMessage response)
        {
            // Each name is looked up in the collection HttpClient files it under; after a run a
            // blank field means cleared, while "Not specified" means the header was absent.
            Server = GetHeaderValue(response.Headers, "Server");
            ContentType = GetHeaderValue(response.Content.Headers, "Content-Type");
            ContentLength = GetHeaderValue(response.Content.Headers, "Content-Length");
            Connection = GetHeaderValue(response.Headers, "Connection");
            CacheControl = GetHeaderValue(response.Headers, "Cache-Control");
            Pragma = GetHeaderValue(response.Headers, "Pragma");
            Expires = GetHeaderValue(response.Content.Headers, "Expires");
            LastModified = GetHeaderValue(response.Content.Headers, "Last-Modified");
            Etag = GetHeaderValue(response.Headers, "ETag");
        }

        private string GetHeaderValue(System.Net.Http.Headers.HttpHeaders headers, string headerName)
        {
            if (headers.TryGetValues(headerName, out var values))
            {
                return string.Join(", ", values);
            }
            return "Not specified";
        }

        private bool IsImportantHeader(string headerName)
        {
            var importantHeaders = new[] {
                "Server", "Content-Type", "Content-Length", "Connection",
                "Cache-Control", "Pragma", "Expires", "Last-Modified", "ETag",
                "Set-Cookie", "Location", "WWW-Authenticate", "Allow",
                "Content-Encoding", "Transfer-Encoding"
            };
            // The comparison ignores case, so "content-type" counts as important too.
            return importantHeaders.Contains(headerName, StringComparer.OrdinalIgnoreCase);
        }

        private void ClearHeaderFields()
        {
            // Runs at the start of each analysis, so a failed run shows no values from the
            // previous one.
            StatusCode = string.Empty;
            StatusDescription = string.Empty;
            Server = string.Empty;
            ContentType = string.Empty;
            ContentLength = string.Empty;
            Connection = string.Empty;
            CacheControl = string.Empty;
            Pragma = string.Empty;
            Expires = string.Empty;
            LastModified = string.Empty;
            Etag = string.Empty;
            RequestUrl = string.Empty;
            Headers.Clear();
        }

        private void ClearResults(object? parameter)
        {
            Url = string.Empty;
            ShowResults = false;
            StatusMessage = "Enter a URL to analyze HTTP headers";
            ClearHeaderFields();
        }

        private void CopyHeadersToClipboard(object? parameter)
        {
            try
            {
                var headersText = $"URL: {RequestUrl}\r\n" +
                                $"Status: {StatusCode} {StatusDescription}\r\n\r\n";

                // OrderBy is stable, so important headers come first and both groups keep their
                // received order; a typical text starts "URL: …", then "Status: 200 OK OK", a
                // blank line and one "Name: Value" line per header.
                foreach (var header in Headers.OrderBy(h => h.IsImportant ? 0 : 1))
                {
                    headersText += $"{header.Name}: {header.Value}\r\n";
                }

                // Clipboard errors are caught below and reported in StatusMessage.
                Clipboard.SetText(headersText);
                StatusMessage = "HTTP headers copied to clipboard";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error copying headers: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Raises PropertyChanged on every set, even when the value is unchanged.
    /// </summary>
    public class HttpHeader : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The null-forgiving starting values are replaced by the object initializer in
        /// ExtractHeaders.
        /// </summary>
        private string _name = null!;
        private string _value = null!;
        private bool _isImportant;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string Value
        {
            get => _value;
            set { _value = value; OnPropertyChanged(nameof(Value)); }
        }

        public bool IsImportant
        {
            get => _isImportant;
            set { _isImportant = value; OnPropertyChanged(nameof(IsImportant)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
