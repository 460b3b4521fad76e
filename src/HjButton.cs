using UnityEngine;
using DG.Tweening;

/// <summary>
/// Empty component; it has no behaviour of its own.
/// </summary>
public class HjButton : MonoBehaviour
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
