// Stand-in for the carousel view (namespace FM): a plain component that records the card index the
// app selects. Host/test API: SelectedIndex, SelectAnimated (the last SelectIndex arguments).
using UnityEngine;

namespace FM
{
    public class CarouselView : MonoBehaviour
    {
        public int SelectedIndex { get; private set; } = -1;
        public bool SelectAnimated { get; private set; }

        public void SelectIndex(int index, bool animated)
        {
            SelectedIndex = index;
            SelectAnimated = animated;
        }
    }
}
