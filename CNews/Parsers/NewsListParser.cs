/*
 * Base for news list parsers: keeps the page URL and exposes parsed links; Parse does nothing
 * here, and subclasses can override it to fill NewsArticleLinks.
 */
using System.Collections.Generic;
using CNews.Models;

namespace CNews.Parsers
{
    public class NewsListParser
    {
        protected string _curUrl;
        public List<NewsArticleLink> NewsArticleLinks { get; set; }

        public NewsListParser(string curPageUrl)
        {
            _curUrl = curPageUrl;
        }

        public virtual void Parse(string content)
        { }
    }
}
