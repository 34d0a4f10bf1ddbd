using System.Collections.Generic;
using CNews.Models;

namespace CNews.Parsers
{
    public class ArticleParser
    {
        protected string _curUrl;
        public List<ArticleContentElement> ArticleElements { get; set; }
        public ArticleParser(string curPageUrl)
        {
            _curUrl = curPageUrl;
        }

        public virtual void Parse(string content)
        { }
    }
}
