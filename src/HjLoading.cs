/*
 * Creates a loading overlay under the "Canvas" object, leaves it hidden and registers it in
 * HjGlobal.currentLoading. Its close button hides it, sets cancelLoading and sends
 * MsgLoadingClosed to this GameObject.
 */
using UnityEngine;
using UnityEngine.UI;

public class HjLoading : MonoBehaviour
{
    void Start()
    {
        // 取消loading
        HjGlobal.GetInstance().cancelLoading = false;

        GameObject UICanvas = GameObject.Find("Canvas");
        if (UICanvas)
        {
            // The integer overload excludes the maximum, so one of loading1 to loading5 is picked.
            int iRand = UnityEngine.Random.Range(1, 6);
            GameObject loading = Instantiate(Resources.Load(string.Format("loading/loading{0}", iRand))) as GameObject;
            loading.SetActive(false);
            loading.transform.SetParent(UICanvas.transform, false);
            HjGlobal.GetInstance().currentLoading = loading;

            // 取消按钮
            loading.transform.Find("close").GetComponent<Button>().onClick.AddListener(() =>
            {
                loading.SetActive(false);

                // ShowWebview checks this flag and keeps the page hidden once the user has
                // cancelled.
                HjGlobal.GetInstance().cancelLoading = true;
                gameObject.SendMessage("MsgLoadingClosed");
            });
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
