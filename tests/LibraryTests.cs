// Issue 6: the library, the textbooks and the game center.
using System.Linq;
using Com.Dravotix;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests
{
    /// <summary>
    /// Tests for the Library, Textbook and Game scenes. Each test loads a scene through the
    /// LibraryAppTest helpers, steps frames with Run or RunUntil, taps UI objects and checks both
    /// the hierarchy and the requests the test server received.
    /// </summary>
    public class LibraryTests : LibraryAppTest
    {
        /// <summary>
        /// Top is the shelf list and Second is the book list of an opened subcategory; the tests
        /// index the children of both Content objects by position.
        /// </summary>
        const string Top = "Canvas/TopScrollView/Content", Second = "Canvas/SecondScrollView/Content";
        /// <summary>
        /// The study map built for a textbook sits inside the second scroll view, so its Content
        /// object has a longer path than Second.
        /// </summary>
        const string Units = "Canvas/SecondScrollView/StudyMap/Content";

        /// Opens the library on the english shelf, its covers and the free list loaded.
        void OpenLibrary()
        {
            Load("Library");
            // With no timeout given, RunUntil uses the helper's default. Seven pieces matches the
            // English shelf layout checked in the first test, and the free scene list must be set
            // because free badges depend on it.
            Assert.True(RunUntil(() => Children(Top).Length == 7 && Tappable(Child(Top, 1).Find("Top"))
                && Tappable(Child(Top, 3).Find("Top")) && Tappable(Child(Top, 5).Find("Top")) && HjGlobal.GetInstance().freeScenes != null));
        }

        /// Opens the subcategory in the top slot of the shelf piece at index.
        void OpenCategory(int index)
        {
            Tap(Child(Top, index).Find("Top"));
            // Three pieces and an active avatar on piece 1 mean the subcategory's books are laid
            // out and the first cover has loaded.
            Assert.True(RunUntil(() => Children(Second).Length == 3 && Child(Second, 1).Find("Top/Avatar").gameObject.activeSelf, 5f));
        }

        /// <summary>
        /// This reads activeSelf, so an inactive parent does not matter. A path that Find cannot
        /// resolve throws a NullReferenceException instead of returning false.
        /// </summary>
        static bool Shown(Transform t, string path) { return t.Find(path).gameObject.activeSelf; }

        /// Plays the page's "done" and checks the 5 coins (and the SceneDone event of a signed-in child).
        void FinishScene(UniWebView view, string uuid, bool signedIn)
        {
            // The page must have loaded with status 200 before the done message is sent.
            Assert.True(RunUntil(() => view.LastStatusCode == 200, 5f));
            // This message mimics the page calling back into the app through the uniwebview
            // scheme.
            view.ReceiveMessage("uniwebview://action?cmd=hj_scene_done");
            Run(0.2f);
            // The container is still hidden 0.2 s after done and shown by 0.4 s, so the pop-up
            // opens after a short delay.
            Assert.False(Active("Canvas/PopContainer"));
            Run(0.2f);
            Assert.True(Active("Canvas/PopContainer"));
            Assert.Equal("x 5", Component<Text>("Canvas/LevelDonePop/Count").text);
            // The coin count is sent as the JSON string "5". Because of the short-circuit, the
            // sync event carrying the scene uuid is only required when signedIn is true.
            Assert.True(RunUntil(() => Requests("add_beikes_count").Any(r => r.Body.Contains("\"beikes_count\":\"5\""))
                && (!signedIn || Requests("unity_sync/sync").Any(r => r.Body.Contains(uuid))), 5f));
            Run(1f); // the pop-up's clips play from 0.5 s in
            // Any exception logged while the pop-up plays fails the test.
            Assert.False(EngineHost.Logged("[exception]"));
        }

        [Fact]
        public void TheShelfHasCapsPairsAndSpecialRowsPerCategoryAndASubjectLoadsOnce()
        {
            OpenLibrary();
            // Two L, M, R groups with a BookSpecial piece between them.
            Assert.Equal(new[] { "BookshelfL", "BookshelfM", "BookshelfR", "BookSpecial", "BookshelfL", "BookshelfM", "BookshelfR" }, Children(Top));
            // Piece 1 shows category covers in both slots, while the special piece shows a book
            // avatar in its top slot.
            Assert.True(RunUntil(() => Shown(Child(Top, 1), "Top/AvatarCategory") && Shown(Child(Top, 1), "Bottom/AvatarCategory")
                && Shown(Child(Top, 3), "Top/Avatar"), 5f));
            // The special piece and the right cap have no visible bottom slot.
            Assert.False(Shown(Child(Top, 3), "Bottom") || Shown(Child(Top, 5), "Bottom"));
            Assert.True(RunUntil(() => Child(Top, 0).Find("TitleImage").GetComponent<RawImage>().enabled, 5f));
            // Once the cover image is enabled on cap 0, its text title stays hidden.
            Assert.False(Shown(Child(Top, 0), "Title"));
            Tap(Child(Top, 0));
            // Tapping a cap plays that category's audio on the controller's AudioSource.
            Assert.Equal("en_picture", Find("LibraryController").GetComponent<AudioSource>().clip.name);

            Tap("Canvas/SubjectToolbar/BtnChinese");
            // The Chinese shelf has three pieces, and piece 1 shows a category in its bottom slot.
            Assert.True(RunUntil(() => Children(Top).Length == 3 && Shown(Child(Top, 1), "Bottom/AvatarCategory"), 5f));
            Tap("Canvas/SubjectToolbar/BtnChinese");
            Run(1f);
            // The second tap on the same subject and the second second of running send no new
            // request, so each subject's JSON is fetched exactly once.
            Assert.Single(Requests("/books/books_chinese.json"));
            Assert.Single(Requests("/books/books_english.json"));
        }

        [Fact]
        public void AFailedCoverShowsTheTextTitleAndLeavesTheBookUntappable()
        {
            OpenLibrary();
            // Piece 4, the left cap of the second group, is the one whose cover image fails to
            // load.
            Transform cap = Child(Top, 4);
            Assert.True(RunUntil(() => Shown(cap, "Title"), 5f));
            Assert.Equal("英语儿歌", cap.Find("Title").GetComponent<Text>().text);
            // After the failure the text title shows and the image keeps its placeholder texture.
            Assert.Equal("category_title", cap.Find("TitleImage").GetComponent<RawImage>().texture.name);

            Tap(Child(Top, 5).Find("Top"));
            // The 1 s run after the avatar request gives the failed download time to settle before
            // the book is checked.
            Assert.True(RunUntil(() => Requests("/scenes/bk-en-missing-105/avatar.jpg").Length > 0, 5f));
            Run(1f);
            Transform book = Child(Second, 1).Find("Top");
            // A book whose avatar failed keeps the avatar hidden and cannot be tapped.
            Assert.False(Shown(book, "Avatar") || Tappable(book));
        }

        [Fact]
        public void AFreeBookOpensItsDetailPlaysAndItsDoneGivesFiveCoins()
        {
            // Signing in makes FinishScene also expect the SceneDone sync.
            SignIn();
            OpenLibrary();
            OpenCategory(1);
            Transform free = Child(Second, 1).Find("Top");
            Assert.True(Shown(free, "Free"));
            // The free badge shows on the top slot only.
            Assert.False(Shown(Child(Second, 1), "Bottom/Free"));

            Tap(free);
            // Opening a detail hides the book list.
            Assert.False(Active("Canvas/SecondScrollView"));
            Assert.Equal("The Cat", Component<Text>("Canvas/BookContainer/title").text);
            // Child 3 of BookContainer is the copy of the tapped book, coming after the title, the
            // description and the play button.
            Transform copy = Find("Canvas/BookContainer").transform.GetChild(3);
            Run(0.6f);
            // By 0.6 s the copy has moved onto BookTarget and grown to 1.3 times its size,
            // compared to three decimals.
            Assert.Equal(Find("Canvas/BookTarget").transform.position, copy.position);
            Assert.Equal(1.3f, copy.localScale.x, 3);

            Tap(copy);
            UniWebView view = WebView("LibraryController");
            // Tapping the copy loads the scene's page into the controller's web view, with the
            // loading indicator on top.
            Assert.Contains("/scenes/bk-en-101/a.html", view.Url);
            Assert.True(LoadingShown());
            FinishScene(view, "bk-en-101", true);
            Run(3.5f);
            // 3.5 s after done, both the level-done pop-up and its container are closed.
            Assert.False(Active("Canvas/LevelDonePop") || Active("Canvas/PopContainer"));
        }

        [Fact]
        public void AMemberOnlyBookShowsTheMemberTipToANonVip()
        {
            // No sign-in here, so the child is not a member.
            OpenLibrary();
            // The special piece's book opens its detail directly, without a subcategory list.
            Tap(Child(Top, 3).Find("Top"));
            Transform box = Find("Canvas/BookContainer").transform;
            Assert.Equal(4, box.childCount); // title, desc, play and one copy of the special slot
            Assert.Equal("一辆红色的大巴士。\n\n跟着它去旅行吧。", Component<Text>("Canvas/BookContainer/desc").text);
            Tap("Canvas/BookContainer/BtnPlay");
            // The current scene is recorded even though playing is refused.
            Assert.Equal("bk-en-104", HjGlobal.GetInstance().currentScene.uuid);
            Assert.True(MemberTipShown());
            // A null Url shows that no page was loaded for a non-member.
            Assert.Null(WebView("LibraryController").Url);
            Tap("Canvas/BtnBack");
            EngineHost.Step();
            // One frame after Back, the copy is destroyed and only title, description and play
            // remain.
            Assert.Equal(3, box.childCount);
        }

        [Fact]
        public void BackClosesTheDetailThenTheCategoryThenReturnsToTheRecordedScene()
        {
            // BackSceneHash maps the scene key to the scene that the final Back loads.
            HjGlobal.GetInstance().BackSceneHash["library"] = "Home";
            OpenLibrary();
            OpenCategory(1);
            Tap(Child(Second, 1).Find("Top"));
            // The copy is held as a GameObject so Unity's overloaded == can report it as null once
            // destroyed.
            GameObject copy = Find("Canvas/BookContainer").transform.GetChild(3).gameObject;

            Tap("Canvas/BtnBack");
            EngineHost.Step();
            Assert.False(Active("Canvas/BookContainer"));
            // The first Back closes the detail and destroys the copy by the next frame, leaving
            // the book list visible.
            Assert.True(Active("Canvas/SecondScrollView") && copy == null);

            Tap("Canvas/BtnBack");
            Run(1f);
            Assert.Equal(0f, Find("Canvas/TopScrollView").transform.localPosition.x, 1);
            // The second Back slides the lists back: the shelf to x 0 and the book list to screen
            // width, off to the right, each within one unit after 1 s.
            Assert.Equal(Screen.width, Find("Canvas/SecondScrollView").transform.localPosition.x, 1);
            Assert.Equal("Library", SceneManager.GetActiveScene().name);

            Tap("Canvas/BtnBack");
            EngineHost.Step();
            // With only the shelf left, Back loads the recorded scene.
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void ATextbookOpensItsStudyMapOfUnitsPlaysALessonAndBackUnwinds()
        {
            SignIn();
            HjGlobal.GetInstance().BackSceneHash["textbook"] = "Home";
            Load("Textbook");
            // The textbook shelf uses the "2" prefabs. Waiting on piece 1's bottom slot and piece
            // 3's text title means both rows are filled.
            Assert.True(RunUntil(() => Children(Top).Length == 4 && Tappable(Child(Top, 1).Find("Bottom")) && Shown(Child(Top, 3), "Title")));
            Assert.Equal(new[] { "BookshelfL2", "BookshelfM2", "BookshelfR2", "BookshelfL2" }, Children(Top));
            Assert.True(Child(Top, 0).Find("TitleImage").GetComponent<RawImage>().enabled);
            Assert.Equal("英语拓展", Child(Top, 3).Find("Title").GetComponent<Text>().text);

            Tap(Child(Top, 1).Find("Top"));
            // Find(Units) is null until the map is built, and && checks that before counting the
            // children.
            Assert.True(RunUntil(() => Find(Units) != null && Children(Units).Length == 3, 5f));
            // The shelf is hidden while the study map is shown.
            Assert.False(Active(Top));
            Assert.Equal("英语启蒙 第一级", Component<Text>("Canvas/MainTitle/Text").text);
            Transform unit = Child(Units, 0), last = Child(Units, 2);
            Assert.Equal("Unit 3", last.Find("UnitTitle/Title").GetComponent<Text>().text);
            // These are the titles of the first unit's scenes, in hierarchy order.
            Assert.Equal(new[] { "Hello!", "Colors", "Numbers" }, unit.Find("Scenes").Cast<Transform>().Select(t => t.Find("title").GetComponent<Text>().text));
            Assert.Equal(660f, ((RectTransform)unit).sizeDelta.x);
            // The first and last units get different widths, 660 and 450.
            Assert.Equal(450f, ((RectTransform)last).sizeDelta.x);

            Tap(unit.Find("Scenes").GetChild(0));
            UniWebView view = WebView("TextbookController");
            // A lesson page opens in the TextbookController's own web view.
            Assert.Contains("/scenes/sm46-d1-l1/a.html", view.Url);
            FinishScene(view, "sm46-d1-l1", true);

            Tap("Canvas/BtnBack");
            Assert.True(Active(Top) && !Active(Units));
            // Back from the map shows the shelf again and restores the centre's title.
            Assert.Equal("课程中心", Component<Text>("Canvas/MainTitle/Text").text);
            Tap("Canvas/BtnBack");
            EngineHost.Step();
            // A second Back leaves for the recorded scene.
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TheGameCenterListsOneItemPerKnownBookAndAFinishedGameGivesFiveCoins()
        {
            Load("Game");
            // The three game items are complete when the last one's avatar sprite is set.
            Assert.True(RunUntil(() => Children(Top).Length == 3 && Child(Top, 2).Find("Avatar").GetComponent<Image>().sprite != null));
            Assert.Equal(new[] { "GameItem", "GameItem", "GameItem" }, Children(Top));
            Tap(Child(Top, 0));
            Assert.Equal("gm-201", HjGlobal.GetInstance().currentScene.uuid);
            // The game center does not sign in, so only the coin request is expected.
            FinishScene(WebView("GameController"), "gm-201", false);
        }
    }
}
