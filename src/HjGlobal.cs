/*
 * Keeps the app's session state in one shared instance that is created on first use. It holds
 * scene navigation data, the current account, profile and study map progress, settings and usage
 * history, plus fixed service bases and app identifiers. The constructor is private, so callers
 * reach the object only through GetInstance. Logout replaces the account, profile and study map
 * progress with fresh objects and resets the study position. Scene data, settings, history and
 * stats stay as they are. SetCurrentStudyMap writes the new id into the profile and the progress
 * identifier before it calls HjSync.LoadStudyMapProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;
using Com.Dravotix;

public class HjGlobal
{
    public static readonly string kidsApiBase = "https://kidsapi.example/api/v1";
    public static readonly string dataApiBase = "https://scene.example";

    public const string KeyHjAppSetting = "hj_app_setting";
    public const string KeyHjUsageHistory = "hj_usage_history";

    /// <summary>
    /// Maps a scene key to the scene name to return to. PlayerController reads the "player" entry
    /// when it leaves the Player scene.
    /// </summary>
    public Dictionary<string, string> BackSceneHash;
    public Hashtable SceneParams;


    /// <summary>
    /// PlayerController builds its web URL from this scene, and it sends the scene's dayIdx and
    /// levelIdx with EVT_SCENE_DONE.
    /// </summary>
    public DataScene currentScene;

    /// <summary>
    /// Starts at -1 in the constructor and is set back to -1 by Logout.
    /// </summary>
    public int chapterDayIdx;
    public JToken currentStudyJson;

    public DataStudyMap studyMapProgress;

    public bool doneAllCourse;

    public const string channel = "oppo";

    public DataAccount currentAccount;
    public DataProfile currentProfile;
    public AppSetting setting;
    public UsageHistory usageHistory;

    public JToken currentBook;

    public bool parentShouldGoBuy;
    public JToken jsonAssetVersion;
    public GameObject currentLoading;
    public bool cancelLoading;

    public JArray freeScenes;
    public bool offline;

    public const int applestoreBuildNumber = 113;

    public Dictionary<string, int> stats;

    public JObject awardRules;

    public const string clientId = "YOUR_CLIENT_ID";
    public const string wechatAccount = "appbeike";
    public const string appSource = "appbeike";

    public void SetCurrentStudyMap(int studyMapId)
    {
        // For study map id 7, the identifier becomes "studymap_7".
        string newPID = string.Format("studymap_{0}", studyMapId);

        // use the original profile's studymap id
        currentProfile.current_study_map_id = studyMapId;

        studyMapProgress.productIdentifier = newPID;

        HjSync.LoadStudyMapProgress(true);
    }

    public void Logout()
    {
        chapterDayIdx = -1;
        currentStudyJson = null;

        studyMapProgress = new DataStudyMap();

        currentAccount = new DataAccount();
        currentProfile = new DataProfile();

    }

    private HjGlobal()
    {
        BackSceneHash = new Dictionary<string, string>();
        SceneParams = new Hashtable();

        currentScene = new DataScene();

        chapterDayIdx = -1;

        studyMapProgress = new DataStudyMap();

        currentAccount = new DataAccount();
        currentProfile = new DataProfile();
        setting = new AppSetting();
        usageHistory = new UsageHistory();

        stats = new Dictionary<string, int> { { "days", 0 } };
    }

    public static HjGlobal GetInstance()
    {
        if (_instance == null)
        {
            lock (_syslock)
            {
                // The second null check runs inside the lock. A thread that waited on the lock
                // then finds the instance already built and does not create another.
                if (_instance == null)
                {
                    _instance = new HjGlobal();
                }
            }
        }

        return _instance;
    }

    private static HjGlobal _instance = null;
    private static readonly object _syslock = new object();
}
