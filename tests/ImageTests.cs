using System;
using System.IO;
using System.Windows;
using CNews.Control;
using Stubs;
using Xunit;

namespace CNews.Tests
{
    /// <summary>NewImageWrapper2's queue and its switch to manual load.</summary>
    public class ImageTests
    {
        private byte[] ballast;

        [Fact]
        public void Pictures_LoadOneAtATime()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap 留园网 - 新闻速递");
            byte[] png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "NewsSites/www.6park.com/pic/2012/economy.png"));
            using (var server = new TestServer() { HoldAnswer = path => png })
            {
                ArticleContentViewer.ClearLoadingStack();
                string run = Guid.NewGuid().ToString("N");
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        NewImageWrapper2.AddImage(server.Url + "/hold/" + run + i + ".png", null, null, false);
                    }
                });

                Assert.EndsWith("1.png", server.Next());
                Assert.Null(server.Next(500));
                server.Release();
                Assert.EndsWith("2.png", server.Next());
                Assert.Null(server.Next(500));
                server.Release(2);
                Assert.EndsWith("3.png", server.Next());
                phone.WaitIdle();
            }
        }

        [Fact]
        public void PastTheMemoryLimit_TheRestSwitchToManualLoad()
        {
            TextPhone phone = TestPhone.Start();
            phone.Do("tap 留园网 - 新闻速递");
            ArticleContentViewer.ClearLoadingStack();
            ballast = new byte[90 * 1024 * 1024];
            ballast[ballast.Length - 1] = 1;

            string screen = phone.Do("select 1");

            Assert.Contains("<picture 440x293>", screen);
            Assert.Equal(2, screen.Split("[加载图像]").Length - 1);
            Assert.DoesNotContain("animated picture", screen);

            ballast = null;
            Assert.Contains("<animated picture 120x80, 2 frames>", phone.Do("tap 加载图像"));
        }
    }
}
