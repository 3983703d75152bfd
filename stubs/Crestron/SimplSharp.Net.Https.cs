// Stand-in for the processor's HTTPS client (Crestron.SimplSharp.Net.Https), sent through the same dispatcher as the
// HTTP one (so CRESTRON_HOSTS points a cloud host at this machine).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Crestron.SimplSharp.Net.Https
{
    // The HTTPS client's own request type: files that use it import Net.Https and not Net.Http.
    public enum RequestType { Get, Post }

    public class HttpsHeaders
    {
        internal readonly Dictionary<string, string> All = new Dictionary<string, string>();

        public void SetHeaderValue(string name, string value) { All[name] = value; }
    }

    public class HttpsClientRequest
    {
        public HttpsClientRequest()
        {
            Header = new HttpsHeaders();
        }

        public HttpsHeaders Header { get; private set; }
        public Crestron.SimplSharp.Net.Http.UrlParser Url { get; set; }
        public RequestType RequestType { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpsClientResponse
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
    }

    public class HttpsException : Exception
    {
        public HttpsException(string message, Exception inner) : base(message, inner) { }
    }

    public class HttpsClient : IDisposable
    {
        /// <summary>Sent as Basic credentials with an empty password.</summary>
        public string UserName { get; set; }
        /// <summary>In seconds; it counts only while TimeoutEnabled is set.</summary>
        public int Timeout { get; set; }
        public bool TimeoutEnabled { get; set; }

        /// <summary>Sends the request and answers the server's reply, whatever its status; a failed request throws HttpsException.</summary>
        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            var headers = new Dictionary<string, string>(request.Header.All);
            if (UserName != null) headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":"));
            try
            {
                var reply = WebDispatcher.Send(request.RequestType.ToString().ToUpperInvariant(), request.Url.ToString(), headers,
                    request.RequestType == RequestType.Get ? null : request.ContentString ?? string.Empty, TimeoutEnabled ? Timeout : 0);
                return new HttpsClientResponse { Code = reply.Key, ContentString = reply.Value };
            }
            catch (HttpRequestException e) { throw new HttpsException(e.Message, e); }
            catch (OperationCanceledException e) { throw new HttpsException("The request timed out.", e); }
        }

        public void Dispose() { }
    }
}
