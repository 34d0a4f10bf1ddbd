/*
 * Article page: reads an URL-decoded title and link from the navigation query, shows the title,
 * and binds a view model that loads the article from the link. The view model is created and
 * loaded only once per page instance, so navigating back reuses it. Double-tapping the article
 * jumps to the top or bottom depending on where the tap lands on screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

using CNews.ViewModels;
using WelriTia.Utility;

namespace CNews
{
    public partial class NewsPage : PhoneApplicationPage
    {
        private NewsPageViewModel vm;
        private string link;
        private string title;

        public NewsPage()
        {
            InitializeComponent();            
        }       

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            title = HttpUtility.UrlDecode(Utilities.GetValue<string>(NavigationContext.QueryString,
                "title", null));
            ArticleTitle.Text = title;

            link = HttpUtility.UrlDecode(Utilities.GetValue<string>(NavigationContext.QueryString,
                "link", null));

            // After the first visit a different link in the query does not reload the content;
            // only the title text is refreshed.
            if (vm == null)
            {
                vm = new NewsPageViewModel();                
                vm.LoadData(link, false);
            }
            if (this.DataContext == null)
            {
                this.DataContext = vm;
            }
            base.OnNavigatedTo(e);
        }
        
        private void ArticleScrollViewer_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                Logger.Log("double tapping");
                Point point = e.GetPosition(Application.Current.RootVisual);
                // Screen Y below 250 scrolls to the top, above 550 scrolls to the bottom. Taps
                // from 250 to 550, including exactly 250 or 550, do nothing.
                if (point.Y < 250)
                {
                    ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
                else if (point.Y > 250 && point.Y < 550)
                {
                }
                else if (point.Y > 550)
                {
                    ArticleScrollViewer.ScrollToVerticalOffset(ArticleScrollViewer.ScrollableHeight);
                }
            }
            catch (Exception)
            { }
        }

        private void ArticleScrollViewer_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {

        }
    }
}
