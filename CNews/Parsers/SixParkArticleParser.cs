using System;
using System.Collections.Generic;
using System.Windows;

using CNews.Models;
using HtmlAgilityPack;

using WelriTia.Utility;

namespace CNews.Parsers
{
    public class SixParkArticleParser : ArticleParser
    {
        public SixParkArticleParser (string curPageUrl)
            : base(curPageUrl)
        {
        }

        public override void Parse (string content)
        {
            try {
                ArticleElements = new List<ArticleContentElement>();
                // First, remove the non-article content
                content = content.Replace("<font color=E6E6DD> www.6park.com</font>", "");

                // Load html file
                var doc = new HtmlDocument();
                doc.LoadHtml(content);

                // The article is encapsulated in <!--bodybegin--><!--bodyend-->
                var readarticle = false;
                // While traceNode is set, every node is skipped until it is reached. This stops
                // the children of b, a and the watermark font from being read again as text.
                HtmlNode traceNode = null;
                var curFontWeigt = FontWeights.Normal;

                // Nodes before the "bodybegin" comment are skipped. Any comment containing
                // "bodyend" stops the walk, even one that comes before bodybegin.
                foreach (var node in doc.DocumentNode.DescendantNodes()) {
                    if (node.NodeType == HtmlNodeType.Comment) {
                        if (node.OuterHtml.Contains("bodybegin")) {
                            readarticle = true;
                            continue;
                        }
                        else if (node.OuterHtml.Contains("bodyend"))
                            break;
                    }

                    if (!readarticle) continue;

                    // Dealing with the nested div tag of 6park
                    if (traceNode != null && (node != traceNode))
                        continue;
                    else if (node == traceNode)
                        traceNode = null;

                    // This is image tag, append to the article contents directly
                    if (node.Attributes != null
                        && node.Attributes.Contains("type") && node.Attributes["type"].Value == "image"
                        || node.Name == "img") {
                        // We have to deal with the following break rows in body, but first have to resort to the image
                        // url.

                        var imageurl = Utilities.ApplyRelativeurl(_curUrl,
                            HttpUtility.UrlDecode(node.Attributes["src"].Value));
                        // Any element with type="image" is treated like img. Its src attribute
                        // must exist, or the exception ends parsing with the elements gathered so
                        // far.
                        var imageElement = new ArticleContentElement(
                                ArticleContentElementType.Image, "", imageurl);
                        ArticleElements.Add(imageElement);

                        traceNode = node.NextSibling;

                    }
                    else if (node.NodeType == HtmlNodeType.Text) {
                        AddTextElement(node.InnerText, curFontWeigt);
                    }
                    // tag directly to the end of the block with div tag 
                    else if (node.Name == "font" && node.Attributes["color"] != null
                        && node.Attributes["color"].Value == "E6E6DD") {
                        // Watermark fonts with color E6E6DD that the string replace missed are
                        // skipped whole, text included.
                        traceNode = NodeAfterSubtree(node);
                    }
                    else if (node.Name == "b") {
                        // Bold here uses FontWeights.Bold, so a run merges only with neighbouring
                        // Bold text.
                        AddTextElement(node.InnerText, FontWeights.Bold);
                        traceNode = NodeAfterSubtree(node);
                    }
                    else if (node.Name == "a") {
                        AddTextElement(node.InnerText, curFontWeigt);
                        traceNode = NodeAfterSubtree(node);
                    }
                }

                // Trim the leading whitespace of the first text element
                if (ArticleElements.Count > 0 && ArticleElements[0].ElementType == ArticleContentElementType.Text) {
                    ArticleElements[0].Text = ArticleElements[0].Text.TrimStart();
                }
            }
            catch (Exception) {
            }

        }

        /// <summary>
        /// Add this text element to the last element if the last one is the text element and
        /// the font weight is the same, Otherwise, add a new text element.
        /// </summary>
        /// <param name="text">The text to be added</param>
        /// <param name="weight"> The FontWeight such as bold </param>
        void AddTextElement(string text, FontWeight weight)
        {
            // Merges like the other parser, "a" then "b" gives "a\nb", but entities are not
            // replaced.
            var lastelem = ArticleElements.Count > 0
                ? ArticleElements[ArticleElements.Count - 1] : null;
            if (lastelem != null && lastelem.ElementType == ArticleContentElementType.Text
                && lastelem.FontWeight == weight) {
                    lastelem.Text += ("\n" + text);
            }
            else {
                var element = new ArticleContentElement(ArticleContentElementType.Text,
                        text, "") { FontWeight = weight };
                ArticleElements.Add(element);
            }
        }
    }
}
