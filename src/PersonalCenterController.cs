/*
 * Runs the personal-center scene: a gender-specific background with an idle character, and medal
 * and bag popups filled from the server's Award list. It also plays button sounds chosen by the
 * profile's sex and opens PetCenter when the pet is tapped. Award data arrives asynchronously in
 * awards, and each popup rebuilds its icons from it every time it opens. While a popup is shown,
 * _PopedWindow blocks the pet tap in Update, the back button is hidden and the character's random
 * idle animation stops.
 */
using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json.Linq;
using Com.Dravotix;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PersonalCenterController : MonoBehaviour
{
    public Button BtnMedal;
    public Button BtnBag;
    public Button BtnRanking;
    public Button BtnMedalBack;
    public Button BtnBagBack;
    public Button BtnBack;
    public GameObject PopMedal;
    public GameObject PopBag;

    public AudioClip backgroundMusic;
    /// <summary>
    /// These arrays are indexed by currentProfile.sex, so each needs an entry for every sex value
    /// the profile can hold.
    /// </summary>
    public AudioClip[] titleAudio;
    public AudioClip[] medalAudio;
    public AudioClip[] bagAudio;
    public AudioClip[] rankingAudio;

    public AudioSource SFXAudioSource;
    public AudioSource backgroundMusicSource;

    Transform medalList;
    JArray awards;

    private bool _PopedWindow = false;
    public Text BeikeCountTxt;
    private GameObject backgroundGo;
    private SpineRandomIdle characterSpineIdle;
    /// <summary>
    /// Counts of matching awards from the last refresh; they decide whether the empty-list voice
    /// lines play.
    /// </summary>
    private int medalCount = 0;
    private int bagCount = 0;

    // Use this for initialization
    void Start ()
    {
        medalList = PopMedal.transform.Find("List/Content");

        initButtons();
        // initBackground must run before SetShowPop, which uses the character's SpineRandomIdle
        // that initBackground finds.
        initBackground();
        GetAllAwards();

        InitBackgroundMusic();

        // 处理通过这一步是要显示背包的情况
        if (HjUtil.GetSceneParamsBool("ShowPopBag", true))
        {
            SetShowPop();
            ShowPopBag();
        }

        ShowBeikeMoney();

        HjUtil.LogEvent("center");
    }

    void ShowBeikeMoney()
    {
        int beikeMoney = HjGlobal.GetInstance().currentProfile.beikes_count;
        if (BeikeCountTxt != null)
        {
            BeikeCountTxt.text = beikeMoney.ToString();
        }
    }

    void initButtons()
    {
        BtnMedal.onClick.AddListener(delegate {
            Debug.Log("--- 点击了勋章墙");
            HjUtil.LogEvent("show_medal");
            SetShowPop();
            ShowPopMedal();
            HjUtil.PlayAudio(SFXAudioSource, medalAudio[HjGlobal.GetInstance().currentProfile.sex], false);
        });

        BtnBag.onClick.AddListener(delegate {
            Debug.Log("--- 点击了我的背包");
            HjUtil.LogEvent("show_bag");
            SetShowPop();
            ShowPopBag();
            HjUtil.PlayAudio(SFXAudioSource, bagAudio[HjGlobal.GetInstance().currentProfile.sex], false);
            UsageHistory usageHistory = HjGlobal.GetInstance().usageHistory;
            // The first-time bag voice plays once, and the flag is saved at once under
            // hj_usage_history.
            if (!usageHistory.track_bag_openned)
            {
                StartCoroutine(HjUtil.PlayAudio(SFXAudioSource, (AudioClip) Resources.Load("audio/center/firsttime_bag"), true, 2f));
                usageHistory.track_bag_openned = true;
                HjLocal.Save("hj_usage_history", usageHistory);
            }
        });

        BtnRanking.onClick.AddListener(delegate {
            Debug.Log("--- 点击了排行榜");
            HjUtil.LogEvent("show_rank");
            HjUtil.PlayAudio(SFXAudioSource, rankingAudio[HjGlobal.GetInstance().currentProfile.sex], false);
        });

        BtnMedalBack.onClick.AddListener(delegate {
            SetClosePop();
            PopMedal.SetActive(false);
        });

        BtnBagBack.onClick.AddListener(delegate {
            SetClosePop();
            PopBag.SetActive(false);
        });

        PopBag.transform.Find("GoPetCenter").GetComponent<Button>().onClick.AddListener(delegate { GoPetCenter(); });
    }

    void SetShowPop()
    {
        _PopedWindow = true;
        BtnBack.gameObject.SetActive(false);
        characterSpineIdle.EnableRandomAnimation = false;
    }

    void SetClosePop()
    {
        _PopedWindow = false;
        BtnBack.gameObject.SetActive(true);
        characterSpineIdle.EnableRandomAnimation = true;
    }

    void InitBackgroundMusic()
    {
        HjUtil.PlayMusicGlobal(backgroundMusic);

    }

    void initBackground()
    {
        string whichKind = HjGlobal.GetInstance().currentProfile.sex == (int)Profile.GenderType.Male ? "BoyCenter" : "GirlCenter";
        // The background prefab is center/BoyCenter for Male and center/GirlCenter for any other
        // sex value. It must contain a child named Character with SpineRandomIdle.
        backgroundGo = Instantiate(Resources.Load("center/" + whichKind)) as GameObject;
        characterSpineIdle = backgroundGo.transform.Find("Character").GetComponent<SpineRandomIdle>();
    }

    void GetAllAwards()
    {
        HjRequest.ListModels("Award", delegate(HTTPRequest req, HTTPResponse resp)
        {
            // A 304 is accepted along with 200. A null response or any other status leaves awards
            // and both lists untouched.
            if (resp != null && (resp.StatusCode == 200 || resp.StatusCode == 304))
            {
                JObject json = HjUtil.ParseJson(resp.DataAsText);
                awards = (JArray)json["data"];
                RefreshMedals();
                RefreshBag();
            }
        });
    }

    void RefreshMedals()
    {
        Transform Content = PopMedal.transform.Find("List/Viewport/Content");
        // 清空已有的勋章
        foreach (Transform child in Content)
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }

        if (awards != null)
        {
            int idx = 1;
            foreach (JToken award in awards)
            {
                if ((string)award["kind"] == "勋章")
                {
                    AddAward(award, Content);
                    idx++;
                }
            }
            // medalCount counts awards of kind "勋章", not icons added. With three such awards, one
            // of them lacking a sprite, idx ends at 4, medalCount is 3 and two icons appear.
            medalCount = idx - 1;
        }
    }

    void RefreshBag()
    {
        Transform Content = PopBag.transform.Find("List/Viewport/Content");
        // 清空已有的虚拟物品
        foreach (Transform child in Content)
        {
            UnityEngine.Object.Destroy(child.gameObject);
        }

        if (awards != null)
        {
            int idx = 1;
            foreach (JToken award in awards)
            {
                if ((string) award["kind"] == "宠物用品")
                {
                    // idx runs 1, 2, 3 and so on, and picks the colour row in AddVirtualItem.
                    AddVirtualItem(award, Content, idx);
                    idx++;
                }
            }
            bagCount = idx - 1;
        }
    }

    void ShowPopMedal()
    {
        RefreshMedals();
        // 显示
        PopMedal.SetActive(true);

        // The awards != null check keeps the empty-list voice silent while the list has not loaded
        // or the request failed.
        if (awards != null && medalCount < 1)
        {
            StartCoroutine(HjUtil.PlayAudio(SFXAudioSource, (AudioClip)Resources.Load("award/audio/empty_medal"), true, 2f));
        }
    }

    void ShowPopBag()
    {
        RefreshBag();
        // 显示
        PopBag.SetActive(true);

        if (awards != null && bagCount < 1)
        {
            StartCoroutine(HjUtil.PlayAudio(SFXAudioSource, (AudioClip)Resources.Load("award/audio/empty_bag"), true, 2f));
        }

    }

    void AddAward(JToken item, Transform parent)
    {
        GameObject icon = Instantiate(Resources.Load("award/prefab/MedalIcon")) as GameObject;
        string prize = (string)item["prize"];
        icon.name = prize;
        // Sprites are looked up by prize name. The icon is created first and destroyed when its
        // prize has no sprite.
        Dictionary<string, UnityEngine.Sprite> sprites = HjUtil.LoadSprites("award/sprite/MedalSprite");
        if (sprites.ContainsKey(prize))
        {
            Sprite prizeSprite = sprites[prize];
            icon.transform.Find("prize").GetComponent<Image>().sprite = prizeSprite;
            icon.transform.SetParent(parent);
            // SetParent keeps world scale by default, so the local scale is reset to one after
            // moving the icon under the list.
            icon.transform.localScale = Vector3.one;
        }
        else
        {
            Destroy(icon);
        }
    }

    void AddVirtualItem(JToken item, Transform parent, int idx)
    {
        string prize = (string)item["prize"];
        Dictionary<string, UnityEngine.Sprite> sprites = HjUtil.LoadSprites("award/sprite/pet_food");
        // Unlike AddAward, the sprite is checked before instantiating, so a missing sprite creates
        // nothing.
        if(! sprites.ContainsKey(prize)){
            return;
        }
        GameObject icon = Instantiate(Resources.Load("award/prefab/VirtualIcon")) as GameObject;

        icon.name = prize;
        Sprite prizeSprite = sprites[prize];
        icon.transform.Find("prize").GetComponent<Image>().sprite = prizeSprite;
        icon.transform.SetParent(parent);
        icon.transform.localScale = Vector3.one;
        string[,] colors = new[,]
        {{"fecddb", "f8b0c3"},{"eec7f2", "d8a4dd"},{"fcde83", "f4be5d"},{"8fdfdb", "56d2cc"},{"d0dffa", "a6c1f3"},{"fdc8bc", "fdb09f"}};
        Color outerColor;
        // idx % 6 cycles through six outer/inner colour pairs: idx 1 takes row 1, idx 6 takes row
        // 0 and idx 7 takes row 1 again. If a parse fails, the prefab's own colour stays.
        string outerStr = colors[idx % 6, 0];
        if (ColorUtility.TryParseHtmlString("#" + outerStr, out outerColor))
        {
            icon.transform.Find("bkouter").GetComponent<Image>().color = outerColor;
        }
        Color innerColor;
        string innerStr = colors[idx % 6, 1];
        if (ColorUtility.TryParseHtmlString("#" + innerStr, out innerColor))
        {
            icon.transform.Find("bkinner").GetComponent<Image>().color = innerColor;
        }

    }

    void Update()
    {
        // On left-button release, unless a popup is open, a physics ray from the main camera that
        // hits an object named Pet opens PetCenter. This needs a 3D collider on the pet.
        if (Input.GetMouseButtonUp(0))
        {
            if (_PopedWindow)
            {
                return;
            }
            
            RaycastHit hitInfo;
            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hitInfo))
            {
                if(hitInfo.transform.name == "Pet")
                {
                    GoPetCenter();
                }
            }
        }
    }

    /// <summary>
    /// Shared by the bag's GoPetCenter button and the pet tap; records the scene name before
    /// loading.
    /// </summary>
    void GoPetCenter()
    {
        HjUtil.RecordUnitySceneFor("PetCenter");
        SceneManager.LoadScene("PetCenter");
    }
}
