using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CNews.Models;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SkiaSharp;
using Stubs;
using WelriTia.Utility;
using Xunit;

namespace CNews.Tests
{
    /// <summary>One test a feature: the app's through the app on the stand-in phone, then UtilityLib's.</summary>
    public class FeatureTests
    {
        private const string SixPark = "留园网 - 新闻速递";
        private const string WenxueCity = "文学城 - 新闻直通车";

        [Fact]
        public void Start_ShowsTheMainPageWithItsThreeButtons()
        {
            string screen = TestPhone.Start().Screen();

            Assert.Contains("==== /MainPage.xaml", screen);
            Assert.Contains("新闻频道", screen);
            // Render joins lines with Environment.NewLine, so "\r" is dropped before matching
            // across lines.
            Assert.Contains("[" + SixPark + "]\n[" + WenxueCity + "]\n[意见反馈]", screen.Replace("\r", ""));
        }

        [Fact]
        public void SixParkList_ListsTheGbkHomePagesNewsWithAbsoluteLinks()
        {
            TextPhone phone = TestPhone.Start();

            string screen = phone.Do("tap " + SixPark);

            Assert.Contains("/NewsListPage.xaml?src=6park", screen);
            // The list ends right before the app bar line, so exactly these three items are shown.
            Assert.Contains("1. 国家统计局公布一季度经济数据\n2. 北京今日迎来入夏第一场雨\n3. 这篇新闻已被删除\napp bar", screen.Replace("\r", ""));
            Assert.DoesNotContain("(loading...)", screen);
            Assert.Equal("http://www.6park.com/news/messages/12345.html", ListedLinks(phone)[0]);
        }

        [Fact]
        public void WenxueCityList_ListsTheUtf8HomePagesNews()
        {
            TextPhone phone = TestPhone.Start();

            string screen = phone.Do("tap " + WenxueCity);

            Assert.Contains(WenxueCity + "\n1. 美国航天飞机“发现”号完成最后一次飞行\n2. 加州高铁计划获得州议会批准\n3. 这篇新闻已被删除\napp bar", screen.Replace("\r", ""));
            Assert.Equal("http://www.wenxuecity.com/news/2012/05/01/1854322.html", ListedLinks(phone)[1]);
        }

        [Fact]
        public void Refresh_ReloadsTheListOnceWithAUniqueUrl()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + WenxueCity);

            string screen = null;
            // SitesSee gives the requests made while the action runs, and a refresh must make
            // exactly one.
            string[] seen = TestPhone.SitesSee(() => screen = phone.Do("tap 刷新"));

            Assert.Single(seen);
            Assert.StartsWith("GET http://www.wenxuecity.com/?unique=", seen[0]);
            Assert.Equal(3, ListedLinks(phone).Length);
            Assert.Contains("3. 这篇新闻已被删除", screen);
        }

        [Fact]
        public async Task LoadFailure_ShowsTheMessageAndEndsLoading_OnTheListAndTheArticlePage()
        {
            IWebProxy sites = WebRequest.DefaultWebProxy;
            // Port 0 lets the system pick a free port. Every http request then goes to this
            // listener as its proxy, and nothing answers.
            using (TcpListener down = new TcpListener(IPAddress.Loopback, 0))
            {
                down.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)down.LocalEndpoint).Port);
                TextPhone phone = TestPhone.Start();
                try
                {
                    // Waits up to 10 s for the app's request. Without one it stops the listener
                    // and gives false, which fails the test.
                    Task<bool> loadingShown = Task.Run(() =>
                    {
                        if (!SpinWait.SpinUntil(down.Pending, 10000))
                        {
                            down.Stop();
                            return false;
                        }
                        using (TcpClient request = down.AcceptTcpClient())
                        {
                            // The progress bar must show within 5 s while the request is still
                            // open.
                            var progressBar = (UIElement)((FrameworkElement)phone.Frame.Content).FindName("progressBar");
                            bool shown = SpinWait.SpinUntil(() => progressBar.Visibility == Visibility.Visible, 5000);
                            down.Stop(); // the network goes down under the waiting request
                            return shown;
                        }
                    });
                    // Do returns once the UI thread and the network are quiet, which is after the
                    // failure has been shown.
                    string screen = phone.Do("tap " + SixPark);

                    Assert.True(await loadingShown);
                    Assert.Contains("加载新闻列表失败, 请检查网络连接是否正常", screen);
                    Assert.DoesNotContain("(loading...)", screen);
                }
                finally
                {
                    // Restored before the refresh, so the list loads from the sites again.
                    WebRequest.DefaultWebProxy = sites;
                }

                phone.Do("tap 刷新");
                // The third item's article fails to load. The article page must show the same
                // message and also end loading.
                string article = phone.Do("select 3");

                Assert.Contains("/NewsPage.xaml", article);
                Assert.Contains("加载新闻列表失败, 请检查网络连接是否正常", article);
                Assert.DoesNotContain("(loading...)", article);
            }
        }

        [Fact]
        public void PinAndUnpin_CreateAndDeleteTheSourcesStartTile()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + SixPark);

            string pinned = phone.Do("tap pin to start");
            // ActiveTiles is static and the app's own tile comes first, so the pinned one is last.
            ShellTile tile = ShellTile.ActiveTiles.Last();

            Assert.Contains("app bar: [刷新] [unpin from start]", pinned);
            Assert.Contains("Start shows the new tile 新闻频道 (留园网 / 新闻速递)", pinned);
            Assert.Contains("src=6park", tile.NavigationUri.ToString());
            Assert.Contains("fromTile=1", tile.NavigationUri.ToString());

            // Cancel in the confirmation keeps the tile, and OK deletes it.
            phone.MessageBoxAnswer = MessageBoxResult.Cancel;
            Assert.Contains("从手机主页删除快捷图标", phone.Do("tap unpin from start"));
            Assert.Contains(tile, ShellTile.ActiveTiles);

            phone.MessageBoxAnswer = MessageBoxResult.OK;
            phone.Do("tap unpin from start");
            Assert.DoesNotContain(ShellTile.ActiveTiles, t => t.NavigationUri.ToString().Contains("src=6park"));
        }

        [Fact]
        public void StartFromAPinnedTile_OpensTheSourcesListDirectly()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + WenxueCity);
            phone.Do("tap pin to start");
            int index = ShellTile.ActiveTiles.ToList().FindIndex(t => t.NavigationUri.ToString().Contains("src=wenxuecity"));

            string screen = phone.Do("tile " + index);
            // Unpinning afterwards leaves no tile of this source for later tests.
            phone.Do("tap unpin from start");

            Assert.Contains("==== /NewsListPage.xaml?src=wenxuecity&title=" + WenxueCity + "&fromTile=1", screen);
            Assert.Contains("1. 美国航天飞机“发现”号完成最后一次飞行", screen);
            // Started from a tile, the list is the first page, with nothing to go back to.
            Assert.False(phone.Frame.CanGoBack);
        }

        [Fact]
        public void ReadAnArticle_ShowsTheParsedGbkAndUtf8Articles()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + SixPark);

            string sixPark = phone.Do("select 2").Replace("\r", "");

            Assert.Contains("==== /NewsPage.xaml?link=http://www.6park.com/news/messages/12346.html&title=北京今日迎来入夏第一场雨", sixPark);
            Assert.Contains("北京今日迎来入夏第一场雨\n新闻来源: 北京晚报 于 2012-05-01 18:00:00\n北京今天下午迎来入夏以来的第一场雨。\n气象台发布了雷电黄色预警。\n预计明天雨势减弱，气温回升。\n(scrolled", sixPark);
            Assert.DoesNotContain("www.6park.com\n", sixPark);

            // Two backs: from the article to the list, then from the list to the main page.
            phone.Do("back");
            phone.Do("back");
            phone.Do("tap " + WenxueCity);
            string wenxueCity = phone.Do("select 2").Replace("\r", "");

            Assert.Contains("加州州议会今天批准了“高铁计划”的首期拨款。\n要点：\n首期工程将在中央谷地开工。", wenxueCity);
        }

        [Fact]
        public void ArticlePictures_LoadOneAfterAnotherFitCacheAndRetry()
        {
            // An empty cache makes the first visit download every picture.
            TestPhone.ClearImageCache();
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + WenxueCity);

            string screen = null;
            string[] first = TestPhone.SitesSee(() => screen = phone.Do("select 1"));

            Assert.Contains("<picture 440x330>", screen);
            Assert.Contains("<animated picture 90x60, 2 frames>", screen);
            Assert.Contains("[图像加载失败，点击这里重新加载]", screen);
            const string referer = "  Referer: http://www.wenxuecity.com/news/2012/05/01/1854321.html";
            // Skip(1) leaves out the article page's own request. The pictures follow in page
            // order, each sent with the article as Referer.
            Assert.Equal(new[]
            {
                "GET http://www.wenxuecity.com/pic/2012/discovery.png" + referer,
                "GET http://www.wenxuecity.com/pic/2012/flag.gif" + referer,
                "GET http://www.wenxuecity.com/pic/2012/missing.png" + referer
            }, first.Skip(1));

            string[] retry = TestPhone.SitesSee(() => phone.Do("tap 图像加载失败，点击这里重新加载"));
            // Only the failed picture is asked for again.
            Assert.Equal(new[] { "GET http://www.wenxuecity.com/pic/2012/missing.png" + referer }, retry);

            phone.Do("back");
            string[] again = TestPhone.SitesSee(() => screen = phone.Do("select 1"));

            // The second visit takes the two loaded pictures from the cache.
            Assert.DoesNotContain(again, r => r.Contains("discovery.png") || r.Contains("flag.gif"));
            Assert.Contains("<picture 440x330>", screen);
            Assert.Contains("<animated picture 90x60, 2 frames>", screen);
        }

        [Fact]
        public void SaveAPicture_WritesAJpegOfItsSize_ButNotForAGif()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + SixPark);
            phone.Do("select 1");
            string[] before = Directory.GetFiles(TestPhone.Pictures);

            Assert.Contains("menu: [保存图片到手机相册]", phone.Do("hold 1"));
            phone.Do("tap 保存图片到手机相册");
            string saved = Directory.GetFiles(TestPhone.Pictures).Except(before).Single();
            using (SKCodec jpeg = SKCodec.Create(saved))
            {
                Assert.Equal(SKEncodedImageFormat.Jpeg, jpeg.EncodedFormat);
                // The saved JPEG has the picture's pixel size, 600x400.
                Assert.Equal(new SKSizeI(600, 400), jpeg.Info.Size);
            }

            // The second picture is a GIF: its menu item is disabled, and tapping it saves
            // nothing.
            Assert.Contains("menu: [保存图片到手机相册 (不支持Gif格式)] (disabled)", phone.Do("hold 2"));
            Assert.Contains("is disabled", phone.Do("tap 保存图片到手机相册"));
            Assert.Single(Directory.GetFiles(TestPhone.Pictures).Except(before));
        }

        [Fact]
        public void DoubleTap_ScrollsToTheTopOrTheEnd()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + SixPark);
            phone.Do("select 1");

            Match end = Regex.Match(phone.Do("doubletap 700"), @"\(scrolled to (\d+) of (\d+)\)");
            Match middle = Regex.Match(phone.Do("doubletap 400"), @"\(scrolled to (\d+) of (\d+)\)");
            Match top = Regex.Match(phone.Do("doubletap 100"), @"\(scrolled to (\d+) of (\d+)\)");

            // A nonzero largest offset proves the page scrolls at all; otherwise the equalities
            // below would hold with everything at 0. A tap at 400 after 700 leaves the view at the
            // end.
            Assert.NotEqual("0", end.Groups[2].Value);
            Assert.Equal(end.Groups[2].Value, end.Groups[1].Value);
            Assert.Equal(end.Groups[2].Value, middle.Groups[1].Value);
            Assert.Equal("0", top.Groups[1].Value);
        }

        [Fact]
        public void LinksInAnArticle_OpenTheEmbeddedBrowser_OrYouTube()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap " + SixPark);
            phone.Do("select 2");
            var viewer = (CNews.Control.ArticleContentViewer)((ScrollViewer)((FrameworkElement)phone.Frame.Content).FindName("ArticleScrollViewer")).Content;
            // Replaces the article with four links, three of them with empty text; the taps below
            // find those by their URLs.
            viewer.Article = new NewsArticle()
            {
                Elements =
                {
                    new ArticleContentElement(ArticleContentElementType.Link, "文学城新闻", "http://www.wenxuecity.com/news/?a=1&b=2"),
                    new ArticleContentElement(ArticleContentElementType.Link, "", "http://www.youtube.com/watch?v=abc123"),
                    new ArticleContentElement(ArticleContentElementType.Link, "", "http://www.youtube.com/watch?v=def456&feature=related"),
                    new ArticleContentElement(ArticleContentElementType.Link, "", "http://www.youtube.com/v/ghi789?version=3")
                }
            };

            string youtube = phone.Do("tap http://www.youtube.com/watch?v=abc123");
            // A tap matches a label by its start too, so this reaches the link ending in
            // &feature=related, and the next one the link with ?version=3.
            phone.Do("tap http://www.youtube.com/watch?v=def456");
            phone.Do("tap http://www.youtube.com/v/ghi789");
            string browser = phone.Do("tap 文学城新闻");

            Assert.DoesNotContain("北京今天下午迎来入夏以来的第一场雨", youtube);
            // abc123 gets only vndapp, while the other two also get vndclient and vndel.
            Assert.Contains("web browser task opens vnd.youtube:abc123?vndapp=youtube_mobile", youtube);
            Assert.Contains("web browser task opens vnd.youtube:def456?vndapp=youtube_mobile&vndclient=mv-google&vndel=watch", phone.Shown);
            Assert.Contains("web browser task opens vnd.youtube:ghi789?vndapp=youtube_mobile&vndclient=mv-google&vndel=watch", phone.Shown);
            // The embedded browser gets the URL unchanged, & included.
            Assert.Contains("==== /Control/EmBrowser.xaml?url=http://www.wenxuecity.com/news/?a=1&b=2", browser);
            Assert.Contains("(web page http://www.wenxuecity.com/news/?a=1&b=2)", browser);
        }

        [Fact]
        public void Feedback_OpensTheEmailComposer()
        {
            TextPhone phone = TestPhone.Start();

            phone.Do("tap 意见反馈");

            Assert.Contains("email composer: to feedback@newsreader.example, subject \"新闻频道意见反馈V1.0\", body \"\"", phone.Shown);
        }

        [Fact]
        public void UtilityWebRequests_ManagerStartsByPriority_HelperGetsTheBody()
        {
            using (TestServer server = new TestServer())
            {
                WebRequestManager manager = new WebRequestManager();
                var done = new System.Collections.Concurrent.BlockingCollection<string>();
                // Each result is the URL and its body, or "null" when there was no response.
                WebRequestCallback callback = r => done.Add(r.RequestData.Url + " " + (r.ResponseData.Response == null ? "null" : WebRequestTests.Text(r)));
                foreach (string image in new[] { "/hold/a", "/hold/b", "/hold/c", "/hold/d" })
                {
                    manager.QueueRequest(callback, new HttpRequestData(server.Url + image), WebRequestPriority.ImageDownloadPriority);
                }
                manager.QueueRequest(callback, new HttpRequestData(server.Url + "/hold/high"), WebRequestPriority.High);
                manager.QueueRequest(callback, new HttpRequestData(server.Url + "/now"), WebRequestPriority.Highest);

                // Three image requests fill the limit and Highest starts beside them, giving four
                // starts in any order. d and High wait, so nothing more comes within 300 ms.
                string[] started = { server.Next(), server.Next(), server.Next(), server.Next() };
                Assert.Equal(new[] { "/hold/a", "/hold/b", "/hold/c", "/now" }, started.OrderBy(p => p, StringComparer.Ordinal));
                Assert.Null(server.Next(300));

                // One held answer goes, and the freed slot takes High, which is queued ahead of
                // the earlier image d.
                server.Release();
                Assert.Equal("/hold/high", server.Next());
                // The remaining held answers free a slot for d, and six callbacks follow.
                server.Release(4);
                Assert.Equal("/hold/d", server.Next());
                string result;
                string[] results = Enumerable.Range(0, 6).Select(i => done.TryTake(out result, 10000) ? result : null).ToArray();
                Assert.Contains(server.Url + "/now hello", results);
                Assert.Contains(server.Url + "/hold/high held /hold/high", results);
            }
        }

        [Fact]
        public void UtilityStringsAndLog()
        {
            const string page = "<b>one</b><i>two</i><B>three</B>";
            // Without a comparison argument the match ignores case, so "<B>" finds "<b>one</b>".
            Assert.Equal("one", page.Substring("<B>", "</B>"));
            Assert.Equal("three", page.Substring("<B>", "</B>", StringComparison.Ordinal));
            // From index 5 the next "<b>" ignoring case is "<B>" at 20, after two 10-character
            // tags.
            Assert.Equal("three", page.Substring("<b>", "</b>", 5));
            Assert.Equal("two", page.Substring("<i>", "</i>", 0, StringComparison.Ordinal));

            var log = new LogListener();
            System.Diagnostics.Trace.Listeners.Add(log);
            try
            {
                // With no arguments the text is written as is, so "{0}" stays.
                Logger.Log("plain {0}");
                Logger.Log("formatted {0} {1}", 1, "two");
            }
            finally
            {
                // Trace listeners are process-wide, so this one is removed even when logging
                // throws.
                System.Diagnostics.Trace.Listeners.Remove(log);
            }
            Assert.Matches(@"^\d\d:\d\d:\d\d \d{3} plain \{0\}\n\d\d:\d\d:\d\d \d{3} formatted 1 two\n$", log.Text);
        }

        private static string[] ListedLinks(TextPhone phone)
        {
            // Links come from the bound items, as the screen shows titles only.
            var list = (ListBox)((FrameworkElement)phone.Frame.Content).FindName("listBox_NewsList");
            return list.Items.Cast<NewsArticleLink>().Select(link => link.Link).ToArray();
        }

        private sealed class LogListener : System.Diagnostics.TraceListener
        {
            internal string Text { get; private set; } = "";

            public override void Write(string message)
            {
                Text += message;
            }

            public override void WriteLine(string message)
            {
                // Using "\n" rather than Environment.NewLine keeps the pattern below the same on
                // every system.
                Text += message + "\n";
            }
        }
    }
}
