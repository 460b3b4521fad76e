/*
 * Keeps HTTP requests that did not complete so they can be sent again later. Callers register
 * in-flight requests by uuid with AddProcessing, then either drop them with MarkProcessed or shift
 * them with MoveToQueue into a FIFO retry queue. Each change to the queue is serialized and handed
 * to the main thread for local saving, and Init reloads a saved queue. StartRetry loops forever,
 * calling DoRetry to resend one queued request at a time with a callback that re-queues it on any
 * failure.
 */
using System;  
using System.Collections;  
using System.Collections.Generic;  
using UnityEngine;  
using BestHTTP;
using Newtonsoft.Json;
using System.Threading; // 引入线程相关命名空间
using System.Runtime.CompilerServices;

namespace Com.Dravotix
{
    public class HjRequestQueueManager
    {
        /// <summary>
        /// Created lazily by Instance; every caller shares this one object, so the Synchronized
        /// methods all lock the same monitor.
        /// </summary>
        private static HjRequestQueueManager _instance = null;
        private static readonly System.Object _syslock = new System.Object();

        // The retry thread and the main thread share both: the methods that read or change them
        // lock this instance (MethodImplOptions.Synchronized).
        private Dictionary<string, HjRequestData> dictProcessings = new Dictionary<string, HjRequestData>();
        /// <summary>
        /// DoRetry takes requests from the front and puts skipped or failed ones at the back, so
        /// requests cycle in order.
        /// </summary>
        private Queue<HjRequestData> queueRetry = new Queue<HjRequestData>();

        private HjRequestQueueManager() { }

        /// <summary>
        /// Double-checked locking: the outer check avoids taking the lock once the instance exists,
        /// and the inner check keeps two threads that both saw null from creating two instances.
        /// </summary>
        public static HjRequestQueueManager Instance()
        {
            if (_instance == null)
            {
                lock (_syslock)
                {
                    if (_instance == null)
                    {
                        _instance = new HjRequestQueueManager();
                        return _instance;
                    }
                    else
                    {
                        return _instance;
                    }
                }
            }
            else
            {
                return _instance;
            }
        }

        /// <summary>
        /// A uuid already present is ignored, so the first registered data for that uuid is kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddProcessing(HjRequestData requestData) 
        {
            if (!dictProcessings.ContainsKey(requestData.requestUuid))
            {
                
                dictProcessings.Add(requestData.requestUuid, requestData);

                string dictJson = JsonConvert.SerializeObject(dictProcessings);
                Debug.Log("After AddProcessing, dictProcessings " + dictJson);
            }
        }

        // 处理完成，从 dictProcessings 移动到 queueRetry
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void MoveToQueue(string requestUuid)
        {
            Debug.Log("MoveToQueue " + requestUuid);
            string dictJson = JsonConvert.SerializeObject(dictProcessings);
            Debug.Log("dictProcessings " + dictJson);
            if (dictProcessings.ContainsKey(requestUuid))
            {
                var requestData = dictProcessings[requestUuid];
                queueRetry.Enqueue(requestData);
                // Called after Enqueue so the saved snapshot already contains this request.
                Persistent();
                dictProcessings.Remove(requestUuid);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void MarkProcessed(string requestUuid)
        {
            if (dictProcessings.ContainsKey(requestUuid))
            {
                dictProcessings.Remove(requestUuid);
                string dictJson = JsonConvert.SerializeObject(dictProcessings);
                Debug.Log("After MarkProcessed, dictProcessings " + dictJson);
            }
        }

        /// <summary>
        /// Never returns and blocks with Thread.Sleep, so it has to run on its own thread. It waits
        /// 10 seconds after a pass that leaves the queue empty, and 2 seconds otherwise.
        /// </summary>
        public void StartRetry()
        {
            while (true)
            {
                DoRetry();
                if (queueRetry.Count == 0)
                {
                    Thread.Sleep(10000);  // 队列内容为空，则休眠 10 秒再处理
                }
                else
                {
                    Thread.Sleep(2000); // 队列内容不为空，则休眠 2 秒再处理
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Persistent()
        {
            string strJson = JsonConvert.SerializeObject(queueRetry.ToArray());

            HjInit.SaveLocalOnMainThread.Enqueue(
                (persistentKey) => 
                {
                    Debug.LogFormat("持久化 key {0} json {1}", persistentKey, strJson);
                    HjLocal.Save(persistentKey , strJson);
                }
            );
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public HjRequestQueueManager Init()
        {
            HjLocal.LoadCurrentAccount();
            HjRequestData[] requestDatas = HjInit.requestDataList;
            Debug.Log("从持久化初始化 requestDatas " + requestDatas);
            if (requestDatas != null)
            {
                queueRetry = new Queue<HjRequestData>(requestDatas);
                string strJson = JsonConvert.SerializeObject(queueRetry.ToArray());
                Debug.Log("从持久化初始化 json " + strJson);
            }
            return this;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DoRetry()
        {
            if (HjGlobal.GetInstance().offline)
            {
                return;
            }
            if (queueRetry.Count > 0)
            {
                try
                {
                    HjRequestData requestData = queueRetry.Dequeue();

                    Debug.Log("Do开始重试： queueRetry.Count " + queueRetry.Count);
                    Debug.Log("Do开始重试： requestData json " + requestData.json);

                    // Example: a request made at 12:00:10 and checked at 12:00:30 gives a cutoff
                    // of 12:00:00; the request is newer, so it is skipped. Checked at 12:00:45,
                    // the cutoff is 12:00:15, and the request is resent.
                    bool shouldSkip = requestData.requestTime > System.DateTime.Now.AddSeconds(-30); // 请求时间不足30s前，不做处理
                    Debug.Log("Do开始重试： shouldSkip " + shouldSkip.ToString());
                    // 若请求时间不足30s前，不做处理，并循环进队列
                    if (shouldSkip)
                    {
                        // Goes to the back of the queue, so other requests get their turn before
                        // it is checked again.
                        queueRetry.Enqueue(requestData);
                        Persistent();
                        return;
                    }
                    else
                    {
                        // Saves the queue without the request now being resent; the callback puts
                        // it back if the send fails.
                        Persistent();
                        Debug.Log("重试 [" + requestData.method + "] [" + requestData.requestUuid + "] " + requestData.url);
                        // Sent without a uuid, so HjRequest does not track it as a new entry: only
                        // RequestFinishedWrapper re-queues it, once, with its first requestTime.
                        switch (requestData.method)
                        {
                            case HjRequestData.RequestMethod.GET:
                                HjRequest.Get(
                                    requestData.url,
                                    RequestFinishedWrapper(requestData),
                                    null,
                                    true,
                                    false
                                );
                                break;
                            case HjRequestData.RequestMethod.POST:
                                HjRequest.Post(requestData.url, requestData.json, RequestFinishedWrapper(requestData), null, true);
                                break;
                            // The request has already been dequeued and is not put back, so an
                            // unknown method drops it.
                            default:
                                Debug.Log("未知的RequestMethod " + requestData.method);
                                break;
                        }
                    }
                }
                catch (System.InvalidOperationException e)
                {
                    Debug.Log("重试 InvalidOperationException " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns a callback that captures requestData. AddProcessing always comes before
        /// MoveToQueue because MoveToQueue only moves uuids that are present in dictProcessings.
        /// States not listed in the switch are ignored.
        /// </summary>
        private static OnRequestFinishedDelegate RequestFinishedWrapper(HjRequestData requestData)
        {
            return (originalRequest, response) =>
            {
                switch (originalRequest.State)
                {
                    case HTTPRequestStates.Finished:
                        // A finished request with a non-success status, such as a 500, counts as a
                        // failure and is queued again; only a success leaves it out of the queue.
                        if (response.IsSuccess)
                            Debug.Log("Request Finished! Text received: " + response.DataAsText);
                        else
                        {
                            Debug.Log(
                                string.Format(
                                    "Request finished Successfully, but the server sent an error. Status Code: {0}-{1} Message: {2}",
                                    response.StatusCode,
                                    response.Message,
                                    response.DataAsText
                                )
                            );
                            HjRequestQueueManager.Instance().AddProcessing(requestData);
                            HjRequestQueueManager.Instance().MoveToQueue(requestData.requestUuid);
                        }
                        break;

                    case HTTPRequestStates.Error:
                        // A transport error: the same request data, with its original requestTime,
                        // goes back to the retry queue.
                        HjRequestQueueManager.Instance().AddProcessing(requestData);
                        HjRequestQueueManager.Instance().MoveToQueue(requestData.requestUuid);
                        Debug.LogError("Request Finished with Error! " + (originalRequest.Exception != null ? (originalRequest.Exception.Message + "\n" + originalRequest.Exception.StackTrace) : "No Exception"));
                        break;

                    case HTTPRequestStates.Aborted:
                        // Aborted requests are queued again the same way.
                        HjRequestQueueManager.Instance().AddProcessing(requestData);
                        HjRequestQueueManager.Instance().MoveToQueue(requestData.requestUuid);
                        Debug.Log("Request Aborted!");
                        break;

                    case HTTPRequestStates.ConnectionTimedOut:
                        // A connection timeout re-queues the request, like an error.
                        HjRequestQueueManager.Instance().AddProcessing(requestData);
                        HjRequestQueueManager.Instance().MoveToQueue(requestData.requestUuid);
                        Debug.Log("Connection Timed Out!");
                        break;

                    case HTTPRequestStates.TimedOut:
                        // A processing timeout re-queues the request as well.
                        HjRequestQueueManager.Instance().AddProcessing(requestData);
                        HjRequestQueueManager.Instance().MoveToQueue(requestData.requestUuid);
                        Debug.Log("Processing the request Timed Out!");
                        break;
                }
            };

        }
        
    }

    
}
