/*
 * Plays random idle animations on a Spine skeleton at random intervals, with an optional still
 * pause and a matching sound. One endless coroutine started in Start waits, optionally clears the
 * animation, then picks an animation and plays the clip at the same index. When that clip
 * finishes, the callback restores "idle".
 */
using System.Collections;
using System.Collections.Generic;
using Spine.Unity;
using Spine;
using UnityEngine;
using Com.Dravotix;

namespace Com.Dravotix
{
    public class SpineRandomIdle : MonoBehaviour
    {
        public string[] IdelAnimations = new string[] { "idle" };
        public float MinWait = 3;
        public float MaxWait = 10;
        public bool EnableRandomAnimation = true;

        [SerializeField]
        AudioClip[] _audioClip;

        public bool EnableStillAnimation;
        public float MinStill = 3;
        public float MaxStill = 10;
        SkeletonAnimation charactorAnimation;
        AudioSource _audioSource;

        IEnumerator coroutine;

        void Start()
        {
            charactorAnimation = GetComponent<SkeletonAnimation>();

            if (GetComponent<AudioSource>() != null)
            {
                _audioSource = GetComponent<AudioSource>();
            }
            else
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
            }

            coroutine = animIdles(_audioSource);
            StartCoroutine(coroutine);
        }

        IEnumerator animIdles(AudioSource _audioSource)
        {
            while (true)
            {
                // Float Random.Range includes both ends, so with the defaults the wait is 3 to 10
                // seconds.
                yield return new WaitForSeconds(Random.Range(MinWait, MaxWait));
                if (EnableStillAnimation)
                {
                    // Clearing track 0 leaves the skeleton in its current pose with no animation
                    // for the still period.
                    charactorAnimation.AnimationState.ClearTrack(0);
                    yield return new WaitForSeconds(Random.Range(MinStill, MaxStill));
                }

                if (EnableRandomAnimation)
                {
                    int LastIdel = IdelAnimations.Length - 1;
                    // LastIdel + 1 equals the array length, so Rand covers every index; with one
                    // entry it is always 0.
                    int Rand = Random.Range(0, LastIdel + 1);
                    charactorAnimation.AnimationName = IdelAnimations[Rand];


                    // Clips are paired with animations by index; a null entry means that animation
                    // plays silently.
                    if (_audioClip.Length > 0)
                    {
                        if (_audioClip[Rand] != null)
                        {
                            StartCoroutine(HjUtil.PlayAudio(_audioSource, _audioClip[Rand],true, audioDone));
                        }
                    }
                }
            }
        }

        void audioDone(AudioClip clip)
        {
            charactorAnimation.AnimationName = "idle";
        }

        public void stopAnimationAudio()
        {
            // Stops only the idle loop; audio coroutines it already started keep running.
            StopCoroutine(coroutine);
        }

    }
}
