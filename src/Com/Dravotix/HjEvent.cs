/*
 * Builds DataEvent records for user actions and saves them through HjSync. A finished scene is
 * saved only when logged in and, once the server accepts it, triggers a profile refresh. Study-map
 * progress is saved only when an access token exists; check-ins and interactions are saved
 * unconditionally. A check-in also keeps a local daily streak in HjLocal and matches it against
 * the check_in award rules.
 */
using System;
using System.Text;

using UnityEngine;

using Newtonsoft.Json.Linq;

using com.ootii.Messages;

namespace Com.Dravotix
{
    public class HjEvent
    {
        public static void SceneDone(string scene_uuid) {
            Debug.Log("--- HjEvent: SceneDone " + scene_uuid);

            DataEvent evt = DataEvent.DefaultEvent();
            
            evt.kind = DataEvent.Kind.SceneDone;
            evt.arg1 = scene_uuid;

            if (HjUtil.isLogged()) {
                HjSync.Save(evt, OnSyncedSceneDone);
            }
        }

        public static void StudyMap(string name, int day, int levelInDay) {
            Debug.Log("---HjEvent: StudyMap " + day + " " + levelInDay);

            DataEvent evt = DataEvent.DefaultEvent();

            evt.name = name;
            
            evt.kind = DataEvent.Kind.StudyMap;
            // Day and level are stored as decimal strings, and arg3 records the product of the
            // current study map.
            evt.arg1 = "" + day;
            evt.arg2 = "" + levelInDay;
            evt.arg3 = HjGlobal.GetInstance().studyMapProgress.productIdentifier;

            if (HjGlobal.GetInstance().currentAccount.accessToken != null) {
                HjSync.Save(evt);
            }
        }

        /// <summary>
        /// The event is sent before the streak is updated. Calling this twice in one day sends two
        /// events, while the streak counts only once.
        /// </summary>
        public static void CheckIn() {
            Debug.Log("---HjEvent: CheckIn");
            DataEvent evt = DataEvent.DefaultEvent();

            evt.kind = DataEvent.Kind.CheckIn;
            HjSync.Save(evt);

            CheckInAwardCheck();
        }

        public static void Interaction(string name) {
            Debug.Log("---HjEvent: Interaction " + name);
            DataEvent evt = DataEvent.DefaultEvent();

            evt.kind = DataEvent.Kind.Interaction;
            evt.arg1 = name;
            
            HjSync.Save(evt);
        }

        /// <summary>
        /// Refreshes the profile after any successful response unless its success field is the
        /// boolean false, which ToString renders as "False". A missing success field also triggers
        /// the refresh.
        /// </summary>
        static void OnSyncedSceneDone(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp) {
            BestHTTP.HTTPRequestStates state = req.State;
            if (state == BestHTTP.HTTPRequestStates.Finished) {
                if (resp.IsSuccess) {
                    JObject respJson = HjUtil.ParseJson(resp.DataAsText);
                    Debug.Log("OnSyncedSceneDone json: " + respJson);
                    var success = respJson["success"];
                    if (success == null || success.ToString() != "False") {
                        HjRequest.GetProfileInfo(null);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the check-in streak in HjLocal: the last check-in date as yyyy-MM-dd and the count
        /// of consecutive days. Matching award rules are only logged; nothing is granted here.
        /// </summary>
        static void CheckInAwardCheck() {
            string TODAY_CHECKIN_COUNT = "hj_checkin_count";
            string LAST_CHECKIN = "hj_checkin_last";

            string lastDateCheckIn = HjLocal.GetString(LAST_CHECKIN, "");
            string today = DateTime.Now.ToString("yyyy-MM-dd");

            bool todayCheckedIn = false;
            int checkInCount = 0;

            // The very first check-in starts the streak at 1 and stores it, as a check-in after a
            // break does.
            if (string.IsNullOrEmpty(lastDateCheckIn)) {
                // 首次签到
                HjLocal.Save(LAST_CHECKIN, today);   
                checkInCount = 1;
                HjLocal.Save(TODAY_CHECKIN_COUNT, checkInCount);
            } else if (lastDateCheckIn == today) {
                // 当前已经签到过了
                todayCheckedIn = true;
            } else {
                // 更新签到
                HjLocal.Save(LAST_CHECKIN, today);
                // Example: a stored count of 4 with the last check-in yesterday gives a one-day
                // difference, so the count becomes 5; a two-day gap resets it to 1. Both dates are
                // parsed from yyyy-MM-dd, so the time of day never affects the difference.
                checkInCount = HjLocal.GetInt(TODAY_CHECKIN_COUNT, 0);
                DateTime dtToday = DateTime.Parse(today);
                DateTime dtLast = DateTime.Parse(lastDateCheckIn);
                if ((dtToday - dtLast).TotalDays == 1) {
                    // 签到日期是连续的
                    checkInCount += 1;
                    HjLocal.Save(TODAY_CHECKIN_COUNT, checkInCount);
                } else {
                    // 断档了
                    checkInCount = 1;
                    HjLocal.Save(TODAY_CHECKIN_COUNT, checkInCount);
                }
            }

            // A second check-in on the same day skips rule matching, so the streak and the rules
            // act once per day.
            if (!todayCheckedIn) {
                JArray rules = HjUtil.LoadAwardRules("check_in");
                Debug.Log("---匹配 CheckIn 规则");
                Debug.Log(rules);

                if (rules != null) {
                    for (int i = 0; i < rules.Count; i++) {
                        string a1 = (string)rules[i]["a1"];
                        int a2 = (int)rules[i]["a2"];
                        JArray prize = (JArray)rules[i]["prize"];

                        // 每日签到
                        if (a2 == 1) {
                            Debug.Log("--- 每日签到奖励");
                            Debug.Log(prize);
                            continue;
                        }

                        // 连续签到次数的情况
                        if (a2 == checkInCount) {
                            Debug.Log($"--- 连续签到 {checkInCount} 天奖励");
                            Debug.Log(prize);
                        }
                    }
                }
            }
        }
    }
}
