/*
 * Shows a multiplication question that must be answered on an on-screen keypad before the parent
 * area opens. Awake caches the text fields and wires the keypad and close buttons once. Each
 * enable draws a new question and announces that the panel opened. Each key press edits the answer
 * and checks it against the product. A match loads the ParentCenter scene, and the result is
 * broadcast either way.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using Com.Dravotix;
using com.ootii.Messages;

namespace Com.Dravotix {
    public class ParentConfirm : MonoBehaviour
    {
        /// <summary>
        /// When true, a correct answer still opens the parent center but leaves the global store
        /// flag unset.
        /// </summary>
        public bool disableGoStore;

        Text num1Txt;
        Text num2Txt;
        Text answerTxt;
        string answer = "";

        int num1;
        int num2;


        void Awake() {
            InitGos();
        }

        void OnEnable() {
            InitQuestion();
            MessageDispatcher.SendMessageData("PARENT_CONFIRM_OPEN", true);
        }

        void InitGos() {
            // Accepts the controls either under a child named ParentConfirm or directly under this
            // object.
            Transform transBase = transform.Find("ParentConfirm");
            if (transBase == null) {
                transBase = transform;
            }

            num1Txt = transBase.Find("Left/Formula/Num1").GetComponent<Text>();
            num2Txt = transBase.Find("Left/Formula/Num2").GetComponent<Text>();
            answerTxt = transBase.Find("Left/Formula/Answer").GetComponent<Text>();

            // Each child of Right is a key whose name is its value; names 10 and 11 are remapped
            // in typeNumber.
            foreach (Transform child in transBase.Find("Right"))
            {
                child.GetComponent<Button>().onClick.AddListener(() => {
                    typeNumber(child.name);
                });
            }

            transBase.Find("Close").GetComponent<Button>().onClick.AddListener(() => {
                transform.gameObject.SetActive(false);
                MessageDispatcher.SendMessageData("PARENT_CONFIRM_CLOSE", true);
            });
        }

        void InitQuestion() {
            // Integer Random.Range excludes the upper bound, so both factors are 5 to 9 and the
            // product is always two digits, from 25 to 81.
            num1 = Random.Range(5, 10);
            num2 = Random.Range(5, 10);
            num1Txt.text = num1.ToString();
            num2Txt.text = num2.ToString();
            answer = "";
            answerTxt.text = "";
        }

        void typeNumber(string num) {
            // Key 10 types 0; key 11 deletes the last character and then appends nothing.
            if (num == "10") {
                num = "0";
            } else if (num == "11") {
                num = "";
                if (answer.Length > 0) {
                    answer = answer.Substring(0, answer.Length - 1);
                }
            }

            // Input is capped at two characters; a third key plays an error sound and leaves the
            // answer unchanged.
            if (answer.Length > 1) {
                AudioClip errorClip = Resources.Load<AudioClip>("audio/sfx/ui_menu_button_error_04");
                HjUtil.PlayAudioGlobal(errorClip);
            
            } else {
                answer = answer + num;
                answerTxt.text = answer;
            }

            // Checked after every key, so with 7 and 8, typing 5 then 6 gives 56 and passes on the
            // second press.
            string product = (num1 * num2).ToString();
            if (answer == product) {
                if (!disableGoStore) {
                    HjGlobal.GetInstance().parentShouldGoBuy = true;
                }

                HjUtil.RecordUnitySceneFor("ParentCenter");

                SceneManager.LoadScene("ParentCenter");
                MessageDispatcher.SendMessageData("PARENT_CONFIRM_RESULT", true);
            } else {
                MessageDispatcher.SendMessageData("PARENT_CONFIRM_RESULT", false);
            }
        }


    }
}
