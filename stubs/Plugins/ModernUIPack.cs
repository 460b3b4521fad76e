// Stand-in for Modern UI Pack (Michsky.UI.ModernUIPack): ProgressBar keeps currentPercent and
// SwitchAnim keeps isOn, the values the app sets; nothing is drawn or animated.
using UnityEngine;

namespace Michsky.UI.ModernUIPack
{
    public class ProgressBar : MonoBehaviour
    {
        public float currentPercent;
    }

    public class SwitchAnim : MonoBehaviour
    {
        public bool isOn;
    }
}
