/*
 * Shows a coin award popup. It plays a spoken coin announcement, sets the coin art and count text,
 * and hides itself after 3.5 seconds before calling the optional close callback. It expects child
 * objects Coins, holding Coin30 and Coin5, and Count under this transform.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using com.ootii.Messages;

using Coffee.UIExtensions;

using Newtonsoft.Json.Linq;


namespace Com.Dravotix {
    public class PopLevelDone : MonoBehaviour
    {
        /// <summary>
        /// Read once when the component is created and used to scale the coin particles.
        /// </summary>
        private float screenScaleRatio = HjUtil.ScreenScale();

        public AudioSource SFXAudioSource;

        public delegate void PopClosedCallback(); 
        public void ShowAwardBeikeCoin(int beikecoin, PopClosedCallback onClosed = null) {
            StartCoroutine(ShowAwardBeike(beikecoin, onClosed));
        }
        /// <summary>
        /// The audio runs as its own coroutine, so the 3.5-second wait runs alongside it and
        /// closing does not wait for the sound to finish.
        /// </summary>
        private IEnumerator ShowAwardBeike(int beikecoin, PopClosedCallback onClosed = null) {

            StartCoroutine(PlayBeikeCoinAudio(beikecoin));

            Transform trans = this.transform.Find("Coins");
            UIParticle particle = trans.GetComponent<UIParticle>();
            Text coinCountText = this.transform.Find("Count").GetComponent<UnityEngine.UI.Text>();
            // Particle size follows the screen scale: a ratio of 1 gives a scale of 50.
            particle.scale = 50 * screenScaleRatio;
            // Only exactly 30 shows the 30-coin art. Any other amount shows the 5-coin art; the
            // text shows the amount given.
            if (beikecoin == 30) {
                trans.Find("Coin30").gameObject.SetActive(true);
                trans.Find("Coin5").gameObject.SetActive(false);
                coinCountText.text = "x 30";
            } else {
                trans.Find("Coin30").gameObject.SetActive(false);
                trans.Find("Coin5").gameObject.SetActive(true);
                coinCountText.text = "x " + beikecoin;
            }

            yield return new WaitForSeconds(3.5f);
            this.gameObject.SetActive(false);
            if (onClosed != null) {
                onClosed();
            }
        }

        /// <summary>
        /// After 0.5 seconds, plays a clip sequence: a random start voice, the clip named by the
        /// amount plus coin (30 gives 30coin), then the beikebi clip. Amounts under 30 also add a
        /// random end voice; 30 and above do not.
        /// </summary>
        private IEnumerator PlayBeikeCoinAudio(int coinCount) {
Debug.Log("----cccc, 6");
            yield return new WaitForSeconds(0.5f);
Debug.Log("----cccc, 7");
            var startSequence = Random.Range(1, 3); // 1..2
            var endSequence = Random.Range(0, 3);   // 0..2

            var coinSoundName = coinCount.ToString() + "coin";
            if (coinCount >= 30) {
                AudioClip[] audioClipList = new AudioClip[] {
                    (AudioClip)Resources.Load("award/audio/voice/start_" + startSequence),
                    (AudioClip)Resources.Load("award/audio/coin/" + coinSoundName),
                    (AudioClip)Resources.Load("award/audio/coin/beikebi"),
                };
                StartCoroutine(HjUtil.PlayAudio(SFXAudioSource, audioClipList));
                
            } else {
                AudioClip[] audioClipList = new AudioClip[] {
                    (AudioClip)Resources.Load("award/audio/voice/start_" + startSequence),
                    (AudioClip)Resources.Load("award/audio/coin/" + coinSoundName),
                    (AudioClip)Resources.Load("award/audio/coin/beikebi"),
                    (AudioClip)Resources.Load("award/audio/voice/end_" + endSequence),
                };
                StartCoroutine(HjUtil.PlayAudio(SFXAudioSource, audioClipList));
            }

        }
    }
}
