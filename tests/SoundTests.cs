// Issue 7: the global sound manager, the HjUtil.PlayAudio variants, the click voices and the effect
// components (pulse, toolbar and flips, scale effects, rabbit, award item filler, layers).
using Com.Dravotix;
using Dravotix.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Dravotix.Tests;

public class SoundTests : AppTest
{
    /// <summary>
    /// Each loaded scene is built as a plain scene from its name, so SoundA and SoundB contain no
    /// app UI.
    /// </summary>
    protected override void Build(Scene scene, LoadSceneMode mode) { CenterScenes.BuildPlain(scene.name); }

    static SoundManager Sound { get { return SoundManager.instance; } }
    /// <summary>
    /// Clips are one second long unless a length is given; the timings in the effect test depend on
    /// this.
    /// </summary>
    static AudioClip Clip(string name, float length = 1f) { return CenterScenes.Clip(name, length); }

    [Fact]
    public void OneSoundManagerIsKeptAcrossScenesAndItsMusicIsNotRestartedForTheSameClip()
    {
        Load("SoundA");
        SoundManager first = Sound;
        AudioSource music = first.musicSource;
        AudioClip song = Clip("song");
        HjUtil.PlayMusicGlobal(song);
        Assert.True(music.isPlaying && music.loop);

        Load("SoundB");
        Assert.Same(first, Sound);
        // The manager created in SoundA survives the load of SoundB, and only one
        // GlobalSoundManager object exists.
        Assert.Single(EngineHost.Objects, o => o.name == "GlobalSoundManager");
        HjUtil.PlayMusicGlobal(song);
        // Playing the clip that is already playing does not start it again, so the play count
        // stays at one.
        Assert.Equal(1, music.PlayCount);
        HjUtil.PauseMusicGlobal();
        Assert.True(music.isPaused);
        HjUtil.ResumeMusicGlobal();
        Assert.True(music.isPlaying);
        HjUtil.StopMusicGlobal();
        Assert.False(music.isPlaying);
        HjUtil.PlayMusicGlobal(Clip("other"));
        Assert.Equal("other", music.clip.name);
        Assert.True(music.isPlaying);
    }

    [Fact]
    public void WithTheMusicSettingOffNoMusicPlaysOrResumes()
    {
        // The setting is saved before the scene loads, so the manager starts with music off.
        HjLocal.Save(HjGlobal.KeyHjAppSetting, new AppSetting { music = false, audio = true });
        Load("SoundA");
        AudioSource music = Sound.musicSource;
        HjUtil.PlayMusicGlobal(Clip("song"));
        Assert.Equal(0, music.PlayCount);
        // Play is called directly on the source, so the later Resume can be seen being refused:
        // the source stays paused.
        music.Play();
        HjUtil.PauseMusicGlobal();
        HjUtil.ResumeMusicGlobal();
        Assert.True(music.isPaused);
    }

    [Fact]
    public void WithTheAudioSettingOffNoEffectPlays()
    {
        HjLocal.Save(HjGlobal.KeyHjAppSetting, new AppSetting { music = true, audio = false });
        Load("SoundA");
        AudioSource sfx = Sound.sfxSource;
        bool called = false;
        HjUtil.PlayAudioGlobal(Clip("ding"));
        Sound.StartCoroutine(HjUtil.PlayAudio(sfx, Clip("ding"), false, 0.5f));
        Sound.StartCoroutine(HjUtil.PlayAudio(sfx, Clip("ding"), false, c => called = true));
        // Three seconds is longer than any delay or clip here, so the callback would already have
        // run if either variant played.
        Run(3f);
        Assert.Equal((0, false), (sfx.PlayCount, called));
    }

    [Fact]
    public void EffectsPlayAtOnceAfterADelayWithACallbackAndAListInTurn()
    {
        Load("SoundA");
        AudioSource sfx = Sound.sfxSource;
        HjUtil.PlayAudioGlobal(Clip("ding"));
        Assert.True(sfx.isPlaying && sfx.clip.name == "ding");
        // Passing true with a one-second delay sets sfx.clip only when the delay ends, so the clip
        // is still "ding" at 0.9 s and "later" at 1.1 s.
        Sound.StartCoroutine(HjUtil.PlayAudio(sfx, Clip("later"), true, 1f));
        Run(0.9f);
        Assert.Equal("ding", sfx.clip.name);
        Run(0.2f);
        Assert.Equal("later", sfx.clip.name);

        AudioClip done = null;
        // The callback variant plays the clip as a one-shot and calls back after the clip's
        // length: not done at 1.4 s for a 1.5 s clip, done at 1.6 s.
        Sound.StartCoroutine(HjUtil.PlayAudio(sfx, Clip("voice", 1.5f), false, c => done = c));
        Assert.Equal("voice", sfx.LastOneShot.name);
        Run(1.4f);
        Assert.Null(done);
        Run(0.2f);
        Assert.Equal("voice", done.name);

        AudioClip[] all = null;
        // List form: "one" starts at once and "two" after one second. The callback runs only after
        // both clips, at two seconds, and gets both of them.
        Sound.StartCoroutine(HjUtil.PlayAudio(sfx, new[] { Clip("one"), Clip("two") }, false, c => all = c));
        Assert.Equal("one", sfx.LastOneShot.name);
        Run(1.1f);
        Assert.True(sfx.LastOneShot.name == "two" && all == null);
        Run(1f);
        Assert.Equal(2, all.Length);
    }

    [Fact]
    public void ClickVoicesPlayTheBoyOrGirlClipAndTheMedalClip()
    {
        Load("SoundA");
        // The profile's sex is set before the step that starts the component, so 1 gives the boy
        // clip and 0 the girl clip. The private clip fields are filled by name.
        Button VoiceButton(int sex)
        {
            HjGlobal.GetInstance().currentProfile.sex = sex;
            var voice = new GameObject("Voice", typeof(Button)).AddComponent<playButtonAudio>();
            voice.me = voice.gameObject;
            CenterScenes.Set(voice, "_audioBoyClip", Clip("boy"));
            CenterScenes.Set(voice, "_audioGirlClip", Clip("girl"));
            EngineHost.Step();
            return voice.GetComponent<Button>();
        }
        Button boy = VoiceButton(1), girl = VoiceButton(0);
        var medal = new GameObject("Medal", typeof(Button)).AddComponent<playMedalAudio>();
        CenterScenes.Set(medal, "_audioClip", Clip("medal"));
        EngineHost.Step();
        // Each button has its own AudioSource. It stays silent until the click, then plays that
        // button's clip.
        foreach (var (button, clip) in new[] { (boy, "boy"), (girl, "girl"), (medal.GetComponent<Button>(), "medal") })
        {
            AudioSource source = button.GetComponent<AudioSource>();
            Assert.False(source.isPlaying);
            button.Click();
            Assert.True(source.isPlaying && source.clip.name == clip);
        }
    }

    // ---- effects: what the child sees
    [Fact]
    public void AClickPulseGrowsAndReturnsToTheFirstSeenScaleWithTheClickSound()
    {
        Load("SoundA");
        var level = new GameObject("Level");
        level.transform.localScale = new Vector3(2, 2, 1);
        // Passing true also plays the click sound. Within 0.1 s the scale has grown from 2 to
        // somewhere in the checked range.
        HjAnimation.ClickButton(level, true);
        Assert.Equal("click", Sound.sfxSource.clip.name);
        Run(0.1f);
        Assert.InRange(level.transform.localScale.x, 2.05f, 2.4f);
        HjAnimation.ClickButton(level); // again, mid-pulse
        Run(0.7f);
        // A second pulse that starts halfway through still returns to the scale first seen, 2, and
        // not to the enlarged scale at the time of the call.
        Assert.Equal(2f, level.transform.localScale.x, 3);
    }

    [Fact]
    public void ToolbarsSlideToTheirPlaceAndFlipsSlidePanelsInAndOut()
    {
        Load("SoundA");
        GameObject bar = new GameObject("Toolbar"), top = new GameObject("Top"), second = new GameObject("Second");
        HjAnimation.ToolbarTopOut(bar);
        Run(0.35f);
        // Out moves the bar to y 330 and In moves it to y 240; each move ends within 0.35 s.
        Assert.Equal(330f, bar.transform.localPosition.y, 2);
        HjAnimation.ToolbarTopIn(bar);
        Run(0.35f);
        Assert.Equal(240f, bar.transform.localPosition.y, 2);

        HjAnimation.FlipRightOut(top);
        HjAnimation.FlipLeftIn(second);
        EngineHost.Step();
        // After one step the incoming panel starts on the right, beyond x 500. It then ends at 0,
        // while the outgoing panel ends at -Screen.width.
        Assert.True(second.transform.localPosition.x > 500f); // comes in from the right
        Run(0.35f);
        Assert.Equal((-Screen.width, 0f), (top.transform.localPosition.x, second.transform.localPosition.x));
        HjAnimation.FlipRightIn(top);
        HjAnimation.FlipLeftOut(second);
        EngineHost.Step();
        // The reverse pair brings the top panel back from the left and sends the second panel to
        // +Screen.width.
        Assert.True(top.transform.localPosition.x < -500f); // comes back from the left
        Run(0.35f);
        Assert.Equal((0f, (float)Screen.width), (top.transform.localPosition.x, second.transform.localPosition.x));
    }

    [Fact]
    public void ScaleEffectsAndTheRabbitMoveAsSet()
    {
        Load("SoundA");
        var grow = new GameObject("Grow").AddComponent<DoScale_To>();
        // With a linear 0-to-1 curve the grow effect is near 1.05 at one second and has reached
        // 1.1 by 2.15 s.
        grow.myCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        var press = new GameObject("Press").AddComponent<DoScale_button>();
        press.myobj = press.gameObject;
        var rabbit = new GameObject("Rabbit").AddComponent<moveRabbit>();
        void RabbitAt(float x, float y) { Assert.True(Vector3.Distance(new Vector3(x, y, 0), rabbit.transform.position) < 0.001f); }

        Run(1f);
        Assert.InRange(grow.transform.localScale.x, 1.03f, 1.07f);
        Assert.Equal(1f, press.transform.localScale.x, 3);
        // The press stays at 1 for the first second, dips below 0.7 by 2.15 s and is back at 1 by
        // 2.65 s. Meanwhile the rabbit moves from (0.18, -0.78) to the origin and back.
        RabbitAt(0.18f, -0.78f);
        Run(1.15f);
        Assert.Equal(1.1f, grow.transform.localScale.x, 3);
        Assert.True(press.transform.localScale.x < 0.7f);
        Run(0.5f);
        Assert.Equal(1f, press.transform.localScale.x, 3);
        RabbitAt(0, 0);
        Run(2f);
        RabbitAt(0.18f, -0.78f);
    }

    [Fact]
    public void AnAwardItemIsFilledAndALayerReachesEveryChild()
    {
        Load("SoundA");
        Transform item = new GameObject("Item").transform;
        Scenes.Node(item, "Picture/Shine");
        // Picture is created by the nested path first, so it is then found and given an Image, and
        // Shine stays one level down.
        Scenes.Node(item, "Picture", typeof(Image));
        foreach (string text in new[] { "Title", "Count" }) Scenes.Node(item, text, typeof(Text));
        new GameObject("Filler").AddComponent<testFindUi>().CurrentObj = item.gameObject;
        // One step lets the filler fill the Picture sprite and the Title and Count texts of its
        // item.
        EngineHost.Step();
        Assert.Equal("goods_meal", item.Find("Picture").GetComponent<Image>().sprite.name);
        Assert.Equal("火腿肠", item.Find("Title").GetComponent<Text>().text);
        Assert.Equal("x2", item.Find("Count").GetComponent<Text>().text);

        item.SetLayer(5);
        // SetLayer must reach the item itself and every child at any depth, including the nested
        // Shine.
        Assert.All(new[] { ".", "Picture", "Picture/Shine", "Title", "Count" }, p => Assert.Equal(5, (p == "." ? item : item.Find(p)).gameObject.layer));
    }
}
