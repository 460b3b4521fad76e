// Issue 8: the network check (failed requests, NetworkCheck, app pause/focus) and the retry queue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using com.ootii.Messages;
using Com.Dravotix;
using Dravotix.Example;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Dravotix.Tests
{
    /// <summary>
    /// Tests for the network check and the request retry queue. Requests are pointed at a closed
    /// local port, NetworkCheck's private site is changed by reflection, and
    /// HjRequestQueueManager's private queues are read.
    /// </summary>
    public class NetworkTests : AppTest
    {
        /// <summary>
        /// Nothing listens on this port once the probe stops, so connections to it are refused.
        /// </summary>
        readonly string closed = "http://127.0.0.1:" + ClosedPort();
        /// <summary>
        /// The proxy saved here is restored in Dispose.
        /// </summary>
        readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// This is the number of HTTP requests already in flight when the test starts; Dispose
        /// waits back down to it.
        /// </summary>
        readonly int pending = EngineHost.HttpPending;
        /// <summary>
        /// builds counts scene builds, so a reload shows up as an increase.
        /// </summary>
        int builds;
        static HjGlobal G { get { return HjGlobal.GetInstance(); } }

        public NetworkTests()
        {
            // NetworkCheck checks its own site as it is enabled: that check goes to a closed local port.
            WebRequest.DefaultWebProxy = new WebProxy(closed) { BypassProxyOnLocal = true };
        }

        public override void Dispose()
        {
            // The proxy is restored first, then the test's own replies are drained for up to 3 s,
            // and only then does base.Dispose run.
            WebRequest.DefaultWebProxy = savedProxy;
            RunUntil(() => EngineHost.HttpPending <= pending, 3f); // leave no reply of ours to a later test
            base.Dispose();
        }

        static int ClosedPort()
        {
            // Port 0 lets the system choose a free loopback port, which is read back before the
            // listener stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// "Net": a Canvas and the sound manager; "Blank": the common objects, HjInit too.
        protected override void Build(Scene scene, LoadSceneMode mode)
        {
            builds++;
            if (scene.name == "Blank") Scenes.Common();
            else if (scene.name == "Net")
            {
                // The sound manager is built inactive so that sfxSource is set before it wakes.
                GameObject sound = Scenes.Inactive("GlobalSoundManager"); // a second one (on reload) goes away
                sound.AddComponent<SoundManager>().sfxSource = sound.AddComponent<AudioSource>();
                sound.SetActive(true);
                new GameObject("Canvas", typeof(Canvas));
            }
            else base.Build(scene, mode);
        }

        static NetworkCheck Check(string site)
        {
            var check = GameObject.Find("Canvas").transform.Find("NetworkCheck").GetComponent<NetworkCheck>();
            // "site" is the private URL the check probes; setting it decides whether the next
            // check succeeds.
            typeof(NetworkCheck).GetField("site", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(check, site);
            return check;
        }

        /// The check's request runs on a worker thread (which may wait for the pool): each frame gives it real time.
        static bool RunChecks(Func<bool> condition) { return RunUntil(() => { System.Threading.Thread.Sleep(2); return condition(); }, 120f); }

        /// <summary>
        /// This counts only the direct children of Canvas named NetworkCheck.
        /// </summary>
        static int NetworkChecks() { return GameObject.Find("Canvas").transform.Cast<Transform>().Count(t => t.name == "NetworkCheck"); }

        [Fact]
        public void RequestsFailingFourTimesOpenTheNetworkCheckOnce()
        {
            Load("Net");
            G.currentAccount.accessToken = "token-n";
            // From here on, the app's server base points at the closed port.
            Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", closed);
            // Both start non-null, and a failed request calls back with null, which is what
            // RunUntil waits for.
            JObject subjects = new JObject(), profile = new JObject();
            HjResource.GetSubjects(j => subjects = j);
            Assert.True(RunUntil(() => subjects == null));
            Assert.True(EngineHost.Logged("---hjlog, network retry 3"));
            Assert.False(EngineHost.Logged("---hjlog, network retry 4"));
            // Three retries are logged and no fourth, so four attempts are made, and a single
            // check object is opened.
            Assert.Equal(1, NetworkChecks());

            HjAPI.GetProfileInfo(j => profile = j);
            Assert.True(RunUntil(() => profile == null));
            // A second request that runs out of retries does not add another check.
            Assert.Equal(1, NetworkChecks());

            object loggedIn = null; // a login that never gets through is reported as failed
            // IsSuccess is read from the Hashtable carried by the message.
            MessageDispatcher.AddListener("EVT_ACCOUNT_SAVED", m => loggedIn = ((Hashtable)m.Data)["IsSuccess"]);
            HjAPI.LoginWithCode("code-n");
            // false.Equals is true only for a boxed false, not for the starting null.
            Assert.True(RunUntil(() => false.Equals(loggedIn)));
        }

        [Fact]
        public void TwoFailedChecksGoOfflineAndASuccessReloadsTheScene()
        {
            Load("Net");
            HjUtil.DoNetwordCheck(); // the first check fails
            NetworkCheck check = Check(closed);
            Transform ui = check.transform.Find("ui");
            // Starting the bar at y -120 lets the test see it rise to 0 when going offline.
            ui.localPosition = new Vector3(0, -120, 0); // the bar waits below the screen
            Assert.True(RunChecks(() => EngineHost.Logged("hjlog, no network")));
            // A single failure logs the loss but does not set offline.
            Assert.False(G.offline);

            Assert.True(RunChecks(() => G.offline)); // the second check fails
            Run(0.7f);
            // 0.7 s after the second failure, the bar is in place and the nonetwork sound is set.
            Assert.Equal(0f, ui.localPosition.y, 3);
            Assert.Equal("nonetwork", Component<AudioSource>("GlobalSoundManager").clip.name);

            // Pointing the site at the test server makes the next check succeed.
            Check(Server.BaseUrl + "/");
            int before = builds;
            Assert.True(RunChecks(() => !G.offline));
            // Going back online reloads the scene once within a second.
            Assert.True(RunUntil(() => builds == before + 1, 1f));
        }

        [Fact]
        public void AnOnlineCheckKeepsTheSceneAndASilentSiteKeepsTheFramesRunning()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener accepts connections but never replies, so a request to it hangs.
            silent.Start(); // takes connections, never answers
            Load("Net");
            HjUtil.DoNetwordCheck(); // the first check fails, no bar shown
            Check(Server.BaseUrl + "/");
            int before = builds;
            Assert.True(RunChecks(() => EngineHost.Logged("hjlog, online")));
            Run(1f);
            // An online result while not offline does not reload the scene.
            Assert.Equal(before, builds);

            HjUtil.DoNetwordCheck(); // the next request out of retries checks anew: the bar after two failures
            Assert.True(RunChecks(() => G.offline));
            // The check is pointed at the silent listener once offline.
            Check("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // PauseNetworkCheck then ContinueNetworkCheck starts a new check against the silent
            // site.
            HjUtil.PauseNetworkCheck();
            HjUtil.ContinueNetworkCheck(); // checks again
            Run(1f);
            silent.Stop();
            // Running 1 s of frames takes under 10 s of real time, so the hanging request does not
            // hold up the frames.
            Assert.True(clock.Elapsed.TotalSeconds < 10);
        }

        [Fact]
        public void PauseAndFocusHideAndShowTheCheckAndSendAppPaused()
        {
            Load("Blank");
            HjUtil.DoNetwordCheck();
            // One frame lets the check object appear before Check looks it up.
            EngineHost.Step();
            GameObject check = Check(closed).gameObject;
            var paused = new List<bool>();
            MessageDispatcher.AddListener("APP_PAUSED", m => paused.Add((bool)((Hashtable)m.Data)["paused"]));

            EngineHost.ApplicationPause(true);
            // Pausing deactivates the check, and resuming activates it again.
            Assert.False(check.activeSelf);
            EngineHost.ApplicationPause(false);
            Assert.True(check.activeSelf);
            // The two APP_PAUSED messages carry true and then false, in order.
            Assert.Equal(new[] { true, false }, paused);
        }

        // ---- retry queue

        const string StoreKey = "HjRequestQueueManagerKey";
        static HjRequestQueueManager Manager { get { return HjRequestQueueManager.Instance(); } }
        /// <summary>
        /// Field reads a private instance field of the singleton by reflection.
        /// </summary>
        static object Field(string name) { return typeof(HjRequestQueueManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Manager); }
        /// <summary>
        /// Processing holds requests in flight, keyed by requestUuid.
        /// </summary>
        static Dictionary<string, HjRequestData> Processing { get { return (Dictionary<string, HjRequestData>)Field("dictProcessings"); } }
        /// <summary>
        /// Retry lists the queued uuids from head to tail.
        /// </summary>
        static string[] Retry { get { return ((Queue<HjRequestData>)Field("queueRetry")).Select(d => d.requestUuid).ToArray(); } }

        /// <summary>
        /// The account is saved locally, with an empty purchased object.
        /// </summary>
        static void SignIn() { HjLocal.Save("USER_ACCOUNT", new DataAccount { accessToken = "token-q", purchased = new JObject() }); }

        /// An event sync as the queue keeps it.
        static HjRequestData Sync(string uuid, int secondsAgo)
        {
            // requestTime is set secondsAgo in the past; the tests use 0 for under the 30 s hold
            // and 31 or 60 for past it.
            return new HjRequestData { method = HjRequestData.RequestMethod.POST, url = HjGlobal.kidsApiBase + "/unity_sync/sync",
                json = "{\"resource\":\"DataEvent\",\"data\":[{\"arg1\":\"" + uuid + "\"}]}", requestUuid = uuid, requestTime = DateTime.Now.AddSeconds(-secondsAgo) };
        }

        /// <summary>
        /// A sync counts as received when any body the server got contains its uuid.
        /// </summary>
        bool Received(string uuid) { return Requests("unity_sync/sync").Any(r => r.Body.Contains(uuid)); }

        [Fact]
        public void ATrackedRequestIsHeldInFlightAndDroppedOnSuccess()
        {
            G.currentAccount.accessToken = "token-q";
            bool done = false;
            HjRequest.UpdateCurrentStudyMap(47, (req, resp) => done = true);
            // The request is held in Processing as soon as it is sent, before any reply.
            HjRequestData held = Processing.Values.Single();
            Assert.Contains("update_current_study_map_id", held.url);
            Assert.True(RunUntil(() => done));
            Assert.False(Processing.ContainsKey(held.requestUuid));
            // Success removes it from Processing without adding it to the retry queue.
            Assert.DoesNotContain(held.requestUuid, Retry);
            Assert.Single(Requests("update_current_study_map_id"));
        }

        [Fact]
        public void AFailedTrackedRequestIsQueuedAndStoredByHjInit()
        {
            SignIn();
            Load("Blank");
            // The start requests are answered before the server is pointed at the closed port.
            Run(1f); // the start requests are answered
            Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", closed);
            bool done = false;
            HjRequest.VerifyIapReceipt("receipt-9", (req, resp) => done = true);
            // The callback still runs after the receipt request fails.
            Assert.True(RunUntil(() => done));
            // Within 1 s, the local store holds the queue with the receipt request in it.
            Assert.True(RunUntil(() => HjLocal.Get<HjRequestData[]>(StoreKey)?.Any(d => d.json.Contains("receipt-9")) == true, 1f));
            Assert.True(EngineHost.Logged("---hjlog event subscribe_success"));
        }

        [Fact]
        public void TheStoredQueueIsRestoredAtStartAndResent()
        {
            SignIn();
            // The queue is stored as a JSON string holding one 60 s old sync.
            HjLocal.Save(StoreKey, JsonConvert.SerializeObject(new[] { Sync("stored-1", 60) }));
            Load("Blank");
            // the retry thread resends it: allow it real time
            bool received = false;
            // This allows up to 400 frames, each followed by a 5 ms sleep.
            for (int i = 0; i < 400 && !received; i++) { EngineHost.Step(); System.Threading.Thread.Sleep(5); received = Received("stored-1"); }
            Assert.True(received);
        }

        [Fact]
        public void TheRetryPassHoldsRequestsFor30SecondsAndKeepsFailedOnes()
        {
            SignIn();
            // The three entries are 0, 31 and 31 seconds old.
            HjInit.requestDataList = new[] { Sync("fresh", 0), Sync("old-ok", 31), Sync("old-down", 31) };
            Manager.Init();
            Manager.DoRetry(); // under 30 s: back to the tail
            Assert.Equal(new[] { "old-ok", "old-down", "fresh" }, Retry);
            Manager.DoRetry();
            // The second pass sends old-ok and takes it out of the queue.
            Assert.Equal(new[] { "old-down", "fresh" }, Retry);
            Assert.True(RunUntil(() => Received("old-ok")));

            Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", closed);
            Manager.DoRetry();
            // old-down is taken out while its request is in flight.
            Assert.DoesNotContain("old-down", Retry);
            Assert.True(RunUntil(() => Retry.Contains("old-down")));
            Run(0.5f);
            // After failing, old-down is queued once, behind fresh.
            Assert.Equal(new[] { "fresh", "old-down" }, Retry); // queued once, with its first time
            // The requeued entry keeps its first requestTime, so it is still over 30 s old.
            Assert.True(((Queue<HjRequestData>)Field("queueRetry")).Last().requestTime < DateTime.Now.AddSeconds(-30));
            // fresh is never sent while it is under 30 s old.
            Assert.False(Received("fresh"));

            Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", Server.BaseUrl);
            // The first pass rotates fresh to the tail, and the second sends old-down.
            Manager.DoRetry();
            Manager.DoRetry();
            Assert.True(RunUntil(() => Received("old-down")));
            Run(0.5f);
            Assert.Equal(new[] { "fresh" }, Retry);
            // Only fresh stays in the queue, and old-down was received exactly once.
            Assert.Single(Requests("unity_sync/sync"), r => r.Body.Contains("old-down"));
        }

        [Fact]
        public void NothingIsTakenFromTheQueueWhileOffline()
        {
            SignIn();
            HjInit.requestDataList = new[] { Sync("old-1", 60) };
            Manager.Init();
            G.offline = true;
            // While offline, a pass leaves the queue as it was and schedules no local save.
            Manager.DoRetry();
            Assert.Equal(new[] { "old-1" }, Retry);
            Assert.True(HjInit.SaveLocalOnMainThread.IsEmpty);
            Run(0.5f);
            Assert.False(Received("old-1"));

            G.offline = false;
            Manager.DoRetry();
            // Once back online, the next pass sends it.
            Assert.True(RunUntil(() => Received("old-1")));
        }
    }
}
