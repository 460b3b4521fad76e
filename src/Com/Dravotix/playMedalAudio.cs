/*
 * Plays one assigned sound each time the button on this object is clicked, using an AudioSource
 * added in Start.
 */
using UnityEngine;
using UnityEngine.UI;


namespace Com.Dravotix{
    public class playMedalAudio : MonoBehaviour
    {
        [SerializeField]
        AudioClip _audioClip;
        [SerializeField]
        [Range(0,1)]
        float _volume=1;
        AudioSource _audioSource;
        Button click_button;

        private void Start() {
            _audioSource =gameObject.AddComponent<AudioSource>();
            click_button =gameObject.GetComponent<Button>();
             // Without an assigned clip the source keeps its defaults, but the click listener is
             // still registered.
             if(_audioClip!=null)
             {
                _audioSource.clip = _audioClip;
                _audioSource.volume = _volume;
                _audioSource.playOnAwake = false;
             }
            click_button.onClick.AddListener(playAudio);
        }
        private void playAudio()
        {
            _audioSource.Play();
        }
    }
}
