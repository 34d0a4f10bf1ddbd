/*
 * Points the page's browser at the url carried in the navigation query string. The url is read,
 * URL-decoded and loaded each time the page is navigated to.
 */
namespace CNews.Control
{
    using System;
    using Microsoft.Phone.Controls;
    using WelriTia.Utility;

    /// <summary>
    /// Shows the web page of the url in the query string
    /// </summary>
    public partial class EmBrowser : PhoneApplicationPage
    {
        public EmBrowser()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // A missing or relative url makes the Uri constructor throw. The exception is only
                // logged, so the page opens with an empty browser instead of failing.
                var url = HttpUtility.UrlDecode(Utilities.GetValue<string>(NavigationContext.QueryString, "url", null));
                browser.Navigate(new Uri(url, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }

            // The base call comes after the try block, so it runs whether or not loading the url
            // failed.
            base.OnNavigatedTo(e);
        }
    }
}
