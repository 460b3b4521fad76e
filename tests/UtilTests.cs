// Issue 8: input validators, the HjUtil/HjGlobal/HjGui/BtnBack utilities and the event log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.ootii.Messages;
using Com.Dravotix;
using Dravotix.Example;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests
{
    /// <summary>
    /// Each test drives one group of helpers (validators, HjUtil, HjGlobal, HjGui, BtnBack, the
    /// event log) and pumps frames with Run, RunUntil and EngineHost.Step whenever the helper works
    /// asynchronously or over time.
    /// </summary>
    public class UtilTests : AppTest
    {
        public class Host : MonoBehaviour { }

        /// "Home": a Canvas and a behaviour to run coroutines; "Player": a Canvas with a back button.
        protected override void Build(Scene scene, LoadSceneMode mode)
        {
            GameObject canvas = new GameObject("Canvas", typeof(Canvas));
            if (scene.name == "Home") new GameObject("Host").AddComponent<Host>();
            // The button carries both Button and BtnBack, so invoking onClick exercises BtnBack's
            // handler.
            if (scene.name == "Player") Scenes.Node(canvas.transform, "BtnBack", typeof(Button), typeof(BtnBack));
        }

        /// <summary>
        /// Shorthand for the singleton; tests change its account, profile and SceneParams directly.
        /// </summary>
        static HjGlobal Global { get { return HjGlobal.GetInstance(); } }

        [Fact]
        public void ValidatorsLetDigitsThroughFormatPhoneNumbersAndRefuseOthers()
        {
            string text = "12";
            int pos = 2;
            var digits = new TMP_DigitValidator();
            // An accepted digit is returned unchanged and the caret moves from 2 to 3; a refused
            // character returns the null char and leaves the caret at 3.
            Assert.Equal('3', digits.Validate(ref text, ref pos, '3'));
            Assert.Equal(3, pos);
            Assert.Equal((char)0, digits.Validate(ref text, ref pos, 'a'));
            Assert.Equal(3, pos);

            var phone = new TMP_PhoneNumberValidator();
            text = "";
            pos = 0;
            // Each digit typed into empty text is echoed back while the validator inserts the
            // punctuation, so "555123" leaves "(555) 123-" with the caret at its end, 10.
            foreach (char c in "555123") Assert.Equal(c, phone.Validate(ref text, ref pos, c));
            Assert.Equal(("(555) 123-", 10), (text, pos));
            // A typed dash is refused even though the format contains one.
            Assert.Equal((char)0, phone.Validate(ref text, ref pos, '-'));
            // Four more digits complete the 14-character number.
            foreach (char c in "4567") phone.Validate(ref text, ref pos, c);
            Assert.Equal(("(555) 123-4567", 14), (text, pos));
        }

        [Fact]
        public void SceneUrlCarriesTokenAndGameLevelAndAvatarsPointAtTheCdn()
        {
            // With a token set, the URL gains access_token, game_level and music_x after the fixed
            // flags.
            Global.currentAccount.accessToken = "tk";
            Assert.Equal("https://app.example/api/v1/scenes/sm46-d1-l3/a.html?unity=1&weixin=1&pop=0&access_token=tk&game_level=1&music_x=100",
                HjUtil.UrlForScene(new DataScene { uuid = "sm46-d1-l3", game_level = "1" }));
            // With no token and no game_level, all three are dropped, and the optional second
            // argument replaces the uuid in the path.
            Global.currentAccount.accessToken = null;
            Assert.Equal("https://app.example/api/v1/scenes/other/a.html?unity=1&weixin=1&pop=0", HjUtil.UrlForScene(new DataScene { uuid = "x" }, "other"));

            Assert.Equal("https://cdn.example/scenes/u1/avatar.jpg", HjUtil.SceneAvatar("u1"));
            Assert.Equal("https://cdn.example/images/study_maps/46_2x.png", HjUtil.StudyMapAvatar("46", "2x"));
        }

        [Fact]
        public void StudyMapScenesNextDayLevelAndSceneAwards()
        {
            JObject map = null;
            // The map arrives through a callback, so RunUntil pumps frames until it is set; it
            // then becomes the study JSON that the day and level helpers read.
            HjResource.GetStudyMap(46, j => map = j);
            Assert.True(RunUntil(() => map != null));
            Global.currentStudyJson = map;

            // Indices are zero-based while the uuid counts from one: day 0, level 2 gives
            // sm46-d1-l3.
            DataScene scene = HjUtil.GetSceneOnDayLevel(0, 2);
            Assert.Equal((4613, "sm46-d1-l3", "Numbers", "数字", 1, "game", "1"),
                (scene.id, scene.uuid, scene.title, scene.subtitle, scene.version_at, scene.kind, scene.game_level));

            // From level 1 the next step stays on day 0; level 2 ends the day, so it moves to day
            // 1 level 0 and logs daily_day_done; from day 2 level 1 the result is {-1, -1}.
            Assert.Equal(new[] { 0, 2 }, HjUtil.CalculateNextDayLevel(0, 1));
            Assert.Equal(new[] { 1, 0 }, HjUtil.CalculateNextDayLevel(0, 2));
            Assert.True(EngineHost.Logged("---hjlog event daily_day_done"));
            Assert.Equal(new[] { -1, -1 }, HjUtil.CalculateNextDayLevel(2, 1));

            // The rules must be loaded into Global.awardRules before awards_for_scene_done reads
            // them.
            HjUtil.InitLoadAwardRule();
            // Finishing sm46-d1-l2 at day 0 level 1 yields four prizes, from rules 1 and 2;
            // finishing sm46-d2-l1 at day 1 level 0 yields only beike.
            var prizes = (List<Hashtable>)HjUtil.awards_for_scene_done(Global.awardRules, "sm46-d1-l2", 0, 1)["prizes"];
            Assert.Equal(new[] { "beike", "medal_studymember", "fish", "carrot" }, prizes.Select(p => (string)p["prize"]));
            Assert.Equal(new[] { 1, 2, 2, 2 }, prizes.Select(p => (int)p["rule_id"]));
            prizes = (List<Hashtable>)HjUtil.awards_for_scene_done(Global.awardRules, "sm46-d2-l1", 1, 0)["prizes"];
            Assert.Equal(new[] { "beike" }, prizes.Select(p => (string)p["prize"]));
        }

        [Fact]
        public void VipFreeScenesAndPurchasesDecideWhatCanBeVisited()
        {
            HjResource.LoadAndSetFreeBooks();
            // The free list loads asynchronously, so a non-null freeScenes marks completion.
            Assert.True(RunUntil(() => Global.freeScenes != null));
            DataAccount account = Global.currentAccount;
            account.purchased = new JObject { ["scene_gm-999"] = "2030-01-01" };

            // A purchased scene is not free but can still be visited; a scene that is neither free
            // nor purchased becomes visitable only while vipExpiredAt lies in the future, and one
            // minute past already denies it.
            Assert.True(HjUtil.isFreeScene("scene_bk-en-101"));
            Assert.False(HjUtil.isFreeScene("scene_gm-999"));
            Assert.True(HjUtil.canVisit("scene_gm-999"));
            Assert.False(HjUtil.canVisit("scene_gm-998"));

            account.vipExpiredAt = DateTime.Now.AddDays(1);
            Assert.True(HjUtil.canVisit("scene_gm-998"));
            account.vipExpiredAt = DateTime.Now.AddMinutes(-1);
            Assert.False(HjUtil.canVisit("scene_gm-998"));
        }

        [Fact]
        public void NotificationShowsOnceHidesAfterItsTimeAndLoadingShowsAndHides()
        {
            Load("Home");
            // The second call reuses the single hjNotification object and replaces its text
            // instead of adding another.
            HjUtil.ShowNotification("第一条");
            HjUtil.ShowNotification("第二条");
            Transform canvas = Find("Canvas").transform;
            Assert.Single(canvas.Cast<Transform>(), t => t.name == "hjNotification");
            Assert.Equal("第二条", Notification());
            Animator animator = canvas.Find("hjNotification").GetComponent<Animator>();
            // Without a duration and host nothing hides on its own, even after 3 s; only
            // HideNotification plays the out animation.
            Run(3f);
            Assert.Null(animator.LastPlayed);
            HjUtil.HideNotification();
            Assert.Equal("Popup Effect Out", animator.LastPlayed);

            Load("Home");
            // With a 2 s duration and a host, the out animation has not played at 1.9 s but has by
            // 2.1 s.
            HjUtil.ShowNotification("第三条", 2f, Component<Host>("Host"));
            animator = Find("Canvas/hjNotification").GetComponent<Animator>();
            Run(1.9f);
            Assert.Null(animator.LastPlayed);
            Run(0.2f);
            Assert.Equal("Popup Effect Out", animator.LastPlayed);

            // ShowLoading and HideLoading toggle whatever object is stored in currentLoading, so
            // it is assigned first.
            GameObject loading = Global.currentLoading = Scenes.Inactive("Loading");
            HjGui.ShowLoading();
            Assert.True(loading.activeSelf);
            HjGui.HideLoading();
            Assert.False(loading.activeSelf);
        }

        [Fact]
        public void EncryptionRoundTripsAndTimestampAndUuidAreFresh()
        {
            // string2Byte and byte2String invert each other, including for non-ASCII text.
            byte[] sealedBytes = HjUtil.string2Byte("贝壳 shells 5");
            Assert.Equal("贝壳 shells 5", HjUtil.byte2String(sealedBytes));

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A 2 s tolerance allows for crossing a second boundary between the two clock reads.
            Assert.InRange(HjUtil.Timestamp(), now - 2, now + 2);
            string a = HjUtil.UUID(), b = HjUtil.UUID();
            // UUID returns a GUID string, and two calls differ.
            Assert.True(Guid.TryParse(a, out _));
            Assert.NotEqual(a, b);
        }

        [Fact]
        public void BeBoyBeGirlFillTheProfileAndSceneParamsAreReadAsFlags()
        {
            DataProfile profile = Global.currentProfile;
            // BeGirl sets sex 0 and fills nickname and birthday; BeBoy sets sex 1 but keeps a
            // nickname already present.
            HjUtil.BeGirl();
            Assert.Equal((0, "测试数据", "2012-1"), (profile.sex, profile.nickname, profile.birthday));
            profile.nickname = "Mia";
            HjUtil.BeBoy();
            Assert.Equal((1, "Mia"), (profile.sex, profile.nickname));

            Global.SceneParams["LoginOnly"] = true;
            Global.SceneParams["Tips"] = false;
            // A missing key and a false value both read as false; passing true as the second
            // argument still returns the value but removes the key.
            Assert.False(HjUtil.GetSceneParamsBool("Missing"));
            Assert.False(HjUtil.GetSceneParamsBool("Tips"));
            Assert.True(HjUtil.GetSceneParamsBool("LoginOnly"));
            Assert.True(HjUtil.GetSceneParamsBool("LoginOnly", true));
            Assert.False(Global.SceneParams.ContainsKey("LoginOnly"));
        }

        [Fact]
        public void BtnBackReturnsToTheSceneRecordedForIt()
        {
            Load("Home");
            // The active scene, Home, is stored under the lower-cased target name.
            HjUtil.RecordUnitySceneFor("Player");
            Assert.Equal("Home", Global.BackSceneHash["player"]);
            Load("Player");
            // One step before the click and one after, so the button is set up and the scene
            // change it requests has taken effect before the active scene is checked.
            EngineHost.Step();
            Component<Button>("Canvas/BtnBack").onClick.Invoke();
            EngineHost.Step();
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void LogoutDropsTheAccountAndSendsEvtLogout()
        {
            // Saving and then loading the account gives Logout both a stored and an in-memory
            // account to drop.
            HjLocal.Save("USER_ACCOUNT", new DataAccount { accessToken = "token-u", nickname = "Mia", purchased = new JObject() });
            HjLocal.LoadCurrentAccount();
            Hashtable sent = null;
            MessageDispatcher.AddListener("EVT_LOGOUT", m => sent = (Hashtable)m.Data);

            // Logout clears the in-memory token, removes the stored account and sends EVT_LOGOUT
            // with IsSuccess true.
            HjUtil.Logout();
            Assert.Null(Global.currentAccount.accessToken);
            Assert.Null(HjLocal.Get<DataAccount>("USER_ACCOUNT"));
            Assert.Equal(true, sent["IsSuccess"]);
        }

        [Fact]
        public void EventsAreWrittenToTheLogOnOneLine()
        {
            // Data is serialised as compact JSON on the same line after the event name; null data
            // leaves only the name.
            HjUtil.LogEvent("daily_progress", new Dictionary<string, string> { ["dayIdx"] = "1", ["levelIdx"] = "2" });
            HjUtil.LogEvent("app_home", null);
            Assert.Equal(new[] { "---hjlog event daily_progress {\"dayIdx\":\"1\",\"levelIdx\":\"2\"}", "---hjlog event app_home" },
                EngineHost.Log.Where(l => l.Contains("hjlog event")));
        }
    }
}
