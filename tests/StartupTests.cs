// Issue: app start and the Startup screen.
using System.Linq;
using com.ootii.Messages;
using Com.Dravotix;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Dravotix.Tests
{
    public class StartupTests : AppTest
    {
        static void StoreAccount(string token)
        {
            // The account is stored before Startup loads, so the scene starts signed in. Its
            // purchased object is empty.
            HjLocal.Save("USER_ACCOUNT", new DataAccount { accessToken = token, nickname = "Mia", purchased = new JObject() });
        }

        [Fact]
        public void AppStartRestoresTheStoreAndFetchesFromTheServer()
        {
            HjLocal.Save(HjGlobal.KeyHjAppSetting, new AppSetting { music = false, audio = true });
            StoreAccount("token-1");
            bool initDone = false;
            MessageDispatcher.AddListener("APP_INIT_DONE", m => initDone = true);

            Load("Startup");
            HjGlobal global = HjGlobal.GetInstance();
            // The setting and the account are read from the store before APP_INIT_DONE is sent, so
            // the flag is already set when Load returns.
            Assert.True(initDone);
            Assert.False(global.setting.music);
            Assert.Equal("token-1", global.currentAccount.accessToken);
            Assert.Equal(46, global.currentProfile.current_study_map_id);
            Assert.NotNull(global.awardRules["scene_done"]);

            // The server fetches finish only after their replies arrive, so the test polls for all
            // of them at once.
            Assert.True(RunUntil(() => global.freeScenes != null && global.jsonAssetVersion != null && Requests("profile/info").Length > 0
                && Requests("unity_sync/item").Any(r => r.Query.Contains("resource=PayStatus"))
                && Requests("unity_sync/item").Any(r => r.Query.Contains("resource=StudyStatus"))));
            Assert.NotEmpty(global.freeScenes);
        }

        [Fact]
        public void AGuestGetsThePlaceholderAccountAndTheLoginButtonsAfterTheSplash()
        {
            Load("Startup");
            Assert.Equal("未登录用户", HjGlobal.GetInstance().currentAccount.nickname);
            // The login buttons appear between 2.5 and 3.5 seconds after load, once the splash is
            // over.
            Run(2.5f);
            Assert.False(Active("Canvas/LoginButtons"));
            Run(1f);
            Assert.True(Active("Canvas/LoginButtons"));
            Assert.True(Active("Canvas/LoginButtons/BtnAnonymous"));
            Assert.Null(Notification());
        }

        [Fact]
        public void AStoredTokenGoesOnToHome()
        {
            StoreAccount("token-2");
            Load("Startup");
            // With a stored token, Startup moves on to Home within five seconds.
            Assert.True(RunUntil(() => SceneManager.GetActiveScene().name == "Home", 5f));
        }

        [Fact]
        public void LoginOnlyHidesTheGuestButtonAndTellsWhy()
        {
            // Both flags are set before load. One step later the reason is shown, and LoginOnly is
            // removed from the params once it has been read.
            HjGlobal.GetInstance().SceneParams["LoginOnly"] = true;
            HjGlobal.GetInstance().SceneParams["LoginOnlyTips"] = true;
            Load("Startup");
            EngineHost.Step();
            Assert.Contains("请登录后继续学习", Notification());
            Run(0.5f);
            Assert.True(Active("Canvas/LoginButtons"));
            Assert.False(Active("Canvas/LoginButtons/BtnAnonymous"));
            Assert.False(HjGlobal.GetInstance().SceneParams.ContainsKey("LoginOnly"));
        }
    }
}
