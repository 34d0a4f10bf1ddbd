/*
 * Holds one article entry of a news list: its title and link.
 */
namespace CNews.Models
{
    public class NewsArticleLink
    {
        public string Title { get; set; }

        public string Link { get; set; }
    }
}
