/*
 * Opens a study-map level when its icon is pressed. Outside free mode, an icon whose dayIdx is
 * past the progress dayIdx is locked and only plays its attached AudioSource, if it has one.
 * Otherwise chapter.GoPlayer receives sceneInfo and both indices.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

public class MapIcon : MonoBehaviour, IPointerDownHandler, IPointerUpHandler{

    public Chapter chapter;
    public int dayIdx = 0;
    public int levelIdx = 0;
    public JToken sceneInfo;

    public void OnPointerDown(PointerEventData eventData)
    {
        Com.Dravotix.DataStudyMap studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
        // Example: with progress dayIdx 3, icons with dayIdx 3 or less open, while dayIdx 4 only
        // plays the sound.
        if (!studyMapProgress.freemode && dayIdx > studyMapProgress.dayIdx)
        {
            AudioSource source = this.GetComponent<AudioSource>();
            if(source != null)
            {
                source.Play();
            }
        }
        else
        {
            if (chapter != null)
            {
                chapter.GoPlayer(sceneInfo, dayIdx, levelIdx);
            }
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
    }

    void Start () {}

    void Update () {}
}
