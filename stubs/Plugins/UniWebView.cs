// Stand-in for UniWebView: a headless web view component. Load(url) fetches the page over real HTTP
// (HttpClient; "*.example" hosts go to the server stand-in through HostMap, with X-Original-Host) on
// a background thread and raises OnPageFinished(view, statusCode, url) on the frame loop, or
// OnPageErrorReceived when no answer came; only the latest load reports. Nothing is rendered and no
// script runs: Show/Hide record visibility, EvaluateJavaScript records the script and answers
// resultCode "0" with empty data on the next frame. A destroyed view raises nothing.
// Host/test API: ReceiveMessage(url) plays the page sending a "uniwebview://path?k=v" message,
// RequestClose() plays the user closing it; Visible, Url, Html, LastStatusCode, Scripts.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dravotix.Stubs;
using UnityEngine;

public enum UniWebViewTransitionEdge { None, Top, Left, Bottom, Right }

/// A message from the page: scheme://path?key=value&... with URL-decoded values.
public class UniWebViewMessage
{
    public string RawMessage { get; private set; }
    public string Scheme { get; private set; }
    public string Path { get; private set; }
    public Dictionary<string, string> Args { get; private set; }

    public UniWebViewMessage(string rawMessage)
    {
        RawMessage = rawMessage ?? "";
        Args = new Dictionary<string, string>();
        string rest = RawMessage;
        int sep = rest.IndexOf("://", StringComparison.Ordinal);
        Scheme = sep < 0 ? "" : rest.Substring(0, sep);
        if (sep >= 0) rest = rest.Substring(sep + 3);
        int q = rest.IndexOf('?');
        string query = q < 0 ? "" : rest.Substring(q + 1);
        Path = Uri.UnescapeDataString((q < 0 ? rest : rest.Substring(0, q)).TrimEnd('/'));
        foreach (string pair in query.Split('&'))
        {
            if (pair.Length == 0) continue;
            int eq = pair.IndexOf('=');
            string key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
            Args[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
        }
    }

    public override string ToString() { return RawMessage; }
}

/// The answer to EvaluateJavaScript.
public class UniWebViewNativeResultPayload
{
    public string identifier;
    public string resultCode;
    public string data;
}

public class UniWebViewLogger
{
    public enum Level { Verbose = 0, Debug = 10, Info = 20, Critical = 80, Off = 99 }
    static readonly UniWebViewLogger instance = new UniWebViewLogger();
    public static UniWebViewLogger Instance { get { return instance; } }
    public Level LogLevel { get; set; } = Level.Critical;
}

public class UniWebView : MonoBehaviour
{
    public delegate void PageStartedDelegate(UniWebView webView, string url);
    public delegate void PageFinishedDelegate(UniWebView webView, int statusCode, string url);
    public delegate void PageErrorReceivedDelegate(UniWebView webView, int errorCode, string errorMessage);
    public delegate void MessageReceivedDelegate(UniWebView webView, UniWebViewMessage message);
    public delegate bool ShouldCloseDelegate(UniWebView webView);

    public event PageStartedDelegate OnPageStarted;
    public event PageFinishedDelegate OnPageFinished;
    public event PageErrorReceivedDelegate OnPageErrorReceived;
    public event MessageReceivedDelegate OnMessageReceived;
    public event ShouldCloseDelegate OnShouldClose;

    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    int loadSerial;

    // Global settings, kept as set.
    public static bool AllowAutoPlay { get; private set; }
    public static bool AllowInlinePlay { get; private set; }
    public static bool WebContentsDebuggingEnabled { get; private set; }
    public static void SetAllowAutoPlay(bool flag) { AllowAutoPlay = flag; }
    public static void SetAllowInlinePlay(bool flag) { AllowInlinePlay = flag; }
    public static void SetWebContentsDebuggingEnabled(bool enabled) { WebContentsDebuggingEnabled = enabled; }

    public Rect Frame { get; set; }
    public Color BackgroundColor { get; set; } = Color.white;
    public bool AllowFileAccessFromFileURLs { get; private set; }
    public bool ShowSpinnerWhileLoading { get; private set; }
    public void SetAllowFileAccessFromFileURLs(bool flag) { AllowFileAccessFromFileURLs = flag; }
    public void SetShowSpinnerWhileLoading(bool flag) { ShowSpinnerWhileLoading = flag; }

    /// Host/test API: whether the view is shown, the page asked for, its text and its HTTP status
    /// (0 while loading, -1 when no answer came), and every script run, in order.
    public bool Visible { get; private set; }
    public string Url { get; private set; }
    public string Html { get; private set; }
    public int LastStatusCode { get; private set; }
    public List<string> Scripts { get; } = new List<string>();

    public void Load(string url)
    {
        int serial = ++loadSerial;
        Url = url;
        Html = null;
        LastStatusCode = 0;
        Raise(() => OnPageStarted?.Invoke(this, url), serial);
        Interlocked.Increment(ref EngineHost.HttpPending);
        int run = EngineHost.Run;
        string mapped = HostMap.Map(url, out string originalHost);
        Task.Run(async () =>
        {
            int status;
            string body = null, error = null;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, mapped))
                {
                    if (originalHost != null) request.Headers.TryAddWithoutValidation(HostMap.OriginalHostHeader, originalHost);
                    using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                    {
                        status = (int)response.StatusCode;
                        body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                status = -1;
                error = e.Message;
            }
            EngineHost.Post(() =>
            {
                if (this == null || serial != loadSerial) return;
                LastStatusCode = status;
                Html = body;
                if (error != null) EngineHost.Guard(() => OnPageErrorReceived?.Invoke(this, -1, error));
                else EngineHost.Guard(() => OnPageFinished?.Invoke(this, status, url));
            });
            if (run == EngineHost.Run) Interlocked.Decrement(ref EngineHost.HttpPending);
        });
    }

    /// Shows the given HTML; OnPageFinished(200, baseUrl) follows on the next frame.
    public void LoadHTMLString(string htmlString, string baseUrl, bool skipEncoding = false)
    {
        int serial = ++loadSerial;
        Url = baseUrl;
        Html = htmlString;
        LastStatusCode = 200;
        Raise(() => OnPageFinished?.Invoke(this, 200, baseUrl), serial);
    }

    public bool Show(bool fade = false, UniWebViewTransitionEdge edge = UniWebViewTransitionEdge.None, float duration = 0.4f, Action completionHandler = null)
    {
        Visible = true;
        Finish(fade || edge != UniWebViewTransitionEdge.None ? duration : 0f, completionHandler);
        return true;
    }

    public bool Hide(bool fade = false, UniWebViewTransitionEdge edge = UniWebViewTransitionEdge.None, float duration = 0.4f, Action completionHandler = null)
    {
        Visible = false;
        Finish(fade || edge != UniWebViewTransitionEdge.None ? duration : 0f, completionHandler);
        return true;
    }

    /// Records the script; no script engine runs, so the answer is success with empty data.
    public void EvaluateJavaScript(string jsString, Action<UniWebViewNativeResultPayload> completionHandler = null)
    {
        Scripts.Add(jsString);
        if (completionHandler == null) return;
        var payload = new UniWebViewNativeResultPayload { identifier = Guid.NewGuid().ToString(), resultCode = "0", data = "" };
        Raise(() => completionHandler(payload), loadSerial, false);
    }

    /// Host/test API: the page navigates to a message URL such as "uniwebview://action?cmd=scene-back".
    public void ReceiveMessage(string url)
    {
        if (this == null) return;
        var message = new UniWebViewMessage(url);
        EngineHost.Guard(() => OnMessageReceived?.Invoke(this, message));
    }

    /// Host/test API: the user closes the view (back button); it is destroyed unless a handler says no.
    public void RequestClose()
    {
        if (this == null) return;
        bool close = true;
        if (OnShouldClose != null) EngineHost.Guard(() => close = OnShouldClose(this));
        if (close) Destroy(this);
    }

    void OnDestroy() { Visible = false; loadSerial++; }

    void Raise(Action a, int serial, bool latestOnly = true)
    {
        EngineHost.Post(() =>
        {
            if (this == null || (latestOnly && serial != loadSerial)) return;
            EngineHost.Guard(a);
        });
    }

    void Finish(float after, Action completionHandler)
    {
        if (completionHandler == null) return;
        EngineHost.After(after, () => { if (this != null) completionHandler(); });
    }
}
