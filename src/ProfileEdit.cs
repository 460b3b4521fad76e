/*
 * Runs the profile form for a nickname, gender, and birth year and month, in one of two modes
 * chosen by UsedFor. Start calls InitGameobject, which looks up the Text, Toggle and preview
 * objects by path under ProfileFormGo and YearMonthPop. Every other method reads those fields.
 * ShowProfile fills the form from HjGlobal's current profile. The year and month buttons change
 * two int fields that are clamped and mirrored into the labels. SaveProfileClicked packs the form
 * into a Hashtable. SaveProfile writes that table into the profile, stores it locally and syncs
 * it. Finally HideProfile either refreshes the parent-center header or loads Home.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using Com.Dravotix;
using Spine.Unity;

using com.ootii.Messages;

public class ProfileEdit : MonoBehaviour
{
    /// <summary>
    /// Startup makes HideProfile load the Home scene. ParentCenter makes it close the form in place
    /// and refresh the nickname and avatar.
    /// </summary>
    public enum UsedEnum
    {
        Startup,
        ParentCenter
    }

    public GameObject ProfileFormGo;
    public Text ProfileNickname;
    public GameObject ProfileAvatar;
    public GameObject YearMonthPop;

    private Text fieldNickname;
    private Toggle toggleGenderBoy;
    private Toggle toggleGenderGirl;
    private Text birthYear;
    private Text birthMonth;
    private Text birthYearMonth;

    GameObject boySpine;
    GameObject girlSpine;

    /// <summary>
    /// These defaults hold until ShowProfile reads a saved birthday. The buttons keep the year
    /// within 2002 to 2019 and the month within 1 to 12.
    /// </summary>
    private int dataBirthYear = 2012;
    private int dataBirthMonth = 1;

    DataAccount account;

    public AudioSource SFXAudioSource;
    public UsedEnum UsedFor;

    // Start is called before the first frame update
    void Start()
    {
        InitGameobject();
        account = HjGlobal.GetInstance().currentAccount;
        // Without an access token, the boy preview starts visible and the girl preview hidden.
        if (account == null || string.IsNullOrEmpty(account.accessToken))
        {
            boySpine.SetActive(true);
            girlSpine.SetActive(false);
        }

    }

    private void InitGameobject()
    {
        Transform formTrans = ProfileFormGo.transform;
        fieldNickname = formTrans.Find("Content/InputNickname/Text").GetComponent<Text>();
        toggleGenderBoy = formTrans.Find("Content/ToggleGender/Boy").GetComponent<Toggle>();
        toggleGenderGirl = formTrans.Find("Content/ToggleGender/Girl").GetComponent<Toggle>();
        birthYearMonth = formTrans.Find("Content/InputBirthday/Text").GetComponent<Text>();

        boySpine = formTrans.Find("boyFront").gameObject;
        girlSpine = formTrans.Find("girlFront").gameObject;

        Transform popTrans = YearMonthPop.transform;
        birthYear = popTrans.Find("Year/BirthYear").GetComponent<Text>();
        birthMonth = popTrans.Find("Month/BirthMonth").GetComponent<Text>();
    }

    void SetNicknameText(string txt)
    {
        // The value goes to the parent InputField, which owns the child Text that fieldNickname
        // reads back on save. The placeholder is blanked as well.
        fieldNickname.transform.parent.GetComponent<InputField>().text = txt;
        ProfileFormGo.transform.Find("Content/InputNickname/Placeholder").GetComponent<Text>().text = "";
    }

    public void SaveProfileClicked()
    {
        string nickname = fieldNickname.text;
        // sex is 0 only when the girl toggle is on. With neither toggle on, it stays 1.
        int sex = 1;

        if (toggleGenderGirl.isOn)
        {
            sex = 0;
        }

        Debug.Log("---Todo, Login: 昵称：" + nickname + " 性别：" + sex + "  出生：" + dataBirthYear + "-" + dataBirthMonth);

        Hashtable newProfile = new Hashtable(){
            {"nickname" , nickname},
            {"birthday", dataBirthYear + "-" + dataBirthMonth},
            {"sex", sex}};

        SaveProfile(newProfile);
    }



    void SaveProfile(Hashtable profileInfo)
    {
        DataProfile profile = HjGlobal.GetInstance().currentProfile;
        profile.nickname = (string)profileInfo["nickname"];
        // The casts expect the types SaveProfileClicked stores: a string nickname and a boxed int
        // sex. A table holding other types makes them throw.
        profile.birthday = profileInfo["birthday"].ToString();
        profile.sex = (int)profileInfo["sex"];
        // The same profile object is saved locally, then passed to HjSync.Save, and only then is
        // the form hidden.
        HjLocal.SaveCurrentProfile();
        HjSync.Save(profile);
        HideProfile();
    }

    public void toggleGender()
    {
        if (toggleGenderBoy.isOn)
        {
            boySpine.SetActive(true);
            girlSpine.SetActive(false);
            HjUtil.PlayAudioGlobal(Resources.Load<AudioClip>("audio/boy"));
        }
        else
        {
            boySpine.SetActive(false);
            girlSpine.SetActive(true);
            HjUtil.PlayAudioGlobal(Resources.Load<AudioClip>("audio/girl"));
        }
    }

    public void increaseYear()
    {
        dataBirthYear++;
        // Each step clamps rather than wraps. Increase at 2019 stays at 2019, and decrease at 2002
        // stays at 2002.
        if (dataBirthYear > 2019)
        {
            dataBirthYear = 2019;
        }
        birthYear.text = dataBirthYear.ToString();
        updateBirthYearMonth();
    }
    public void decreaseYear()
    {
        dataBirthYear--;
        if (dataBirthYear < 2002)
        {
            dataBirthYear = 2002;
        }
        birthYear.text = dataBirthYear.ToString();
        updateBirthYearMonth();
    }
    public void increaseMonth()
    {
        // The month does not roll into the next year. Increase at 12 leaves month 12 and the same
        // year.
        dataBirthMonth++;
        if (dataBirthMonth > 12)
        {
            dataBirthMonth = 12;
        }
        birthMonth.text = dataBirthMonth.ToString();
        updateBirthYearMonth();
    }
    public void decreaseMonth()
    {
        dataBirthMonth--;
        if (dataBirthMonth < 1)
        {
            dataBirthMonth = 1;
        }
        birthMonth.text = dataBirthMonth.ToString();
        updateBirthYearMonth();
    }

    private void updateBirthYearMonth()
    {
        birthYearMonth.text = dataBirthYear.ToString() + "-" + dataBirthMonth.ToString();
    }

    public void ShowProfile()
    {
        ProfileFormGo.SetActive(true);

        DataProfile profile = HjGlobal.GetInstance().currentProfile;
        if (!string.IsNullOrEmpty(profile.nickname))
            SetNicknameText(profile.nickname);

        if (!string.IsNullOrEmpty(profile.birthday))
        {
            // For "2012-3", bArray is ["2012", "3"]. The labels show these raw strings even when
            // parsing fails, while the int fields change only when TryParse succeeds.
            string[] bArray = profile.birthday.Split("-"[0]);
            string year = bArray[0];
            string month = bArray[1];

            if (int.TryParse(year, out int parsed))
            {
                dataBirthYear = parsed;
            }

            if (int.TryParse(month, out parsed))
            {
                dataBirthMonth = parsed;
            }

            birthYear.text = year;
            birthMonth.text = month;
            birthYearMonth.text = year + "-" + month;
        }

        // Any sex value other than Profile.GenderType.Male selects the girl toggle.
        if (profile.sex == (int)Profile.GenderType.Male)
        {
            toggleGenderBoy.isOn = true;
            toggleGenderGirl.isOn = false;
        }
        else
        {
            toggleGenderBoy.isOn = false;
            toggleGenderGirl.isOn = true;
        }

        // The explicit call shows the preview that matches the toggles just set and plays that
        // gender's clip.
        toggleGender();
    }

    public void HideProfile()
    {
        DataProfile profile = HjGlobal.GetInstance().currentProfile;
        if (UsedFor == UsedEnum.ParentCenter)
        {
            ProfileNickname.text = profile.nickname;
            RawImage avatarRawImage = ProfileAvatar.GetComponent<RawImage>();
            if (profile.sex == (int)Profile.GenderType.Male)
            {
                // The avatar is chosen by the same male test as ShowProfile, so every other value
                // gets the girl image.
                avatarRawImage.texture = Resources.Load<Texture>("images/avatars/avatar_boy");
            }
            else
            {
                avatarRawImage.texture = Resources.Load<Texture>("images/avatars/avatar_girl");
            }
            ProfileFormGo.SetActive(false);
        }
        else
        {
            SceneManager.LoadScene("Home");

        }

    }
}
