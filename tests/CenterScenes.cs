// Scene builders for the personal center ("Center"), the pet center ("PetCenter") and a plain scene
// for the sound and effect components, laid out as their scene files would be.
using System.Reflection;
using Com.Dravotix;
using Dravotix.Example;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Dravotix.Tests;

public static class CenterScenes
{
    public static AudioClip Clip(string name, float length = 1f) { return new AudioClip { name = name, length = length }; }

    /// Clips indexed by the profile's sex (0 girl, 1 boy).
    static AudioClip[] BySex(string name) { return new[] { Clip(name + "_girl"), Clip(name + "_boy") }; }

    /// Sets a serialized field (private ones too), as the scene file does.
    public static void Set(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    static Button Btn(Transform parent, string path) { return Scenes.Node(parent, path, typeof(Button)).GetComponent<Button>(); }

    public static void BuildCenter()
    {
        Transform c = Scenes.Common().transform;
        new GameObject("Main Camera", typeof(Camera));
        GameObject root = Scenes.Inactive("PersonalCenter");
        var center = root.AddComponent<PersonalCenterController>();
        center.SFXAudioSource = root.AddComponent<AudioSource>();
        center.backgroundMusic = Clip("center_music");
        (center.medalAudio, center.bagAudio, center.rankingAudio) = (BySex("medal"), BySex("bag"), BySex("ranking"));
        center.BtnMedal = Btn(c, "Bar/BtnMedal");
        center.BtnBag = Btn(c, "Bar/BtnBag");
        center.BtnRanking = Btn(c, "Bar/BtnRanking");
        center.BtnBack = Btn(c, "BtnBack");
        center.BeikeCountTxt = Scenes.Node(c, "Bar/BeikeCount", typeof(Text)).GetComponent<Text>();
        Scenes.Node(c, "PopMedal/List/Viewport/Content");
        Scenes.Node(c, "PopBag/List/Viewport/Content");
        center.BtnMedalBack = Btn(c, "PopMedal/BtnBack");
        center.BtnBagBack = Btn(c, "PopBag/BtnBack");
        Btn(c, "PopBag/GoPetCenter");
        (center.PopMedal = Scenes.Node(c, "PopMedal")).SetActive(false);
        (center.PopBag = Scenes.Node(c, "PopBag")).SetActive(false);
        root.SetActive(true);
    }

    /// The pet (two random idles with their voices), its blinking eyes and the four care buttons.
    public static void BuildPetCenter()
    {
        Transform c = Scenes.Common().transform;
        GameObject pet = Scenes.Inactive("Pet");
        var skeleton = pet.AddComponent<SkeletonAnimation>();
        skeleton.AnimationName = "idle";
        var idle = pet.AddComponent<SpineRandomIdle>();
        idle.IdelAnimations = new[] { "wave", "jump" };
        Set(idle, "_audioClip", new[] { Clip("wave_voice"), Clip("jump_voice", 2f) });
        pet.SetActive(true);

        GameObject eyes = Scenes.Inactive("Eyes");
        eyes.AddComponent<SkeletonAnimation>();
        var blink = eyes.AddComponent<stateAnimationInterval>();
        blink.blinkAnimation = new AnimationReferenceAsset { animationName = "blink" };
        blink.WaitTime = 2f;
        eyes.SetActive(true);

        GameObject root = Scenes.Inactive("PetController");
        var ctl = root.AddComponent<PetController>();
        ctl.SFXAudioSource = root.AddComponent<AudioSource>();
        (ctl.eatAudio, ctl.sleepAudio, ctl.showerAudio, ctl.playAudio) = (Clip("eat"), Clip("sleep"), Clip("shower"), Clip("play"));
        (ctl.backgroundMusic, ctl.targetAnimation, ctl.characterSpineIdle) = (Clip("pet_music"), skeleton, idle);
        // the clicks the scene file wires (persistent listeners)
        Btn(c, "BtnFood").onClick.AddListener(ctl.petActionFood);
        Btn(c, "BtnSleep").onClick.AddListener(ctl.petActionSleep);
        Btn(c, "BtnShower").onClick.AddListener(ctl.petActionShower);
        Btn(c, "BtnPlay").onClick.AddListener(ctl.petActionPlay);
        root.SetActive(true);
    }

    /// Only what every scene carries; "SoundB" also carries its own sound manager, as scene files do.
    public static void BuildPlain(string name)
    {
        Scenes.Common();
        if (name != "SoundB") return;
        GameObject sound = Scenes.Inactive("GlobalSoundManager");
        SoundManager manager = sound.AddComponent<SoundManager>();
        manager.sfxSource = sound.AddComponent<AudioSource>();
        manager.musicSource = sound.AddComponent<AudioSource>();
        sound.SetActive(true);
    }
}
