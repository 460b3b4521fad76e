using UnityEngine;
using System.IO;
using System.Net;
using System.Collections;
using UnityEngine.SceneManagement;
using DG.Tweening;

public class NetworkCheck : MonoBehaviour
{
    private string site = "https://baidu.com";
    private float checkInterval = 3f;
    private int retryCount = 0;
    private bool uiShowed = false;
    private Transform networkUi;
    // Use this for initialization
    void Start()
    {
        networkUi = this.transform.Find("ui");
    }

    void OnEnable()
    {
        StartCoroutine(CheckConnection(site));
    }

    /// <summary>
    /// 检查网络,失败会重试
    /// 如果连续两次都失败，认为是无网络情况, 然后弹出UI
    /// 如果重新连接上了，就重加载场景
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    IEnumerator CheckConnection(string url)
    {
        // GetHtmlFromUri is a blocking request, so it runs off the main thread while this waits a
        // frame at a time. It returns null on any exception or on a status outside 200–298.
        var check = System.Threading.Tasks.Task.Run(() => GetHtmlFromUri(url));
        while (!check.IsCompleted) yield return null;
        if (check.Result == null)
        {
            retryCount++;

            // The offline UI shows only after the second failure in a row, and only once.
            // retryCount is never reset, so after that any single failure counts.
            if (retryCount > 1 && !uiShowed) {
                ShowNetworkUI();
                HjUtil.PlayAudioGlobal((AudioClip)Resources.Load("audio/voice/nonetwork"));
                uiShowed = true;

                HjGlobal.GetInstance().offline = true;
                
            }
            Debug.Log("----hjlog, no network");
            yield return new WaitForSeconds(checkInterval);
            // Starts a new coroutine instead of looping, so a check every 3 s keeps going while
            // offline.
            StartCoroutine(CheckConnection(site));
        }
        else
        {
            Debug.Log("----hjlog, online");
            HjGlobal.GetInstance().offline = false;
            // A success after the offline UI was shown hides it and reloads the active scene;
            // otherwise the check goes away, so the next DoNetwordCheck starts a new one.
            if (uiShowed)
                StartCoroutine(HideNetworkUI());
            else
                Destroy(gameObject);
            yield return null;
        }
    }

    void ShowNetworkUI() {
        networkUi.DOLocalMoveY(0, 0.5f).SetEase(Ease.InQuad);
    }

    IEnumerator HideNetworkUI() {
        networkUi.DOLocalMoveY(-120, 0.5f).SetEase(Ease.InQuad);

        yield return new WaitForSeconds(0.6f);
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }


    public string GetHtmlFromUri(string resource)
    {
        string html = null;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(resource);
        try
        {
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                // Counts 200–298 as success. Status 299 counts as failure.
                bool isSuccess = (int)resp.StatusCode < 299 && (int)resp.StatusCode >= 200;
                if (isSuccess)
                {
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                    {
                        //We are limiting the array to 80 so we don't have
                        //to parse the entire html document feel free to 
                        //adjust (probably stay under 300)
                        char[] cs = new char[80];
                        // At most 80 chars are read. Unfilled slots stay '\0' and are still added
                        // to the result.
                        reader.Read(cs, 0, cs.Length);
                        foreach (char ch in cs)
                        {
                            html += ch;
                        }
                    }
                }
            }
        }
        catch
        {
            return null;
        }

        return html;
    }
}
