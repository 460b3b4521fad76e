using UnityEngine;
using Com.Dravotix;

namespace Com.Dravotix
{
    /// <summary>
    /// Empty component; it has no behaviour of its own.
    /// </summary>
    public class stopCourt : MonoBehaviour
    {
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
