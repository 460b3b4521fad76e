using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;        // SceneManager

public class BtnBack : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        //   添加点击事件
        GetComponent<Button>().onClick.AddListener(delegate () {
            //  切换场景
            SceneManager.LoadScene(HjGlobal.GetInstance().BackSceneHash[SceneManager.GetActiveScene().name.ToLower()]);
        });
    }

}
