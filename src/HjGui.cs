/*
 * Static UI helpers. One instantiates the MemberTips prefab under the object named Canvas while
 * keeping its local layout. The other two show or hide the loading object held by HjGlobal, and
 * ShowLoading also clears cancelLoading before showing it.
 */
using UnityEngine;

public class HjGui : MonoBehaviour
{
	public static void ShowMemberTip()
	{
		Transform canvasTrans = GameObject.Find("Canvas").transform;

		GameObject memberTip = GameObject.Instantiate(Resources.Load("gui/MemberTips")) as GameObject;
		memberTip.transform.SetParent(canvasTrans, false);
	}
    
	public static void ShowLoading()
    {
        HjGlobal.GetInstance().cancelLoading = false;
        if (HjGlobal.GetInstance().currentLoading)
        {
            HjGlobal.GetInstance().currentLoading.SetActive(true);
        }
    }
    
    public static void HideLoading()
    {
        if (HjGlobal.GetInstance().currentLoading)
        {
            HjGlobal.GetInstance().currentLoading.SetActive(false);
        }
    }
}
