/*
 * Start page offering the two news sources and a feedback e-mail; each source button opens
 * NewsListPage with a src key and a display title.
 */
namespace CNews
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Tasks;


    public partial class MainPage : PhoneApplicationPage
    {
        public MainPage()
        {
            InitializeComponent();
        }

        private void SixPark_Click(object sender, RoutedEventArgs e)
        {
            // The title is URL-encoded so its non-ASCII characters and spaces survive in the query
            // string; NewsListPage decodes it for its header.
            var title = System.Net.HttpUtility.UrlEncode("留园网 - 新闻速递");
            var uri = "/NewsListPage.xaml?src=6park&title=" + title;
            this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var title = System.Net.HttpUtility.UrlEncode("文学城 - 新闻直通车");
            var uri = "/NewsListPage.xaml?src=wenxuecity&title=" + title;
            this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the phone's e-mail composer with the address and subject prefilled; any
                // exception is swallowed.
                EmailComposeTask emailComposeTask = new EmailComposeTask();

                emailComposeTask.To = "feedback@newsreader.example";
                emailComposeTask.Subject = "新闻频道意见反馈V1.0";
                emailComposeTask.Body = "";
                emailComposeTask.Show();
            }
            catch (Exception ex)
            {
            }
        }
    }

}
