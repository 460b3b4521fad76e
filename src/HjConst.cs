/*
 * Declares shared string constants naming the study subjects, plus the integer constant
 * NETWORK_RETRY, set to three.
 */
using UnityEngine;
using UnityEngine.Networking;

using Newtonsoft.Json.Linq;
using Com.Dravotix;

public class HjConst : MonoBehaviour
{
    public const string SUBJECT_ENGLISH = "english";
    public const string SUBJECT_CHINESE = "chinese";
    public const string SUBJECT_MATH = "math";
    public const string SUBJECT_SCIENCE = "science";
    public const string SUBJECT_GAME = "game";

    public const int NETWORK_RETRY = 3;


}
