// Stand-in for BestHTTP: HTTPRequest / HTTPResponse over real HTTP (HttpClient). The reply is
// delivered on the frame loop, as BestHTTP does; a failed connection gives State Error (or a
// timeout state) and a null response. "*.example" hosts go to the server stand-in (HostMap).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravotix.Stubs;
using UnityEngine;

namespace BestHTTP
{
    public enum HTTPMethods { Get, Head, Post, Put, Delete, Patch }
    public enum HTTPRequestStates { Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }
    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

    public class HTTPRequest
    {
        static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly OnRequestFinishedDelegate callback;

        public Uri Uri { get; }
        public HTTPMethods MethodType { get; }
        public byte[] RawData { get; set; }
        public object Tag { get; set; }
        public HTTPRequestStates State { get; private set; }
        public Exception Exception { get; private set; }
        /// <summary>
        /// DisableCache has no effect in this stub, which never caches. BestHTTP's own response
        /// cache honours the flag.
        /// </summary>
        public bool DisableCache { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// ConnectTimeout is stored but never applied here, so no request ends in
        /// ConnectionTimedOut. BestHTTP enforces it as a separate limit on connecting.
        /// </summary>
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);
        public HTTPResponse Response { get; private set; }

        public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback) : this(uri, HTTPMethods.Get, callback) { }
        public HTTPRequest(Uri uri, HTTPMethods method, OnRequestFinishedDelegate callback)
        {
            Uri = uri;
            MethodType = method;
            this.callback = callback;
        }

        public void AddHeader(string name, string value) { headers.Add(new KeyValuePair<string, string>(name, value)); }
        public string GetFirstHeaderValue(string name)
        {
            foreach (var h in headers) if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
            return null;
        }

        /// Sends (again, for a request already sent) on a worker thread.
        public HTTPRequest Send()
        {
            State = HTTPRequestStates.Processing;
            Interlocked.Increment(ref EngineHost.HttpPending);
            int run = EngineHost.Run;
            string url = HostMap.Map(Uri.ToString(), out string originalHost);
            Task.Run(() => Send(run, url, originalHost));
            return this;
        }

        async Task Send(int run, string url, string originalHost)
        {
            HTTPResponse response = null;
            HTTPRequestStates state;
            Exception error = null;
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), url);
                if (originalHost != null) msg.Headers.TryAddWithoutValidation(HostMap.OriginalHostHeader, originalHost);
                string contentType = null;
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                    else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                if (RawData != null)
                {
                    msg.Content = new ByteArrayContent(RawData);
                    if (contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                using (var cts = new CancellationTokenSource(Timeout))
                using (HttpResponseMessage r = await client.SendAsync(msg, cts.Token))
                {
                    byte[] data = await r.Content.ReadAsByteArrayAsync();
                    response = new HTTPResponse((int)r.StatusCode, r.ReasonPhrase, data);
                }
                state = HTTPRequestStates.Finished;
            }
            catch (TaskCanceledException e) { state = HTTPRequestStates.TimedOut; error = e; }
            catch (Exception e) { state = HTTPRequestStates.Error; error = e; }
            EngineHost.Post(() =>
            {
                // A reply that arrives after the host has reset is dropped without calling back,
                // which BestHTTP itself does not do.
                if (run != EngineHost.Run) return;
                Interlocked.Decrement(ref EngineHost.HttpPending);
                State = state;
                Exception = error;
                Response = response;
                callback?.Invoke(this, response);
            });
        }
    }

    public class HTTPResponse
    {
        public int StatusCode { get; }
        public string Message { get; }
        public byte[] Data { get; }
        public bool IsSuccess { get { return StatusCode >= 200 && StatusCode < 300; } }
        public string DataAsText { get { return Data == null ? null : Encoding.UTF8.GetString(Data); } }

        public HTTPResponse(int statusCode, string message, byte[] data)
        {
            StatusCode = statusCode;
            Message = message;
            Data = data;
        }
        public override string ToString() { return "HTTPResponse " + StatusCode + " " + Message; }
    }
}
