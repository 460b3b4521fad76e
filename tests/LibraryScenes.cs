// Issue 6's scene builders (the host's part for Library, Textbook, Game and Player) and test base:
// each screen's object carries its controller, HjWebview and HjLoading, as SendMessage needs.
using System;
using System.Linq;
using Com.Dravotix;
using Coffee.UIExtensions;
using Dravotix.Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Dravotix.Tests
{
    /// <summary>
    /// Builds the Library, Textbook, Game and Player screens under the common canvas. For the first
    /// three, the controller shares one object with HjWebview, HjLoading and an AudioSource.
    /// </summary>
    public static class LibraryScenes
    {
        /// <summary>
        /// Forwards to Scenes.Node, so builders here can call Node without the class name.
        /// </summary>
        static GameObject Node(Transform parent, string path, params Type[] components) { return Scenes.Node(parent, path, components); }

        /// The screen's object (inactive until built), its scroll views, toolbar, Back and coins pop-up.
        static T Screen<T>(string name, out Transform c, params string[] subjects) where T : Component
        {
            // Returns the common canvas through c, so the builder can keep adding nodes under it.
            c = Scenes.Common().transform;
            // The root stays inactive so each builder can assign the controller's fields before
            // activating it last.
            GameObject root = Scenes.Inactive(name);
            T controller = root.AddComponent<T>();
            root.AddComponent<HjWebview>();
            root.AddComponent<HjLoading>();
            root.AddComponent<AudioSource>();
            Node(c, "TopScrollView/Content");
            Node(c, "SecondScrollView/Content");
            // Subject buttons are created under SubjectToolbar. Game passes no names, and the next
            // line still makes the toolbar.
            foreach (string b in subjects) Node(c, "SubjectToolbar/" + b, typeof(Button));
            Node(c, "SubjectToolbar");
            Node(c, "PopContainer").SetActive(false);
            // The done pop-up has its own AudioSource as PopLevelDone's sound source, plus the
            // Coins, Coin30, Coin5 and Count children, and starts hidden.
            GameObject pop = Node(c, "LevelDonePop", typeof(AudioSource));
            pop.AddComponent<PopLevelDone>().SFXAudioSource = pop.GetComponent<AudioSource>();
            Node(pop.transform, "Coins", typeof(UIParticle));
            Node(pop.transform, "Coins/Coin30");
            Node(pop.transform, "Coins/Coin5");
            Node(pop.transform, "Count", typeof(Text));
            pop.SetActive(false);
            return controller;
        }

        /// <summary>
        /// The path must exist: Transform.Find returns null otherwise, and reading gameObject then
        /// throws.
        /// </summary>
        static GameObject Get(Transform c, string path) { return c.Find(path).gameObject; }

        /// <summary>
        /// Wires a new BtnBack to the controller's back method.
        /// </summary>
        static void Back(Transform c, Action goBack) { Node(c, "BtnBack", typeof(Button)).GetComponent<Button>().onClick.AddListener(() => goBack()); }

        public static void BuildLibrary()
        {
            LibraryController lib = Screen<LibraryController>("LibraryController", out Transform c, "BtnEnglish", "BtnChinese", "BtnMath", "BtnScience");
            lib.audioSource = lib.GetComponent<AudioSource>();
            lib.TopScrollView = Get(c, "TopScrollView");
            lib.TopContent = Get(c, "TopScrollView/Content");
            lib.SecondScrollView = Get(c, "SecondScrollView");
            lib.SecondContent = Get(c, "SecondScrollView/Content");
            lib.subjectToolbar = Get(c, "SubjectToolbar");
            lib.popContainer = Get(c, "PopContainer");
            lib.levelDonePop = Get(c, "LevelDonePop");
            lib.bookTarget = Node(c, "BookTarget");
            // Gives the book target a fixed spot at (300, 50).
            lib.bookTarget.transform.localPosition = new Vector3(300, 50, 0);
            lib.bookContainer = Node(c, "BookContainer");
            Node(c, "BookContainer/title", typeof(Text));
            Node(c, "BookContainer/desc", typeof(Text));
            // The book's play button calls the library's ClickPlayScene.
            Node(c, "BookContainer/BtnPlay", typeof(Button)).GetComponent<Button>().onClick.AddListener(lib.ClickPlayScene);
            lib.bookContainer.SetActive(false);
            Back(c, lib.GoBack);
            lib.gameObject.SetActive(true);
        }

        public static void BuildTextbook()
        {
            TextbookController tb = Screen<TextbookController>("TextbookController", out Transform c, "BtnEnglish", "BtnChinese", "BtnMath");
            tb.audioSource = tb.GetComponent<AudioSource>();
            tb.mainTitle = Node(c, "MainTitle");
            tb.TextbookTitle = Node(c, "MainTitle/Text", typeof(Text)).GetComponent<Text>();
            tb.TopScrollView = Get(c, "TopScrollView");
            tb.LevelsContainer = Get(c, "TopScrollView/Content");
            tb.SecondScrollView = Get(c, "SecondScrollView");
            tb.StudyMapContainer = Node(c, "SecondScrollView/StudyMap");
            tb.DayLevelContainer = Node(c, "SecondScrollView/StudyMap/Content");
            // The study map part starts hidden.
            tb.StudyMapContainer.SetActive(false);
            tb.subjectToolbar = Get(c, "SubjectToolbar");
            tb.popContainer = Get(c, "PopContainer");
            tb.levelDonePop = Get(c, "LevelDonePop");
            Back(c, tb.GoBack);
            tb.gameObject.SetActive(true);
        }

        public static void BuildGame()
        {
            // Game has no subject buttons and no Back button.
            GameController game = Screen<GameController>("GameController", out Transform c);
            game.audioSource = game.GetComponent<AudioSource>();
            game.LevelsContainer = Get(c, "TopScrollView/Content");
            game.popContainer = Get(c, "PopContainer");
            game.levelDonePop = Get(c, "LevelDonePop");
            game.gameObject.SetActive(true);
        }

        public static void BuildPlayer()
        {
            // Player gets only the common canvas and a PlayerController on a new object, without
            // HjWebview or HjLoading.
            Scenes.Common();
            new GameObject("PlayerController").AddComponent<PlayerController>();
        }
    }

    /// The base of issue 6's tests: builds its screens and offers a few taps and looks.
    public abstract class LibraryAppTest : AppTest
    {
        protected override void Build(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Library") LibraryScenes.BuildLibrary();
            else if (scene.name == "Textbook") LibraryScenes.BuildTextbook();
            else if (scene.name == "Game") LibraryScenes.BuildGame();
            else if (scene.name == "Player") LibraryScenes.BuildPlayer();
        }

        /// A signed-in account (a member when vip), stored as the app stores it.
        protected static void SignIn(bool vip = false)
        {
            // Only the account is stored, under "USER_ACCOUNT". A member's expiry is 30 days
            // ahead, and no profile is set.
            HjLocal.Save("USER_ACCOUNT", new DataAccount { accessToken = "token-6", nickname = "Mia", purchased = new JObject(),
                vipExpiredAt = vip ? DateTime.Now.AddDays(30) : default(DateTime) });
        }

        protected static void Tap(Transform t) { t.GetComponent<Button>().Click(); }
        protected static void Tap(string path) { Tap(Find(path).transform); }
        /// <summary>
        /// True when onClick has at least one listener.
        /// </summary>
        protected static bool Tappable(Transform t) { return t.GetComponent<Button>().onClick.ListenerCount > 0; }
        protected static Transform Child(string path, int index) { return Find(path).transform.GetChild(index); }
        /// <summary>
        /// Names without "(Clone)", so instantiated prefabs compare by their prefab names.
        /// </summary>
        protected static string[] Children(string path) { return Find(path).transform.Cast<Transform>().Select(t => t.name.Replace("(Clone)", "")).ToArray(); }
        protected static UniWebView WebView(string screen) { return Find(screen).GetComponent<UniWebView>(); }
        protected static bool LoadingShown() { return HjGlobal.GetInstance().currentLoading.activeSelf; }
        protected static bool MusicPaused() { return SoundManager.instance.musicSource.isPaused; }
        /// <summary>
        /// True when any canvas child's name starts with "MemberTips".
        /// </summary>
        protected static bool MemberTipShown() { return Find("Canvas").transform.Cast<Transform>().Any(t => t.name.StartsWith("MemberTips")); }
    }
}
