/*
 * Static front for loading and saving data. Progress and profile calls go to HjLocal first and
 * then to HjAPI, while model reads and writes go to HjRequest. GetStats copies achievement counts
 * into the shared HjGlobal stats dictionary and broadcasts a refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using UnityEngine;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.ootii.Messages;

namespace Com.Dravotix
{
    public class HjSync
    {
        /// <summary>
        /// Resetting zeroes the day and level indices on the shared progress object before the
        /// local load and then the server load run.
        /// </summary>
        public static void LoadStudyMapProgress(bool shouldReset = false) {
            if (shouldReset) {
                DataStudyMap studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
                studyMapProgress.dayIdx = 0;
                studyMapProgress.levelIdx = 0;
            }
            HjLocal.LoadStudyMapProgress();
            HjAPI.LoadStudyMapProgress();
        }

        public static void SaveStudyMapProgress() {
            HjLocal.SaveStudyMapProgress();
            HjAPI.SaveStudyMapProgress();
        }

        public static void LoadCurrentProfile() {
            HjLocal.LoadCurrentProfile();
            HjAPI.LoadCurrentProfile();
        }

        /// <summary>
        /// Parses the body and calls back only for status 200 or 304. A null response or any other
        /// status is logged, and the callback never runs.
        /// </summary>
        public static void GetJson(string model, int id, Action<JObject> callback = null) {
            HjRequest.GetModel(model, id, (req, resp) => {
                if (resp != null) {
                    if (resp.StatusCode == 200 || resp.StatusCode == 304) { 
                        JObject json = HjUtil.ParseJson(resp.DataAsText);
                        if (callback != null) {
                            callback(json);
                        }
                    } else {
                        Debug.Log(resp);
                    }
                } else {
                    Debug.Log(resp);
                }
            });
        }

        public static void Get(string model, int id, BestHTTP.OnRequestFinishedDelegate onRequestFinished) {
            HjRequest.GetModel(model, id, onRequestFinished);
        } 

        public static void Save(DataModel model) {
            HjRequest.SaveModel(model, null);
        }

        public static void Save(DataModel model, BestHTTP.OnRequestFinishedDelegate onRequestFinished) {
            HjRequest.SaveModel(model, onRequestFinished);
        }

        /// <summary>
        /// Fills days, books and practices in the shared stats dictionary from the Achievement
        /// model with id 0, then calls back with that same dictionary and sends EVT_STATS_REFRESH.
        /// Nothing happens when the request fails, because GetJson skips the callback.
        /// </summary>
        public static void GetStats(Action<Dictionary<string, int>> callback = null) {
            Dictionary<string, int> stats = HjGlobal.GetInstance().stats;
            GetJson("Achievement", 0, (resJson) => { // Achievement
                JObject data = (JObject)resJson["data"];
                stats["days"] = (int)data["days"];
                stats["books"] = (int)data["books"];
                stats["practices"] = (int)data["practices"];
                Debug.Log("---Stats: " + data);
                if (callback != null) {
                    callback(stats);
                }
                MessageDispatcher.SendMessage("EVT_STATS_REFRESH", 1f);
            });
        }
    }
}
