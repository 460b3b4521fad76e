// Issue 4: Home, its parent gate, the loading screen and the member tip.
using System;
using System.Linq;
using com.ootii.Messages;
using Com.Dravotix;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests;

/// <summary>
/// Tests for Home, its parent gate, the shared loading screen and the member tip.
/// </summary>
public class HomeTests : HomeSceneTest
{
    const string Gate = "Canvas/PopContainer/ParentConfirm";

    static HomeController Home { get { return Find("HomeController").GetComponent<HomeController>(); } }
    static string Scene { get { return SceneManager.GetActiveScene().name; } }
    /// <summary>
    /// Returns null instead of throwing when no clip has played yet.
    /// </summary>
    static string Sfx { get { return SoundManager.instance.sfxSource.clip?.name; } }
    static void Click(string path) { Component<Button>(path).Click(); }
    /// <summary>
    /// Takes the last matching child, so the newest clone is found when several exist.
    /// </summary>
    static Transform CanvasChild(string prefix) { return Find("Canvas").transform.Cast<Transform>().Last(t => t.name.StartsWith(prefix)); }

    /// A mouse up over the named scene object's box, and the frames it takes.
    static void TapOn(string name)
    {
        // Taps where BuildHome put the named object's box. For example, "Center" at index 3 is
        // tapped at (400, 100, 0).
        Input.Tap(new Vector3(100 * (Array.IndexOf(SceneObjects, name) + 1), 100, 0));
        EngineHost.RunFrames(2);
    }

    [Fact]
    public void AGirlsHomeShowsTheGirl()
    {
        SignIn(sex: 0);
        Load("Home");
        Assert.True(Active("HomeController/Characters/girl"));
        Assert.False(Active("HomeController/Characters/boy"));
    }

    [Fact]
    public void AGuestHomeShowsBuyAndLoginAndPlaysTheMusic()
    {
        Load("Home");
        Assert.True(Active("Canvas/Toolbar/BtnBuy"));
        AudioSource music = SoundManager.instance.musicSource;
        Assert.True(music.clip.name == "home" && music.isPlaying);
        CanvasChild("Login").GetComponent<Button>().Click();
        Assert.True(HjUtil.GetSceneParamsBool("LoginOnly"));
        EngineHost.Step();
        Assert.Equal("Startup", Scene);
    }

    [Fact]
    public void TappingASceneObjectGoesThereAndBackReturns()
    {
        SignIn();
        Load("Home");
        Home.PopShowed();
        TapOn("Textbook");
        Home.PopHided();
        Home.OnStartDrag();
        TapOn("Textbook");
        Home.OnEndDrag();
        TapOn("Textbook");
        // Taps made while a pop-up shows, during a drag, and right after a drag ends all leave the
        // scene as Home. Only after 0.2 seconds does a tap go to Textbook.
        Assert.Equal("Home", Scene); // ignored while a pop-up shows or a drag has just ended
        Run(0.2f);
        TapOn("Textbook");
        Assert.Equal("Textbook", Scene);
        // The back target is recorded under the lowercase scene name.
        Assert.Equal("Home", G.BackSceneHash["textbook"]);
        Assert.Equal("textbook", Sfx);
        Click("Canvas/BtnBack");
        EngineHost.Step();
        Assert.Equal("Home", Scene);
    }

    [Fact]
    public void TheParentGateTakesOnlyTheRightProduct()
    {
        // Seeds Unity's random generator so each run of this test starts from the same state.
        UnityEngine.Random.InitState(7);
        Load("Home");
        G.parentShouldGoBuy = true;
        Click("Canvas/Toolbar/BtnParent");
        Assert.False(G.parentShouldGoBuy);
        Assert.True(Active("HomeController/Mask") && Active(Gate) && Home.popShowed);
        bool? result = null;
        MessageDispatcher.AddListener("PARENT_CONFIRM_RESULT", m => result = (bool)m.Data);
        // The wrong answer keeps the first digit and adds one to the second, mod 10: "24" gives
        // "25" and "29" gives "20".
        string right = Product(Gate).ToString(), wrong = right[0] + ((right[1] - '0' + 1) % 10).ToString();
        Text answer = Component<Text>(Gate + "/Left/Formula/Answer");

        // After two wrong digits the result is false. A third digit leaves the two-digit answer as
        // it is and plays the error sound.
        Press(Gate, wrong);
        Assert.False(result);
        Press(Gate, "5");
        Assert.Equal(wrong, answer.text);
        Assert.Equal("ui_menu_button_error_04", Sfx);
        // Key 11 drops the last digit, leaving the first digit, which the right answer shares.
        Click(Gate + "/Right/11");
        Assert.Equal(right.Substring(0, 1), answer.text);
        EngineHost.Step();
        Assert.Equal("Home", Scene);
        // Typing the right second digit gives true, and one step later the scene is ParentCenter.
        Press(Gate, right.Substring(1));
        Assert.True(result);
        EngineHost.Step();
        Assert.Equal("ParentCenter", Scene);
        Assert.Equal("Home", G.BackSceneHash["parentcenter"]);
        Assert.False(Active("Canvas/Membership")); // the Home gate has disableGoStore
    }

    [Fact]
    public void ParentAndBuySetsBuyingAndCloseHidesTheGate()
    {
        Load("Home");
        Click("Canvas/Toolbar/BtnParentAndBuy");
        Assert.True(G.parentShouldGoBuy && Active(Gate));
        Click(Gate + "/Close");
        Assert.False(Active(Gate) || Active("Canvas/PopContainer") || Active("HomeController/Mask"));
        // Close hides the gate at once, but popShowed stays true until shortly after.
        Assert.True(Home.popShowed);
        Run(0.3f);
        Assert.False(Home.popShowed);
    }

    /// <summary>
    /// Listens for MsgLoadingClosed on the scene object, the method the close button is expected to
    /// reach.
    /// </summary>
    class LoadingReceiver : MonoBehaviour
    {
        public bool Closed;
        void MsgLoadingClosed() { Closed = true; }
    }

    [Fact]
    public void HjLoadingShowsHidesAndCancels()
    {
        UnityEngine.Random.InitState(4);
        // The Canvas object is made first because the loading screen is parented under it.
        GameObject canvas = new GameObject("Canvas"), scene = new GameObject("Scene");
        scene.AddComponent<HjLoading>();
        LoadingReceiver receiver = scene.AddComponent<LoadingReceiver>();
        // One step lets HjLoading create the loading object, which starts hidden.
        EngineHost.Step();
        GameObject loading = G.currentLoading;
        Assert.StartsWith("loading", loading.name);
        Assert.Same(canvas.transform, loading.transform.parent);
        Assert.False(loading.activeSelf);
        HjGui.ShowLoading();
        Assert.True(loading.activeSelf);
        HjGui.HideLoading();
        Assert.False(loading.activeSelf);
        HjGui.ShowLoading();
        // Closing cancels the loading: the global cancel flag is set and the scene object gets the
        // message.
        loading.transform.Find("close").GetComponent<Button>().Click();
        Assert.False(loading.activeSelf);
        Assert.True(G.cancelLoading && receiver.Closed);
    }

    [Fact]
    public void TheMemberTipPlaysItsTipClosesOrOpensTheGate()
    {
        SignIn();
        Load("Home");
        HjGui.ShowMemberTip();
        EngineHost.Step();
        Assert.Equal("parent_tips", Sfx);
        GameObject tip = CanvasChild("MemberTips").gameObject;
        tip.transform.Find("GoMembership/Close").GetComponent<Button>().Click();
        Assert.False(tip.activeSelf);
        EngineHost.Step();
        // The tip is hidden at once and destroyed by the next step, so it then equals null.
        Assert.True(tip == null);

        HjGui.ShowMemberTip();
        EngineHost.Step();
        tip = CanvasChild("MemberTips").gameObject;
        // Tapping the tip's background shows its own gate. The right product sets the buy flag,
        // and the parent center then opens Membership and clears the flag.
        tip.transform.Find("GoMembership/bg").GetComponent<Button>().Click();
        string gate = "Canvas/" + tip.name + "/ParentConfirm";
        Assert.True(Active(gate) && !Active("Canvas/" + tip.name + "/GoMembership"));
        Press(gate, Product(gate).ToString());
        Assert.True(G.parentShouldGoBuy);
        EngineHost.Step();
        Assert.True(Active("Canvas/Membership")); // the parent center opens it once
        Assert.False(G.parentShouldGoBuy);
    }
}
