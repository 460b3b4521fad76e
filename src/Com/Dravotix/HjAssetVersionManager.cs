/*
 * Caches server JSON assets on the device and keeps them current. One dictionary holds each asset
 * as {data, version} under its key, plus a reserved entry holding the server's version table,
 * whose per-key objects give url and current_version. Sync fetches that table, stores it, and
 * refetches each cached asset whose table version is higher. Load and PreloadAsset answer from the
 * cache or fetch from the table's url. Every write saves the whole dictionary through HjLocal, and
 * Init restores it, so Instance().Init() should run before any load that depends on the stored
 * cache.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Runtime.InteropServices.ComTypes;

namespace Com.Dravotix
{
    public class HjAssetVersionManager
    {
        private static HjAssetVersionManager _instance = null;
        private static readonly object _syslock = new object();

        public delegate void OnAssetLoadedDelegate(JObject json);

        /// <summary>
        /// Maps each asset key to its cached {data, version} JSON. The reserved key
        /// assetVersionIdentifier holds the server version table instead.
        /// </summary>
        public Dictionary<string, JObject> assetVersions;

        /// <summary>
        /// Double-checked lock: only the first caller creates the instance and its empty
        /// dictionary, and later calls return it without locking.
        /// </summary>
        public static HjAssetVersionManager Instance() {
            if (_instance == null) {
                lock (_syslock) {
                    if (_instance == null) {
                        _instance = new HjAssetVersionManager();
                        _instance.assetVersions = new Dictionary<string, JObject>();
                        return _instance;
                    } else {
                        return _instance;
                    }
                }
            } else {
                return _instance;
            }
        }

        private const string persistentKey = "HjAssetVersionManagerKey";

        /// <summary>
        /// Writes the entire dictionary, version table included, as one JSON string under
        /// persistentKey; it is called after every change.
        /// </summary>
        public void Persistent() {
            string json = JsonConvert.SerializeObject(assetVersions);
            Debug.Log($"[AssetVersionManager] 持久化 json {json}");
            HjLocal.Save(persistentKey, json);
        }

        /// <summary>
        /// Fetches the asset with no callback. A cached copy is still refetched whenever a url is
        /// given or the table lists the key.
        /// </summary>
        public void PreloadAsset(string key, string url = null) {
            Debug.Log($"[AssetVersionManager] 预加载资源 {key} url: {url}");
            DoLoad(key, url);
        }

        /// <summary>
        /// Replaces the in-memory dictionary with the stored one if one exists; otherwise the
        /// current, possibly empty, dictionary is kept. Returns this so calls can chain.
        /// </summary>
        public HjAssetVersionManager Init() {
            var persistedAssetVersions = HjLocal.Get<Dictionary<string, JObject>>(persistentKey);
            Debug.Log($"[AssetVersionManager] 从持久化初始化 persistedAssetVersions {persistedAssetVersions}");
            if (persistedAssetVersions != null) {
                assetVersions = persistedAssetVersions;
                string json = JsonConvert.SerializeObject(assetVersions);
                Debug.Log($"[AssetVersionManager] 从持久化初始化 json {json}");
            }
            return this; // 方法链调用
        }

        /// <summary>
        /// Returns the cached wrapper only when it exists and a callback is given, after passing
        /// the callback its data part. Otherwise the url comes from the version table, the asset is
        /// fetched, and null is returned; the result arrives in the callback.
        /// </summary>
        public JObject Load(string key, OnAssetLoadedDelegate onAssetLoaded = null) {
            JObject val = null;
            assetVersions.TryGetValue(key, out val);
            Debug.Log("call load" + " val " + val);
            if (val != null) {
                Debug.Log("call load" + " val 2 " + val);
                if (onAssetLoaded != null) {
                    onAssetLoaded((JObject)val["data"]);
                    return val;
                }
            }

            string url = UrlForIdentifier(key);
            Debug.Log("call load" + " url " + url);
            // No table entry means a waiting callback gets null at once. With no callback, DoLoad
            // still runs and stops at its own lookup.
            if (url == null && onAssetLoaded != null) {
                onAssetLoaded(null);
                return null;
            }
            
            DoLoad(key, url, onAssetLoaded);
            return null;
        }

        /// <summary>
        /// Unlike Load, a cached copy does not stop the fetch. The callback gets the cached data
        /// first, then again with the fetched data, or null, when the request ends.
        /// </summary>
        public void DoLoad(string key, string url, OnAssetLoadedDelegate onAssetLoaded = null) {
            Debug.Log("call load 2 ");
            JObject val = null;
            assetVersions.TryGetValue(key, out val);
            Debug.Log("call load" + " val " + val);
            if (val != null) {
                Debug.Log("call load" + " val 2 " + val);
                if (onAssetLoaded != null) {
                    onAssetLoaded((JObject)val["data"]);
                }
            }

            // A null url is looked up in the server version table; with none found nothing is sent.
            if (url == null) {
                url = UrlForIdentifier(key);
                Debug.Log("call load" + " url " + url);
                if (url == null) {
                    if (onAssetLoaded != null) {
                        onAssetLoaded(null);
                    }
                    return;
                }
            }

            Debug.Log("call load" + " url 2 " + url);
            HjRequest.Get(url, onRequestFinished: OnAfterLoadAssetFinishedWrap(onAssetLoaded, key));
        }

        /// <summary>
        /// Starts the version-table refresh; OnAfterSyncFinished then stores the table and runs
        /// CheckUpdateAssets.
        /// </summary>
        public void Sync() {
            HjRequest.AssetVersions(onRequestFinished: OnAfterSyncFinished);
        }

        public void AddAssetVersion(string key, JObject json) {
            assetVersions[key] = json;
            Persistent();
        }

        const string assetVersionIdentifier = "assetVersionIdentifier";
        /// <summary>
        /// Refetches each cached asset whose table current_version is higher than its cached
        /// version. Example: the table says 3 and the cache holds 2, so the asset is fetched from
        /// the table url and stored with version 3. Keys absent from the table are skipped, and
        /// assets that were never cached are not fetched here.
        /// </summary>
        void CheckUpdateAssets() {
            if (!assetVersions.ContainsKey(assetVersionIdentifier)) {
                return;
            }
            JObject versions = assetVersions[assetVersionIdentifier]; // 从服务器获取到的最新的版本号信息
            Debug.Log($"[AssetVersionManager] CheckUpdateAssets versions {versions}");
            if (versions == null) {
                return;
            }
            Debug.Log($"[AssetVersionManager] CheckUpdateAssets assetVersions {assetVersions}");
            foreach (var kv in assetVersions) {
                string identifier = kv.Key;
                Debug.Log($"go into foreach {kv}");
                // The table is itself stored in the dictionary and must not be compared as an
                // asset.
                if (identifier == assetVersionIdentifier) {
                    continue;
                }
                var assetVersion = versions[identifier];
                Debug.Log($"[AssetVersionManager] CheckUpdateAssets assetVersion={assetVersion}");
                if (assetVersion == null) {
                    continue;
                }
                var url = assetVersion["url"].ToString();
                var localAssetVersion = kv.Value; // {"data":{"version":1,"rule_id":0,"content":"data base64"},"version":2}
                int serverVersion = VersionForIdentifier(identifier);
                int cachedVersion = (int)localAssetVersion["version"];
                if (serverVersion > cachedVersion) {
                    DoLoad(identifier, url);
                }
            }
            Debug.Log("end CheckUpdateAssets");
        }
        /// <summary>
        /// Returns null unless the server table is stored and lists the key, cached or not.
        /// </summary>
        public string UrlForIdentifier(string identifier) {
            if (!assetVersions.ContainsKey(assetVersionIdentifier)) {
                return null;
            }
            JObject versions = assetVersions[assetVersionIdentifier];
            if (versions == null) {
                return null;
            }
            var assetVersion = versions[identifier];
            if (assetVersion == null) {
                return null;
            }
            JObject value = (JObject)assetVersion;
            Debug.Log($"UrlForIdentifier assetVersionJson {value}" +
                $" url {value["url"]}");
            return (string)value["url"];
        }

        /// <summary>
        /// Returns 0 when the table or the key's entry is missing, so an asset stored at that point
        /// is cached with version 0.
        /// </summary>
        public int VersionForIdentifier(string identifier) {
            JObject versions = null;
            assetVersions.TryGetValue(assetVersionIdentifier, out versions);
            if (versions == null) {
                return 0;
            }
            var assetVersion = versions[identifier];
            if (assetVersion == null) {
                return 0;
            }
            return (int)((JObject)assetVersion)["current_version"];
        }

        /// <summary>
        /// Acts only on Finished with a success status; any failure leaves the stored table and
        /// cache unchanged. The table is stored before CheckUpdateAssets runs, because that method
        /// reads it.
        /// </summary>
        void OnAfterSyncFinished(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp) {
            HjAssetVersionManager manager = HjAssetVersionManager.Instance();
            BestHTTP.HTTPRequestStates state = req.State;
            switch (state) {
                case BestHTTP.HTTPRequestStates.Finished:
                    if (resp.IsSuccess) {
                        JObject respJson = HjUtil.ParseJson(resp.DataAsText);
                        Debug.Log($"[AssetVersionManager] synced resp.DataAsText {resp.DataAsText}");
                        manager.AddAssetVersion(assetVersionIdentifier, respJson);
                        manager.CheckUpdateAssets();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds a per-request handler that captures key and callback. On success it stores {data,
        /// version}, using the table version read when the response arrives, persists, then calls
        /// back with the data. A failed status, error, abort or timeout calls back with null; other
        /// states do nothing.
        /// </summary>
        BestHTTP.OnRequestFinishedDelegate OnAfterLoadAssetFinishedWrap(OnAssetLoadedDelegate onAssetLoaded, string key) {
            return (req, resp) => {
                BestHTTP.HTTPRequestStates state = req.State;
                switch (state) {
                    case BestHTTP.HTTPRequestStates.Finished:
                        if (resp.IsSuccess) {
                            var json = HjUtil.ParseJson(resp.DataAsText);
                            Debug.Log($"OnAfterLoadAssetFinishedWrap json {json}");
                            var version = VersionForIdentifier(key);
                            JObject wrap = new JObject();
                            wrap["data"] = json;
                            wrap["version"] = version;
                            assetVersions[key] = wrap;
                            Persistent();
                            if (onAssetLoaded != null) {
                                onAssetLoaded(json);
                            }
                        } else {
                            Debug.Log("OnAfterLoadAssetFinishedWrap error 1 ");
                            if (onAssetLoaded != null) {
                                onAssetLoaded(null);
                            }
                        }
                        break;
                    case BestHTTP.HTTPRequestStates.Error:
                    case BestHTTP.HTTPRequestStates.Aborted:
                    case BestHTTP.HTTPRequestStates.ConnectionTimedOut:
                    case BestHTTP.HTTPRequestStates.TimedOut:
                        Debug.Log("OnAfterLoadAssetFinishedWrap error ");
                        if (onAssetLoaded != null) {
                            onAssetLoaded(null);
                        }
                        break;
                    default:
                        break;
                }
            };
        }

        private HjAssetVersionManager() {
        }

    }
}
