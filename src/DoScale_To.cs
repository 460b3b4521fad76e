using UnityEngine;
using Com.Dravotix;
using DG.Tweening;

/// <summary>
/// Grows this object once to scale_per times its starting scale, shaped by myCurve.
/// </summary>
public class DoScale_To : MonoBehaviour
{
    public AnimationCurve myCurve;
    public float scale_time = 2f;
    public float scale_per = 1.1f;
    public float delaytime =2f;

    // Start is called before the first frame update
    void Start()
    {
        float orgX = transform.localScale.x;
        float orgY = transform.localScale.y;
        // With the defaults, a scale of 1 reaches 1.1 over 2 seconds.
        float targetX = orgX*scale_per;
        float targetY = orgY*scale_per;

        transform.DOScale(new Vector2(targetX,targetY), scale_time).SetEase(myCurve);

    }

    // Update is called once per frame
    void Update()
    {
    }
}
