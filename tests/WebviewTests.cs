// Issue 6: the lesson web view (HjWebview, hosted here by the game center) and the Player scene.
using System.Collections;
using System.Linq;
using com.ootii.Messages;
using Com.Dravotix;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Dravotix.Tests
{
    /// <summary>
    /// Covers the game-center web view (URL, show timing, scene-back, errors, native recording,
    /// escaped results) and the Player scene's full-screen lesson with progress sync.
    /// </summary>
    public class WebviewTests : LibraryAppTest
    {
        /// Opens the game center, its list built (its web view and loading set up by then).
        UniWebView OpenGameCenter()
        {
            Load("Game");
            // The list holds three entries once built, and by then the web view and loading are
            // ready.
            Assert.True(RunUntil(() => Children("Canvas/TopScrollView/Content").Length == 3));
            return WebView("GameController");
        }

        static void PlayScene(string uuid, string gameLevel, params object[] args)
        {
            // The page comes from currentScene, so it is set before LoadScenePage is sent; args go
            // to that message as one array, and loading is shown afterwards.
            HjGlobal.GetInstance().currentScene = new DataScene { uuid = uuid, title = uuid, game_level = gameLevel };
            Find("GameController").SendMessage("LoadScenePage", args);
            HjGui.ShowLoading();
        }

        [Fact]
        public void AGameLoadsItsPageWithTokenAndLevelShowsAfterHalfASecondAndSceneBackHidesIt()
        {
            SignIn(vip: true);
            UniWebView view = OpenGameCenter();
            Assert.False(UniWebView.WebContentsDebuggingEnabled); // a release build
            // Tapping the second entry loads gm-202 at game level 2 with the signed-in token.
            Tap(Child("Canvas/TopScrollView/Content", 1));
            Assert.Equal("https://app.example/api/v1/scenes/gm-202/a.html?unity=1&weixin=1&pop=0&access_token=token-6&game_level=2&music_x=100", view.Url);
            Assert.True(LoadingShown());
            // The view stays hidden at 0.4 s and is shown by 0.6 s, when loading is hidden and
            // music paused.
            Run(0.4f);
            Assert.False(view.Visible);
            Run(0.2f);
            Assert.True(view.Visible);
            Assert.False(LoadingShown());
            Assert.True(MusicPaused());

            // scene-back hides the view, loads the blank page carrying cmd=scene-back and resumes
            // music.
            view.ReceiveMessage("uniwebview://action?cmd=scene-back");
            EngineHost.Step();
            Assert.False(view.Visible);
            Assert.Contains("cmd=scene-back", view.Html);
            Assert.False(MusicPaused());
        }

        [Fact]
        public void WithoutAutoShowThePageShowsAfterThreeSecondsOrAtTheStepStart()
        {
            UniWebView view = OpenGameCenter();
            // With no sign-in the URL has no access_token, and with these args the page shows only
            // after 3 s: hidden at 2.9 s, visible at 3.1 s.
            PlayScene("gm-201", null, true);
            Assert.DoesNotContain("access_token", view.Url);
            Run(2.9f);
            Assert.False(view.Visible);
            Run(0.2f);
            Assert.True(view.Visible);

            view.ReceiveMessage("uniwebview://action?cmd=scene-back");
            EngineHost.Step();
            PlayScene("gm-203", null, true);
            Run(0.2f);
            // After only 0.2 s, hj_step_start shows the page at once.
            view.ReceiveMessage("uniwebview://action?cmd=hj_step_start");
            Assert.True(view.Visible);
        }

        [Fact]
        public void ACancelledLoadingKeepsThePageHidden()
        {
            UniWebView view = OpenGameCenter();
            PlayScene("gm-201", null, true, true);
            // Clicking the loading's close button cancels the load, so a later hj_step_start no
            // longer shows the view.
            HjGlobal.GetInstance().currentLoading.transform.Find("close").GetComponent<UnityEngine.UI.Button>().Click();
            Run(1f);
            view.ReceiveMessage("uniwebview://action?cmd=hj_step_start");
            Assert.False(view.Visible);
        }

        [Fact]
        public void APageErrorHidesTheViewLoadsTheBlankPageAndTellsTheChild()
        {
            UniWebView view = OpenGameCenter();
            PlayScene("no-such-scene", null, true, true);
            // An unknown uuid returns 404; a second later the view is hidden, the blank page
            // loaded, loading hidden and a notification shown.
            Assert.True(RunUntil(() => view.LastStatusCode == 404, 5f));
            Run(1f);
            Assert.False(view.Visible);
            Assert.Contains("cmd=scene-back", view.Html);
            Assert.False(LoadingShown());
            Assert.Equal("获取不到内容，先换一个学吧。", Notification());
        }

        [Fact]
        public void SoeRecordsOnThePhoneAndTheResultReachesThePageEscaped()
        {
            UniWebView view = OpenGameCenter();
            // The escaped querystring reaches doRecord decoded.
            view.ReceiveMessage("uniwebview://action?cmd=soe&querystring=" + System.Uri.EscapeDataString("text=hello&mode=1"));
            view.ReceiveMessage("uniwebview://action?cmd=soe-stop");
            lock (AndroidJavaObject.Calls)
                Assert.Equal(new[] { "doRecord(text=hello&mode=1)", "stopRecord()" }, AndroidJavaObject.Calls.ToArray());

            MessageDispatcher.SendMessageData("SendSoeResult", new Hashtable { { "message", "null" } });
            // The "null" message produces no script; the other is wrapped in a single-quoted call
            // with its quote, newline and backslash escaped: it's becomes it\'s, the newline \n
            // and the backslash \\.
            MessageDispatcher.SendMessageData("SendSoeResult", new Hashtable { { "message", "{\"s\":\"it's\"}\n\\" } });
            Assert.Equal(new[] { "soe_result('{\"s\":\"it\\'s\"}\\n\\\\');" }, view.Scripts);
        }

        /// The Player scene opened over Home, on a lesson of study map 46 (fetched as the app does).
        UniWebView OpenPlayer()
        {
            // Home is recorded as Player's back scene, study map 46 is fetched, and its first
            // lesson (day 0, level 0) becomes current.
            SignIn();
            Load("Home");
            HjUtil.RecordUnitySceneFor("Player");
            HjGlobal global = HjGlobal.GetInstance();
            HjResource.GetStudyMap(46, json => global.currentStudyJson = json);
            Assert.True(RunUntil(() => global.currentStudyJson != null, 5f));
            global.studyMapProgress.productIdentifier = "studymap_46";
            HjUtil.SetCurrentScene(global.currentStudyJson["levels"]["0"][0], 0, 0);
            Load("Player");
            UniWebView view = Find("UniWebView").GetComponent<UniWebView>();
            // Waits for the page to load and for a sync request carrying StudyStatus, then half a
            // second for the view to show.
            Assert.True(RunUntil(() => view.LastStatusCode == 200 && Requests("unity_sync/item").Any(r => r.Query.Contains("StudyStatus")), 5f));
            Run(0.5f);
            return view;
        }

        [Fact]
        public void ThePlayerShowsTheLessonFullScreenAndSceneBackReturns()
        {
            UniWebView view = OpenPlayer();
            Assert.True(view.Visible);
            Assert.Equal(new Rect(0, 0, Screen.width, Screen.height), view.Frame);
            Assert.Contains("/scenes/sm46-d1-l1/a.html", view.Url);

            view.ReceiveMessage("uniwebview://action?cmd=scene-back");
            EngineHost.Step();
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
            // After scene-back the Player scene is unloaded, and Unity's overloaded == reports the
            // destroyed view as null.
            Assert.True(view == null);
        }

        [Fact]
        public void APlayerLessonDoneAdvancesTheProgressAndSendsTheEvents()
        {
            UniWebView view = OpenPlayer();
            Hashtable done = null;
            MessageDispatcher.AddListener("EVT_SCENE_DONE", m => done = (Hashtable)m.Data);
            // hj_scene_done moves levelIdx from 0 to 1, sends EVT_SCENE_DONE with the finished
            // uuid and the previous levelIdx 0, returns Home, and later posts a sync containing
            // the uuid.
            view.ReceiveMessage("uniwebview://action?cmd=hj_scene_done&scene_uuid=sm46-d1-l1");
            Assert.Equal(1, HjGlobal.GetInstance().studyMapProgress.levelIdx);
            Assert.Equal("sm46-d1-l1", done["scene_uuid"]);
            Assert.Equal(0, done["levelIdx"]);
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
            Assert.True(RunUntil(() => Requests("unity_sync/sync").Any(r => r.Body.Contains("sm46-d1-l1")), 5f));
        }
    }
}
