/*
 * Drives a Unity screen that shows textbook shelves for one subject and drills into a single study
 * map's units and scenes. Start wires the subject buttons and loads "english";
 * HjResource.GetTextbooks answers through OnJsonLoad, which rebuilds the shelves from the
 * "categories" array. Clicking a book fetches its study map, and OnStudyMapJsonLoad swaps the
 * shelf view for one Unit row per prepared unit, each holding Scene buttons. Clicking a scene
 * stores it in HjGlobal and sends LoadScenePage to this GameObject. Cover and thumbnail images
 * load in coroutines after their objects exist, so they appear later, and GoBack either leaves the
 * detail view or loads the scene mapped for this one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using Newtonsoft.Json.Linq;
using Com.Dravotix;
using UnityEngine.Networking;
using DG.Tweening;


public class TextbookController : MonoBehaviour {
	public GameObject LevelsContainer;
	public Text TextbookTitle;
	public GameObject subjectToolbar;
	public GameObject mainTitle;
	/// <summary>
	/// Captured in InitToolbar and restored by showSubjectToolbar after hideSubjectToolbar slides
	/// the title to the screen centre.
	/// </summary>
	float mainTitleX;

	public GameObject popContainer;
	public GameObject levelDonePop;
	bool popShowed = false;

	public GameObject StudyMapContainer;
	public GameObject DayLevelContainer;

	public GameObject TopScrollView;
	public GameObject SecondScrollView;

	string currentSubjectName;
	JToken textbookJson;
	public UniWebView webView;
	private string current_study_map_title = "";
	private DataScene playScene;

	public AudioSource audioSource;
  	AudioClip scrollClip;
	/// <summary>
	/// True while a study map's detail view is shown; GoBack uses it to decide between closing the
	/// detail and leaving the scene.
	/// </summary>
	bool showTextbookDetail = false;

	private int current_study_map_id;


	void Start () {
		InitToolbar ();
		// currentSubjectName starts as null, so this first call always passes LoadSubject's guard.
		LoadSubject ("english");
		Debug.Log ("---ccc1 Start");
		scrollClip =(AudioClip) Resources.Load("audio/sfx/scrolling");
	}

	void InitToolbar()
	{
		
		Transform toolbar = subjectToolbar.transform;

		// Each button skips reloading the subject already shown; LoadSubject repeats the same
		// check.
		toolbar.Find ("BtnEnglish").GetComponent <Button>().onClick.AddListener (delegate() {
			if (currentSubjectName != "english") {
				LoadSubject ("english");
			}
		});

		toolbar.Find ("BtnChinese").GetComponent <Button>().onClick.AddListener (delegate() {

			if (currentSubjectName != "chinese") {
				LoadSubject ("chinese");
			}

		});

		toolbar.Find ("BtnMath").GetComponent <Button>().onClick.AddListener (delegate() {

			if (currentSubjectName != "math") {
				LoadSubject ("math");
			}
		});

		scrollClip =(AudioClip) Resources.Load("audio/sfx/scrolling");

		//Move out of screen
		Vector3 v3Pos = SecondScrollView.transform.localPosition;
		// Sets the local x to Screen.width so the second view starts off to the right until
		// FlipLeftIn brings it in.
		SecondScrollView.transform.localPosition = new Vector3(Screen.width, v3Pos.y, v3Pos.z);
		mainTitleX = mainTitle.transform.position.x;
	}

	void LoadSubject(string subjectName)
	{
		if (currentSubjectName != subjectName) {
			HjResource.GetTextbooks (subjectName, OnJsonLoad);
			// The name is set as soon as the request is made, so a second click before the
			// callback is ignored; if the callback gets null, the old shelves stay while the
			// subject counts as loaded.
			currentSubjectName = subjectName;
		}
	}

	void OnJsonLoad(JToken jsonData){
		Debug.Log ("---ccc2 OnJsonLoad");
		Debug.Log(jsonData != null );

		// Null data leaves the previously built shelves untouched.
		if (jsonData != null) {
			textbookJson = jsonData;
			buildTopView ();
		}
	}

	public void playScrollSound(){
		audioSource.PlayOneShot(scrollClip, 0.5f);
	}

	void buildTopView()
	{
		// Destroy takes effect at the end of the frame, so removing children while iterating them
		// is allowed.
		foreach (Transform child in LevelsContainer.transform ) {
			if (child != null) {
				GameObject.Destroy (child.gameObject);
			}
		}

		JArray categories = (JArray)textbookJson ["categories"];

		for (int i = 0; i < categories.Count; i++) {
			BuildOneCategory (categories[i],i);
		}
	}
	void BuildOneCategory( JToken groupItem,int idx)
	{
		InitBookShelfL (groupItem,idx);

		// A category without "study_maps" gets only its left shelf, with no book shelves and no
		// right shelf.
		if (groupItem ["study_maps"] != null) {
			JArray Books = (JArray)groupItem ["study_maps"];
			InitBookShelfM (Books,idx);
			InitBookShelfR (groupItem,idx);
		}
	}

	void InitBookShelfL(JToken groupItem, int idx)
	{
		GameObject goShelf = Instantiate (Resources.Load ("gui/Books/BookshelfL2")) as GameObject;
		// Passing false keeps the prefab's local layout instead of preserving its world position.
		goShelf.transform.SetParent (LevelsContainer.transform,false);
		string url = HjUtil.CategoryAvatar ((string)groupItem ["id"], "25","png");
		StartCoroutine( LoadCategoryTexture(groupItem,url, goShelf.transform));
	}

	void SetDefaultCategoryTitle(JToken groupItem,Transform trans)
	{
		string title = (string)groupItem ["title"];
		if (trans != null) {
			Transform titleTrans = trans.Find ("Title");
			titleTrans.GetComponent <Text> ().text = title;
			Texture2D tex = Resources.Load ("images/category_title") as Texture2D;
			RawImage img = trans.Find("TitleImage").GetComponent<RawImage>();
			img.texture = tex;
			img.enabled = true;

			titleTrans.gameObject.SetActive (true);
		}
	}

	IEnumerator LoadCategoryTexture(JToken groupItem,string url, Transform trans) {

		// No check here ends the coroutine, so the request below is still made.
		if (trans == null) {
			yield return null;
		}

		UnityWebRequest www = UnityWebRequestTexture.GetTexture (url, true);

		yield return www.SendWebRequest ();

		// On a failed download the category falls back to its text title and a bundled image.
		if (www.isNetworkError || www.isHttpError) {
			Debug.LogWarning (url);
			SetDefaultCategoryTitle (groupItem, trans);
		} else {
			// The shelf may have been destroyed during the download, for example by a subject
			// switch, which Unity's null check detects.
			if (trans != null) {
				Texture2D tex = ((DownloadHandlerTexture)www.downloadHandler).texture;
				RawImage img = trans.Find ("TitleImage").GetComponent<RawImage> ();
				img.texture = tex;
				img.enabled = true;
			}
		}
		www.Dispose ();
	}

	void InitBookShelfM(JArray books,int idx)
	{
		int totalBooks = books.Count;
		// Books are placed two per shelf because i also advances inside the loop: 5 books give
		// shelves (0,1), (2,3) and (4) with its Bottom slot hidden.
		for (int i = 0; i < totalBooks; i++) {
			JToken book = books [i];
			GameObject goShelf = Instantiate (Resources.Load ("gui/Books/BookshelfM2")) as GameObject;
			goShelf.transform.SetParent (LevelsContainer.transform, false);

			ShowBg (book, goShelf.transform.Find ("Top"));
			i++;
			if (i < totalBooks) {
				JToken book2 = books [i];
				ShowBg (book2, goShelf.transform.Find ("Bottom"));
			} else {
				goShelf.transform.Find ("Bottom").gameObject.SetActive (false);
			}
		}
	}

	void InitBookShelfR(JToken groupItem,int idx)
	{
		GameObject goShelf = Instantiate (Resources.Load ("gui/Books/BookshelfR2")) as GameObject;
		goShelf.transform.SetParent (LevelsContainer.transform,false);
	}

		void ShowBg(JToken item,Transform trans)
		{
			string url = HjUtil.StudyMapAvatar ((string)item ["id"],"43","png");
			StartCoroutine( LoadTexture(url, trans ,item));
		}
		IEnumerator LoadTexture(string url,Transform trans , JToken item) {

			if (trans == null) {
				yield return null;
			}

			UnityWebRequest www = UnityWebRequestTexture.GetTexture(url, true);
			yield return www.SendWebRequest();

			if(www.isNetworkError || www.isHttpError) {
				Debug.LogWarning(url);
			} else {
				Texture2D tex = ((DownloadHandlerTexture)www.downloadHandler).texture;
				// The cover, its background and the click listener are set only after a successful
				// download, so a book whose image fails stays hidden and cannot be clicked.
				if (trans != null && trans.Find("Avatar") != null) {
					trans.Find("Avatar").GetComponent<ProceduralImage>().sprite = HjUtil.texture2Sprite (tex);
					trans.Find("BgBook").gameObject.SetActive(true);
					trans.Find("Avatar").gameObject.SetActive(true);
					trans.GetComponent<Button>().onClick.AddListener(
						delegate() {
							DisplayStudyMap(item,trans);
						}
					);
				}
			}
			www.Dispose();
		}

		void DisplayStudyMap(JToken book,Transform trans)
		{
			hideSubjectToolbar ();
			// The book's "id" must convert to int; it picks the study map to fetch and is kept for
			// the analytics event.
			int studyMapId = (int)book ["id"];
			showTextbookDetail = true;
			HjResource.GetStudyMap (studyMapId, OnStudyMapJsonLoad);

			current_study_map_id = studyMapId;
		}

		void OnStudyMapJsonLoad(JToken jsonData)
		{
			float levelWidth = 180f;
			float interval = 30f;

			if (jsonData != null) {
				// Clears units from any previously opened study map before building the new ones.
				foreach (Transform child in DayLevelContainer.transform ) {
					if (child != null) {
						GameObject.Destroy (child.gameObject);
					}
				}
				LevelsContainer.SetActive(false); 
				StudyMapContainer.SetActive(true);

				HjAnimation.FlipRightOut(TopScrollView);
				HjAnimation.FlipLeftIn(SecondScrollView);

				string title = (string)jsonData ["t"];
				if (title != null) {
					TextbookTitle.text = title;
					current_study_map_title = title;
				}
				

				// "prepared" gives the number of units; each unit's levels are looked up under the
				// string key "0", "1" and so on.
				int total = (int)jsonData["prepared"];

				for(int j=0;j<total;j++){
					GameObject unitGo = BuildUnit (j);
					Transform scenesContainer = unitGo.transform.Find("Scenes");
					JArray levelsData = (JArray)jsonData ["levels"][j.ToString()];
					int count = 0;
					foreach (JToken level in levelsData) {
						count++;
						GameObject goLevel = BuildScene (level);
						goLevel.transform.SetParent (scenesContainer,false);
					}
					unitGo.transform.SetParent (DayLevelContainer.transform,false);
					// Width fits the scenes plus a gap before, between and after them: 3 scenes
					// give 180*3 + 30*4 = 660.
					float unitWidth = levelWidth * count + interval * (count + 1);
					RectTransform unitRect = (RectTransform)unitGo.transform;
					unitRect.sizeDelta = new Vector2(unitWidth,unitRect.rect.height);
				}

			}
		}

		GameObject BuildUnit(int idx)
		{
			GameObject goUnit = Instantiate (Resources.Load ("textbook/Unit")) as GameObject;
			Text txt = goUnit.transform.Find ("UnitTitle/Title").GetComponent<Text> ();
			// Unit labels are 1-based, so index 0 shows "Unit 1".
			txt.text ="Unit "+(idx+1);
			return goUnit;
		}

		GameObject BuildScene(JToken level)
		{

			int idx = (int)level ["d"];
			string title = (string)level ["t"];
			string uuid = (string)level ["u"];

			GameObject levelGo = Instantiate (Resources.Load ("textbook/Scene")) as GameObject;
			// The listener captures this scene's own GameObject and level token.
			levelGo.GetComponent <Button>().onClick.AddListener (delegate() {
				GoPlayScene(levelGo,level);
			});

			Text txt = levelGo.transform.Find ("title").GetComponent<Text> ();
			txt.text = title;

			string url = HjUtil.SceneAvatar(uuid);
			StartCoroutine(LoadSceneTexture (url, levelGo.transform, level));

			return levelGo;
		}
		public void GoPlayScene(GameObject levelGo,JToken level)
		{
			HjAnimation.ClickButton(levelGo, false, 1.2f);
			// The scene is stored globally before the access check, so it stays set even when the
			// member tip is shown.
			HjGlobal.GetInstance().currentScene = HjUtil.JToken2Scene(level);
			if (HjUtil.canVisit("scene_"+ HjGlobal.GetInstance().currentScene.uuid)) {
				object[] param = new object[]{ true };
				// SendMessage invokes LoadScenePage on the components of this GameObject, passing
				// an array holding true.
				gameObject.SendMessage("LoadScenePage", param);
				HjGui.ShowLoading();
			} else {
				HjGui.ShowMemberTip ();
			}

			// The analytics event is logged whether or not the scene could be opened.
			Dictionary<string,string> dict = new Dictionary<string, string> ();
			dict ["title"] = current_study_map_title;
			dict ["id"] = current_study_map_id.ToString ();
			HjUtil.LogEvent ("textbook_study_map", dict);

		}

		IEnumerator LoadSceneTexture(string url, Transform trans , JToken item) {

			if (trans == null) {
				yield return null;
			}
			UnityWebRequest www = UnityWebRequestTexture.GetTexture(url, true);
			yield return www.SendWebRequest();

			if(www.isNetworkError || www.isHttpError) {
				Debug.LogWarning(url);
			} else {
				Texture2D tex = ((DownloadHandlerTexture)www.downloadHandler).texture;
				// Scene prefabs use a lowercase "avatar" child, unlike the book shelves' "Avatar".
				if (trans != null && trans.Find("avatar") != null) {
					trans.Find("avatar").GetComponent<ProceduralImage>().sprite = HjUtil.texture2Sprite (tex);
				}
			}
			www.Dispose();
		}

	public void GoBack(){

		if (showTextbookDetail) {
			
			showSubjectToolbar ();
			showTextbookDetail = false;
			// Resets the header to its fixed overview title in place of the study map title.
			TextbookTitle.text = "课程中心";
			LevelsContainer.SetActive(true); 
			StudyMapContainer.SetActive(false);

			HjAnimation.FlipRightIn(TopScrollView);
			HjAnimation.FlipLeftOut(SecondScrollView);

		} else {
			// With no detail open, the next scene is looked up by the active scene's lowercased
			// name.
			SceneManager.LoadScene (HjGlobal.GetInstance ().BackSceneHash [SceneManager.GetActiveScene().name.ToLower ()]);
		}
	}

	void ShowPopBk()
	{
		popShowed = true;
		popContainer.SetActive (true);
	}

	void HidePopBk()
	{
		popShowed = false;
		popContainer.SetActive (false);
	}

	public void MsgSceneBack(object[] args)
	{
		HjUtil.ResumeMusicGlobal ();
	}
	/// <summary>
	/// args[0] must be a DataScene; any exception is only logged, so the steps after the failing
	/// one are skipped.
	/// </summary>
	public void MsgSceneDone(object[] args)
	{
		try{
			DataScene scene =(DataScene) args[0];
			Debug.Log(scene);
			HjEvent.SceneDone(scene.uuid);

			ShowPopBk ();
			int coins = 5;
			HjAPI.AddBeikes (coins);
			levelDonePop.SetActive (true);

			// The popup's callback hides the backdrop and resumes music once the award display
			// finishes.
			levelDonePop.GetComponent<PopLevelDone> ().ShowAwardBeikeCoin (coins, delegate() {
				HidePopBk ();
				HjUtil.ResumeMusicGlobal ();
			});

		}catch (Exception e) {
			Debug.Log (e.ToString());
		}
	}
	void MsgLoadingClosed()
	{
		
	}

	void showSubjectToolbar()
	{
		mainTitle.transform.DOMoveX (mainTitleX, 0.3f);
		HjAnimation.ToolbarTopIn(subjectToolbar);
	}

	void hideSubjectToolbar()
	{
		// Screen.width/2 is integer division and is used as a world-space x target.
		mainTitle.transform.DOMoveX (Screen.width/2, 0.3f);
		HjAnimation.ToolbarTopOut (subjectToolbar);
	}
}
