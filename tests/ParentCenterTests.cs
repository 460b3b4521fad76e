// Issue 4: the parent center, membership and the global message handler's callbacks.
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using com.ootii.Messages;
using Com.Dravotix;
using Michsky.UI.ModernUIPack;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests;

public class ParentCenterTests : HomeSceneTest
{
    const string Phone = "13912345678";

    /// <summary>
    /// Looks the controller up again on every read, so it always points at the scene that is loaded
    /// now. The image test copies it into a local once, before polling.
    /// </summary>
    static ParentCenterController Pc { get { return Find("ParentCenterController").GetComponent<ParentCenterController>(); } }
    static DataAccount Stored { get { return HjLocal.Get<DataAccount>("USER_ACCOUNT"); } }
    static bool On(string path) { return Active("Canvas/" + path); }
    static Text Txt(string path) { return Component<Text>("Canvas/" + path); }
    static string VipText { get { return Txt("Header/BtnMembership/Text").text; } }
    /// <summary>
    /// Matches on the method name followed by "(", so "wxPay" counts only calls to that method and
    /// not to any longer name that starts with it. The shared call list is read while its lock is
    /// held.
    /// </summary>
    static string[] PhoneCalls(string method) { lock (AndroidJavaObject.Calls) return AndroidJavaObject.Calls.Where(c => c.StartsWith(method + "(")).ToArray(); }
    static int Logged(string part) { return EngineHost.Log.Count(l => l.Contains(part)); }
    /// <summary>
    /// Polls with RunUntil instead of reading the notification once, because these messages appear
    /// only after a server reply has been handled.
    /// </summary>
    bool Shows(string part) { return RunUntil(() => Notification()?.Contains(part) == true); }
    /// <summary>
    /// Parses the body of the newest request to the path, so each check sees the latest call to
    /// that endpoint.
    /// </summary>
    JObject Sent(string path) { return JObject.Parse(Requests(path).Last().Body); }

    /// <summary>
    /// Signs in before the ParentCenter scene loads, so the scene reads the account as it stands at
    /// startup. The callback can edit that account first. The default sex is 1; tests that expect
    /// the girl avatar or toggle pass 0.
    /// </summary>
    void Open(int sex = 1, Action<DataAccount> account = null)
    {
        SignIn(sex, account);
        Load("ParentCenter");
    }

    [Fact]
    public void OpeningFillsSettingsHeaderStatsImagesBindButtonsAndPayStatus()
    {
        // The setting is replaced before opening, so the switches below must show music off and
        // audio on from the start.
        G.setting = new AppSetting { music = false, audio = true };
        // Giving the account a mobile and a unionid is what keeps both bind buttons hidden.
        Open(0, a => { a.mobile = Phone; a.unionid = "union_x"; });
        Assert.False(Component<SwitchAnim>("Canvas/Settings/Music/Toggle").isOn);
        Assert.True(Component<SwitchAnim>("Canvas/Settings/Audio/Toggle").isOn);
        Assert.Equal("avatar_girl", Component<RawImage>("Canvas/Header/Profile/Avatar").texture.name);
        Assert.Equal("Mia", Txt("Header/Profile/Nickname").text);
        Assert.Equal("成为会员", VipText);
        // The three counts are read in Day, Course, Practise order and compared as strings.
        Assert.Equal(new[] { "7", "3", "12" }, new[] { "Day", "Course", "Practise" }.Select(s => Txt("Stats/" + s + "/Count").text));
        Assert.True(On("BtnUseCode"));
        Assert.False(On("Header/BtnLogin") || On("Header/BtnMembership/Date") || On("Membership") || On("Bind/BtnMobile") || On("Bind/BtnWechat"));

        ParentCenterController pc = Pc;
        // The three product images arrive only after loading, so the test polls until every sprite
        // is set.
        Assert.True(RunUntil(() => pc.monthImg.sprite != null && pc.month6Img.sprite != null && pc.yearImg.sprite != null));
        Assert.Equal(2, Logged("Begin GetPayStatus")); // HjInit's and its own
    }

    [Fact]
    public void AGuestGetsTheLoginButtonAndIsAskedToLogIn()
    {
        // With no SignIn the scene opens as a guest, so the profile block stays hidden.
        Load("ParentCenter");
        Assert.False(On("Header/Profile"));
        // For a guest, both actions only show a notification, and neither panel opens.
        Pc.ShowUseCodeGroup();
        Assert.Contains("请先登录", Notification());
        Pc.ShowMembership();
        Assert.Contains("请登录后订阅", Notification());
        Assert.False(On("UseCodePanel") || On("Membership"));

        Component<Button>("Canvas/Header/BtnLogin").Click();
        // The login button stores the LoginOnly scene flag at once. The switch to Startup happens
        // only after one more engine step.
        Assert.True(HjUtil.GetSceneParamsBool("LoginOnly"));
        EngineHost.Step();
        Assert.Equal("Startup", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void MusicAndAudioTogglesSaveTheSettingAndPauseTheMusic()
    {
        Open();
        AudioSource music = SoundManager.instance.musicSource;
        // Music has to be playing before the toggles, or the pause and the resume could not be
        // seen.
        HjUtil.PlayMusicGlobal(Resources.Load<AudioClip>("audio/background/home"));
        // Reads the stored setting again on each call, which shows that each toggle saves at once
        // and not only in memory.
        Func<AppSetting> saved = () => HjLocal.Get<AppSetting>(HjGlobal.KeyHjAppSetting);
        Pc.ToggleMusicOff();
        Assert.True(music.isPaused && !saved().music);
        Pc.ToggleMusicOn();
        Assert.True(music.isPlaying && saved().music);
        Pc.ToggleAudioOff();
        Assert.False(saved().audio);
        Pc.ToggleAudioOn();
        Assert.True(saved().audio);
    }

    [Fact]
    public void LogoutClearsTheStoredAccountAndGoesToStartup()
    {
        Open();
        Pc.ClickLogout();
        // Stored reads the local store, so null means the account entry was removed there.
        Assert.Null(Stored);
        EngineHost.Step();
        Assert.Equal("Startup", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void AnActivationCodeIsRefused()
    {
        Open();
        Pc.ShowUseCodeGroup();
        // The code is typed straight into the input's Text, which is the text the confirm button
        // reads.
        Txt("UseCodePanel/Content/HjUiInput/Text").text = "CODE42";
        Pc.ClickUseCodeConfirm();
        // The server refuses the code. The panel then stays open and the account stays non-VIP.
        Assert.True(Shows("激活码错误或已使用"));
        Assert.Equal("CODE42", (string)Sent("/activation")["code"]);
        Assert.True(On("UseCodePanel") && !G.currentAccount.IsVip());
    }

    [Fact]
    public void RestoreRefreshesPayStatusAndAVipSeesRenewalAndItsEndDate()
    {
        Open();
        // Waits until both pay-status replies from opening have been handled before the server is
        // given a subscription.
        Assert.True(RunUntil(() => Logged("OnGetPayStatus json") == 2));
        Server.SetPurchase("subscribe");
        Pc.ClickRestore();
        Assert.Contains("恢复购买成功", Notification());
        Assert.True(RunUntil(() => VipText == "会员续费"));
        // The end date is written without leading zeros in the month and day.
        Assert.Equal(G.currentAccount.vipExpiredAt.ToString("yyyy-M-d") + " 到期", Txt("Header/BtnMembership/Date").text);
        Pc.ClickRestoreMember();
        Assert.Contains("已同步会员", Notification());
        // Four in all: two from opening, then one each from ClickRestore and ClickRestoreMember.
        Assert.Equal(4, Logged("Begin GetPayStatus"));
    }

    [Fact]
    public void TheVipPageTermsJoinGroupAndProfileFormOpenAndClose()
    {
        Open(sex: 0);
        Pc.ShowVipDetail();
        UniWebView view = Find("UniWebView").GetComponent<UniWebView>();
        Assert.True(RunUntil(() => view.LastStatusCode == 200));
        Assert.Contains("会员权益", view.Html);
        Assert.True(view.Visible && On("WebviewToolbar"));
        Pc.HideVipDetail();
        Assert.False(view.Visible || On("WebviewToolbar"));
        Pc.ShowVipDetail(); // the page closes itself, then the toolbar's close is tapped
        EngineHost.Step();
        // The second path: the page asks to close itself, and HideVipDetail must still hide the
        // toolbar.
        Find("UniWebView").GetComponent<UniWebView>().RequestClose();
        Pc.HideVipDetail();
        Assert.False(On("WebviewToolbar"));
        Pc.ClickDoc();
        Assert.Equal("https://www.example/terms_of_service", Application.LastOpenedUrl);

        Pc.ShowJoinGroup();
        Assert.True(On("JoinGroup"));
        Pc.HideJoinGroup();
        Pc.ShowProfileForm();
        // Opening the profile form after HideJoinGroup must leave the JoinGroup panel hidden.
        Assert.False(On("JoinGroup"));
        Assert.Equal("Mia", Txt("ProfileForm/Content/InputNickname/Text").text);
        Assert.True(Component<Toggle>("Canvas/ProfileForm/Content/ToggleGender/Girl").isOn);
        // The nickname is changed only in memory while the form is open. Hiding the form must
        // redraw the header from currentProfile.
        G.currentProfile.nickname = "Leo";
        Pc.HideProfileForm();
        Assert.False(On("ProfileForm"));
        Assert.Equal("Leo", Txt("Header/Profile/Nickname").text);
    }

    [Fact]
    public void BindingAPhoneOrWechatStoresItAndHidesItsButton()
    {
        Open();
        Pc.bindMobile();
        Text mobile = Txt("MobilePanel/Content/InputMobile/Text"), code = Txt("MobilePanel/Content/InputCode/Text");
        mobile.text = "12345";
        // A five-digit number is refused before any code is sent.
        Pc.ClickSendMobileCode();
        Assert.Contains("请输入11位手机号码", Notification());

        mobile.text = Phone;
        code.text = "0000";
        // A wrong code makes the bind fail, and the stored account keeps no mobile.
        Pc.ClickMobileBindConfirm();
        Assert.True(Shows("验证码错误，绑定失败"));
        Assert.Null(Stored.mobile);
        Pc.ClickSendMobileCode();
        Assert.True(Shows("验证码已发送"));
        // Uses the code the Server object issued for this number after the send above.
        code.text = Server.SmsCodeFor(Phone);
        Pc.ClickMobileBindConfirm();
        Assert.True(Shows("手机绑定成功"));
        Assert.Equal(Phone, Stored.mobile);
        Assert.False(On("MobilePanel") || On("Bind/BtnMobile"));

        Pc.bindWechat();
        // bindWechat only starts the native wxLogin call. The code it would return is passed in
        // here by calling loginWithCode.
        Assert.Single(PhoneCalls("wxLogin"));
        Pc.loginWithCode("abc");
        Assert.True(RunUntil(() => Notification() == "绑定成功"));
        // The server turns code "abc" into unionid "union_abc". The QR check below uses the same
        // pattern.
        Assert.Equal("union_abc", Stored.unionid);
        Assert.False(On("Bind/BtnWechat"));

        // When WeChat is not installed, a QR panel with a web view takes its place.
        Pc.wxAppNotInstall("not installed");
        Assert.True(On("QrcodePanel"));
        UniWebView view = Find("UniWebView").GetComponent<UniWebView>();
        Assert.True(RunUntil(() => view.LastStatusCode == 200));
        string qr = Regex.Match(view.Html, "code=(\\w+)").Groups[1].Value;
        view.ReceiveMessage("uniwebview://login?code=" + qr);
        Assert.False(On("QrcodePanel") || view.Visible);
        Assert.True(RunUntil(() => Stored.unionid == "union_" + qr));
        // The QR path binds with the wechat_account "site".
        Assert.Equal("site", (string)Sent("wechat/bind_with_code")["wechat_account"]);
    }

    [Fact]
    public void BuyingPreordersForWechatPayOrTheIosBridgeAndStaysUnpaid()
    {
        Open();
        Pc.ShowMembership();
        Assert.True(On("Membership"));
        Pc.ClickBuyMonth();
        // Every buy shows this notification, preorders, and then calls wxPay once its reply
        // arrives; three buys give three calls.
        Assert.Contains("正在请求支付", Notification());
        Pc.ClickBuyMonth6();
        Pc.ClickBuyYear();
        Assert.True(RunUntil(() => PhoneCalls("wxPay").Length == 3));
        Assert.Equal(new[] { "monthly", "six_months", "yearly" },
            Requests("preorder_common").Select(r => Regex.Match(r.Query, "identifier=membership_(\\w+)").Groups[1].Value).OrderBy(p => p));

        // The iOS bridge path preorders through order/hjpreorder and logs the subscription call.
        // With no purchase confirmed, the header still offers membership after half a second.
        Pc.DoBuyProductForIos("membership_yearly", "com.dravotix.appbeike.yearly");
        Assert.True(RunUntil(() => EngineHost.Logged("调用 ios 订阅")));
        Assert.Equal("membership_yearly", (string)Sent("order/hjpreorder")["identifier"]);
        Run(0.5f);
        Assert.Equal("成为会员", VipText);
    }

    [Fact]
    public void TheMessageHandlerLogsBuysSendsReceiptsAndForwardsCallbacks()
    {
        Open();
        GameObject handler = Find("HjGlobalMessageHandler");
        Func<string[]> payLog = () => Requests("ios_pay_log").Select(r => (string)JObject.Parse(r.Body)["event_name"]).ToArray();
        // A receipt is logged as received and synced as DataIapReceipt. The server then fails the
        // check, so the account stays non-VIP.
        handler.SendMessage("OnBuySuccess", "receipt-1");
        Assert.True(RunUntil(() => payLog().Contains("收据校验失败")));
        Assert.Contains("收到收据，将送到服务器校验", payLog());
        Assert.Contains(Requests("unity_sync/sync"), r => r.Body.Contains("DataIapReceipt") && r.Body.Contains("receipt-1"));
        Assert.False(G.currentAccount.IsVip());
        handler.SendMessage("OnBuyFailed", "cancelled");
        Assert.True(RunUntil(() => payLog().Contains("购买失败")));

        handler.SendMessage("paySuccess", "ok");
        // paySuccess starts one more GetPayStatus: the two from opening plus this one make three.
        Assert.Equal(3, Logged("Begin GetPayStatus"));
        Hashtable soe = null;
        // OnSoeReturn passes the raw string on, unparsed, under "message" in the SendSoeResult
        // message data.
        MessageDispatcher.AddListener("SendSoeResult", m => soe = (Hashtable)m.Data);
        handler.SendMessage("OnSoeReturn", "{\"score\":90}");
        Assert.Equal("{\"score\":90}", soe["message"]);
    }
}
