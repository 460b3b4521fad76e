// Issue 5: the study map (Chapter), lesson rewards and subjects.
using System;
using System.Linq;
using Com.Dravotix;
using Com.LuisPedroFonseca.ProCamera2D;
using Newtonsoft.Json.Linq;
using Spine.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests;

/// <summary>
/// Tests for the Chapter scene. Each test saves a profile and progress with Store and opens the map
/// with Open. It then taps points, day buttons or the pop-up, or sends web-view messages. It checks
/// UI paths, sound clip names, the stored progress and the requests the test server recorded.
/// </summary>
public class ChapterTests : AppTest
{
    /// <summary>
    /// The level pop-up, the lesson-done pop-up, the prize items pop-up and the toolbar's day
    /// number. Items ends in a slash so child names can be appended to it directly.
    /// </summary>
    const string Pop = "Canvas/LevelPop", Done = "Canvas/Pops/PopLevelDone", Items = "Canvas/Pops/PopItems/", Order = "Canvas/TopToolbar/ChapterTitle/CircleInner/Order";

    /// <summary>
    /// Only "Chapter" is built by ChapterScenes here. Every other scene falls back to AppTest's
    /// builder.
    /// </summary>
    protected override void Build(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "Chapter") ChapterScenes.BuildChapter();
        else base.Build(scene, mode);
    }

    /// A boy's profile on a map, its progress and, unless a guest, an account (VIP if asked).
    static void Store(int day, int level, string token = "token-5", bool vip = false, int map = 46)
    {
        HjGlobal g = HjGlobal.GetInstance();
        // Resets the day index and the progress object held by the shared global instance, so
        // nothing an earlier test left there carries over.
        g.chapterDayIdx = -1;
        g.studyMapProgress = new DataStudyMap();
        g.currentProfile = new DataProfile { uuid = "p-5", sex = 1, current_study_map_id = map, beikes_count = 7 };
        HjLocal.SaveCurrentProfile();
        // Progress is saved under "studymap_" plus the map id: map 46 gives "studymap_46", the
        // same name as the map resource the first test expects to be requested.
        HjLocal.SaveStudyMapProgress("studymap_" + map, day, level);
        // A null token saves no account, which is how the guest test starts. With vip the expiry
        // is a year ahead; without it, it is default(DateTime).
        if (token != null)
            HjLocal.Save("USER_ACCOUNT", new DataAccount { accessToken = token, purchased = new JObject(), vipExpiredAt = vip ? DateTime.Now.AddYears(1) : default });
    }

    /// Opens the map; waits until the character stands at its level with the pop-up shown.
    Chapter Open(int day, int level, bool vip = false, int map = 46)
    {
        Store(day, level, vip: vip, map: map);
        Load("Chapter");
        // Waits up to 30 seconds for the pop-up and the idle animation, then runs half a second
        // more before looking up the Chapter in the scene.
        Wait(() => PopShown());
        Run(0.5f);
        return Current();
    }

    /// <summary>
    /// Turns RunUntil's result into an assertion, so a timeout fails the test at that point instead
    /// of letting it continue.
    /// </summary>
    static void Wait(Func<bool> condition, float seconds = 30f) => Assert.True(RunUntil(condition, seconds));
    static SkeletonAnimation Character() => Find("Chapter/Character")?.GetComponent<SkeletonAnimation>();
    /// <summary>
    /// Needs the pop-up active, a character present and an animation name starting with "idle".
    /// Given a title, it also compares the pop-up's Title text.
    /// </summary>
    static bool PopShown(string title = null) => Active(Pop) && Character() != null && Character().AnimationName.StartsWith("idle") && (title == null || Text(Pop + "/Title") == title);
    static Transform[] Children(string path) => Find(path).transform.Cast<Transform>().ToArray();
    /// <summary>
    /// Uses ?. on Find's result, unlike the overload below, which calls Find on the given transform
    /// directly.
    /// </summary>
    static string Text(string path) => Find(path)?.GetComponent<Text>().text;
    static string Text(Transform t, string child) => t.Find(child).GetComponent<Text>().text;
    static bool On(Transform t, string child) => t.Find(child).gameObject.activeSelf;
    /// <summary>
    /// Sfx reads the Chapter's own audio source and GlobalSfx reads SoundManager's. The tests
    /// expect point taps and locked sounds on the first, and day changes on the second.
    /// </summary>
    static string Sfx() => Find("Chapter").GetComponent<Chapter>().SFXAudioSource.clip.name;
    static string GlobalSfx() => SoundManager.instance.sfxSource.clip.name;
    /// <summary>
    /// Packs day, level and free mode as ints. For example, finishing day 0 level 0 gives {0, 1,
    /// 0}.
    /// </summary>
    static int[] Progress() { DataStudyMap p = HjGlobal.GetInstance().studyMapProgress; return new[] { p.dayIdx, p.levelIdx, p.freemode ? 1 : 0 }; }
    static Transform Point(int i) => Find("Chapter/Elements/Background2").transform.GetChild(i);
    static Chapter Current() => UnityEngine.Object.FindObjectOfType<Chapter>();

    /// A tap on a collider; a day button is moved to a free spot first (both sit at 0,0).
    static void Tap(Transform t, float freeX = 0)
    {
        // When freeX is above zero, the button is moved to (freeX, 2000, 0). This is why the next
        // and previous taps pass different x values (2000 and 2100).
        if (freeX > 0) t.position = new Vector3(freeX, 2000, 0);
        Input.Tap(t.position);
        Run(0.1f);
    }

    static void Tap(string day, float freeX) => Tap(Find("Chapter/Elements/Background1/" + day).transform, freeX);
    /// <summary>
    /// Calls OnPointerDown directly with a null event, so no hit testing or collider is involved.
    /// </summary>
    static void TapPop() => Component<MapIcon>(Pop).OnPointerDown(null);

    static UniWebView PlayLesson()
    {
        TapPop();
        UniWebView view = Find("Chapter").GetComponent<UniWebView>();
        // Blocks until the web view reports status 200, so callers can send messages to a loaded
        // page.
        Wait(() => view.LastStatusCode == 200);
        return view;
    }

    /// <summary>
    /// Sends the "hj_scene_done" action message to the lesson's web view.
    /// </summary>
    static void FinishLesson() => PlayLesson().ReceiveMessage("uniwebview://action?cmd=hj_scene_done");

    JObject[] Synced(string resource)
    {
        // Parses every unity_sync/sync body, keeps those whose resource matches and flattens their
        // data arrays. Items from several sync posts therefore add up in one array.
        return Requests("unity_sync/sync").Select(r => JObject.Parse(r.Body)).Where(b => (string)b["resource"] == resource).SelectMany(b => b["data"]).Cast<JObject>().ToArray();
    }

    [Fact]
    public void MapShowsTheDayPointsAndWalksToTheReachedLevel()
    {
        // Day index 1 and level 1. The toolbar order shows "2", the day index plus one.
        Open(1, 1);
        Assert.Contains(Requests("studymap_46.json"), r => r.Host == "resources.example");
        Assert.Equal("7", Text("Canvas/TopToolbar/Beike/Count"));
        Assert.Equal("2 My Family 家庭", string.Join(" ", new[] { "CircleInner/Order", "Title", "Subtitle" }.Select(t => Text("Canvas/TopToolbar/ChapterTitle/" + t))));
        Transform[] points = Children("Chapter/Elements/Background2");
        Assert.Equal(new[] { "MapPoint", "MapPoint", "MapGiftPoint" }, points.Select(p => p.name));
        // Only point 0 is checked, since only the level before the reached one is done. The gift
        // point comes third.
        Assert.Equal(new[] { true, false, false }, points.Select(p => On(p, "Check")));
        Assert.Equal(new Color32(255, 160, 40, 255), (Color32)points[0].Find("Oval").GetComponent<SpriteRenderer>().color);

        // The character's x must match point 1 to one decimal place.
        Assert.Equal(points[1].position.x, Character().transform.position.x, 1);
        Assert.Contains("run", Character().AnimationState.Played);
        Assert.True(ProCamera2D.Instance.HasCameraTarget(Character().transform));
        Assert.True(PopShown("Animals") && !Active(Pop + "/Lock"));
        Assert.Equal("chapter_boy_music", SoundManager.instance.musicSource.clip.name);
        // The avatar sprite arrives after the pop-up, so it is waited for separately.
        Wait(() => Component<ProceduralImage>(Pop + "/Avatar").sprite != null);
    }

    [Fact]
    public void TapsMoveToAPointOrChangeTheDayUnlessNextIsLocked()
    {
        Open(1, 1);
        // Point 0 is a level already done. The character walks there and the pop-up switches to
        // its title.
        Tap(Point(0));
        Assert.Equal("click", Sfx());
        Assert.Equal("walk", Character().AnimationName);
        Wait(() => PopShown("My Family"), 3f);

        // Progress is at day 1, so the next day is locked and only a sound plays.
        Tap("next", 2000);
        Assert.Equal("locked_next", Sfx());

        // Going back to day 0 reloads its points: the title becomes "Hello!" and the order "1".
        // Next then returns to day 1.
        Tap("previous", 2100);
        Assert.Equal("previous", GlobalSfx());
        Wait(() => PopShown("Hello!") && Text(Order) == "1");
        Tap("next", 2000);
        Assert.Equal("next", GlobalSfx());
        Wait(() => PopShown("Animals") && Text(Order) == "2");
    }

    [Fact]
    public void DayZeroLessonOpensInTheWebViewAndBackReopensPopUp()
    {
        // Day 0 opens with no membership or purchase, in contrast to the next test.
        Open(0, 0);
        UniWebView view = PlayLesson();
        GameObject loading = HjGlobal.GetInstance().currentLoading;
        Assert.True(!Active(Pop) && loading.activeSelf);
        // The scene id uses one-based numbers: map 46, day index 0 and level 0 give sm46-d1-l1.
        // The access token is passed in the query.
        Assert.Contains("app.example/api/v1/scenes/sm46-d1-l1/a.html?", view.Url);
        Assert.Contains("access_token=token-5", view.Url);
        // For three seconds the loading screen covers the web view; after that the view is visible
        // and the loading screen hidden.
        Run(3f);
        Assert.True(view.Visible && !loading.activeSelf);

        // The "scene-back" message hides the view and brings the same level's pop-up back.
        view.ReceiveMessage("uniwebview://action?cmd=scene-back");
        Run(0.2f);
        Assert.False(view.Visible);
        Assert.True(PopShown("Hello!"));
    }

    [Fact]
    public void LaterDaysNeedVipOrPurchaseElseMemberTip()
    {
        Open(1, 0);
        TapPop();
        Run(0.2f);
        // Without VIP or a purchase, tapping day 1's lesson only adds a MemberTips clone under the
        // canvas.
        Assert.NotNull(Find("Canvas").transform.Find("MemberTips(Clone)"));

        Open(1, 0, vip: true);
        TapPop();
        // With VIP the day 1 lesson (sm46-d2-l1) is requested.
        Wait(() => Requests("sm46-d2-l1/a.html").Length == 1);

        Server.SetPurchase("studymap_46");
        Open(1, 0);
        // Waits until the account in memory lists the purchase set on the server. The expected
        // count of 2 includes the VIP run's request.
        Wait(() => HjGlobal.GetInstance().currentAccount.purchased["studymap_46"] != null);
        TapPop();
        Wait(() => Requests("sm46-d2-l1/a.html").Length == 2);

        // A level past the reached one is locked: greyed with the lock, and a tap plays its sound.
        Tap(Point(2));
        Wait(() => PopShown("Fruits"), 3f);
        Assert.True(Active(Pop + "/Lock"));
        // A locked level's avatar is tinted 0.4 grey, and tapping it requests no lesson.
        Assert.Equal(new Color(0.4f, 0.4f, 0.4f, 1), Component<ProceduralImage>(Pop + "/Avatar").color);
        TapPop();
        Assert.Equal("locked_lesson", Sfx());
        Run(0.5f);
        Assert.Empty(Requests("sm46-d2-l3/a.html"));
    }

    [Fact]
    public void GuestPastDayZeroGoesToLoginOnlyStartup()
    {
        // No token, so this is a guest whose progress is past day 0. The scene switches to
        // Startup, and one more step shows the notification.
        Store(1, 0, token: null);
        Load("Chapter");
        Wait(() => SceneManager.GetActiveScene().name == "Startup", 3f);
        EngineHost.Step();
        Assert.Contains("请登录后继续学习", Notification());
    }

    [Fact]
    public void DoneLessonSendsSceneDoneGivesFiveCoinsAndGoesOn()
    {
        Open(0, 0);
        FinishLesson();
        Wait(() => Active(Done), 2f);
        // Finishing a level that is not a day's last gives 5 coins. Progress moves to level 1 of
        // day 0.
        Assert.Equal("x 5", Text(Done + "/Count"));
        Assert.True(Active(Done + "/Coins/Coin5") && Active("Chapter/Mask"));
        Assert.Equal(new[] { 0, 1, 0 }, Progress());

        // The done pop-up stays for 2.5 seconds, then the pops and the mask close within 1.5
        // seconds more.
        Run(2.5f);
        Assert.True(Active(Done));
        Wait(() => !Active("Canvas/Pops") && !Active("Chapter/Mask"), 1.5f);
        Wait(() => PopShown("Colors"), 3f);
        // The toolbar count goes from the stored 7 to 5, alongside at least two profile/info
        // requests.
        Wait(() => Text("Canvas/TopToolbar/Beike/Count") == "5" && Requests("profile/info").Length >= 2);
        // Two events are synced: kind 1 carries the lesson id, and kind 2 carries the new day and
        // level as strings ("0", "1").
        Assert.Contains(Synced("DataEvent"), e => (int)e["kind"] == 1 && (string)e["arg1"] == "sm46-d1-l1");
        Assert.Contains(Synced("DataEvent"), e => (int)e["kind"] == 2 && (string)e["arg1"] == "0" && (string)e["arg2"] == "1");
    }

    [Fact]
    public void MedalThenPetItemSyncedAndKeptUntilServerTakesIt()
    {
        Chapter chapter = Open(0, 1);
        FinishLesson();
        // Finishing day 0 level 1 shows the medal first, then the items pop-up once the medal
        // closes.
        Wait(() => Active("Canvas/Pops/PopMedal") && !Active(Done), 5f);
        Wait(() => Active(Items) && !Active("Canvas/Pops/PopMedal"), 5f);
        Transform[] items = Children(Items + "itemContainer");
        Assert.Equal(new[] { "fish(Clone)", "carrot(Clone)" }, items.Select(i => i.name));
        // Selecting a toggle shows the buttons and marks only that item's dot.
        items[0].GetComponent<Toggle>().isOn = true;
        Assert.True(Active(Items + "Buttons"));
        Assert.Equal(new[] { true, false }, items.Select(i => On(i, "Dot")));

        // The first send fails (no server): the choice is kept and GoCenter sends it again.
        Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", "http://127.0.0.1:9");
        chapter.ClosePrizePop();
        // Waits for the handling of the failed reply before the server address is restored.
        Wait(() => EngineHost.Log.Contains("resp ")); // the failed reply (no response) was handled
        Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", Server.BaseUrl);
        Assert.False(Active("Canvas/Pops"));
        Wait(() => PopShown("Numbers"), 3f);
        // Nothing has been synced yet, but the choice is kept for GoCenter to send.
        Assert.Empty(Synced("DataAwardItem"));

        chapter.GoCenter();
        Wait(() => Synced("DataAwardItem").Length == 1 && SceneManager.GetActiveScene().name == "Center");
        JObject item = Synced("DataAwardItem")[0];
        // The synced award shows rule 1, item 22, kind 2 and prize "fish".
        Assert.Equal("1 22 2 fish", string.Join(" ", item["rule_id"], item["award_item_id"], item["kind"], item["prize"]));
    }

    [Fact]
    public void LastLevelOfADayReloadsTheNextDay()
    {
        Open(1, 2, vip: true);
        FinishLesson();
        Wait(() => Active(Done), 2f);
        // A day's last level gives 15 coins and moves progress to day 2 level 0. The map reloads
        // with order "3".
        Assert.Equal("x 15", Text(Done + "/Count"));
        Assert.Equal(new[] { 2, 0, 0 }, Progress());
        Wait(() => Text(Order) == "3" && PopShown("Good Night"), 15f);
        // The coin count is sent as the string "15", not as a number.
        Assert.Contains(Requests("add_beikes_count"), r => r.Body.Contains("\"beikes_count\":\"15\""));
        Assert.False(EngineHost.Logged("[exception]"));
    }

    [Fact]
    public void LastLevelOfTheMapGivesThirtyFreesMapAndShowsUnitsAndSubjects()
    {
        // Day 2 level 1 is the map's last level: 30 coins, and progress resets to day 0 level 0
        // with free mode set.
        Chapter chapter = Open(2, 1, vip: true);
        FinishLesson();
        Wait(() => Active(Done), 2f);
        Assert.Equal("x 30", Text(Done + "/Count"));
        Assert.True(Active(Done + "/Coins/Coin30"));
        Assert.Equal(new[] { 0, 0, 1 }, Progress());

        // Units per prepared day (unmasked up to the shown day, it marked), then the subjects slide in.
        Wait(() => Active("Canvas/DetailPanel") && !Active(Pop), 5f);
        Assert.Equal("英语启蒙 第一级", Text("Canvas/DetailPanel/Title"));
        Transform[] units = Children("Canvas/DetailPanel/Units");
        Assert.Equal(new[] { "第 1 单元", "第 2 单元", "第 3 单元" }, units.Select(u => Text(u, "TitleUnit")));
        Assert.Equal("Good Night", Text(units[2], "Title"));
        // The first group holds each unit's BgMask flag and the second its current flag. "000 001"
        // means no unit is masked and the third is current.
        Assert.Equal("000 001", string.Join(" ", string.Concat(units.Select(u => On(u, "BgMask") ? 1 : 0)), string.Concat(units.Select(u => On(u, "current") ? 1 : 0))));
        Wait(() => Active("Canvas/SubjectDetail"), 1f);
        Run(0.3f);
        // After the slide, SubjectDetail is centred horizontally on the screen.
        Assert.Equal(Screen.width / 2, Find("Canvas/SubjectDetail").transform.position.x, 1);
        chapter.HideDetailPanel();
        // Hiding the panel makes a new Chapter instance, back at day 0.
        Wait(() => Current() != chapter && PopShown("Hello!") && Text(Order) == "1");
    }

    [Fact]
    public void SubjectsListMapsAndACardSwitchesTheMap()
    {
        Chapter chapter = Open(0, 0, map: 51);
        // Map 51's subject is listed with one card, marked current.
        chapter.showSubjectDetail();
        Wait(() => Find("Canvas/SubjectDetail/Levels").transform.childCount == 1);
        Transform card = Children("Canvas/SubjectDetail/Levels")[0];
        Assert.Equal("拼音乐园 韵母和声母 韵母 声母 拼读", string.Join(" ", new[] { "title", "desc", "knowledges/t1", "knowledges/t2", "knowledges/t3" }.Select(t => Text(card, t))));
        Assert.Equal(new[] { true, false, true }, new[] { "knowledges/t3", "knowledges/t4", "current" }.Select(t => On(card, t)));

        // The English tab lists two cards, neither current, since the shown map is 51.
        Component<Button>("Canvas/SubjectDetail/Toolbar/BtnEnglish").Click();
        Run(0.1f);
        Transform[] cards = Children("Canvas/SubjectDetail/Levels");
        Assert.Equal(new[] { "英语启蒙 第一级", "英语启蒙 第二级" }, cards.Select(c => Text(c, "title")));
        Assert.Equal(new[] { false, false }, cards.Select(c => On(c, "current")));
        Assert.Equal(new Color32(0x5E, 0xD9, 0x71, 255), (Color32)cards[1].Find("top").GetComponent<ProceduralImage>().color);

        // Choosing the second card saves map 47 in the stored profile, sends exactly one update
        // request and reloads the map at "At School".
        cards[1].GetComponent<Button>().Click();
        Assert.True(On(cards[1], "current"));
        Assert.Equal(47, HjLocal.Get<DataProfile>("USER_CURRENT_PROFILE").current_study_map_id);
        Wait(() => Current() != chapter && PopShown("At School"));
        Assert.Contains("\"current_study_map_id\":\"47\"", Requests("update_current_study_map_id").Single().Body);

        // Closing the detail panel keeps the map that is shown: no second set of points, no jump.
        Run(1f);
        Tap(Point(1));
        Wait(() => PopShown("My Body"), 3f);
        Current().ShowDetailPanel();
        Run(0.5f);
        Current().HideDetailPanel();
        Run(1f);
        // Still two points after the panel closes, and the pop-up keeps the level chosen before it
        // opened.
        Assert.Equal(2, Children("Chapter/Elements/Background2").Length);
        Assert.True(PopShown("My Body"));
    }
}
