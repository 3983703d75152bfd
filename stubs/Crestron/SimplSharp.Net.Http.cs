// Stand-in for the processor's HTTP client (Crestron.SimplSharp.Net.Http), over System.Net.Http.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp.Net
{
    /// <summary>
    /// Stand-in only: sends the requests of the processor's HTTP clients. The setting CRESTRON_HOSTS
    /// ("host=http://127.0.0.1:port,...") points a host that a driver names in its code at this machine; an entry
    /// "host:port=..." points only that port of the host (a port the code names).
    /// </summary>
    internal static class WebDispatcher
    {
        static readonly System.Net.Http.HttpClient Client = new System.Net.Http.HttpClient(new HttpClientHandler { UseCookies = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        internal static string Redirect(string url)
        {
            var uri = new Uri(url);
            string hosts = Environment.GetEnvironmentVariable("CRESTRON_HOSTS") ?? string.Empty;
            foreach (string entry in hosts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && (string.Equals(pair[0].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(pair[0].Trim(), uri.Authority, StringComparison.OrdinalIgnoreCase)))
                    return pair[1].Trim().TrimEnd('/') + uri.PathAndQuery;
            }
            return url;
        }

        /// <summary>Sends one request and answers its status code and body; a timeout of 0 waits as long as it takes.</summary>
        internal static KeyValuePair<int, string> Send(string method, string url, IEnumerable<KeyValuePair<string, string>> headers,
            string content, int timeoutSeconds)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Redirect(url));
            string contentType = null;
            foreach (var header in headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = header.Value;
                else request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (content != null)
            {
                request.Content = new StringContent(content, Encoding.UTF8);
                if (contentType != null) request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
            }
            using (var cancel = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
            using (HttpResponseMessage response = Client.Send(request, cancel.Token))
            using (var reader = new System.IO.StreamReader(response.Content.ReadAsStream(cancel.Token)))
                return new KeyValuePair<int, string>((int)response.StatusCode, reader.ReadToEnd());
        }
    }
}

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType { Get, Post, Put }

    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class HttpHeaders
    {
        internal readonly List<HttpHeader> All = new List<HttpHeader>();

        public void AddHeader(HttpHeader header) { All.Add(header); }
    }

    public class UrlParser
    {
        readonly string url;

        public UrlParser(string url) { this.url = url; }

        public override string ToString() { return url; }
    }

    public class HttpClientRequest
    {
        public HttpClientRequest()
        {
            Header = new HttpHeaders();
        }

        public HttpHeaders Header { get; private set; }
        public UrlParser Url { get; set; }
        public RequestType RequestType { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpClientResponse
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
    }

    public enum HTTP_CALLBACK_ERROR { COMPLETED, UNKNOWN_ERROR }

    public class HttpClient : IDisposable
    {
        /// <summary>In seconds; it counts only while TimeoutEnabled is set.</summary>
        public int Timeout { get; set; }
        public bool TimeoutEnabled { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string UserAgent { get; set; }

        /// <summary>
        /// Sends the request and answers the device's reply. A client without UserName and Password answers the reply
        /// whatever its status: the caller sets its own Authorization header, if any, and reads Code. A client given
        /// UserName or Password does the authentication itself (it sends them as Basic credentials) and raises
        /// HttpException carrying the reply when the status is 400 or more. A failed connection is an ordinary exception.
        /// </summary>
        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            var headers = request.Header.All.Select(h => new KeyValuePair<string, string>(h.Name, h.Value)).ToList();
            bool credentials = UserName != null || Password != null;
            if (credentials)
                headers.Add(new KeyValuePair<string, string>("Authorization", "Basic " +
                    Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(UserName + ":" + Password))));
            if (UserAgent != null) headers.Add(new KeyValuePair<string, string>("User-Agent", UserAgent));
            var reply = WebDispatcher.Send(request.RequestType.ToString().ToUpperInvariant(), request.Url.ToString(), headers,
                request.RequestType == RequestType.Get ? null : request.ContentString ?? string.Empty, TimeoutEnabled ? Timeout : 0);
            var response = new HttpClientResponse { Code = reply.Key, ContentString = reply.Value };
            if (credentials && response.Code >= 400)
                throw new HttpException("The server answered status " + response.Code, response);
            return response;
        }

        readonly object dispatching = new object();
        System.Threading.Tasks.Task dispatched = System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Sends the request on another thread and hands the reply to the callback; one client's requests go one at
        /// a time, in order. Where no reply comes, the callback gets none and an error.
        /// </summary>
        public void DispatchAsync(HttpClientRequest request, Action<HttpClientResponse, HTTP_CALLBACK_ERROR> callback)
        {
            lock (dispatching)
                dispatched = dispatched.ContinueWith(_ =>
                {
                    HttpClientResponse response = null;
                    try { response = Dispatch(request); }
                    catch (Exception) { }
                    try { callback(response, response == null ? HTTP_CALLBACK_ERROR.UNKNOWN_ERROR : HTTP_CALLBACK_ERROR.COMPLETED); }
                    catch (Exception e) { ErrorLog.Error("HTTP callback failed: {0}", e); }
                }, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>Sends a GET and answers the reply's body, whatever its status. A failed connection is an ordinary exception.</summary>
        public string Get(string url)
        {
            return WebDispatcher.Send("GET", url, new KeyValuePair<string, string>[0], null, TimeoutEnabled ? Timeout : 0).Value;
        }

        public void Dispose() { }
    }

    /// <summary>An error status from a client that does the authentication itself; it carries the reply.</summary>
    public class HttpException : Exception
    {
        internal HttpException(string message, HttpClientResponse response) : base(message)
        {
            Response = response;
        }

        public HttpClientResponse Response { get; private set; }
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string text) { return System.Net.WebUtility.UrlEncode(text); }
    }
}
