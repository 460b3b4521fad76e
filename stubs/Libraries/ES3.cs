// Stand-in for Easy Save (ES3): a per-file key/value store under Application.persistentDataPath,
// kept as JSON; SaveRaw / LoadRawString read and write a whole file as text.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class ES3
{
    const string DefaultFile = "SaveFile.es3";
    static readonly object fileLock = new object();

    static string PathOf(string file) { return Path.Combine(Application.persistentDataPath, file ?? DefaultFile); }

    static JObject Read(string file)
    {
        string p = PathOf(file);
        return File.Exists(p) ? JObject.Parse(File.ReadAllText(p)) : new JObject();
    }

    public static void Save<T>(string key, T value) { Save(key, value, DefaultFile); }
    public static void Save<T>(string key, T value, string filePath)
    {
        lock (fileLock)
        {
            JObject all = Read(filePath);
            // Values are written as plain JSON through Json.NET, without the type entries that
            // Easy Save's own format records beside each value.
            all[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            File.WriteAllText(PathOf(filePath), all.ToString(Formatting.Indented));
        }
    }

    public static T Load<T>(string key) { return Load<T>(key, DefaultFile); }
    public static T Load<T>(string key, string filePath)
    {
        lock (fileLock)
        {
            JObject all = Read(filePath);
            if (!all.TryGetValue(key, out JToken token)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
            return token.ToObject<T>();
        }
    }
    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        lock (fileLock)
        {
            JObject all = Read(filePath);
            return all.TryGetValue(key, out JToken token) ? token.ToObject<T>() : defaultValue;
        }
    }

    public static bool KeyExists(string key) { return KeyExists(key, DefaultFile); }
    public static bool KeyExists(string key, string filePath) { lock (fileLock) return Read(filePath).ContainsKey(key); }
    public static bool FileExists(string filePath) { return File.Exists(PathOf(filePath)); }

    public static void DeleteKey(string key, string filePath)
    {
        lock (fileLock)
        {
            JObject all = Read(filePath);
            if (all.Remove(key)) File.WriteAllText(PathOf(filePath), all.ToString(Formatting.Indented));
        }
    }

    public static void SaveRaw(string str, string filePath) { lock (fileLock) File.WriteAllText(PathOf(filePath), str); }
    public static string LoadRawString(string filePath) { lock (fileLock) return File.ReadAllText(PathOf(filePath)); }
}
