/*
 * Runs the pet screen. Start logs a pet_center event and starts the background music. Each of the
 * four action handlers plays its sound, sets the Spine animation by name and turns random idle
 * off. All handlers share the SpineRandomIdle switch and one named coroutine that turns that
 * switch back on.
 */
using System.Collections.Generic;
using UnityEngine;
using Spine.Unity;

using com.ootii.Messages;
using Com.Dravotix;
public class PetController : MonoBehaviour
{
    public AudioSource SFXAudioSource;
    public AudioSource backgroundMusicSource;
    public AudioClip eatAudio;
    public AudioClip sleepAudio;
    public AudioClip showerAudio;
    public AudioClip playAudio;
    public SkeletonAnimation targetAnimation;
    public SpineRandomIdle characterSpineIdle;
    public AudioClip backgroundMusic;

    private void Start()
    {
        HjUtil.LogEvent("pet_center", null);
        HjUtil.PlayMusicGlobal(backgroundMusic);
    }

    public void petActionFood()
    {
        HjUtil.PlayAudio(SFXAudioSource, eatAudio, false);
        targetAnimation.AnimationName = "eat";
        characterSpineIdle.EnableRandomAnimation = false;
        // A string StopCoroutine stops only coroutines that were started with the same string.
        // That is why StartCoroutine on the next line also passes the name instead of the method
        // call.
        StopCoroutine("reEnableRandomAnimation");
        StartCoroutine("reEnableRandomAnimation");

    }

    public void petActionSleep()
    {
        HjUtil.PlayAudio(SFXAudioSource, sleepAudio, false);
        targetAnimation.AnimationName = "sleep";
        characterSpineIdle.EnableRandomAnimation = false;
        StopCoroutine("reEnableRandomAnimation");
        StartCoroutine("reEnableRandomAnimation");
    }

    public void petActionShower()
    {
        HjUtil.PlayAudio(SFXAudioSource, showerAudio, false);
        targetAnimation.AnimationName = "bath";
        characterSpineIdle.EnableRandomAnimation = false;
        StopCoroutine("reEnableRandomAnimation");
        StartCoroutine("reEnableRandomAnimation");
    }

    public void petActionPlay()
    {
        HjUtil.PlayAudio(SFXAudioSource, playAudio, false);
        // The play action uses the skeleton animation named "top".
        targetAnimation.AnimationName = "top";
        characterSpineIdle.EnableRandomAnimation = false;
        StopCoroutine("reEnableRandomAnimation");
        StartCoroutine("reEnableRandomAnimation");
    }

    /// <summary>
    /// Each action stops the earlier wait, so random idle comes back three seconds after the
    /// latest tap.
    /// </summary>
    System.Collections.IEnumerator reEnableRandomAnimation()
    {
        yield return new WaitForSeconds(3);
        characterSpineIdle.EnableRandomAnimation = true;
    }
}
