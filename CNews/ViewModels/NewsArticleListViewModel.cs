/*
 * Loads the headline list for one source and exposes it for binding. LoadData clears the list,
 * flags loading and queues an HTTP request. Callback decodes the response by the final URL's site,
 * GBK for 6park.com and UTF-8 for wenxuecity.com, runs the matching parser and adds each link on
 * the UI dispatcher. LoadingStatus blocks repeated non-forced loads and is updated on both success
 * and failure.
 */
namespace CNews.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO.IsolatedStorage;
    using System.Windows;
    using CNews.Models;
    using CNews.Parsers;
    using GBKEncoding;
    using WelriTia.Utility;
    using System.Windows.Threading;
    using System.Linq;
    using System.Text;
    using ImageTools;

    public class NewsArticleListViewModel : PageViewModelBase
    {
        #region Public Properties

        public ObservableCollection<NewsArticleLink> NewsArticleList
        {
            get;
            set;
        }

        public LoadingStatus LoadingStatus { get; set; }

        #endregion Public Properties

        #region Constructor

        public NewsArticleListViewModel()
        {
            NewsArticleList = new ObservableCollection<NewsArticleLink>();

            LoadingStatus = new LoadingStatus();
        }

        #endregion Constructor


        #region Public Methods

        public void LoadData(string link, bool forceRefresh)
        {
            try
            {
                // A load already done or in progress is skipped unless forceRefresh is set.
                if (LoadingStatus.IsDataLoaded || LoadingStatus.IsLoading)
                {
                    if (forceRefresh == false)
                        return;
                }


                // Collection changes go through the dispatcher; the clear is queued before any add
                // from Callback, so the old items are gone before new ones arrive.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        NewsArticleList.Clear();
                    });

                SetLoadingStatus(LoadingStatus, false, true);

                if (forceRefresh)
                    link = Utilities.UniqueUrl(link);

                var data = new HttpRequestData(link);
                data.AllowRedirect = true;
                
                WebRequestManager.Instance.QueueRequest(this.Callback, data, WebRequestPriority.High);
                ShowNetworkError = true;
            }
            catch(Exception ex)
            {

            }
        }


        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Callback for http get request for news list
        /// </summary>
        /// <param name="request"></param>
        void Callback(WebRequestHelper request)
        {
            try
            {
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(LoadingStatus, false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载新闻列表失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }

                byte[] array = request.ResponseData.Response.ToArray();
                // The response URI is used, not the requested one, so a redirect decides which
                // decoder and parser run.
                var curUrl = request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;

                string strReady = null;
                NewsListParser parser = null;

                if (curUrl.Contains("6park.com"))
                {
                    strReady = GBKEncoder.Read(array, 0, array.Length);
                    parser = new SixParkNewsListParser(curUrl);
                }
                else if (curUrl.Contains("wenxuecity.com"))
                {
                    strReady = System.Text.Encoding.UTF8.GetString(array, 0, array.Length);
                    parser = new CTNewsListParser(curUrl);
                }

                // A URL from any other site leaves parser null, so this throws and the catch
                // reports the failure.
                parser.Parse(strReady);

                foreach (var item in parser.NewsArticleLinks)
                {
                    // Copied per iteration so each queued lambda adds its own item rather than a
                    // shared loop variable.
                    var newsArticle = item;
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        NewsArticleList.Add(newsArticle);
                    });
                }

                // Runs once the adds are queued, which can be before they reach the list.
                SetLoadingStatus(LoadingStatus, true, false);
            }
            catch (Exception ex)
            {
                SetLoadingStatus(LoadingStatus, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载新闻列表失败", "确认");
                }
            }
        }

        #endregion Private Methods
    }
}
