/*
 * Builds the "game" course list and opens a chosen game, then handles the reward once that game is
 * finished. The data is requested from HjResource, and OnJsonLoad receives it and keeps it in
 * textbookJson. buildTopView then walks "categories" → "children" → "books" ids and creates one
 * GameItem button per id found in the "books" map. Clicking a button stores the scene in HjGlobal,
 * checks access and sends LoadScenePage to the components on this GameObject. The page component
 * reports back through MsgSceneBack and MsgSceneDone, and MsgSceneDone grants a fixed award and
 * shows the level-done popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Com.Dravotix;
using com.ootii.Messages;
using DG.Tweening;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// 课本主页面
/// </summary>
public class GameController : MonoBehaviour
{

    // 顶部第一级滚动条
    public GameObject LevelsContainer;
    public Text TextbookTitle;
    public GameObject subjectToolbar;
    public GameObject mainTitle;
    /// <summary>
    /// X position the main title slides back to in showSubjectToolbar.
    /// </summary>
    private float mainTitleX;

    //填空题表结构的弹出框
    public GameObject popContainer;
    public GameObject levelDonePop;

    /// <summary>
    /// Set by ShowPopBk and cleared by HidePopBk, alongside the backdrop's active state.
    /// </summary>
    private bool popShowed;

    /// <summary>
    /// 课本的view
    /// </summary>
    /// <value>The study map contianer.</value>
    public GameObject StudyMapContainer;

    /// <summary>
    /// 单元关卡的第二层view
    /// </summary>
    /// <value>The day level container.</value>
    public GameObject DayLevelContainer;

    public GameObject TopScrollView;
    public GameObject SecondScrollView;

    private string currentSubjectName;

    /// <summary>
    /// Expected shape: a "categories" array whose entries hold "children", each optionally with a
    /// "books" array of ids, plus a "books" object keyed by those ids.
    /// </summary>
    private JToken textbookJson;

    //游戏webview
    public UniWebView webView;
    DataScene playScene;

    public AudioSource audioSource;
    private AudioClip scrollClip;

    //页面状态，2级界面显示中
    private bool showTextbookDetail;

    void Start()
    {
        //根据科目
        LoadSubject("game");
        scrollClip = Resources.Load("audio/sfx/scrolling") as AudioClip;
    }
    //加载课程
    void LoadSubject(string subjectName)
    {
        // OnJsonLoad is passed as the callback that receives the loaded data.
        HjResource.GetSubjectBooks(subjectName, OnJsonLoad);
    }


    //加载完json数据
    void OnJsonLoad(JToken jsonData)
    {
        // Null data leaves the previous textbookJson and any existing buttons untouched.
        if (jsonData != null) {
            textbookJson = jsonData;
            Debug.Log("----cccc1");
            Debug.Log(jsonData);
            buildTopView();
        }
    }


    //播放切换课本的音效
    public void playScrollSound()
    {
        audioSource.PlayOneShot(scrollClip, 0.5f);
    }

   
    //构建游戏列表
    void buildTopView()
    {
        //如果有，先清空原来的
        foreach (Transform child in LevelsContainer.transform)
        {
            // Destroy is deferred to the end of the frame, so removing children inside this loop
            // does not disturb the iteration.
            if (child != null)
            {
                Destroy(child.gameObject);
            }
        }

        // A missing "categories" key gives null, and arr.Count then throws before any button is
        // built.
        JArray arr = (JArray)textbookJson["categories"];

        for (int b = 0; b < arr.Count; b++)
        {
            // Categories are built in array order, so their buttons appear in that order under
            // LevelsContainer.
            BuildOneCategory(arr[b], b);
        }

    }

    void BuildOneCategory(JToken groupItem, int idx)
    {
        //子菜单
        //根据groupItem的数据，生成UI，
        foreach (JToken child in groupItem["children"])
        {
            // Children without a "books" array add no buttons.
            if (child["books"] != null)
            {
                //循环添加按钮
                foreach (JToken book_id in child["books"])
                {
                    // The explicit cast turns numeric ids into strings too, matching the string
                    // keys of the "books" map.
                    string id_str = (string)book_id;
                    Debug.Log(" book_id: " + id_str);

                    // Ids are not de-duplicated: an id listed twice yields two buttons.
                    BuildScene(id_str);
                }
            }

        }

    }

    void BuildScene(string book_id)
    {
        JToken level = textbookJson["books"][book_id];
        // Ids absent from the "books" map are skipped without creating a button.
        if (level == null) return;

        GameObject levelGo = Instantiate(Resources.Load("gui/Books/GameItem")) as GameObject;

        // Passing false keeps the prefab's local layout values instead of its world position.
        levelGo.transform.SetParent(LevelsContainer.transform, false);

        //头像
        string avatar = HjUtil.SceneAvatar((string)level["u"]);
        // The avatar downloads in a coroutine, so the button is usable before its image arrives.
        StartCoroutine(LoadTexture(avatar, levelGo.transform));

        // The lambda captures this call's levelGo and level, so each button opens its own entry.
        levelGo.GetComponent<Button>().onClick.AddListener(() =>
        {
            GoPlayScene(levelGo, level);
        });
    }

    IEnumerator LoadTexture(string url, Transform trans)
    {
        if (trans == null) yield return null;

        // The true argument requests a non-readable texture, which keeps no CPU-side pixel copy.
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(url, true);
        yield return www.SendWebRequest();

        // On failure only the URL is logged, and the item keeps the prefab's default image.
        if (www.isNetworkError || www.isHttpError)
        {
            Debug.LogWarning(url);
        }
        else
        {
            Texture2D aTexture2D = ((DownloadHandlerTexture)www.downloadHandler).texture;
            // The item is checked again because it may have been destroyed, for example by a
            // rebuild, while the download was pending.
            if (trans != null && trans.Find("Avatar") != null)
            {
                trans.Find("Avatar").GetComponent<ProceduralImage>().sprite = HjUtil.texture2Sprite(aTexture2D);
            }
        }
        // Disposed on both the success and the error path.
        www.Dispose();
    }

    public void GoPlayScene(GameObject levelGo, JToken level)
    {
        HjAnimation.ClickButton(levelGo, false, 1.2f);

        // Stored before the access check, so it is set even when entry is refused; LoadScenePage
        // reads it to build the URL.
        HjGlobal.GetInstance().currentScene = HjUtil.JToken2Scene(level);

        //得了会员才可以进
        if (HjUtil.canVisit("scene_" + HjGlobal.GetInstance().currentScene.uuid))
        {
            // First value becomes sendOutMessage (report back via MsgSceneBack/MsgSceneDone),
            // second becomes showImmediately (0.5 s delay instead of 3 s).
            object[] args = { true, true }; //自动返回, 立即显示
            // SendMessage reaches every component on this GameObject that has LoadScenePage, such
            // as HjWebview.
            gameObject.SendMessage("LoadScenePage", args);
            // ShowWebview hides this overlay once the page is displayed.
            HjGui.ShowLoading();

        }
        else
        {
            HjGui.ShowMemberTip();
        }
    }
    //返回
    public void GoBack()
    {

        if (showTextbookDetail)
        {
            showSubjectToolbar();
            showTextbookDetail = false;
            TextbookTitle.text = "课程中心";
            LevelsContainer.SetActive(true);
            StudyMapContainer.SetActive(false);
            HjAnimation.FlipRightIn(TopScrollView);
            HjAnimation.FlipLeftOut(SecondScrollView);
            return;
        }

        // The scene to return to is looked up by the lower-cased name of the active scene.
        SceneManager.LoadScene(HjGlobal.GetInstance().BackSceneHash[SceneManager.GetActiveScene().name.ToLower()]);
    }

    void ShowPopBk()
    {
        popShowed = true;
        popContainer.SetActive(true);
    }
    void HidePopBk()
    {
        popShowed = false;
        popContainer.SetActive(false);
    }

    /// <summary>
    /// Sent by the page component on scene-back; it resumes the music that ShowWebview paused.
    /// </summary>
    public void MsgSceneBack(object[] args)
    {
        HjUtil.ResumeMusicGlobal();
    }
    //完成一个游戏的处理
    public void MsgSceneDone(object[] args)
    {
        try
        {
            // The sender passes { aScene }; a failed cast is caught below, so no award or popup
            // follows.
            DataScene aScene = (DataScene)args[0];
            Debug.Log(aScene);

            HjEvent.SceneDone(aScene.uuid);

            ShowPopBk();

            //显示奖励弹出框
            int totalAward = 5;

            // The fixed award of 5 is added before the popup shows it.
            HjAPI.AddBeikes(totalAward);

            levelDonePop.SetActive(true);
            // When the popup finishes, the callback removes the backdrop and resumes music.
            levelDonePop.GetComponent<PopLevelDone>().ShowAwardBeikeCoin(totalAward, () =>
            {
                HidePopBk();
                HjUtil.ResumeMusicGlobal();
            });
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Receives MsgLoadingClosed, which HjLoading's close button sends, and does nothing with it.
    /// </summary>
    private void MsgLoadingClosed()
    {

    }
    /// <summary>
    /// 显示主标题栏.
    /// </summary>
    void showSubjectToolbar()
    {
        // DOMoveX tweens the world-space X over 0.3 s.
        mainTitle.transform.DOMoveX(mainTitleX, 0.3f);
        HjAnimation.ToolbarTopIn(subjectToolbar);
    }
    /// <summary>
    /// 隐藏主标题栏.
    /// </summary>
    void hideSubjectToolbar()
    {
        // Screen.width / 2 is integer division, e.g. 1081 gives 540.
        mainTitle.transform.DOMoveX(Screen.width / 2, 0.3f);
        HjAnimation.ToolbarTopOut(subjectToolbar);
    }
}
