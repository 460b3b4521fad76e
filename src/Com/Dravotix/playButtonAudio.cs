/*
 * Plays a gender-specific sound when a button is clicked. Start adds an AudioSource to the object
 * in me, picks the boy or girl clip from the current profile's sex, and hooks playback to the
 * button's click event.
 */
using UnityEngine;
using UnityEngine.UI;
using Com.Dravotix;

namespace Com.Dravotix{
    public class playButtonAudio : MonoBehaviour
    {
        [SerializeField]
        AudioClip _audioBoyClip;
        [SerializeField]
        AudioClip _audioGirlClip;
        [SerializeField]
        [Range(0,1)]
        float _volume=1;
        public GameObject me;
        AudioSource _audioSource;
        Button click_button;

        private void Start() {
            click_button=me.GetComponent<Button>();
            _audioSource =me.AddComponent<AudioSource>();
             // The clip, volume and playOnAwake are set only when both clips are assigned.
             if(_audioBoyClip!=null&&_audioGirlClip!=null)
             {
                 // Only the Male value selects the boy clip; any other stored sex gets the girl
                 // clip.
                 if(HjGlobal.GetInstance().currentProfile.sex==(int)Profile.GenderType.Male)
                 {
                       _audioSource.clip = _audioBoyClip;

                 }
                 else 
                 {
                     _audioSource.clip= _audioGirlClip;
                 }
                _audioSource.playOnAwake = false;
                _audioSource.volume = _volume;
             }
            click_button.onClick.AddListener(playAudio);
        }
        private void playAudio()
        {
            _audioSource.Play();
        }
    }
}
