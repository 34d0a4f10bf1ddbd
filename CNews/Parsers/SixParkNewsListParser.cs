/*
 * Extracts article links from a news list page. Parse finds the first div with id "parknews",
 * keeps anchors whose href starts with "./news/messages/", turns each href into an absolute URL
 * based on the page address, and collects it with the anchor text as title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using WelriTia.Utility;

using CNews.Models;

namespace CNews.Parsers
{
    public class SixParkNewsListParser : NewsListParser
    {
        public SixParkNewsListParser(string curPageUrl)
            : base(curPageUrl)
        {
        }

        public override void Parse(string content)
        {
            try
            {
                // Each call replaces the previous list. If the div or the matching anchors are
                // missing, the list stays empty. An exception part way through leaves the links
                // added so far and is swallowed.
                NewsArticleLinks = new List<NewsArticleLink>();

                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);
                HtmlNode linkList = doc.DocumentNode.Descendants("div").Where(x => x.Attributes != null &&
                    x.Attributes.Contains("id") && x.Attributes["id"].Value == "parknews").FirstOrDefault();

                if (linkList != null)
                {
                    HtmlNode[] allArticleLinkNodes = linkList.Descendants("a").Where(x => x.Attributes != null &&
                        x.Attributes.Contains("href") && x.Attributes["href"].Value.StartsWith("./news/messages/")).ToArray<HtmlNode>();

                    if (allArticleLinkNodes != null && allArticleLinkNodes.Length > 0)
                    {
                        // Document order is kept and duplicate links are not filtered.
                        foreach (HtmlNode node in allArticleLinkNodes)
                        {
                            string title = node.InnerText;
                            string link = node.Attributes["href"].Value;
                            link = Utilities.ApplyRelativeurl(_curUrl, link);
                            NewsArticleLink newsArticleLink = new NewsArticleLink() { Title = title, Link = link };

                            NewsArticleLinks.Add(newsArticleLink);
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }
    }
}
