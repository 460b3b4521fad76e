/*
 * Runs the home scene. On start it shows the boy or girl avatar from the profile's sex, shows the
 * buy button for a non-VIP account, plays the home music, adds a login button when there is no
 * access token, and logs a home event. Each frame, a left mouse or touch release casts a ray from
 * PathCamera; hitting an object named after one of five scenes loads that scene, plays its title
 * clip and logs an event. Taps are ignored while a popup is shown or while the dragging flag is
 * still set, which lasts until 0.1 s after a drag ends.
 */
using System.Collections;
using Com.Dravotix;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class HomeController : MonoBehaviour
{

    public Camera PathCamera;

    /// <summary>
    /// While true, Update ignores taps; popups set and clear it through PopShowed and PopHided.
    /// </summary>
    public bool popShowed = false;

    public AudioSource backgroundMusicSource;

    public GameObject boy;
    public GameObject girl;

    public GameObject btnBuy;

    public GameObject mainCanvas;

    /// <summary>
    /// Set by OnStartDrag and cleared 0.1 s after OnEndDrag, so releasing the pointer at the end of
    /// a drag is not read as a tap.
    /// </summary>
    public bool dragging = false;

    public AudioSource audioSource;

    private AudioClip scrollClip;

    void Start()
    {
        //init boy or girl
        InitBoyOrGirl();
        InitToolbar();
        PlayBackgroundMusic();

        DetectAnonymous();

        HjUtil.LogEvent("app_home", null);
    }

    private void PlayBackgroundMusic()
    {
        AudioClip clip = Resources.Load("audio/background/home") as AudioClip;
        HjUtil.PlayMusicGlobal(clip);
    }

    private void InitBoyOrGirl()
    {
        // Sex 1 is the boy, as set in the scene; any other value (the profile form saves a girl as
        // 0) swaps to the girl.
        if (HjGlobal.GetInstance().currentProfile.sex != 1)
        {
            boy.SetActive(false);
            girl.SetActive(true);
        }
    }

    public void OnStartDrag()
    {
        // Cancels a pending clear from the previous drag end, so a quick new drag keeps the flag
        // set; stopping by name works because SetDragging is started by name.
        StopCoroutine("SetDragging");
        dragging = true;
    }

    public void OnEndDrag()
    {
        // The delay keeps the flag true through the same-frame mouse-up check in Update.
        StartCoroutine("SetDragging");
    }

    /// <summary>
    /// Started from OnEndDrag; a new drag stops it, so it cannot clear the flag mid-drag.
    /// </summary>
    private IEnumerator SetDragging()
    {
        yield return new WaitForSeconds(0.1f);
        dragging = false;
    }

    private void DetectAnonymous()
    {
        // A null access token counts as anonymous; only then is the login button added.
        if (HjGlobal.GetInstance().currentAccount.accessToken == null)
        {
            GameObject login = Instantiate(Resources.Load("chapter/ui/Login")) as GameObject;

            login.transform.SetParent(mainCanvas.transform);

            //位置放正
            login.transform.localScale = Vector3.one;

            // The anchored position is set relative to the main canvas after reparenting.
            RectTransform trans = login.GetComponent<RectTransform>();
            trans.anchoredPosition = new Vector3(-27.45f, -179.6f, 0f);
            login.transform.GetComponent<Button>().onClick.AddListener(() =>
            {
                //强制只登录
                HjGlobal.GetInstance().SceneParams["LoginOnly"] = true;

                // The flag is written before the scene loads, so Startup can read it from
                // SceneParams.
                SceneManager.LoadScene("Startup");
            });
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetMouseButtonUp(0))
        {
            if (popShowed == false && dragging == false)
            {
                RaycastHit hit;
                Ray ray = PathCamera.ScreenPointToRay(Input.mousePosition);
                // Only 3D colliders can be hit; an object with a name outside the five below does
                // nothing.
                if (Physics.Raycast(ray, out hit))
                {
                    // 点击场景物件跳转场景
                    string objectName = hit.transform.gameObject.name;
                    if (objectName == "Textbook")
                    {
                        // The scene name is the hit object's name, so hitting "Library" loads
                        // scene "Library".
                        GoScene(objectName);

                        HjUtil.PlayAudioGlobal(Resources.Load("audio/titles/textbook") as AudioClip);

                        HjUtil.LogEvent("home_textbook", null);
                    }
                    else if (objectName == "Library")
                    {
                        GoScene(objectName);
                        HjUtil.PlayAudioGlobal(Resources.Load("audio/titles/library") as AudioClip);
                        HjUtil.LogEvent("home_library", null);
                    }
                    else if (objectName == "Chapter")
                    {
                        GoScene(objectName);
                        HjUtil.PlayAudioGlobal(Resources.Load("audio/titles/chapter") as AudioClip);
                        HjUtil.LogEvent("home_chapter", null);
                    }
                    else if (objectName == "Center") //家长中心
                    {
                        GoScene(objectName);
                        HjUtil.PlayAudioGlobal(Resources.Load("audio/titles/center") as AudioClip);
                        HjUtil.LogEvent("home_center", null);
                    }
                    else if (objectName == "Game")
                    {
                        GoScene(objectName);
                        HjUtil.PlayAudioGlobal(Resources.Load("audio/titles/game") as AudioClip);
                        HjUtil.LogEvent("home_game", null);
                    }
                }
            }
        }
    }

    //pop 显示
    public void PopShowed()
    {
        popShowed = true;
    }

    //pop 隐藏
    public void PopHided()
    {
        popShowed = false;
    }

    //初始化toolbar
    private void InitToolbar()
    {
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        // The buy button is only switched on, never off here, and only when an account exists and
        // is not VIP.
        if (account != null && !account.IsVip())
        {
            btnBuy.SetActive(true);
        }
    }

    #region 跳转场景

    private void GoScene(string sceneName)
    {
        // The target is recorded before the load is requested.
        HjUtil.RecordUnitySceneFor(sceneName);
        SceneManager.LoadScene(sceneName);
    }

    #endregion

}
