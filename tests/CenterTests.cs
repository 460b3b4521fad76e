// Issue 7: the personal center (medal wall, bag, pet) and the pet center (care actions, random idle).
using System.Collections.Generic;
using System.Linq;
using Com.Dravotix;
using Newtonsoft.Json.Linq;
using Spine.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests;

public class CenterTests : AppTest
{
    /// <summary>
    /// List is appended to a pop-up's path to reach the content node that holds its items.
    /// </summary>
    const string Token = "center-token", List = "/List/Viewport/Content";

    protected override void Build(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "Center") CenterScenes.BuildCenter();
        else if (scene.name == "PetCenter") CenterScenes.BuildPetCenter();
    }

    /// <summary>
    /// The account and profile go to the store before any scene loads; sex picks the background and
    /// the voices (1 gives BoyCenter and "_boy" clips, 0 gives GirlCenter and "_girl"), and coins
    /// becomes the shown count.
    /// </summary>
    static void SignIn(int sex, int coins = 0)
    {
        HjLocal.Save("USER_ACCOUNT", new DataAccount { accessToken = Token, nickname = "Mia", purchased = new JObject() });
        HjLocal.Save("USER_CURRENT_PROFILE", new DataProfile { uuid = "p-1", nickname = "Mia", sex = sex, beikes_count = coins });
    }

    /// Prizes saved to the server as the study map saves them.
    void WinPrizes(params (int kind, string prize)[] items)
    {
        // The account token makes the saves signed requests; each save's callback is awaited
        // before the next one is sent, so the prizes reach the server in the given order.
        HjGlobal.GetInstance().currentAccount = new DataAccount { accessToken = Token };
        int saved = 0;
        for (int i = 0; i < items.Length; i++)
        {
            HjRequest.SaveModel(new DataAwardItem { kind = items[i].kind, prize = items[i].prize, name = items[i].prize, count = 1 }, (req, resp) => saved++);
            Assert.True(RunUntil(() => saved == i + 1));
        }
    }

    void LoadCenter()
    {
        Load("Center");
        // The center has requested its award list once a unity_sync/list request asks for
        // resource=Award; the extra half second lets the response fill the lists.
        Assert.True(RunUntil(() => Requests("unity_sync/list").Any(r => r.Query.Contains("resource=Award"))));
        Run(0.5f);
    }

    /// <summary>
    /// The clip last set on the controller's effect source, which is the voice most recently
    /// chosen.
    /// </summary>
    static string Voice { get { return Object.FindObjectOfType<PersonalCenterController>().SFXAudioSource.clip.name; } }
    static void Click(string path) { Component<Button>("Canvas/" + path).Click(); EngineHost.Step(); }
    static bool Shown(string path) { return Active("Canvas/" + path); }
    static string[] Items(string pop) { return Find("Canvas/" + pop + List).transform.Cast<Transform>().Select(t => t.name).ToArray(); }
    /// <summary>
    /// Always looks under BoyCenter, so it works only for children signed in with sex 1.
    /// </summary>
    static SpineRandomIdle Character() { return Find("BoyCenter(Clone)/Character").GetComponent<SpineRandomIdle>(); }

    [Theory]
    [InlineData(1, "BoyCenter", "ranking_boy")]
    [InlineData(0, "GirlCenter", "ranking_girl")]
    public void TheCenterShowsTheChildsBackgroundCoinsMusicAndVoices(int sex, string background, string rankingVoice)
    {
        SignIn(sex, 23);
        LoadCenter();
        Assert.NotNull(Find(background + "(Clone)/Character"));
        Assert.Equal("23", Component<Text>("Canvas/Bar/BeikeCount").text);
        Assert.Equal("center_music", SoundManager.instance.musicSource.clip.name);

        Click("Bar/BtnRanking");
        // Opening the ranking sets the sex's ranking voice and leaves the back button shown.
        Assert.Equal((rankingVoice, true), (Voice, Shown("BtnBack")));
    }

    [Fact]
    public void TheAwardListFillsTheMedalWallAndTheBagAndTheFirstBagOpeningIsRemembered()
    {
        SignIn(1);
        // Kind 3 prizes end up on the medal wall and kind 2 prizes in the bag, each in the order
        // they were saved; the kind 1 beike appears in neither.
        WinPrizes((3, "medal_studymember"), (2, "fish"), (1, "beike"), (2, "carrot"), (3, "medal_busybee"), (2, "bone"));
        LoadCenter();

        Click("Bar/BtnMedal");
        // The medal wall hides the back button and pauses the character's random idles.
        Assert.Equal((true, false, false, "medal_boy"), (Shown("PopMedal"), Shown("BtnBack"), Character().EnableRandomAnimation, Voice));
        Assert.Equal(new[] { "medal_studymember", "medal_busybee" }, Items("PopMedal"));
        Assert.Equal("medal_busybee", Find("Canvas/PopMedal" + List + "/medal_busybee/prize").GetComponent<Image>().sprite.name);
        Run(2.5f);
        Assert.Equal("medal_boy", Voice); // no empty voice

        Click("PopMedal/BtnBack");
        Assert.Equal((false, true, true), (Shown("PopMedal"), Shown("BtnBack"), Character().EnableRandomAnimation));

        Click("Bar/BtnBag");
        Assert.Equal((false, "bag_boy"), (Shown("BtnBack"), Voice));
        Assert.Equal(new[] { "fish", "carrot" }, Items("PopBag"));
        Transform carrot = Find("Canvas/PopBag" + List + "/carrot").transform;
        Assert.Equal("carrot", carrot.Find("prize").GetComponent<Image>().sprite.name);
        // The carrot's outer and inner frames are coloured FCDE83 and F4BE5D.
        Assert.Equal("FCDE83/F4BE5D", string.Join("/", new[] { "bkouter", "bkinner" }.Select(n => ColorUtility.ToHtmlStringRGB(carrot.Find(n).GetComponent<Image>().color))));

        // About two seconds after the first bag opening, the voice turns into firsttime_bag and
        // the store records the bag as opened; the second opening below keeps bag_boy.
        Run(2.1f); // the first opening only: the first-time voice, remembered in the store
        Assert.Equal("firsttime_bag", Voice);
        Assert.True(HjLocal.Get<UsageHistory>("hj_usage_history").track_bag_openned);
        Click("PopBag/BtnBack");
        Click("Bar/BtnBag");
        Run(2.5f);
        Assert.Equal("bag_boy", Voice);
    }

    [Fact]
    public void EmptyWallsPlayTheirEmptyVoice()
    {
        SignIn(0);
        // Marking the bag as already opened keeps the first-time voice from replacing the
        // empty-bag voice.
        HjLocal.Save("hj_usage_history", new UsageHistory { track_bag_openned = true });
        LoadCenter();

        Click("Bar/BtnMedal");
        Assert.Empty(Items("PopMedal"));
        Run(2.1f);
        Assert.Equal("empty_medal", Voice);
        Click("PopMedal/BtnBack");

        Click("Bar/BtnBag");
        Assert.Equal("bag_girl", Voice);
        Run(2.1f);
        Assert.Equal("empty_bag", Voice);
    }

    [Fact]
    public void ShowPopBagOpensTheBagAtOnce()
    {
        SignIn(1);
        WinPrizes((2, "carrot"));
        HjGlobal.GetInstance().SceneParams["ShowPopBag"] = true;
        Load("Center");
        // The ShowPopBag scene parameter opens the bag straight away and is removed once used.
        Assert.Equal((true, false, false), (Shown("PopBag"), Shown("BtnBack"), HjGlobal.GetInstance().SceneParams.ContainsKey("ShowPopBag")));
        // The items appear only once the award list arrives, so the test waits for them.
        Assert.True(RunUntil(() => Items("PopBag").SequenceEqual(new[] { "carrot" }), 5f));
    }

    [Fact]
    public void ThePetTapOrGoPetCenterRecordsTheBackSceneAndLoadsThePetCenter()
    {
        SignIn(1);
        LoadCenter();
        // A tap at the origin hits the pet, which loads PetCenter and records Center as the back
        // scene under "petcenter".
        Input.Tap(Vector3.zero);
        Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "PetCenter", 1f));
        Assert.Equal("Center", HjGlobal.GetInstance().BackSceneHash["petcenter"]);

        LoadCenter();
        Click("Bar/BtnBag");
        Input.Tap(Vector3.zero); // behind an open pop-up the pet does nothing
        Run(0.5f);
        Assert.Equal("Center", SceneManager.GetActiveScene().name);
        Click("PopBag/GoPetCenter");
        Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "PetCenter", 1f));
    }

    // ---- pet center

    static SkeletonAnimation Pet { get { return Component<SkeletonAnimation>("Pet"); } }
    static SpineRandomIdle PetIdle { get { return Component<SpineRandomIdle>("Pet"); } }

    [Fact]
    public void CareActionsPlayTheirAnimationAndSoundAndPauseTheIdleFor3Seconds()
    {
        Load("PetCenter");
        Assert.Equal("pet_music", SoundManager.instance.musicSource.clip.name);
        AudioSource sfx = Component<AudioSource>("PetController");
        // The animation name differs from the clip name for the shower ("bath") and play ("top")
        // buttons.
        foreach (var (button, anim, clip) in new[] { ("BtnSleep", "sleep", "sleep"), ("BtnShower", "bath", "shower"), ("BtnPlay", "top", "play"), ("BtnFood", "eat", "eat") })
        {
            Click("" + button);
            Assert.Equal(anim, Pet.AnimationName);
            Assert.Equal(clip, sfx.clip.name);
            Assert.True(sfx.isPlaying);
            Assert.False(PetIdle.EnableRandomAnimation);
        }
        // Each click pauses the random idle: it is still paused 2.8 seconds after the clicks and
        // resumes by 3.1 seconds, a pause of about 3 seconds.
        Run(2.8f);
        Assert.False(PetIdle.EnableRandomAnimation);
        Run(0.3f);
        Assert.True(PetIdle.EnableRandomAnimation);
    }

    [Fact]
    public void TheRandomIdlePlaysAnIdleWithItsVoiceEvery3To10SecondsPausesStillAndStops()
    {
        // A fixed seed makes the choice of idle and the waits between idles repeatable.
        Random.InitState(7);
        Load("PetCenter");
        AudioSource voice = Component<AudioSource>("Pet");
        // The list starts at 0, so the first wait is measured from the scene load.
        var starts = new List<float> { 0f };
        while (Time.time < 40f)
        {
            EngineHost.Step();
            if (Pet.AnimationName == "idle") continue;
            // The 0.05 margin allows for a wait of 10 seconds ending inside a frame step.
            Assert.InRange(Time.time - starts.Last(), 3f, 10.05f);
            starts.Add(Time.time);
            Assert.Equal(Pet.AnimationName + "_voice", voice.LastOneShot.name);
            // The pose goes back to "idle" when the voice clip ends: 1 second after wave and 2
            // seconds after jump.
            float clipEnd = Time.time + voice.LastOneShot.length;
            Assert.True(RunUntil(() => Pet.AnimationName == "idle", 3f));
            Assert.InRange(Time.time, clipEnd - 0.05f, clipEnd + 0.05f);
        }
        // Over 40 seconds, waits of 3 to 10 seconds plus the clip lengths allow between 5 and 14
        // idle starts, the first of which is the 0 in starts.
        Assert.InRange(starts.Count, 5, 14);
        Assert.Contains("wave", Pet.AnimationState.Played);
        Assert.Contains("jump", Pet.AnimationState.Played);

        PetIdle.EnableStillAnimation = true; // a still pause clears the pose before the next idle
        PetIdle.MinStill = PetIdle.MaxStill = 2f;
        // The clearing happens within 11 seconds, the 10-second maximum wait plus a margin.
        Assert.True(RunUntil(() => Pet.AnimationName == null, 11f));
        float cleared = Time.time;
        Assert.True(RunUntil(() => Pet.AnimationName != null, 3f));
        Assert.InRange(Time.time - cleared, 1.95f, 2.05f);
        Assert.True(RunUntil(() => Pet.AnimationName == "idle", 3f));

        // Stopping the idles means nothing new plays, even over 12 seconds, longer than the
        // longest wait.
        PetIdle.stopAnimationAudio();
        int played = Pet.AnimationState.Played.Count;
        Run(12f);
        Assert.Equal(played, Pet.AnimationState.Played.Count);
    }

    [Fact]
    public void TheBlinkReplaysEveryWaitTime()
    {
        Load("PetCenter");
        // One blink plays on load; with WaitTime 2 it replays at 2 and 4 seconds, so five seconds
        // give three blinks.
        var blinks = Component<SkeletonAnimation>("Eyes").AnimationState.Played;
        Assert.Single(blinks);
        Run(5f);
        Assert.Equal(new[] { "blink", "blink", "blink" }, blinks);
    }
}
