// The host's part: builds a scene's objects when SceneManager.sceneLoaded says so, as the scene
// files (engine data, not written here) would. Fields are set while the root is inactive, then the
// root is shown, so Awake and OnEnable see them as in Unity.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Dravotix.Example
{
    /// <summary>
    /// Each builder leaves its scene objects inactive until their fields are filled, and
    /// BuildStartup calls Common first so that the Canvas exists to parent the UI under.
    /// </summary>
    public static class Scenes
    {
        /// Creates (or finds) the object at "a/b/c" below parent, adding the given components.
        public static GameObject Node(Transform parent, string path, params Type[] components)
        {
            Transform current = parent;
            GameObject go = null;
            // Walks the path one segment at a time, reusing a child that Transform.Find returns
            // and creating one only where it is missing. For example, Node(c, "Anonymous/BtnBack")
            // after Node(c, "Anonymous") finds Anonymous and creates only BtnBack.
            foreach (string part in path.Split('/'))
            {
                // With a null parent there is no lookup, so each call creates a new root object
                // for the first segment.
                Transform next = current == null ? null : current.Find(part);
                if (next == null)
                {
                    go = new GameObject(part);
                    if (current != null) go.transform.SetParent(current, false);
                    next = go.transform;
                }
                current = next;
            }
            // Taken from current rather than go, because go stays null when every segment already
            // existed.
            go = current.gameObject;
            // A component type already on the object is skipped, so calling Node again with the
            // same types adds nothing.
            foreach (Type t in components) if (go.GetComponent(t) == null) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Callers attach components and fill their fields on the returned object before they
        /// activate it.
        /// </summary>
        public static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// What every scene carries: the Canvas, HjInit, and the kept-across-scenes sound manager and
        /// message handler (made once; DontDestroyOnLoad keeps them).
        public static GameObject Common()
        {
            // Only the first scene build finds no GlobalSoundManager, so the sound manager and the
            // message handler are made once. Later builds skip both.
            if (GameObject.Find("GlobalSoundManager") == null)
            {
                GameObject sound = Inactive("GlobalSoundManager");
                SoundManager manager = sound.AddComponent<SoundManager>();
                // Two separate AudioSources are assigned while the object is still inactive, so
                // SoundManager wakes with its effects source and music source already set.
                manager.sfxSource = sound.AddComponent<AudioSource>();
                manager.musicSource = sound.AddComponent<AudioSource>();
                sound.SetActive(true);
                new GameObject("HjGlobalMessageHandler").AddComponent<HjGlobalMessageHandler>();
            }
            // Unlike the guarded pair above, a new HjInit is created on every call.
            new GameObject("HjInit").AddComponent<HjInit>();
            return new GameObject("Canvas", typeof(Canvas));
        }

        /// The first scene: the login screen with its profile form.
        public static void BuildStartup()
        {
            GameObject canvas = Common();
            GameObject root = Inactive("StartupController");
            Transform c = canvas.transform;
            StartupController startup = root.AddComponent<StartupController>();
            startup.noNetworkPop = Node(c, "NoNetworkPop");
            startup.BackgroundGo = Node(c, "Background");
            startup.ProfileGo = Node(c, "Profile");
            startup.AnonymousGo = Node(c, "Anonymous");
            // These two buttons are not stored on the controller; only their paths place them.
            Node(c, "Anonymous/BtnBack", typeof(Button));
            Node(c, "Anonymous/BtnContinue", typeof(Button));
            startup.MobileGo = Node(c, "Mobile");
            Node(c, "Mobile/Content/InputMobile/Text", typeof(Text));
            Node(c, "Mobile/Content/InputCode/Text", typeof(Text));
            startup.LoginButtons = Node(c, "LoginButtons");
            startup.AnonymousButton = Node(c, "LoginButtons/BtnAnonymous", typeof(Button));
            startup.WechatLoginButton = Node(c, "LoginButtons/BtnWechat", typeof(Button));
            startup.WechatLoginButtonInMobile = Node(c, "Mobile/BtnWechat", typeof(Button));
            startup.TextAnims = Node(c, "TextAnims");
            startup.TextAnimDirector = Node(c, "TextAnims/Director");
            startup.LoadingGo = Node(c, "Loading");
            startup.QrcodePopGo = Node(c, "QrcodePop");
            // Hides these panels before the root is shown; Profile and TextAnims stay active.
            foreach (GameObject hidden in new[] { startup.AnonymousGo, startup.MobileGo, startup.LoginButtons, startup.TextAnimDirector,
                startup.LoadingGo, startup.QrcodePopGo, startup.noNetworkPop, startup.BackgroundGo })
                hidden.SetActive(false);

            // ProfileEdit sits on the same inactive root, so it also sees UsedFor, its audio
            // source and both popups set when it wakes.
            ProfileEdit profile = root.AddComponent<ProfileEdit>();
            profile.UsedFor = ProfileEdit.UsedEnum.Startup;
            profile.SFXAudioSource = root.AddComponent<AudioSource>();
            profile.ProfileFormGo = ProfileForm(c);
            profile.YearMonthPop = YearMonthPop(c);
            // Activation comes last, so both components start with every field already assigned.
            root.SetActive(true);
        }

        public static GameObject ProfileForm(Transform parent)
        {
            GameObject form = Node(parent, "ProfileForm");
            Transform f = form.transform;
            // The nickname field draws through its Text child, which is assigned as its
            // textComponent.
            InputField nickname = Node(f, "Content/InputNickname", typeof(InputField)).GetComponent<InputField>();
            nickname.textComponent = Node(f, "Content/InputNickname/Text", typeof(Text)).GetComponent<Text>();
            Node(f, "Content/InputNickname/Placeholder", typeof(Text));
            // Boy and Girl share one ToggleGroup.
            var group = Node(f, "Content/ToggleGender", typeof(ToggleGroup)).GetComponent<ToggleGroup>();
            Node(f, "Content/ToggleGender/Boy", typeof(Toggle)).GetComponent<Toggle>().group = group;
            Node(f, "Content/ToggleGender/Girl", typeof(Toggle)).GetComponent<Toggle>().group = group;
            Node(f, "Content/InputBirthday/Text", typeof(Text));
            Node(f, "boyFront");
            Node(f, "girlFront");
            // The form is returned inactive and stays hidden until other code shows it.
            form.SetActive(false);
            return form;
        }

        public static GameObject YearMonthPop(Transform parent)
        {
            GameObject pop = Node(parent, "YearMonthPop");
            Node(pop.transform, "Year/BirthYear", typeof(Text));
            Node(pop.transform, "Month/BirthMonth", typeof(Text));
            // The popup is returned hidden like the form, holding the BirthYear and BirthMonth
            // texts.
            pop.SetActive(false);
            return pop;
        }
    }
}
