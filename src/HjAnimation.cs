/*
 * Static DOTween helpers for shared UI motion: toolbar slides on local Y, full-screen flips on
 * local X, and a press bounce for buttons that remembers the last button's resting scale in static
 * fields.
 */
using UnityEngine;
using DG.Tweening;

using Com.Dravotix;

public class HjAnimation : MonoBehaviour {

    static float animDuration = 0.3f;
    static GameObject currentButtonGo;
    static float currentButtonGoScale;

    public static void ToolbarTopIn(GameObject go) {
        // Slides to local Y 240 to show the toolbar; ToolbarTopOut moves it to 330.
        go.transform.DOLocalMoveY(240, animDuration).SetEase(Ease.InQuad);
    }

    public static void ToolbarTopOut(GameObject go) {
        go.transform.DOLocalMoveY(330, animDuration).SetEase(Ease.InQuad);
    }

    public static void FlipLeftIn(GameObject go) {
        // From with true jumps to Screen.width at once, so the panel enters from the right and
        // ends at 0.
        go.transform.DOLocalMoveX(0, animDuration).From(Screen.width, true);
    }

    public static void FlipLeftOut(GameObject go) {
        go.transform.DOLocalMoveX(Screen.width, animDuration).From(0, true);
    }

    public static void FlipRightIn(GameObject go) {
        go.transform.DOLocalMoveX(0, animDuration).From(-Screen.width, true);
    }

    public static void FlipRightOut(GameObject go) {
        go.transform.DOLocalMoveX(-Screen.width, animDuration).From(0, true);
    }

    public static void ClickButton(GameObject go, bool playSound = false, float scale = 1.2f) {
        // A repeat click on the same button reuses the stored scale, so taps don't compound; a
        // base of 1 grows to 1.2 and returns to 1 even if tapped mid-bounce.
        if (currentButtonGo != go)
        {
            currentButtonGoScale = go.transform.localScale.x;
        }
        currentButtonGo = go;
        // Only the x scale is stored, so y takes the same value and z is fixed at 1.
        Vector3 orgScale = new Vector3(currentButtonGoScale, currentButtonGoScale, 1);
        Vector3 clickedScale = new Vector3(scale * currentButtonGoScale, scale * currentButtonGoScale, 1);

        Sequence sequence = DOTween.Sequence();
        sequence.Append(go.transform.DOScale(clickedScale, 0.2f));
        sequence.Append(go.transform.DOScale(orgScale, 0.3f).SetEase(Ease.OutBack));
        if (playSound)
        {
            AudioClip clip = (AudioClip)Resources.Load("audio/sfx/click");

            Debug.Log(clip);
            HjUtil.PlayAudioGlobal(clip);
        }
    }
}
