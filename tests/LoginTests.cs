// Issue 3: login (phone, WeChat, QR), guest entry and the profile form on the Startup screen.
using System.Linq;
using System.Text.RegularExpressions;
using Com.Dravotix;
using Dravotix.Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests
{
    /// <summary>
    /// Tests for the Startup screen's login paths and profile form. They drive StartupController
    /// and ProfileEdit directly, then check the UI, local storage through HjLocal and the requests
    /// the test server received.
    /// </summary>
    public class LoginTests : AppTest
    {
        /// <summary>
        /// The SMS code the test server issues for this number is read back with Server.SmsCodeFor.
        /// </summary>
        const string Phone = "13812345678";

        /// <summary>
        /// Both controllers are components on the same StartupController object. Account reads the
        /// global current account again on each access.
        /// </summary>
        static StartupController Startup { get { return Component<StartupController>("StartupController"); } }
        static ProfileEdit Profile { get { return Component<ProfileEdit>("StartupController"); } }
        static DataAccount Account { get { return HjGlobal.GetInstance().currentAccount; } }

        /// Loads Startup and lets the splash end, so the login buttons are up as a user sees them.
        void Open()
        {
            Load("Startup");
            // 3.5 s covers the splash, after which the login buttons must be active.
            Run(3.5f);
            Assert.True(Active("Canvas/LoginButtons"));
        }

        /// <summary>
        /// Type sets the visible Text under an input in the Mobile panel, not the InputField
        /// itself.
        /// </summary>
        static void Type(string path, string text) { Find("Canvas/Mobile/Content/" + path + "/Text").GetComponent<Text>().text = text; }

        // ---- phone

        [Fact]
        public void AnInvalidNumberIsRefusedAndNothingIsSent()
        {
            Open();
            Startup.ClickMobileLogin();
            Assert.True(Active("Canvas/Mobile"));
            // A number starting with 12 is refused.
            Type("InputMobile", "12812345678");
            Startup.ClickSendMobileCode();
            Run(0.5f);
            Assert.Contains("请输入11位手机号码", Notification());
            // No SMS request was sent for the refused number.
            Assert.Empty(Requests("request_sms_verify"));
        }

        [Fact]
        public void PhoneLoginWithTheRightCodeStoresTheAccountAndShowsTheProfileForm()
        {
            Open();
            Startup.ClickMobileLogin();
            // The spaces around the number are accepted, and the mobile stored later equals the
            // bare number.
            Type("InputMobile", " " + Phone + " ");
            Startup.ClickSendMobileCode();
            Assert.True(RunUntil(() => Notification() != null && Notification().Contains("验证码已发送")));
            // The code is typed only after the server confirms it was sent, so SmsCodeFor has a
            // value to return.
            Type("InputCode", Server.SmsCodeFor(Phone));
            Startup.ClickMobileLoginConfirm();

            Assert.True(RunUntil(() => Active("Canvas/ProfileForm")));
            Assert.False(Active("Canvas/Mobile"));
            // The account is stored with a token and the bare mobile.
            DataAccount stored = HjLocal.Get<DataAccount>("USER_ACCOUNT");
            Assert.False(string.IsNullOrEmpty(stored.accessToken));
            Assert.Equal(Phone, stored.mobile);
            JArray profiles = HjLocal.Get<JArray>("USER_PROFILES");
            // Exactly one profile is stored, and it is also stored as the current profile.
            Assert.Single(profiles);
            Assert.Equal((string)profiles[0]["uuid"], HjLocal.Get<DataProfile>("USER_CURRENT_PROFILE").uuid);
            // The nickname field shows the expected default for a new profile.
            Assert.Equal("宝贝", Component<InputField>("Canvas/ProfileForm/Content/InputNickname").text);
            // After login, the Achievement items are fetched through unity_sync/item.
            Assert.True(RunUntil(() => Requests("unity_sync/item").Any(r => r.Query.Contains("resource=Achievement"))));
        }

        [Fact]
        public void AWrongCodeFailsTheLogin()
        {
            Open();
            Startup.ClickMobileLogin();
            Type("InputMobile", Phone);
            Startup.ClickSendMobileCode();
            Assert.True(RunUntil(() => Server.SmsCodeFor(Phone) != null));
            // This picks a code certain to differ from the issued one: "4321" if the server issued
            // "1234", otherwise "1234".
            Type("InputCode", Server.SmsCodeFor(Phone) == "1234" ? "4321" : "1234");
            Startup.ClickMobileLoginConfirm();

            Assert.True(RunUntil(() => Notification() != null && Notification().Contains("登录失败")));
            Assert.True(Active("Canvas/LoginButtons"));
            Assert.False(Active("Canvas/ProfileForm"));
            // A failed login leaves the global account without a token.
            Assert.Null(Account.accessToken);
        }

        // ---- WeChat

        [Fact]
        public void WechatLoginAsksThePhoneAndLogsInWithItsCode()
        {
            Open();
            Startup.ClickWechatLogin();
            Assert.False(Active("Canvas/LoginButtons"));
            Assert.True(Active("Canvas/Loading"));
            // The Android stub records wxLogin(); its Calls list is read under a lock on the list
            // itself.
            lock (AndroidJavaObject.Calls) Assert.Contains("wxLogin()", AndroidJavaObject.Calls);

            // 15.1 s is just past the loading timeout.
            Run(15.1f);   // no answer yet: the spinner gives up and the buttons come back
            Assert.False(Active("Canvas/Loading"));
            Assert.True(Active("Canvas/LoginButtons"));

            Startup.ClickWechatLogin();
            Run(2f);      // the phone answers with a code
            // loginWithCode plays the native side handing back the WeChat code.
            Startup.loginWithCode("wx-7");
            Assert.True(RunUntil(() => Active("Canvas/ProfileForm")));
            // The test server derives the unionid from the code by prefixing "union_".
            Assert.Equal("union_wx-7", HjLocal.Get<DataAccount>("USER_ACCOUNT").unionid);
            // Exactly one login request is sent, and its body names the app's WeChat account.
            Assert.Contains("\"wechat_account\":\"appbeike\"", Requests("wechat/login_with_code").Single().Body);
            Run(13.5f);   // past 15 s from the tap: the login result stopped the timeout
            Assert.False(Active("Canvas/LoginButtons"));
            Assert.True(Active("Canvas/ProfileForm"));
        }

        [Fact]
        public void WithoutTheWechatAppTheWechatButtonsAreShown()
        {
            Open();
            Startup.WechatLoginButton.SetActive(false);
            Startup.WechatLoginButtonInMobile.SetActive(false);
            // wxAppNotInstall is called with an empty argument and turns both WeChat buttons back
            // on.
            Startup.wxAppNotInstall("");
            Assert.True(Startup.WechatLoginButton.activeSelf);
            Assert.True(Startup.WechatLoginButtonInMobile.activeSelf);
        }

        [Fact]
        public void TheQrPageMessageLogsInAndClosesTheView()
        {
            Open();
            Startup.ShowQrcodeWebview();
            UniWebView view = Component<UniWebView>("UniWebView");
            Assert.True(Active("Canvas/QrcodePop"));
            Assert.True(view.Visible);
            // The test waits for any status code first and only then asserts 200.
            Assert.True(RunUntil(() => view.LastStatusCode != 0));
            Assert.Equal(200, view.LastStatusCode);
            // The QR page is requested with the client and the site account in the query.
            Assert.Contains("/store/qrcode_login?client=unity&wechat_account=site", view.Url);

            string link = Regex.Match(view.Html, "uniwebview://[^\"]+").Value;
            // The login link is taken from the page's HTML, and its code is taken from the link's
            // query.
            string code = Regex.Match(link, "code=([^&]+)").Groups[1].Value;
            // Delivering the link as a web view message stands in for the page firing it. The
            // pop-up and the view are hidden at once.
            view.ReceiveMessage(link);
            Assert.False(Active("Canvas/QrcodePop"));
            Assert.False(view.Visible);

            Assert.True(RunUntil(() => Active("Canvas/ProfileForm")));
            // After login the web view is destroyed, which Unity's == reports as null.
            Assert.True(view == null);
            // The stored unionid follows from the code the page carried.
            Assert.Equal("union_" + code, Account.unionid);
            Assert.Contains("\"wechat_account\":\"site\"", Requests("wechat/login_with_code").Single().Body);
        }

        [Fact]
        public void ClosingTheQrViewBringsTheButtonsBack()
        {
            Open();
            // The WeChat tap comes first so that Loading is active when the QR view is closed.
            Startup.ClickWechatLogin();
            Startup.ShowQrcodeWebview();
            UniWebView view = Component<UniWebView>("UniWebView");
            Startup.closeQrcodeWebview();
            Assert.False(Active("Canvas/QrcodePop"));
            Assert.False(Active("Canvas/Loading"));
            Assert.True(Active("Canvas/LoginButtons"));
            // Closing hides the view at once and destroys it by the next frame.
            Assert.False(view.Visible);
            EngineHost.Step();
            Assert.True(view == null);
        }

        // ---- guest

        [Fact]
        public void GuestPanelGoesBackOrOnToTheProfileForm()
        {
            Open();
            Startup.ClickAnonymous();
            Assert.True(Active("Canvas/Anonymous"));
            Component<Button>("Canvas/Anonymous/BtnBack").onClick.Invoke();
            Assert.False(Active("Canvas/Anonymous"));
            // Back from the guest panel goes to neither the form nor the login.
            Assert.False(Active("Canvas/ProfileForm"));

            Startup.ClickAnonymous();
            Component<Button>("Canvas/Anonymous/BtnBack").onClick.Invoke();
            Startup.ClickAnonymous();
            // The sound play count is taken just before Continue, after two earlier opens of the
            // panel.
            int plays = SoundManager.instance.sfxSource.PlayCount;
            Component<Button>("Canvas/Anonymous/BtnContinue").onClick.Invoke();
            Assert.False(Active("Canvas/Anonymous"));
            Assert.True(Active("Canvas/ProfileForm"));
            Assert.Equal(plays + 1, SoundManager.instance.sfxSource.PlayCount); // one tap fills the form once
        }

        // ---- profile form

        static void SetProfile(string nickname, int sex, string birthday)
        {
            // This changes the global current profile in place, and ShowProfile reads from it.
            DataProfile p = HjGlobal.GetInstance().currentProfile;
            p.nickname = nickname;
            p.sex = sex;
            p.birthday = birthday;
        }

        /// <summary>
        /// Clip returns the clip name last assigned to the global sound manager's sfx source.
        /// </summary>
        static string Clip() { return GameObject.Find("GlobalSoundManager").GetComponent<SoundManager>().sfxSource.clip.name; }

        [Fact]
        public void ShowProfileFillsTheFormAndTheGenderTogglesSwitchThePreview()
        {
            Load("Startup");
            SetProfile("Lily", 0, "2015-3");
            Profile.ShowProfile();
            Assert.Equal("Lily", Component<Text>("Canvas/ProfileForm/Content/InputNickname/Text").text);
            // With a nickname present, the placeholder text is emptied.
            Assert.Equal("", Component<Text>("Canvas/ProfileForm/Content/InputNickname/Placeholder").text);
            // sex 0 selects the Girl toggle, the girl preview and the "girl" clip.
            Assert.True(Component<Toggle>("Canvas/ProfileForm/Content/ToggleGender/Girl").isOn);
            Assert.Equal("2015-3", Component<Text>("Canvas/ProfileForm/Content/InputBirthday/Text").text);
            Assert.True(Active("Canvas/ProfileForm/girlFront"));
            Assert.False(Active("Canvas/ProfileForm/boyFront"));
            Assert.Equal("girl", Clip());

            Component<Toggle>("Canvas/ProfileForm/Content/ToggleGender/Boy").isOn = true;
            // toggleGender is called by hand after setting Boy. It switches Girl off, swaps the
            // previews and plays "boy".
            Profile.toggleGender();
            Assert.False(Component<Toggle>("Canvas/ProfileForm/Content/ToggleGender/Girl").isOn);
            Assert.True(Active("Canvas/ProfileForm/boyFront"));
            Assert.False(Active("Canvas/ProfileForm/girlFront"));
            Assert.Equal("boy", Clip());
        }

        [Fact]
        public void BirthdayButtonsStayWithinTheirLimits()
        {
            Load("Startup");
            SetProfile("Lily", 1, "2018-11");
            Profile.ShowProfile();
            // From 2018-11, three increments each cap the year at 2019 and the month at 12.
            for (int i = 0; i < 3; i++) { Profile.increaseYear(); Profile.increaseMonth(); }
            Transform pop = Profile.YearMonthPop.transform;   // the pop-up stays closed here
            Assert.Equal("2019", pop.Find("Year/BirthYear").GetComponent<Text>().text);
            Assert.Equal("12", pop.Find("Month/BirthMonth").GetComponent<Text>().text);
            for (int i = 0; i < 20; i++) { Profile.decreaseYear(); Profile.decreaseMonth(); }
            // Twenty decrements stop at the lower limits, year 2002 and month 1, as shown in the
            // birthday field.
            Assert.Equal("2002-1", Component<Text>("Canvas/ProfileForm/Content/InputBirthday/Text").text);
        }

        static void FillForm(string nickname)
        {
            SetProfile("Lily", 1, "2015-3");
            Component<ProfileEdit>("StartupController").ShowProfile();
            Component<InputField>("Canvas/ProfileForm/Content/InputNickname").text = nickname;
            Component<Toggle>("Canvas/ProfileForm/Content/ToggleGender/Girl").isOn = true;
            // One increaseYear turns 2015-3 into 2016-3. Choosing Girl makes the saved sex 0.
            Component<ProfileEdit>("StartupController").increaseYear();
        }

        [Fact]
        public void SavingAtStartupStoresSyncsAndGoesHome()
        {
            Load("Startup");
            // LoginWithCode goes straight to the API, skipping the WeChat bridge.
            HjAPI.LoginWithCode("wx-3");
            Assert.True(RunUntil(() => Active("Canvas/ProfileForm") && Requests("profile/info").Length > 0));
            // The extra 0.5 s lets the profile/info answer reach the form before FillForm
            // overwrites it.
            Run(0.5f);
            FillForm("Tom");
            // Saving stores the profile locally before the method returns, so the checks that
            // follow need no frames.
            Profile.SaveProfileClicked();

            DataProfile stored = HjLocal.Get<DataProfile>("USER_CURRENT_PROFILE");
            Assert.Equal("Tom", stored.nickname);
            Assert.Equal(0, stored.sex);
            Assert.Equal("2016-3", stored.birthday);
            // The move to Home happens on the next frame.
            EngineHost.Step();
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
            Assert.True(RunUntil(() => Requests("unity_sync/sync").Length > 0));
            // A single sync is sent, carrying the profile as a DataProfile resource.
            JObject body = JObject.Parse(Requests("unity_sync/sync").Single().Body);
            Assert.Equal("DataProfile", (string)body["resource"]);
            Assert.Equal("Tom", (string)body["data"][0]["nickname"]);

            int infos = Requests("profile/info").Length;
            // The later profile/info answer must hold the saved nickname, sex and birthday.
            HjAPI.LoginWithCode("wx-3"); // the same account again: the server answers the saved profile
            Assert.True(RunUntil(() => Requests("profile/info").Length > infos));
            Run(0.5f);
            DataProfile answered = HjGlobal.GetInstance().currentProfile;
            Assert.Equal("Tom 0 2016-3", answered.nickname + " " + answered.sex + " " + answered.birthday);
        }

        [Fact]
        public void SavingInTheParentCenterClosesTheFormAndRefreshesTheHeader()
        {
            Load("Startup");
            Transform canvas = Find("Canvas").transform;
            ProfileEdit profile = Profile;
            // In parent-centre mode the form writes to header targets, which the test builds under
            // Canvas with Scenes.Node.
            profile.UsedFor = ProfileEdit.UsedEnum.ParentCenter;
            profile.ProfileNickname = Scenes.Node(canvas, "Header/Nickname", typeof(Text)).GetComponent<Text>();
            profile.ProfileAvatar = Scenes.Node(canvas, "Header/Avatar", typeof(RawImage));
            FillForm("Tom");
            profile.SaveProfileClicked();

            Assert.False(Active("Canvas/ProfileForm"));
            Assert.Equal("Tom", profile.ProfileNickname.text);
            // The header avatar switches to the girl texture because the form chose Girl.
            Assert.Equal("avatar_girl", profile.ProfileAvatar.GetComponent<RawImage>().texture.name);
            Assert.Equal("Tom", HjLocal.Get<DataProfile>("USER_CURRENT_PROFILE").nickname);
            EngineHost.Step();
            // Here saving only closes the form; the scene stays Startup.
            Assert.Equal("Startup", SceneManager.GetActiveScene().name);
        }
    }
}
