/*
 * Keeps one sound manager alive across scene loads, with one source for effects and one for
 * looping music. Effects go through HjUtil.PlayAudio and obey the audio setting; music obeys the
 * music setting.
 */
using UnityEngine;

public class SoundManager: MonoBehaviour {
	public AudioSource sfxSource;
	public AudioSource musicSource;
	public static SoundManager instance = null;

	void Awake () {
		// The first instance becomes the shared one, and later copies destroy themselves.
		if (instance == null) {
			instance = this; 
		}
		else if (instance != this) {
			Destroy (gameObject); 
		}

		DontDestroyOnLoad (gameObject);
	}

	public void GlobalPlayAudio(AudioClip clip) {
		HjUtil.PlayAudio(sfxSource, clip);
	}

	public void GlobalPlayMusic(AudioClip clip) {
		// Asking for the clip already loaded does nothing, so a running track is not restarted.
		if (musicSource != null && HjGlobal.GetInstance().setting.music && clip != musicSource.clip) {
			musicSource.loop = true;
			musicSource.volume = 0.5f;

			musicSource.clip = clip;
			musicSource.Play();
		}
	}

	public void GlobalStopMusic() {
		// The clip is let go, so playing the same clip again starts it.
		if (musicSource != null) {
			musicSource.Stop();
			// Clearing the clip lets the next GlobalPlayMusic with that same clip pass its check.
			musicSource.clip = null;
		}
	}

	public void GlobalPauseMusic() {
		if (musicSource != null)
			musicSource.Pause();
	}

	public void GlobalResumeMusic() {
		// Resume is skipped while music is switched off.
		if (musicSource != null && HjGlobal.GetInstance().setting.music)
			musicSource.UnPause();
	}
}
