/*
 * Sends the app's account, profile and study-progress requests to the kids API and folds the JSON
 * replies back into global and local state. Public methods build form or query data and hand it to
 * ApiPost or ApiGet, which add shared fields and pass the request to HjRequest. Each callback is
 * wrapped by OnAfterLoadAssetFinishedWrap, which decides from the request state whether the
 * success callback, the failure callback or a resend runs. Requests other than the two logins read
 * the current profile's uuid from HjGlobal, so a current profile must be set before they are made.
 */
using UnityEngine;
using BestHTTP;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using Com.Dravotix;
using UnityEngine.UI;
using com.ootii.Messages;
using Newtonsoft.Json.Linq;

namespace Com.Dravotix
{
    public class HjAPI : MonoBehaviour
    {
        /// <summary>
        /// Read once when the class is initialized; only the two profile/info calls use it, while
        /// the other calls read HjGlobal.kidsApiBase each time they run.
        /// </summary>
        static string API_HOST = HjGlobal.kidsApiBase;

        /// <summary>
        /// Callback shapes for parsed replies; after network failures or non-success statuses
        /// either one may be called with null instead of a JSON object.
        /// </summary>
        public delegate void onAssetLoadedDelegate(JObject json);
        public delegate void onAssetLoadedFailDelegate(JObject json);

        /// <summary>
        /// Posts the code with the current profile's uuid; a fresh request uuid is generated per
        /// call and handed to HjRequest.Post.
        /// </summary>
        public static void activation(string code, onAssetLoadedDelegate successFunc, onAssetLoadedFailDelegate failFunc)
        {
            Dictionary<string, string> formData = new Dictionary<string, string>();
            string profileUUid = HjGlobal.GetInstance().currentProfile.uuid;
            formData.Add("profile_uuid", profileUUid);
            formData.Add("code", code);
            string uuid = HjUtil.UUID();
            ApiPost(HjGlobal.kidsApiBase + "/activation", formData, OnAfterLoadAssetFinishedWrap(successFunc, failFunc), uuid);
        }

        /// <summary>
        /// Asks the server to add beikes_count to the profile; on success the server's returned
        /// total replaces the local count instead of adding locally, and EVT_STATS_REFRESH tells
        /// listeners to redraw.
        /// </summary>
        public static void AddBeikes(int beikes_count)
        {
            Dictionary<string, string> formData = new Dictionary<string, string>();
            formData.Add("beikes_count", beikes_count.ToString());
            string profileUUid = HjGlobal.GetInstance().currentProfile.uuid;
            formData.Add("profile_uuid", profileUUid);
            string uuid = HjUtil.UUID();
            ApiPost(HjGlobal.kidsApiBase + "/profile/add_beikes_count", formData, OnAfterLoadAssetFinishedWrap(jsonData =>
            {
                // No failure callback is given here, so the wrapper calls this with null once
                // retries run out; the reply may also lack the profile, so each level is checked
                // first.
                if (jsonData != null && jsonData["profile"] != null && jsonData["profile"]["beikes_count"] != null)
                {
                    // The value is converted to text and then parsed, so both a JSON number and a
                    // numeric string are accepted; non-numeric text makes int.Parse throw.
                    HjGlobal.GetInstance().currentProfile.beikes_count = int.Parse((string)jsonData["profile"]["beikes_count"]);
                    UnityEngine.Debug.Log(HjGlobal.GetInstance().currentProfile.beikes_count);
                    MessageDispatcher.SendMessage("EVT_STATS_REFRESH", 0f);
                }
            }), uuid);
        }

        /// <summary>
        /// Fetches the StudyStatus records and reconciles each product's saved progress with the
        /// server's: whichever side is further ahead wins, and the other side is updated.
        /// </summary>
        public static void LoadStudyMapProgress()
        {
            ApiGetModel("StudyStatus", OnAfterLoadAssetFinishedWrap(jsonData =>
                {
                    if (jsonData != null && jsonData["data"] != null)
                    {
                        foreach (var item in jsonData["data"])
                        {
                            string productIdentifier = (string)item["path_name"];
                            int dayIdx = (int)item["day"];
                            int levelIdx = (int)item["idx_in_day"];

                            // Remote ahead (later day, or same day and later level) saves remote
                            // locally; local ahead uploads local; equal does nothing. Example:
                            // local day 3 level 5 against remote day 3 level 2 uploads, remote day
                            // 4 level 0 saves.
                            bool shouldSave = false;
                            bool shouldUpload = false;

                            DataStudyMap local = HjLocal.LoadStudyMapProgress(productIdentifier);
                            if (local == null)
                            {
                                shouldSave = true;
                            }
                            else if (dayIdx > local.dayIdx)
                            {
                                shouldSave = true;
                            }
                            else if (dayIdx == local.dayIdx)
                            {
                                if (levelIdx > local.levelIdx)
                                    shouldSave = true;
                                else if (levelIdx < local.levelIdx)
                                    shouldUpload = true;
                            }
                            else
                            {
                                shouldUpload = true;
                            }

                            if (shouldSave)
                            {
                                HjLocal.SaveStudyMapProgress(productIdentifier, dayIdx, levelIdx);

                                // The in-memory progress is patched only when it belongs to the
                                // same product, so the active map matches the server without a
                                // reload.
                                DataStudyMap currentProgress = HjGlobal.GetInstance().studyMapProgress;
                                if (productIdentifier == currentProgress.productIdentifier)
                                {
                                    currentProgress.dayIdx = dayIdx;
                                    currentProgress.levelIdx = levelIdx;
                                }
                            }
                            if (shouldUpload)
                            {
                                // local is non-null here, because a missing local record always
                                // sets shouldSave and never shouldUpload.
                                SaveStudyMapProgress(productIdentifier, local.dayIdx, local.levelIdx);
                            }
                        }
                    }
                }));
        }

        /// <summary>
        /// Switches the active study map and persists the profile only when the server's
        /// current_study_map_id is an integer that differs from the in-memory one; a missing or
        /// non-integer value leaves everything unchanged.
        /// </summary>
        public static void LoadCurrentProfile()
        {
            ApiGet(API_HOST + "/profile/info", OnAfterLoadAssetFinishedWrap(jsonData =>
            {
                if (jsonData != null)
                {
                    DataProfile profile = HjGlobal.GetInstance().currentProfile;
                    JToken current_study_map_id = jsonData["profile"]["current_study_map_id"];
                    if (current_study_map_id != null && current_study_map_id.Type == JTokenType.Integer)
                    {
                        int remoteCurrentStudyMapId = (int)current_study_map_id;
                        if (profile.current_study_map_id != remoteCurrentStudyMapId)
                        {
                            HjGlobal.GetInstance().SetCurrentStudyMap(remoteCurrentStudyMapId);
                            HjLocal.SaveCurrentProfile();
                        }
                    }

                }
            }));
        }

        /// <summary>
        /// Progress is reported through HjEvent rather than through ApiPost; the overload below
        /// reports given values the same way.
        /// </summary>
        public static void SaveStudyMapProgress()
        {
            DataStudyMap sm = HjGlobal.GetInstance().studyMapProgress;
            HjEvent.StudyMap(sm.productIdentifier, sm.dayIdx, sm.levelIdx);
        }

        public static void SaveStudyMapProgress(string path_name, int dayIdx, int levelIdx)
        {
            HjEvent.StudyMap(path_name, dayIdx, levelIdx);
        }

        /// <summary>
        /// No failure callback is passed, so the caller's callback also receives null when retries
        /// run out.
        /// </summary>
        public static void GetProfileInfo(onAssetLoadedDelegate onAssetLoaded)
        {
            ApiGet(API_HOST + "/profile/info", OnAfterLoadAssetFinishedWrap(onAssetLoaded));
        }

        /// <summary>
        /// Both login paths share OnSuccessLogined and OnLoginFailed for their results.
        /// </summary>
        public static void LoginWithPhoneAndCode(string phone, string code)
        {
            Debug.Log("LoginWithPhoneAndCode phone: " + phone);

            Dictionary<string, string> formData = new Dictionary<string, string>();
            formData.Add("code", code);
            formData.Add("phone", phone);
            formData.Add("channel", "oppo");
            ApiPost(HjGlobal.kidsApiBase + "/do_sms_verify", formData, OnAfterLoadAssetFinishedWrap(OnSuccessLogined, OnLoginFailed));
        }

        public static void LoginWithCode(string code, string wechatAccount = null)
        {
            Debug.Log("LoginWithCode");
            Dictionary<string, string> formData = new Dictionary<string, string>();
            formData.Add("code", code);
            // A null account falls back to the same value sent as the source field.
            if (wechatAccount == null)
                wechatAccount = "appbeike";
            formData.Add("wechat_account", wechatAccount);
            formData.Add("channel", "oppo");
            ApiPost(HjGlobal.kidsApiBase + "/wechat/login_with_code", formData, OnAfterLoadAssetFinishedWrap(OnSuccessLogined, OnLoginFailed));
        }

        /// <summary>
        /// The reply is saved as the account and reloaded before HjSync loads the profile and
        /// progress, so those sync calls run with the new account; progress loading is passed
        /// shouldReset: true.
        /// </summary>
        static void OnSuccessLogined(JToken jsonData)
        {
            if (jsonData != null)
            {
                HjLocal.SaveCurrentAccount(jsonData);
                HjLocal.LoadCurrentAccount();
                HjSync.LoadCurrentProfile();
                HjSync.LoadStudyMapProgress(shouldReset: true);
            }
        }

        /// <summary>
        /// Message is added only when a JSON reply exists, so listeners must handle its absence
        /// after HTTP or network failures.
        /// </summary>
        static void OnLoginFailed(JToken jsonData)
        {
            Hashtable data = new Hashtable();
            data.Add("IsSuccess", false);
            if (jsonData != null)
            {
                data.Add("Message", jsonData["message"]);
            }
            MessageDispatcher.SendMessageData("EVT_ACCOUNT_SAVED", data);
        }


        ///////////////


        static void ApiGetModel(string model, OnRequestFinishedDelegate onRequestFinished)
        {
            // Model reads all go to one endpoint; ApiGet identifies the model with a resource
            // field and an id of 0.
            ApiGet(HjGlobal.kidsApiBase + "/unity_sync/item", onRequestFinished, model);
        }

        /// <summary>
        /// GETs carry the profile uuid and source in the query string and are sent with
        /// authorization and without a request uuid, unlike posts.
        /// </summary>
        static void ApiGet(string url, OnRequestFinishedDelegate onRequestFinished, string model = null)
        {
            Dictionary<string, object> queryData = new Dictionary<string, object>();
            string profileUUid = HjGlobal.GetInstance().currentProfile.uuid;
            queryData.Add("profile_uuid", profileUUid);
            queryData.Add("source", "appbeike");
            if (model != null)
            {
                queryData.Add("resource", model);
                queryData.Add("id", 0);
            }

            string uuid = null;
            bool needAuthorize = true;
            string query = HjRequest.BuildQuerystring(queryData);
            // The url must not already contain a query string, since a question mark is always
            // appended.
            url += "?" + query;
            Debug.Log("---hjlog api get: " + url);
            HjRequest.Get(url, onRequestFinished, uuid, needAuthorize);
        }

        /// <summary>
        /// client_id and source are added to the caller's dictionary itself, so reusing the same
        /// dictionary makes Dictionary.Add throw on the duplicate key; posts are serialized to a
        /// JSON object and sent without authorization.
        /// </summary>
        static void ApiPost(string url, Dictionary<string, string> data, OnRequestFinishedDelegate onRequestFinished, string requestUuid = null)
        {
            data.Add("client_id", "YOUR_CLIENT_ID");
            data.Add("source", "appbeike");
            string json = JsonConvert.SerializeObject(data);
            var needAuthorize = false;

            Debug.Log("---hjlog api post: " + url);

            HjRequest.Post(url, json, onRequestFinished, requestUuid, needAuthorize);
        }

        ///////////////

        static OnRequestFinishedDelegate OnAfterLoadAssetFinishedWrap(onAssetLoadedDelegate onAssetLoaded, onAssetLoadedFailDelegate onFailCallback = null)
        {
            // Only Finished and the four failure states are handled; any other request state
            // leaves both callbacks uncalled.
            return delegate (HTTPRequest req, HTTPResponse resp)
            {
                switch (req.State)
                {
                    case HTTPRequestStates.Finished:
                        if (resp.IsSuccess)
                        {
                            JObject json = HjUtil.ParseJson(resp.DataAsText);

                            Debug.Log("OnAfterLoadAssetFinishedWrap json " + json);
                            // A JSON boolean false prints as False, so a reply whose success field
                            // is false counts as an API error; a reply with no success field
                            // counts as success.
                            bool hasApiError = (json["success"] != null) && json["success"].ToString() == "False";
                            if (hasApiError)
                            {
                                if (onFailCallback != null)
                                {
                                    onFailCallback(json);
                                }
                                Debug.LogWarning("---hjlog, hasApiError");
                            }
                            else
                            {
                                if (onAssetLoaded != null)
                                {
                                    onAssetLoaded(json);
                                }
                            }
                        }
                        else
                        {
                            // A non-success HTTP status is not retried and calls only the failure
                            // callback, with null.
                            Debug.Log("OnAfterLoadAssetFinishedWrap error 1 " );

                            if (onFailCallback != null)
                            {
                                onFailCallback(null);
                            }
                        }
                        break;
                    case HTTPRequestStates.Error:
                    case HTTPRequestStates.Aborted:
                    case HTTPRequestStates.TimedOut:
                    case HTTPRequestStates.ConnectionTimedOut:
                        Debug.LogWarning("Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));

                        // Tag carries the retry count across resends of the same request. The
                        // comparison uses the old value: if NETWORK_RETRY were 3, failures with
                        // counts 0, 1 and 2 resend and store 1, 2 and 3, and the fourth failure
                        // gives up.
                        int retryCount = req.Tag == null ? 0 : (int)req.Tag;
                        if (retryCount++ < HjConst.NETWORK_RETRY)
                        {
                            Debug.Log($"---hjlog, network retry {retryCount}");
                            req.Tag = retryCount;
                            req.Send();
                        }
                        else
                        {
                            // With retries used up, the failure callback gets null, or the success
                            // callback gets null when no failure callback was given, which is why
                            // the success handlers above test for null.
                            HjUtil.DoNetwordCheck();
                            if (onFailCallback != null)
                            {
                                onFailCallback(null);
                            }
                            else if (onAssetLoaded != null)
                            {
                                onAssetLoaded(null);
                            }
                        }
                        break;
                }
            };
        }
    }
}
