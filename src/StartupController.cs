/*
 * Runs the launch screen. After a short wait it sends an account with a token to Home, or else it
 * shows the login choices. It also handles WeChat, QR-code, phone-code and anonymous entry.
 * LoginOnly is read from the scene parameters in OnEnable. It hides anonymous entry and removes
 * the start delay; only without it does the intro text animation start. OnAccountSaved handles
 * EVT_ACCOUNT_SAVED, whose data carries IsSuccess. On success it hides the login panels, opens the
 * ProfileEdit form on the same GameObject and fetches server data. On failure it shows a notice
 * and brings the buttons back. The listeners added in OnEnable are removed in OnDisable.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using Newtonsoft.Json.Linq;
using Com.Dravotix;
using BestHTTP;
using com.ootii.Messages;

// 手机号码采用以下正则表达式匹配：^1[3-9][0-9]{9}$
//
// 首位数1
// 第2位数为3，4，5，6，7，8，9
// 后面任意9个数字
// 共11位数字


public class StartupController : MonoBehaviour
{
    public GameObject noNetworkPop;

    public GameObject BackgroundGo;
    public GameObject ProfileGo;
    public GameObject AnonymousGo;
    public GameObject MobileGo;
    public GameObject LoginButtons;
    public GameObject AnonymousButton;

    public GameObject TextAnims;
    public GameObject TextAnimDirector;
    public GameObject LoadingGo;

    public GameObject WechatLoginButton;
    public GameObject WechatLoginButtonInMobile;

    private UniWebView webView;
    public GameObject QrcodePopGo;

    private AndroidJavaObject jo;


    DataAccount account;

    bool LoginOnly;
    private bool showQRcodeview = false;

    private void OnEnable()
    {
        MessageDispatcher.AddListener("EVT_ACCOUNT_SAVED", OnAccountSaved);
        MessageDispatcher.AddListener("APP_INIT_DONE", OnAppInitDone);

        // OnEnable runs before Start, so LoginOnly is set by the time Start and LoadNextScene read
        // it.
        LoginOnly = HjUtil.GetSceneParamsBool("LoginOnly", true);
    }

    private void OnDisable()
    {
        MessageDispatcher.RemoveListener("EVT_ACCOUNT_SAVED", OnAccountSaved);
        MessageDispatcher.RemoveListener("APP_INIT_DONE", OnAppInitDone);
    }

    void OnAppInitDone(IMessage rMessage)
    {
        Debug.Log("---hjlog startup controller, app init done");
    }

    // Start is called before the first frame update
    void Start()
    {
        Debug.Log("after preload");
        if (LoginOnly)
        {
            AnonymousButton.SetActive(false);

            if (HjUtil.GetSceneParamsBool("LoginOnlyTips", true))
            {
                HjUtil.ShowNotification("请登录后继续学习。\n如有疑问，请联系客服微信: beikexuetang。", 600, this);
            }
        }
        else
        {
            TextAnimDirector.SetActive(true);
        }

        account = HjGlobal.GetInstance().currentAccount;

        // 登录状态下，自动拉取数据
        if (HjUtil.isLogged())
        {
            // jo is set only on the other branch, and only on Android. A logged-in start therefore
            // leaves it null, and ClickWechatLogin depends on it.
            HjUtil.InitServerData();
        }
        else
        {
            LoadAndroidObject();
        }

        HjUtil.LogEvent("app_launch", null);

        // The coroutine starts after the login state and event logging above are done.
        StartCoroutine(LoadNextScene());
    }

    void LoadAndroidObject()
    {
        // The Android bridge exists only on the phone; elsewhere jo stays null.
        if (Application.platform != RuntimePlatform.Android)
            return;
        AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
    }


    void OnAccountSaved(IMessage rMessage)
    {
        Debug.Log("--- OnAccountSaved");
        // The name matches the string ShowLoadingGo used to start the timeout. Without this stop,
        // the 15 second timeout would still hide loading and reopen the login buttons after a
        // result arrived.
        StopCoroutine("TimeoutHideLoadingGo");

        Debug.Log(rMessage);

        // The message data must be a Hashtable with a bool under IsSuccess, or these casts throw.
        Hashtable d = (Hashtable)rMessage.Data;
        bool loginSuccess = (bool)d["IsSuccess"];

        if (loginSuccess)
        {
            LoadingGo.SetActive(false);
            MobileGo.SetActive(false);
            AnonymousGo.SetActive(false);

            CallShowProfile();
            HjUtil.InitServerData();
        }
        else
        {
            Debug.Log("login failed " + loginSuccess);
            loginFailed();
        }
    }

    void CallShowProfile()
    {
        // ProfileEdit must sit on this same GameObject, because its form is reached through
        // GetComponent here.
        ProfileEdit component = gameObject.GetComponent<ProfileEdit>();
        component.ShowProfile();
    }


    public void loginFailed()
    {
        HjUtil.ShowNotification("登录失败，请重试。\n如有疑问，请联系客服微信: beikexuetang。", 3, this);
        LoginButtons.SetActive(true);
    }
    /// <summary>
    /// This overload only logs the error code, then shows the same notice and buttons as the plain
    /// one.
    /// </summary>
    public void loginFailed(string errCode)
    {
        Debug.Log("---- loginFailed with error code: " + errCode);
        loginFailed();
    }

    public void wxAppNotInstall(string msg)
    {
        Debug.Log("---- 微信没有安装， 根据情况看是否转到到扫码登录界面");

        // Once more than five days have passed since the fixed start date, the WeChat buttons are
        // shown at once, or the QR-code view opens when showQRcodeview is set. Before that, both
        // buttons are hidden and come back only if the server's latest build_number is at least
        // HjGlobal.applestoreBuildNumber. For example, build 112 keeps them hidden and build 113
        // shows them.
        DateTime startDate = new DateTime(2020, 3, 26);
        double diffDays = (DateTime.Now - startDate).TotalDays;

        if (diffDays > 5)
        {
            if (showQRcodeview)
            {
                ShowQrcodeWebview();
            }
            else
            {
                WechatLoginButton.SetActive(true);
                WechatLoginButtonInMobile.SetActive(true);
            }
        }
        else
        {
            WechatLoginButton.SetActive(false);
            WechatLoginButtonInMobile.SetActive(false);

            HjRequest.LatestVersion((HTTPRequest req, HTTPResponse resp) =>
            {
                // Only the Finished state is handled. Any other state, or an error response,
                // leaves the buttons hidden.
                switch (req.State)
                {
                    // The request finished without any problem.
                    case HTTPRequestStates.Finished:
                        if (resp.IsSuccess)
                        {
                            Debug.Log("Request Finished! Text received: " + resp.DataAsText);

                            JObject version = HjUtil.ParseJson(resp.DataAsText);
                            int build_number = (int)version.GetValue("build_number");
                            if (build_number >= HjGlobal.applestoreBuildNumber)
                            {
                                if (showQRcodeview)
                                {
                                    ShowQrcodeWebview();
                                }
                                else
                                {
                                    WechatLoginButton.SetActive(true);
                                    WechatLoginButtonInMobile.SetActive(true);

                                }

                            }
                        }
                        else
                        {
                            Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                                resp.StatusCode,
                                resp.Message,
                                resp.DataAsText));
                        }
                        break;
                }
            });

        }


    }

    public void ShowQrcodeWebview()
    {
        HjUtil.LogEvent("login_wechat_qr");

        // The view starts 60 points, scaled by HjUtil.ScreenScale, below the top and fills the
        // rest of the height, leaving that strip uncovered.
        float bar_height = 60 * HjUtil.ScreenScale();

        GameObject webViewGameObject = new GameObject("UniWebView");
        webView = webViewGameObject.AddComponent<UniWebView>();
        webView.Frame = new Rect(0, bar_height, Screen.width, Screen.height - bar_height);

        webView.SetShowSpinnerWhileLoading(true);
        webView.BackgroundColor = new Color(0.2f, 0.2f, 0.2f, 1);

        webView.OnShouldClose += (view) =>
        {
            webView = null;
            return true;
        };

        webView.OnMessageReceived += (view, message) =>
        {
            // A message carrying a code is passed to HjAPI.LoginWithCode with the "site" argument,
            // and the view is closed after that call.
            string code = message.Args["code"];
            if (code != null)
            {
                Debug.Log("---- 扫码后拿到的code " + code);
                HjAPI.LoginWithCode(code, "site");

                closeQrcode();
            }
        };

        string urlToLoad = "https://kidsapi.example/store/qrcode_login?client=unity&wechat_account=site";
        webView.Load(urlToLoad);
        webView.Show();

        QrcodePopGo.SetActive(true);
    }

    /// <summary>
    /// Used to cancel the QR view. Besides removing it, this also hides loading and restores the
    /// login buttons. closeQrcode alone, used after a scan, does only the removal.
    /// </summary>
    public void closeQrcodeWebview()
    {
        LoadingGo.SetActive(false);
        LoginButtons.SetActive(true);
        closeQrcode();
    }
    public void closeQrcode()
    {
        QrcodePopGo.SetActive(false);
        // The view may be released already, for example after OnShouldClose or a second close.
        if (webView)
        {
            webView.Hide();
            // Destroying the GameObject removes the UniWebView component along with it.
            Destroy(webView.gameObject);
        }
        webView = null;
    }

    public void loginWithCode(string code)
    {
        Debug.Log("---- login with code: " + code);
        HjAPI.LoginWithCode(code);
    }
    private void ShowLoadingGo()
    {
        LoadingGo.SetActive(true);
        // Started by name so that OnAccountSaved can stop it with the same string.
        StartCoroutine("TimeoutHideLoadingGo");
    }

    IEnumerator TimeoutHideLoadingGo()
    {
        // If no stop arrives within 15 seconds, loading is hidden and the login buttons come back.
        yield return new WaitForSeconds(15);
        LoadingGo.SetActive(false);
        LoginButtons.SetActive(true);
    }




    public void ClickWechatLogin()
    {
        LoginButtons.SetActive(false);
        ShowLoadingGo();
        HjUtil.LogEvent("login_wechat", null);

        // Calls the Java method wxLogin on the Android activity that LoadAndroidObject stored in
        // jo, and keeps its string result only for the log.
        string result = jo.Call<string>("wxLogin");

        Debug.Log("--- Todo：微信登录" + jo.ToString());
        Debug.Log("------ wx Login callResult " + result);
    }

    public void ClickAnonymous()
    {
        Debug.Log("--- Todo：匿名进入，设定 Profile，存本地");

        ShowAnonymous();
    }

    void ShowAnonymous()
    {
        AnonymousGo.SetActive(true);
        // The listeners of an earlier open are removed first, so one click acts once.
        AnonymousGo.transform.Find("BtnBack").GetComponent<Button>().onClick.RemoveAllListeners();
        AnonymousGo.transform.Find("BtnContinue").GetComponent<Button>().onClick.RemoveAllListeners();
        AnonymousGo.transform.Find("BtnBack").GetComponent<Button>().onClick.AddListener(delegate ()
        {
            AnonymousGo.SetActive(false);
        });
        // Continue skips login and opens the profile form. In the Startup mode, hiding that form
        // afterwards loads Home.
        AnonymousGo.transform.Find("BtnContinue").GetComponent<Button>().onClick.AddListener(delegate ()
        {
            AnonymousGo.SetActive(false);
            CallShowProfile();
        });
    }

    public void ClickMobileLogin()
    {
        Debug.Log("--- Todo：手机号登录");
        HjUtil.LogEvent("login_mobile", null);

        //显示验证码界面
        BackgroundGo.SetActive(true);
        MobileGo.SetActive(true);
    }

    public static bool IsPhoneNumber(string phoneNumber)
    {
        return Regex.IsMatch(phoneNumber, "^1[3-9][0-9]{9}$");
    }

    public void ClickSendMobileCode()
    {

        // The number is read from the input's Text child and trimmed. If the format check fails, a
        // notice is shown and no request is sent.
        string mobile = MobileGo.transform.Find("Content/InputMobile/Text").GetComponent<Text>().text.Trim();

        if (!IsPhoneNumber(mobile))
        {
            HjUtil.ShowNotification("请输入11位手机号码，谢谢。\n客服微信: beikexuetang", 10, this);
            return;
        }

        HjRequest.RequestSmsVerify(mobile, (HTTPRequest req, HTTPResponse resp) =>
        {
            switch (req.State)
            {
                // The request finished without any problem.
                case HTTPRequestStates.Finished:
                    // Only a successful Finished response shows the code-sent notice. Server
                    // errors are only logged, and other states do nothing.
                    if (resp.IsSuccess)
                    {
                        Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                        HjUtil.ShowNotification("验证码已发送，如未收到，请 60 秒后重试。\n客服微信: beikexuetang", 10, this);

                    }
                    else
                    {
                        Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                                resp.StatusCode,
                                resp.Message,
                                resp.DataAsText));
                    }
                    break;
            }
        });

        Debug.Log("---Todo: 发送验证码: " + mobile);
    }

    public void ClickMobileLoginConfirm()
    {
        Debug.Log("---Todo: 点击手机号登录");

        // Both values are trimmed but not checked here. They go to HjAPI.LoginWithPhoneAndCode as
        // entered.
        string mobile = MobileGo.transform.Find("Content/InputMobile/Text").GetComponent<Text>().text.Trim();
        string code = MobileGo.transform.Find("Content/InputCode/Text").GetComponent<Text>().text.Trim();

        Debug.Log("登录信息：" + mobile);

        HjAPI.LoginWithPhoneAndCode(mobile, code);
    }


    IEnumerator LoadNextScene()
    {
        // There is no wait in login-only mode. Otherwise it waits three seconds while
        // TextAnimDirector is active.
        float second = LoginOnly ? 0 : 3;
        yield return new WaitForSeconds(second);

        //load next scene
        var current = HjGlobal.GetInstance().currentAccount;
        // Any non-null accessToken, even an empty one, loads Home. Otherwise the intro text is
        // hidden and the login buttons are shown.
        if (current != null && current.accessToken != null)
        {
            SceneManager.LoadScene("Home");
        }
        else
        {
            TextAnims.SetActive(false);
            LoginButtons.SetActive(true);
        }

    }
}
