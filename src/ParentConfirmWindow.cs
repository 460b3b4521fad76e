/*
 * Opens the parent-confirmation popup from two buttons and closes it when the PARENT_CONFIRM_CLOSE
 * message arrives. Both buttons record in HjGlobal whether a purchase should follow, show the mask
 * and popup container, and activate ParentConfirmGo. A HomeController on the same GameObject, if
 * present, is told when the popup shows and, 0.2 seconds after hiding, that it is gone.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using com.ootii.Messages;

public class ParentConfirmWindow : MonoBehaviour
{
	public Button BtnParent;
    public Button BtnParentAndBuy;
    public GameObject ParentConfirmGo;

    private GameObject maskGo;

    public GameObject popContainer;
    public bool popShowed = false;

    private HomeController hc;
    private bool goBuy = false;

    /// <summary>
    /// Listens only while enabled, so a disabled window ignores close messages.
    /// </summary>
    void OnEnable()
    {
        MessageDispatcher.AddListener("PARENT_CONFIRM_CLOSE", OnParentWindowConfirmClose);
    }

    void OnDisable()
    {
        MessageDispatcher.RemoveListener("PARENT_CONFIRM_CLOSE", OnParentWindowConfirmClose);
    }

    private void Start ()
    {
        InitToolbar();
        hc = (HomeController)gameObject.GetComponent(typeof(HomeController));
    }

    private void OnParentWindowConfirmClose(IMessage rMessage)
    {
        HidePopBk(false);
    }

    private void InitToolbar()
    {
        BtnParent.onClick.AddListener(delegate {
            HjGlobal.GetInstance().parentShouldGoBuy = false;
            ShowPopBk(false);
            ParentConfirmGo.SetActive(true);
        });

        BtnParentAndBuy.onClick.AddListener(delegate {
            HjGlobal.GetInstance().parentShouldGoBuy = true;
            ShowPopBk(false);
            ParentConfirmGo.SetActive(true);
        });

        // Mask is looked up once here as a child of this object, and both ShowPopBk and HidePopBk
        // depend on it being set.
        maskGo = transform.Find("Mask").gameObject;
    }

    /// <summary>
    /// Loads ParentCenter only when correct is true, recording the scene name with HjUtil first.
    /// </summary>
    private void GoParentCenter(bool correct)
    {
        if (correct)
        {
            HjUtil.RecordUnitySceneFor("ParentCenter");
            SceneManager.LoadScene("ParentCenter");
        }
    }

    void ShowPopBk(bool toggleLevelPop = false)
    {
        popShowed = true;
        maskGo.SetActive(true);
        popContainer.SetActive(true);
        if (hc != null)
        {
            hc.PopShowed();
        }
    }

    void HidePopBk(bool toggleLevelPop = false)
    {
        popShowed = false;
        maskGo.SetActive(false);
        popContainer.SetActive(false);
        StartCoroutine(PopHided());
    }

    public IEnumerator PopHided ()
    {
        yield return new WaitForSeconds(0.2f);
        if (hc != null)
        {
            hc.PopHided();
        }
    }
}
