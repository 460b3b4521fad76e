/*
 * Bobs this object between two positions. Start offsets it by (x, y) almost instantly, then a
 * coroutine alternately moves it back by (-x, -y) and out by (x, y) every DelayTime seconds, each
 * move taking time seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class moveRabbit : MonoBehaviour
{
    public float x=0.18f;
    public float y=-0.78f;
    public float time=0.5f;

    private bool isDown;
    IEnumerator coroutine;
    public float DelayTime=2f;

    // Start is called before the first frame update
    void Start()
    {
        transform.DOMove(new Vector3(x,y,0),0.01f).SetEase(Ease.Linear).SetRelative();
        isDown=true;
         coroutine=transObj();
        StartCoroutine(coroutine);
    }

    private IEnumerator transObj()
    {
        while(true)
        {
            yield return  new WaitForSeconds(DelayTime);
            // isDown true means the object sits at the offset; with the defaults it returns from
            // start+(0.18, -0.78) to its start after 2 seconds.
            if(isDown==true)
            {
                transform.DOMove(new Vector3(-x,-y,0),time).SetEase(Ease.Linear).SetRelative();
                isDown=false;
            }else {
                transform.DOMove(new Vector3(x,y,0),time).SetEase(Ease.Linear).SetRelative();
                isDown=true;
            }
        }
    }
    

}
