/*
 * Replays one Spine animation on track 0 at a fixed interval for as long as the object's coroutine
 * runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Com.Dravotix;
using Spine;
using Spine.Unity;


namespace Com.Dravotix
{
    public class stateAnimationInterval : MonoBehaviour
    {
        public AnimationReferenceAsset blinkAnimation;
        public float WaitTime;

        SkeletonAnimation skeletonAnimation;
        IEnumerator coroutine;

        // Start is called before the first frame update
        void Start()
        {
            // WaitTime is read once here, so changing it later does not alter the running loop's
            // interval.
            coroutine = BlinkLoop(WaitTime);
            StartCoroutine(coroutine);

        }

       public  IEnumerator BlinkLoop(float waitTime)
        {
            skeletonAnimation = GetComponent<SkeletonAnimation>();
            // Without a SkeletonAnimation on this object the loop ends at once.
            if (skeletonAnimation == null)
            {
                yield break;
                
            }
            while (true)
            {
                        // Played without looping, so each cycle plays it once and restarts it
                        // every waitTime seconds.
                        skeletonAnimation.AnimationState.SetAnimation(0, blinkAnimation, false);
                yield return new WaitForSeconds(waitTime);
            }
        }
    }
}
