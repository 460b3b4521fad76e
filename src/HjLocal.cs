/*
 * Stores account, profile and study-map progress in one Easy Save file, holding model objects as
 * JSON strings made by Newtonsoft. The load methods read a stored value, fall back to built-in
 * defaults when nothing is stored, and put the result on the HjGlobal singleton; the save methods
 * read from that singleton and write back. Progress keys include the current profile's uuid, so
 * LoadCurrentProfile (or a login save) must run before any study-map progress call.
 * SaveCurrentAccount(JToken) takes a login response, updates the account and the current profile,
 * and then sends the EVT_ACCOUNT_SAVED message.
 */
using Com.Dravotix;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ootii.Messages;

public static class HjLocal
{
    public const string KeyCurrentProfileUuid = "CURRENT_PROFILE_UUID";

    /** private keys **/

    private const string KeyUserAccount       = "USER_ACCOUNT";
    private const string KeyUserProfiles      = "USER_PROFILES";
    private const string KeyCurrentProfile    = "USER_CURRENT_PROFILE";
    private const string KeyProfileStudyProgress = "STUDY_PROGRESS";

    private const int UserDefaultStudyMapId = 46;

    /// <summary>
    /// Every keyed read, write and delete in this class goes to this single file; only SaveFile and
    /// GetFile take their own path.
    /// </summary>
    private const string defaultHjFile = "HjData.es3";

    public static void LoadStudyMapProgress()
    {
        DataProfile                 currentProfile = HjGlobal.GetInstance().currentProfile;
        DataStudyMap current       = HjGlobal.GetInstance().studyMapProgress;

        // A null identifier, or one shorter than two characters, is treated as unset and rebuilt
        // from the profile's current_study_map_id.
        if (current.productIdentifier == null || current.productIdentifier.Length < 2)
        {
	    	current.productIdentifier = HjUtil.study_path_name(currentProfile.current_study_map_id);
	    }

        // Replaces the global object with the stored progress, or with a fresh one at day 0 and
        // level 0, so unsaved fields on the earlier object are dropped.
        current = LoadStudyMapProgress(current.productIdentifier);

        HjGlobal.GetInstance().studyMapProgress = current;
    }

    public static void SaveStudyMapProgress(string path_name, int dayIdx, int levelIdx)
    {
        DataProfile currentProfile = HjGlobal.GetInstance().currentProfile;
        // Builds a new object rather than changing the global one, so HjGlobal.studyMapProgress is
        // left unchanged by this save.
        var studyMapProgress       = new DataStudyMap();

        studyMapProgress.profileUuid = currentProfile.uuid;
        studyMapProgress.dayIdx  = dayIdx;
        studyMapProgress.levelIdx = levelIdx;
        studyMapProgress.productIdentifier = path_name;

        Save(keyForStudyMapProgress(path_name), studyMapProgress);
    }

    public static DataStudyMap LoadStudyMapProgress(string path_name)
    {
        DataProfile currentProfile = HjGlobal.GetInstance().currentProfile;

        DataStudyMap data = Get<DataStudyMap>(keyForStudyMapProgress(path_name));

        // A null result means the file or key is missing or the stored string is empty; each of
        // these cases starts the map from the beginning.
        if (data == null)
        {
            data = new DataStudyMap();

            data.profileUuid = currentProfile.uuid;
            data.dayIdx = 0;
            data.levelIdx = 0;
            data.productIdentifier = path_name;
        }
        return data;
    }

    public static void SaveStudyMapProgress() {
        DataStudyMap current = HjGlobal.GetInstance().studyMapProgress;
        Save(keyForStudyMapProgress(current.productIdentifier), current);
    }

    public static string keyForStudyMapProgress(string path_name)
    {
        DataProfile  currentProfile = HjGlobal.GetInstance().currentProfile;

        // For example, uuid "abc" and path "p1" give the key "STUDY_PROGRESS_abc_p1", so each
        // profile keeps separate progress for each map.
        return string.Format("{0}_{1}_{2}", KeyProfileStudyProgress, currentProfile.uuid, path_name);
    }

    public static void LoadCurrentAccount()
    {
        DataAccount account = Get<DataAccount>(KeyUserAccount);
        // With no stored account, an object is built with no access token and an empty purchase
        // set.
        if (account == null)
        {
            account = new DataAccount();
            account.nickname = "未登录用户";
            account.accessToken = null;
            account.purchased = new JObject();
        }
        HjGlobal.GetInstance().currentAccount = account;
    }

    public static void LoadCurrentProfile()
    {
        DataProfile profile = Get<DataProfile>(KeyCurrentProfile);
        Debug.Log("cccc LoadCurrentProfile");
        if (profile == null)
        {
            profile = new DataProfile();
            profile.nickname = "测试数据";
            profile.birthday = "2012-1";
            profile.sex      = 1;
            profile.uuid     = HjUtil.UUID();  // 获取一个新的 uuid
        }

        // A zero id counts as unset, for both a loaded profile and a new one, and is replaced by
        // the default map id.
        if (profile.current_study_map_id == 0)
        {
            profile.current_study_map_id = UserDefaultStudyMapId;
        }

        HjGlobal.GetInstance().currentProfile = profile;
        Debug.Log(string.Format("----hjlog current studymap id: {0}", profile.current_study_map_id));
    }

    public static void SaveCurrentAccount()
    {
        DataAccount account = HjGlobal.GetInstance().currentAccount;

        if (account.purchased != null)
        {
            // The "subscribe" entry holds the subscription expiry; DateTime.Parse throws a
            // FormatException if the text is not a date.
            JToken vip = account.purchased["subscribe"];
            if (vip != null) {
                account.vipExpiredAt = DateTime.Parse(vip.ToString());
            }
        }

        Save(KeyUserAccount, account);
    }

    public static void SaveCurrentAccount(JToken json)
    {

        DataAccount account = HjGlobal.GetInstance().currentAccount;

        // Each of these fields must be present in the response, because indexing a missing key
        // gives null and the ToString call then throws.
        account.accessToken = json["access_token"].ToString();
        account.purchased = json["purchased"];
        account.nickname  = json["user"]["nickname"].ToString();
        account.mobile    = json["user"]["mobile"].ToString();
        account.unionid    = json["user"]["unionid"].ToString();
        account.headimgurl = json["user"]["headimgurl"].ToString();

        if (account.purchased != null)
        {
            JToken vip = account.purchased["subscribe"];
            if (vip != null) {
                account.vipExpiredAt = DateTime.Parse(vip.ToString());
            }
        }

        Save(KeyUserAccount, account);

        // The whole profile list is stored as one JSON string through the string overload of Save.
        var profiles_json = JsonConvert.SerializeObject(json["profiles"]);
        Save(KeyUserProfiles, profiles_json);

        // The first profile in the list becomes the current one.
        var new_profile = Json2DataProfile(json["profiles"].First);

        // Json2DataProfile writes into the existing current profile object, so this assigns the
        // same reference; current_study_map_id keeps its old value.
        HjGlobal.GetInstance().currentProfile = new_profile;

        Save(KeyCurrentProfile, new_profile);

        Hashtable data = new Hashtable();

        data.Add("IsSuccess", true);

        MessageDispatcher.SendMessageData("EVT_ACCOUNT_SAVED", data, 0.0f);
    }

    /// <summary>
    /// Works like SaveCurrentAccount() but sends EVT_ACCOUNT_RESAVED once the save is done.
    /// </summary>
    public static void ReSaveCurrentAccount(){
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        if (account.purchased != null)
        {
            JToken vip = account.purchased["subscribe"];
            if (vip != null) {
                account.vipExpiredAt = DateTime.Parse(vip.ToString());
            }
        }

        Save(KeyUserAccount, account);

        Hashtable data = new Hashtable();

        data.Add("IsSuccess", true);

        MessageDispatcher.SendMessageData("EVT_ACCOUNT_RESAVED", data, 0.0f);
    }

    public static void SaveCurrentProfile()
    {
        Save(KeyCurrentProfile, HjGlobal.GetInstance().currentProfile);
    }

    public static void Logout()
    {
        DeleteKey(KeyUserAccount);
        DeleteKey(KeyUserProfiles);
        DeleteKey(KeyCurrentProfile);
        DeleteKey(KeyProfileStudyProgress);
    }

    private static DataProfile Json2DataProfile(JToken profileJson)
    {
        // Changes the current profile in place instead of creating a new one, so every holder of
        // that reference sees the new values.
        DataProfile profile = HjGlobal.GetInstance().currentProfile;

        profile.nickname = profileJson["nickname"].ToString();
        profile.birthday = profileJson["birthday"].ToString();
        profile.uuid     = profileJson["uuid"].ToString();
        // The explicit casts throw if "sex" or "id" is missing or not a number.
        profile.sex      = (int)profileJson["sex"];
        profile.id       = (int)profileJson["id"];

        return profile;
    }

    public static void Save(string key, string toStore)
    {
        ES3.Save(key, toStore, defaultHjFile);
    }

    // DataModel -> Json -> String -> Save(Ordinary)
    public static void Save(string key, DataModel model)
    {
        // Stored as a JSON string so that Get<T> can read it back with the same serializer.
        string json = JsonConvert.SerializeObject(model);
        Save(key, json);
    }

    public static void Save(string key, int intData)
    {
        ES3.Save(key, intData, defaultHjFile);
    }

    public static void Save(string key, float floatData)
    {
        ES3.Save(key, floatData, defaultHjFile);
    }

    public static void Save(string key, bool boolData)
    {
        ES3.Save(key, boolData, defaultHjFile);
    }

    /// <summary>
    /// Works only for keys written as strings, which includes the JSON written by the model
    /// overload; values saved with the int, float or bool overloads must be read with the matching
    /// typed getter.
    /// </summary>
    public static T Get<T>(string key)
    {
        // Checking the file and the key first means a missing entry gives default(T), null for the
        // model classes, instead of an exception.
        if (ES3.FileExists(defaultHjFile) && ES3.KeyExists(key, defaultHjFile))
        {
            string jsonString = ES3.Load<string>(key, defaultHjFile);
            if (string.IsNullOrEmpty(jsonString))
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(jsonString);
        }
        return default(T);
    }

    public static string GetString(string key, string defaultVal = "")
    {
        // ES3 returns defaultVal when the key is absent; the same holds for the int, float and
        // bool getters below.
        return ES3.Load(key, defaultHjFile, defaultVal);
    }

    public static int GetInt(string key, int defaultVal = 0)
    {
        return ES3.Load(key, defaultHjFile, defaultVal);
    }

    public static float GetFloat(string key, float defaultVal = 0f)
    {
        return ES3.Load(key, defaultHjFile, defaultVal);
    }

    public static bool GetBool(string key, bool defaultVal = false)
    {
        return ES3.Load(key, defaultHjFile, defaultVal);
    }

    public static void SaveFile(string str, string filepath){
        // Writes the raw text to the given path, outside the shared key file.
        ES3.SaveRaw(str, filepath);
    }

    public static string GetFile(string filepath){
        // Gives an empty string when the file does not exist, so callers cannot tell a missing
        // file from an empty one.
        if(ES3.FileExists(filepath)){
            return ES3.LoadRawString(filepath);
        }
        return string.Empty;
    }

    public static void DeleteKey(string key)
    {
        ES3.DeleteKey(key, defaultHjFile);
    }
}
