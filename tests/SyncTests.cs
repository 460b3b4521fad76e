// Issue 5: progress sync, events, the check-in streak and stats (the app's sync code, the store and
// the server stand-in; frames run so the replies arrive).
using System;
using System.Linq;
using com.ootii.Messages;
using Com.Dravotix;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Kind = Com.Dravotix.DataEvent.Kind;

namespace Dravotix.Tests;

public class SyncTests : AppTest
{
    static HjGlobal G => HjGlobal.GetInstance();

    /// <summary>
    /// Signs in by setting the account and the profile in memory, with no login request: profile
    /// p-a, on map 46.
    /// </summary>
    static void SignIn()
    {
        G.currentAccount = new DataAccount { accessToken = "token-s", purchased = new JObject() };
        G.currentProfile = new DataProfile { uuid = "p-a", current_study_map_id = 46 };
    }

    static void Wait(Func<bool> condition) => Assert.True(RunUntil(condition));
    static int[] Of(DataStudyMap p) => new[] { p.dayIdx, p.levelIdx };
    static int[] Stored(string map) => Of(HjLocal.LoadStudyMapProgress(map));
    static string Args(JObject e) => e["name"] + " " + e["arg1"] + " " + e["arg2"];

    JObject[] Events(Kind kind)
    {
        // Collects the data arrays of every DataEvent sync request into one list, keeping only the
        // events of the given kind.
        return Requests("unity_sync/sync").Select(r => JObject.Parse(r.Body)).Where(b => (string)b["resource"] == "DataEvent")
            .SelectMany(b => b["data"]).Cast<JObject>().Where(e => (int)e["kind"] == (int)kind).ToArray();
    }

    [Fact]
    public void ProgressIsStoredPerProfileAndMapSentAsAnEventAndSwitchedWithTheMap()
    {
        SignIn();
        HjLocal.LoadStudyMapProgress();
        Assert.Equal("studymap_46", G.studyMapProgress.productIdentifier);
        G.studyMapProgress.dayIdx = 1;
        G.studyMapProgress.levelIdx = 2;
        HjSync.SaveStudyMapProgress();
        Assert.Equal(new[] { 1, 2 }, Stored("studymap_46"));
        Assert.Equal(new[] { 0, 0 }, Stored("studymap_47"));
        G.currentProfile.uuid = "p-b";
        // Progress is stored per profile, so under profile p-b the same map reads as 0, 0.
        Assert.Equal(new[] { 0, 0 }, Stored("studymap_46"));
        Wait(() => Events(Kind.StudyMap).Length == 1);
        Assert.Equal("studymap_46 1 2", Args(Events(Kind.StudyMap)[0]));

        // SetCurrentStudyMap switches the map and reloads its progress (stored, then asked of the server).
        HjLocal.SaveStudyMapProgress("studymap_47", 1, 1);
        G.SetCurrentStudyMap(47);
        Assert.Equal("47 studymap_47 1 1", G.currentProfile.current_study_map_id + " " + G.studyMapProgress.productIdentifier + " " + string.Join(" ", Of(G.studyMapProgress)));
        Wait(() => Requests("unity_sync/item").Any(r => r.Query.Contains("resource=StudyStatus")));
    }

    [Fact]
    public void ServerProgressIsTakenWhenAheadAndLocalProgressUploadedWhenBehind()
    {
        SignIn();
        // Server side: 46 at (2,0), 47 at (1,1), 51 at (0,1). Local side: 46 at (1,2), 47 at
        // (1,0), 51 at (1,0).
        HjEvent.StudyMap("studymap_46", 2, 0);
        HjEvent.StudyMap("studymap_47", 1, 1);
        HjEvent.StudyMap("studymap_51", 0, 1);
        Wait(() => Events(Kind.StudyMap).Length == 3);
        HjLocal.SaveStudyMapProgress("studymap_46", 1, 2);
        HjLocal.SaveStudyMapProgress("studymap_47", 1, 0);
        HjLocal.SaveStudyMapProgress("studymap_51", 1, 0);

        HjSync.LoadStudyMapProgress();
        // Straight after the call, the current map still holds the local (1,2); the server's
        // values replace it only after the reply.
        Assert.Equal(new[] { 1, 2 }, Of(G.studyMapProgress));
        Wait(() => Events(Kind.StudyMap).Length == 4);
        // Ahead by a day (the current map: taken too), ahead by a level, behind (uploaded).
        Assert.Equal(new[] { 2, 0, 2, 0, 1, 1, 1, 0 }, Of(G.studyMapProgress).Concat(Stored("studymap_46")).Concat(Stored("studymap_47")).Concat(Stored("studymap_51")));
        // Only map 51 was behind on the server, so its local (1,0) is the single new event.
        Assert.Equal("studymap_51 1 0", Args(Events(Kind.StudyMap)[3]));
    }

    [Fact]
    public void EventsGoOutOnlyWhenSignedInAndAnAcceptedSceneDoneReloadsTheProfile()
    {
        Action send = () =>
        {
            HjEvent.SceneDone("sm46-d1-l1");
            HjEvent.StudyMap("studymap_46", 0, 1);
            HjEvent.Interaction("open_bag");
        };
        send();
        Run(0.5f);
        // When nobody is signed in, nothing is sent, even after half a second.
        Assert.Empty(Requests("unity_sync/sync"));
        SignIn();
        send();
        // Each event gives one sync request. Only the scene-done event also reloads the profile.
        Wait(() => Requests("profile/info").Length == 1 && Requests("unity_sync/sync").Length == 3);
        Assert.Equal("sm46-d1-l1", (string)Events(Kind.SceneDone).Single()["arg1"]);
        Assert.Equal("studymap_46 0 1", Args(Events(Kind.StudyMap).Single()));
        Assert.Equal("open_bag", (string)Events(Kind.Interaction).Single()["arg1"]);
    }

    [Fact]
    public void CheckInStreakStartsAtOneIsKeptTheSameDayGrowsNextDayAndRestartsAfterAGap()
    {
        SignIn();
        HjUtil.InitLoadAwardRule();
        // Gives the date a number of days ago in yyyy-MM-dd form, the same format as the stored
        // last check-in.
        Func<int, string> day = ago => DateTime.Now.AddDays(-ago).ToString("yyyy-MM-dd");
        HjEvent.CheckIn();
        // A second check-in on the same day leaves the count at 1, and the CheckIn rule is matched
        // only once.
        HjEvent.CheckIn();
        Assert.Equal(1, HjLocal.GetInt("hj_checkin_count"));
        Assert.Single(EngineHost.Log, l => l.Contains("匹配 CheckIn 规则"));
        for (int i = 0; i < 2; i++)
        {
            // Setting the last check-in to yesterday before each call makes every call count as
            // the next day, so the count rises to 2 and then 3.
            HjLocal.Save("hj_checkin_last", day(1));
            HjEvent.CheckIn();
        }
        // The third day in a row (counting the first check-in) matches the 3-day rule.
        Assert.Equal(3, HjLocal.GetInt("hj_checkin_count"));
        Assert.Single(EngineHost.Log, l => l.Contains("连续签到 3 天奖励"));
        // A last check-in three days ago breaks the streak, so the count goes back to 1 and today
        // is stored.
        HjLocal.Save("hj_checkin_last", day(3));
        HjEvent.CheckIn();
        Assert.Equal(1, HjLocal.GetInt("hj_checkin_count"));
        Assert.Equal(day(0), HjLocal.GetString("hj_checkin_last"));
        // Five events, because each of the five calls sends one, the same-day repeat included.
        Wait(() => Events(Kind.CheckIn).Length == 5);
    }

    [Fact]
    public void StatsAndProfileCountsComeFromTheSyncedLessonsAndCoins()
    {
        SignIn();
        HjEvent.SceneDone("sm46-d1-l1");
        HjEvent.SceneDone("bk-en-101");
        // Each scene-done reloads the profile, so two profile requests are expected.
        Wait(() => Requests("profile/info").Length == 2);
        Run(0.5f);
        HjAPI.AddBeikes(5);
        Wait(() => G.currentProfile.beikes_count == 5);

        int refreshes = 0;
        MessageDispatcher.AddListener("EVT_STATS_REFRESH", m => refreshes++);
        HjUtil.InitServerData();
        // InitServerData fills the stats and then sends one refresh message.
        Wait(() => refreshes == 1);
        Assert.Equal(new[] { 1, 2, 2 }, new[] { G.stats["days"], G.stats["books"], G.stats["practices"] });
        HjUtil.UpdateLocalStats("books", 1);
        // UpdateLocalStats adds 1 to books, taking it from 2 to 3, and sends a second refresh.
        Assert.Equal(new[] { 3, 2 }, new[] { G.stats["books"], refreshes });

        G.currentProfile.beikes_count = 0;
        HjRequest.GetProfileInfo();
        // Zeroing the count locally shows that GetProfileInfo brings back the server's 5 and saves
        // the profile under USER_CURRENT_PROFILE.
        Wait(() => G.currentProfile.beikes_count == 5);
        DataProfile p = HjLocal.Get<DataProfile>("USER_CURRENT_PROFILE");
        Assert.Equal(new[] { 1, 1, 2, 2, 5 }, new[] { p.days_count, p.courses_count, p.practises_count, p.books_count, p.beikes_count });
    }
}
