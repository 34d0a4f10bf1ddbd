using System.Collections.Generic;
using CNews.Models;
using HtmlAgilityPack;

namespace CNews.Parsers
{
    /// <summary>
    /// Base for site-specific parsers. Parse fills ArticleElements from the page HTML and resolves
    /// image URLs against _curUrl.
    /// </summary>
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

        /// <summary>
        /// The first node after the subtree of the node: the next sibling of the node or of its nearest ancestor that has one
        /// </summary>
        protected static HtmlNode NodeAfterSubtree(HtmlNode node)
        {
            // For <p><b>x</b></p><i/>, starting at b this climbs to p and returns i. It returns
            // null when nothing follows in the document.
            while (node.NextSibling == null && node.ParentNode != null)
            {
                node = node.ParentNode;
            }
            return node.NextSibling;
        }
    }
}
