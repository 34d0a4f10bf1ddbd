/*
 * Fills the inherited news list with two fixed article links, so the list page has items to show
 * at design time.
 */
namespace CNews.Misc
{
    using CNews.Models;
    using CNews.ViewModels;

    /// <summary>
    /// Design data for NewsListPage.xaml
    /// </summary>
    public class SampleNewsArticleListViewModel : NewsArticleListViewModel
    {
        public SampleNewsArticleListViewModel()
        {
            NewsArticleList.Add(new NewsArticleLink() { Title = "新闻标题一", Link = "http://www.6park.com/news/messages/1.html" });
            NewsArticleList.Add(new NewsArticleLink() { Title = "新闻标题二", Link = "http://www.6park.com/news/messages/2.html" });
        }
    }
}
