/*
 * Fills award display objects by finding their Picture, Title and Count children and setting
 * sprites loaded from Resources and text. Start fills CurrentObj as an item award with fixed
 * sample values; the medal and money helpers are not called here.
 */
using UnityEngine;
using UnityEngine.UI;
using Com.Dravotix;

namespace Com.Dravotix
{
    public class testFindUi : MonoBehaviour
    {
        public Transform parent;
        public GameObject CurrentObj;

        void changeMoneyNum(GameObject CurrentObj, int Num)
        {
            // Count is shown with an x prefix, so 2 becomes x2.
            CurrentObj.transform.Find("Count").gameObject.GetComponent<Text>().text = "x" + Num.ToString();
        }

        void changeMedalImageName(GameObject CurrentObj, string ImageName, string Name)
        {
            // Medal sprites come from award/medal/ in Resources, item sprites from award/item/,
            // both named by ImageName.
            Sprite medalSprite = Resources.Load<Sprite>("award/medal/" + ImageName);
            GameObject GoPicture = CurrentObj.transform.Find("Picture").gameObject;
            GameObject GoTitle = CurrentObj.transform.Find("Title").gameObject;

            GoPicture.GetComponent<Image>().sprite = medalSprite;
            GoTitle.GetComponent<Text>().text = Name;
        }

        /// <summary>
        /// Sets picture, title and count for an item in one call.
        /// </summary>
        void changeVirtual(GameObject CurrentObj, string ImageName, string Name, int Num)
        {
            Sprite virtualSprite = Resources.Load<Sprite>("award/item/" + ImageName);
            GameObject GoPicture = CurrentObj.transform.Find("Picture").gameObject;
            GameObject GoTitle = CurrentObj.transform.Find("Title").gameObject;
            GameObject GoCount = CurrentObj.transform.Find("Count").gameObject;

            GoPicture.GetComponent<Image>().sprite = virtualSprite;
            GoTitle.GetComponent<Text>().text = Name;
            GoCount.GetComponent<Text>().text = "x" + Num.ToString();
        }

        // Start is called before the first frame update
        void Start()
        {
            // Loads award/item/goods_meal and shows the count as x2.
            changeVirtual(CurrentObj, "goods_meal", "火腿肠", 2);
        }

        // Update is called once per frame
        void Update()
        {

        }
    }
}
