// Stand-in for UnityEngine.Networking's texture download (UnityWebRequestTexture) over real HTTP;
// "*.example" hosts go to the server stand-in (HostMap). The texture is a blank placeholder of the
// image's size.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dravotix.Stubs;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? null : System.Text.Encoding.UTF8.GetString(data); } }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Every request here gives up after 30 s. UnityWebRequest's own timeout defaults to none.
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public bool isDone { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Interlocked.Increment(ref EngineHost.HttpPending);
            int run = EngineHost.Run;
            string mapped = HostMap.Map(url, out string host);
            Task.Run(async () =>
            {
                byte[] data = null;
                int code = 0;
                string err = null;
                try
                {
                    var msg = new HttpRequestMessage(HttpMethod.Get, mapped);
                    if (host != null) msg.Headers.TryAddWithoutValidation(HostMap.OriginalHostHeader, host);
                    using (HttpResponseMessage r = await client.SendAsync(msg))
                    {
                        code = (int)r.StatusCode;
                        data = await r.Content.ReadAsByteArrayAsync();
                    }
                }
                catch (Exception e) { err = e.Message; }
                EngineHost.Post(() =>
                {
                    if (run != EngineHost.Run) return;
                    Interlocked.Decrement(ref EngineHost.HttpPending);
                    responseCode = code;
                    isNetworkError = err != null;
                    isHttpError = err == null && code >= 400;
                    error = err ?? (code >= 400 ? "HTTP/1.1 " + code : null);
                    downloadHandler.data = data;
                    if (downloadHandler is DownloadHandlerTexture t && err == null && code < 400)
                    {
                        var tex = new Texture2D(1, 1) { name = url };
                        tex.LoadImage(data);
                        t.texture = tex;
                    }
                    isDone = true;
                    op.isDone = true;
                });
            });
            return op;
        }

        /// <summary>
        /// Dispose frees nothing here, whereas in Unity it releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) { return GetTexture(uri, false); }
        /// <summary>
        /// nonReadable is ignored here. In Unity it makes the texture's pixels unreadable from
        /// scripts.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
        }
    }
}
