/*
 * Shows the headline list for one news source. OnNavigatedTo reads src and title from the query
 * string and builds a NewsSource; on the first visit it also creates the view model and starts a
 * non-forced load, and the list box binds to that view model. Selecting a headline opens NewsPage
 * with the article link and title encoded, the refresh button forces a reload, and the pin button
 * creates or deletes a Start tile whose URI carries this source's Description. UpdatePinButton
 * syncs the pin button's text and icon with whether such a tile exists.
 */
namespace CNews
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using CNews.Models;
    using CNews.ViewModels;
    using WelriTia.Utility;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;

    public partial class NewsListPage : PhoneApplicationPage
    {
        /// <summary>
        /// Created once per page instance, so going back to this page reuses the already loaded
        /// list.
        /// </summary>
        NewsArticleListViewModel vm;

        NewsSource newsSource;


        public NewsListPage()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(NewsListPage_Loaded);
        }

        void NewsListPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Depends on newsSource, which OnNavigatedTo assigns; a failure here is swallowed
                // and leaves the button unchanged.
                UpdatePinButton();
            }
            catch(Exception ex)
            {
            }
        }

        #region Inherited from PhoneApplicationPage

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            var src = Utilities.GetValue<string>(NavigationContext.QueryString, "src", null);

            var titleObj = Utilities.GetValue<string>(NavigationContext.QueryString, "title", null);
            var unEscapedTitle = System.Net.HttpUtility.UrlDecode(titleObj);

            this.PageTitle.Text = unEscapedTitle;

            // Rebuilt on every navigation, while the view model below is not.
            newsSource = new CNews.Models.NewsSource(src);
            
            if (vm == null)
            {
                vm = new CNews.ViewModels.NewsArticleListViewModel();

                // Non-forced, so the load is skipped when the view model already has data or a
                // request running.
                vm.LoadData(newsSource.Link, false);
            }


            if (this.DataContext == null)
                this.DataContext = vm;

            // Clearing the selection lets the same headline be chosen again after coming back; the
            // SelectionChanged this raises finds a null item and does nothing.
            this.listBox_NewsList.SelectedIndex = -1;

            var isNavigatedFromTile = NavigationContext.QueryString.ContainsKey("fromTile");

            base.OnNavigatedTo(e);
        }

        #endregion


        private void listBox_NewsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var newsArticleLink = listBox_NewsList.SelectedItem as NewsArticleLink;

                if (newsArticleLink != null)
                {
                    // Both values are URL-encoded because links and titles can contain & ? = and
                    // non-ASCII characters.
                    var uri = string.Format("/NewsPage.xaml?link={0}&title={1}", 
                        System.Net.HttpUtility.UrlEncode(newsArticleLink.Link),
                        System.Net.HttpUtility.UrlEncode(newsArticleLink.Title));

                    NavigationService.Navigate(new Uri(uri, UriKind.Relative));
                }
            }
            catch(Exception ex)
            {
            }
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            // Forced reload; vm exists here because OnNavigatedTo creates it when the page is
            // shown.
            vm.LoadData(newsSource.Link, true);
        }


        /// <summary>
        /// Return ApplicationBarIconButton object, 0-based index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private ApplicationBarIconButton GetAppBarButton(int index)
        {
            ApplicationBarIconButton btn = null;

            try
            {
                // Out-of-range indexes, and buttons that are not an ApplicationBarIconButton, give
                // null.
                if (index >= 0 && index < ApplicationBar.Buttons.Count)
                {
                    btn = ApplicationBar.Buttons[index] as ApplicationBarIconButton;
                }
            }
            catch(Exception ex)
            {
            }

            return btn;
        }

        private void UpdatePinButton()
        {
            try
            {
                var src = newsSource.Description;
                // A tile counts as this source's if its navigation URI contains src= followed by
                // the Description, as a plain substring match.
                var tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("src="+src));

                // Index 1 is the second app bar button, treated here as the pin button.
                var btn = GetAppBarButton(1);
                    
                if (tile == null)
                {
                    if (btn != null)
                    {
                        btn.Text = "pin to start";
                        btn.IconUri = new Uri("/Resource/Dark/appbar.pin.png", UriKind.RelativeOrAbsolute);
                    }
                }
                else
                {
                    btn.Text = "unpin from start";
                    btn.IconUri = new Uri("/Resource/Dark/appbar.unpin.png", UriKind.RelativeOrAbsolute);
                }
            }
            catch(Exception ex)
            {
            }
        }

        private void PinToStart_Click(object sender, EventArgs e)
        {
            try
            {
                var src = newsSource.Description;
                var tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("src=" + src));

                if (tile == null)
                {
                    #region Create new tile

                    // The front title is the same for every source; the back text and image below
                    // depend on the source, and every type other than SixPark gets the second set.
                    StandardTileData data = new StandardTileData
                    {
                        Title = "新闻频道"
                    };

                    if (newsSource.Source == NewsSourceType.SixPark)
                    {
                        data.BackTitle = "留园网";
                        data.BackContent = "新闻速递";
                        data.BackgroundImage = new Uri("/Resource/6park_173x173.png", UriKind.RelativeOrAbsolute);
                    }
                    else
                    {
                        data.BackTitle = "文学城";
                        data.BackContent = "新闻直通车";
                        data.BackgroundImage = new Uri("/Resource/CT_173x173.png", UriKind.RelativeOrAbsolute);
                    }

                    var uri = new StringBuilder();
                    var title = newsSource.Source == NewsSourceType.SixPark ? "留园网 - 新闻速递" : "文学城 - 新闻直通车";
                    // fromTile=1 marks navigations started from the tile; src uses Description so
                    // the lookup in UpdatePinButton and the check above find this tile again.
                    uri.AppendFormat("/NewsListPage.xaml?src={0}&title={1}&fromTile=1", newsSource.Description, System.Net.HttpUtility.UrlEncode(title));

                    ShellTile.Create(new Uri(uri.ToString(), UriKind.RelativeOrAbsolute), data);

                    #endregion
                }
                else
                {
                    // Asks before deleting; only a result of 0, the first button, deletes the
                    // tile.
                    var result = Utilities.ShowMessage("提示", "从手机主页删除快捷图标", new string[] { "确认", "取消" });
                    if (result == 0)
                    {
                        tile.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }
    }
}
