/*
 * Builds a horizontal carousel of level cards for one of three subjects from the subjects JSON
 * fetched through HjResource.GetSubjects, and lets the user change the profile's current study map
 * by tapping a card. Start wires the toolbar, then requests the JSON. OnJsonLoad stores the JSON
 * in subjectJson and picks the subject that contains the profile's current_study_map_id.
 * LoadSubject finds that map's index, rebuilds the cards and, after a half-second wait, selects it
 * in the carousel. A card tap updates global state and the saved profile and requests the new
 * map's JSON; when that arrives, the controller object is told by SendMessage.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using FM;
using Com.Dravotix;
using BestHTTP;

/// <summary>
/// Expects LevelsContainer to hold only the generated cards and carouselViewContainer to carry a
/// CarouselView.
/// </summary>
public class SubjectsController : MonoBehaviour
{
    public GameObject LevelsContainer;
    public GameObject carouselViewContainer;
    public GameObject subjectToolbar;
    public GameObject controller;

    /// <summary>
    /// Assigned at the start of every loadSubjectLevels call and later used by setViewSelect and
    /// SwitchStudyMap.
    /// </summary>
    private CarouselView cView;
    /// <summary>
    /// Holds the cards of the shown subject in JSON order, so a list position equals the study_maps
    /// index passed to SwitchStudyMap.
    /// </summary>
    private List<GameObject> levelGos;
    private string currentSubjectName;
    /// <summary>
    /// Stays null until OnJsonLoad receives non-null data; until then loadSubjectLevels clears the
    /// cards and builds none.
    /// </summary>
    private JToken subjectJson;

    /// <summary>
    /// Set when the new study map JSON arrives and cleared once the controller has been sent its
    /// message.
    /// </summary>
    private bool newStudyMapJsonLoaded;
    private bool newStudyProgressLoaded;

    void Start()
    {
        InitToolbar();
        LoadSubjectJsonData();
    }

    void Update()
    {
    }

    void InitToolbar()
    {
        var toolbar = subjectToolbar.transform;
        // Each button ignores clicks on the subject already shown, so its cards are not destroyed
        // and rebuilt.
        toolbar.Find("BtnEnglish").GetComponent<Button>().onClick.AddListener(() => { 
            if (currentSubjectName != "english"){
                LoadSubject("english");
            }
        });

        toolbar.Find("BtnChinese").GetComponent<Button>().onClick.AddListener(() => { 
            if (currentSubjectName != "chinese"){
                LoadSubject("chinese");
            }
        });

        toolbar.Find("BtnMath").GetComponent<Button>().onClick.AddListener(() => { 
            if (currentSubjectName != "math")
            {
                LoadSubject("math");
            }
        });
    }

    void LoadSubjectJsonData()
    {
        // The result comes back through OnJsonLoad, which makes the first LoadSubject call.
        HjResource.GetSubjects(OnJsonLoad);
    }

    void OnJsonLoad(JToken jsonData)
    {
        if (jsonData != null)
        {
            bool  found = false;
            subjectJson = jsonData;
            var studyMapId = HjGlobal.GetInstance().currentProfile.current_study_map_id;

            var categories = jsonData["categories"];
            // When the profile's current map is found in one of the three subjects, that subject is
            // shown; otherwise English is shown by default.
            foreach (JProperty subjectProp in categories)
            {
                var subjectName = subjectProp.Name;
                var study_maps = subjectProp.Value["study_maps"];
                foreach (JToken level in study_maps)
                {
                    // The (int) cast requires every study map to carry a numeric id.
                    if ((int)level["id"] == studyMapId)
                    {
                        if (subjectName == "english")
                        {
                            found = true;
                            LoadSubject("english");
                            break;
                        }
                        else if (subjectName == "chinese")
                        {
                            found = true;
                            LoadSubject("chinese");
                            break;
                        }
                        else if(subjectName == "math"){
                            found = true;
                            LoadSubject("math");
                            break;
                        }
                        break;
                    }
                }
            }

            if (!found){
                LoadSubject("english");
            }
        }
    }

    /// <summary>
    /// loadSubjectLevels sets currentSubjectName itself, because it reads the field before this
    /// method's assignment runs.
    /// </summary>
    public void LoadSubject(string subjectName){
        var idx = FindIdxInSubject(subjectName);
        loadSubjectLevels(subjectName, idx);
        currentSubjectName = subjectName;
    }

    /// <summary>
    /// Returns 0 when subjectJson, its categories or the subject is missing, or when no id matches.
    /// For example, ids [4, 9, 12] with current id 12 give 2.
    /// </summary>
    int FindIdxInSubject(string subjectName)
    {
        //提前计算好idx

        int curIdx = 0;
        var studyMapId = HjGlobal.GetInstance().currentProfile.current_study_map_id;
        if (subjectJson != null){
            if(subjectJson["categories"] != null){
                var subjectJsonData = subjectJson["categories"][subjectName];
                if (subjectJsonData != null){
                    int idx = 0;
                    var levels = subjectJsonData["study_maps"];
                    foreach (JToken level in levels)
                    {
                        if ((int)level["id"] == studyMapId)
                        {
                            curIdx = idx;
                            break;
                        }
                        idx++;
                    }
                }
            }
        }

        return curIdx;
    }

    void loadSubjectLevels(string subjectName, int currentIdx)
    {
        currentSubjectName = subjectName;
        float cardWidth = 315, cardGap = 50;
        // Screen.width / 2 is integer division. With a width of 1080 this gives 540 + 157.5 + 100
        // = 797.5, and a width of 1081 gives the same value.
        float xOrigin = Screen.width / 2 + cardWidth / 2 + 100;
        float yOrigin = -221;
        cView = carouselViewContainer.GetComponent<CarouselView>();

        //remove all levels
        foreach (Transform child in LevelsContainer.transform)
        {
            if (child != null){
                Destroy(child.gameObject);
            }
        }

        if (subjectJson == null) return;
        // Requires currentSubjectName to be a key under categories.
        var subjectJsonData = subjectJson["categories"][currentSubjectName];
        JArray data = (JArray)subjectJsonData["study_maps"];
        if (data == null) return;

        levelGos = new List<GameObject>();
        var xPos = xOrigin;
        var yPos = yOrigin;

        var currentStudyMapId = HjGlobal.GetInstance().currentProfile.current_study_map_id;
        // Each card sits cardWidth + cardGap = 365 units right of the one before it, so with
        // xOrigin 797.5 the cards land at 797.5, 1162.5, 1527.5 and so on.
        for (var i = 0; i < data.Count; i++)
        {
            var go = AddLevel(data[i], i);
            go.transform.localPosition = new Vector3(xPos, yPos, 0);
            levelGos.Add(go);

            var cLevel = (JObject)data[i];
            xPos += cardGap + cardWidth;
            if ((int)cLevel["id"] == currentStudyMapId)
            {
                go.transform.Find("current").gameObject.SetActive(true);
            }

            //set colors
            setGoColor(go, i);
        }

        var rect = LevelsContainer.GetComponent<RectTransform>();
        // The width is the x after the last card plus xOrigin. For three cards with xOrigin 797.5
        // that is 1892.5 + 797.5 = 2690.
        rect.sizeDelta = new Vector2(xPos + xOrigin, rect.rect.height);
        // The carousel is enabled on this frame, but the selection waits in setViewSelect.
        StartCoroutine(setViewSelect(currentIdx));
        cView.enabled = true;
    }

    /// <summary>
    /// Returns the study_maps of the categories child whose title equals subjectName, or null when
    /// no child matches.
    /// </summary>
    JArray GetLevels(string subjectName){
        var subjectsData = subjectJson["categories"];
        foreach (JToken subjectData in subjectsData)
        {
            if ((string)subjectData["title"] == subjectName)
            {
                return (JArray)subjectData["study_maps"];
            }
        }

        return null;
    }

    /// <summary>
    /// Waits half a second, then selects with animation the index that FindIdxInSubject found.
    /// </summary>
    IEnumerator setViewSelect(int idx){
        yield return new WaitForSeconds(0.5f);
        cView.SelectIndex(idx, true);
    }

    void setGoColor(GameObject levelGo, int idx){
        // Card indices 10 and above all fall back to palette row 0. Card 11 therefore gets row 0,
        // not row 1.
        if (idx >= 10)
        {
            idx = 0;
        }
        Color color1;
        // Colour strings are stored without the leading #. Column 0 colours the rings, column 1
        // the top and column 2 the four circles.
        ColorUtility.TryParseHtmlString("#" + colors[idx, 0], out color1);

        Color color2;
        ColorUtility.TryParseHtmlString("#" + colors[idx, 1], out color2);

        Color color3;
        ColorUtility.TryParseHtmlString("#" + colors[idx, 2], out color3);

        (levelGo.transform.Find("top").GetComponent<ProceduralImage>()).color = color2;

        (levelGo.transform.Find("ring1/circle1").GetComponent<ProceduralImage>()).color = color3;
        (levelGo.transform.Find("ring1/circle2").GetComponent<ProceduralImage>()).color = color3;
        (levelGo.transform.Find("ring2/circle1").GetComponent<ProceduralImage>()).color = color3;
        (levelGo.transform.Find("ring2/circle2").GetComponent<ProceduralImage>()).color = color3;

        (levelGo.transform.Find("ring1/ring").GetComponent<ProceduralImage>()).color = color1;
        (levelGo.transform.Find("ring2/ring").GetComponent<ProceduralImage>()).color = color1;
    }

    /// <summary>
    /// Ten rows of three hex colours, one row for each card index from 0 to 9.
    /// </summary>
    private string[,] colors = { 
        { "B6EE85", "A9E575", "85C74C" }, { "8EE79C", "5ED971", "43BD56" },  { "A6CAFF", "6DA7FC", "518CE2" }, { "FFE57E", "FFC15A", "FEAB1F" },
        { "68E8E4", "50D9D4", "30B8B3" }, { "FFAABE", "FC7F9C", "EF6585" },  { "BEADF4", "A892ED", "8C72DD" }, { "38C7E8", "1FAECF", "0894B5" },
        { "FFAB57", "FD9126", "E77606" }, { "FF8282", "FF6868", "ED4E4E" }
    };

    /// <summary>
    /// Instantiates the SubjectLevel prefab from Resources under LevelsContainer and resets the
    /// scale to 1 after reparenting.
    /// </summary>
    GameObject AddLevel(JToken level, int idx)
    {
        string title = (string)level["title"];
        GameObject go = Instantiate(Resources.Load("gui/SubjectLevel")) as GameObject;
        go.transform.SetParent(LevelsContainer.transform);
        go.transform.localScale = new Vector3(1, 1, 1);
        go.transform.Find("title").GetComponent<Text>().text = title;
        go.transform.Find("desc").GetComponent<Text>().text = (string)level["desc"];

        //knowledge 
        var knowledgesStr = (string)level["knowledges"];
        if (knowledgesStr != null){
            // Splits on the full-width comma '，', not the ASCII one. Entries fill labels t1, t2
            // and so on in order, so the prefab needs a label for every entry.
            var knowledges = knowledgesStr.Split('，');
            int kIdx = 0;
            foreach (var k in knowledges) {
                kIdx += 1;
                var label = go.transform.Find("knowledges/t" + kIdx.ToString());
                label.GetComponent<Text>().text = k;
                label.gameObject.SetActive(true);
            }
        }

        // idx is captured for each card, so a click passes that card's position in study_maps.
        go.GetComponent<Button>().onClick.AddListener(() =>
            {
                SwitchStudyMap(idx);
            }
        );
        return go;
    }

    /// <summary>
    /// Runs only after OnStudyMapJsonLoad has stored the new map. Clearing the flag means one load
    /// produces one message.
    /// </summary>
    private void TryReloadChapterScene(){
        if (newStudyMapJsonLoaded){
            controller.SendMessage("switch_studp_map");
            this.newStudyMapJsonLoaded = false;
        }
    }

    /// <summary>
    /// chapterDayIdx is reset even when the tapped card turns out to be the current map and the
    /// method returns early.
    /// </summary>
    void SwitchStudyMap(int idx){
        HjGlobal.GetInstance().chapterDayIdx = -1;
        Debug.Log("---Todo, 切换并加载新的 StudyMap JSON, " + currentSubjectName + " " + idx);

        //先判断是否switch
        var studyMapId = (int)subjectJson["categories"][currentSubjectName]["study_maps"][idx]["id"];
        if (studyMapId == HjGlobal.GetInstance().currentProfile.current_study_map_id)
        {
            return;
        }

        // The local switch, the fetch of the map JSON, the profile save and the server update all
        // start here. The reload waits only on OnStudyMapJsonLoad, not on the server reply.
        HjGui.ShowLoading();
        HjGlobal.GetInstance().SetCurrentStudyMap(studyMapId);
        HjResource.GetStudyMap(studyMapId, OnStudyMapJsonLoad);
        HjLocal.SaveCurrentProfile();

        Debug.Log(string.Format("---cccc, 切换到: {0}", studyMapId));
        HjRequest.UpdateCurrentStudyMap(studyMapId, (HTTPRequest req, HTTPResponse resp) =>
        {
            var state = req.State;
            if (state == HTTPRequestStates.Finished){
                if (resp.IsSuccess){
                }
            }
        });

        //UI
        cView.SelectIndex(idx, true);
        var idxInternal = 0;
        // Only the tapped card keeps its current marker visible and all others are hidden,
        // matching the marker set in loadSubjectLevels.
        foreach (GameObject levelGo in levelGos)
        {
            if (idxInternal == idx){
                levelGo.transform.Find("current").gameObject.SetActive(true);
            }else{
                levelGo.transform.Find("current").gameObject.SetActive(false);
            }
            idxInternal++;
        }
    }

    private void OnStudyMapJsonLoad(JToken jsonData){
        // Null data leaves the flag unset, so the controller gets no message for this switch.
        if (jsonData != null) {
            HjGlobal.GetInstance().currentStudyJson = jsonData;
            this.newStudyMapJsonLoaded = true;
            TryReloadChapterScene();
        }
    }
}
