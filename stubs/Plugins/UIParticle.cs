// Stand-in for UIParticle (Coffee.UIExtensions): a plain UI component that keeps the particle scale
// the app sets; no particles are drawn.
using UnityEngine.UI;

namespace Coffee.UIExtensions
{
    public class UIParticle : MaskableGraphic
    {
        public float scale = 1f;
    }
}
