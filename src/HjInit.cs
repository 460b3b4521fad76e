/*
 * Starts and resumes the app. Start loads stored settings, the request queue, account, profile and
 * free books, then runs the shared start-or-resume work. It then broadcasts APP_INIT_DONE and
 * starts a background thread for the request queue's retries. Pause and resume arrive through
 * OnApplicationPause, and Update runs callbacks queued from other threads on the main thread.
 */
using System.Collections.Concurrent;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System.Threading;
using com.ootii.Messages;
using Com.Dravotix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

/// <summary>
/// 应用的主要入口脚本，挂载到每一个场景
///
/// </summary>
public class HjInit : MonoBehaviour
{
    public static HjRequestData[] requestDataList;
    private bool initialFocus;
    /// <summary>
    /// Any thread can enqueue an action here; Update runs it on the main thread with the persistent
    /// request-list key.
    /// </summary>
    public static readonly ConcurrentQueue<Action<string>> SaveLocalOnMainThread = new ConcurrentQueue<Action<string>>();
    Action<string> action;

    // =========== persistent key ============

    const string hjRequestDataListPersistentKey = "HjRequestQueueManagerKey";


    void Start()
    {
        Debug.Log("---dravotix: HjInit Start");
        HjAppStart();
        HjUtil.LogEvent("app_launch");
    }

    void Update()
    {
        // Drains every queued action in one frame, including ones added while draining.
        if (!SaveLocalOnMainThread.IsEmpty)
        {
            while (SaveLocalOnMainThread.TryDequeue(out action))
            {
                action(hjRequestDataListPersistentKey);
            }
        }
    }

    void OnApplicationPause(bool pauseStatus)
    {
        // True means the app went to the background; false means it came back, which reruns the
        // start-time refresh.
        if (pauseStatus)
        {
            HjAppPaused();
        }
        else
        {
            HjAppFocused();
        }
    }

    void HjAppStart() {
        Debug.Log("---hjlog app start");
        // Stored settings and usage history go into HjGlobal before the account, profile and
        // HjUtil.InitAppSetting steps run.
        InitSystemConfig();
        InitHjRequestDataList();
        HjLocal.LoadCurrentAccount();
        HjSync.LoadCurrentProfile();
        HjResource.LoadAndSetFreeBooks();
        HjUtil.InitAppSetting();
        HjActionOnStartAndFocus();

        Hashtable hashtable = new Hashtable();
        MessageDispatcher.SendMessageData("APP_INIT_DONE", hashtable);

        // Init runs here on the calling thread; only StartRetry runs on the new thread.
        var requestThread = new Thread(HjRequestQueueManager.Instance().Init().StartRetry);
        requestThread.Start();
    }

    /*  APP 获得焦点检查账户是否更新  */
    void HjAppFocused() {
        Debug.Log("---hjlog app focused");
        HjActionOnStartAndFocus();
    }

    void HjAppPaused() {
        Debug.Log("---hjlog app paused");

        HjUtil.PauseNetworkCheck();

        Hashtable hashtable = new Hashtable();
        hashtable.Add("paused", true);
        MessageDispatcher.SendMessageData("APP_PAUSED", hashtable);
    }

    /* 初始化或者切回前台的时候都会执行的方法 */
    void HjActionOnStartAndFocus() {
        Debug.Log("---hjlog app start and focused");
        HjResource.LoadAssetVersion();
        
        HjRequest.GetPayStatus();
        HjRequest.GetProfileInfo();
        HjSync.LoadStudyMapProgress();

        HjUtil.ContinueNetworkCheck();

        Hashtable hashtable = new Hashtable();
        // Sent on both start and resume, so listeners hear paused false in either case.
        hashtable.Add("paused", false);
        MessageDispatcher.SendMessageData("APP_PAUSED", hashtable);
    }

    void InitHjRequestDataList() {
        requestDataList = HjLocal.Get<HjRequestData[]>(hjRequestDataListPersistentKey);
    }

    void InitSystemConfig() {
        AppSetting setting = HjLocal.Get<AppSetting>("hj_app_setting");
        // A missing stored value leaves the existing HjGlobal setting in place.
        if (setting != null) {
            HjGlobal.GetInstance().setting = setting;
        }

        UsageHistory usageHistory = HjLocal.Get<UsageHistory>("hj_usage_history");
        if (usageHistory != null) {
            HjGlobal.GetInstance().usageHistory = usageHistory;
        }
    } 
}
