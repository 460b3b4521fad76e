// Stand-in for the app's servers (kidsapi/resources/cdn/images/app/api/www .example): the
// kidsapi.example API (/api/v1/...) and its QR login page. Answers are computed from what was sent
// and kept in memory per server: SMS codes per phone, accounts (by phone or WeChat unionid, one
// bearer token each; any other token is accepted as an account of its own), profiles by uuid,
// synced models per account. StudyMap events come back as StudyStatus, SceneDone events and coins
// feed profile/info and Achievement, synced DataAwardItem models come back in the Award list.
// Nothing is ever paid: receipts and activation codes are refused, PayStatus lists only what a
// test set with StubServer.SetPurchase. Failures the app reads are HTTP 200 with success:false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Dravotix.Stubs
{
    internal class KidsApi
    {
        private const int DefaultStudyMapId = 46;
        private static readonly string[] Products = { "membership_daily", "membership_monthly", "membership_six_months", "membership_yearly" };
        // DataAwardItem.kind as the award rules use it (1 coins, 2 pet item, 3 medal); the Award
        // list answers it by the name the personal center compares with.
        private static readonly Dictionary<int, string> AwardKindNames = new Dictionary<int, string>
        {
            { 1, "贝壳" }, { 2, "宠物用品" }, { 3, "勋章" },
        };

        private readonly object _gate = new object();
        private readonly StaticContent _content;
        private readonly Random _random = new Random();
        private readonly Dictionary<string, string> _smsCodes = new Dictionary<string, string>();
        private readonly List<Account> _accounts = new List<Account>();
        private readonly Dictionary<string, Profile> _profiles = new Dictionary<string, Profile>();
        private readonly JObject _purchases = new JObject();
        private int _counter;

        public KidsApi(StaticContent content)
        {
            _content = content;
        }

        public string SmsCodeFor(string phone)
        {
            lock (_gate)
            {
                return _smsCodes.TryGetValue(phone, out string code) ? code : null;
            }
        }

        public void SetPurchase(string productOrScene)
        {
            lock (_gate)
            {
                _purchases[productOrScene] = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        public StubReply Handle(StubRequest r)
        {
            lock (_gate)
            {
                if (r.Path == "/store/qrcode_login")
                {
                    return QrcodePage(r);
                }
                Account me = AccountOf(r);
                switch (r.Path)
                {
                    case "/api/v1/request_sms_verify": return Only("GET", r) ?? RequestSms(r);
                    case "/api/v1/do_sms_verify": return Only("POST", r) ?? LoginWithSms(r);
                    case "/api/v1/bind_sms_verify": return Only("POST", r) ?? BindPhone(r);
                    case "/api/v1/wechat/login_with_code": return Only("POST", r) ?? LoginWithWechat(r);
                    case "/api/v1/wechat/bind_with_code": return Only("POST", r) ?? BindWechat(r);
                    case "/api/v1/profile/info": return Signed("GET", r, me) ?? ProfileInfo(r, me);
                    case "/api/v1/profile/add_beikes_count": return Only("POST", r) ?? AddBeikes(r);
                    case "/api/v1/profile/update_current_study_map_id": return Signed("POST", r, me) ?? UpdateStudyMap(r, me);
                    case "/api/v1/unity_sync/item": return Signed("GET", r, me) ?? SyncItem(r, me);
                    case "/api/v1/unity_sync/list": return Signed("GET", r, me) ?? SyncList(r, me);
                    case "/api/v1/unity_sync/sync": return Only("POST", r) ?? Sync(r);
                    case "/api/v1/activation": return Only("POST", r) ?? Fail("激活码无效或已被使用");
                    case "/api/v1/latest_version": return Only("GET", r) ?? Ok(new JObject { ["version"] = "1.1.3", ["build_number"] = 113 });
                    case "/api/v1/asset_versions": return Only("GET", r) ?? StubReply.Json(_content.KidsapiFile("asset_versions.json"));
                    case "/api/v1/ios_pay_log": return Only("POST", r) ?? Ok(new JObject());
                    case "/api/v1/order/hjpreorder": return Only("POST", r) ?? Preorder(r);
                    case "/api/v1/preorder_common": return Signed("GET", r, me) ?? WechatPreorder(r);
                    default: return StubReply.NotFound();
                }
            }
        }

        // ---- sign-in and binding

        private StubReply RequestSms(StubRequest r)
        {
            string phone = r.Arg("phone");
            if (phone == null || !Regex.IsMatch(phone, "^1[3-9][0-9]{9}$"))
            {
                return Fail("手机号码格式不正确", 400);
            }
            string code = _random.Next(1000, 10000).ToString();
            _smsCodes[phone] = code;
            Console.WriteLine("[stub server] SMS code for " + phone + ": " + code);
            return Ok(new JObject { ["message"] = "验证码已发送" });
        }

        private bool CodeMatches(string phone, string code)
        {
            return phone != null && code != null && _smsCodes.TryGetValue(phone, out string sent) && sent == code.Trim();
        }

        private StubReply LoginWithSms(StubRequest r)
        {
            string phone = r.Arg("phone");
            if (!CodeMatches(phone, r.Arg("code")))
            {
                return Fail("验证码错误，请重新输入");
            }
            Account account = _accounts.Find(a => a.Mobile == phone)
                ?? NewAccount(a => { a.Mobile = phone; a.Nickname = "用户" + phone.Substring(phone.Length - 4); });
            return SignedIn(account);
        }

        private StubReply LoginWithWechat(StubRequest r)
        {
            string code = r.Arg("code");
            if (string.IsNullOrWhiteSpace(code))
            {
                return Fail("微信授权失败，请重试");
            }
            string unionid = UnionidFor(code);
            Account account = _accounts.Find(a => a.Unionid == unionid)
                ?? NewAccount(a => { a.Unionid = unionid; a.Nickname = "微信用户"; });
            return SignedIn(account);
        }

        private StubReply BindPhone(StubRequest r)
        {
            string phone = r.Arg("phone");
            return CodeMatches(phone, r.Arg("code"))
                ? Bind(r, a => a.Mobile == phone, a => a.Mobile = phone, "该手机号已绑定其他账号")
                : Fail("验证码错误，绑定失败");
        }

        private StubReply BindWechat(StubRequest r)
        {
            string code = r.Arg("code");
            if (string.IsNullOrWhiteSpace(code))
            {
                return Fail("微信授权失败，请重试");
            }
            string unionid = UnionidFor(code);
            return Bind(r, a => a.Unionid == unionid, a => a.Unionid = unionid, "该微信已绑定其他账号");
        }

        /// <summary>Binds to the token's account unless another account holds it already.</summary>
        private StubReply Bind(StubRequest r, Func<Account, bool> holds, Action<Account> bind, string taken)
        {
            Account account = AccountOf(r);
            if (account == null)
            {
                return Fail("请先登录");
            }
            if (_accounts.Any(a => a != account && holds(a)))
            {
                return Fail(taken);
            }
            bind(account);
            return Ok(new JObject { ["user"] = UserJson(account) });
        }

        private static string UnionidFor(string code)
        {
            return "union_" + code.Trim();
        }

        private StubReply QrcodePage(StubRequest r)
        {
            string code = "qr" + (++_counter);
            return StubReply.Html(StaticContent.Page("微信扫码登录",
                "<p>请用微信扫码 (" + System.Net.WebUtility.HtmlEncode(r.Query("wechat_account") ?? "") + ")</p>\n" +
                "<a id=\"scanned\" href=\"uniwebview://login?code=" + code + "\">已扫码</a>"));
        }

        // ---- profile

        private StubReply ProfileInfo(StubRequest r, Account account)
        {
            return Ok(new JObject { ["profile"] = ProfileJson(ProfileOf(r, account), account) });
        }

        private StubReply AddBeikes(StubRequest r)
        {
            if (!int.TryParse(r.Arg("beikes_count"), out int count) || string.IsNullOrEmpty(r.Arg("profile_uuid")))
            {
                return Fail("参数错误");
            }
            Account account = AccountOf(r);
            Profile profile = ProfileOf(r, account);
            if (profile.Beikes + count < 0)
            {
                return Fail("贝壳不足");
            }
            profile.Beikes += count;
            return Ok(new JObject { ["profile"] = ProfileJson(profile, account) });
        }

        private StubReply UpdateStudyMap(StubRequest r, Account account)
        {
            if (!int.TryParse(r.Arg("current_study_map_id"), out int id) || !_content.StudyMapExists(id))
            {
                return Fail("学习图不存在");
            }
            Profile profile = ProfileOf(r, account);
            profile.StudyMapId = id;
            return Ok(new JObject { ["profile"] = ProfileJson(profile, account) });
        }

        // ---- unity_sync

        private StubReply SyncItem(StubRequest r, Account account)
        {
            string resource = r.Arg("resource");
            switch (resource)
            {
                case "StudyStatus":
                    return Ok(new JObject { ["data"] = StudyStatus(account) });
                case "PayStatus":
                    return Ok(new JObject { ["data"] = _purchases.DeepClone() });
                case "Achievement":
                    Stats stats = StatsOf(account);
                    Profile profile = ProfileOf(r, account);
                    return Ok(new JObject
                    {
                        ["data"] = new JObject
                        {
                            ["days"] = stats.Days, ["books"] = stats.Scenes, ["practices"] = stats.Done,
                            ["beikes"] = profile.Beikes,
                        },
                    });
                default:
                    List<JObject> synced = account.SyncedOf(resource ?? "");
                    return Ok(new JObject { ["data"] = synced.Count > 0 ? synced[synced.Count - 1].DeepClone() : JValue.CreateNull() });
            }
        }

        private StubReply SyncList(StubRequest r, Account account)
        {
            string resource = r.Arg("resource") ?? "";
            var data = new JArray();
            if (resource == "Award")
            {
                foreach (JObject item in account.SyncedOf("DataAwardItem"))
                {
                    var award = (JObject)item.DeepClone();
                    int kind = award["kind"] != null && award["kind"].Type == JTokenType.Integer ? (int)award["kind"] : 0;
                    award["kind_id"] = kind;
                    award["kind"] = AwardKindNames.TryGetValue(kind, out string name) ? name : kind.ToString();
                    data.Add(award);
                }
            }
            else
            {
                foreach (JObject item in account.SyncedOf(resource))
                {
                    data.Add(item.DeepClone());
                }
            }
            return Ok(new JObject { ["data"] = data });
        }

        private StubReply Sync(StubRequest r)
        {
            JObject body = r.Json();
            if (body == null)
            {
                return Fail("请求格式错误", 400);
            }
            string resource = (string)body["resource"];
            if (resource == "DataIapReceipt")
            {
                return Fail("收据校验失败");
            }
            Account account = AccountOf(r);
            if (account == null)
            {
                return Unauthorized();
            }
            if (string.IsNullOrEmpty(resource))
            {
                return Fail("缺少 resource", 400);
            }
            JToken data = body["data"];
            IEnumerable<JObject> items = data is JArray list ? list.OfType<JObject>() : data is JObject one ? new[] { one } : new JObject[0];
            int count = 0;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (JObject item in items)
            {
                var stored = (JObject)item.DeepClone();
                stored["received_at"] = now;
                account.SyncedOf(resource).Add(stored);
                count++;
                // A synced profile is what the server answers for that uuid from then on.
                if (resource == "DataProfile" && _profiles.TryGetValue((string)item["uuid"] ?? "", out Profile profile))
                {
                    profile.Nickname = (string)item["nickname"] ?? profile.Nickname;
                    profile.Birthday = (string)item["birthday"] ?? profile.Birthday;
                    profile.Sex = (int?)item["sex"] ?? profile.Sex;
                }
            }
            return Ok(new JObject { ["resource"] = resource, ["count"] = count });
        }

        /// <summary>The last synced StudyMap event per study map, as {path_name, day, idx_in_day}.</summary>
        private static JArray StudyStatus(Account account)
        {
            var latest = new Dictionary<string, JObject>();
            foreach (JObject evt in Events(account, 2, "StudyMap"))
            {
                string path = (string)evt["name"];
                if (string.IsNullOrEmpty(path))
                {
                    path = (string)evt["arg3"];
                }
                if (!string.IsNullOrEmpty(path) && int.TryParse((string)evt["arg1"], out int day) && int.TryParse((string)evt["arg2"], out int level))
                {
                    latest[path] = new JObject { ["path_name"] = path, ["day"] = day, ["idx_in_day"] = level };
                }
            }
            return new JArray(latest.Values);
        }

        /// <summary>Synced DataEvents of one kind (the enum goes as a number, or by name).</summary>
        private static IEnumerable<JObject> Events(Account account, int kind, string kindName)
        {
            foreach (JObject evt in account.SyncedOf("DataEvent"))
            {
                JToken k = evt["kind"];
                if (k != null && ((k.Type == JTokenType.Integer && (int)k == kind) || (k.Type == JTokenType.String && (string)k == kindName)))
                {
                    yield return evt;
                }
            }
        }

        // ---- payment (never paid)

        private StubReply Preorder(StubRequest r)
        {
            string identifier = r.Arg("identifier");
            if (string.IsNullOrEmpty(identifier))
            {
                return Fail("缺少商品");
            }
            string transaction = "HJ" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (++_counter);
            return Ok(new JObject { ["transaction_no"] = transaction, ["identifier"] = identifier });
        }

        private StubReply WechatPreorder(StubRequest r)
        {
            string product = r.Arg("product_identifier");
            if (!Products.Contains(product))
            {
                return Fail("商品不存在");
            }
            int n = ++_counter;
            return Ok(new JObject
            {
                ["appid"] = "wx0000000000stub",
                ["partnerid"] = "1900000000",
                ["prepayid"] = "wx_prepay_" + n,
                ["package"] = "Sign=WXPay",
                ["noncestr"] = Guid.NewGuid().ToString("N").Substring(0, 16),
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ["sign"] = "stub",
                ["out_trade_no"] = "WX" + n,
                ["product_identifier"] = product,
            });
        }

        // ---- accounts, profiles and their JSON

        private Account NewAccount(Action<Account> setup)
        {
            int id = ++_counter;
            var profile = new Profile { Id = id, Uuid = Guid.NewGuid().ToString(), StudyMapId = DefaultStudyMapId };
            _profiles[profile.Uuid] = profile;
            var account = new Account { Id = id, Token = "tok_" + Guid.NewGuid().ToString("N"), Profile = profile };
            setup(account);
            _accounts.Add(account);
            return account;
        }

        /// <summary>The account of the bearer token; any unknown token becomes an account of its own.</summary>
        private Account AccountOf(StubRequest r)
        {
            if (string.IsNullOrEmpty(r.Token))
            {
                return null;
            }
            Account account = _accounts.Find(a => a.Token == r.Token);
            if (account == null)
            {
                account = new Account { Id = ++_counter, Token = r.Token, Nickname = "用户" };
                _accounts.Add(account);
            }
            return account;
        }

        /// <summary>The profile named by profile_uuid (made on first sight), else the account's.</summary>
        private Profile ProfileOf(StubRequest r, Account account)
        {
            string uuid = r.Arg("profile_uuid");
            if (string.IsNullOrEmpty(uuid))
            {
                uuid = account?.Profile?.Uuid ?? "";
            }
            if (!_profiles.TryGetValue(uuid, out Profile profile))
            {
                profile = new Profile { Id = ++_counter, Uuid = uuid };
                _profiles[uuid] = profile;
            }
            if (account != null && account.Profile == null)
            {
                account.Profile = profile;
            }
            return profile;
        }

        private StubReply SignedIn(Account account)
        {
            return Ok(new JObject
            {
                ["access_token"] = account.Token,
                ["purchased"] = _purchases.DeepClone(),
                ["user"] = UserJson(account),
                ["profiles"] = new JArray(ProfileJson(account.Profile, account)),
            });
        }

        private static JObject UserJson(Account account)
        {
            return new JObject
            {
                ["id"] = account.Id,
                ["nickname"] = account.Nickname ?? "",
                ["mobile"] = account.Mobile ?? "",
                ["unionid"] = account.Unionid ?? "",
                ["headimgurl"] = "",
            };
        }

        private JObject ProfileJson(Profile profile, Account account)
        {
            Stats stats = account != null ? StatsOf(account) : new Stats();
            return new JObject
            {
                ["id"] = profile.Id,
                ["uuid"] = profile.Uuid,
                ["nickname"] = profile.Nickname,
                ["birthday"] = profile.Birthday,
                ["sex"] = profile.Sex,
                ["current_study_map_id"] = profile.StudyMapId.HasValue ? new JValue(profile.StudyMapId.Value) : JValue.CreateNull(),
                ["days_in_month"] = stats.DaysInMonth,
                ["days_count"] = stats.Days,
                ["courses_count"] = stats.Courses,
                ["cards_count"] = 0,
                ["practises_count"] = stats.Done,
                ["books_count"] = stats.Scenes,
                ["stars_count"] = stats.Done,
                ["knowleadge_count"] = stats.Scenes,
                ["wrong_count"] = 0,
                ["beikes_count"] = profile.Beikes,
            };
        }

        /// <summary>Counts from the account's SceneDone events (days are UTC days of the event time).</summary>
        private Stats StatsOf(Account account)
        {
            var days = new HashSet<DateTime>();
            var scenes = new HashSet<string>();
            var stats = new Stats();
            foreach (JObject evt in Events(account, 1, "SceneDone"))
            {
                long at = evt["timestamp"] != null && evt["timestamp"].Type == JTokenType.Integer ? (long)evt["timestamp"] : 0;
                if (at <= 0)
                {
                    at = (long)evt["received_at"];
                }
                days.Add(DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime.Date);
                string uuid = (string)evt["arg1"] ?? "";
                if (scenes.Add(uuid) && _content.IsStudyMapScene(uuid))
                {
                    stats.Courses++;
                }
                stats.Done++;
            }
            DateTime today = DateTime.UtcNow.Date;
            stats.Days = days.Count;
            stats.Scenes = scenes.Count;
            stats.DaysInMonth = string.Join(",", days.Where(d => d.Year == today.Year && d.Month == today.Month).OrderBy(d => d).Select(d => d.Day));
            return stats;
        }

        private static StubReply Only(string method, StubRequest r)
        {
            return r.Method == method ? null : Fail("method not allowed", 405);
        }

        /// <summary>Like Only, and 401 when no bearer token came (any token is accepted).</summary>
        private static StubReply Signed(string method, StubRequest r, Account me)
        {
            return Only(method, r) ?? (me == null ? Unauthorized() : null);
        }

        private static StubReply Ok(JObject fields)
        {
            var json = new JObject { ["success"] = true };
            json.Merge(fields);
            return StubReply.Json(json);
        }

        private static StubReply Fail(string message, int status = 200)
        {
            return StubReply.Json(new JObject { ["success"] = false, ["message"] = message }, status);
        }

        private static StubReply Unauthorized()
        {
            return Fail("请先登录", 401);
        }

        private class Stats
        {
            public int Days, Scenes, Courses, Done;
            public string DaysInMonth = "";
        }

        private class Profile
        {
            public int Id;
            public string Uuid, Nickname = "宝贝", Birthday = "2018-1";
            public int Sex = 1;
            public int? StudyMapId;
            public int Beikes;
        }

        private class Account
        {
            public int Id;
            public string Token, Mobile, Unionid, Nickname;
            public Profile Profile;
            private readonly Dictionary<string, List<JObject>> _synced = new Dictionary<string, List<JObject>>();

            public List<JObject> SyncedOf(string resource)
            {
                if (!_synced.TryGetValue(resource, out List<JObject> list))
                {
                    list = new List<JObject>();
                    _synced[resource] = list;
                }
                return list;
            }
        }
    }
}
