/*
 * Shows the current scene's content full-screen in a UniWebView and reacts to messages the page
 * sends. Start builds the view and loads the URL that HjUtil.UrlForScene makes from HjGlobal's
 * currentScene. It then listens for messages on the action path that carry a cmd argument. For a
 * scene-back command it only returns. For hj_scene_done it reports the scene done, advances the
 * study map and broadcasts EVT_SCENE_DONE before returning. Returning activates the scene stored
 * under "player" in BackSceneHash, closes the view and unloads the Player scene.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using com.ootii.Messages;

using Newtonsoft.Json.Linq;
using Com.Dravotix;

public class PlayerController : MonoBehaviour
{
    private UniWebView webView;


    void Start()
    {
        GameObject webViewGameObject = new GameObject("UniWebView");
        UniWebView.SetAllowAutoPlay(true);
        UniWebView.SetAllowInlinePlay(true);
        webView = webViewGameObject.AddComponent<UniWebView>();
        webView.SetAllowFileAccessFromFileURLs(true);
        webView.Frame = new Rect(0, 0, Screen.width, Screen.height);

        webView.BackgroundColor = Color.black;

        DataScene d_scene = HjGlobal.GetInstance().currentScene;
        string urlToLoad = HjUtil.UrlForScene(d_scene);

        webView.Load(urlToLoad);
        webView.Show(true, UniWebViewTransitionEdge.Top, 0.5f);

        // When the page asks to close the view, the field is cleared and returning true lets the
        // close go ahead.
        webView.OnShouldClose += (view) =>
        {
            webView = null;
            return true;
        };

        webView.OnMessageReceived += (view, message) =>
        {
            // Messages on any other path are ignored. The cmd argument picks the branch.
            if (message.Path.Equals("action"))
            {
                Debug.Log(message);
                string cmd = message.Args["cmd"];
                if (cmd == "scene-back" || cmd == "hj_scene_done")
                {
                    if (cmd == "scene-back")
                    {
                        Debug.Log("scene back: " + d_scene.uuid);
                        GoPreviousScene();
                    }
                    else if (cmd == "hj_scene_done")
                    {
                        // The uuid the page reports is passed on, not d_scene.uuid.
                        string sceneUUID = message.Args["scene_uuid"];
                        HjEvent.SceneDone(sceneUUID);


                    // dayIdx and levelIdx come from the scene captured when Start ran, not from
                    // the message.
                    Hashtable p = new Hashtable(){
                        {"scene_uuid" , sceneUUID},
                        {"dayIdx", d_scene.dayIdx},
                        {"levelIdx", d_scene.levelIdx}
                    };
                    // The study map is advanced before EVT_SCENE_DONE is sent.
                    HjUtil.UpdateStudyMapGoNext(sceneUUID);
                    MessageDispatcher.SendMessageData("EVT_SCENE_DONE", p, 0f);

                        GoPreviousScene();
                    }
                }
            }

        };

        HjUtil.LogEvent("play");
    }


    void GoPreviousScene()
    {

        // When the "player" entry is null, the active scene is left unchanged and only the view
        // and the Player scene are closed.
        string previousSceneName = HjGlobal.GetInstance().BackSceneHash["player"];
        if (previousSceneName != null)
        {
            Scene backScene = SceneManager.GetSceneByName(previousSceneName);
            SceneManager.SetActiveScene(backScene);
        }

        // Hide must run before CloseWebView, because CloseWebView clears the field.
        webView.Hide(false, UniWebViewTransitionEdge.None, 0.4f);
        CloseWebView();
        SceneManager.UnloadSceneAsync("Player");

    }

    private void CloseWebView()
    {
        Destroy(webView);
        webView = null;
    }

    /// <summary>
    /// Runs even after GoPreviousScene has already closed the view, so CloseWebView must tolerate a
    /// null field.
    /// </summary>
    private void OnDestroy()
    {
        CloseWebView();
    }

    // Update is called once per frame
    void Update()
    {

    }
}
