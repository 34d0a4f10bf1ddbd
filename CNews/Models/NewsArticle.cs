/*
 * Holds an article's link and parsed elements; after construction Elements is an empty list, not
 * null.
 */
namespace CNews.Models
{
    using System.Collections.Generic;

    public class NewsArticle
    {
        public string Link { get; set; }

        public List<ArticleContentElement> Elements { get; set; }

        public NewsArticle()
        {
            Elements = new List<ArticleContentElement>();
        }
    }
}
