/*
 * Static helpers shared across the app, most of which read or write state on the HjGlobal
 * singleton. They find or create UI overlays under the object named "Canvas", build remote asset
 * and page URLs, turn compact JSON tokens into DataScene objects, and move study-map progress
 * forward day by day and level by level. They also compute award prizes from rule JSON, encrypt
 * and decrypt strings with a fixed key, and play audio either directly on an AudioSource or
 * through the "GlobalSoundManager" object. The study-map helpers all index
 * HjGlobal.currentStudyJson, so its "prepared" count and per-day "levels" arrays must be loaded
 * before any of them is called.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using Newtonsoft.Json.Linq;
using com.ootii.Messages;

using Com.Dravotix;

/// <summary>
/// Derives from MonoBehaviour so the static methods can call Instantiate unqualified; coroutine
/// helpers still need a live MonoBehaviour passed in to run them.
/// </summary>
public class HjUtil : MonoBehaviour
{
    public static float ScreenScale()
    {
        // The 1.0f forces float division against a 576-pixel reference height, so a
        // 1152-pixel-tall screen gives 2.0 and a 432-pixel one gives 0.75.
        return Screen.height * 1.0f/576;
    }

	public static void LogEvent(string evt, Dictionary<string, string> info = null)
	{
		// Writes only to the Unity log; info, when given, is serialized as single-line JSON after
		// the event name.
		Debug.Log("---hjlog event " + evt + (info != null ? " " + JObject.FromObject(info).ToString(Newtonsoft.Json.Formatting.None) : ""));
	}

    public static void DoNetwordCheck()
    {
        // Creates the overlay if it is missing, unlike Pause and Continue below, which do nothing
        // until this has run once.
        Transform t = FindNetworkCheckTrans(true);
        if (t != null)
            t.gameObject.SetActive(true);
    }

    public static void PauseNetworkCheck()
    {
        Transform t = FindNetworkCheckTrans();
        if (t != null)
            t.gameObject.SetActive(false);
    }

    public static void ContinueNetworkCheck()
    {
        Transform t = FindNetworkCheckTrans();
        if (t != null)
            t.gameObject.SetActive(true);
    }

    public static Transform FindNetworkCheckTrans(bool shouldCreate = false)
    {
        Transform t = null;
        // Only direct children of "Canvas" are searched, and with no Canvas the result is null
        // even when shouldCreate is true.
        GameObject canvas = GameObject.Find("Canvas");
        Transform root = canvas != null ? canvas.transform : null;
        if (root != null)
        {
            string name = "NetworkCheck";
            t = root.Find(name);
            if (t == null && shouldCreate)
            {
                GameObject go = Instantiate(Resources.Load("gui/NetworkCheck")) as GameObject;
                // Renaming drops Unity's "(Clone)" suffix so the next root.Find by name finds this
                // instance instead of creating another.
                go.name = name;
                go.transform.SetParent(root, false);
                t = go.transform;
            }
        }
        return t;
    }

    // 当前帳號是否有效帳號
    public static bool CurrentAccountIsVip()
    {
        // A missing account counts as not VIP rather than throwing.
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        if (account != null && account.IsVip())
            return true;
        return false;
    }

    public static bool isFreeScene(string productIdentifier)
    {
        JArray scenes = HjGlobal.GetInstance().freeScenes;
        // Replace removes every occurrence of "scene_", so "scene_ab12" is compared as "ab12"
        // against each string entry of freeScenes; a null list means nothing is free.
        string uuid = productIdentifier.Replace("scene_", "");
        bool found = false;
        if (scenes != null)
        {
            foreach(JToken item in scenes)
            {
                string uuidInList = (string)item;
                if (uuid == uuidInList)
                {
                    found = true;
                    break;
                }
            }
        }
        if (found)
            return true;
        return false;
    }

    public static bool canVisit(string productIdentifier)
    {
        // Requires currentAccount to be set, since it is dereferenced without a check.
        return HjGlobal.GetInstance().currentAccount.CanVisit(productIdentifier);
    }

    public static string study_path_name(int study_map_id)
    {
        // For example, 5 gives "studymap_5".
        return string.Format("studymap_{0}", study_map_id);
    }

    //是否有登入
    public static bool isLogged()
    {
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        // Logged in means an account exists and holds a non-null access token; an empty token
        // still counts.
        return (account != null && account.accessToken != null);
    }

    // utils

    public static string SceneAvatar(String uuid)
    {
        return "https://cdn.example/scenes/" + uuid + "/avatar.jpg";
    }

    public static string CategoryAvatar(string id, string ratio = null, string format = "jpg")
    {
        // A ratio inserts "_ratio" before the extension, so id "7" with ratio "2x" ends in
        // "7_2x.jpg".
        if (ratio != null)
            return "https://cdn.example/images/categories/" + id + "_" + ratio + "." + format;
        else
            return "https://cdn.example/images/categories/" + id + "." + format;
    }

    public static string StudyMapAvatar(string id, string ratio = null, string format = "png")
    {
        // Same naming as CategoryAvatar, but the extension defaults to png.
        if (ratio != null)
            return "https://cdn.example/images/study_maps/" + id + "_" + ratio + "." + format;
        else
            return "https://cdn.example/images/study_maps/" + id + "." + format;
    }

    public static Sprite texture2Sprite(Texture2D myTexture)
    {
        // Uses the whole texture with the pivot at its bottom-left corner.
        return Sprite.Create(myTexture, new Rect(0, 0, myTexture.width, myTexture.height), Vector2.zero);
    }

    public static Dictionary<string, Sprite> LoadSprites(string path) {
        Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        Sprite[] spri = Resources.LoadAll<Sprite>(path);

        for (int i = 0; i < spri.Length; i++)
        {
            // Dictionary.Add throws if two sprites under the path share a name.
            sprites.Add(spri[i].name, spri[i]);
        }
        return sprites;
    }

    public static void RecordUnitySceneFor(string sceneName)
    {
        // Key is the target scene name lowercased and value is the scene active now, so a later
        // lookup can return to it; a second call for the same name overwrites.
        HjGlobal.GetInstance().BackSceneHash[sceneName.ToLower()] = SceneManager.GetActiveScene().name;
    }

    public static string UrlForScene(DataScene scene, string uuid = null)
    {
        string actionName = "a";
        string selected_scene_uuid = scene.uuid;
        // A given uuid overrides the scene's own, while game_level below is still read from scene.
        if (uuid != null)
            selected_scene_uuid = uuid;
        string url = "https://app.example/api/v1/scenes/" + selected_scene_uuid + "/" + actionName + ".html?unity=1&weixin=1&pop=0";

        // Requires currentAccount to be set; the token is appended as is, without URL-encoding.
        string access_token = HjGlobal.GetInstance().currentAccount.accessToken;
        if (access_token != null)
        {
            url = url + "&access_token=" + access_token;
        }
        // music_x=100 is sent only together with game_level.
        if (scene.game_level != null)
        {
            url = url + "&game_level=" + scene.game_level;
            // NOTE: 給定預設的音樂音量
            url = url + "&music_x=" + 100;
        }

        return url;
    }

    public static string LoadResourceTextfile(string path)
    {
        // Resources.Load takes paths without extension, hence the ".json" strip; a missing asset
        // yields "" rather than null.
        TextAsset asset = Resources.Load<TextAsset>(path.Replace(".json",""));
        if (asset != null)
            return asset.text;
        return "";
    }

    public static DataScene JToken2Scene(JToken item)
    {
        DataScene scene = new DataScene();
        // Keys "d", "u" and "t" are read without checks and must be present; the rest are optional
        // and keep DataScene defaults when absent.
        scene.id = item["d"].Value<int>();
        scene.uuid = item["u"].Value<string>();
        scene.title = item["t"].Value<string>();
		if (item["v"] != null) { // may be null
			scene.version_at = item["v"].Value<int>();
		}
        if (item["t2"] != null) // 有些沒有跟讀者相關就沒有 subtitle
            scene.subtitle = item["t2"].Value<string>();
        if (item["k"] != null) // 有些有，可能不需要
            scene.kind = item["k"].Value<string>();
        if (item["gl"] != null)
            scene.game_level = item["gl"].Value<string>();
        return scene;
    }

    public static void SetCurrentScene(JToken item, int dayIdx, int levelIdx)
    {
        HjGlobal.GetInstance().currentScene = JToken2Scene(item);
        HjGlobal.GetInstance().currentScene.dayIdx = dayIdx;
        HjGlobal.GetInstance().currentScene.levelIdx = levelIdx;
    }

    public static int StudymapDayCount()
    {
        // "prepared" is the number of days available, and every day index below it has an entry in
        // "levels".
        return (int)HjGlobal.GetInstance().currentStudyJson["prepared"];
    }

    public static int LevelCountInDay(int dayIdx)
    {
        // Days are keyed by index as a string, so day 0 is "levels"["0"].
        return ((JArray)HjGlobal.GetInstance().currentStudyJson["levels"][dayIdx.ToString()]).Count;
    }

    public static DataScene GetSceneOnDayLevel(int dayIdx, int levelIdx)
    {
        // Only the day is bounded; levelIdx must already lie within that day's array, and a day
        // past the last prepared one returns null.
        if (dayIdx < StudymapDayCount()) {
            return JToken2Scene(HjGlobal.GetInstance().currentStudyJson["levels"][dayIdx.ToString()][levelIdx]);
        }
        return null;
    }

    public static bool DoneAllLevels(int dayIdx = -1)
    {
        // -1 means use the day stored in the saved progress.
        if (dayIdx == -1) {
			dayIdx = HjGlobal.GetInstance().studyMapProgress.dayIdx;
		}
        if (dayIdx >= StudymapDayCount()) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Worked case: day 2 has 3 levels and the input is (2, 2), so the next level 3 is not below 3
    /// and becomes (3, 0) with "daily_day_done" logged; if "prepared" is 3, day 3 counts as done
    /// and {-1, -1} is returned. The current day must exist in "levels".
    /// </summary>
    public static int[] CalculateNextDayLevel(int dayIdx, int levelIdx)
    {
        Debug.Log(string.Format("cccc1: CalculateNextDayLevel {0}, {1}", dayIdx, levelIdx));
        int nextDayIdx = dayIdx;
        int nextLevelIdx = levelIdx + 1;
        Debug.Log(string.Format("cccc2: {0} {1}", nextLevelIdx, LevelCountInDay(nextDayIdx)));
        if (nextLevelIdx >= LevelCountInDay(nextDayIdx)) {
            nextDayIdx += 1;
            nextLevelIdx = 0;
            HjUtil.LogEvent("daily_day_done");
        }
        if (DoneAllLevels(nextDayIdx)) {
            return new int[]{-1, -1};
        }
        Debug.Log(string.Format("cccc1: CalculateNextDayLevel {0}, {1}", nextDayIdx, nextLevelIdx));
        return new int[]{nextDayIdx, nextLevelIdx};
    }
	//課程模式-->如果進到下一天會回來執行
    public static bool UpdateStudyMapGoNext(string scene_uuid)
    {
        DataStudyMap progress = HjGlobal.GetInstance().studyMapProgress;
        // The next slot is computed, and its "daily_day_done" event logged, before deciding
        // whether this completion moves progress at all.
        int[] nextDayLevel = CalculateNextDayLevel(progress.dayIdx, progress.levelIdx);

        // check if in review mode
        DataScene currentScene = GetSceneOnDayLevel(progress.dayIdx, progress.levelIdx); // 目前在 study map 上的關卡
        bool isThisCourseFinished = false;
        // This branch does not look at scene_uuid: finishing any scene while progress sits on the
        // last slot ends the course.
        if (nextDayLevel[0] == -1)
        {
			// 代表這個課程完成了
            HjGlobal.GetInstance().doneAllCourse = true;
            Debug.Log("---!!! 已完成全部课程 !!!---");
            HjUtil.LogEvent("pinyin_all_done");
            // After the reset freemode is on, so from then on every completed scene moves progress
            // forward, whichever scene it was.
            progress.dayIdx = 0; // 要回主畫面就要從頭開始
            progress.levelIdx = 0;
			progress.freemode = true;
            HjSync.SaveStudyMapProgress();
            isThisCourseFinished = true;
        }
        else if ((currentScene != null && currentScene.uuid == scene_uuid) || progress.freemode)
        {
            progress.dayIdx = nextDayLevel[0];
            progress.levelIdx = nextDayLevel[1];
            Dictionary<string, string> info = new Dictionary<string, string>();
            info["dayIdx"] = progress.dayIdx.ToString();
            info["levelIdx"] = progress.levelIdx.ToString();
            HjUtil.LogEvent("daily_progress", info);
            Debug.Log(progress.productIdentifier + "---aaa 进展到 " + progress.dayIdx + " 天，第 " + progress.levelIdx + " 关。");
            HjSync.SaveStudyMapProgress();
        }
        else {
            Debug.Log("---aaa 用户复习的前面关卡");
        }
        return isThisCourseFinished;
    }

    public static void LoadStudyMapProgressFromApi()
    {
        Debug.Log("LoadStudyMapProgressFromApi");
        // Only starts the request; nothing is returned here, and the result is handled by
        // HjRequest.
        HjRequest.GetStudyStatus();
    }
    public static JArray LoadAwardRules(string kind)
    {
        // Returns null when rules are not loaded yet or have no entry for kind.
        if (HjGlobal.GetInstance().awardRules != null) {
            return (JArray)HjGlobal.GetInstance().awardRules[kind];
        }
        return null;
    }

    public static void InitLoadAwardRule()
    {
        // A saved local copy wins, then the bundled "data/award_rules" resource; if both are
        // empty, awardRules keeps its previous value.
        string jsonString = HjLocal.GetFile("award_rules.json");
        if (String.IsNullOrEmpty(jsonString))
        {
            jsonString = LoadResourceTextfile("data/award_rules");
        }
        if (!String.IsNullOrEmpty(jsonString))
        {
            HjGlobal.GetInstance().awardRules = ParseJson(jsonString);
        }
    }

    public static void Logout () {
        // Global state is cleared before local storage, then EVT_LOGOUT is broadcast with
        // IsSuccess true and no delay.
        HjGlobal.GetInstance().Logout();
        HjLocal.Logout();
        Hashtable h = new Hashtable ();
        h.Add ("IsSuccess", true);
        MessageDispatcher.SendMessageData ("EVT_LOGOUT", h, 0f);
    }

    // https://stackoverflow.com/questions/11657363/parsing-json-from-webclient-on-c-sharp
    public static JObject ParseJson(string jsonString)
    {
        return JObject.Parse(jsonString);
    }

    public static JObject ParseResourceJson(string path)
    {
        string jsonString = LoadResourceTextfile(path);
        return ParseJson(jsonString);
    }

    /// <summary>
    /// Decrypts bytes made by string2Byte with the same key, ECB mode and PKCS7 padding, then
    /// decodes UTF-8; input of the wrong length or with bad padding makes TransformFinalBlock
    /// throw.
    /// </summary>
    public static String byte2String(byte[] byteIn)
    {
        String key = "REPLACE_WITH_32_BYTE_SECRET_KEY!";
        byte[] keyArray = Encoding.UTF8.GetBytes(key);

        RijndaelManaged rDel = new RijndaelManaged();
        rDel.Key = keyArray;
        rDel.Mode = CipherMode.ECB;
        rDel.Padding = PaddingMode.PKCS7;
        ICryptoTransform cTransform = rDel.CreateDecryptor();

        byte[] resultArray = cTransform.TransformFinalBlock(byteIn, 0, byteIn.Length);
        return Encoding.UTF8.GetString(resultArray);
    }
    /// <summary>
    /// Encrypts the UTF-8 bytes of stringIn with the same settings byte2String uses, so the two
    /// round-trip.
    /// </summary>
    public static byte[] string2Byte(String stringIn)
    {
        int espcode = 1;
        byte[] toEncryptArray = Encoding.UTF8.GetBytes(stringIn);
        if (espcode != 0)
        {
            String key = "REPLACE_WITH_32_BYTE_SECRET_KEY!";
            byte[] keyArray = Encoding.UTF8.GetBytes(key);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = rDel.CreateEncryptor();

            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return resultArray;
        }
        return toEncryptArray;
    }

    public static void BeBoy()
    {
        // Boy is stored as sex 1 and girl as sex 0.
        SetFakeDataForTest(true);
    }

    public static void BeGirl()
    {
        SetFakeDataForTest(false);
    }

    public static void SetFakeDataForTest(bool isBoy)
    {
        // Requires currentProfile to be set; nickname and birthday are filled only when null, so
        // real values survive.
        DataProfile profile = HjGlobal.GetInstance().currentProfile;

        if (isBoy)
            profile.sex = 1;
        else
            profile.sex = 0;
        if (profile.nickname == null)
            profile.nickname = "测试数据";
        if (profile.birthday == null)
            profile.birthday = "2012-1";
    }

    public static string UUID()
    {
        Guid guid = Guid.NewGuid();
        // Random GUID in the 36-character hyphenated form.
        return guid.ToString();
    }

    public static int Timestamp()
    {
        // 1970返回0，如此類推
        // UTC时间
        DateTime start = new DateTime(1970, 1, 1);
        // Ticks are 100 ns, so dividing by 10,000,000 gives whole seconds since 1970 UTC, with
        // fractions truncated; the int cast stays exact only while that count fits in int.
        long nTimeStamp = (DateTime.UtcNow.Ticks - start.Ticks) / 10000000;
        return (int)nTimeStamp;
    }

    public static void InitAppSetting() {
        // Award rules are the only app setting loaded at start.
        InitLoadAwardRule();
    }

    public static void InitServerData() {
        // The callback only logs; the stats themselves are stored by HjSync.
        HjSync.GetStats((stats) => {
            Debug.Log("-----Get Stats Done");
        });
    }

    public static void UpdateLocalStats(string key, int diffValue)
    {
        Dictionary<string, int> stats = HjGlobal.GetInstance().stats;
        // The key must already exist, as the indexer read throws otherwise; listeners of
        // EVT_STATS_REFRESH are told right away.
        stats[key] = stats[key] + diffValue;
        MessageDispatcher.SendMessage ("EVT_STATS_REFRESH", 0f);
    }

    public static Hashtable awards_for_scene_done(JToken rule, string uuid, int dayIdx, int levelIdx) {
        Debug.Log("Award: " + uuid + " " + dayIdx.ToString() + " " + levelIdx.ToString());
        // The result always carries a "prizes" list, empty when rule is null or nothing matches.
        Hashtable h = new Hashtable(); // the result
        List<Hashtable> prizes = new List<Hashtable>();
        h["prizes"] = prizes;
        if (rule == null)
            return h;
        JArray scenedone_rules = (JArray)rule["scene_done"];
        if (scenedone_rules != null) {
            Debug.Log("scenedone_rules " + scenedone_rules.Count.ToString());
            // check item kind
            for (int i = 0; i < scenedone_rules.Count; i++) {
                // Only the first unconditional rule (a1 "0") is used, so at most one set of
                // scene-done prizes is added.
                if ((string)scenedone_rules[i]["a1"] == "0") { // 无条件
                    add_prizes_to_hash((JArray)scenedone_rules[i]["prize"], (int)scenedone_rules[i]["i"], prizes);
                    break;
                }
            }
        }
        JArray study_rules = (JArray)rule["study_map"];
		if (study_rules != null) {
			// check if it has ranged award
			for (int i = 0; i < study_rules.Count; i++) {
				int daytoCheck = (int)study_rules[i]["a1"];
				int leveltoCheck = (int)study_rules[i]["a2"];
				// a1 and a2 are 1-based, so dayIdx 0 with levelIdx 2 matches a1 1 and a2 3; again
				// only the first match counts.
				if (daytoCheck == (dayIdx + 1) && leveltoCheck == (levelIdx + 1)) {
					add_prizes_to_hash((JArray)study_rules[i]["prize"], (int)study_rules[i]["i"], prizes);
					break;
				}
			}
		}
        return h;
    }

    /// <summary>
    /// Each prize becomes a Hashtable with fixed keys and carries the id of the rule that granted
    /// it.
    /// </summary>
    private static void add_prizes_to_hash(JArray rule_prizes, int rule_id, List<Hashtable> prizes) {
        for (int i = 0; i < rule_prizes.Count; i++) {
            JToken item = rule_prizes[i];
            prizes.Add(new Hashtable(){
                {"item_id", (int)item["i"] },
                {"kind", (int)item["k"] },
                {"name", (string)item["n"] },
                {"count", (int)item["c"] },
                {"prize", (string)item["p"] },
                {"rule_id", rule_id }
            });
        }
    }

    public static void ShowNotification(string desc, float closeAfter = 0f, MonoBehaviour instance = null)
    {
        GameObject parent = GameObject.Find("Canvas");
        if (parent == null)
        {
            return;
        }
        // An existing "hjNotification" is reused, so only one is shown at a time and its text is
        // replaced.
        Transform t = parent.transform.Find("hjNotification");
        if (t == null)
        {
            GameObject go = Instantiate(Resources.Load("gui/Notification")) as GameObject;
            go.name = "hjNotification";
            t = go.transform;
            t.SetParent(parent.transform, false);
        }
        // The prefab must have a "Description" child holding a UI Text.
        Text text = t.Find("Description").GetComponent<Text>();
        text.text = desc;
        // Auto-hide needs both a positive delay and an instance to host the coroutine; otherwise
        // the popup stays until HideNotification.
        if (closeAfter > 0 && instance != null)
            instance.StartCoroutine(DoHideNotification(t.gameObject, closeAfter));
    }

    public static void HideNotification()
    {
        GameObject parent = GameObject.Find("Canvas");
        if (parent == null)
        {
            return;
        }
        Transform t = parent.transform.Find("hjNotification");
        if (t != null)
        {
            // Plays the out animation instead of destroying, so ShowNotification later reuses the
            // same object.
            t.gameObject.GetComponent<Animator>().Play("Popup Effect Out");
        }
    }

    private static IEnumerator DoHideNotification(GameObject notificationGo, float closeAfter)
    {
        yield return new WaitForSeconds(closeAfter);
        notificationGo.GetComponent<Animator>().Play("Popup Effect Out");
    }


    public static void PlayAudio(AudioSource audioSource, AudioClip clip, bool stop = false)
    {
        // Nothing plays when the audio setting is off or there is no source; the clip is assigned
        // to the source, replacing its current one.
        if (HjGlobal.GetInstance().setting.audio && audioSource != null)
        {
            if (stop)
            {
                audioSource.Stop();
            }
            audioSource.clip = clip;
            audioSource.Play();
        }
    }

    public static IEnumerator PlayAudio(AudioSource audioSource, AudioClip clip, bool stop, float delay)
    {
        // The audio setting is checked after the wait, not when the coroutine starts.
        yield return new WaitForSeconds(delay);
        PlayAudio(audioSource, clip, stop);
    }

    public static IEnumerator PlayAudio(AudioSource audioSource, AudioClip clip, bool stop, System.Action<AudioClip> callback)
    {
        if (HjGlobal.GetInstance().setting.audio && audioSource != null)
        {
            if (stop)
            {
                audioSource.Stop();
            }
            // PlayOneShot leaves the source's own clip alone and can overlap other sounds; the
            // callback fires after clip.length seconds and never fires when audio is off.
            audioSource.PlayOneShot(clip, 1f);
            if (callback != null)
            {
                yield return new WaitForSeconds(clip.length);
                callback(clip);
            }
        }
    }

    public static IEnumerator PlayAudio(AudioSource audioSource, AudioClip[] clips, bool stop = false, System.Action<AudioClip[]> callback = null)
    {
        if (HjGlobal.GetInstance().setting.audio && audioSource != null)
        {
            if (stop)
            {
                audioSource.Stop();
            }
            // Waiting each clip's length plays the clips one after another; the callback runs
            // after the last one.
            foreach (var clip in clips) {
                audioSource.PlayOneShot(clip, 1f);
                yield return new WaitForSeconds(clip.length);
            }
            if (callback != null)
            {
                callback(clips);
            }
        }
    }

    public static void PlayAudioGlobal(AudioClip clip)
    {
        GameObject SoundManagerGo = GameObject.Find("GlobalSoundManager");
        // The object is looked up by name on each call, and nothing happens if it is missing.
        if (SoundManagerGo) {
            SoundManager soundManager = SoundManagerGo.GetComponent<SoundManager>();
            soundManager.GlobalPlayAudio(clip);
        }
    }

    //背景音乐
    public static void PlayMusicGlobal(AudioClip clip)
    {
        GameObject SoundManagerGo = GameObject.Find("GlobalSoundManager");
        if (SoundManagerGo != null)
        {
            SoundManager soundManager = SoundManagerGo.GetComponent<SoundManager>();
            soundManager.GlobalPlayMusic(clip);
        }
    }

    public static void StopMusicGlobal()
    {
        GameObject SoundManagerGo = GameObject.Find("GlobalSoundManager");
        if (SoundManagerGo != null)
        {
            SoundManager soundManager = SoundManagerGo.GetComponent<SoundManager>();
            soundManager.GlobalStopMusic();
        }
    }

    public static void PauseMusicGlobal()
    {
        GameObject SoundManagerGo = GameObject.Find("GlobalSoundManager");
        if (SoundManagerGo != null)
        {
            SoundManager soundManager = SoundManagerGo.GetComponent<SoundManager>();
            soundManager.GlobalPauseMusic();
        }
    }

    public static void ResumeMusicGlobal()
    {
        GameObject SoundManagerGo = GameObject.Find("GlobalSoundManager");
        if (SoundManagerGo != null)
        {
            SoundManager soundManager = SoundManagerGo.GetComponent<SoundManager>();
            soundManager.GlobalResumeMusic();
        }
    }

    public static bool GetSceneParamsBool(string key, bool removeKey = false) {
        Hashtable table = HjGlobal.GetInstance().SceneParams;
        // The stored value must be a bool or the cast throws; removeKey makes a true flag
        // one-shot, while false flags stay in the table.
        if (table.ContainsKey(key) && (bool)table[key])
        {
            if (removeKey)
                table.Remove(key);
            return true;
        }
        return false;
    }
}
