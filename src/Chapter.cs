/*
 * Runs the study-map chapter screen. Start reads the profile's current map id, requests that map's
 * JSON, loads the chapter's layered art and a boy or girl Spine character, and sets up the camera.
 * When the JSON arrives, it builds the title, the path with one point per level, the award pops
 * and the arrows, then tweens the character to the current level. Taps in Update move the
 * character between points or change days, and the level pop leads to GoPlayer. MsgSceneDone
 * advances progress and chains the award pops: coins, then medals, then a pet choice, then back to
 * the map, on to the next day or the detail panel. Shared state lives mostly in the HjGlobal
 * singleton (chapterDayIdx, studyMapProgress, currentStudyJson). Many methods re-read
 * studyMapProgress from it before use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;
using Spine.Unity;
using DG.Tweening;
using BestHTTP;
using com.ootii.Messages;
using Newtonsoft.Json.Linq;
using Coffee.UIExtensions;
using Com.LuisPedroFonseca.ProCamera2D;

using Com.Dravotix;

public class Chapter : MonoBehaviour{
	public GameObject popContainer;

	public GameObject detailPanel;
	public GameObject detailContainer;
	public GameObject subjectDetail;
	/// <summary>
	/// Cache key of the form "&lt;map n&gt;_&lt;day&gt;". InitDetailPanel compares against it and
	/// skips rebuilding the unit list when the same map and day are shown again.
	/// </summary>
	public string detailShowedKey;
	/// <summary>
	/// Id of the map this screen was built for. HideDetailPanel compares it with the profile's id
	/// to decide whether to rebuild the map UI.
	/// </summary>
	int studyMapId = 1;
	/// <summary>
	/// True while the detail panel is open. Update ignores taps, and ShowPopImage leaves the level
	/// pop inactive, while it is set.
	/// </summary>
	bool detailShowed = false;

	public AnimationCurve scaleCurve;
	public AudioSource SFXAudioSource;
	public AudioSource backgroundMusicSource;
	public AudioClip[] audioClips;
	Dictionary<string, AudioClip> audios;
	JToken chapterJson;
	/// <summary>
	/// Taken from chaptersBoy or chaptersGirl by day index, and selects the resource folder
	/// "chapter/&lt;idx&gt;/" for art and path JSON.
	/// </summary>
	int currentChapterIdx = 1;
	GameObject elements;
	Transform character;
	SkeletonAnimation characterAnimation;
	GameObject chapterTitle;
	GameObject toolbar;

	GameObject pathParent;
	Tween pathTween;
	/// <summary>
	/// One entry per level of the shown day, in level order, matching pathPercentages by index.
	/// </summary>
	GameObject[] pathPoints;
	/// <summary>
	/// Level positions along pathTween as fractions between 0 and 1, filled by InitChapterPath.
	/// </summary>
	float[] pathPercentages;
	JToken studyMapJson;
	/// <summary>
	/// Level array of the shown day (chapterDayIdx), indexed by level index.
	/// </summary>
	JToken todayMapJson;
	DataStudyMap studyMapProgress;
	JArray studymapRules;

	/// <summary>
	/// Local scale of the last map point created. ScaleMapPoint restarts every bounce from this
	/// value.
	/// </summary>
	float mapPointOrigScale;
	/// <summary>
	/// Level the character was last sent to. ShowPopImage uses it when the pop is re-shown after a
	/// scene or award pop.
	/// </summary>
	int currentLevelIdx;
	MapIcon currentMapIcon;
	/// <summary>
	/// Live path fraction of the character, rewritten on every update of the move tween.
	/// MoveToLevel measures distance and direction from it.
	/// </summary>
	float currentLevelPercent;
	Vector3 characterScreenPoint;
	/// <summary>
	/// Reset at the start of each move and set once the character is within 0.002 of the target, so
	/// the pop and idle animation trigger once per move.
	/// </summary>
	bool triggledTarget = false;
	/// <summary>
	/// Map point currently faded out under the level pop. ShowMapPoint fades it back in.
	/// </summary>
	GameObject hiddedMapPoint;
	/// <summary>
	/// Tap-driven move in progress. Update kills it before starting another so two tweens never
	/// drive the character at once.
	/// </summary>
	Tween lastMoveTween;

	bool cameraPanStarted = false;
	/// <summary>
	/// Real time of the last pan end. ReAddCameraTarget uses it to act only when no later pan has
	/// ended during its wait.
	/// </summary>
	float cameraPanEndAt;
	Transform panTarget;
	public Camera PathCamera;

	GameObject maskGo;
	public GameObject levelPop;
	/// <summary>
	/// From HjUtil.ScreenScale. It scales the pop offsets in LateUpdate and the particle and pet
	/// sizes in the award pops.
	/// </summary>
	float screenScaleRatio;

	//奖励弹窗
	GameObject levelDonePop;
	GameObject medalPop;
	GameObject itemsPop;
	Spine.AnimationState PopCat;
	/// <summary>
	/// Pet prize picked in the items pop, with rule_id added. It stays set until the server save
	/// returns 200, so later SaveChoosedPrize calls send it again.
	/// </summary>
	Hashtable choosedPrize;
	/// <summary>
	/// True while the award overlay is up. Update ignores taps while it is set.
	/// </summary>
	public bool popShowed = false;
	Dictionary<string, Sprite> levelPopSprite;

	//新学习地图UI
	public Text studyMapTitle;
    public Button BtnHome;
	GameObject previousGo;
	GameObject nextGo;
	/// <summary>
	/// Chapter indices cycled by day index; see InitChapter.
	/// </summary>
	public int[] chaptersGirl;
	public int[] chaptersBoy;
	public Camera mainCamera;
	public GameObject mainCanvas;

	/// <summary>
	/// Static, so the value survives the scene reloads done by GoChapterByIdx. Once set to 2 it
	/// keeps BuildMainUIOnStudyMap from marking a later visit as first time.
	/// </summary>
	static int isFirstTime = 0; // 0-unknown; 1-first-time; 2-not-first-time

	Button stopAnimationBegin;
	GameObject jumpTimeline;
	bool timelineStoppted = false;

	//购买奖杯
	public GameObject BuyMessagePop;
	public Text BeikeCountTxt;
	public UniWebView webView;

	DataScene playScene;
	/// <summary>
	/// Result of HjUtil.UpdateStudyMapGoNext for the scene just finished. It decides whether the
	/// award flow ends in the detail and subject panels and whether the map UI is reset.
	/// </summary>
	bool doneThisStudymap = false;

	/// <summary>
	/// Order matters. InitChapter creates the character that SetupCamera reads, and the path UI is
	/// only built later, when the study-map JSON callback runs BuildMainUIOnStudyMap.
	/// </summary>
	void Start(){
		LoadStudyMapJSON();

		InitChapter();
		InitMask();
		SetupCamera();

		PlayBackgroundMusic(); 
		ShowBeikeMoney();

		// WritingPad click button 有可能从“中心”跳过来的，这时这个数据没有初始化呢
		if (null == HjGlobal.GetInstance().awardRules) {
			HjUtil.InitLoadAwardRule();	
		}

		InitLevelPopSprite();
		DetectAnonymous();
	}

	/// <summary>
	/// Records the map id this screen shows and requests its JSON. OnStudyMapJsonLoad receives the
	/// result.
	/// </summary>
	void LoadStudyMapJSON(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		// 当前学习到第几天
		// 当前学习到第几关
		// 当前学习那张图

		DataProfile profile = HjGlobal.GetInstance().currentProfile;
		Debug.Log("---cccc Chapter, start, load: " + profile.current_study_map_id);
		studyMapId = profile.current_study_map_id;
		HjResource.GetStudyMap(profile.current_study_map_id,this.OnStudyMapJsonLoad);

		// -1 means no day has been chosen yet, so the shown day defaults to the learner's progress
		// day. A day set by GoChapterByIdx is kept.
		if (HjGlobal.GetInstance().chapterDayIdx == -1) {
			HjGlobal.GetInstance().chapterDayIdx = studyMapProgress.dayIdx;
		}

		Debug.Log("---当前学习到第 " + (studyMapProgress.dayIdx + 1) + " 天，第 " + (studyMapProgress.levelIdx + 1) + " 关。");
	}


	/// <summary>
	/// A null result builds nothing, so the map stays without path or points. The JSON is stored
	/// globally because DoGoPlayer, InitDetailPanel and others read it from HjGlobal.
	/// </summary>
	void OnStudyMapJsonLoad(JToken jsonData){
		Debug.Log("---hjlog, Chapter Get StudyMap");
		Debug.Log(jsonData);
		if( jsonData != null ){
			HjGlobal.GetInstance().currentStudyJson = jsonData;
			studyMapJson = HjGlobal.GetInstance().currentStudyJson;
			BuildMainUIOnStudyMap ();
		}
	}

	/// <summary>
	/// Also called again from HideDetailPanel. DetectDoneAllLevels runs first so a finished map has
	/// chapterDayIdx reset to 0 before the day's levels are looked up. The "levels" object is keyed
	/// by the day index as a string.
	/// </summary>
	void BuildMainUIOnStudyMap(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;

		DetectDoneAllLevels();

		todayMapJson = HjGlobal.GetInstance().currentStudyJson ["levels"] [HjGlobal.GetInstance().chapterDayIdx.ToString()];
		// A learner at day 0, level 0 is treated as first time, unless a finished map has already
		// set the flag to 2.
		if (studyMapProgress.dayIdx == 0 && studyMapProgress.levelIdx == 0 && isFirstTime != 2) {
			isFirstTime = 1;
		}
		this.InitChapterButtons();
		StartTodayTask ();

	}

	void SetupCamera(){
		// The screen is kept awake while this scene runs.
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		ProCamera2DPanAndZoom panZoom = ProCamera2D.Instance.GetComponent<ProCamera2DPanAndZoom>();
		// Delegate.Combine appends these handlers to any already registered, instead of replacing
		// them.
		panZoom.OnPanBegan = (Action) Delegate.Combine(panZoom.OnPanBegan, new Action(OnPanStartedEvent));
		panZoom.OnPanEnd = (Action) Delegate.Combine(panZoom.OnPanEnd, new Action(OnPanFinishedEvent));

		// The pan target starts on the character, so the camera begins centred there.
		panTarget = GameObject.Find ("PC2DPanTarget").transform;
		panTarget.position = character.position;
	}

    /// <summary>
    /// Called when a lesson scene is left without finishing. It re-shows the pop at the last level
    /// and resumes the global music. args[0] must be a DataScene.
    /// </summary>
    public void MsgSceneBack(object[] args){
		Debug.Log ("----cccc, Chapter, MsgSceneBack");
		DataScene sceneInfo = (DataScene)args[0];

		ShowPopImage (currentLevelIdx, currentLevelPercent);
		HjUtil.ResumeMusicGlobal ();
	}

	/// <summary>
	/// Called with a finished DataScene in args[0]. It records the scene, advances progress, raises
	/// the overlay, computes the awards and starts the pop chain. Example: two kind-1 prizes of 5
	/// and 10 add 15 beikes and show the coin pop first, and medals follow from its callback.
	/// </summary>
	public void MsgSceneDone(object[] args){
		Debug.Log ("----cccc, Chapter, MsgSceneDone");

		DataScene sceneInfo = (DataScene)args[0];

		try{
			HjEvent.SceneDone (sceneInfo.uuid);
			// The return value says whether the whole study map is now complete. Later steps of
			// the award flow read it.
			doneThisStudymap = HjUtil.UpdateStudyMapGoNext (sceneInfo.uuid);
			Debug.Log ("ccccc, 9, " + doneThisStudymap);

			// Raised before the awards so popShowed blocks map taps for the whole chain.
			ShowPopBk ();

			string uuid = sceneInfo.uuid;
			int dayIdx = sceneInfo.dayIdx;
			int levelIdx = sceneInfo.levelIdx;

			JObject rules = HjGlobal.GetInstance().awardRules;
			// Award rules may not be loaded yet, for example after entering from another scene, so
			// they are loaded on demand.
			if(null == rules){
				HjUtil.InitLoadAwardRule();
				rules = HjGlobal.GetInstance().awardRules;
			}
			Hashtable awardResult = HjUtil.awards_for_scene_done (rules, uuid, dayIdx, levelIdx);
			List<Hashtable> prizes = (List<Hashtable>) awardResult ["prizes"];
			int addBeikeCount = 0;
			foreach (Hashtable prize in prizes) {
                if ((int)prize["kind"] == 1){
					addBeikeCount += (int)prize["count"];
                }
			}

			if(addBeikeCount>0){
				HjAPI.AddBeikes (addBeikeCount);
                levelDonePop.SetActive(true);
                levelDonePop.GetComponent<PopLevelDone>().ShowAwardBeikeCoin(addBeikeCount, () => {
					StartCoroutine(ShowAwardMedal (prizes));
				});
			} else {
				StartCoroutine(ShowAwardMedal (prizes));
			}

		}catch(Exception e){
			Debug.Log (e.ToString ());
			// The overlay is taken down again, so the map takes taps.
			HidePopBk ();
		}
	}

	/// <summary>
	/// The camera follows the character only after the path and points exist, then the character
	/// walks to the day's level.
	/// </summary>
	void StartTodayTask(){
		InitPathPopAndCamera ();
		ProCamera2D.Instance.AddCameraTarget (character);

		MoveToTodayPoint ();
	}

	void InitLevelPopSprite(){
		levelPopSprite = HjUtil.LoadSprites ("images/levelpop_sprite");
	}

	/// <summary>
	/// On the learner's progress day the character goes to the progress level. On any other day it
	/// starts at level 0. pathPercentages must already be filled for the shown day.
	/// </summary>
	void MoveToTodayPoint(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		character.gameObject.SetActive (true);
		InitLevelPop ();
		if(HjGlobal.GetInstance().chapterDayIdx == studyMapProgress.dayIdx) {
			lastMoveTween = MoveToLevel (studyMapProgress.levelIdx, pathPercentages [studyMapProgress.levelIdx]);
		} else {
			lastMoveTween = MoveToLevel (0, pathPercentages [0]);
		}
	}

	void InitMask(){
		maskGo = transform.Find ("Mask").gameObject;
	}

	public void ClickGoBack() {
		SceneManager.LoadScene ("Home");
	}

	/// <summary>
	/// The parent center opens only when the check passed in as correct is true.
	/// </summary>
	void GoParentCenter(bool correct){
		if (correct) {
			HjUtil.RecordUnitySceneFor ("ParentCenter");
			SceneManager.LoadScene ("ParentCenter");
		}
	}

	/// <summary>
	/// Without an access token, a login button is added under the main canvas that sends the player
	/// to Startup in login-only mode. A learner already past day 0 is sent there immediately, with
	/// the tips flag also set.
	/// </summary>
	void DetectAnonymous(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		if (HjGlobal.GetInstance ().currentAccount.accessToken == null) {
			GameObject go = UnityEngine.Object.Instantiate (Resources.Load ("chapter/ui/Login")) as GameObject;
			go.transform.SetParent (mainCanvas.transform);
			go.transform.localScale = new Vector3 (1f, 1f, 1f);
			go.GetComponent<RectTransform>().anchoredPosition = new Vector3 (-27.45f, -179.6f, 0f);
			go.transform.GetComponent<Button> ().onClick.AddListener (delegate() {
				HjGlobal.GetInstance ().SceneParams ["LoginOnly"] = true;
				SceneManager.LoadScene ("Startup");
			});

			if (studyMapProgress.dayIdx > 0) {
				HjGlobal.GetInstance ().SceneParams ["LoginOnly"] = true;
				HjGlobal.GetInstance ().SceneParams ["LoginOnlyTips"] = true;
				SceneManager.LoadScene ("Startup");
			}
		}
	}

	/// <summary>
	/// Sends the character to a level along the path. The distance is a path fraction: more than
	/// 0.3 runs, otherwise walks. For example, 0.1 to 0.5 is 0.4 and runs. A one-second tween moves
	/// a local float from currentLevelPercent to the target. Each update places the character with
	/// PathGetPoint. Within 0.002 of the target, it shows the pop once and picks an idle animation.
	/// </summary>
	Tweener MoveToLevel(int levelIdx, float levelPercentage, bool isGift=false){
		float distance = Mathf.Abs (currentLevelPercent - levelPercentage);
		float charSpeed = characterAnimation.timeScale;

		currentLevelIdx = levelIdx;
		// The map icon takes this level's index and scene JSON, so acting on the pop targets the
		// level just chosen.
		currentMapIcon.levelIdx = levelIdx;
		currentMapIcon.sceneInfo = todayMapJson [levelIdx];

		triggledTarget = false;
		if (distance > 0.3) {
			characterAnimation.AnimationName = "run";
		} else {
			characterAnimation.AnimationName = "walk";
		}

		// The pop is hidden for the whole move and re-shown on arrival. The level's avatar starts
		// downloading now so it may be ready by then.
		HidePopImage ();

		JToken item = studyMapJson ["levels"] [HjGlobal.GetInstance().chapterDayIdx.ToString()] [levelIdx];
		GameObject avatarImg = levelPop.transform.Find ("Avatar").gameObject;
		StartCoroutine (LoadLevelPopTexture (HjUtil.SceneAvatar ((string)item["u"]), avatarImg));

		// Moving back along the path flips the skeleton so the character faces its direction of
		// travel.
		if (levelPercentage > currentLevelPercent) {
			characterAnimation.skeleton.FlipX = false;
		} else {
			characterAnimation.skeleton.FlipX = true;
		}

		// Each tween gets its own captured value, so a killed tween and its replacement do not
		// share state.
		float localThisLevelPercentage = currentLevelPercent;
		float oldTargetX = character.position.x;
		return DOTween.To (() => {
			return localThisLevelPercentage;
		}, (x) => {
			localThisLevelPercentage = x;
			}, levelPercentage, 1f).OnUpdate (() => {
				currentLevelPercent = localThisLevelPercentage;
				Vector3 pathPoint = pathTween.PathGetPoint (localThisLevelPercentage);
				// The camera's pan target is kept on the character while it moves.
				if (character != null) {
					character.position = pathPoint;
					panTarget.position = new Vector3(panTarget.position.x + (character.position.x - oldTargetX), panTarget.position.y, panTarget.position.z);
					oldTargetX = character.position.x;
					panTarget.position = character.position;
				}
				if(!triggledTarget && Math.Abs(levelPercentage - localThisLevelPercentage) < 0.002 ){
					triggledTarget = true;
					ShowPopImage (levelIdx, levelPercentage);

                    characterAnimation.AnimationName = RandomIdleAnimation();
				}
			});
    }

    /// <summary>
    /// Male profiles pick from three idle animations and others from four; only the latter include
    /// "idle2". The integer Random.Range excludes its upper bound, so every entry can be chosen.
    /// </summary>
    string RandomIdleAnimation() {
        string[] idleAnims = HjGlobal.GetInstance().currentProfile.sex == (int)Profile.GenderType.Male ? 
            new string[] {"idle", "idle1", "idle3"} :
            new string[] {"idle", "idle1", "idle2", "idle3"};
        return idleAnims[UnityEngine.Random.Range(0, idleAnims.Length)];
    }

    /// <summary>
    /// Free mode unlocks everything. Days before the progress day are open and later days are
    /// locked. On the progress day, levels above levelIdx - includeCurrent are locked. Example with
    /// progress level 2: includeCurrent 0 opens levels 0 to 2, and includeCurrent 1 treats level 2
    /// as locked too, so only 0 and 1 count as passed.
    /// </summary>
    bool IsLockedPoint(int levelIdx, int includeCurrent=0){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		if(studyMapProgress.freemode){ // 测试模式
			return false;
		}
		if (HjGlobal.GetInstance().chapterDayIdx < studyMapProgress.dayIdx) {
			return false;
		}else if(HjGlobal.GetInstance().chapterDayIdx > studyMapProgress.dayIdx){
			return true;
		}else{
			if(levelIdx > studyMapProgress.levelIdx - includeCurrent){
				return true;
			}else{
				return false;
			}
		}
	}
		
	/// <summary>
	/// Fills and shows the level pop for a point: it fades that point out, greys the avatar and
	/// shows the lock when locked, and sets the title. The lock check uses currentMapIcon.levelIdx,
	/// which MoveToLevel set to the same level.
	/// </summary>
	void ShowPopImage(int index, float levelPercentage){
		HideMapPoint (index);

		JToken item = studyMapJson ["levels"] [HjGlobal.GetInstance().chapterDayIdx.ToString()] [index];
		GameObject avatarImg = levelPop.transform.Find ("Avatar").gameObject;
		GameObject lockImg = levelPop.transform.Find ("Lock").gameObject;

		int idx = currentMapIcon.levelIdx;
		bool isLocked = IsLockedPoint (idx);

		if(isLocked){
			levelPop.transform.Find ("Avatar").GetComponent<ProceduralImage>().color = new Color (0.4f, 0.4f, 0.4f, 1);
			lockImg.SetActive (true);
		}else{
			levelPop.transform.Find ("Avatar").GetComponent<ProceduralImage>().color = new Color (1, 1, 1, 1);
			lockImg.SetActive (false);
		}

		levelPop.transform.Find ("Title").gameObject.GetComponent<Text>().text = item ["t"].ToString ();
		// With the character above 49% of the screen height, the "Btm" sprites are used at y
		// 163.45; otherwise the "Top" sprites at 138.45.
		bool shouldAnchorToBtm = isMapIconBtm ();
		string anchorStr = shouldAnchorToBtm ? "Btm" : "Top";
		float shiftValue = shouldAnchorToBtm ? 163.45f : 138.45f;
		Transform bkTransform = levelPop.transform.Find ("Background");
		Image bkImage = bkTransform.GetComponent<Image> ();
		bkImage.sprite = levelPopSprite ["Map" + anchorStr + "Back"];
		bkTransform.localPosition = new Vector3(bkTransform.localPosition.x, shiftValue, bkTransform.localPosition.z);
		Transform borderTransform = levelPop.transform.Find("Border");
		Image borderImage = borderTransform.GetComponent<Image> ();
		borderImage.sprite = levelPopSprite ["Map" + anchorStr + "Border"];
		borderTransform.localPosition = new Vector3(borderTransform.localPosition.x, shiftValue, borderTransform.localPosition.z);

		// While the detail panel is open the pop is filled but left inactive. HideDetailPanel
		// activates it later.
		if(!detailShowed){
			levelPop.SetActive(true);
			animationLevelPop ();
		}
	}

	/// <summary>
	/// Downloads a texture with UnityWebRequestTexture. On a network or HTTP error it logs the URL.
	/// On success it sets the sprite only if the target object still exists. The request is
	/// disposed either way.
	/// </summary>
	IEnumerator LoadLevelPopTexture(string url, GameObject imageGo){
		if (imageGo == null) {
			yield return null;
		}
		UnityWebRequest www = UnityWebRequestTexture.GetTexture (url, true);
		yield return www.SendWebRequest ();

		if(www.isNetworkError || www.isHttpError) {
			Debug.LogWarning(url);
		} else {
			if (imageGo != null) {
				Texture2D texture = ((DownloadHandlerTexture)www.downloadHandler).texture;
				imageGo.GetComponent<ProceduralImage>().sprite = HjUtil.texture2Sprite (texture);
			}
		}
		www.Dispose ();
	}

	/// <summary>
	/// Scales the pop to 1.2 times its current scale over one second, eased by scaleCurve.
	/// </summary>
	void animationLevelPop(){
		float w = levelPop.transform.localScale.x;
		float h = levelPop.transform.localScale.y;

		levelPop.transform.DOScale (new Vector2 (w * 1.2f, h * 1.2f), 1f).SetEase (scaleCurve);
	}

	/// <summary>
	/// The faded map point is restored before the pop is hidden, so no point is left invisible.
	/// </summary>
	void HidePopImage(){
		ShowMapPoint ();
		levelPop.SetActive (false);
	}

	/// <summary>
	/// Fades in over 0.2 s; HideMapPoint fades out over 0.8 s.
	/// </summary>
	void ShowMapPoint(){
		if (hiddedMapPoint != null) {
			ToggleMapPoint (1f, 0.2f);
		}
	}

	void HideMapPoint(int idx){
		hiddedMapPoint = pathPoints [idx];
		ToggleMapPoint (0f, 0.8f);
	}

	/// <summary>
	/// After a lesson, puts the check mark on the point under the pop when progress has reached or
	/// passed that level.
	/// </summary>
	void RefreshMapPoint(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		if(hiddedMapPoint != null && studyMapProgress.levelIdx >= currentLevelIdx){
			hiddedMapPoint.transform.Find ("Check").gameObject.SetActive (true);
		}
	}

	/// <summary>
	/// Oval and Check take the given opacity. OvalBk is 0.3 lower when opacity is above 0.5, so
	/// showing gives it 0.7 and hiding gives 0.
	/// </summary>
	void ToggleMapPoint(float opacity, float duration){
		FadeSprite ("Oval", opacity, duration);
		FadeSprite ("Check", opacity, duration);
		if(opacity > 0.5f){
			opacity = opacity - 0.3f;
		}
		FadeSprite ("OvalBk", opacity, duration);
	}

	/// <summary>
	/// Running tweens on the renderer are killed first, so a fade-in cannot be overtaken by an
	/// earlier fade-out still playing. hiddedMapPoint must be set.
	/// </summary>
	void FadeSprite(string name, float opacity, float duration){
		SpriteRenderer sr = hiddedMapPoint.transform.Find (name).GetComponent<SpriteRenderer> ();
		DOTween.Kill(sr);
		sr.DOFade (opacity, duration);
	}

	/// <summary>
	/// Also refreshes characterScreenPoint as a side effect.
	/// </summary>
	bool isMapIconBtm(){
		characterScreenPoint = Camera.main.WorldToScreenPoint (character.position);
		return characterScreenPoint.y > 0.49f * Screen.height;
	}

	/// <summary>
	/// Hides the pop, tints its border with the chapter JSON's pop_color RGBA bytes, and resets the
	/// map icon to the shown day, level 0 and this Chapter.
	/// </summary>
	void InitLevelPop(){
		levelPop.SetActive (false);
		Transform borderTransform = levelPop.transform.Find("Border");
		if(null != borderTransform){
			Image bImage = borderTransform.gameObject.GetComponent<Image>();
			JArray colors = (JArray) chapterJson ["pop_color"];
			Color thecolor = new Color32((byte) colors[0], (byte) colors[1], (byte) colors[2], (byte) colors[3]);
			bImage.color = thecolor;
		}

		currentMapIcon = levelPop.GetComponent<MapIcon> ();
		currentMapIcon.dayIdx = HjGlobal.GetInstance().chapterDayIdx;
		currentMapIcon.levelIdx = 0;
		currentMapIcon.chapter = this;
	}

	/// <summary>
	/// When the map was just finished, the shown day and the progress day are both reset to 0, and
	/// isFirstTime is set to 2 so the new map is not treated as first time.
	/// </summary>
	void DetectDoneAllLevels(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		if(doneThisStudymap){
			// 完成当前图的所有课程，跳到下一个学习图。
			HjGlobal.GetInstance().chapterDayIdx = 0;
			studyMapProgress.dayIdx = 0;
			HjGlobal.GetInstance().studyMapProgress.dayIdx = 0;
			isFirstTime = 2;
		}
	}

	/// <summary>
	/// Picks the chapter by gender and day. Example: three boy chapters and day 4 give 4 % 3 = 1,
	/// so chaptersBoy[1]. It then parses "chapter/&lt;n&gt;/chapter&lt;n&gt;json", loads the
	/// study_map award rules, and loads the art and character.
	/// </summary>
	void InitChapter () {
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		if(HjGlobal.GetInstance().chapterDayIdx == -1) {
			HjGlobal.GetInstance().chapterDayIdx = studyMapProgress.dayIdx;
		}
		if(HjGlobal.GetInstance().currentProfile.sex == (int)Profile.GenderType.Male){
			currentChapterIdx = chaptersBoy[HjGlobal.GetInstance().chapterDayIdx%chaptersBoy.Length];
		} else {
			currentChapterIdx = chaptersGirl[HjGlobal.GetInstance().chapterDayIdx%chaptersGirl.Length];
		}
		Debug.Log ("cccc, InitChapter, " + HjGlobal.GetInstance().chapterDayIdx);
		string chapterResPath = "chapter/" + currentChapterIdx + "/";
		chapterJson = HjUtil.ParseResourceJson (chapterResPath + "chapter" + currentChapterIdx + "json");
		studymapRules = HjUtil.LoadAwardRules ("study_map");
		screenScaleRatio = HjUtil.ScreenScale ();

		chapterTitle = mainCanvas.transform.Find ("TopToolbar/ChapterTitle").gameObject;
		toolbar = mainCanvas.transform.Find ("TopToolbar").gameObject;

		// 显示第 n 关的地图
		InitLoadLayeredImage (chapterResPath, currentChapterIdx);

		InitLoadCharacter ();
	}

	/// <summary>
	/// Needs todayMapJson for the title and the loaded chapter art for the path, so it runs only
	/// after the study-map JSON has arrived.
	/// </summary>
	void InitPathPopAndCamera(){
		InitChapterTitle ();
		InitChapterPath ();
		InitPopModal ();
		InitAudios ();
	}

	/// <summary>
	/// Clips are keyed by name; Dictionary.Add throws if two clips share a name. The dictionary is
	/// recreated on each call, so a rebuild does not add twice.
	/// </summary>
	void InitAudios(){
		audios = new Dictionary<string, AudioClip>();
		foreach(AudioClip clip in audioClips){
			audios.Add (clip.name, clip);
		}
	}

	/// <summary>
	/// The order number shown is 1-based, and the title and subtitle come from the day's first
	/// level.
	/// </summary>
	void InitChapterTitle(){
		JToken thisLevelMap = todayMapJson [0];
		SetChapterTitle (HjGlobal.GetInstance().chapterDayIdx + 1, (string)thisLevelMap ["t"], (string)thisLevelMap ["t2"]);
	}

	void InitLoadLayeredImage(string chapterResPath, int chapterIdx){
		elements = UnityEngine.Object.Instantiate (Resources.Load (chapterResPath + "chapter" + chapterIdx)) as GameObject;
		elements.name = "Elements";
		// Passing false keeps the prefab's local position, rotation and scale under this object.
		elements.transform.SetParent (gameObject.transform, false);
	}

	void InitLoadCharacter () {
		string boyOrGirl=HjGlobal.GetInstance().currentProfile.sex == (int)Profile.GenderType.Male ? "boy" : "girl";
		GameObject charGo = UnityEngine.Object.Instantiate (Resources.Load ("chapter/characters/" + boyOrGirl)) as GameObject;
		charGo.name = "Character";
		charGo.layer = 9;
		character = charGo.transform;
		character.SetParent (gameObject.transform, false);
		characterAnimation = character.GetComponent<SkeletonAnimation> ();
	}

	void InitPopModal(){
		levelDonePop = popContainer.transform.Find ("PopLevelDone").gameObject;
		medalPop = popContainer.transform.Find ("PopMedal").gameObject;
		itemsPop = popContainer.transform.Find ("PopItems").gameObject;
	}

	/// <summary>
	/// Builds a Catmull-Rom DOPath from the chapter JSON's [x, y] pairs. The tween is paused and
	/// force-initialised so PathGetPoint can sample positions without playing. Levels sit evenly
	/// between 0.1 and 0.9. For example, 4 levels give span 0.8 / 4 = 0.2, so 0.1, 0.3, 0.5 and
	/// 0.7. One point is then made per level.
	/// </summary>
	void InitChapterPath(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		JArray pathJson = (JArray) chapterJson ["path"];

		pathParent = elements.transform.Find ("Background2").gameObject;

		Vector3[] thePath = new Vector3[pathJson.Count];
		int idx = 0;
		foreach(JToken pair in pathJson){
			JArray point = (JArray)pair;
			thePath [idx] = new Vector3 ((float)point[0], (float)point[1], 0);
			idx ++;
		}

		GameObject go = new GameObject ();
		go.transform.position = thePath [0];

		pathTween = go.transform.DOPath(thePath, 1f, PathType.CatmullRom, PathMode.Full3D, 10);
		pathTween.Pause ();
		pathTween.ForceInit ();

		int levelCountInDay = HjUtil.LevelCountInDay (HjGlobal.GetInstance().chapterDayIdx);
		pathPercentages = new float[levelCountInDay];
		float left = 0.1f;
		float span = (1f - left * 2) / levelCountInDay;
		for(int i=0; i < levelCountInDay; i++){
			pathPercentages [i] = left + i * span;
		}

		JArray pathColor = (JArray) chapterJson ["path_color"];
		Color thePathColor = new Color32((byte) pathColor[0], (byte) pathColor[1], (byte) pathColor[2], (byte) pathColor[3]);

		idx = 0;
		this.pathPoints = new GameObject[levelCountInDay];
		foreach(float percent in pathPercentages){

			bool isGift = IsGiftPoint(idx);
			GameObject point;
			// The gift prefab is used only for gift levels not yet reached. A passed gift level, or
			// any gift on a day already passed, shows an ordinary point but keeps isGift.
			if(isGift && HjGlobal.GetInstance().chapterDayIdx >= studyMapProgress.dayIdx && studyMapProgress.levelIdx < idx){
				point = UnityEngine.Object.Instantiate (Resources.Load ("gui/MapGiftPoint")) as GameObject;
				point.name = "MapGiftPoint";
				point.transform.localScale = new Vector3 (1.2f, 1.2f, 1f);
			}else{
				point = UnityEngine.Object.Instantiate (Resources.Load ("gui/MapPoint")) as GameObject;
				point.name = "MapPoint";
			}
			// The check mark goes only on passed levels, since includeCurrent 1 counts the current
			// level as not yet passed.
			if(!IsLockedPoint(idx, 1)){
				point.transform.Find ("Check").gameObject.SetActive (true);
			}

			this.pathPoints [idx] = point;
			// The "dayLevel" tag is what Update looks for on the parent of a hit collider. The
			// layer and parent come from Background2.
			point.transform.SetLayer (this.pathParent.layer);
			point.transform.SetParent(this.pathParent.transform);
			point.tag = "dayLevel";
			point.transform.position = pathTween.PathGetPoint (percent);
			point.transform.localPosition = new Vector3 (point.transform.position.x, point.transform.position.y, 0);
			mapPointOrigScale = point.transform.localScale.x;

			// DayLevel carries the index and path fraction that a tap passes to MoveToLevel.
			DayLevel dl = point.GetComponent<DayLevel>();
			dl.levelIdx = idx;
			dl.levelPercentage = percent;

			if(isGift){
				dl.isGift = true;
			}

			Transform ovalTransform = point.transform.Find("Oval");
			// Ordinary points take the chapter's path_color; gift points keep their own colours.
			if(null != ovalTransform && !isGift){
				ovalTransform.gameObject.GetComponent<SpriteRenderer>().color = thePathColor;
			}
			idx++;
		}
	}

	/// <summary>
	/// Rule fields a1 and a2 are a 1-based day and level. Example: a1 = 2 and a2 = 3 mark level
	/// index 2 on chapterDayIdx 1. With no rules loaded, no point is a gift.
	/// </summary>
	bool IsGiftPoint(int idx){
		if (studymapRules != null) {
			for (int i = 0; i < studymapRules.Count; i++) {
				int day = (int)studymapRules [i] ["a1"];
				int level = (int)studymapRules [i] ["a2"];
				if ((day == HjGlobal.GetInstance().chapterDayIdx+1 ) && ( (level-1) == idx )) {
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// The new day is stored globally and the active scene is reloaded. Start then keeps that day,
	/// since it is no longer -1, and builds it from scratch.
	/// </summary>
	void GoChapterByIdx(int chapterDayIdx){
			HjGlobal.GetInstance().chapterDayIdx = chapterDayIdx;
			SceneManager.LoadScene (SceneManager.GetActiveScene ().buildIndex);
	}

	/// <summary>
	/// Handles a release of the primary button or touch, unless a pop or the detail panel is open.
	/// A ray from PathCamera picks the arrows or a map point. "next" opens only when progress is
	/// past the shown day or in free mode; otherwise the locked sound plays. "previous" always goes
	/// back a day. Locked points still move the character; the lock is enforced in DoGoPlayer.
	/// </summary>
	void Update(){
		if (Input.GetMouseButtonUp (0)) {

			if (popShowed) {
				return;
			}

			if (detailShowed) {
				return;
			}

			RaycastHit hitInfo;
			if (Physics.Raycast (PathCamera.ScreenPointToRay(Input.mousePosition), out hitInfo)) {
				if (hitInfo.transform.gameObject.name == "next") {
					// 防止学习点击过快时调到下一个地图
					if(studyMapProgress.dayIdx > HjGlobal.GetInstance().chapterDayIdx){
						GoChapterByIdx (HjGlobal.GetInstance().chapterDayIdx + 1);
						HjUtil.PlayAudioGlobal (audios ["next"]);
					}else if(studyMapProgress.freemode){
						GoChapterByIdx (HjGlobal.GetInstance().chapterDayIdx + 1);
						HjUtil.PlayAudioGlobal (audios ["next"]);
					}else{
						HjUtil.PlayAudio (SFXAudioSource, audios ["locked_next"], true);
					}
				} else if (hitInfo.transform.gameObject.name == "previous") {
					HjUtil.PlayAudioGlobal (audios ["previous"]);
					GoChapterByIdx (HjGlobal.GetInstance().chapterDayIdx - 1);
				} else {
					Transform trans = hitInfo.transform.parent;
					if (trans && trans.tag == "dayLevel") {
						ScaleMapPoint (trans);
						DayLevel dl = trans.gameObject.GetComponent<DayLevel>();
						currentMapIcon.levelIdx = currentLevelIdx;
						HjUtil.PlayAudio (SFXAudioSource, audios ["click"]);

						// Killed without completing, so the old tween's callbacks do not fire and
						// the new move starts from the current fraction.
						if (lastMoveTween != null) {
							lastMoveTween.Kill (false);
						}

						if (dl.isGift) {
							print ("--- 点击了礼物关");
							lastMoveTween = MoveToLevel (dl.levelIdx, dl.levelPercentage, true);
						} else {
							lastMoveTween = MoveToLevel (dl.levelIdx, dl.levelPercentage, false);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Keeps the pop beside the character on screen. In the upper half it is offset by (50, -150),
	/// otherwise by (70, 150), both times screenScaleRatio. Example with ratio 1: a character at
	/// (400, 900) in the upper half puts the pop at (450, 750).
	/// </summary>
	void LateUpdate() {
		if (character == null) {
			return;
		}
		characterScreenPoint = Camera.main.WorldToScreenPoint (character.position);
		float x = characterScreenPoint.x;
		float y = characterScreenPoint.y;

		bool decideByBtm = isMapIconBtm ();
		float xFix = decideByBtm ? 50f : 70f;
		float yFix = decideByBtm ? -150f : 150f;

		levelPop.transform.position = new Vector3 (x + xFix*screenScaleRatio, y + yFix*screenScaleRatio, characterScreenPoint.z);
	}

	void audioDone(string name, float wait){
		StartCoroutine (audioDoneCallback (name, wait));
	}

	/// <summary>
	/// After the wait, the "GetABigGift" name starts a looping "jump" on the cat in the medal pop,
	/// if that child exists.
	/// </summary>
	IEnumerator audioDoneCallback(string name, float wait){
		yield return new WaitForSeconds (wait);
		Debug.Log (name + ": Audio Play Done");
		if (name == "GetABigGift") {
			Transform cat = popContainer.transform.Find ("PopMedal").Find ("content").Find ("SkeletonGraphic (cat)");
			if (cat) {
				PopCat = cat.gameObject.GetComponent<SkeletonGraphic> ().AnimationState;
				if (PopCat != null) {
					PopCat.SetAnimation (0, "jump", true);
				}
			}
		}
	}

	void PlayBackgroundMusic(){
		AudioClip music;
		if (HjGlobal.GetInstance ().currentProfile.sex == (int)Profile.GenderType.Male) {
			music = (AudioClip) Resources.Load ("audio/chapter_boy_music");
		} else {
			music = (AudioClip) Resources.Load ("audio/chapter_girl_music");
		}
		HjUtil.PlayMusicGlobal (music);
	}

	/// <summary>
	/// Resets the point to its original scale, then grows it to 1.4 times and back over two 0.2 s
	/// yoyo loops. Example: 1 goes to 1.4 and back to 1.
	/// </summary>
	void ScaleMapPoint(Transform goTrans){
		DOTween.Kill (goTrans);
		float origScale = mapPointOrigScale;
		float bigScale = mapPointOrigScale * 1.4f;
		goTrans.localScale = new Vector3 (origScale, origScale, origScale);
		goTrans.DOScale (new Vector2 (bigScale, bigScale), 0.2f).SetLoops (2, LoopType.Yoyo).SetEase (Ease.InQuad);
	}

	/// <summary>
	/// A locked level only plays a sound. Otherwise the scene is set as current, "LoadScenePage" is
	/// sent with {true} to this GameObject's components, and loading is shown. The analytics event
	/// is logged in both cases, with the title and uuid of whatever scene HjGlobal holds as
	/// current.
	/// </summary>
	public void DoGoPlayer(JToken item, int dayIdx, int levelIdx){
		if (IsLockedPoint (levelIdx)) {
			HjUtil.PlayAudio (SFXAudioSource, audios ["locked_lesson"], true);
		} else {
			levelPop.SetActive (false);
			HjUtil.SetCurrentScene (item, dayIdx, levelIdx);
			object[] args = new object[] { true };
			gameObject.SendMessage ("LoadScenePage", args);
			HjGui.ShowLoading ();
		}

		Dictionary<string, string> eventParams = new Dictionary<string, string> ();
		eventParams ["dayIdx"] = dayIdx.ToString ();
		eventParams ["levelIdx"] = levelIdx.ToString ();
		if (HjGlobal.GetInstance ().currentScene != null) {
			if (HjGlobal.GetInstance ().currentScene.title != null) {
				eventParams ["title"] = HjGlobal.GetInstance ().currentScene.title;
			}
			if (HjGlobal.GetInstance ().currentScene.uuid != null) {
				eventParams ["uuid"] = HjGlobal.GetInstance ().currentScene.uuid;
			}
		}
		if (HjGlobal.GetInstance ().currentStudyJson != null && HjGlobal.GetInstance ().currentStudyJson ["t"] != null) {
			eventParams ["study_map"] = (string)HjGlobal.GetInstance ().currentStudyJson ["t"];
		}
		HjUtil.LogEvent ("chapter_study_map", eventParams);
	}

	/// <summary>
	/// Drops the overlay once loading has closed.
	/// </summary>
	void MsgLoadingClosed(){
		HidePopBk ();
	}

	/// <summary>
	/// Entry from the level pop. Owners of the map's product may play any day. Day 0 is open to
	/// everyone. Other days show the membership tip.
	/// </summary>
	public void GoPlayer(JToken item, int dayIdx, int levelIdx){
		if (HjUtil.canVisit (HjGlobal.GetInstance ().studyMapProgress.productIdentifier)) {
			DoGoPlayer (item, dayIdx, levelIdx);
		} else if (dayIdx < 1) {
			DoGoPlayer (item, dayIdx, levelIdx);
		} else {
			HjGui.ShowMemberTip ();
		}
	}

	/// <summary>
	/// True when progress sits on the last level index of the shown day.
	/// </summary>
	bool IsLastLevel(){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		int levelCountInDay = HjUtil.LevelCountInDay (HjGlobal.GetInstance().chapterDayIdx);
		return studyMapProgress.levelIdx == levelCountInDay - 1;
	}

	/// <summary>
	/// Slides the panel in from 1.5 screen heights to the middle in 0.3 s, fills it, and hides the
	/// level pop.
	/// </summary>
	public void ShowDetailPanel(){
		detailShowed = true;
		detailPanel.transform.DOMoveY (Screen.height / 2, 0.3f).From (Screen.height * 1.5f, true).SetEase (Ease.InOutQuint);
		detailPanel.SetActive (true);
		InitDetailPanel ();
		levelPop.SetActive (false);
	}

	/// <summary>
	/// Slides the panel out. When that finishes, it brings the pop back, and reloads the Chapter
	/// scene if the map was finished. detailShowed is cleared at once, so taps work during the
	/// slide.
	/// </summary>
	public void HideDetailPanel(){
		detailPanel.transform.DOMoveY (Screen.height * 1.5f, 0.3f).From (Screen.height / 2, true).SetEase (Ease.InOutQuint).OnComplete (() => {
			detailPanel.SetActive (false);
			levelPop.SetActive (true);
			animationLevelPop ();
			if (doneThisStudymap) {
				SceneManager.LoadScene ("Chapter");
			}
		});
		detailShowed = false;

		int currentStudyMapId = HjGlobal.GetInstance ().currentProfile.current_study_map_id;
		// The detail panel may switch the study map. When the profile's map id differs from the
		// one shown, or the map was finished, the map UI is rebuilt.
		if (studyMapId != currentStudyMapId || doneThisStudymap) {
			studyMapId = currentStudyMapId;
			BuildMainUIOnStudyMap ();
		}
	}

	/// <summary>
	/// Slides the subject panel in from 1.5 screen widths to the middle, and logs "show_subjects".
	/// </summary>
	public void showSubjectDetail(){
		subjectDetail.transform.DOMoveX (Screen.width / 2, 0.3f).From (Screen.width * 1.5f, true).SetEase (Ease.InOutQuint);
		subjectDetail.SetActive (true);
		HjUtil.LogEvent ("show_subjects", null);
	}

	public void HideSubjectDetail(){
		subjectDetail.transform.DOMoveX (Screen.width * 1.5f, 0.3f).From (Screen.width / 2, true).SetEase (Ease.InOutQuint).OnComplete (() => {
			subjectDetail.SetActive (false);
		});
	}

	/// <summary>
	/// The title is refreshed every time, but the unit list is rebuilt only when the map or day
	/// changed. Example: n = 7 on day 2 gives key "7_2". One unit is made per prepared day that has
	/// levels. Days up to the shown one hide their mask, and the shown day is marked current.
	/// Destroy is deferred to the end of the frame, so removing children while iterating them is
	/// allowed.
	/// </summary>
	void InitDetailPanel(){
		studyMapTitle.text = (string)HjGlobal.GetInstance ().currentStudyJson ["t"];

		JToken studyJson = HjGlobal.GetInstance ().currentStudyJson;
		string showKey = (string)studyJson ["n"] + "_" + HjGlobal.GetInstance ().chapterDayIdx;
		if (detailShowedKey == showKey) {
			return;
		}
		detailShowedKey = showKey;

		foreach (Transform child in detailContainer.transform) {
			if (child != null) {
				Destroy (child.gameObject);
			}
		}

		int totalDays = (int)studyJson ["prepared"];
		for (int day = 0; day < totalDays; day++) {
			JArray dayLevels = (JArray)studyJson ["levels"] [day.ToString ()];
			if (dayLevels == null || dayLevels.Count <= 0) {
				continue;
			}
			JToken firstLevel = dayLevels [0];
			GameObject unit = UnityEngine.Object.Instantiate (Resources.Load ("gui/Unit")) as GameObject;
			unit.transform.SetParent (detailContainer.transform);
			unit.transform.localScale = new Vector3 (1f, 1f, 1f);

			if (day < HjGlobal.GetInstance ().chapterDayIdx) {
				unit.transform.Find ("BgMask").gameObject.SetActive (false);
			} else if (day == HjGlobal.GetInstance ().chapterDayIdx) {
				unit.transform.Find ("BgMask").gameObject.SetActive (false);
				unit.transform.Find ("current").gameObject.SetActive (true);
			}

			// Unit label with the 1-based day number; the title and avatar come from the day's
			// first level.
			unit.transform.Find ("TitleUnit").GetComponent<Text> ().text = "第 " + (day + 1) + " 单元";
			unit.transform.Find ("Title").GetComponent<Text> ().text = (string)firstLevel ["t"];
			ProceduralImage avatar = unit.transform.Find ("Avatar").GetComponent<ProceduralImage> ();
			string avatarUrl = HjUtil.SceneAvatar ((string)firstLevel ["u"]);
			StartCoroutine (LoadTexture (avatar, avatarUrl, unit.transform, firstLevel));
		}
	}

	/// <summary>
	/// Same download as LoadLevelPopTexture. The sprite is set only if the avatar image still
	/// exists when the request ends.
	/// </summary>
	IEnumerator LoadTexture(ProceduralImage avatar, string url, Transform trans, JToken item){
		if (trans == null) {
			yield return null;
		}
		UnityWebRequest www = UnityWebRequestTexture.GetTexture (url, true);
		yield return www.SendWebRequest ();

		if (www.isNetworkError || www.isHttpError) {
			Debug.LogWarning (url);
		} else {
			Texture2D texture = ((DownloadHandlerTexture)www.downloadHandler).texture;
			if (avatar != null) {
				avatar.sprite = HjUtil.texture2Sprite (texture);
			}
		}
		www.Dispose ();
	}

	/// <summary>
	/// Saves any chosen pet before leaving and flags the Center scene to open its bag pop.
	/// </summary>
	public void GoCenter(){
		HjGlobal.GetInstance ().SceneParams ["ShowPopBag"] = true;
		SaveChoosedPrize ();
		HjUtil.PlayAudioGlobal (audios ["go_center"]);
		HjUtil.RecordUnitySceneFor ("Center");
		SceneManager.LoadScene ("Center");
	}

	/// <summary>
	/// Closes every award pop and the overlay. The items pop's Buttons are hidden again until the
	/// next pet is picked. Then a finished map opens the detail and subject panels. A progress
	/// level of 0 opens the next day. On the progress day the character moves to the new level
	/// after 0.5 s. The pop is re-shown at the current level and the prize is saved.
	/// </summary>
	public void ClosePrizePop(){
		Debug.Log ("--- 关闭勋章弹窗");
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		HjUtil.PlayAudioGlobal (audios ["continue_learning"]);
		levelDonePop.SetActive (false);
		medalPop.SetActive (false);
		itemsPop.SetActive (false);
		itemsPop.transform.Find ("Buttons").gameObject.SetActive (false);
		HidePopBk ();

		if (doneThisStudymap) {
			FinishedStudyMap ();
		} else if (studyMapProgress.levelIdx == 0) {
			GoChapterByIdx (HjGlobal.GetInstance().chapterDayIdx + 1);
		} else if (studyMapProgress.dayIdx == HjGlobal.GetInstance().chapterDayIdx) {
			StartCoroutine (MoveToLevelWithDelay (studyMapProgress.levelIdx, pathPercentages [studyMapProgress.levelIdx], 0.5f));
		}
		StayAtCurrentMapPoint ();
		SaveChoosedPrize ();
	}

	void FinishedStudyMap(){
		StartCoroutine (ShowSubjectPanel ());
	}

	/// <summary>
	/// The detail panel opens after 0.5 s and the subject panel 0.5 s after that, so each slide
	/// plays separately.
	/// </summary>
	IEnumerator ShowSubjectPanel(){
		yield return new WaitForSeconds (0.5f);
		ShowDetailPanel ();
		yield return new WaitForSeconds (0.5f);
		showSubjectDetail ();
	}

	void StayAtCurrentMapPoint(){
		ShowPopImage (currentLevelIdx, currentLevelPercent);
	}

	/// <summary>
	/// Copies the chosen prize into a DataAwardItem. The casts need every key present with the
	/// right type; rule_id is added by ChooseVirtuelItem. It is sent only for a logged-in account.
	/// </summary>
	void SaveChoosedPrize(){
		if (choosedPrize != null) {
			int itemId = (int)choosedPrize ["item_id"];
			Debug.Log ("选择了虚拟物品：" + itemId);
			Debug.Log ("---aaa Todo, 保存这个虚拟物品到服务器");

			DataAwardItem awardItem = new DataAwardItem ();
			awardItem.rule_id = (int)choosedPrize ["rule_id"];
			awardItem.award_item_id = (int)choosedPrize ["item_id"];
			awardItem.kind = (int)choosedPrize ["kind"];
			awardItem.name = (string)choosedPrize ["name"];
			awardItem.count = (int)choosedPrize ["count"];
			awardItem.prize = (string)choosedPrize ["prize"];
			if (HjGlobal.GetInstance ().currentAccount.accessToken != null) {
				HjRequest.SaveModel (awardItem, onAwardItemFinished);
			}
		}
	}

	/// <summary>
	/// Only a 200 response clears the choice; any other status leaves it to be sent again.
	/// </summary>
	void onAwardItemFinished(HTTPRequest req, HTTPResponse resp){
		if (resp.StatusCode == 200) {
			choosedPrize = null;
		}
	}

	/// <summary>
	/// Passing false leaves the level pop as it is, for callers that show it by another route.
	/// </summary>
	void ShowPopBk(bool toggleLevelPop = true){
		popShowed = true;
		if (toggleLevelPop) {
			levelPop.SetActive (false);
		}
		chapterTitle.SetActive (false);
		maskGo.SetActive (true);
		popContainer.SetActive (true);
	}

	/// <summary>
	/// DoShowAwardPops passes false because MoveToLevel shows the pop itself on arrival.
	/// </summary>
	void HidePopBk(bool toggleLevelPop = true){
		popShowed = false;
		if (toggleLevelPop) {
			levelPop.SetActive (true);
		}
		chapterTitle.SetActive (true);
		maskGo.SetActive (false);
		popContainer.SetActive (false);
	}

    void OnEnable() {
		//添加事件监听
		MessageDispatcher.AddListener ("EVT_STATS_REFRESH", OnStatsRefresh);
	}


	void OnDisable() {
		//移除事件监听
		MessageDispatcher.RemoveListener ("EVT_STATS_REFRESH", OnStatsRefresh);
	}

	/// <summary>
	/// Any exception is logged rather than thrown back into the message dispatcher.
	/// </summary>
	void OnStatsRefresh(IMessage rMessage){
		try{
			ShowBeikeMoney();
		}catch(Exception e){
			Debug.Log (e.ToString ());
		}
	}

	/// <summary>
	/// Counts kind-3 prizes; with several, the last one's name is used. If there is at least one
	/// medal, it plays the medal voice and picks the particle sheet cell from the name's position.
	/// Example: "medal_explorer" is index 2, so row 2 / 5 + 1 = 1 and start frame (2 % 5 * 2) / 10
	/// + 0.1 = 0.5. The pop shows for 4 s. The item step follows either way.
	/// </summary>
	IEnumerator ShowAwardMedal(List<Hashtable> prizes) {
		int medalCount = 0;
		string prizeName = "medal_studymember";
		foreach (Hashtable prize in prizes) {
			if ((int)prize["kind"] == 3){
				medalCount += 1;
				prizeName = (string)prize["prize"];
			}
		}
		Debug.Log ("---aaa 获取勋章个数 " + medalCount);
		if (medalCount > 0) {
            Debug.Log ("---aaa 显示勋章弹窗");
			yield return new WaitForSeconds (0.5f);

			PlayMedalAudio (prizeName);
			Transform medal = medalPop.transform.Find ("Medal");
			medal.GetComponent<UIParticle>().scale = 80f * screenScaleRatio;

			string[] medalNames = new string[] { "medal_busybee", "medal_climbmountain", "medal_explorer", "medal_happyyshare", "medal_Iamlegend", "medal_itjustbegin", "medal_oncefail", "medal_persistiswin", "medal_pinyindoctor",
				"medal_pinyinstar", "medal_pinyinsuperman", "medal_skydownweapon", "medal_smallstudytop", "medal_strangeanimal", "medal_studyfish", "medal_studymember", "medal_wingeneral" };
			int mIdx = Array.IndexOf(medalNames, prizeName); 
			int line = mIdx / 5 + 1;
			float start = (mIdx % 5 * 2) / 10f + 0.1f;

			var psTextSheetAnim = medal.Find("PS_Text").GetComponent<ParticleSystem>().textureSheetAnimation;
			psTextSheetAnim.rowIndex = line;
			psTextSheetAnim.startFrame = start;

			medalPop.SetActive (true);

            yield return new WaitForSeconds(4f);
            Debug.Log("---aaa 关闭勋章弹窗");
            medalPop.SetActive (false);

			StartCoroutine (ShowAwardVirtualItem (prizes));
		} else {
			StartCoroutine (ShowAwardVirtualItem (prizes));
		}
	}

	/// <summary>
	/// The start voice is 1 or 2 and the end voice 0 to 2, since integer Random.Range excludes its
	/// maximum. Below 30 coins the closing voice is added; 30 or more leaves it out.
	/// </summary>
	IEnumerator PlayBeikeCoinAudio(int coinCount){
		yield return new WaitForSeconds (0.5f);
		int startNo = UnityEngine.Random.Range(1,3);
		int endNo = UnityEngine.Random.Range(0,3);

		string coin = coinCount.ToString () + "coin";

		if (coinCount < 30) {
			AudioClip[] clips =
				{
					Resources.Load<AudioClip>("award/audio/voice/start_" + startNo.ToString()),
					Resources.Load<AudioClip>("award/audio/coin/" + coin),
					Resources.Load<AudioClip>("award/audio/coin/beikebi"),
					Resources.Load<AudioClip>("award/audio/voice/end_" + endNo.ToString())
				};        
			StartCoroutine(HjUtil.PlayAudio (SFXAudioSource, clips));
		} else {
			AudioClip[] clips =
				{
					Resources.Load<AudioClip>("award/audio/voice/start_" + startNo.ToString()),
					Resources.Load<AudioClip>("award/audio/coin/" + coin),
					Resources.Load<AudioClip>("award/audio/coin/beikebi"),
				};        
			StartCoroutine(HjUtil.PlayAudio (SFXAudioSource, clips));
		}
	}

	/// <summary>
	/// Start voice 1 to 3, then the medal's own clip, then the shared medal line.
	/// </summary>
	void PlayMedalAudio(string medalName){
		int startNo = UnityEngine.Random.Range(1,4);
		int endNo = UnityEngine.Random.Range(0,3);

		AudioClip[] clips =
			{
				Resources.Load<AudioClip>("award/audio/voice/start_" + startNo.ToString()),
				Resources.Load<AudioClip>("award/audio/medal/" + medalName),
				Resources.Load<AudioClip>("award/audio/voice/medal")
			};        
		StartCoroutine(HjUtil.PlayAudio (SFXAudioSource, clips));
	}

	/// <summary>
	/// Clears the pet container and puts the pet at the bottom centre of the camera view, shifted
	/// 3.6843 units right and scaled inversely to screenScaleRatio. Each kind-2 prize with a prefab
	/// becomes a toggle in one group. With any items, the pop opens after 0.5 s and the player's
	/// buttons continue the flow; otherwise DoShowAwardPops runs at once. Music resumes in both
	/// cases.
	/// </summary>
	IEnumerator ShowAwardVirtualItem(List<Hashtable> prizes) {
		GameObject contentGo = itemsPop.transform.Find("itemContainer").gameObject;
		var toggleGroup = contentGo.GetComponent<ToggleGroup>();
		int itemCount = 0;
		foreach (Transform child in contentGo.transform) {
			GameObject.Destroy (child.gameObject);
		}

		Transform pet = itemsPop.transform.Find ("Pet");

		Vector3 viewportPoint = new Vector3 (0.5f, 0, 1);
		Vector3 worldPoint = Camera.main.ViewportToWorldPoint (viewportPoint);
		pet.position = new Vector3 (worldPoint.x + 3.6843f, worldPoint.y, worldPoint.z);

		float petScale = 0.06263125f / screenScaleRatio;
		pet.localScale = new Vector3 (petScale, petScale, 1);

		List<GameObject> prizeGos = new List<GameObject> ();
		int selectedIdx = 0;
		foreach (Hashtable prize in prizes) {
			if ((int)prize["kind"] == 2){
				itemCount += 1;
				string prizeName = (string)prize["prize"];

				GameObject go = UnityEngine.Object.Instantiate (Resources.Load ("award/pet/" + prizeName)) as GameObject;
				if (go != null) {
					prizeGos.Add (go);
					Toggle t = go.GetComponent<Toggle>();
					t.group = toggleGroup;
					// A per-iteration copy of the counter. The handler sees this pet's position,
					// and because the counter only counts instantiated prefabs it matches the
					// index in prizeGos.
					var idx = selectedIdx;
					t.onValueChanged.AddListener(delegate (bool val){
						if (val) {
							ChooseVirtuelItem (prizeGos, idx, prize);
						}
					});
					go.transform.SetParent(contentGo.transform, false);
					selectedIdx++;
				}
			}
		}
        Debug.Log("---aaa 获取虚拟物品 " + itemCount);
		if (itemCount > 0) {
            Debug.Log ("---aaa 显示物品选择弹窗");

			Transform flash = itemsPop.transform.Find ("Flash");
			flash.GetComponent<UIParticle>().scale = 220f * screenScaleRatio;

			yield return new WaitForSeconds (0.5f);
			HjUtil.PlayAudio (SFXAudioSource, audios ["choose_food_please"]);

			itemsPop.SetActive (true);
		} else {
			DoShowAwardPops ();
		}
		HjUtil.ResumeMusicGlobal ();
	}

	/// <summary>
	/// Ends the award flow when there is no pet to pick. It branches like ClosePrizePop, but the
	/// character moves at once, the check mark is refreshed and the overlay drops without toggling
	/// the pop.
	/// </summary>
	void DoShowAwardPops (){
		studyMapProgress = HjGlobal.GetInstance().studyMapProgress;
		if (doneThisStudymap) {
			FinishedStudyMap ();
		}else if(studyMapProgress.levelIdx == 0){
			GoChapterByIdx(HjGlobal.GetInstance().chapterDayIdx+1);
		}else{
			lastMoveTween = MoveToLevel (studyMapProgress.levelIdx, pathPercentages [studyMapProgress.levelIdx]);
			RefreshMapPoint ();
			HidePopBk (false);
		}
		Debug.Log("----cccc 3 " + studyMapProgress.levelIdx + " " + HjGlobal.GetInstance().studyMapProgress.levelIdx);
	}
	/// <summary>
	/// Shows the confirm buttons and stores the prize (adding rule_id 1 to the same Hashtable). It
	/// highlights the picked toggle and resets all the others.
	/// </summary>
	void ChooseVirtuelItem(List<GameObject> prizeGos, int selectedIdx, Hashtable prize){
		itemsPop.transform.Find ("Buttons").gameObject.SetActive (true);

		choosedPrize = prize;
		choosedPrize ["rule_id"] = 1;
		string prizeName = (string)prize ["prize"];

		for (int i = 0; i < prizeGos.Count; i++) {
			if (i == selectedIdx) {
				HighlightVirtualItem (prizeGos[i], prizeName);
			} else {
				UnHighlightVirtualItem (prizeGos[i]);
			}
		}
	}

	/// <summary>
	/// Yellow background, white check and dot, and the pet's own clip when one exists under
	/// award/audio/pet.
	/// </summary>
	void HighlightVirtualItem(GameObject item, string prizeName){
		item.transform.Find ("Check/Background").gameObject.SetActive (true);
		item.transform.Find ("Dot").gameObject.SetActive (true);
		item.transform.Find ("Check/Checkmark").GetComponent<Image> ().color = Color.white;
		item.transform.Find ("Background").GetComponent<Image> ().color = new Color (251/255f, 225/255f, 57/255f, 1f);

		AudioClip clip = Resources.Load<AudioClip>("award/audio/pet/" + prizeName);
		if (clip != null) {
			HjUtil.PlayAudio (SFXAudioSource, clip);
		}
	}

	void UnHighlightVirtualItem(GameObject item){
		item.transform.Find ("Check/Background").gameObject.SetActive (false);
		item.transform.Find ("Dot").gameObject.SetActive (false);
		item.transform.Find ("Check/Checkmark").GetComponent<Image> ().color = new Color (0.7f, 0.7f, 0.7f, 1f);
		item.transform.Find ("Background").GetComponent<Image> ().color = new Color (237/255f, 243/255f, 242/255f, 1f);
	}


	/// <summary>
	/// Used after closing prizes so the character starts moving only once the pops have gone.
	/// </summary>
	IEnumerator MoveToLevelWithDelay(int levelIdx, float levelPercentage, float delay){
		yield return new WaitForSeconds (delay);
		MoveToLevel (levelIdx, levelPercentage);
	}

	/// <summary>
	/// A manual pan detaches the camera from the character and pauses the pan target's tweens so
	/// the drag is not fought.
	/// </summary>
	void OnPanStartedEvent() {
		cameraPanStarted = true;
		panTarget.DOPause ();
		ProCamera2D.Instance.RemoveCameraTarget(character, 0);
	}
	void OnPanFinishedEvent() {
		cameraPanStarted = false;
		cameraPanEndAt = Time.realtimeSinceStartup;
		StartCoroutine (ReAddCameraTarget());
	}

	/// <summary>
	/// After 3 s, and only if no later pan has ended in that time, it pulls the pan target back
	/// near the character. A drift over 6 units moves it to 4 units from the character over 1.5 s.
	/// Example: character x 10 and target x 17 give drift 7, so the target moves to 14.
	/// </summary>
	IEnumerator ReAddCameraTarget(){
		float waitFor = 3f;
		yield return new WaitForSeconds (waitFor);
		if (Time.realtimeSinceStartup - cameraPanEndAt > waitFor - 0.1f) {
			float maxDrift = 6f;
			float shiftDistance = 4f;
			if(panTarget.position.x - character.position.x > maxDrift){
				panTarget.DOMoveX (character.position.x + shiftDistance, 1.5f);
			}else if(character.position.x - panTarget.position.x > maxDrift){
				panTarget.DOMoveX (character.position.x - shiftDistance, 1.5f);
			}
			cameraPanStarted = true;
		}
	}

	#region 奖励弹窗UI 函数
	//更换玄贝数量
	void changeMoneyNum(GameObject CurrentObj,int Num)
	{
		// Count is shown as "x" followed by the number, for example "x15".
		CurrentObj.transform.Find("Count").gameObject.GetComponent<Text>().text = "x" + Num.ToString();
	}

    //更换勋章
    void changeMedalImageName(GameObject CurrentObj, string ImageName, string Name) {
        // The medal sprite is loaded by image name from award/medal.
        Sprite toSet = Resources.Load<Sprite>("award/medal/" + ImageName);
        GameObject pictureImage = CurrentObj.transform.Find("Picture").gameObject;
        GameObject TitleText = CurrentObj.transform.Find("Title").gameObject;
        pictureImage.GetComponent<Image>().sprite = toSet;
        TitleText.GetComponent<Text>().text = Name;
    }

    //更换虚拟物品
    void changeVirtual(GameObject CurrentObj, string ImageName, string Name,int Num)
    {
        // Same layout as a medal entry plus a count, with the sprite from award/item.
        Sprite toSet = Resources.Load<Sprite>("award/item/" + ImageName);
        GameObject pictureImage = CurrentObj.transform.Find("Picture").gameObject;
        GameObject TitleText = CurrentObj.transform.Find("Title").gameObject;
        GameObject CountText = CurrentObj.transform.Find("Count").gameObject;
        pictureImage.GetComponent<Image>().sprite = toSet;
        TitleText.GetComponent<Text>().text = Name;
        CountText.GetComponent<Text>().text = "x" + Num.ToString();
    }

	#endregion

	/// <summary>
	/// The arrows are looked up under Background1 first, then Background2. Day 0 turns on next. The
	/// last prepared day shows previous and hides next. Other days show both. On day 0 the previous
	/// arrow keeps whatever state the prefab has.
	/// </summary>
	void InitChapterButtons () {
		Transform previousBtn = elements.transform.Find ("Background1").Find ("previous");
		Transform nextBtn = elements.transform.Find ("Background1").Find ("next");

		if (previousBtn == null) {
			previousBtn = elements.transform.Find ("Background2").Find ("previous");
		}

		if (nextBtn == null) {
			nextBtn = elements.transform.Find ("Background2").Find ("next");
		}

		this.previousGo = previousBtn.gameObject;
		this.nextGo = nextBtn.gameObject;
		
		int totalDays = (int)studyMapJson ["prepared"];
		if(HjGlobal.GetInstance().chapterDayIdx == 0){
			nextGo.SetActive (true);
		}else if(HjGlobal.GetInstance().chapterDayIdx == totalDays-1){
			previousGo.SetActive (true);
			nextGo.SetActive (false);
		}else{
			previousGo.SetActive (true);			
			nextGo.SetActive (true);
		}
	}

	/// <summary>
	/// dayIdx here is the 1-based number to display.
	/// </summary>
	void SetChapterTitle(int dayIdx, string title, string subtitle=""){
		Text orderText = chapterTitle.transform.Find ("CircleInner/Order").GetComponent<Text> ();
		orderText.text = dayIdx.ToString ();

		Text titleText = chapterTitle.transform.Find ("Title").GetComponent<Text> ();
		titleText.text = title;

		Text subtitleText = chapterTitle.transform.Find ("Subtitle").GetComponent<Text> ();
		subtitleText.text = subtitle;

		StartCoroutine (SetChapterTitleWidth ());
	}

	/// <summary>
	/// Waits 0.1 s so the Title and Subtitle rects have taken their new text sizes. The background
	/// is then set to the wider text plus 120, at least 100, plus 22. Example: 300 and 200 give
	/// 442. The title shifts by half the width change to stay aligned, for example an old width of
	/// 400 shifts it by -21. It then slides to local y 0.
	/// </summary>
	IEnumerator SetChapterTitleWidth(){
		yield return new WaitForSeconds (0.1f);

		RectTransform titleRt = chapterTitle.transform.Find ("Title").GetComponent<RectTransform> ();
		RectTransform subtitleRt = chapterTitle.transform.Find ("Subtitle").GetComponent<RectTransform> ();
		RectTransform bgRt = chapterTitle.transform.Find ("Background").GetComponent<RectTransform> ();
		float maxLen = Mathf.Max (titleRt.sizeDelta.x, subtitleRt.sizeDelta.x) + 120;

		if (maxLen < 100) {
			maxLen = 100f;
		}
		maxLen = maxLen + 22;
		float oldMaxLen = bgRt.sizeDelta.x;
		bgRt.sizeDelta = new Vector2(maxLen, bgRt.sizeDelta.y);

		float sizeShifts = (oldMaxLen - maxLen) * 0.5f;
		Vector3 currentPosition = chapterTitle.transform.localPosition;
		chapterTitle.transform.localPosition = new Vector3(currentPosition.x + sizeShifts, currentPosition.y, currentPosition.z);

		chapterTitle.transform.DOLocalMoveY (0f, 0.5f);
	}

	//展示玄贝数量
	void ShowBeikeMoney()
	{
		// The count shown comes from the profile; no text field means nothing is updated.
		int beikes = HjGlobal.GetInstance().currentProfile.beikes_count;
		if (BeikeCountTxt != null)
		{
			BeikeCountTxt.text = beikes.ToString();
		}
	}

	/// <summary>
	/// Hides loading and reloads the Chapter scene, so Start reads the profile's current map id
	/// again.
	/// </summary>
	public void switch_studp_map(){
		HjGui.HideLoading ();
        SceneManager.LoadScene ("Chapter");
	}
}
