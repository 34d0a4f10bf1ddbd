/*
 * View model for one news article page. LoadData queues a download of the article link, and
 * Callback decodes the response, parses it with a site-specific parser and publishes the result as
 * Article. Article and the loading flags are updated through the UI dispatcher. LoadingStatus
 * records whether the article is loading or loaded, which makes repeat LoadData calls do nothing
 * unless a refresh is forced.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using WelriTia.Utility;
using CNews.Models;
using CNews.Parsers;

namespace CNews.ViewModels
{
    public class NewsPageViewModel : PageViewModelBase
    {
        private NewsArticle _article;

        public NewsArticle Article
        {
            get
            {
                return _article;
            }
            set
            {
                _article = value;
                NotifyPropertyChanged("Article");
            }
        }

        public LoadingStatus LoadingStatus { get; set; }
        public Visibility HelpPanelVisibility { get; set; }

        public NewsPageViewModel()
        {
            _article = new NewsArticle();
            LoadingStatus = new LoadingStatus();
        }

        /// <summary>
        /// The help panel is visible exactly while loading.
        /// </summary>
        private void SetLoadingStatus(bool isLoaded, bool isLoading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.LoadingStatus.IsDataLoaded = isLoaded;
                this.LoadingStatus.IsLoading = isLoading;

                HelpPanelVisibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
                NotifyPropertyChanged("HelpPanelVisibility");
            });
        }

        public void LoadData(string link, bool forceRefresh)
        {
            try
            {
                // Example: LoadData(link, false) after a successful load returns at once, while
                // LoadData(link, true) clears Article and downloads again.
                if (LoadingStatus.IsDataLoaded || LoadingStatus.IsLoading)
                {
                    if (forceRefresh == false)
                    {
                        return;
                    }
                }

                Deployment.Current.Dispatcher.BeginInvoke(() => 
                    {
                        Article = new NewsArticle();
                    });

                SetLoadingStatus(false, true);
                if (forceRefresh)
                {
                    link = Utilities.UniqueUrl(link);
                }
                HttpRequestData requestData = new HttpRequestData(link);
                requestData.AllowRedirect = true;
                WebRequestManager.Instance.QueueRequest(Callback, requestData, WebRequestPriority.High);

                // Callback reads this to decide whether a failure shows a message box.
                ShowNetworkError = true;
            }
            catch (Exception ex)
            {
            }
        }

        private void Callback(WebRequestHelper request)
        {
            try
            {
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(false, false);
                    if (ShowNetworkError)
                    {
                        WelriTia.Utility.Utilities.ShowMessage(" ", "加载新闻列表失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }
                byte[] byteArray = request.ResponseData.Response.ToArray();

                string htmlContent = null;
                ArticleParser parser = null;
                // The site is chosen from the final response URI, which can differ from the
                // requested link after a redirect. 6park pages are decoded as GBK, wenxuecity
                // pages as UTF-8, and the article viewer's static Referer is cleared or set to the
                // page URL to match.
                string curUrl = request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;
                if (curUrl.Contains("6park.com"))
                {
                    htmlContent = GBKEncoding.GBKEncoder.Read(byteArray, 0, byteArray.Length);
                    parser = new SixParkArticleParser(curUrl);
                    CNews.Control.ArticleContentViewer.Referer = null;
                }
                else if (curUrl.Contains("wenxuecity.com"))
                {
                    htmlContent = Encoding.UTF8.GetString(byteArray, 0, byteArray.Length);
                    parser = new CTArticleParser(curUrl);
                    CNews.Control.ArticleContentViewer.Referer = curUrl;
                }

                // For any other host parser is still null, so this throws and the catch marks
                // loading as failed.
                parser.Parse(htmlContent);
                Deployment.Current.Dispatcher.BeginInvoke(() => 
                    {
                        Article = new NewsArticle() { Link = curUrl, Elements = parser.ArticleElements };
                    });

                SetLoadingStatus(true, false);
            }
            catch (Exception e)
            {
                SetLoadingStatus(false, false);
                if (ShowNetworkError)
                {
                    WelriTia.Utility.Utilities.ShowMessage(" ", "加载新闻列表失败", "确认");
                }
            }
        }
    }
}
