/*
 * Sends one HttpWebRequest at a time asynchronously and gathers its answer into an
 * HttpResponseData. StartAsyncRequest builds the request from the copied HttpRequestData; a POST
 * first writes PostData in PostRequestReady. WebResponseReady checks the status and the gzip
 * header, and ResponseStreamDataReady then reads the body in 4096-byte chunks until a read returns
 * 0. Both success and failure end in NotifyResults, which marks the request complete and calls the
 * manager callback before the caller's callback. The callbacks run on other threads, so the cancel
 * flag, completion flag and current request state are read and changed under lockObj; Cancel
 * aborts the request and drops the caller's callback.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.GZip;

#endregion Using directives

namespace WelriTia.Utility
{
    /// <summary>
    /// A class helps doing web requests.
    /// </summary>
    /// <remarks>
    /// This class has two modes of usage:
    /// 1, Simple:
    ///     just set up the WebRequestHelper, and call StartAsyncRequest method.
    ///     The caller is notified via the WebRequestCallback interface.
    /// 2, Under WebRequestManager
    ///     Create and pass to this class  WebRequestCallback object. This class
    ///     will attach itself to this callback object and hook itself up with
    ///     WebRequestManagerCallback. When the url request is completed, this class
    ///     will first make a callback to WebRequestManager through WebRequestManagerCallback.
    ///     Then call WebRequestCallback object.
    /// For either mode, this class can be used repeatedly to do web requests
    /// </remarks>
    public class WebRequestHelper
    {
        /// <summary>
        /// Cleared by Cancel, so a cancelled request never reports to its caller.
        /// </summary>
        private WebRequestCallback webRequestCallback;
        private const int READ_BUFFER_SIZE = 4096;
        /// <summary>
        /// Read response stream buffer
        /// </summary>
        private byte[] readBuffer = new byte[READ_BUFFER_SIZE];

        /// <summary>
        /// The helper's own copy of the request settings, made by SetRequestData when the first
        /// constructor is used.
        /// </summary>
        private HttpRequestData httpRequestsData;
        /// <summary>
        /// A new object is created for each request started, and callers only see it through
        /// ResponseData once the request has completed.
        /// </summary>
        private HttpResponseData httpResponsesData;

        /// <summary>
        /// Object to save the current Http request and response
        /// </summary>
        private WebRequestState currentRequestState;

        /// <summary>
        /// Lock object to protect data such as currentRequestState and 
        /// webRequestsCompleted.
        /// </summary>
        private object lockObj;

        /// <summary>
        /// Set to true when this request is cancelled.
        /// Guarded by lockObj
        /// </summary>
        private bool isCancelled;

        /// <summary>
        /// Set to ture when this request is complete.
        /// Guarded by lockObj
        /// </summary>
        private bool webRequestsCompleted;

        /// <summary>
        /// Set to true if response content is gzip encoded
        /// </summary>
        private bool gzipEncoding;

        /// <summary>
        /// Static, so every helper sends and stores cookies in the same container once one is
        /// assigned.
        /// </summary>
        private static CookieContainer _cookieContainer;

        /// <summary>
        /// SetRequestData throws ArgumentException when the request data or its URL is null or
        /// empty, so a helper built this way always has a URL.
        /// </summary>
        public WebRequestHelper(WebRequestCallback webRequestCallback, HttpRequestData httpRequestsData, WebRequestPriority priority)
        {
            this.webRequestCallback = webRequestCallback;
            SetRequestData(httpRequestsData);
            Priority = priority;
            lockObj = new object();
        }

        /// <summary>
        /// Leaves the request data unset, so RequestData must be assigned before StartAsyncRequest.
        /// </summary>
        public WebRequestHelper()
        {
            this.httpRequestsData = null;
            this.httpResponsesData = null;
            lockObj = new object(); 
        }

        public WebRequestPriority Priority
        {
            get;
            set;
        }

        public bool WebRequestsCompleted
        {
            get
            {
                // Read without taking lockObj.
                return webRequestsCompleted;
            }
        }

        /// <summary>
        /// The setter stores the caller's object as it is, without the copy and URL check that the
        /// constructor performs.
        /// </summary>
        public HttpRequestData RequestData
        {
            get { return httpRequestsData; }
            set { httpRequestsData = value; }
        }

        /// <summary>
        /// Cookie container used for this web requester and all dependent
        /// instances.
        /// </summary>
        public static CookieContainer CookieContainer
        {
            get { return _cookieContainer; }
            set { _cookieContainer = value; }
        }

        /// <summary>
        /// A call back that can be used by WebRequestManager if this request
        /// is issued by WebRequestManager.
        /// </summary>
        public WebRequestCallback WebRequestManagerCallback
        {
            get;
            set;
        }

        /// <summary>
        /// Get the Response of the last http request
        /// </summary>
        public HttpResponseData ResponseData
        {
            get
            {
                lock (lockObj)
                {
                    // Returns null while a request is still running, so callers never see a
                    // response that is only partly filled in.
                    return (webRequestsCompleted) ? httpResponsesData : null;
                }
            }
        }

        /// <summary>
        /// Start http request
        /// </summary>
        public void StartAsyncRequest()
        {
            Logger.Log("Starting http request...");
            lock (lockObj)
            {
                // Once Cancel has run, this helper will not start any further request.
                if (!isCancelled)
                {
                    StartWebRequest();
                }
            }
        }

        /// <summary>
        /// Cancel current http reqeust
        /// </summary>
        public void Cancel()
        {
            // The request is taken inside the lock but aborted after it is released.
            HttpWebRequest request = null;
            lock (lockObj)
            {
                if (!isCancelled)
                {
                    if (currentRequestState != null)
                    {
                        request = currentRequestState.Request;
                        // Closes the response stream so no further chunk reads can continue.
                        currentRequestState.Cleanup();
                        currentRequestState = null;
                    }
                    webRequestCallback = null;
                    isCancelled = true;
                }
            }
            if (request != null)
                request.Abort();
        }

        /// <summary>
        /// Set the request data for this helper
        /// </summary>
        /// <param name="requestData"></param>
        private void SetRequestData(HttpRequestData requestData)
        {
            httpResponsesData = null;
            // Example: a request with Url "" or null is rejected here, before any copy is made.
            if (requestData == null || string.IsNullOrEmpty(requestData.Url))
            {
                throw new ArgumentException("httpRequestsData has null URL");
            }
            this.httpRequestsData = new HttpRequestData(requestData);
        }


        /// <summary>
        /// Start a http request
        /// </summary>
        /// <returns></returns>
        private bool StartWebRequest()
        {
            string requestUrl = null;
            HttpWebRequest request = null;
            bool isRequestSent = false;

            try
            {
                lock (lockObj)
                {
                    // Cancel is checked under the lock; when cancelled, requestUrl stays null and
                    // nothing is sent.
                    if (!isCancelled)
                    {
                        //throw away any old response
                        if (currentRequestState != null)
                        {
                            // Closes any stream left over from an earlier request on this helper,
                            // so a reused helper starts fresh.
                            currentRequestState.Cleanup();
                        }

                        currentRequestState = new WebRequestState();
                        // A fresh response object, with status -1, that the callbacks below fill
                        // in.
                        this.httpResponsesData = new HttpResponseData();
                        requestUrl = this.httpRequestsData.Url;
                    }
                }
                if (requestUrl != null)
                {
                    Logger.Log("Connecting to:" + requestUrl);
                    request = (HttpWebRequest)WebRequest.Create(requestUrl);
                    if (this.httpRequestsData.Headers != null && this.httpRequestsData.Headers.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kvp in this.httpRequestsData.Headers)
                        {
                            request.Headers[kvp.Key] = kvp.Value;
                        }
                    }

                    // Referer
                    if (!string.IsNullOrEmpty(this.httpRequestsData.Referer))
                        request.Headers["Referer"] = this.httpRequestsData.Referer;


                    request.AllowAutoRedirect = this.httpRequestsData.AllowRedirect;

                    request.ContentType = this.httpRequestsData.ContentType;
                    request.UserAgent = this.httpRequestsData.UserAgent;
                    // The shared container is attached only when one has been set, so otherwise
                    // this request keeps no cookies.
                    if (CookieContainer != null)
                        request.CookieContainer = CookieContainer;
                    request.Method = this.httpRequestsData.RequestMethod;
                    // Cancellation is checked again before the request is stored, and a cancelled
                    // request is dropped without being sent.
                    lock (lockObj)
                    {
                        if (!isCancelled)
                        {
                            currentRequestState.Request = request;
                        }
                        else
                        {
                            request = null;
                        }
                    }

                    if (request != null)
                    {
                        // The method name is compared in lower case, so "POST" and "post" both
                        // take the path that writes the body first.
                        if (request.Method.ToLower().Equals("post"))
                        {
                            request.BeginGetRequestStream(new AsyncCallback(PostRequestReady), request);
                        }
                        else
                        {
                            // No state object is passed; WebResponseReady finds the request in
                            // currentRequestState instead.
                            request.BeginGetResponse(new AsyncCallback(WebResponseReady), null);
                            isRequestSent = true;
                            webRequestsCompleted = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                // the request never went out: report the failure as the callbacks of a sent one would
                this.httpResponsesData.InnerExpception = ex;
                // The failure is queued on the thread pool, so the callbacks run on another thread
                // and not inside the lock that StartAsyncRequest is holding.
                System.Threading.ThreadPool.QueueUserWorkItem(state => ProcessCurrentRequestFailure());
            }

            return isRequestSent;
        }

        private void PostRequestReady(IAsyncResult asyncResult)
        {
            // The request comes from the state passed to BeginGetRequestStream.
            HttpWebRequest request = asyncResult.AsyncState as HttpWebRequest;
            try
            {
                Stream requestStream = request.EndGetRequestStream(asyncResult);
                // PostData must be set for a POST; a null body throws here and the request is
                // reported as failed.
                requestStream.Write(this.httpRequestsData.PostData, 0, this.httpRequestsData.PostData.Length);
                requestStream.Flush();
                requestStream.Close();

                // The response is then handled exactly as for a GET.
                request.BeginGetResponse(new AsyncCallback(WebResponseReady), null);
            }
            catch (Exception ex)
            {
                this.httpResponsesData.InnerExpception = ex;
                ProcessCurrentRequestFailure();
            }
        }

        private void WebResponseReady(IAsyncResult result)
        {
            // Stays true unless a 200 response with an open stream is stored, so any other outcome
            // ends in the failure notification.
            bool isError = true;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Stream responseStream = null;

            lock (this.lockObj)
            {
                // A cancelled helper gets no request here, and the request is then reported as a
                // failure.
                if (!this.isCancelled)
                    request = this.currentRequestState.Request;
            }

            try
            {
                if (request != null)
                {
                    try
                    {
                        response = (HttpWebResponse)request.EndGetResponse(result);
                        this.httpResponsesData.OriginalResponse = response;
                        if (response != null && response.StatusCode == HttpStatusCode.OK)
                        {
                            gzipEncoding = false;
                            // Header names are compared in lower case, so "Content-Encoding: GZIP"
                            // still turns on decompression.
                            foreach (string key in response.Headers)
                            {
                                if (key.ToLower().StartsWith("content-encoding"))
                                {
                                    gzipEncoding = response.Headers[key].ToLower().Contains("gzip");
                                }
                            }
                            responseStream = response.GetResponseStream();
                        }
                    }
                    catch (WebException ex)
                    {
                        lock (this.lockObj)
                        {
                            switch (ex.Status)
                            {
                                // The server answered with an error status; its response is taken
                                // from the exception so the status and content type are still
                                // recorded, and the request is reported as failed.
                                case WebExceptionStatus.ProtocolError:
                                    {
                                        response = (HttpWebResponse)ex.Response;
                                        break;
                                    }
                                case WebExceptionStatus.Timeout:
                                    {
                                        // A timeout is recorded as 408 before the exception goes
                                        // to the outer handler, which stores it in
                                        // InnerExpception.
                                        this.httpResponsesData.StatusCode = HttpStatusCode.RequestTimeout;
                                        throw;
                                    }
                                default:
                                    throw;
                            }
                        }
                    }

                    lock (this.lockObj)
                    {
                        if (!this.isCancelled)
                        {
                            this.currentRequestState.Response = response;
                            // A 404, for example, is stored here, but isError stays true because
                            // only 200 continues to the body reads.
                            this.httpResponsesData.StatusCode = this.currentRequestState.Response.StatusCode;
                            this.httpResponsesData.ContentType = this.currentRequestState.Response.ContentType;
                            if (this.httpResponsesData.StatusCode == HttpStatusCode.OK)
                            {
                                this.currentRequestState.ResponseStream = responseStream;
                                isError = false;
                            }
                        }
                    }
                    if (responseStream != null && !isError)
                    {
                        // Starts the first chunk read; every later read is started from
                        // ResponseStreamDataReady.
                        responseStream.BeginRead(readBuffer, 0, READ_BUFFER_SIZE, new AsyncCallback(ResponseStreamDataReady), null);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is kept for the caller, and isError is still true, so the failure
                // path below runs.
                this.httpResponsesData.InnerExpception = ex;
            }

            if (isError)
            {
                ProcessCurrentRequestFailure();
            }
        }

        /// <summary>
        /// Called when new response data comes back
        /// </summary>
        /// <param name="result"></param>
        private void ResponseStreamDataReady(IAsyncResult result)
        {
            // if isError remains true, that means we are done
            bool isError = true;
            // A full chunk starts the next read and returns early; only the end of the stream, an
            // exception or cancellation reach the notification below.
            try
            {
                Stream stream = null, nextStream = null;
                int bytesRead = 0;
                lock (this.lockObj)
                {
                    if (!this.isCancelled)
                        stream = currentRequestState.ResponseStream;
                }

                if (stream != null)
                {
                    bytesRead = stream.EndRead(result);
                }
                lock (this.lockObj)
                {
                    if (!this.isCancelled && stream != null)
                    {
                        if (bytesRead > 0)
                        {
                            if (this.httpResponsesData.Response == null)
                            {
                                this.httpResponsesData.Response = new List<byte>(bytesRead);
                            }
                            // A full buffer is appended as it is; a partial read copies only its
                            // bytes, e.g. 1000 bytes read gives a 1000-byte array.
                            if (bytesRead == READ_BUFFER_SIZE)
                            {
                                this.httpResponsesData.Response.AddRange(readBuffer);
                            }
                            else
                            {
                                byte[] temp = new byte[bytesRead];
                                Array.Copy(readBuffer, temp, bytesRead);
                                this.httpResponsesData.Response.AddRange(temp);
                            }
                            // Taken under the lock so a Cancel between chunks stops the chain of
                            // reads.
                            nextStream = currentRequestState.ResponseStream;
                        }
                        else
                        {
                            // on 0 bytes we are done
                            isError = false;
                        }
                    }
                }
                if (nextStream != null)
                {
                    // The same readBuffer is reused, which is safe because the previous chunk has
                    // already been copied into Response.
                    nextStream.BeginRead(readBuffer, 0, READ_BUFFER_SIZE, new AsyncCallback(ResponseStreamDataReady), null);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Stored before the failure notification below reports it.
                this.httpResponsesData.InnerExpception = ex;
            }

            try
            {
                if (isError)
                {
                    ProcessCurrentRequestFailure();
                }
                else
                {
                    ProcessCurrentRequestComplete();
                }
            }
            catch (System.Exception ex)
            {
                // Actually eating up a callback's exception, after the manager has gone on
                Logger.Log(ex.ToString());
            }
        }
        /// <summary>
        /// Process web request failure
        /// </summary>
        private void ProcessCurrentRequestFailure()
        {
            // Failure and success both end in NotifyResults; the status, InnerExpception and
            // Response tell the caller which one happened.
            NotifyResults();
        }


        private void NotifyResults()
        {
            WebRequestCallback callback = null;

            // Only do notification when the request has not been cancelled...
            // Post cancel notification plagues the effects of cancellation.
            lock (this.lockObj)
            {
                // After Cancel the caller's callback is skipped, but the state is still cleaned up
                // and the request is marked complete.
                if (!this.isCancelled)
                {
                    callback = this.webRequestCallback;
                }

                if (currentRequestState != null)
                {
                    currentRequestState.Cleanup();
                    currentRequestState = null;
                }

                // Set before any callback runs, so ResponseData returns the response inside those
                // callbacks.
                webRequestsCompleted = true;
            }

            if (WebRequestManagerCallback != null)
            {
                // The manager is told first, so it can free this slot and start a queued request
                // before the caller's code runs.
                WebRequestManagerCallback(this);
            }

            if (callback != null)
            {
                // Both callbacks are called outside lockObj, so they may call Cancel or
                // StartAsyncRequest on this helper.
                callback(this);
            }
        }

        /// <summary>
        /// Process web request completed
        /// </summary>
        private void ProcessCurrentRequestComplete()
        {
            // Set in WebResponseReady from the Content-Encoding header of the 200 response.
            if (gzipEncoding)
            {
                DateTime start = DateTime.Now;
                Logger.Log(string.Format("{0}:{1}, decoding", start.Second, start.Millisecond));
                try
                {
                    this.httpResponsesData.DecompressData();
                }
                catch (Exception ex)
                {
                    // a body that does not decompress is a failed request
                    this.httpResponsesData.Response = null;
                    // The exception stays with the response, and the caller is still notified
                    // below.
                    this.httpResponsesData.InnerExpception = ex;
                }
                DateTime end = DateTime.Now;
                Logger.Log(string.Format("{0}:{1}, decoding done", end.Second, end.Millisecond));
            }

            // Reached on every successful read of the body, whether or not decompression
            // succeeded.
            NotifyResults();
        }

        /// <summary>
        /// Types of internal asychronous WebRequest.
        /// </summary>
        private class WebRequestState
        {
            /// <summary>
            /// The request being run; the callbacks take it from here rather than from their async
            /// state.
            /// </summary>
            public HttpWebRequest Request
            {
                get;
                set;
            }

            public HttpWebResponse Response
            {
                get;
                set;
            }

            /// <summary>
            /// Set only for a 200 response, and read by every chunk callback.
            /// </summary>
            public Stream ResponseStream
            {
                get;
                set;
            }

            /// <summary>
            /// Closes the stream and drops both references; any exception from closing is
            /// swallowed, so cleanup never fails the caller.
            /// </summary>
            public void Cleanup()
            {
                try
                {
                    if (this.ResponseStream != null)
                    {
                        this.ResponseStream.Close();
                        this.ResponseStream = null;
                    }
                    if (this.Response != null)
                    {
                        // not closed: the callbacks still read its ResponseUri, which a closed response refuses
                        this.Response = null;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
