// Stand-in for Unity's UnityEngine.Networking web requests: UnityWebRequest makes the real HTTP call with
// System.Net.Http on a background task, and a coroutine that yields on SendWebRequest() resumes when it is done.
// Before a request is sent, the environment variable UNITY_URL_MAP ("fromPrefix=toPrefix;...") rewrites the first
// matching URL prefix. Only loopback addresses are reached: a request to any other host fails as a connection
// error without being sent.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }

        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }

        public string text => data == null ? "" : Encoding.UTF8.GetString(data);

        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;

        public UnityWebRequest webRequest { get; }

        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, UseProxy = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _cancel;
        private volatile bool _done;
        private bool _aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }

        public string method { get; set; }

        /// <summary>Seconds before the request is given up; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public bool isDone => _done;

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_cancel != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _cancel = new CancellationTokenSource();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var target = MapUrl(url);
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || !uri.IsLoopback)
            {
                error = "Cannot resolve destination host";
                result = Result.ConnectionError;
                _done = true;
                return new UnityWebRequestAsyncOperation(this);
            }
            var message = BuildMessage(target);
            var token = _cancel.Token;
            Task.Run(() => Run(message, token));
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>Applies the first UNITY_URL_MAP entry whose prefix the URL starts with.</summary>
        internal static string MapUrl(string url)
        {
            var map = Environment.GetEnvironmentVariable("UNITY_URL_MAP");
            if (string.IsNullOrEmpty(map) || url == null) return url;
            foreach (var pair in map.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                var from = pair.Substring(0, eq);
                if (url.StartsWith(from, StringComparison.Ordinal)) return pair.Substring(eq + 1) + url.Substring(from.Length);
            }
            return url;
        }

        private HttpRequestMessage BuildMessage(string target)
        {
            var message = new HttpRequestMessage(new HttpMethod(method), target);
            if (uploadHandler?.data != null) message.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var header in _headers)
            {
                if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        private async Task Run(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using var response = await Client.SendAsync(message, token).ConfigureAwait(false);
                var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.data = body;
                if ((int)response.StatusCode >= 400)
                {
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                error = _aborted ? "Request aborted" : "Request timeout";
                result = Result.ConnectionError;
            }
            catch (HttpRequestException e)
            {
                error = e.InnerException is System.Net.Sockets.SocketException s && s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
                result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
            finally
            {
                message.Dispose();
                _done = true;
            }
        }

        /// <summary>Stops a request in flight; it finishes as a connection error "Request aborted".</summary>
        public void Abort()
        {
            if (_cancel == null || _done) return;
            _aborted = true;
            try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }

        /// <summary>Form escaping as Unity does it: a space becomes '+', other reserved characters %XX of their UTF-8 bytes.</summary>
        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);
    }
}
