/*
 * Two data holders for an HTTP exchange: HttpRequestData describes one request, and
 * HttpResponseData collects the status, content type, body bytes and any exception of its answer.
 * WebRequestHelper keeps its own copy of the request data and creates a new response object for
 * each request it starts. It fills the response in from its asynchronous callbacks. When the body
 * is gzip-encoded, DecompressData replaces the raw bytes with the inflated ones.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Net;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.GZip;
using System.IO;

#endregion Using directives

namespace WelriTia.Utility
{
    public class HttpRequestData
    {
        /// <summary>
        /// A request built this way uses GET, no headers, no body and no automatic redirects until
        /// the caller sets them.
        /// </summary>
        public HttpRequestData(string url)
        {
            this.Url = url;
            this.RequestMethod = "GET";
        }

        /// <summary>
        /// Copies every setting from another request object, so a helper's copy is not changed when
        /// the caller later edits its own object.
        /// </summary>
        public HttpRequestData(HttpRequestData requestData)
        {
            this.Url = requestData.Url;
            // Headers go into a new dictionary, so adding or removing entries on either object
            // leaves the other alone; PostData is an array reference, so both objects share the
            // same bytes.
            this.Headers = requestData.Headers == null ? null : new Dictionary<string, string>(requestData.Headers);
            this.Referer = requestData.Referer;
            this.AllowRedirect = requestData.AllowRedirect;
            this.ContentType = requestData.ContentType;
            this.UserAgent = requestData.UserAgent;
            this.RequestMethod = requestData.RequestMethod;
            this.PostData = requestData.PostData;
            this.AppendAuthenticateParametersToUrl = requestData.AppendAuthenticateParametersToUrl;
        }

        public string Url
        {
            get;
            set;
        }

        public Dictionary<string, string> Headers
        {
            get;
            set;
        }

        public string Referer
        {
            get;
            set;
        }

        public bool AllowRedirect
        {
            get;
            set;
        }

        public string ContentType
        {
            get;
            set;
        }

        public string UserAgent
        {
            get;
            set;
        }

        /// <summary>
        /// "GET" or "POST"
        /// </summary>
        public string RequestMethod
        {
            get;
            set;
        }

        /// <summary>
        /// Body of a POST request
        /// </summary>
        public byte[] PostData
        {
            get;
            set;
        }

        public bool AppendAuthenticateParametersToUrl
        {
            get;
            set;
        }
    }

    public class HttpResponseData
    {
        /// <summary>
        /// Fills every field at once; cookies and OriginalResponse stay unset.
        /// </summary>
        public HttpResponseData(HttpStatusCode statusCode, List<byte> response, string contentType, Exception innerException)
        {
            this.StatusCode = statusCode;
            this.Response = response;
            this.ContentType = contentType;
            this.InnerExpception = innerException;
        }

        public HttpResponseData()
        {
            // -1 is no HTTP status code, so it marks a response whose status has not been set yet.
            this.StatusCode = (HttpStatusCode)(-1);
        }

        public HttpStatusCode StatusCode
        {
            get;
            set;
        }

        /// <summary>
        /// Stays null until the first body bytes are stored.
        /// </summary>
        public List<byte> Response
        {
            get;
            set;
        }

        public string ContentType
        {
            get;
            set;
        }

        public Exception InnerExpception
        {
            get;
            set;
        }

        public List<Cookie> cookies
        {
            get;
            set;
        }

        /// <summary>
        /// Inflates the gzip body held in Response, reading 4096 bytes at a time. Response must
        /// already hold the whole compressed body, and any error from the gzip stream reaches the
        /// caller.
        /// </summary>
        public void DecompressData()
        {
            Logger.Log("Decompressing");
            GZipInputStream gzip = new GZipInputStream(new MemoryStream(this.Response.ToArray()));
            // Half chunksize, 4k instead of 8k, experience phone timeout using that chunk size
            List<byte> allData = new List<byte>(4096);
            byte[] data = new byte[4096];
            int bytesRead = 0;
            do
            {
                // Read returns 0 at the end of the compressed data, which ends the loop; a short
                // read copies only the bytes actually read.
                bytesRead = gzip.Read(data, 0, 4096);
                if (bytesRead > 0)
                {
                    byte[] chunk = new byte[bytesRead];
                    Array.Copy(data, chunk, bytesRead);
                    allData.AddRange(chunk);
                }

            } while (bytesRead > 0);
            gzip.Close();
            // The compressed bytes are replaced, so calling this twice would try to inflate data
            // that is no longer gzip.
            this.Response = allData;
            Logger.Log("Decompress done");
        }

        /// <summary>
        /// Original http response that this decompressed response
        /// is generated from.
        /// </summary>
        public HttpWebResponse OriginalResponse
        {
            get;
            set;
        }
    }
}
