// Stand-in for the app's servers (kidsapi/resources/cdn/images/app/api/www .example): the content
// hosts. resources.example serves the JSON files under stubs/data/resources by their URL path;
// cdn.example and images.example answer a tiny PNG for images of scenes, categories and study maps
// named in that data (404 otherwise, and for any path containing "missing"); app.example answers a
// small lesson page for a scene present in the data (404 for an unknown scene); www.example a few
// plain pages. The data is indexed once when the server starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Dravotix.Stubs
{
    internal class StaticContent
    {
        private static readonly string[] AppstoreImages = { "/appstore/month.png", "/appstore/month6.png", "/appstore/year.png" };

        private readonly string _resources;
        private readonly string _kidsapi;
        private readonly HashSet<int> _studyMapIds = new HashSet<int>();
        private readonly HashSet<string> _studyMapCovers = new HashSet<string>();
        private readonly HashSet<string> _categories = new HashSet<string>();
        private readonly HashSet<string> _studyScenes = new HashSet<string>();
        private readonly Dictionary<string, string> _sceneTitles = new Dictionary<string, string>();

        public StaticContent(string dataRoot)
        {
            _resources = Path.GetFullPath(Path.Combine(dataRoot, "resources"));
            _kidsapi = Path.GetFullPath(Path.Combine(dataRoot, "kidsapi"));
            Index();
        }

        public bool StudyMapExists(int id)
        {
            return _studyMapIds.Contains(id);
        }

        public bool IsStudyMapScene(string uuid)
        {
            return _studyScenes.Contains(uuid);
        }

        /// <summary>A file under stubs/data/kidsapi, e.g. "asset_versions.json".</summary>
        public JObject KidsapiFile(string name)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(_kidsapi, name)));
        }

        public StubReply Resource(string path)
        {
            string file = Path.GetFullPath(Path.Combine(_resources, path.TrimStart('/')));
            if (!file.StartsWith(_resources + Path.DirectorySeparatorChar) || !file.EndsWith(".json") || !File.Exists(file))
            {
                return StubReply.NotFound();
            }
            return StubReply.Text(File.ReadAllText(file), "application/json; charset=utf-8");
        }

        /// <summary>
        /// /scenes/UUID/avatar.jpg, /images/categories/ID[_RATIO].EXT, /images/study_maps/ID[_RATIO].EXT
        /// </summary>
        public StubReply CdnImage(string path)
        {
            if (path.Contains("missing"))
            {
                return StubReply.NotFound();
            }
            string[] parts = path.Trim('/').Split('/');
            bool known = false;
            if (parts.Length == 3 && parts[0] == "scenes" && parts[2] == "avatar.jpg")
            {
                known = _sceneTitles.ContainsKey(parts[1]);
            }
            else if (parts.Length == 3 && parts[0] == "images" && parts[1] == "categories")
            {
                known = KnownImageName(parts[2], _categories);
            }
            else if (parts.Length == 3 && parts[0] == "images" && parts[1] == "study_maps")
            {
                known = KnownImageName(parts[2], _studyMapCovers);
            }
            return known ? StubReply.Png() : StubReply.NotFound();
        }

        public StubReply AppstoreImage(string path)
        {
            return AppstoreImages.Contains(path) ? StubReply.Png() : StubReply.NotFound();
        }

        /// <summary>
        /// /api/v1/scenes/UUID/ACTION.html: a page whose links are the uniwebview:// messages the
        /// app's web views listen for (a host or test plays the page by handing one of them over).
        /// </summary>
        public StubReply LessonPage(string path)
        {
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length != 5 || parts[0] != "api" || parts[1] != "v1" || parts[2] != "scenes" || !parts[4].EndsWith(".html"))
            {
                return StubReply.NotFound();
            }
            string uuid = parts[3];
            if (!_sceneTitles.TryGetValue(uuid, out string title))
            {
                return StubReply.Html(Page("找不到课程", "<p>没有这个课程: " + WebUtility.HtmlEncode(uuid) + "</p>"), 404);
            }
            string u = Uri.EscapeDataString(uuid);
            return StubReply.Html(Page(title,
                "<p id=\"scene\">" + WebUtility.HtmlEncode(uuid) + "</p>\n" +
                "<a id=\"start\" href=\"uniwebview://action?cmd=hj_step_start\">开始</a>\n" +
                "<a id=\"done\" href=\"uniwebview://action?cmd=hj_scene_done&amp;scene_uuid=" + u + "\">完成</a>\n" +
                "<a id=\"back\" href=\"uniwebview://action?cmd=scene-back\">返回</a>"));
        }

        public StubReply WwwPage(string path)
        {
            switch (path)
            {
                case "/":
                    return StubReply.Html(Page("贝壳学堂", "<p>欢迎。</p>"));
                case "/vip":
                    return StubReply.Html(Page("会员权益", "<ul><li>全部课程</li><li>全部绘本</li><li>全部游戏</li></ul>"));
                case "/terms_of_service":
                    return StubReply.Html(Page("服务协议", "<p>这是测试用的服务协议。</p>"));
                default:
                    return StubReply.NotFound();
            }
        }

        public static string Page(string title, string body)
        {
            string t = WebUtility.HtmlEncode(title);
            return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + t + "</title></head>\n<body>\n<h1>" + t + "</h1>\n" + body + "\n</body></html>\n";
        }

        private static bool KnownImageName(string fileName, HashSet<string> ids)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            if (ids.Contains(name))
            {
                return true;
            }
            int ratio = name.LastIndexOf('_');
            return ratio > 0 && ids.Contains(name.Substring(0, ratio));
        }

        private void Index()
        {
            string studyMaps = Path.Combine(_resources, "api", "v1", "studymaps");
            foreach (string file in Files(studyMaps, "studymap_*.json"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (int.TryParse(name.Substring("studymap_".Length), out int id))
                {
                    _studyMapIds.Add(id);
                    _studyMapCovers.Add(id.ToString());
                }
                AddScenes(JObject.Parse(File.ReadAllText(file)), _studyScenes);
            }

            foreach (string file in Files(Path.Combine(_resources, "api", "v3", "books"), "books_*.json"))
            {
                JObject json = JObject.Parse(File.ReadAllText(file));
                AddScenes(json, null);
                AddCategories(json);
            }

            foreach (string file in Files(Path.Combine(_resources, "api", "v3", "textbooks"), "*.json"))
            {
                AddCategories(JObject.Parse(File.ReadAllText(file)));
            }

            // Study map covers: every "study_maps" list (subjects, textbooks) names its maps by id.
            foreach (string file in Files(_resources, "*.json", SearchOption.AllDirectories))
            {
                foreach (JObject o in JObject.Parse(File.ReadAllText(file)).DescendantsAndSelf().OfType<JObject>())
                {
                    if (o["study_maps"] is JArray maps)
                    {
                        foreach (JToken map in maps)
                        {
                            if (map["id"] != null)
                            {
                                _studyMapCovers.Add((string)map["id"]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Every object with a string "u" is a scene (study map level, book, game).</summary>
        private void AddScenes(JObject json, HashSet<string> also)
        {
            foreach (JObject o in json.DescendantsAndSelf().OfType<JObject>())
            {
                if (o["u"] is JValue u && u.Type == JTokenType.String)
                {
                    _sceneTitles[(string)u] = (string)o["t"] ?? (string)u;
                    also?.Add((string)u);
                }
            }
        }

        /// <summary>Categories: "d" (books) or "id" (textbooks), and sub-categories without "u".</summary>
        private void AddCategories(JObject json)
        {
            if (!(json["categories"] is JArray categories))
            {
                return;
            }
            foreach (JToken category in categories)
            {
                JToken id = category["d"] ?? category["id"];
                if (id != null)
                {
                    _categories.Add((string)id);
                }
                if (category["children"] is JArray children)
                {
                    foreach (JToken child in children)
                    {
                        if (child["u"] == null && child["d"] != null)
                        {
                            _categories.Add((string)child["d"]);
                        }
                    }
                }
            }
        }

        private static IEnumerable<string> Files(string dir, string pattern, SearchOption option = SearchOption.TopDirectoryOnly)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, option) : new string[0];
        }
    }
}
