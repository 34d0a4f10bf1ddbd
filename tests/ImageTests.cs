using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CNews.Control;
using SkiaSharp;
using Stubs;
using Xunit;

namespace CNews.Tests
{
    /// <summary>NewImageWrapper2's queue, a retry, and the switch to manual load.</summary>
    public class ImageTests
    {
        [Fact]
        public void Pictures_LoadOneAtATime_AndARetryTakesTheSecondLink()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap 留园网 - 新闻速递");
            phone.Do("select 2");
            var panel = (Panel)((FrameworkElement)((ScrollViewer)((FrameworkElement)phone.Frame.Content).FindName("ArticleScrollViewer")).Content).FindName("RootPanel");
            byte[] png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "NewsSites/www.6park.com/pic/2012/economy.png"));
            using (var server = new TestServer() { HoldAnswer = path => path.EndsWith("bad.png") ? Encoding.UTF8.GetBytes("no picture") : png })
            {
                ArticleContentViewer.ClearLoadingStack();
                string run = server.Url + "/hold/" + Guid.NewGuid().ToString("N");
                Action<string, string> add = (link, link2) => Deployment.Current.Dispatcher.BeginInvoke(
                    () => panel.Children.Add(NewImageWrapper2.AddImage(run + link, link2 == null ? null : run + link2, null, link2 != null)));
                add("1bad.png", "1good.png");
                add("2.png", null);

                Assert.EndsWith("1bad.png", server.Next());
                Assert.Null(server.Next(500));
                server.Release();
                Assert.EndsWith("2.png", server.Next());
                add("3.png", null);
                Assert.Null(server.Next(500));
                server.Release();
                Assert.EndsWith("3.png", server.Next());
                add("4.png", null);
                Assert.Null(server.Next(500));
                server.Release(2);
                Assert.EndsWith("4.png", server.Next());
                Assert.Contains("[图像加载失败，点击这里重新加载]", phone.Screen());

                server.Release(10);
                string screen = phone.Do("tap 图像加载失败");
                Assert.EndsWith("1good.png", server.Next());
                Assert.DoesNotContain("图像加载失败", screen);
                ArticleContentViewer.ClearLoadingStack();
            }
        }

        [Fact]
        public void PastTheMemoryLimit_TheRestSwitchToManualLoad_AndTheFirstPictureIsGivenBack()
        {
            string article = "<div id='postbody'><p><img src='big.png'></p><p><img src='small.png'></p><p><img src='third.png'></p></div>";
            byte[] big = Png(5200), small = Png(100);
            Func<string, byte[]> answer = path => path.EndsWith(".html") ? Encoding.UTF8.GetBytes(article) : path.EndsWith("big.png") ? big : small;
            using (var server = new TestServer() { HoldAnswer = answer })
            {
                server.Release(100);
                TextPhone phone = TestPhone.Start();
                ArticleContentViewer.ClearLoadingStack();
                string link = server.Url + "/hold/www.wenxuecity.com/" + Guid.NewGuid().ToString("N") + "/article.html";
                phone.Launch(new Uri("/NewsPage.xaml?title=big&link=" + WelriTia.Utility.HttpUtility.UrlEncode(link), UriKind.Relative));

                string screen = phone.Screen();
                Assert.Contains("<picture 440x440>", screen);
                Assert.Equal(2, screen.Split("[加载图像]").Length - 1);

                screen = phone.Do("tap 加载图像");
                Assert.DoesNotContain("<picture 440x440>", screen);
                Assert.Contains("<picture 100x100>", screen);
                Assert.Equal(2, screen.Split("[加载图像]").Length - 1);

                screen = phone.Do("tap 加载图像");
                Assert.Contains("<picture 440x440>\n<picture 100x100>\n[加载图像]", screen.Replace("\r", ""));
                ArticleContentViewer.ClearLoadingStack();
            }
        }

        /// <summary>A one-colour square PNG: small as a file, side × side × 4 bytes once decoded.</summary>
        private static byte[] Png(int side)
        {
            using (var bitmap = new SKBitmap(side, side))
            {
                bitmap.Erase(SKColors.SteelBlue);
                return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
        }
    }
}
