// Issue 4: the host's part for Home and ParentCenter (as the scene files would build them), plus the
// sign-in a test starts from and the parent gate's keypad.
using System;
using Com.Dravotix;
using Michsky.UI.ModernUIPack;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Dravotix.Example.Scenes;

namespace Dravotix.Tests;

/// <summary>
/// A base for Home and ParentCenter tests. Build makes those two scenes, gives every other scene
/// named in SceneObjects only a Back button under the common canvas, and passes the rest to
/// AppTest.
/// </summary>
public abstract class HomeSceneTest : AppTest
{
    /// <summary>
    /// The order matters: BuildHome places each object's collider at x = 100 × (index + 1), and
    /// HomeTests.TapOn taps at the same spot.
    /// </summary>
    public static readonly string[] SceneObjects = { "Textbook", "Library", "Chapter", "Center", "Game" };
    protected static HjGlobal G { get { return HjGlobal.GetInstance(); } }

    protected override void Build(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "Home") BuildHome();
        else if (scene.name == "ParentCenter") BuildParentCenter();
        else if (Array.IndexOf(SceneObjects, scene.name) >= 0) Node(Common().transform, "BtnBack", typeof(Button), typeof(BtnBack));
        else base.Build(scene, mode);
    }

    /// A signed-in account and its profile, in memory and in the store (as a previous scene left them).
    protected static void SignIn(int sex = 1, Action<DataAccount> account = null)
    {
        HjGlobal g = G;
        g.currentAccount = new DataAccount { accessToken = "token-4", nickname = "Mia", purchased = new JObject() };
        // The callback runs before saving, so a test can change the account (for example its VIP
        // expiry) and the change is stored too.
        account?.Invoke(g.currentAccount);
        g.currentProfile = new DataProfile { uuid = "profile-4", nickname = "Mia", birthday = "2018-3", sex = sex,
            days_count = 7, books_count = 3, practises_count = 12 };
        // Saves what was set in memory, so a scene that reads the store finds the same account and
        // profile.
        HjLocal.SaveCurrentAccount();
        HjLocal.SaveCurrentProfile();
    }

    /// The parent gate's layout: Left/Formula texts, the keypad under Right, Close.
    static GameObject Gate(Transform parent, string path)
    {
        GameObject gate = Node(parent, path);
        Transform t = gate.transform;
        foreach (string n in new[] { "Num1", "Num2", "Answer" }) Node(t, "Left/Formula/" + n, typeof(Text));
        // Keys 1 to 11 go under Right. Press sends digit 0 to key "10". HomeTests shows key "11"
        // removing the last typed digit.
        for (int key = 1; key <= 11; key++) Node(t, "Right/" + key, typeof(Button));
        Node(t, "Close", typeof(Button));
        gate.AddComponent<ParentConfirm>();
        // The gate starts hidden and is shown by the parent buttons.
        gate.SetActive(false);
        return gate;
    }

    /// Types digits on the gate found at path ("0" is the key "10").
    protected static void Press(string gatePath, string digits)
    {
        // Each character clicks one key. For example, "20" clicks "2" and then "10".
        foreach (char d in digits) Component<Button>(gatePath + "/Right/" + (d == '0' ? "10" : d.ToString())).Click();
    }

    protected static int Product(string gatePath)
    {
        // Multiplies the two shown numbers; HomeTests types this product as the accepted answer.
        return int.Parse(Component<Text>(gatePath + "/Left/Formula/Num1").text) * int.Parse(Component<Text>(gatePath + "/Left/Formula/Num2").text);
    }

    public static void BuildHome()
    {
        GameObject canvas = Common();
        Transform c = canvas.transform;
        // The root stays inactive while its components' fields are assigned, and is only activated
        // at the end of BuildHome.
        GameObject root = Inactive("HomeController");
        HomeController home = root.AddComponent<HomeController>();
        home.PathCamera = Node(null, "PathCamera", typeof(Camera)).GetComponent<Camera>();
        home.mainCanvas = canvas;
        home.boy = Node(root.transform, "Characters/boy");
        (home.girl = Node(root.transform, "Characters/girl")).SetActive(false);
        (home.btnBuy = Node(c, "Toolbar/BtnBuy", typeof(Button))).SetActive(false);
        for (int i = 0; i < SceneObjects.Length; i++)
        {
            GameObject o = Node(root.transform, "Map/" + SceneObjects[i], typeof(BoxCollider));
            // Box i sits at (100 × (i + 1), 100), 50 units wide. "Textbook", at index 0, is
            // centred at (100, 100).
            o.transform.localPosition = new Vector3(100 * (i + 1), 100, 0);
            o.GetComponent<BoxCollider>().size = new Vector3(50, 50, 1);
        }

        ParentConfirmWindow window = root.AddComponent<ParentConfirmWindow>();
        window.BtnParent = Node(c, "Toolbar/BtnParent", typeof(Button)).GetComponent<Button>();
        window.BtnParentAndBuy = Node(c, "Toolbar/BtnParentAndBuy", typeof(Button)).GetComponent<Button>();
        Node(root.transform, "Mask").SetActive(false);
        window.popContainer = Node(c, "PopContainer");
        window.ParentConfirmGo = Gate(window.popContainer.transform, "ParentConfirm");
        // With disableGoStore set, passing Home's gate does not open the membership panel (see
        // HomeTests).
        window.ParentConfirmGo.GetComponent<ParentConfirm>().disableGoStore = true;
        window.popContainer.SetActive(false);
        root.SetActive(true);
    }

    public static void BuildParentCenter()
    {
        Transform c = Common().transform;
        // A shortcut that creates nodes under the common canvas.
        GameObject N(string path, params Type[] types) { return Node(c, path, types); }
        GameObject root = Inactive("ParentCenterController");
        ParentCenterController pc = root.AddComponent<ParentCenterController>();
        pc.ProfileGo = N("Header/Profile");
        RawImage avatar = N("Header/Profile/Avatar", typeof(RawImage)).GetComponent<RawImage>();
        Text nickname = N("Header/Profile/Nickname", typeof(Text)).GetComponent<Text>();
        pc.LoginGo = N("Header/BtnLogin", typeof(Button));
        pc.membershipButton = N("Header/BtnMembership", typeof(Button));
        N("Header/BtnMembership/Text", typeof(Text));
        N("Header/BtnMembership/Date", typeof(Text));
        pc.membershipGo = N("Membership");
        pc.monthImg = N("Membership/Month", typeof(Image)).GetComponent<Image>();
        pc.month6Img = N("Membership/Month6", typeof(Image)).GetComponent<Image>();
        pc.yearImg = N("Membership/Year", typeof(Image)).GetComponent<Image>();
        pc.StatsGo = N("Stats");
        foreach (string s in new[] { "Day", "Course", "Practise" }) N("Stats/" + s + "/Count", typeof(Text));
        pc.ToggleMusicGo = N("Settings");
        N("Settings/Music/Toggle", typeof(SwitchAnim));
        N("Settings/Audio/Toggle", typeof(SwitchAnim));
        pc.mobileLoginGo = N("Bind/BtnMobile", typeof(Button));
        pc.wechatLoginGo = N("Bind/BtnWechat", typeof(Button));
        pc.mobilePanel = N("MobilePanel");
        N("MobilePanel/Content/InputMobile/Text", typeof(Text));
        N("MobilePanel/Content/InputCode/Text", typeof(Text));
        N("UseCodePanel/Content/HjUiInput/Text", typeof(Text));
        pc.SFXAudioSource = root.AddComponent<AudioSource>();
        pc.ProfileFormGo = ProfileForm(c);
        // Each assignment inside the array sets the controller's field and also adds the object to
        // the list hidden below.
        foreach (GameObject hidden in new[] { pc.LoginGo, pc.membershipGo, pc.mobilePanel, pc.qrcodePandel = N("QrcodePanel"),
            pc.JoinGroup = N("JoinGroup"), pc.UseCodePanel = N("UseCodePanel"),
            pc.UseCodeButton = N("BtnUseCode", typeof(Button)), pc.webviewToolbar = N("WebviewToolbar"), pc.vipDetailPanel = N("VipDetail") })
            hidden.SetActive(false);

        // ProfileEdit on the same root reuses the controller's sound source and profile form, and
        // shows the header's nickname and avatar.
        ProfileEdit profile = root.AddComponent<ProfileEdit>();
        profile.UsedFor = ProfileEdit.UsedEnum.ParentCenter;
        profile.SFXAudioSource = pc.SFXAudioSource;
        profile.ProfileFormGo = pc.ProfileFormGo;
        profile.ProfileNickname = nickname;
        profile.ProfileAvatar = avatar.gameObject;
        profile.YearMonthPop = YearMonthPop(c);
        N("BtnBack", typeof(Button), typeof(BtnBack));
        root.SetActive(true);
    }
}
