/*
 * Static helpers that call the kids API at HjGlobal.kidsApiBase through BestHTTP. Each endpoint
 * method builds its parameters, as a JSON body for Post or a query string for Get, and passes them
 * to Post or Get. Those two attach a bearer token from HjGlobal's current account and silently
 * drop the request when a token is required but absent. They can also register a request uuid with
 * HjRequestQueueManager, and they wrap every callback in RequestFinishedWrapper so that queue
 * bookkeeping runs before the caller's handler. The default handlers log the outcome, and the
 * login, pay status and profile handlers also write HjGlobal state and persist it through HjLocal.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ootii.Messages; //必须，引入ootii 的命名空间
using System.Collections;

namespace Com.Dravotix
{
    public class HjRequest : MonoBehaviour
    {
        /// <summary>
        /// Header name used twice: Post and Get write the uuid into it, and RequestFinishedWrapper
        /// reads it back to find the queue entry.
        /// </summary>
        private static string REQUESTUUID_HEADER_KEY = "REQUESTUUID";
        //==================处理AFE(接收返回结果的回调）
        private static void DefaultOnRequestFinished(HTTPRequest req, HTTPResponse resp)
        {
            // Fallback used whenever a caller passes no callback. It only logs and changes no
            // state. States not listed here, such as queued or processing, fall through with no
            // output.
            switch (req.State)
            {
                case HTTPRequestStates.Finished:
                    if (resp.IsSuccess)
                    {
                        Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                    }
                    else
                    {
                        Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                            resp.StatusCode,
                            resp.Message,
                            resp.DataAsText));
                    }
                    break;
                // The request finished with an unexpected error. The request's Exception property may contain more info about the error.
                case HTTPRequestStates.Error:
                    Debug.LogError("Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));
                    break;
                case HTTPRequestStates.Aborted:
                    Debug.Log("Request Aborted!");
                    break;
                case HTTPRequestStates.ConnectionTimedOut:
                    Debug.Log("Connection Timed Out!");
                    break;

                case HTTPRequestStates.TimedOut:
                    Debug.Log("Processing the request Timed Out!");
                    break;
            }
        }
        /// <summary>
        /// Returns a closure that reads the request uuid from the request's own header. Only
        /// requests sent with a requestUuid take part in queue bookkeeping: on a 2xx finish they
        /// are marked processed, and on any failure state they are moved to the queue. A finished
        /// request with a non-2xx status gets neither call.
        /// </summary>
        private static OnRequestFinishedDelegate RequestFinishedWrapper(OnRequestFinishedDelegate onRequestFinished)
        {
            return delegate (HTTPRequest req, HTTPResponse resp)
            {
                string requestUuid = req.GetFirstHeaderValue(REQUESTUUID_HEADER_KEY);
                switch (req.State)
                {
                    case HTTPRequestStates.Finished:
                        if (resp.IsSuccess)
                        {
                            if (requestUuid != null)
                                HjRequestQueueManager.Instance().MarkProcessed(requestUuid);
                        }
                        break;
                    case HTTPRequestStates.Error:
                    case HTTPRequestStates.Aborted:
                    case HTTPRequestStates.ConnectionTimedOut:
                    case HTTPRequestStates.TimedOut:
                        if (requestUuid != null)
                            HjRequestQueueManager.Instance().MoveToQueue(requestUuid);
                        break;
                }

                Debug.Log("resp " + resp);
                // Runs after the bookkeeping above, in every state. It is never null here, because
                // Post and Get replace a null callback with DefaultOnRequestFinished before
                // wrapping.
                onRequestFinished(req, resp);
            };
        }


        //-----------------------------------------
        //========================下面是Post接口
        // 第1个存档信息
        public static void SaveModel(DataModel model, OnRequestFinishedDelegate onRequestFinished)
        {
            Debug.Log("Begin SaveModel");
            // The body has the shape {"resource": runtime class name, "data": [model], "source":
            // "appbeike"}. For an AppSetting, resource is "AppSetting" and data holds one object
            // with music, audio and id. The serializer uses the runtime type, so subclass fields
            // are included even though the array is typed DataModel[].
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.Add("resource", model.GetType().Name);
            parms.Add("data", new DataModel[1] { model });
            parms.Add("source", "appbeike");
            string jsonstr = JsonConvert.SerializeObject(parms);
            string url = HjGlobal.kidsApiBase + "/unity_sync/sync";
            // A fresh uuid per save lets the queue manager track this request. The default
            // needAuthorize=true means nothing is sent without an access token.
            string requestUuid = HjUtil.UUID();
            Post(url, jsonstr, onRequestFinished, requestUuid);
        }

        //-----------------------------------------
        //========================下面是Get接口
        //访问旧版服务器，获取模型对象列表，
        public static void ListModels(string model, OnRequestFinishedDelegate onRequestFinished)
        {
            Debug.Log("Begin ListModels");
            // The model name is inserted unescaped. For example, "StudyStatus" gives
            // .../unity_sync/list?resource=StudyStatus&source=appbeike.
            string url = HjGlobal.kidsApiBase + "/unity_sync/list" + "?resource=" + model + "&source=appbeike";

            Get(url, onRequestFinished);
        }

        public static void ListModels(string model, Dictionary<string, object> parameters, OnRequestFinishedDelegate onRequestFinished)
        {
            Debug.Log(string.Format(@"Begin ListModels"));
            string url = HjGlobal.kidsApiBase + "/unity_sync/list";
            // This adds to the caller's dictionary in place. Dictionary.Add throws
            // ArgumentException if "resource" or "source" is already present, so a dictionary that
            // already went through here cannot be passed again.
            parameters.Add("resource", model);
            parameters.Add("source", "appbeike");
            string paramString = BuildQuerystring(parameters);
            Get(url + '?' + paramString, onRequestFinished);
        }

        public static void GetModel(string model, int id, OnRequestFinishedDelegate onRequestFinished)
        {
            Debug.Log("Begin GetModel");
            // For example, GetModel("PayStatus", 0, cb) requests
            // .../unity_sync/item?resource=PayStatus&id=0&source=appbeike.
            string url = HjGlobal.kidsApiBase + "/unity_sync/item" + "?resource=" + model + "&id=" + id + "&source=appbeike";

            Get(url, onRequestFinished);
        }

        public static void GetStudyStatus(OnRequestFinishedDelegate onRequestFinished = null)
        {
            Debug.Log("Begin GetStudyStatus");
            // With no callback, OnGetStudyStatus is used, and it only parses and logs the reply.
            if (onRequestFinished == null)
            {
                onRequestFinished = OnGetStudyStatus;
            }
            GetModel("StudyStatus", 0, onRequestFinished);
        }

        /// <summary>
        /// 获取学习方案信息
        /// </summary>
        /// <param name="onRequestFinished"></param>
        public static void GetPayStatus(OnRequestFinishedDelegate onRequestFinished = null)
        {
            Debug.Log("---hjlog Begin GetPayStatus");
            if (onRequestFinished == null)
            {
                // The default handler stores the reply's "data" token into
                // currentAccount.purchased and re-saves the account.
                onRequestFinished = OnGetPayStatus;
            }
            GetModel("PayStatus", 0, onRequestFinished);
        }

        //获取最新版本信息，
        public static void LatestVersion(OnRequestFinishedDelegate onRequestFinished = null)
        {
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            string url = HjGlobal.kidsApiBase + "/latest_version" + "?source=appbeike";

            // Version control may NOT need authorize
            Get(url, onRequestFinished, null, false);
        }

        //获取各版块的版本信息，
        public static void AssetVersions(OnRequestFinishedDelegate onRequestFinished = null)
        {
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            string url = HjGlobal.kidsApiBase + "/asset_versions" + "?source=appbeike";

            // Version control may NOT need authorize
            Get(url, onRequestFinished, null, false);
        }

        public static void BindWithCode(string code,
            OnRequestFinishedDelegate onRequestFinished = null,
            string wechatAccount = null)
        {
            Debug.Log("BindWithCode");
            if (onRequestFinished == null)
            {
                // The default login handler either dispatches EVT_ACCOUNT_SAVED with
                // IsSuccess=false or saves the current account.
                onRequestFinished = OnAfterLogined;
            }

            Dictionary<string, string> parms = new Dictionary<string, string>();
            parms.Add("code", code);
            parms.Add("client_id", "YOUR_CLIENT_ID");
            // A null account name falls back to "appbeike", the same value sent as source.
            if (wechatAccount == null)
            {
                wechatAccount = "appbeike";
            }
            parms.Add("wechat_account", wechatAccount);

            parms.Add("source", "appbeike");
            string url = HjGlobal.kidsApiBase + "/wechat/bind_with_code";
            Debug.Log("url: " + url);
            string jsonstr = JsonConvert.SerializeObject(parms);
            // No uuid and no authorization requirement, so the request is sent before any token
            // exists and is not tracked by the queue manager.
            Post(url, jsonstr, onRequestFinished, null, false);
        }

        public static void BindWithPhoneAndCode(string phone, string code,
            OnRequestFinishedDelegate onRequestFinished = null)
        {
            Debug.Log("BindWithPhoneAndCode phone: " + phone);
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            Dictionary<string, string> parms = new Dictionary<string, string>();
            parms.Add("code", code);
            parms.Add("phone", phone);
            parms.Add("client_id", "YOUR_CLIENT_ID");
            parms.Add("source", "appbeike");
            string url = HjGlobal.kidsApiBase + "/bind_sms_verify";
            Debug.Log("url: " + url);
            string jsonstr = JsonConvert.SerializeObject(parms);
            // Sent untracked and without needing a token, like the other login-stage calls.
            Post(url, jsonstr, onRequestFinished, null, false);
        }

        public static void RequestSmsVerify(string phone,
            OnRequestFinishedDelegate onRequestFinished = null)
        {
            Debug.Log("LoginWithPhoneAndCode phone: " + phone);
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            // Only this query escapes its value. For example, a phone "+86 1" is sent as
            // %2B86%201.
            string url = HjGlobal.kidsApiBase + "/request_sms_verify?phone=" + Uri.EscapeDataString(phone);
            Get(url, onRequestFinished, null, false);
        }

        public static void VerifyIapReceipt(string receiptEnc,
            OnRequestFinishedDelegate onRequestFinished = null)
        {
            Debug.Log("VerifyIapReceipt receiptEnc: " + receiptEnc);
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            Dictionary<string, string> parms = new Dictionary<string, string>();
            parms.Add("receipt_enc", receiptEnc);
            // Goes to the same sync endpoint as SaveModel but with a flat body: receipt_enc,
            // resource and source, without a data array.
            parms.Add("resource", "DataIapReceipt");
            parms.Add("source", "appbeike");
            string url = HjGlobal.kidsApiBase + "/unity_sync/sync";
            Debug.Log("url: " + url);
            string jsonstr = JsonConvert.SerializeObject(parms);
            string requestUuid = HjUtil.UUID();
            // Tracked by uuid in the queue manager, yet allowed to go out without an access token.
            Post(url, jsonstr, onRequestFinished, requestUuid, false);

            // Logged as soon as the request is handed to Send, not in the callback, so the event
            // does not depend on the server's verification result.
            HjUtil.LogEvent("subscribe_success", null);
        }

        public static void IosPayLog(string event_name, string content,
            OnRequestFinishedDelegate onRequestFinished = null)
        {
            Debug.Log("IosPayLog: " + event_name);
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            Dictionary<string, string> parms = new Dictionary<string, string>();
            parms.Add("event_name", event_name);
            parms.Add("content", content);
            parms.Add("source", "appbeike");
            // DateTime.Now.ToString() gives local time in the current culture's default format, so
            // the string's layout varies with device settings.
            parms.Add("happen_at", System.DateTime.Now.ToString());
            string url = HjGlobal.kidsApiBase + "/ios_pay_log";
            Debug.Log("url: " + url);
            string jsonstr = JsonConvert.SerializeObject(parms);
            Post(url, jsonstr, onRequestFinished, null, false);
        }

        public static void HjPreorder(string productIdentifier,
            OnRequestFinishedDelegate onRequestFinished = null)
        {
            Debug.Log("HjPreorder: " + productIdentifier);
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }

            Dictionary<string, string> parms = new Dictionary<string, string>();
            // Reads the uuid of HjGlobal's current profile, so a current profile must be set
            // before this is called.
            parms.Add("profile_uuid", HjGlobal.GetInstance().currentProfile.uuid);
            parms.Add("identifier", productIdentifier);
                                      
            parms.Add("come_from", "appbeike");
            // Channel and os are fixed values here, whatever platform the build runs on.
            parms.Add("channel", "oppo");
            parms.Add("os", "Android");
            string url = HjGlobal.kidsApiBase + "/order/hjpreorder";
            Debug.Log("url: " + url);
            string jsonstr = JsonConvert.SerializeObject(parms);
            Post(url, jsonstr, onRequestFinished, null, false);
        }

        public static void WechatPreOrder(string productIdentifier,
            Dictionary<string, object> parameters,
            OnRequestFinishedDelegate onRequestFinished)
        {
            Debug.Log(string.Format("WechatPreOrder productIdentifier: {0}",
                 productIdentifier));
            string url = HjGlobal.kidsApiBase + "/preorder_common";
            // This mutates the caller's dictionary. Any of these four keys already present makes
            // Dictionary.Add throw before a request is built.
            parameters.Add("product_identifier", productIdentifier);
            parameters.Add("source", "appbeike");
            parameters.Add("wechat_account", "appbeike");
            parameters.Add("channel", "oppo");
            string paramString = BuildQuerystring(parameters);
            // Uses Get's default needAuthorize=true, so without a token nothing is sent and
            // onRequestFinished never runs.
            Get(url + '?' + paramString, onRequestFinished);
        }

        public static void Post(string url, string json, OnRequestFinishedDelegate onRequestFinished,
            string requestUuid = null, bool needAuthorize = true)
        {
            Debug.Log("Post to url: " + url);
            Debug.Log("json: " + json);
            // The null check must come before wrapping, because the wrapper calls its inner
            // delegate without checking it.
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            onRequestFinished = RequestFinishedWrapper(onRequestFinished);

            HTTPRequest request = new HTTPRequest(new Uri(url),
                HTTPMethods.Post, 
                onRequestFinished);
            request.AddHeader("Content-Type", "application/json");
            // HTTP_BEARER_TOKEN
            var accessToken = HjGlobal.GetInstance().currentAccount.accessToken;
            // A missing token with needAuthorize set returns before the uuid is registered and
            // before Send. No callback ever fires, and the queue manager never sees the request.
            if (accessToken != null)
            {
                request.AddHeader("Authorization", "Bearer " + accessToken);
            }
            else if (needAuthorize)
            {
                Debug.Log("Current reqeust need authorize");
                return;
            }

            if (requestUuid != null)
            {
                // The header lets RequestFinishedWrapper match the response to this entry.
                request.AddHeader(REQUESTUUID_HEADER_KEY, requestUuid);

                // Records method, url, JSON body, send time and uuid for the queue manager under
                // this uuid.
                var requestData = new HjRequestData
                {
                    method = HjRequestData.RequestMethod.POST,
                    url = url,
                    json = json,
                    requestTime = DateTime.Now,
                    requestUuid = requestUuid
                };

                HjRequestQueueManager.Instance().AddProcessing(requestData);
            }

            Debug.Log("Authorization Header");
            // Logs True or False for whether an Authorization header was attached.
            Debug.Log(request.GetFirstHeaderValue("Authorization") != null);
            // The body is sent as UTF-8 bytes of the JSON string, matching the Content-Type header
            // set above.
            request.RawData = Encoding.UTF8.GetBytes(json);
            
            request.Send();
        }

        /// <summary>
        /// Mirrors Post, but sets no body or Content-Type. Query parameters must already be in the
        /// url, and a tracked GET entry carries no json.
        /// </summary>
        public static void Get(string url, OnRequestFinishedDelegate onRequestFinished, string requestUuid = null,
            bool needAuthorize = true, bool disableCache = false)
        {
            Debug.Log("Get url: " + url + " onRequestFinished " + onRequestFinished);
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            onRequestFinished = RequestFinishedWrapper(onRequestFinished);

            HTTPRequest request = new HTTPRequest(new Uri(url),
                 HTTPMethods.Get, 
                 onRequestFinished);

            // HTTP_BEARER_TOKEN
            var accessToken = HjGlobal.GetInstance().currentAccount.accessToken;
            if (accessToken != null)
            {
                request.AddHeader("Authorization", "Bearer " + accessToken);
            }
            else if (needAuthorize)
            {
                Debug.Log("Current reqeust need authorize");
                return;
            }

            if (requestUuid != null)
            {
                request.AddHeader(REQUESTUUID_HEADER_KEY, requestUuid);

                var requestData = new HjRequestData
                {
                    method = HjRequestData.RequestMethod.GET,
                    url = url,
                    requestTime = DateTime.Now,
                    requestUuid = requestUuid
                };

                HjRequestQueueManager.Instance().AddProcessing(requestData);
            }

            // Only asks BestHTTP to bypass its cache when requested. HjResource.GetAssetVersion is
            // a caller that sets this.
            if (disableCache)
            {
                request.DisableCache = true;
            }
      
            request.Send();
        }

        // loginWithCode
        private static void OnAfterLogined(HTTPRequest req, HTTPResponse resp)
        {
            switch (req.State)
            {
                // The request finished without any problem.
                case HTTPRequestStates.Finished:
                    if (resp.IsSuccess)
                    {
                        Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                        JObject json = HjUtil.ParseJson(resp.DataAsText);
                        Debug.Log("OnAfterLoginWithCode json: " + json);
                        // A JSON false in "success" prints as "False", so
                        // {"success":false,"message":"..."} takes this branch. A reply with no
                        // "success" key counts as success.
                        if (json["success"] != null && json["success"].ToString() == "False")
                        {
                            // Listeners receive IsSuccess=false together with the server's message
                            // token.
                            Hashtable _message = new Hashtable();
                            _message.Add("IsSuccess", false);
                            _message.Add( "Message", json["message"]);

                            Debug.Log("_message1 : " + _message);
                            MessageDispatcher.SendMessageData("EVT_ACCOUNT_SAVED", _message);
                        }
                        else
                        {
                            // On success it only calls HjLocal.SaveCurrentAccount. This handler
                            // reads nothing else from the response.
                            HjLocal.SaveCurrentAccount();
                            Debug.Log("CurrentAccount: " + HjGlobal.GetInstance().currentAccount);
                        }
                    }
                    else
                    {
                        // A non-2xx reply dispatches the same event but without a Message key, so
                        // listeners must not expect one.
                        Hashtable _message = new Hashtable();
                        _message.Add("IsSuccess", false);
                        MessageDispatcher.SendMessageData("EVT_ACCOUNT_SAVED", _message);

                        Debug.LogWarning(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                            resp.StatusCode,
                            resp.Message,
                            resp.DataAsText));
                    }
                    break;

                // The request finished with an unexpected error. The request's Exception property may contain more info about the error.
                case HTTPRequestStates.Error:
                    Debug.LogError("Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));
                    break;
                case HTTPRequestStates.Aborted:
                    Debug.LogWarning("Request Aborted!");
                    break;
                case HTTPRequestStates.ConnectionTimedOut:
                    Debug.LogError("Connection Timed Out!");
                    break;

                // The request didn't finished in the given time.
                case HTTPRequestStates.TimedOut:
                    Debug.LogError("Processing the request Timed Out!");
                    break;
            }
        }

        private static void OnGetPayStatus(HTTPRequest req, HTTPResponse resp)
        {
            switch (req.State)
            {
                // The request finished without any problem.
                case HTTPRequestStates.Finished:
                    if (resp.IsSuccess)
                    {
                        JObject json = HjUtil.ParseJson(resp.DataAsText);
                        Debug.Log("---hjlog OnGetPayStatus json: " + json);
                        // An explicit "success": false leaves the stored purchase state untouched.
                        if ((json["success"] != null) && (json["success"].ToString() == "False"))
                        {
                            ;
                        }
                        else
                        {
                            // Stores the raw "data" token, whatever its shape. It is null when the
                            // key is absent, because the JObject indexer returns null for missing
                            // keys. The account is then re-saved.
                            HjGlobal.GetInstance().currentAccount.purchased = json["data"];
                            HjLocal.ReSaveCurrentAccount();
                        }
                    }
                    else
                    {
                        Debug.LogWarning(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                            resp.StatusCode,
                            resp.Message,
                            resp.DataAsText));
                    }
                    break;

                // The request finished with an unexpected error. The request's Exception property may contain more info about the error.
                case HTTPRequestStates.Error:
                    Debug.LogError("Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));
                    break;
                case HTTPRequestStates.Aborted:
                    Debug.LogWarning("Request Aborted!");
                    break;
                case HTTPRequestStates.ConnectionTimedOut:
                    Debug.LogError("Connection Timed Out!");
                    break;

                // The request didn't finished in the given time.
                case HTTPRequestStates.TimedOut:
                    Debug.LogError("Processing the request Timed Out!");
                    break;
            }
        }

        private static void OnGetStudyStatus(HTTPRequest req, HTTPResponse resp)
        {
            switch (req.State)
            {
                // The request finished without any problem.
                case HTTPRequestStates.Finished:
                    if (resp.IsSuccess)
                    {
                        // Parsed only for the log. Study status changes no state here.
                        JObject json = HjUtil.ParseJson(resp.DataAsText);
                        Debug.Log("OnGetStudyStatus json: " + json);
                    }else{
                        Debug.LogWarning(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                            resp.StatusCode,
                            resp.Message,
                            resp.DataAsText));
                    }
                    break;

                // The request finished with an unexpected error. The request's Exception property may contain more info about the error.
                case HTTPRequestStates.Error:
                    Debug.LogError("Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));
                    break;
                case HTTPRequestStates.Aborted:
                    Debug.LogWarning("Request Aborted!");
                    break;
                case HTTPRequestStates.ConnectionTimedOut:
                    Debug.LogError("Connection Timed Out!");
                    break;

                // The request didn't finished in the given time.
                case HTTPRequestStates.TimedOut:
                    Debug.LogError("Processing the request Timed Out!");
                    break;
            }
        }

        private static void OnGetProfileInfo(HTTPRequest req, HTTPResponse resp)
        {
            // Only a 2xx Finished reply is handled. Non-2xx replies and all failure states are
            // ignored without any log line.
            switch (req.State)
            {
                // The request finished without any problem.
                case HTTPRequestStates.Finished:
                    if (resp.IsSuccess)
                    {
                        JObject json = HjUtil.ParseJson(resp.DataAsText);
                        Debug.Log("OnGetProfileInfo json: " + json);
                        if ((json["success"] != null) && (json["success"].ToString() == "False"))
                        {
                            ;
                        }
                        else
                        {
                            // Everything below is read from the nested "profile" object, and a
                            // reply without it changes nothing.
                            JToken result = json["profile"];
                            if (result != null)
                            {
                                var profile = HjGlobal.GetInstance().currentProfile;

                                // The id may be a JSON number or string. TryParse on its text
                                // accepts both, and a missing or non-numeric value skips the
                                // switch.
                                var current_study_map_id = result["current_study_map_id"] as JValue;
                                int remoteStudyMapId;
                                if (current_study_map_id != null && int.TryParse(current_study_map_id.ToString(), out remoteStudyMapId))
                                {
                                    // SetCurrentStudyMap runs only on a change. For example, with
                                    // a remote 12 and a local 7, it is called with 12; with both
                                    // equal to 12, nothing happens.
                                    if (profile.current_study_map_id != remoteStudyMapId)
                                    {
                                        HjGlobal.GetInstance().SetCurrentStudyMap(remoteStudyMapId);
                                    }
                                }
                                profile.days_in_month = (string)result["days_in_month"];
                                // These counters are required. A missing key casts to a null
                                // string, and int.Parse then throws, so the fields already
                                // assigned stay changed and SaveCurrentProfile is not reached.
                                profile.days_count = int.Parse((string)result["days_count"]);
                                profile.courses_count = int.Parse((string)result["courses_count"]);
                                profile.cards_count = int.Parse((string)result["cards_count"]);
                                profile.practises_count = int.Parse((string)result["practises_count"]);
                                profile.books_count = int.Parse((string)result["books_count"]);
                                profile.stars_count = int.Parse((string)result["stars_count"]);
                                profile.knowleadge_count = int.Parse((string)result["knowleadge_count"]);
                                profile.wrong_count = int.Parse((string)result["wrong_count"]);
                                // beikes_count is the one optional counter, and the old value is
                                // kept when it is absent.
                                if (result["beikes_count"] != null)
                                {
                                    profile.beikes_count = int.Parse((string)result["beikes_count"]);
                                }

                                // Persists the updated profile once, after all fields have been
                                // assigned.
                                HjLocal.SaveCurrentProfile();
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Joins key=value pairs with "&amp;" in the dictionary's enumeration order, without
        /// escaping. For example, source=appbeike and profile_uuid=abc give
        /// "source=appbeike&amp;profile_uuid=abc". A null value yields "key=", and an empty
        /// dictionary yields "", which leaves callers with a trailing "?".
        /// </summary>
        public static string BuildQuerystring(Dictionary<string, object> querystringParams)
        {
            var parts = new List<string>();
            foreach (var param in querystringParams)
            {
                parts.Add(param.Key + "=" + param.Value);
            }

            return String.Join("&", parts.ToArray());
        }

        //==============切换学习计划
        public static void UpdateCurrentStudyMap(int studyMapId, OnRequestFinishedDelegate onRequestFinished = null)
        {
            if (onRequestFinished == null)
            {
                onRequestFinished = DefaultOnRequestFinished;
            }
            Dictionary<string, string> parms = new Dictionary<string, string>();
            // The id is sent as a string. Local study map state is not changed here, only on the
            // server.
            parms.Add("current_study_map_id", studyMapId.ToString());
            parms.Add("source", "appbeike");
            var profileUuid = HjGlobal.GetInstance().currentProfile.uuid;
            parms.Add("profile_uuid", profileUuid);
            string url = HjGlobal.kidsApiBase + "/profile/update_current_study_map_id";
            Debug.Log("url: " + url);
            string jsonstr = JsonConvert.SerializeObject(parms);
            string requestUuid = HjUtil.UUID();
            // Tracked by uuid and sent only when an access token exists.
            Post(url, jsonstr, onRequestFinished, requestUuid);
        }

        public static void GetProfileInfo(OnRequestFinishedDelegate onRequestFinished = null)
        {
            if (onRequestFinished == null)
            {
                onRequestFinished = OnGetProfileInfo;
            }

            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.Add("source", "appbeike");
            var profileUuid = HjGlobal.GetInstance().currentProfile.uuid;
            parms.Add("profile_uuid", profileUuid);
            // Get接口中的参数不需要Json序列化
            string url = HjGlobal.kidsApiBase + "/profile/info";
            Debug.Log("url: " + url);
            // Not Post, Get method
            string requestUuid = null;
            bool needAuthorize = true;
            // Values go into the query string unescaped, so the profile uuid is used as it stands.
            string paramString = BuildQuerystring(parms);
            url = url + '?' + paramString;
            Get(url, onRequestFinished, requestUuid, needAuthorize);
        }
    }
}
