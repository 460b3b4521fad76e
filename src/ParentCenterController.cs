/*
 * Drives the parent-center screen: the profile header, the VIP button text and expiry date,
 * account binding by phone code or WeChat, membership purchase, the music and audio switches,
 * activation codes and the stats panel. Start fills the UI from the shared HjGlobal singleton,
 * which holds the current account, profile and settings. The button handlers send HjRequest/HjAPI
 * calls whose callbacks update that same account, save it through HjLocal and hide the matching
 * panel or button. Account-saved messages re-run CheckIsVip, so the VIP button follows any save
 * made while the component is enabled. WeChat login and pay go through the Android activity held
 * in jo; iOS subscriptions go through IOSLibraryBridge.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using Com.Dravotix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using BestHTTP;
using DG.Tweening;
using com.ootii.Messages;
using Michsky.UI.ModernUIPack;
using UnityEngine.Networking;

public class ParentCenterController : MonoBehaviour
{
    /// <summary>
    /// Handle to the running Android activity; bindWechat and callWechatPay call wxLogin and wxPay
    /// on it, so both need LoadAndroidObject to have run on Android first.
    /// </summary>
    private AndroidJavaObject jo;
    /// <summary>
    /// Product ids sent to HjRequest.WechatPreOrder by the ClickBuy handlers.
    /// </summary>
    private const string MEMBERSHIP_YEARLY = "membership_yearly";
    private const string MEMBERSHIP_MONTHLY = "membership_monthly";
    private const string MEMBERSHIP_SIX_MONTHS = "membership_six_months";
    private const string MEMBERSHIP_DAILY = "membership_daily";

    /// <summary>
    /// Store product ids that FakeSubscribe maps to 1, 6 or 12 added months.
    /// </summary>
    private const string MEMBERSHIP_YEARLY_IOS = "com.dravotix.appbeike.yearly";
    private const string MEMBERSHIP_MONTHLY_IOS = "com.dravotix.appbeike.monthly";
    private const string MEMBERSHIP_SIX_MONTHS_IOS = "com.dravotix.appbeike.six_month";
    public GameObject ProfileGo;

    public GameObject LoginGo;

    //会员开张之前的会员订阅
    public GameObject membershipGo;

    public GameObject StatsGo;

    public GameObject ToggleMusicGo;

    public ProgressBar progressBar;

    public GameObject BuyTips;
    public GameObject mobileLoginGo;
    public GameObject wechatLoginGo;

    public GameObject mobilePanel;
    public GameObject qrcodePandel;

    public GameObject Tabs;

    [Header("Join Group")]
    public GameObject JoinGroup;
    public Text GroupCodeText;

    [Header("Use Code")]
    public GameObject UseCodePanel;

    public GameObject ProfileFormGo;

    public AudioSource SFXAudioSource;
    public AudioSource backgroundMusicSource;

    public GameObject membershipButton;

    public GameObject webviewToolbar;
    /// <summary>
    /// Shared by ShowQrcodeWebview and ShowVipDetail, so opening one replaces the reference to the
    /// other; OnShouldClose and HideVipDetail reset it to null.
    /// </summary>
    private UniWebView webView;

    public GameObject vipDetailPanel;

    /// <summary>
    /// Compared against the iOS ids in FakeSubscribe; when it matches none of them, FakeSubscribe
    /// changes nothing.
    /// </summary>
    private string currentBuyMembership = null;

    // 小程序内购买图片
    public Image monthImg;
    public Image month6Img;
    public Image yearImg;

    public GameObject UseCodeButton;

    /// <summary>
    /// Starts true; DoBuyProductForIos sets it to false for a purchase, and the SkipNotify
    /// coroutine sets it back to true three seconds after the preorder request finishes.
    /// </summary>
    private bool shouldSkipNotify = true;

    /// <summary>
    /// Runs after Awake and before Start, and again on every re-enable; OnDisable removes the same
    /// two listeners, so each enable leaves exactly one subscription per event.
    /// </summary>
    private void OnEnable()
    {
        Debug.Log("ParentCenterController: script was enabled");
        // Both the resaved and the saved event run the same handler, so either one refreshes the
        // VIP button.
        MessageDispatcher.AddListener("EVT_ACCOUNT_RESAVED", OnAccountSaved);
        MessageDispatcher.AddListener("EVT_ACCOUNT_SAVED", OnAccountSaved);
        // Requested on every enable, so the status is fetched again each time the screen comes
        // back.
        HjRequest.GetPayStatus();
    }

    private void OnDisable()
    {
        Debug.Log("ParentCenterController: script was disabled");
        MessageDispatcher.RemoveListener("EVT_ACCOUNT_RESAVED", OnAccountSaved);
        MessageDispatcher.RemoveListener("EVT_ACCOUNT_SAVED", OnAccountSaved);
    }

    /// <summary>
    /// The switch states are set in Awake, before the first frame, so the toggles never show a
    /// stale position.
    /// </summary>
    private void Awake()
    {
        SetUIBasedOnSetting();
    }

    /// <summary>
    /// The order matters: profile, VIP button and login buttons read HjGlobal's account and
    /// profile; LoadAndroidObject must run before any WeChat button can be used; DetectAnonymous
    /// then overrides the header for users without a token.
    /// </summary>
    void Start()
    {
        InitBuyImage();
        InitProfile();
        CheckIsVip();
        InitLoginButton();
        LoadAndroidObject();

        DetectAnonymous();

        // This is a one-shot request from elsewhere in the app: the flag is cleared after the
        // membership screen opens, so later visits do not reopen it.
        if (HjGlobal.GetInstance().parentShouldGoBuy)
        {
            ShowMembership();
            HjGlobal.GetInstance().parentShouldGoBuy = false;
        }

        HjUtil.LogEvent("parent_home");

        // 2021.12.28 品览统计数据
        ShowProfileStats();

        UseCodeButton.SetActive(true);
    }

    /// <summary>
    /// Starts three independent downloads; each fills its own Image when it finishes, in no fixed
    /// order, and a failure leaves only that image unchanged.
    /// </summary>
    private void InitBuyImage()
    {
        string host = "https://images.example/appstore";
        StartCoroutine(
            LoadTexture($"{host}/month.png", monthImg)
        );
        StartCoroutine(
            LoadTexture($"{host}/month6.png", month6Img)
        );
        StartCoroutine(
            LoadTexture($"{host}/year.png", yearImg)
        );
    }

    // 加载图片 Texture
    IEnumerator LoadTexture(string url, Image img)
    {
        // An unassigned Image in the inspector skips the download entirely.
        if (img == null)
        {
            yield break;
        }
        // The second argument true asks for a non-readable texture, which keeps no CPU-side copy;
        // that is enough because the texture is only displayed.
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(url, true);
        yield return www.SendWebRequest();
        // On a network or HTTP error only the URL is logged and the Image keeps its current
        // sprite.
        if (www.isNetworkError || www.isHttpError)
        {
            Debug.LogWarning(url);
        }
        else
        {
            // 转换纹理到Sprite, 再赋值给Image的sprite即可
            Texture2D t2d = ((DownloadHandlerTexture)www.downloadHandler).texture;
            img.sprite = HjUtil.texture2Sprite(t2d);
        }
        // Runs on both branches, so the request is released whether or not the download succeeded.
        www.Dispose();
    }

    /// <summary>
    /// Message handler for the account events; the payload must be a Hashtable with a boolean
    /// IsSuccess entry, because the cast throws if the key is missing or holds a different type.
    /// </summary>
    void OnAccountSaved(IMessage rMessage)
    {
        Debug.Log("---hjlog ParentCenterController OnAccountSaved");
        if ((bool)((Hashtable)rMessage.Data)["IsSuccess"])
        {
            CheckIsVip();
        }
    }

    /// <summary>
    /// 已绑定手机号或微信时隐藏对应的绑定按钮
    /// </summary>
    void InitLoginButton()
    {
        // The current account must exist here, since its fields are read without a null check.
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        Debug.Log("currentAccount.mobile " + account.mobile);
        Debug.Log("currentAccount.unionid " + account.unionid);
        // The bind button is hidden only for a number that passes IsPhoneNumber; a stored value in
        // another format leaves the button visible.
        if (account.mobile != null && IsPhoneNumber(account.mobile))
        {
            mobileLoginGo.SetActive(false);
        }

        // Any unionid longer than two characters counts as bound; null, empty or one- or
        // two-character values keep the WeChat button visible.
        if (account.unionid != null && account.unionid.Length > 2)
        {
            wechatLoginGo.SetActive(false);
        }
    }

    public void bindMobile()
    {
        Debug.Log("--- 绑定手机号");
        mobilePanel.SetActive(true);
    }
    public void goMiniApp()
    {
        Debug.Log("--- 进入小程序");
    }

    public static bool IsPhoneNumber(string phoneNumber)
    {
        // The number must be exactly 11 digits, start with 1 and have 3 to 9 as the second digit:
        // 13912345678 matches, while 12912345678 and 1391234567 (ten digits) do not.
        return Regex.IsMatch(phoneNumber, @"^1[3-9][0-9]{9}$");
    }

    public void ClickSendMobileCode()
    {
        // The typed text is trimmed before validation, so leading or trailing spaces do not fail
        // the format check.
        string phone = mobilePanel.transform.Find("Content/InputMobile/Text").GetComponent<Text>().text.Trim();

        if (!IsPhoneNumber(phone))
        {
            HjUtil.ShowNotification("请输入11位手机号码，谢谢。\n客服微信: support_example", 10f, this);
            return;
        }
        else
        {
            // Only a finished request gets a reply: a success shows the "code sent" notice, a
            // server error is only logged, and aborted or timed-out states fall outside the switch
            // and show nothing.
            HjRequest.RequestSmsVerify(phone,
                (HTTPRequest req, HTTPResponse resp) =>
                {
                    switch (req.State)
                    {
                        case HTTPRequestStates.Finished:
                            if (resp.IsSuccess)
                            {
                                Debug.Log("Request Finished! Text received: " + resp.DataAsText);

                                HjUtil.ShowNotification("验证码已发送，如未收到，请 60 秒后重试。\n客服微信: support_example", 10f, this);
                                // Success.
                            }
                            else
                            {
                                Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}", resp.StatusCode, resp.Message, resp.DataAsText));
                            }
                            break;
                    }
                }
            );
            Debug.Log($"---发送验证码: {phone}");
        }
    }

    public void ClickMobileBindConfirm()
    {
        Debug.Log("---Todo: 点击手机号绑定");

        string mobileNum = mobilePanel.transform.Find("Content/InputMobile/Text").GetComponent<Text>().text.Trim();
        // The SMS code is read as typed and is not checked locally; only the phone number is
        // validated before the request.
        string mobileCode = mobilePanel.transform.Find("Content/InputCode/Text").GetComponent<Text>().text.Trim();
        if (!IsPhoneNumber(mobileNum))
        {
            HjUtil.ShowNotification("请输入11位手机号码，谢谢。\n客服微信: support_example", 10f, this);
            return;
        }
        Debug.Log($"登录信息：{mobileNum}");
        HjRequest.BindWithPhoneAndCode(mobileNum, mobileCode,
            (HTTPRequest req, HTTPResponse resp) =>
            {
                switch (req.State)
                {
                    case HTTPRequestStates.Finished:
                        Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                        if (resp.IsSuccess)
                        {
                            JObject loginResult = HjUtil.ParseJson(resp.DataAsText);
                            // A JSON false in success becomes the string "False" through
                            // JToken.ToString; when the field is absent, the response counts as a
                            // success.
                            if (loginResult["success"] != null && loginResult["success"].ToString() == "False")
                            {
                                HjUtil.ShowNotification(loginResult["message"].ToString(), 10f, this);
                                return;
                            }

                            // The number is stored on the shared account and saved before the UI
                            // changes, so the login-button check in InitLoginButton sees it as
                            // bound next time.
                            HjGlobal.GetInstance().currentAccount.mobile = mobileNum;
                            HjLocal.ReSaveCurrentAccount();

                            HjUtil.ShowNotification(desc: "手机绑定成功", 10f, this);

                            // 隐藏面板，隐藏登录按钮
                            mobilePanel.SetActive(false);
                            mobileLoginGo.SetActive(false);
                        }
                        else
                        {
                            Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}", resp.StatusCode, resp.Message, resp.DataAsText));
                        }
                        break;
                }
            }
        );
    }

    public void bindWechat()
    {
        Debug.Log("--- 绑定微信");
        HjUtil.LogEvent("bind_wechat");
        // Starts WeChat login through the Android activity; the result string is only logged, and
        // the bind completes through a later callback such as loginWithCode or loginFailed.
        string loginResult = jo.Call<string>("wxLogin");

        Debug.Log("--- 信登录" + jo.ToString());

        Debug.Log("------ wx Login callResult " + loginResult);
    }
    public void loginFailed()
    {
        HjUtil.ShowNotification("绑定失败，请重试。\n如有疑问，请联系客服微信: support_example。", 10f, this);
    }

    /// <summary>
    /// Logs the native error code, then shows the same notice as the overload without arguments.
    /// </summary>
    public void loginFailed(string errCode)
    {
        Debug.Log("---- loginFailed with error code: " + errCode);
        loginFailed();
    }

    // 微信未安装时改用扫码登录
    public void wxAppNotInstall(string msg)
    {
        Debug.Log("---- 微信没有安装，转到到扫码登录界面");
        ShowQrcodeWebview();
    }

    /// <summary>
    /// Used when the WeChat app is missing: the login page opens in an embedded web view, and the
    /// code it posts back is bound to the account.
    /// </summary>
    public void ShowQrcodeWebview()
    {
        HjUtil.LogEvent(evt: "login_wechat_qr");

        // The web view starts 60 scaled points below the top, leaving room for the panel header,
        // and fills the rest of the screen.
        float topMargin = (60f * HjUtil.ScreenScale());

        GameObject webViewGo = new GameObject("UniWebView");
        webView = webViewGo.AddComponent<UniWebView>();
        webView.Frame = new Rect(0, topMargin, Screen.width, Screen.height - topMargin);
        webView.SetShowSpinnerWhileLoading(true);
        webView.BackgroundColor = new Color(0.2f, 0.2f, 0.2f, 1f);

        // When the page closes itself, the field is cleared so that clickCancelQrcode does not act
        // on a view that is already gone.
        webView.OnShouldClose += (view) =>
        {
            webView = null;
            return true;
        };
        webView.OnMessageReceived += (view, message) =>
        {
            // The page reports the authorization result as a message whose code argument is sent
            // to BindWithCode.
            string code = message.Args["code"];

            if (code != null)
            {
                Debug.Log("---- 扫码后拿到的code " + code);
                // The extra "site" argument is the same value as the wechat_account query in the
                // page URL; loginWithCode passes null here instead.
                HjRequest.BindWithCode(code,
                    (HTTPRequest req, HTTPResponse resp) =>
                    {
                        switch (req.State)
                        {
                            case HTTPRequestStates.Finished:
                                Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                                if (resp.IsSuccess)
                                {
                                    JObject loginResult = HjUtil.ParseJson(resp.DataAsText);
                                    if (loginResult["success"] != null && loginResult["success"].ToString() == "False")
                                    {
                                        HjUtil.ShowNotification(loginResult["message"].ToString(), 10f, this);
                                        return;
                                    }

                                    string unionid = loginResult["user"]["unionid"].ToString();

                                    HjGlobal.GetInstance().currentAccount.unionid = unionid;
                                    HjLocal.ReSaveCurrentAccount();

                                    HjUtil.ShowNotification(desc: "绑定成功", 10f, this);

                                    // hide qrcode pandel
                                    qrcodePandel.SetActive(false);
                                    wechatLoginGo.SetActive(false);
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
                    },
                    "site"
                );
                // Called right after the request starts, not in its callback, so the panel and web
                // view close while the bind is still pending and the callback later hides the
                // panel again.
                clickCancelQrcode();
            }
        };
        string url = "https://api.example/store/qrcode_login?client=unity&wechat_account=site";
        webView.Load(url);
        webView.Show();
        qrcodePandel.SetActive(true);
    }

    /// <summary>
    /// Same flow as the QR-code callback, but with a code supplied from outside and null as the
    /// account argument.
    /// </summary>
    public void loginWithCode(string code)
    {
        Debug.Log("---- bind with code: " + code);
        HjRequest.BindWithCode(code,
            (HTTPRequest req, HTTPResponse resp) =>
            {
                switch (req.State)
                {
                    case HTTPRequestStates.Finished:
                        Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                        if (resp.IsSuccess)
                        {
                            JObject loginResult = HjUtil.ParseJson(resp.DataAsText);
                            if (loginResult["success"] != null && loginResult["success"].ToString() == "False")
                            {
                                HjUtil.ShowNotification(loginResult["message"].ToString(), 10f, this);
                                return;
                            }

                            string unionid = loginResult["user"]["unionid"].ToString();

                            HjGlobal.GetInstance().currentAccount.unionid = unionid;
                            HjLocal.ReSaveCurrentAccount();

                            HjUtil.ShowNotification(desc: "绑定成功", 10f, this);

                            // hide qrcode pandel
                            qrcodePandel.SetActive(false);
                            wechatLoginGo.SetActive(false);
                        }
                        else
                        {
                            Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}", resp.StatusCode, resp.Message, resp.DataAsText));
                        }
                        break;
                }
            },
            null
        );
    }

    public void clickCancelBindMobile()
    {
        mobilePanel.SetActive(false);
    }

    public void clickCancelQrcode()
    {
        qrcodePandel.SetActive(false);

        // Unity's bool conversion is false for both null and a destroyed component, so this also
        // covers a view the page has already closed.
        if (webView)
        {
            webView.Hide(true);
            Destroy(webView.gameObject);
        }
    }


    /// <summary>
    /// The gender value decides the avatar: Male gets the boy image, and any other value, including
    /// an unset one, gets the girl image.
    /// </summary>
    void InitProfile()
    {
        RawImage avatar = ProfileGo.transform.Find("Avatar").GetComponent<RawImage>();
        DataProfile profile = HjGlobal.GetInstance().currentProfile;

        if (profile.sex == (int)Profile.GenderType.Male)
            avatar.texture = Resources.Load<Texture>("images/avatars/avatar_boy");
        else
            avatar.texture = Resources.Load<Texture>("images/avatars/avatar_girl");

        ProfileGo.transform.Find("Nickname").GetComponent<Text>().text = profile.nickname;
    }

    void LoadStudyProgress()
    {
        JToken jStudy = HjGlobal.GetInstance().currentStudyJson;
        DataStudyMap studyMapProgress = HjGlobal.GetInstance().studyMapProgress;

        float percentNum = 0;
        if (jStudy != null && jStudy["prepared"] != null)
        {
            // Progress stays at 0 when the study data has no prepared count or there is no map
            // progress; with dayIdx 15 and prepared 60, the float math gives 15 * 100 / 60 = 25.
            if (studyMapProgress != null)
                percentNum = (float)studyMapProgress.dayIdx * 100 / (int)jStudy["prepared"];
        }

        // A prepared value of 0 makes the float division give infinity instead of throwing, and
        // that value is passed to the bar as it is.
        progressBar.currentPercent = percentNum;
    }




    /// <summary>
    /// 在 webview 中显示 会员权益
    /// </summary>
    public void ShowVipDetail()
    {
        // Opens the benefits page full-width below the top margin; the separate toolbar supplies
        // the close button that calls HideVipDetail.
        Debug.Log("--- 网页显示介绍信息");

        float topMargin = (60f * HjUtil.ScreenScale());

        GameObject webViewGo = new GameObject("UniWebView");
        webView = webViewGo.AddComponent<UniWebView>();
        webView.Frame = new Rect(0, topMargin, Screen.width, Screen.height - topMargin);
        webView.SetShowSpinnerWhileLoading(true);
        webView.OnShouldClose += (view) =>
        {
            webView = null;
            return true;
        };
        string url = "https://www.example/vip?app=1";
        webView.Load(url);
        webView.Show();

        // 网页工具栏，关闭按钮
        webviewToolbar.SetActive(true);
    }

    public void HideVipDetail()
    {
        webviewToolbar.SetActive(false);
        // The page may have closed the view itself already (OnShouldClose).
        if (webView)
        {
            webView.Hide();
            Destroy(webView.gameObject);
        }
        // Destroy only takes effect at the end of the frame, so clearing the field right away
        // makes later checks treat the view as gone.
        webView = null;
    }

    /// <summary>
    /// 检查会员资格，展示给用户的信息
    /// 1, 办理 VIP 之前， 显示 成为会员
    /// 2，已经办理 VIP, 显示 会员续费 + 过期日期
    /// </summary>
    public void CheckIsVip(bool showToast = false)
    {
        // The button label always reflects the account state: a VIP account gets the renewal label
        // plus an expiry date, and any other account gets the join label with the date hidden.
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        Text btnText = membershipButton.transform.Find("Text").GetComponent<Text>();
        GameObject dateGo = membershipButton.transform.Find("Date").gameObject;
        if (account.IsVip())
        {
            btnText.text = "会员续费";
            Text dateText = membershipButton.transform.Find("Date").GetComponent<Text>();
            // The format gives no leading zeros to months and days, so single-digit values appear
            // as one digit.
            string dateStr = account.vipExpiredAt.ToString("yyyy-M-d");
            dateText.text = $"{dateStr} 到期";
            dateGo.SetActive(true);


            // Only callers that pass showToast get the notice and the closing of the purchase
            // screen; plain refreshes from Start, HideMembership or account events update the
            // button silently.
            if (showToast)
            {
                HjUtil.ShowNotification($"VIP 更新至 {dateStr}", 10f, this);
                // 隐藏会员购买界面
                if (membershipGo.active)
                {
                    membershipGo.SetActive(false);
                }
            }
        }
        else
        {
            dateGo.SetActive(false);
            btnText.text = "成为会员";
        }
    }

    public void FakeSubscribe()
    {
        int addMonths = 0;
        // Only the three iOS ids map to months; any other value, including null, leaves addMonths
        // at 0 and the method does nothing.
        switch (currentBuyMembership)
        {
            case MEMBERSHIP_SIX_MONTHS_IOS:
                addMonths = 6;
                break;
            case MEMBERSHIP_YEARLY_IOS:
                addMonths = 12;
                break;
            case MEMBERSHIP_MONTHLY_IOS:
                addMonths = 1;
                break;
        }
        if (addMonths > 0)
        {
            DataAccount account = HjGlobal.GetInstance().currentAccount;
            Debug.Log("account.vipExpiredAt " + account.vipExpiredAt.ToString());

            // DateTime.AddMonths clamps to the end of the month, so an expiry on the 31st plus one
            // month lands on the last day of a shorter month.
            account.vipExpiredAt = account.vipExpiredAt.AddMonths(addMonths);
            // The new expiry is written to purchased["subscribe"] and saved only when that map
            // exists; otherwise only the in-memory expiry changes.
            if (account.purchased != null)
            {
                account.purchased["subscribe"] = account.vipExpiredAt;
                HjLocal.ReSaveCurrentAccount();
            }
        }
    }

    private void SetUIBasedOnSetting()
    {
        // The child paths must exist under ToggleMusicGo, because Find returns null for a missing
        // one and the next line would throw.
        SwitchAnim toggleMusic = ToggleMusicGo.transform.Find("Music/Toggle").GetComponent<SwitchAnim>();
        SwitchAnim toggleAudio = ToggleMusicGo.transform.Find("Audio/Toggle").GetComponent<SwitchAnim>();
        toggleMusic.isOn = HjGlobal.GetInstance().setting.music;
        toggleAudio.isOn = HjGlobal.GetInstance().setting.audio;
    }

    public void callWechatPay(string productIdentifier)
    {
        Dictionary<string, object> paras = new Dictionary<string, object>();

        // The parameter map is sent empty; only a finished, successful response goes on to
        // payment, and every other outcome is silent.
        HjRequest.WechatPreOrder(productIdentifier, paras,
            (HTTPRequest req, HTTPResponse resp) =>
            {
                switch (req.State)
                {
                    case HTTPRequestStates.Finished:
                        if (resp.IsSuccess)
                        {
                            Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                            // The response body is passed to the native wxPay call unchanged, so
                            // its format is whatever the preorder endpoint returns.
                            string payResult = jo.Call<string>("wxPay", resp.DataAsText);
                            Debug.Log("------  wxPay callResult " + payResult);
                        }
                        break;
                }
            }
        );
    }

    public void MarkSkipNotify()
    {
        shouldSkipNotify = true;
    }

    /// <summary>
    /// Waits skipAfter seconds (3 by default) and then restores the flag; Unity stops the coroutine
    /// if this GameObject is deactivated first, and the flag then stays false.
    /// </summary>
    private IEnumerator SkipNotify(ParentCenterController instance, float skipAfter = 3f)
    {
        Debug.Log("MarkSkipNotify after: " + skipAfter.ToString());
        yield return new WaitForSeconds(skipAfter);
        instance.MarkSkipNotify();
    }

    /// <summary>
    /// iOS app 内订阅，先下单再调用 Apple 支付
    /// </summary>
    /// <param name="productIdentifier">登记的产品 id</param>
    /// <param name="iosIdentifier">Apple 产品 id</param>
    public void DoBuyProductForIos(string productIdentifier, string iosIdentifier)
    {
        // The store purchase needs the server transaction number, so the preorder must finish
        // before IOSLibraryBridge is called.
        Debug.Log("---hjlog[buy]: iOS 初始化订单接口 " + productIdentifier + " " + iosIdentifier);

        // 会员购买，重新开启处理通知的模式 true -> false
        shouldSkipNotify = false;

        HjRequest.HjPreorder(productIdentifier,
            (HTTPRequest req, HTTPResponse resp) =>
            {
                switch (req.State)
                {
                    case HTTPRequestStates.Finished:
                        {
                            // Started for every finished response, successful or not; failed or
                            // timed-out requests never reach it, and the flag then stays false.
                            StartCoroutine(
                                SkipNotify(this)
                            );

                            if (resp.IsSuccess)
                            {
                                Debug.Log("---hjlog[buy]: Request Finished! Text received: " + resp.DataAsText);
                                // An absent transaction_no converts to null, so the check below
                                // skips the store purchase rather than throwing.
                                string transactionNo = (string)HjUtil.ParseJson(resp.DataAsText).GetValue("transaction_no");

                                Debug.Log("---hjlog[buy]: transactionNo " + transactionNo);
                                if (transactionNo != null)
                                {
                                    Debug.Log("---hjlog[buy]: 调用 ios 订阅，等待 Apple 回调");
                                    IOSLibraryBridge.BuyProductWithTransactionNo(iosIdentifier, transactionNo);
                                }
                            }
                        }
                        break;
                }
            }
        );

    }

    /// <summary>
    /// 安卓应用内订阅，改直接调用微信支付
    /// </summary>
    public void ClickBuyMonth()
    {
        // The notice stays up to 60 seconds because the pay flow returns only after the native
        // WeChat call.
        HjUtil.ShowNotification("正在请求支付，请稍等", 60f, this);
        Debug.Log("---hjlog[buy]: android 订阅, ClickBuyMonth");
        callWechatPay(MEMBERSHIP_MONTHLY);
    }

    public void ClickBuyMonth6()
    {
        HjUtil.ShowNotification("正在请求支付，请稍等", 60f, this);
        Debug.Log("--- Todo, buy 6 month");
        callWechatPay(MEMBERSHIP_SIX_MONTHS);
    }

    public void ClickBuyYear()
    {
        HjUtil.ShowNotification("正在请求支付，请稍等", 60f, this);
        Debug.Log("--- Todo, buy year");
        callWechatPay(MEMBERSHIP_YEARLY);
    }

    public void ClickDoc()
    {
        Debug.Log("--- 服务协议");
        Application.OpenURL("https://www.example/terms_of_service");
    }

    public void ClickVipDetail()
    {
        Debug.Log("--- 显示会员权益");
        vipDetailPanel.SetActive(true);
    }

    public void ClickCloseVipDetail()
    {
        Debug.Log("--- 显示会员权益");
        vipDetailPanel.SetActive(false);
    }

    public void ClickLogout()
    {
        Debug.Log("---  退出登录");
        // The session is cleared before the Startup scene loads, so that scene starts without the
        // old account.
        HjUtil.Logout();
        SceneManager.LoadScene("Startup");
    }

    public void ClickRestore()
    {
        Debug.Log("--- Todo: 恢复购买");

        // The success notice appears right away; it does not wait for the status request to
        // return.
        HjRequest.GetPayStatus();

        HjUtil.ShowNotification("恢复购买成功\n如有疑问，请联系客服微信: support_example。", 60f, this);
    }

    /// <summary>
    /// Same request as ClickRestore, with a shorter notice worded as a sync.
    /// </summary>
    public void ClickRestoreMember()
    {
        Debug.Log("--- Todo: 恢复购买");
        HjRequest.GetPayStatus();
        HjUtil.ShowNotification("已同步会员\n如有疑问，请联系客服微信: support_example。", 30f, this);
    }

    // 显示会员购物界面，先检查进入条件
    public void ShowMembership()
    {
        // 未登录的用户弹窗说明
        if (!IsLogined())
        {
            // Users without a token get the login prompt once more than five days have passed
            // since this fixed threshold; inside that window the server's latest build number
            // decides.
            DateTime threashold = new DateTime(2020, 3, 26);
            if ((DateTime.Now - threashold).TotalDays > 5)
            {
                HjUtil.ShowNotification("请登录后订阅。\n如有疑问，请联系客服微信: support_example。", 60f, this);
            }
            // threashold 后 5 天内，最新版本已达到 113 时也要弹窗
            else
            {
                // Only a finished request reaches the checks: a successful one compares the build
                // number, and a server error shows the login prompt; the default branch ignores
                // the other states.
                HjRequest.LatestVersion(
                    (HTTPRequest req, HTTPResponse resp) =>
                    {
                        switch (req.State)
                        {
                            case HTTPRequestStates.Finished:
                                if (resp.IsSuccess)
                                {
                                    Debug.Log("Request Finished! Text received: " + resp.DataAsText);

                                    // The cast throws when build_number is missing or not a
                                    // number, so the response must carry it.
                                    int build = (int)HjUtil.ParseJson(resp.DataAsText).GetValue("build_number");
                                    // 没有登录 并且最新版本已到 113，提示登录后下单
                                    if (build >= 113)
                                    {
                                        HjUtil.ShowNotification("请登录后订阅。\n如有疑问，请联系客服微信: support_example。", 60f, this);
                                        // This break leaves the switch, skipping the event log and
                                        // the purchase screen for builds at 113 or above.
                                        break;
                                    }
                                    
                                    HjUtil.LogEvent("shopping_cart");

                                    membershipGo.SetActive(true);

                                    // Success.
                                }
                                else
                                {
                                    Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}", resp.StatusCode, resp.Message, resp.DataAsText));
                                    HjUtil.ShowNotification("请登录后订阅。\n如有疑问，请联系客服微信: support_example。", 60f, this);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                );
            }
        }
        else
        {
            // Logged-in users skip every check and get the purchase screen right away.
            HjUtil.LogEvent("shopping_cart");

            membershipGo.SetActive(true);
        }
    }

    public void HideMembership()
    {
        membershipGo.SetActive(false);
        // Closing the purchase screen refreshes the button without a toast, so any purchase made
        // while it was open shows up on the button.
        CheckIsVip();
    }

    /// <summary>
    /// The setting is changed, then saved, then applied, so what is saved always matches what is
    /// playing.
    /// </summary>
    public void ToggleMusicOn()
    {
        HjGlobal.GetInstance().setting.music = true;
        SaveAppSetting();

        HjUtil.ResumeMusicGlobal();
    }

    public void ToggleMusicOff()
    {
        HjGlobal.GetInstance().setting.music = false;
        SaveAppSetting();

        HjUtil.PauseMusicGlobal();
    }

    /// <summary>
    /// The audio switches only update and save the setting; unlike music, nothing is paused or
    /// resumed here.
    /// </summary>
    public void ToggleAudioOn()
    {
        HjGlobal.GetInstance().setting.audio = true;
        SaveAppSetting();
    }

    public void ToggleAudioOff()
    {
        HjGlobal.GetInstance().setting.audio = false;
        SaveAppSetting();
    }

    private void SaveAppSetting()
    {
        // The whole settings object is stored under one key, so a music toggle also writes the
        // current audio value.
        HjLocal.Save("hj_app_setting", HjGlobal.GetInstance().setting);
    }

    /// <summary>
    /// Logged in means a non-null account with a non-empty access token.
    /// </summary>
    private bool IsLogined()
    {
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        return (account != null && !string.IsNullOrEmpty(account.accessToken));
    }

    // 2021.12.28，迭代进度显示在「邀请好友」列表中
    // 2022.01.07, 课程新开放状态显示在「邀请好友」和「统计」页中
    private void ShowProfileStats()
    {
        DataProfile profile = HjGlobal.GetInstance().currentProfile;

        // beikes_count is logged but not shown; only days, books and practises get a Count label.
        Debug.Log($"--- profile days_count: {profile.days_count} books_count: {profile.books_count} practises_count: {profile.practises_count} beikes_count: {profile.beikes_count}");

        // Find("Day") obj has eight children, cannot use the find with name syntaz .find()
        StatsGo.transform.Find("Day/Count").GetComponent<Text>().text = profile.days_count.ToString();
        StatsGo.transform.Find("Course/Count").GetComponent<Text>().text = profile.books_count.ToString();
        StatsGo.transform.Find("Practise/Count").GetComponent<Text>().text = profile.practises_count.ToString();
    }

    public void ShowJoinGroup()
    {
        JoinGroup.SetActive(true);
    }

    public void HideJoinGroup()
    {
        JoinGroup.SetActive(false);
    }

    public void ShowUseCodeGroup()
    {
        // Uses HjUtil.isLogged rather than IsLogined; a user who fails it gets a notice and the
        // panel stays hidden.
        if (!HjUtil.isLogged())
        {
            HjUtil.ShowNotification("请先登录。\n如有疑问，请联系客服微信: support_example。", 10f, this);
            return;
        }

        UseCodePanel.SetActive(true);
    }

    public void HideUseCodeGroup()
    {
        UseCodePanel.SetActive(false);
    }

    public void ClickUseCodeConfirm()
    {
        // The code is sent as typed, without trimming, unlike the phone inputs.
        string code = UseCodePanel.transform.Find("Content/HjUiInput/Text").GetComponent<Text>().text;
        Debug.Log("Todo, use code: " + code);
        HjAPI.activation(code,
            jsonData =>
            {
                // On success the pay status is requested again, since an activation code can
                // change the account's membership.
                HjRequest.GetPayStatus();
                HjUtil.ShowNotification("激活成功。", 3f, this);
                HideUseCodeGroup();
            },
            jsonData =>
            {
                HjUtil.ShowNotification("激活码错误或已使用，如有疑问，请联系客服。\n客服微信: support_example", 3f, this);
            }
        );
    }

    public void ClickJoinGroup()
    {
        Debug.Log("---Todo 加入班级码: " + GroupCodeText.text);
    }

    public void ShowProfileForm()
    {
        Debug.Log("---ShowProfileForm");
        // ProfileEdit must be on the same GameObject; GetComponent returns null otherwise and the
        // call throws.
        gameObject.GetComponent<ProfileEdit>().ShowProfile();
    }

    public void HideProfileForm()
    {
        gameObject.GetComponent<ProfileEdit>().HideProfile();
    }

    public void ShowBuyTips()
    {
        BuyTips.SetActive(true);
    }

    public void HideBuyTips()
    {
        BuyTips.SetActive(false);
    }

    private void DetectAnonymous()
    {
        // This checks only for a null token, so an empty-string token still counts as signed in
        // here, while IsLogined treats it as signed out.
        if (HjGlobal.GetInstance().currentAccount.accessToken == null)
        {
            ProfileGo.SetActive(false);
            LoginGo.SetActive(true);

            // Added once from Start, so a single listener sends the user to Startup.
            LoginGo.transform.GetComponent<Button>().onClick.AddListener(() =>
            {
                // Set before the scene loads so that Startup can read it from the shared
                // SceneParams.
                HjGlobal.GetInstance().SceneParams["LoginOnly"] = true;
                SceneManager.LoadScene("Startup");
            });
        }
    }

    private void LoadAndroidObject()
    {
        // The Android bridge exists only on the phone; elsewhere jo stays null.
        if (Application.platform != RuntimePlatform.Android)
            return;
        // UnityPlayer's static currentActivity is the running activity, which carries the native
        // wxLogin and wxPay methods.
        AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
    }
}
