// Stand-in for the Unity engine (not a rebuild): UnityEngine.Audio, named by a using only.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}
