/*
 * Fetches static JSON resources from RESOURCE_HOST through HjRequest.Get without requiring a
 * token, and hands the parsed object, or null, to a callback. GetJSON appends a ?v= value taken
 * from the asset version table in HjGlobal.jsonAssetVersion, which LoadAssetVersion fills. When a
 * path is not in that table, it uses the current Unix time instead, so the version changes every
 * second. Transport failures resend the same request, counting attempts in req.Tag up to
 * HjConst.NETWORK_RETRY. After the last retry a network check runs and the callback receives null.
 * The Load* helpers store their results on HjGlobal.
 */
using System;
using UnityEngine;
using Newtonsoft.Json.Linq;
using BestHTTP;

namespace Com.Dravotix
{
    public class HjResource : MonoBehaviour
    {
        private static string RESOURCE_HOST = "https://resources.example";

        public delegate void onAssetLoadedDelegate(JObject json);

        public static void LoadAndSetFreeBooks()
        {
            GetJSON("/api/v3/promotions/free_scenes.json", delegate (JObject jsonData)
            {
                if (jsonData != null)
                {
                    // Only overwrites freeScenes when a parsed object arrived, so a failed load
                    // keeps the previous list.
                    HjGlobal.GetInstance().freeScenes = (JArray)jsonData["scenes"];
                }
            });
        }

        public static void LoadAndSetAwardRules()
        {
            GetJSON("/api/v3/award_rules/1.json", delegate (JObject jsonData)
            {
                // Unlike the free scenes, this assigns even a null result, clearing any earlier
                // award rules after a failed load.
                HjGlobal.GetInstance().awardRules = jsonData;
            });
        }

        public static void LoadAssetVersion()
        {
            GetAssetVersion(delegate (JObject jsonData)
            {
                HjGlobal.GetInstance().jsonAssetVersion = jsonData;
            });
        }

        public static void GetAssetVersion(onAssetLoadedDelegate onAssetLoaded)
        {
            // Fetched with caching disabled and no ?v= value, because this file is itself the
            // source of the versions.
            HjRequest.Get(RESOURCE_HOST + "/api/v3/appbeike.json", OnAfterLoadAssetFinishedWrap(onAssetLoaded), null, false, true);
        }

        public static int GetVersion(string path)
        {
            JToken versions = HjGlobal.GetInstance().jsonAssetVersion;
            // Seconds since 1970 in UTC is the fallback, used when the version table is not loaded
            // yet or lacks the path.
            int version = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            // The lookup key is the path exactly as passed, with its leading slash. For example,
            // an entry "/api/v3/levels/subjects.json": 3 yields v=3.
            if ((versions != null) && (versions[path] != null))
            {
                version = (int)versions[path];
            }
            Debug.Log(string.Format("---dravotix: asset version, {0}, {1}", path, version));
            return version;
        }

        //学科大纲。数学。语文，英语，绘本馆，走寻石台等。
        public static void GetSubjects(onAssetLoadedDelegate onAssetLoaded)
        {
            GetJSON("/api/v3/levels/subjects.json", onAssetLoaded);
        }

        //拿到某个学习图
        public static void GetStudyMap(int id, onAssetLoadedDelegate onAssetLoaded)
        {
            GetJSON(string.Format("/api/v1/studymaps/studymap_{0}.json", id), onAssetLoaded);
        }

        //数学大纲下所有的素材文件
        public static void GetTextbooks(string subjectName, onAssetLoadedDelegate onAssetLoaded)
        {
            GetJSON("/api/v3/textbooks/" + subjectName + ".json", onAssetLoaded);
        }


        //绘本馆，英语绘本分级阅读
        public static void GetSubjectBooks(string subjectName, onAssetLoadedDelegate onAssetLoaded)
        {
            GetJSON("/api/v3/books/books_" + subjectName + ".json", onAssetLoaded);
        }

        public static void GetJSON(string path, onAssetLoadedDelegate onAssetLoaded)
        {
            int version = GetVersion(path);
            string url = string.Format("{0}{1}?v={2}", RESOURCE_HOST, path, version);
            Debug.Log("---hjlog, GetJSON " + url);
            // needAuthorize=false and no request uuid, so resources load before login and never
            // enter the request queue.
            HjRequest.Get(url, OnAfterLoadAssetFinishedWrap(onAssetLoaded), null, false);
        }

        private static OnRequestFinishedDelegate OnAfterLoadAssetFinishedWrap(onAssetLoadedDelegate onAssetLoaded)
        {
            return delegate (HTTPRequest req, HTTPResponse resp)
            {
                switch (req.State)
                {
                    // The request finished without any problem.
                    case HTTPRequestStates.Finished:
                        if (resp.IsSuccess)
                        {
                            JObject json = HjUtil.ParseJson(resp.DataAsText);
                            Debug.Log("OnAfterLoadAssetFinishedWrap json " + json);
                            if (onAssetLoaded != null)
                            {
                                onAssetLoaded(json);
                            }

                        }
                        else
                        { // Status Code 404 Not Found or 500 Internal Server Error
                            // A non-2xx status is not retried, and the callback gets null right
                            // away.
                            Debug.Log("OnAfterLoadAssetFinishedWrap error 1 ");
                            if (onAssetLoaded != null)
                            {
                                onAssetLoaded(null);
                            }
                        }

                        break;
                    // The request finished with an unexpected error. The request's Exception property may contain more info about the error.
                    case HTTPRequestStates.Error:
                    case HTTPRequestStates.Aborted:
                    case HTTPRequestStates.ConnectionTimedOut:
                    case HTTPRequestStates.TimedOut:
                        Debug.LogWarning("Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));
                        // Tag is null on the first failure, so counting starts at 0. The
                        // comparison uses the value before the increment. With NETWORK_RETRY = 3,
                        // failures seen with counts 0, 1 and 2 resend, and the fourth failure
                        // gives up, so there are four attempts in all.
                        int retry = req.Tag == null ? 0 : (int)req.Tag;
                        if (retry++ < HjConst.NETWORK_RETRY)
                        {
                            Debug.Log(string.Format("---hjlog, network retry {0}", retry));
                            req.Tag = retry;
                            // Resends the same request object, so its wrapped callback, including
                            // this retry logic, runs again on the next outcome.
                            req.Send();
                        }
                        else
                        {
                            // Runs only after retries are exhausted, just before the callback
                            // receives null.
                            HjUtil.DoNetwordCheck();
                            if (onAssetLoaded != null)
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
