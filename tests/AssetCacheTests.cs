// Issue 8: the asset cache (HjAssetVersionManager) against the server's asset_versions table.
using System.Collections.Generic;
using System.Linq;
using Com.Dravotix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dravotix.Tests
{
    public class AssetCacheTests : AppTest
    {
        const string StoreKey = "HjAssetVersionManagerKey";
        const string Table = "assetVersionIdentifier";
        static HjAssetVersionManager Cache { get { return HjAssetVersionManager.Instance(); } }

        public AssetCacheTests()
        {
            HjGlobal.GetInstance().currentAccount.accessToken = "token-a"; // downloads are signed requests
        }

        static Dictionary<string, JObject> Stored() { return HjLocal.Get<Dictionary<string, JObject>>(StoreKey); }

        static void Store(params (string key, int version)[] assets)
        {
            // Each asset gets data {"cached": key}, so a test can tell data restored from the
            // store apart from data downloaded from the server; Init then rebuilds the in-memory
            // cache from what was saved.
            var cache = assets.ToDictionary(a => a.key, a => new JObject { ["data"] = new JObject { ["cached"] = a.key }, ["version"] = a.version });
            HjLocal.Save(StoreKey, JsonConvert.SerializeObject(cache));
            Cache.Init();
        }

        void Sync()
        {
            Cache.Sync();
            // The table key showing up in assetVersions marks that the table has arrived from the
            // server.
            Assert.True(RunUntil(() => Cache.assetVersions.ContainsKey(Table)));
        }

        [Fact]
        public void InitRestoresTheStoredCacheAndLoadHandsItOverAtOnce()
        {
            Store(("subjects", 3));
            JObject got = null;
            // A cached asset is returned at once and its callback runs before Load returns, so got
            // is already set on the next line.
            Assert.NotNull(Cache.Load("subjects", j => got = j));
            Assert.Equal("subjects", (string)got["cached"]);
            Run(0.5f);
            lock (Server.Received) Assert.Empty(Server.Received);
        }

        [Fact]
        public void SyncStoresTheTableAndDownloadsNewerVersionsAgain()
        {
            Store(("subjects", 1), ("award_rules", 1));
            Sync();
            // subjects was stored at version 1 and is downloaded again until its version reads 3,
            // while award_rules keeps its cached data and is never requested.
            Assert.True(RunUntil(() => (int)Cache.assetVersions["subjects"]["version"] == 3));
            Assert.NotNull(Cache.assetVersions["subjects"]["data"]["categories"]);
            Assert.Equal("award_rules", (string)Cache.assetVersions["award_rules"]["data"]["cached"]);
            Assert.Empty(Requests("award_rules"));

            Dictionary<string, JObject> stored = Stored();
            Assert.Equal(2, (int)stored[Table]["free_scenes"]["current_version"]);
            Assert.Equal(3, (int)stored["subjects"]["version"]);
        }

        [Fact]
        public void LoadDownloadsAnUncachedAssetFromTheTableUrlAndCachesIt()
        {
            Sync();
            JObject got = null;
            // An uncached asset gives null here; the callback runs only after the download, with
            // the data its table URL points to.
            Assert.Null(Cache.Load("free_scenes", j => got = j));
            Assert.True(RunUntil(() => got != null));
            Assert.Contains("sm46-d1-l1", got["scenes"].Values<string>());
            Assert.Equal(2, (int)Stored()["free_scenes"]["version"]);

            JObject again = null;
            Cache.Load("free_scenes", j => again = j);
            Assert.Equal(got, again);
            // The second Load is served from the cache, so free_scenes.json is requested only
            // once.
            Assert.Single(Requests("free_scenes.json"));
        }

        [Fact]
        public void PreloadAssetCachesFromTheGivenUrlOrTheTable()
        {
            // With no table yet, the asset is cached from the given URL and stored at version 0,
            // as asserted below.
            Cache.PreloadAsset("books_math", "https://resources.example/api/v3/books/books_math.json"); // before any table
            Assert.True(RunUntil(() => Cache.assetVersions.ContainsKey("books_math")));
            Sync();
            Cache.PreloadAsset("award_rules");
            Assert.True(RunUntil(() => Cache.assetVersions.ContainsKey("award_rules")));
            Dictionary<string, JObject> stored = Stored();
            Assert.Equal(0, (int)stored["books_math"]["version"]);
            Assert.Equal(1, (int)stored["award_rules"]["version"]);
            Assert.NotNull(stored["award_rules"]["data"]["scene_done"]);
        }

        [Fact]
        public void WithNoKnownUrlLoadReportsNullAndSendsNothing()
        {
            Store(("subjects", 1)); // cached, but no table stored yet
            Assert.Null(Cache.Load("subjects"));
            bool called = false;
            // got starts non-null, so the assert below shows that the callback ran and passed
            // null.
            JObject got = new JObject();
            Cache.DoLoad("unknown", null, j => { called = true; got = j; });
            Assert.True(called);
            Assert.Null(got);
            Run(0.5f);
            lock (Server.Received) Assert.Empty(Server.Received);
        }
    }
}
