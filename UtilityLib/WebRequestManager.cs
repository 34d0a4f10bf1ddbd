#region Using directives
using System;
using System.Collections.Generic;

#endregion Using directives

namespace WelriTia.Utility
{
    /// <summary>
    /// A general purpose class for managing web requests.
    /// </summary>
    ///<remarks>
    /// Currently this class has the following policies in managing web requests
    ///  - at most three concurrent low and medium priority requests
    ///  - requests with Highest priority are started right away.
    /// </remarks>
    public class WebRequestManager
    {
        private object _lockObject;
        private static WebRequestManager _instance;

        /// <summary>
        /// The maximum number of concurrent medium and low priority web requests
        /// the manager issues.
        /// </summary>
        private const int MaxMediumLowRequests = 3;

        /// <summary>
        /// Queue of not-yet-started requests
        /// </summary>
        private List<WebRequestHelper> WebRequestQueue;


        /// <summary>
        /// List of running web requests
        /// </summary>
        private List<WebRequestHelper> RunningWebRequest;

        /// <summary>
        /// Made on first use. The constructor is public too, so a caller can keep a separate
        /// manager with its own three slots.
        /// </summary>
        public static WebRequestManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WebRequestManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public WebRequestManager()
        {
            WebRequestQueue = new List<WebRequestHelper>(10);
            RunningWebRequest = new List<WebRequestHelper>(10);
            _lockObject = new object();
        }

        /// <summary>
        /// Issue a web request with the given parameters.
        /// </summary>
        /// <param name="webRequestCallback"></param>
        /// <param name="httpRequestsData"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public WebRequestHelper QueueRequest(WebRequestCallback webRequestCallback,
            HttpRequestData httpRequestsData, WebRequestPriority priority)
        {
            WebRequestHelper request = new WebRequestHelper(webRequestCallback, httpRequestsData, priority);
            QueueRequest(request);    
            return request;
        }


        public void QueueRequest(WebRequestHelper request)
        {
            
            Logger.Log("Queuing http request");
            // Set before starting or queueing, so the request's completion reaches
            // WebRequestCompleted, which frees its slot.
            request.WebRequestManagerCallback = new WebRequestCallback(WebRequestCompleted);
            if (request.Priority == WebRequestPriority.Highest)
            {
                // Issue highest priority request right away
                lock (_lockObject)
                {
                    request.StartAsyncRequest();
                    // Highest skips the limit, yet it still counts as running: with two Highest
                    // requests and one image request running, no queued request starts.
                    RunningWebRequest.Add(request);
                }
            }
            else if (request.Priority <= WebRequestPriority.High)
            {
                // Queue the request            
                lock (_lockObject)
                {
                    int i;
                    // The queue runs from highest priority down. A new request goes after all of
                    // equal or higher priority, so equals keep their order: High, Image plus a new
                    // High gives High, High, Image.
                    for (i = 0; i < WebRequestQueue.Count; i++)
                    {
                        if (request.Priority > WebRequestQueue[i].Priority)
                        {
                            break;
                        }
                    }
                    WebRequestQueue.Insert(i, request);
                }
                ProcessRequest();
            }
        }

        /// <summary>
        /// Cancel a single web request. This method cancels the request no matter
        /// what its state is.
        /// </summary>
        /// <param name="request"></param>
        public void CancelRequest(WebRequestHelper request)
        {
            // Cancel runs even for a request that neither list holds, and the lists then stay as
            // they are.
            if (request == null)
            {
                return;
            }
            lock (_lockObject)
            {
                request.Cancel();
                request.WebRequestManagerCallback = null;
                if (RunningWebRequest.Contains(request))
                {
                    RunningWebRequest.Remove(request);
                }
                else if (WebRequestQueue.Contains(request))
                {
                    WebRequestQueue.Remove(request);
                }
            }
            ProcessRequest();
        }

        /// <summary>
        /// Cancel all running requests. If there are queued requrests, these
        /// are not cancelled.
        /// </summary>
        public void CancelAllRunningRequests()
        {
            lock (_lockObject)
            {
                // Iterates a copy, as removing from a List during a foreach over it throws.
                foreach (WebRequestHelper request in RunningWebRequest.ToArray())
                {
                    RunningWebRequest.Remove(request);
                    request.Cancel();
                    request.WebRequestManagerCallback = null;
                }
            }
            // Queued requests stay, so up to three of them start here.
            ProcessRequest();
        }

        /// <summary>
        /// Cancel all running as well as queued requests.
        /// </summary>
        public void CancelAllRequests()
        {
            lock (_lockObject)
            {
                foreach (WebRequestHelper request in WebRequestQueue.ToArray())
                {
                    WebRequestQueue.Remove(request);
                    request.Cancel();
                    request.WebRequestManagerCallback = null;
                }
            }

            // The queue is emptied first. Otherwise the ProcessRequest that ends
            // CancelAllRunningRequests would start queued requests that escape this cancel.
            CancelAllRunningRequests();
        }

        /// <summary>
        /// Process working queue.
        /// </summary>
        private void ProcessRequest()
        {
            lock (_lockObject)
            {
                while (RunningWebRequest.Count < MaxMediumLowRequests &&
                    WebRequestQueue.Count > 0)
                {
                    // Index 0 is the highest priority waiting.
                    WebRequestHelper request = WebRequestQueue[0];
                    WebRequestQueue.RemoveAt(0);
                    request.StartAsyncRequest();
                    RunningWebRequest.Add(request);
                }
            }
        }

        /// <summary>
        /// Call back after a request has been completed.
        /// </summary>
        /// <param name="request"></param>
        private void WebRequestCompleted(WebRequestHelper request)
        {
            lock (_lockObject)
            {
                request.WebRequestManagerCallback = null;
                // Removing a request that is already gone, such as one cancelled, changes nothing.
                RunningWebRequest.Remove(request);
            }
            ProcessRequest();
        }
    }
}
