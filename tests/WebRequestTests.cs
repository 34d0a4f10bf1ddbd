/*
 * Drives WebRequestHelper and WebRequestManager against a local TestServer, asserting on what the
 * server echoes and on the ResponseData each request ends with. Run starts one high-priority
 * request and blocks until its completion callback fires, so each fact reads results
 * synchronously. The failure cases expect Response to stay null while StatusCode or
 * InnerExpception records the cause. The manager facts use the server's hold paths, Release and
 * Next to see which queued requests reach the server and in what order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using WelriTia.Utility;
using Xunit;

namespace CNews.Tests
{
    /// <summary>WebRequestHelper's paths and WebRequestManager's cancels, against a loopback server.</summary>
    public class WebRequestTests
    {
        private static WebRequestHelper Run(HttpRequestData data)
        {
            // The callback may run on another thread, so waiting on the task hands the result back
            // to the fact; the Assert fails the fact, instead of hanging it, when no callback
            // arrives within ten seconds.
            var done = new TaskCompletionSource<WebRequestHelper>();
            new WebRequestHelper(r => done.SetResult(r), data, WebRequestPriority.High).StartAsyncRequest();
            Assert.True(done.Task.Wait(10000));
            return done.Task.Result;
        }

        internal static string Text(WebRequestHelper request)
        {
            // Decoded as UTF-8 because the replies checked here carry UTF-8 text, including the
            // Chinese characters in the post body and the gzip reply.
            return Encoding.UTF8.GetString(request.ResponseData.Response.ToArray());
        }

        [Fact]
        public void Get_SendsRefererAndHeaders_Post_SendsTheBody()
        {
            using (var server = new TestServer())
            {
                var get = new HttpRequestData(server.Url + "/echo")
                {
                    Referer = "http://www.wenxuecity.com/news/1.html",
                    Headers = new Dictionary<string, string>() { { "X-Test", "yes" } }
                };
                var post = new HttpRequestData(server.Url + "/echo")
                {
                    RequestMethod = "POST",
                    ContentType = "application/x-www-form-urlencoded",
                    PostData = Encoding.UTF8.GetBytes("a=1&b=二")
                };

                // The echo reply joins method, content type, referer, X-Test header and body with
                // "|"; the GET has no content type or body and the POST has no referer or header,
                // so those fields come back blank.
                Assert.Equal("GET||http://www.wenxuecity.com/news/1.html|yes|", Text(Run(get)));
                Assert.Equal("POST|application/x-www-form-urlencoded|||a=1&b=二", Text(Run(post)));
            }
        }

        [Fact]
        public void GzipBodies_AreDecoded()
        {
            using (var server = new TestServer())
            {
                // A valid gzip body is decoded to the expected text, while a corrupt one leaves
                // Response null.
                Assert.Equal("新闻 compressed", Text(Run(new HttpRequestData(server.Url + "/gzip"))));
                Assert.Null(Run(new HttpRequestData(server.Url + "/gzip/broken")).ResponseData.Response);
            }
        }

        [Fact]
        public void Redirects_AreFollowedOnlyWhenAllowed()
        {
            using (var server = new TestServer())
            {
                // Without AllowRedirect the 302 is not followed, so status Found is kept and no
                // body is returned; with it, the final ResponseUri is the target path.
                WebRequestHelper followed = Run(new HttpRequestData(server.Url + "/redirect") { AllowRedirect = true });
                WebRequestHelper refused = Run(new HttpRequestData(server.Url + "/redirect"));

                Assert.Equal("hello", Text(followed));
                Assert.Equal(server.Url + "/target", followed.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                Assert.Null(refused.ResponseData.Response);
                Assert.Equal(HttpStatusCode.Found, refused.ResponseData.StatusCode);
            }
        }

        [Fact]
        public void Failures_EndWithNoResponse()
        {
            using (var server = new TestServer())
            {
                WebRequestHelper missing = Run(new HttpRequestData(server.Url + "/missing"));

                Assert.Null(missing.ResponseData.Response);
                Assert.Equal(HttpStatusCode.NotFound, missing.ResponseData.StatusCode);
            }
            // A free port with nothing listening refuses the connection, and a space in the host
            // makes the url invalid; both end with an exception recorded in ResponseData rather
            // than thrown out of Run.
            WebRequestHelper refused = Run(new HttpRequestData("http://127.0.0.1:" + TestServer.FreePort() + "/"));
            WebRequestHelper malformed = Run(new HttpRequestData("http://bad host/"));
            // https: the stand-in phone waits for the answer to each http request that the process makes, and this one is never sent
            WebRequestHelper noBody = Run(new HttpRequestData("https://127.0.0.1:" + TestServer.FreePort() + "/") { RequestMethod = "POST" });

            Assert.Null(refused.ResponseData.Response);
            Assert.NotNull(refused.ResponseData.InnerExpception);
            Assert.Null(malformed.ResponseData.Response);
            Assert.NotNull(malformed.ResponseData.InnerExpception);
            // The https POST to a port with no listener still reaches the callback, with no
            // response.
            Assert.Null(noBody.ResponseData.Response);
        }

        [Fact]
        public void Manager_CancelsAQueuedRequest_AndAllRequests()
        {
            using (var server = new TestServer())
            {
                // The callback locks the list because completions may arrive on several threads at
                // once.
                var manager = new WebRequestManager();
                var calledBack = new List<string>();
                WebRequestCallback callback = r => { lock (calledBack) calledBack.Add(r.RequestData.Url); };
                for (int i = 1; i <= 3; i++)
                {
                    manager.QueueRequest(callback, new HttpRequestData(server.Url + "/hold/" + i), WebRequestPriority.ImageDownloadPriority);
                }
                WebRequestHelper cancelled = manager.QueueRequest(callback, new HttpRequestData(server.Url + "/hold/cancelled"), WebRequestPriority.High);
                manager.QueueRequest(callback, new HttpRequestData(server.Url + "/hold/5"), WebRequestPriority.ImageDownloadPriority);
                // Three requests reach the server and are held open; the test expects the
                // high-priority request and /hold/5 to be waiting in the manager's queue at this
                // point.
                Assert.NotNull(server.Next());
                Assert.NotNull(server.Next());
                Assert.NotNull(server.Next());

                manager.CancelRequest(cancelled);
                server.Release();
                // The cancelled request is removed while it waits, so when one held request is
                // released the freed slot goes to /hold/5 instead.
                Assert.Equal("/hold/5", server.Next());

                // a waiting request is cancelled with the running ones, and does not take their place
                manager.QueueRequest(callback, new HttpRequestData(server.Url + "/hold/6"), WebRequestPriority.ImageDownloadPriority);
                // CancelAllRequests drops /hold/6 from the queue as well as stopping the running
                // requests, so releasing them starts nothing within 500 ms, and only the request
                // released earlier reports back.
                manager.CancelAllRequests();
                server.Release(10);
                Assert.Null(server.Next(500));
                Assert.Single(calledBack);
                Assert.DoesNotContain(server.Url + "/hold/cancelled", calledBack);
            }
        }

        [Fact]
        public void Manager_GoesOn_WhenARequestCannotStart_OrItsCallbackThrows()
        {
            using (var server = new TestServer())
            {
                var manager = new WebRequestManager();
                // A url that cannot start and a callback that throws must each still free their
                // slot; otherwise the three hold requests could not all reach the server.
                manager.QueueRequest(r => { }, new HttpRequestData("http://bad host/"), WebRequestPriority.ImageDownloadPriority);
                manager.QueueRequest(r => { throw new InvalidOperationException(); }, new HttpRequestData(server.Url + "/throws"), WebRequestPriority.ImageDownloadPriority);
                foreach (string path in new[] { "/hold/1", "/hold/2", "/hold/3" })
                {
                    manager.QueueRequest(r => { }, new HttpRequestData(server.Url + path), WebRequestPriority.ImageDownloadPriority);
                }

                string[] started = { server.Next(), server.Next(), server.Next(), server.Next() };
                // The four requests run concurrently and arrive in no fixed order, so their paths
                // are sorted ordinally before being compared.
                Assert.Equal(new[] { "/hold/1", "/hold/2", "/hold/3", "/throws" }, started.OrderBy(p => p, StringComparer.Ordinal));
            }
        }
    }
}
