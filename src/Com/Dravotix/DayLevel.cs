using UnityEngine;
using Com.Dravotix;

namespace Com.Dravotix
{
    /// <summary>
    /// Data holder with no behaviour of its own.
    /// </summary>
    public class DayLevel : MonoBehaviour
    {
        public int levelIdx;
        public float levelPercentage;
        public bool isGift;

        // Start is called before the first frame update
        void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {
        }
    }
}
