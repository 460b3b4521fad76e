/*
 * Membership prompt that plays a parent-tips sound each time it is enabled. Tapping the tip's
 * background swaps the tip window for the parent-confirmation window, and Close deactivates and
 * destroys the whole prompt.
 */
using UnityEngine;
using UnityEngine.UI;
using com.ootii.Messages;

public class GoMembership : MonoBehaviour
{

    GameObject parentWindow;
    GameObject tipsWindow;

    private void OnEnable()
    {
        HjUtil.PlayAudioGlobal((AudioClip)Resources.Load("audio/parent_tips"));
    }

    // Use this for initialization
    void Start()
    {
        // Both children are found by name, so a renamed child makes .gameObject throw here.
        parentWindow = transform.Find("ParentConfirm").gameObject;
        tipsWindow = transform.Find("GoMembership").gameObject;

        transform.Find("GoMembership/bg").GetComponent<Button>().onClick.AddListener(() =>
        {
            ClickShowParentConfirm();
        });

        transform.Find("GoMembership/Close").GetComponent<Button>().onClick.AddListener(() =>
        {
            ClickHide();
        });
    }

    /// <summary>
    /// 点击显示家长验证界面
    /// </summary>
    void ClickShowParentConfirm()
    {
        if (parentWindow)
        {
            // tipsWindow要隐藏，不然会调用ParentConfirm的mask
            tipsWindow.SetActive(false);
            parentWindow.SetActive(true);
        }
    }



    void ClickHide()
    {
        gameObject.SetActive(false);
        // Deactivating first hides it at once, because Destroy only takes effect at the end of the
        // frame.
        Destroy(gameObject);
    }



}
