/*
 * Loads one subject's book catalogue as JSON and builds a scrollable bookshelf UI from it, with
 * drill-down into a category, a book preview, and launch into play. Start wires the subject
 * buttons and requests "english"; HjResource calls back into OnJsonLoad, which rebuilds the top
 * shelf from booksJson. Shelf pieces are prefabs from Resources, and their images arrive through
 * coroutines that attach click handlers once an image has loaded. The flags showOneCategory and
 * showBookDetail track navigation depth: builders read showOneCategory to choose the parent
 * content, and GoBack unwinds detail first, then category, then leaves the scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using DG.Tweening;

using Com.Dravotix;

public class LibraryController : MonoBehaviour
{
    public GameObject TopContent;
    public GameObject TopScrollView;

    public GameObject popContainer;
    public GameObject levelDonePop;
    private bool popShowed = false;

    public GameObject SecondContent;
    public GameObject SecondScrollView;


    public GameObject bookContainer;
    public GameObject bookTarget;

    public GameObject subjectToolbar;

    /// <summary>
    /// Null at start, so the first LoadSubject always fetches. GoPlayScene also reads it to pick
    /// the analytics event name.
    /// </summary>
    private string currentSubjectName = null;

    /// <summary>
    /// Whole subject payload: a "categories" array, and a "books" object keyed by the book id as a
    /// string.
    /// </summary>
    private JToken booksJson;

    /// <summary>
    /// Set by GoBook and read by GoPlayScene, so a play request needs a preview opened first.
    /// </summary>
    private JToken currentBook;

    /// <summary>
    /// While true, every shelf builder parents into SecondContent instead of TopContent, so it must
    /// be set before any InitBookShelf call.
    /// </summary>
    private bool showOneCategory = false;
    private bool showBookDetail = false;

    /// <summary>
    /// Clone of the tapped slot shown in the preview; GoBack destroys it.
    /// </summary>
    private GameObject currentBookGo;

    public UniWebView webView;

    private DataScene playScene;

    public AudioSource audioSource;
    
    private AudioClip scrollClip;

    // Start is called before the first frame update
    void Start()
    {
        InitToolbar();

        LoadSubject("english");
    }

    private void InitToolbar() {
        Transform toolbar = subjectToolbar.transform;
        toolbar.Find("BtnEnglish").GetComponent<Button>().onClick.AddListener(delegate () {
            LoadSubject("english");
        });
        toolbar.Find("BtnChinese").GetComponent<Button>().onClick.AddListener(delegate () {
            LoadSubject("chinese");
        });
        toolbar.Find("BtnMath").GetComponent<Button>().onClick.AddListener(delegate () {
            LoadSubject("math");
        });
        toolbar.Find("BtnScience").GetComponent<Button>().onClick.AddListener(delegate () {
            LoadSubject("science");
        });
    
        scrollClip = (AudioClip)Resources.Load("audio/sfx/scrolling");

        // Moves the category view horizontally to an x equal to the screen width in pixels, so it
        // waits off to the side until GoCategory flips it in.
        Vector3 v = SecondScrollView.transform.localPosition;
        SecondScrollView.transform.localPosition = new Vector3(Screen.width, v.y, v.z);
    }

    public void playScrollSound() {
        HjUtil.PlayAudio(audioSource, scrollClip, false);
    }

    private void LoadSubject(string subjectName) {        
        // A repeat tap on the current subject does nothing. The name is recorded as soon as the
        // request is made, so a null reply leaves the old shelf, and the same button will not
        // request again.
        if (currentSubjectName != subjectName) {
            HjResource.GetSubjectBooks(subjectName, OnJsonLoad);
            currentSubjectName = subjectName;
        }
    }

    private void OnJsonLoad(JToken jsonData) {
        // Null data is ignored, and whatever shelf was built before stays on screen.
        if (jsonData != null) {
            this.booksJson = jsonData;

            // build books shelf
            buildTopView();
        }
    }

    private void buildTopView() {
        //remove old shelf
        foreach (Transform child in TopContent.transform)
        {
            if (child != null)
            {
                // Destroy takes effect at the end of the frame, so removing children while
                // iterating them is fine; the new shelves are added alongside until then.
                Destroy(child.gameObject);
            }
        }

        // Each category becomes a left shelf, paired middle shelves, a right shelf, and optional
        // special shelves, appended in array order.
        JArray categories = (JArray)booksJson["categories"];
        for (int i = 0; i < categories.Count; i++) {
            BuildOneCategory(categories[i], i);
        }
    }

    /// <summary>
    /// Rebuilds SecondContent for one category tapped in the top view. Each book id is resolved
    /// against booksJson and turned into a small object marked kind "book", so ShowBg treats it as
    /// a book rather than a category tile.
    /// </summary>
    private void buildCategoryView(JToken category) {
        showOneCategory = true;

        //remove old shelf
        foreach (Transform child in SecondContent.transform)
        {
            if (child != null)
            {
                Destroy(child.gameObject);
            }
        }
 
        JArray arrBooksId = (JArray) category["books"];
        JArray arrayBooks = new JArray();
        foreach (JToken bookId in arrBooksId) {
            // The category stores numeric ids, but the "books" object is keyed by strings. For
            // example, id 12 looks up booksJson["books"]["12"].
            int id = (int)bookId;
            JToken book = booksJson["books"][id.ToString()];
            JObject jobject = new JObject();
            jobject.Add("t", book["t"]);
            jobject.Add("d", book["d"]);
            jobject.Add("u", book["u"]);
            jobject.Add("kind", "book");
            jobject.Add("dc", book["dc"]);

            arrayBooks.Add(jobject);
        }

        InitBookShelfL(category, 0);
        InitBookShelfM(arrayBooks, 0);
        InitBookShelfR(arrayBooks, 0);
    }

    //segment group item
    private void BuildOneCategory(JToken groupItem, int idx) {
        InitBookShelfL(groupItem, idx);

        if (groupItem["children"] != null) {
            JArray books = (JArray) groupItem["children"];

            InitBookShelfM(books, idx);

            InitBookShelfR(groupItem, idx);
        }
        
        if (groupItem["special"] != null) {
            InitSpecial(groupItem, idx);
        }
    }

    private void InitSpecial(JToken groupItem, int idx) {
        JArray books = (JArray) groupItem["special"];
        // The extra i++ inside the loop makes each pass consume two items. For example, 5 items
        // give shelves for (0,1), (2,3) and (4), and the last one has its Bottom slot hidden.
        for (int i = 0, length = books.Count; i < length; i++) {
            JToken itemTop = books[i];
            // Special shelves always go into TopContent, whatever showOneCategory says.
            GameObject goShelf = (GameObject)Instantiate(Resources.Load("gui/Books/BookSpecial"));
            goShelf.transform.SetParent(TopContent.transform, false); 
            ShowBg(itemTop, goShelf.transform.Find("Top"));

            i++;
            if (i < length) {
                JToken itemBottom = books[i];
                ShowBg(itemBottom, goShelf.transform.Find("Bottom"));
            } else {
                goShelf.transform.Find("Bottom").gameObject.SetActive(false);
            }
        }
    }

    private void InitBookShelfL(JToken groupItem, int idx) {
        GameObject goShelf = (GameObject)Instantiate(Resources.Load("gui/Books/BookshelfL"));
        // In the category view the left shelf has no click handler. In the top view a tap animates
        // the title and plays a category clip named by "d", if such a clip exists.
        if (showOneCategory) {
            goShelf.transform.SetParent(SecondContent.transform, false);
        } else {
            goShelf.transform.SetParent(TopContent.transform, false);
            goShelf.GetComponent<Button>().onClick.AddListener(delegate () {
                HjAnimation.ClickButton(goShelf.transform.Find("TitleImage").gameObject, false, 1.05f);
                AudioClip audio = (AudioClip)Resources.Load(string.Format("audio/categories/{0}", groupItem["d"]));
                if (audio != null) {
                    HjUtil.PlayAudio(audioSource, audio, true);
                }
            });
        }

        // The title image uses size "25" png, while category tiles in ShowBg use "43" jpg.
        string fileUrl = HjUtil.CategoryAvatar((string)groupItem["d"], "25", "png");
        StartCoroutine(LoadCategoryTexture(groupItem, fileUrl, goShelf.transform));
    }

    /// <summary>
    /// Fallback used when the title image fails to download: it shows the text title over a bundled
    /// background image.
    /// </summary>
    private void SetDefaultCategoryTitle(JToken groupItem, Transform trans) {
            string str = (string)groupItem["t"];
            Component title = trans.Find("Title");
            title.GetComponent<Text>().text = str;

            Texture2D tex = Resources.Load("images/category_title") as Texture2D;
            RawImage imgCom = trans.Find("TitleImage").GetComponent<RawImage>();
            imgCom.texture = tex;
            imgCom.enabled = true;
            title.gameObject.SetActive(true);
    }
    
    IEnumerator LoadCategoryTexture(JToken groupItem, string url, Transform trans) {
        if (trans == null) {
            yield return null;
        }

        //加一个请求
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(url, true);
        yield return www.SendWebRequest();
    
        if (www.isNetworkError || www.isHttpError)
        {
            // Unity reports destroyed objects as null, so a shelf removed during the download, for
            // example by a subject switch, is skipped.
            if (trans != null)
                SetDefaultCategoryTitle(groupItem, trans);
        }
        else
        {
            if (trans != null) {
                Texture2D tex = ((DownloadHandlerTexture)www.downloadHandler).texture;
                RawImage imgCom = trans.Find("TitleImage").GetComponent<RawImage>();
                imgCom.texture = tex;
                imgCom.enabled = true;
            }
        }
        // Reached on both success and failure, so the request's native resources are released
        // either way.
        www.Dispose();
    }

    /// <summary>
    /// Same two-per-shelf pairing as InitSpecial, but the parent is chosen by showOneCategory.
    /// </summary>
    private void InitBookShelfM(JArray books, int idx) {
        for (int i = 0, length = books.Count; i < length; i++) {
            JToken itemTop = books[i];
            GameObject goShelf = (GameObject)Instantiate(Resources.Load("gui/Books/BookshelfM")); 
            if (showOneCategory) {
                goShelf.transform.SetParent(SecondContent.transform, false);
            } else {
                goShelf.transform.SetParent(TopContent.transform, false);
            }

            ShowBg(itemTop, goShelf.transform.Find("Top"));

            i++;
            if (i < length) {
                JToken itemBottom = books[i];
                ShowBg(itemBottom, goShelf.transform.Find("Bottom"));
            } else {
                goShelf.transform.Find("Bottom").gameObject.SetActive(false);
            }
        }
    }

    private void ShowBg(JToken item, Transform trans) {
        // Only an exact kind of "book" takes the book path; anything else is drawn as a category
        // tile.
        bool isBook = item["kind"] != null && (string)item["kind"] == "book";
        string avatarUrl = "";

        if (isBook) {
            string uuid = (string)item["u"];
            // The Free badge appears only for free scenes, and only when the account is not VIP.
            if (HjUtil.isFreeScene(uuid) && !HjUtil.CurrentAccountIsVip()) {
                trans.Find("Free").gameObject.SetActive(true);
            }

            avatarUrl = HjUtil.SceneAvatar(uuid);   
        } else {
            avatarUrl = HjUtil.CategoryAvatar((string)item["d"], "43", "jpg");
        }

        // The slot becomes clickable only when this image load succeeds.
        StartCoroutine(LoadTexture(avatarUrl, trans, item, isBook));
    }

    IEnumerator LoadTexture(string url, Transform trans, JToken item, bool isBook) {
        if (trans == null) {
            yield return null;
        }

        //加一个请求
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(url, true);
        yield return www.SendWebRequest();
    
        if (www.isNetworkError || www.isHttpError)
        {
            // On failure only the URL is logged, and the slot gets no image and no click handler.
            Debug.LogWarning(url);
        }
        else
        {
            Texture2D tex = ((DownloadHandlerTexture)www.downloadHandler).texture;
            if (isBook) {
                if (trans != null && trans.Find("Avatar") != null) {
                    trans.Find("Avatar").GetComponent<ProceduralImage>().sprite = HjUtil.texture2Sprite(tex);
                    trans.Find("BgBook").gameObject.SetActive(true);
                    trans.Find("Avatar").gameObject.SetActive(true);
                    // A book slot opens the preview using this slot's transform as the source of
                    // the clone and of its start position.
                    trans.GetComponent<Button>().onClick.AddListener(delegate () {
                        GoBook(item, trans);
                    });
                }
            } else {
                if (trans != null) {
                    trans.Find("AvatarCategory").GetComponent<RawImage>().texture = tex;
                    trans.Find("BgCategory").gameObject.SetActive(true);
                    trans.Find("AvatarCategory").gameObject.SetActive(true);
                    trans.GetComponent<Button>().onClick.AddListener(delegate () {
                        GoCategory(item);
                    });
                }
            }
        }
        www.Dispose();
    }

    private void InitBookShelfR(JToken groupItem, int idx) {
        GameObject goShelf = (GameObject)Instantiate(Resources.Load("gui/Books/BookshelfR")); 
        if (showOneCategory) {
            goShelf.transform.SetParent(SecondContent.transform, false);
        } else {
            goShelf.transform.SetParent(TopContent.transform, false);
        }
    }

    /// <summary>
    /// Hides whichever scroll view is showing and clones the tapped slot into bookContainer. The
    /// clone then tweens to bookTarget: the move takes 0.3 s with InQuad, and the scale to 1.3
    /// takes 0.5 s, both starting at time 0.
    /// </summary>
    private void GoBook(JToken book, Transform trans) {
        hideSubjectToolbar();

        currentBook = book;
        showBookDetail = true;

        if (!showOneCategory) {
            TopScrollView.SetActive(false);
        } else {
            SecondScrollView.SetActive(false);
        }

        GameObject obj = Instantiate( trans.gameObject );
        currentBookGo = obj;
        obj.transform.position  = trans.position;
        bookContainer.SetActive(true);
        
        // Passing true keeps the world position, so the tween starts from where the slot was
        // tapped.
        obj.transform.SetParent(bookContainer.transform, true);
        obj.GetComponent<Button>().onClick.AddListener(delegate () {
            GoPlayScene(obj);
        });
       
        Vector3 to = bookTarget.transform.position;

        Transform tf = obj.transform;
        Sequence mySequence = DOTween.Sequence();
        mySequence.Append( tf.DOMove(to, 0.3f).SetEase(Ease.InQuad));
        mySequence.Insert(0, tf.DOScale(new Vector3(1.3f, 1.3f, 1.3f), 0.5f));

        string title = (string)book["t"];
        string desc = (string)book["dc"];
        
        bookContainer.transform.Find("title").gameObject.GetComponent<Text>().text = title;

        if (desc == null) {
            desc = "";
        } else {
            // Doubles each line break to put a blank line between paragraphs; for example, "a\nb"
            // becomes "a\n\nb".
            desc = desc.Replace("\n", "\n\n"); 
        }
        
        bookContainer.transform.Find("desc").gameObject.GetComponent<Text>().text = desc;

        Dictionary<string, string> args = new Dictionary<string, string>();
        args["uuid"] = (string)book["u"];
        HjUtil.LogEvent("story_preview", args);
    }

    /// <summary>
    /// Flips the top view out and the category view in, then fills the category view with that
    /// category's books.
    /// </summary>
    private void GoCategory(JToken category) {
        hideSubjectToolbar();
        HjAnimation.FlipRightOut(TopScrollView);
        HjAnimation.FlipLeftIn(SecondScrollView);
        
        buildCategoryView(category);
    }

    /// <summary>
    /// Public entry for a UI button. It depends on currentBook having been set by GoBook.
    /// </summary>
    public void ClickPlayScene() {
        GoPlayScene();
    }

    private void GoPlayScene(GameObject levelGo = null) {
        // The global current scene is set before the access check, because canVisit is given its
        // uuid.
        HjGlobal.GetInstance().currentScene = HjUtil.JToken2Scene(currentBook);
        
        if (levelGo != null) {
            HjAnimation.ClickButton(levelGo, true, 1.2f); 
        }
        
        // If access is allowed, LoadScenePage is sent to components on this GameObject with a
        // single true argument. Otherwise the membership tip is shown. The analytics below are
        // logged in both cases.
        if (HjUtil.canVisit("scene_" + HjGlobal.GetInstance().currentScene.uuid)) {
            object[] param = new object[1];
            param[0] = true;
            gameObject.SendMessage("LoadScenePage", param); 
            HjGui.ShowLoading();
        } else {
            HjGui.ShowMemberTip();
        }

        //log
        Dictionary<string, string> args = new Dictionary<string, string>();
        // Only fields present on the book are added, under the keys title, id and u.
        if (currentBook["t"] != null) {
            args["title"] = (string)currentBook["t"];
        }

        if (currentBook["d"] != null) {
            args["id"] = (string)currentBook["d"];
        }

        if (currentBook["u"] != null) {
            args["u"] = (string)currentBook["u"];
        }

        // Any subject outside these four logs no read event.
        switch (currentSubjectName) {
            case "english":
                HjUtil.LogEvent("library_read_english", args);
                break;
            case "chinese":
                HjUtil.LogEvent("library_read_chinese", args);
                break;
            case "math":
                HjUtil.LogEvent("library_read_math", args);
                break;
            case "science":
                HjUtil.LogEvent("library_read_science", args);
                break;
        }
    }

    private void showSubjectToolbar() {
        HjAnimation.ToolbarTopIn(subjectToolbar);
    }

    private void hideSubjectToolbar() {
        HjAnimation.ToolbarTopOut(subjectToolbar);
    }


    /// <summary>
    /// Unwinds one level per call. From the preview it restores the view it hid, and the toolbar is
    /// shown only when returning to the top view. From a category it flips back. Otherwise it loads
    /// the scene mapped in BackSceneHash under the lowercased name of the active scene.
    /// </summary>
    public void GoBack()
    {
        if (showBookDetail) {
            if (!showOneCategory) {
                TopScrollView.SetActive(true);
                subjectToolbar.SetActive(true);
                showSubjectToolbar();
            } else {
                SecondScrollView.SetActive(true);
            }

            bookContainer.SetActive(false);

            // Removes the preview clone, so the next GoBook starts with a fresh copy.
            Destroy(currentBookGo);

            showBookDetail = false;
            return;
        }

        if (showOneCategory) {
            showOneCategory = false;

            HjAnimation.FlipRightIn(TopScrollView);
            HjAnimation.FlipLeftOut(SecondScrollView);
            showSubjectToolbar();

            return;
        }

        
        SceneManager.LoadScene(HjGlobal.GetInstance().BackSceneHash[SceneManager.GetActiveScene().name.ToLower()]);
    }

    private void ShowPopBk() {
        popShowed = true;
        popContainer.SetActive(true);
    }

    private void HidePopBk() {
        popShowed = false;
        popContainer.SetActive(false);
    }


    /// <summary>
    /// Called with an unused argument array when play returns without finishing; it only resumes
    /// global music.
    /// </summary>
    public void MsgSceneBack(object[] args)
    {
        HjUtil.ResumeMusicGlobal();
    }
    /// <summary>
    /// Expects args[0] to be a DataScene. It records completion, awards a fixed 5 coins and shows
    /// the reward popup, whose close callback hides the backdrop and resumes music. Any exception,
    /// such as a wrong argument type, is logged and not rethrown.
    /// </summary>
    public void MsgSceneDone(object[] args)
    {
        

        try
        {
            DataScene ds = (DataScene)args[0];
            Debug.Log(ds);

            HjEvent.SceneDone(ds.uuid);

            // The backdrop is raised before the popup so it sits behind it until the popup's
            // callback runs.
            ShowPopBk();

            int coin = 5;
            HjAPI.AddBeikes(coin);

            levelDonePop.SetActive(true);
            levelDonePop.GetComponent<PopLevelDone>().ShowAwardBeikeCoin(coin, delegate ()
            {
                HidePopBk();
                HjUtil.ResumeMusicGlobal();
            }  );
        }
        catch (System.Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    void MsgLoadingClosed() {
        
    }
}
