using Com.Dravotix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

using DG.Tweening;


/// <summary>
/// 学习测试
/// </summary>
public class HjTest : MonoBehaviour
{


}
