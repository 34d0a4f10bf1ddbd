/*
 * Collects headline links from a news list page. Each anchor whose href starts with the given
 * prefix becomes a NewsArticleLink, with its inner text as title and the href resolved against the
 * page URL. A failure partway through keeps the links already added.
 */
namespace CNews.Parsers
{
    using HtmlAgilityPack;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CNews.Models;
    using CNews.Misc;
    using WelriTia.Utility;

    public class CTNewsListParser : NewsListParser
    {
        public CTNewsListParser(string curPageUrl)
            : base(curPageUrl)
        {
        }

        public override void Parse(string content)
        {
            try
            {
                NewsArticleLinks = new List<NewsArticleLink>();

                var document = new HtmlDocument();

                document.LoadHtml(content);

                // A case-sensitive literal prefix test; anchors with absolute URLs or other paths
                // are ignored.
                var links  = document.DocumentNode.Descendants("a").Where(
                     x => x.Attributes != null &&
                          x.Attributes.Contains("href") &&
                          x.Attributes["href"].Value.StartsWith("/news/201"));

                HtmlNode[] nodes = links.ToArray();


                if (nodes != null && nodes.Length >0)
                {
                    foreach (var node in nodes)
                    {
                        // InnerText is used as is, with no trimming.
                        var title = node.InnerText;
                        var url = node.Attributes["href"].Value;
                        url = Utilities.ApplyRelativeurl(_curUrl, url);

                        var newsArt = new NewsArticleLink()
                        {
                            Title = title,
                            Link = url
                        };

                        NewsArticleLinks.Add(newsArt);
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
        }
    }
}
