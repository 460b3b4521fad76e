// Issue 5's scene builder: the Chapter scene as its scene file would hold it.
using System;
using System.Linq;
using Com.Dravotix;
using Com.LuisPedroFonseca.ProCamera2D;
using Coffee.UIExtensions;
using FM;
using UnityEngine;
using UnityEngine.UI;
using static Dravotix.Example.Scenes;

namespace Dravotix.Tests;

/// <summary>
/// Builds the Chapter scene: a camera, the Chapter controller on an inactive root, and the canvas
/// nodes it uses, placed by path under the common canvas.
/// </summary>
public static class ChapterScenes
{
    /// <summary>
    /// Gives a node that starts hidden; it is deactivated before the components are added.
    /// </summary>
    static GameObject Hidden(Transform parent, string path, params Type[] components)
    {
        GameObject go = Node(parent, path);
        go.SetActive(false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    public static void BuildChapter()
    {
        Transform c = Common().transform;
        // The MainCamera tag lets Camera.main find this camera.
        GameObject cam = new GameObject("Main Camera", typeof(Camera), typeof(ProCamera2D), typeof(ProCamera2DPanAndZoom)) { tag = "MainCamera" };
        new GameObject("PC2DPanTarget");

        // The root stays inactive until every field below is set, and is activated on the last
        // line.
        GameObject root = Inactive("Chapter");
        Chapter chapter = root.AddComponent<Chapter>();
        root.AddComponent<HjWebview>();
        root.AddComponent<HjLoading>();
        Hidden(root.transform, "Mask");
        chapter.mainCanvas = c.gameObject;
        chapter.mainCamera = chapter.PathCamera = cam.GetComponent<Camera>();
        // Both sexes share the same chapter list, which holds only chapter 1.
        chapter.chaptersBoy = chapter.chaptersGirl = new[] { 1 };
        chapter.SFXAudioSource = root.AddComponent<AudioSource>();
        chapter.backgroundMusicSource = root.AddComponent<AudioSource>();
        // Clips made only from their names, one per word, in this order; none is given a length.
        chapter.audioClips = "next previous locked_next click locked_lesson go_center continue_learning choose_food_please".Split(' ').Select(n => new AudioClip { name = n }).ToArray();
        // A linear curve from (0,0) to (1,1), so the value returned equals the time passed in.
        chapter.scaleCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        foreach (string text in new[] { "CircleInner/Order", "Title", "Subtitle" }) Node(c, "TopToolbar/ChapterTitle/" + text, typeof(Text));
        Node(c, "TopToolbar/ChapterTitle/Background");
        chapter.BeikeCountTxt = Node(c, "TopToolbar/Beike/Count", typeof(Text)).GetComponent<Text>();

        chapter.levelPop = Hidden(c, "LevelPop", typeof(MapIcon), typeof(AudioSource));
        Transform pop = chapter.levelPop.transform;
        Node(pop, "Avatar", typeof(ProceduralImage));
        Node(pop, "Lock");
        Node(pop, "Title", typeof(Text));
        Node(pop, "Background", typeof(Image));
        Node(pop, "Border", typeof(Image));

        chapter.popContainer = Hidden(c, "Pops");
        Transform p = chapter.popContainer.transform;
        GameObject done = Hidden(p, "PopLevelDone", typeof(PopLevelDone), typeof(AudioSource));
        // The pop-up plays its effects through the AudioSource on its own node.
        done.GetComponent<PopLevelDone>().SFXAudioSource = done.GetComponent<AudioSource>();
        Node(done.transform, "Coins/Coin5");
        Node(done.transform, "Coins/Coin30");
        Node(done.transform, "Coins", typeof(UIParticle));
        Node(done.transform, "Count", typeof(Text));
        Node(Hidden(p, "PopMedal").transform, "Medal/PS_Text", typeof(ParticleSystem));
        Node(p, "PopMedal/Medal", typeof(UIParticle));
        Transform items = Hidden(p, "PopItems").transform;
        // The item container carries the ToggleGroup that the item toggles are expected to join.
        Node(items, "itemContainer", typeof(ToggleGroup));
        Node(items, "Pet");
        Node(items, "Flash", typeof(UIParticle));
        Hidden(items, "Buttons");

        chapter.detailPanel = Hidden(c, "DetailPanel");
        chapter.detailContainer = Node(chapter.detailPanel.transform, "Units");
        chapter.studyMapTitle = Node(chapter.detailPanel.transform, "Title", typeof(Text)).GetComponent<Text>();

        chapter.subjectDetail = Hidden(c, "SubjectDetail", typeof(SubjectsController));
        Transform s = chapter.subjectDetail.transform;
        SubjectsController subjects = s.GetComponent<SubjectsController>();
        subjects.LevelsContainer = Node(s, "Levels");
        subjects.carouselViewContainer = Node(s, "Carousel", typeof(CarouselView));
        subjects.subjectToolbar = Node(s, "Toolbar");
        foreach (string b in new[] { "BtnEnglish", "BtnChinese", "BtnMath" }) Node(s, "Toolbar/" + b, typeof(Button));
        // The subjects panel points back to the Chapter root as its controller.
        subjects.controller = root;
        root.SetActive(true);
    }
}
