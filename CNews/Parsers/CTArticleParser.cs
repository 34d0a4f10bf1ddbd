/*
 * Turns the HTML of an article page into ArticleContentElement items for display. Parse finds the
 * div with id postbody and walks every node under it in document order, emitting images, plain
 * text, bold text and link text. AddTextElement merges consecutive text of the same weight into
 * one element, separated by newlines. An exception stops the walk but keeps the elements collected
 * so far, since ArticleElements is assigned first.
 */
namespace CNews.Parsers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using HtmlAgilityPack;
    using CNews.Models;
    using WelriTia.Utility;
    using System.Windows;

    public class CTArticleParser : ArticleParser
    {
        public CTArticleParser(string curPageUrl)
            : base(curPageUrl)
        {

        }

        public override void Parse(string content)
        {
            try
            {
                ArticleElements = new List<ArticleContentElement>();

                var document = new HtmlDocument();
                document.LoadHtml(content);

                var post = (from x in document.DocumentNode.Descendants("div")
                            where x.Attributes != null && x.Attributes.Contains("id") && x.Attributes["id"].Value == "postbody"
                            select x).FirstOrDefault();

                if (post != null)
                {
                    // After an img, b or a node, nodes are skipped until this one is reached. If
                    // it never appears later, every remaining node is skipped; null means nothing
                    // is skipped.
                    HtmlNode expectedNextSibling = null;
                    FontWeight weight = FontWeights.Normal;
                    foreach (var sibling in post.DescendantNodes())
                    {
                        if (expectedNextSibling == null || expectedNextSibling != null && sibling == expectedNextSibling)
                        {
                            if (sibling == expectedNextSibling)
                                expectedNextSibling = null;

                            if (sibling.Name == "img")
                            {
                                // The src is decoded, then resolved against the page URL; an img
                                // without src throws and ends the walk.
                                var unEscapedUrl = System.Net.HttpUtility.UrlDecode(sibling.Attributes["src"].Value);
                                var imgUrl = Utilities.ApplyRelativeurl(this._curUrl, unEscapedUrl);
                                var element = new ArticleContentElement(ArticleContentElementType.Image, "", imgUrl);
                                ArticleElements.Add(element);
                                expectedNextSibling = sibling.NextSibling;
                            }
                            else if (sibling.NodeType == HtmlNodeType.Text)
                            {
                                // weight stays Normal throughout, so plain text and link text
                                // merge together while bold text gets its own elements.
                                AddTextElement(sibling.InnerText, weight);
                            }
                            else if (sibling.Name == "b")
                            {
                                AddTextElement(sibling.InnerText, FontWeights.Black);
                                // InnerText already takes the text inside the b element, and the
                                // walk resumes only at the node NodeAfterSubtree gives.
                                expectedNextSibling = NodeAfterSubtree(sibling);
                            }
                            else if (sibling.Name == "a")
                            {
                                AddTextElement(sibling.InnerText, weight);
                                expectedNextSibling = NodeAfterSubtree(sibling);
                            }
                        }
                    }
                }

                if (ArticleElements.Count > 0 && ArticleElements[0].ElementType == ArticleContentElementType.Text)
                {
                    // Only the first element's leading whitespace is trimmed; TrimStart with null
                    // removes whitespace characters.
                    ArticleElements[0].Text = ArticleElements[0].Text.TrimStart(null);
                }
            }
            catch (System.Exception ex)
            {

            }
        }

        /// <summary>
        /// Only the two quote entities are replaced. For example, text a followed by link text b,
        /// both Normal, become one element a\nb.
        /// </summary>
        private void AddTextElement(string text, FontWeight weight)
        {
            var txt = text.Replace("&ldquo;", "“");
            txt = txt.Replace("&rdquo;", "”");

            ArticleContentElement prev = ArticleElements.Count > 0 ? ArticleElements[ArticleElements.Count - 1] : null;
            if (prev != null && prev.ElementType == ArticleContentElementType.Text && prev.FontWeight == weight)
            {
                prev.Text = prev.Text + "\n" + txt;
            }
            else
            {
                var element = new ArticleContentElement(ArticleContentElementType.Text, txt, "");
                element.FontWeight = weight;
                ArticleElements.Add(element);
            }
        }
    }
}
