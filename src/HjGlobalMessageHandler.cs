/*
 * Receives purchase, payment and speech-evaluation results through public methods that each take
 * one string, and turns them into local and server-side follow-up. A store purchase first extends
 * the current account's VIP expiry on the device, then sends the receipt to the server. If the
 * check passes, the listed transactions are finished through IOSLibraryBridge and pay status is
 * fetched again with HjRequest.GetPayStatus. The Android pay path asks the server for a pre-order
 * and hands its raw text to the current Android activity, which Start caches in jo. One instance
 * survives scene loads and is reachable through the static instance field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using BestHTTP;
using Com.Dravotix;
using Newtonsoft.Json.Linq;
using com.ootii.Messages;

public class HjGlobalMessageHandler : MonoBehaviour
{
    /// <summary>
    /// Current Android activity, set only by LoadAndroidObject from Start. callWechatPay calls into
    /// it, so it is null until Start has run.
    /// </summary>
    AndroidJavaObject jo;

    const string MEMBERSHIP_YEARLY = "membership_yearly";
    const string MEMBERSHIP_MONTHLY = "membership_monthly";
    const string MEMBERSHIP_SIX_MONTHS = "membership_six_months";

    /// <summary>
    /// iOS product IDs that FakeSubscribe maps to month counts: monthly 1, six months 6, yearly 12.
    /// </summary>
    const string MEMBERSHIP_YEARLY_IOS = "com.dravotix.appbeike.yearly";
    const string MEMBERSHIP_MONTHLY_IOS = "com.dravotix.appbeike.monthly";
    const string MEMBERSHIP_SIX_MONTHS_IOS = "com.dravotix.appbeike.six_month";

    /// <summary>
    /// Product ID that FakeSubscribe switches on. Any value other than the three iOS IDs, null
    /// included, leaves monthCount at 0 and makes it change nothing.
    /// </summary>
    string currentBuyMembership;

    public static HjGlobalMessageHandler instance;

    /// <summary>
    /// Keeps one handler across scenes. The first Awake stores itself in instance, and a later copy
    /// destroys its own GameObject so that instance keeps pointing at the first.
    /// </summary>
    void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(gameObject);
        }
        DontDestroyOnLoad(gameObject);
    }

    // Use this for initialization
    void Start()
    {
        LoadAndroidObject();
    }

    /// <summary>
    /// Credits the subscription on the device before the server has confirmed it. The month count
    /// is added to vipExpiredAt in memory, for example an expiry of 10 March plus the six-month
    /// product gives 10 September. The new expiry is written to purchased["subscribe"] and saved
    /// locally only when purchased exists; otherwise this method does not save it.
    /// </summary>
    public void FakeSubscribe()
    {
        Debug.Log("---hjlog[buy]: FakeSubscribe");
        int monthCount = 0;
        switch (currentBuyMembership) {
            case MEMBERSHIP_SIX_MONTHS_IOS:
                monthCount = 6;
                break;
            case MEMBERSHIP_YEARLY_IOS:
                monthCount = 12;
                break;
            case MEMBERSHIP_MONTHLY_IOS:
                monthCount = 1;
                break;
        }
        if (monthCount > 0)
        {
            DataAccount account = HjGlobal.GetInstance().currentAccount;
            Debug.Log("account.vipExpiredAt " + account.vipExpiredAt.ToString());
            account.vipExpiredAt = account.vipExpiredAt.AddMonths(monthCount);
            if (account.purchased != null)
            {
                account.purchased["subscribe"] = account.vipExpiredAt;
                HjLocal.ReSaveCurrentAccount();
            }
        }
    }

    /// <summary>
    /// Handles a completed store purchase. It reports the receipt to the server log, applies the
    /// local extension at once, then asks the server to verify the same receipt.
    /// </summary>
    public void OnBuySuccess(string receiptEnc)
    {
        Debug.Log("---hjlog[buy]: OnBuySuccess " + receiptEnc);
        HjRequest.IosPayLog("收到收据，将送到服务器校验", receiptEnc);

        // 模拟购买成功，增加钻石时间
        FakeSubscribe();

        Debug.Log("---hjlog[buy]: VerifyIapReceipt, 发请求校验");
        // 送去服务器验证
        HjRequest.VerifyIapReceipt(receiptEnc, delegate (HTTPRequest req, HTTPResponse resp)
        {
            // Hiding comes before the state switch, so the notification closes on success, error,
            // abort and both timeouts alike.
            HjUtil.HideNotification();
            // Error, ConnectionTimedOut and TimedOut are also reported through IosPayLog; Aborted
            // is only logged locally.
            switch (req.State)
            {
                // The request finished without any problem.
                case HTTPRequestStates.Finished:
                    if (resp.IsSuccess)
                    {
                        JObject result = HjUtil.ParseJson(resp.DataAsText);
                        Debug.Log("---hjlog[buy]: VerifyIapReceipt result json: " + result);
                        // Only a success value whose text is "False" (what a JSON false prints as
                        // in Newtonsoft) counts as a failed check. A missing success key is
                        // treated as passed.
                        if (result["success"] != null && result["success"].ToString() == "False")
                        {
                            HjRequest.IosPayLog("收据校验失败", resp.DataAsText);
                        }
                        else
                        {
                            HjRequest.IosPayLog("收据校验通过", resp.DataAsText);
                            // Transactions are finished only when the server names them. Without
                            // transaction_nos this step is skipped, but pay status is still
                            // fetched again.
                            string transactionNos = (string)result.GetValue("transaction_nos");
                            Debug.Log("---hjlog[buy]: transaction_nos " + transactionNos);
                            if (transactionNos != null)
                            {
                                Debug.Log("用标记交易完成 transaction_nos " + transactionNos);
                                IOSLibraryBridge.FinishTransactions(transactionNos);
                            }

                            // 操作完成后，重新取用户 VIP 状态
                            Debug.Log("---hjlog[buy]: 购买完成，重新去服务器获取 VIP 时间");
                            // Runs after the local extension made by FakeSubscribe, so the VIP
                            // status is read from the server again.
                            HjRequest.GetPayStatus();
                        }
                    }
                    else
                    {
                        Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                            resp.StatusCode,
                            resp.Message,
                            resp.DataAsText));
                        Debug.Log("---hjlog[buy]: 校验有返回，但 !isSuccess");
                        HjRequest.IosPayLog("收据校验失败", resp.DataAsText);
                    }
                    break;

                // The request finished with an unexpected error. The request's Exception property may contain more info about the error.
                case HTTPRequestStates.Error:
                    HjRequest.IosPayLog("收据校验请求失败", req.Exception != null ? req.Exception.Message : "No Exception");
                    Debug.LogError("---hjlog[buy]: Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));
                    break;

                // The request aborted, initiated by the user.
                case HTTPRequestStates.Aborted:
                    Debug.Log("---hjlog[buy]: Request Aborted!");
                    break;

                // Connecting to the server is timed out.
                case HTTPRequestStates.ConnectionTimedOut:
                    HjRequest.IosPayLog("收据校验请求超时", "ConnectionTimedOut");
                    Debug.Log("Connection Timed Out!");
                    break;

                // The request didn't finished in the given time.
                case HTTPRequestStates.TimedOut:
                    HjRequest.IosPayLog("收据校验请求超时", "TimedOut");
                    Debug.Log("---hjlog[buy]: Processing the request Timed Out!");
                    break;
            }
        });
        
    }
    /// <summary>
    /// Store failure path: hides the notification and reports the message. No account data changes.
    /// </summary>
    public void OnBuyFailed(string message)
    {
        HjUtil.HideNotification();
        HjRequest.IosPayLog("购买失败", message);
        Debug.Log("---hjlog[buy]: 购买失败" + message);
    }

    // ================================================================================
    // 科大讯飞 - 语音评测的回调
    // ================================================================================
    public void OnSoeError(string message)
    {
        Debug.Log("SOE 回调: OnSoeError" + message);
    }

    /// <summary>
    /// Forwards a non-null evaluation result to listeners of the SendSoeResult message, as a
    /// Hashtable with the text under the key message. A null result is only logged.
    /// </summary>
    public void OnSoeReturn(string message)
    {
        if (message != null)
        {
            Hashtable data = new Hashtable();
            data.Add("message", message);
            MessageDispatcher.SendMessageData("SendSoeResult", data);
        }
        Debug.Log("---hjlog--- SOE 回调: OnSoeReturn" + message);
    }

    public void OnSoeStart(string message)
    {
        Debug.Log("SOE 回调: OnSoeStart" + message);
    }

    // ================================================================================
    // 微信支付，请求预订单后微信客户端支付
    // ================================================================================
    public void callWechatPay(string productIdentifier)
    {
        // The pre-order is sent with an empty extra-parameter dictionary. On a successful response
        // the whole body text is passed unchanged to the Java method wxPay on jo, and its string
        // return is only logged. Server errors, request errors and timeouts are only logged.
        Dictionary<string, object> extraParams = new Dictionary<string, object>();
        HjRequest.WechatPreOrder(productIdentifier, extraParams, delegate (HTTPRequest req, HTTPResponse resp)
        {
            switch (req.State)
            {
                // The request finished without any problem.
                case HTTPRequestStates.Finished:
                    if (resp.IsSuccess)
                    {
                        Debug.Log("Request Finished! Text received: " + resp.DataAsText);
                        string callResult = jo.Call<string>("wxPay", resp.DataAsText);
                        Debug.Log("------  wxPay callResult " + callResult);
                    }
                    else
                    {
                        Debug.Log(string.Format("Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                            resp.StatusCode,
                            resp.Message,
                            resp.DataAsText));
                    }
                    break;

                // The request finished with an unexpected error. The request's Exception property may contain more info about the error.
                case HTTPRequestStates.Error:
                    Debug.LogError("Request Finished with Error! " + (req.Exception != null ? (req.Exception.Message + "\n" + req.Exception.StackTrace) : "No Exception"));
                    break;

                // The request aborted, initiated by the user.
                case HTTPRequestStates.Aborted:
                    Debug.Log("Request Aborted!");
                    break;

                // Connecting to the server is timed out.
                case HTTPRequestStates.ConnectionTimedOut:
                    Debug.Log("Connection Timed Out!");
                    break;

                // The request didn't finished in the given time.
                case HTTPRequestStates.TimedOut:
                    Debug.Log("Processing the request Timed Out!");
                    break;
            }
        });
    }

    // ================================================================================
    // 登录成功后，购买会员成功的回调
    // ================================================================================
    public void payFailed(string failedMessage)
    {
        Debug.Log("payFailed Message " + failedMessage);
    }

    /// <summary>
    /// Only fetches pay status again; the message is logged and not parsed.
    /// </summary>
    public void paySuccess(string message)
    {
        Debug.Log("paySuccess Message " + message);

        // 操作完成后，重新取用户 VIP 状态
        HjRequest.GetPayStatus();
    }

    // ================================================================================
    // 是否已登录
    // ================================================================================
    private bool IsLogined()
    {
        // Calls HjLocal.LoadCurrentAccount before reading currentAccount. Logged in means an
        // account exists and its accessToken is neither null nor empty.
        HjLocal.LoadCurrentAccount();
        DataAccount account = HjGlobal.GetInstance().currentAccount;
        return account != null && !String.IsNullOrEmpty(account.accessToken);
    }

    private void LoadAndroidObject()
    {
        // 己方 SDK 对象
        AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        // Caches the static currentActivity field of UnityPlayer, the Java object that
        // callWechatPay calls wxPay on.
        jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
    }
}
