using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using com.ootii.Messages;
using Com.Dravotix;


public class HjWebview : MonoBehaviour
{
    /// <summary>
    /// Current Android activity, used by CallSoe and CallSoeStop; it stays null on other platforms.
    /// </summary>
    AndroidJavaObject jo;

    UniWebView webView;

    // 父级交给loading还是本类处理
    private bool sendOutMessage;

    // 控制显示隐藏
    private bool showImmediately;
    /// <summary>
    /// Set by LoadScenePage and cleared on hide, so a pending delayed show does not reopen a hidden
    /// page.
    /// </summary>
    private bool shouldShow;
    /// <summary>
    /// Ensures Show runs once per load even though both a timer and the page message request it.
    /// </summary>
    private bool webViewShowed = false;

    /*用于清除界面*/
    string emptyHtml = "<html><head></head><body><script>function hjbkk(){window.location.href=\"uniwebview://action?cmd=scene-back\";}</script><div onclick='hjbkk();return true;' style='position:absolute;top:20px;left:20px;z-index:9999;'><svg width='60' height='60' viewBox='0 0 128 128' xmlns='http://www.w3.org/2000/svg'><g fill='none' fill-rule='evenodd'><circle id='hcd_redo_bk' fill='#ffcc24' stroke='#fff' stroke-width='5' cx='64' cy='64' r='60'></circle><path d='M95.39 92.28s-.631 1.62-1.475 0c0 0-9.423-28.251-32.39-21.136v8.77s-.369 5.157-4.896 1.798L34.045 62.344s-4.79-2.588.29-6.13l22.824-19.48s3.43-2.43 4.257 1.556l.026 9.463c.004.002 42.81 2.04 33.948 44.527z' fill='#FFF' fill-rule='nonzero'></path></g></svg></div></body></html>";


    // Use this for initialization
    void Start()
    {
        // The activity is fetched before the web view exists, so soe commands find it.
        LoadAndroidObject();
        InitWebView();
    }

    private void OnEnable()
    {
        // The subscription lasts only while this component is enabled.
        MessageDispatcher.AddListener("SendSoeResult", OnSendSoeResult);
    }
    private void OnDisable()
    {
        MessageDispatcher.RemoveListener("SendSoeResult", OnSendSoeResult);
    }
    //webview 发送评测结果
    private void OnSendSoeResult(IMessage rMessage)
    {
        //发送给webview的数据
        string jsonRes = (string)((Hashtable)rMessage.Data)["message"];
        // The literal text "null" is ignored and nothing is sent to the page.
        if (jsonRes == "null") return;
        // Backslashes are escaped first so the ones added later are not doubled, e.g. it's becomes
        // it\'s inside the single-quoted JS literal; a null result concatenates as empty, giving
        // soe_result('').
        string safeRes = jsonRes == null ? null : jsonRes.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        string javaScript = "soe_result(\'" + safeRes + "\');";

        //javascirpt
        Debug.Log("---hjlog--- OnSendSoeResult " + javaScript);

        webView.EvaluateJavaScript(javaScript, (payload) =>
        {
            // Only result code "0" logs the returned data; other codes are ignored.
            if (payload.resultCode.Equals("0"))
            {
                Debug.Log("---hjlog payload data " + payload.data);
            }
        });

    }

    // Use this for initialization
    void InitWebView()
    {
        Debug.Log("---cccc InitWebView");
        UniWebView.SetAllowAutoPlay(true);
        UniWebView.SetAllowInlinePlay(true);
        // Either branch puts the UniWebView component on this GameObject; the first also creates
        // an empty GameObject named UniWebView.
        if (GameObject.Find("UniWebView") == null)
        {

            new GameObject("UniWebView");

            webView = gameObject.AddComponent<UniWebView>();
        }
        else
        {
            webView = gameObject.GetComponent<UniWebView>();
            // Reuses an existing component rather than adding a second one.
            if (webView == null)
            {
                webView = gameObject.AddComponent<UniWebView>();
            }
        }

        // Enable Web Developper Debug in debug builds only
        UniWebView.SetWebContentsDebuggingEnabled(Debug.isDebugBuild);

        // Enable Log to see JS Error
        UniWebViewLogger.Instance.LogLevel = UniWebViewLogger.Level.Verbose;

        webView.SetAllowFileAccessFromFileURLs(true);

        // Pass in the target frame. This is where you want to show the WebView.
        webView.Frame = new Rect(0, 0, Screen.width, Screen.height);

        //This color will be shown while the webview is loading the page. The default value is white .
        webView.BackgroundColor = Color.gray;

        // Clearing the reference makes the next LoadScenePage call InitWebView again; returning
        // true lets the view close.
        webView.OnShouldClose += (view) =>
        {
            webView = null;
            return true;
        };

        webView.OnPageErrorReceived += (view, error, message) =>
        {
            Debug.Log("----hjlog webview, error");
            Debug.Log(message);
        };

        webView.OnPageFinished += (view, statusCode, url) =>
        {
            Debug.Log(string.Format("----hjlog webview, done, {0}, {1}", statusCode, url));
            // For status 400 or above, the page is hidden with forceClose after 0.5 s, the missing
            // scene is logged and a notice is shown.
            if (statusCode >= 400)
            {
                //友好提示
                Dictionary<string, string> extra = new Dictionary<string, string>();
                extra["url"] = url;

                HjUtil.LogEvent("scene_missing", extra);
                StartCoroutine(DoHideWebview(0.5f, true));


                HjUtil.ShowNotification("获取不到内容，先换一个学吧。", 3f, this);
            }
        };

        // Listen for the message. ( Configure Path = "/action" in the Editor.)
        webView.OnMessageReceived += (view, message) =>
        {
            // Read when each message arrives, so it reflects the scene GoPlayScene last stored.
            DataScene aScene = HjGlobal.GetInstance().currentScene;

            if (message.Path.Equals("action"))
            {
                string cmd = message.Args["cmd"];
                Debug.Log("---cccc message cmd " + cmd);

                //调用打开soe
                switch (cmd)
                {
                    case "soe":
                        Debug.Log("---cccc soe with querystring " + message.Args["querystring"]);
                        CallSoe(message);
                        break;

                    case "soe-stop":
                        Debug.Log("---cccc soe-stop");
                        CallSoeStop(message);
                        break;
                    case "webview_is_ready":
                        Debug.Log("webview_is_ready");
                        break;
                    // hj_step_start 页面加载完成后显示
                    case "hj_step_start":
                        ShowWebview();
                        break;

                    case "scene-back":
                        OnSceneBack(aScene);
                        break;

                    //游戏完成后返回
                    case "hj_scene_done":
                        OnSceneDone(aScene);
                        break;

                }
            }

        };
    }

    //soe语音评测
    void CallSoe(UniWebViewMessage message)
    {
        // The query string is forwarded unchanged to the Android doRecord method.
        string soeParamsQueryString = message.Args["querystring"];
        Debug.Log("--- Todo：语音评测 querystring " + soeParamsQueryString);

        // Relies on jo from LoadAndroidObject, which is only set on Android.
        string callResult = jo.Call<string>("doRecord", soeParamsQueryString);

        Debug.Log("--- Todo：语音评测" + jo.ToString() + " with querystring " + soeParamsQueryString);
        Debug.Log("------ SOE doRecord callResult " + callResult);


    }

    void CallSoeStop(UniWebViewMessage message)
    {
        jo.Call<string>("stopRecord");
    }


    void ShowWebview()
    {
        //原来已经显示过了，不再显示
        if (webViewShowed) return;

        // If the user closed the loading overlay, the page stays hidden.
        if (!HjGlobal.GetInstance().cancelLoading)
        {
            // 隐藏load动画
            HjGui.HideLoading();

            // 游戏中逻辑
            HjUtil.PauseMusicGlobal();

            // 显示webview
            webView.Show(true, UniWebViewTransitionEdge.None, 0.4f, null);
            // Whichever caller reaches this first shows the page; later calls return early.
            webViewShowed = true;
        }
    }

    // 3套道场游戏
    // -------------------------
    public void LoadScenePage(object[] args)
    {
        // The current scene is stored by GoPlayScene before it sends this message.
        string url = HjUtil.UrlForScene(HjGlobal.GetInstance().currentScene);

        // webView 加载并显示
        if (webView == null)
        {
            // Recreates the view after OnShouldClose cleared the reference.
            InitWebView();
        }

        // sendOutMessage resets to false on each call, but showImmediately keeps its previous
        // value when args has fewer than two items.
        sendOutMessage = false;
        if (args.Length > 0)
        {
            sendOutMessage = (bool)args[0];
        }

        // 是否立即显示
        if (args.Length > 1)
        {
            showImmediately = (bool)args[1];
        }

        // Re-arms showing after an earlier hide had cleared it.
        shouldShow = true;

        webView.Load(url);

        if (showImmediately)
        {
            //有网就显示
            StartCoroutine(DoShowWebview(0.5f));
        }
        else
        {
            // Not shown immediately, the page still appears after 3 s unless it sends hj_step_start
            // first.
            StartCoroutine(DoShowWebview(3f));
        }

        Dictionary<string, string> extra = new Dictionary<string, string>();
        extra["url"] = url;

        HjUtil.LogEvent("scene_enter", extra);
  
    }

    IEnumerator DoShowWebview(float wait)
    {
        yield return new WaitForSeconds(wait);
        // Checked after the wait, so a hide during the delay cancels the show.
        if (shouldShow)
        {
            ShowWebview();
        }
    }
    IEnumerator DoHideWebview(float wait = 0, bool forceClose = false)
    {
        yield return new WaitForSeconds(wait);
        //不显示webview，直接隐藏
        if (webViewShowed | forceClose)
        {
            // The non-short-circuit | gives the same result for bools: the page is hidden if it
            // was shown or the close is forced.
            shouldShow = false;
            webView.Hide(true, UniWebViewTransitionEdge.None, 0.4f, null);

            // Replaces the game page with emptyHtml, whose only element is a back button that
            // sends scene-back.
            webView.LoadHTMLString(emptyHtml, "");

            webViewShowed = false;
        }

        if (forceClose)
        {
            // A forced close happens before ShowWebview ran, so the loading overlay is removed
            // here instead.
            HjGui.HideLoading();
        }
    }

    void OnSceneBack(DataScene aScene)
    {
        StartCoroutine(DoHideWebview(0, false));

        //自动返回，发送此消息
        if (sendOutMessage)
        {
            // The argument array has the shape GameController.MsgSceneBack expects.
            object[] args = { aScene };
            gameObject.SendMessage("MsgSceneBack", args);
        }
    }

    void OnSceneDone(DataScene aScene)
    {

        Debug.Log("---cccc, OnSceneDone");

        float delaySceneDone = 0.3f;
        // The page is hidden and the result reported 0.3 s after the done message.
        StartCoroutine(DoSceneDone(aScene, delaySceneDone));
    }

    IEnumerator DoSceneDone(DataScene aScene, float delaySceneDone = 0.3f)
    {
        yield return new WaitForSeconds(delaySceneDone);

        StartCoroutine(DoHideWebview(0, false));

        //自动发送消息
        if (sendOutMessage)
        {
            object[] args = { aScene };
            // GameController.MsgSceneDone casts args[0] to DataScene to grant the award.
            gameObject.SendMessage("MsgSceneDone", args);
        }
    }

    void CloseWebView()
    {
        Debug.Log("---cccc, CloseWebView");

        // Destroys only the component; clearing the reference makes LoadScenePage rebuild it.
        Destroy(webView);
        webView = null;
    }
    void OnDestroy()
    {
        Debug.Log("---cccc, CloseWebView");
        CloseWebView();
    }

    void LoadAndroidObject()
    {
        // The Android bridge exists only on the phone; elsewhere jo stays null.
        if (Application.platform != RuntimePlatform.Android)
            return;
        // UnityPlayer's static currentActivity gives the running activity that exposes doRecord
        // and stopRecord.
        AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        //进度课启动的时候保存下实例
        jo = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
    }
}
