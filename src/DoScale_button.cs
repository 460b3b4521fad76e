/*
 * After a delay, shrinks this object and grows it back once, using myobj's scale as the base size.
 */
using UnityEngine;
using DG.Tweening;
using Com.Dravotix;

public class DoScale_button : MonoBehaviour
{
    public GameObject myobj;
    public float scale_time = 0.2f;
    public float scale_per = 0.2f;
    public float delaytime =2f;

    // Start is called before the first frame update
    void Start()
    {
        float orgX = myobj.transform.localScale.x;
        float orgY = myobj.transform.localScale.y;
        // With the default scale_per of 0.2 and a base scale of 1, the target is 0.2, so the
        // object shrinks to a fifth.
        float targetX = orgX*scale_per;
        float targetY = orgY*scale_per;
         Sequence sequence = DOTween.Sequence().SetDelay(delaytime);
        // Each step takes scale_time, so the pulse lasts twice scale_time and starts after
        // delaytime seconds.
        sequence.Append(transform.DOScale(new Vector2(targetX, targetY), (scale_time)).SetEase(Ease.InQuad));
        sequence.Append(transform.DOScale(new Vector2(orgX, orgY), (scale_time)).SetEase(Ease.InOutQuad));
    }

    // Update is called once per frame
    void Update()
    {
    }
}
