using System.Linq;
using System.Windows;
using CNews.Models;
using CNews.Parsers;
using Xunit;

namespace CNews.Tests
{
    /// <summary>The four parsers' rules.</summary>
    public class ParserTests
    {
        [Fact]
        public void SixParkList_TakesOnlyTheParkNewsMessageLinks_MadeAbsolute()
        {
            var parser = new SixParkNewsListParser("http://www.6park.com/?unique=1");

            parser.Parse("<a href='./news/messages/1.html'>outside</a><div id='parknews'>"
                + "<a href='./news/messages/2.html'>二</a><a href='./bbs/3.html'>bbs</a><a>no link</a>"
                + "<p><a href='./news/messages/4.html'>四</a></p></div>");

            Assert.Equal(new[] { "二 http://www.6park.com/news/messages/2.html", "四 http://www.6park.com/news/messages/4.html" },
                parser.NewsArticleLinks.Select(l => l.Title + " " + l.Link));
        }

        [Fact]
        public void SixParkArticle_ReadsTheBodyWithoutWatermarks_BoldApart_PicturesAbsolute()
        {
            var parser = new SixParkArticleParser("http://www.6park.com/news/messages/1.html");

            parser.Parse("<div>before<!--bodybegin-->\n  first<font color=E6E6DD> www.6park.com</font><br>second"
                + "<font color=E6E6DD>mark</font><br><div><div>nested</div></div><b>bold</b><br>"
                + "<img src='..%2F..%2Fpic%2Fa.png'><br><input type=image src='http://img.example/b.jpg'><br>"
                + "<a href='x'>link</a> after<!--bodyend-->after end</div>");

            Assert.Equal(new[]
            {
                "Text Normal first\nsecond\nnested",
                "Text Bold bold",
                "Image  http://www.6park.com/pic/a.png",
                "Image  http://img.example/b.jpg",
                "Text Normal link\n after"
            }, parser.ArticleElements.Select(e => e.ElementType + " " + (e.ElementType == ArticleContentElementType.Text ? Weight(e.FontWeight) + " " + e.Text : " " + e.Link)));
        }

        [Fact]
        public void CTList_TakesOnlyNewsLinks_MadeAbsolute()
        {
            var parser = new CTNewsListParser("http://www.wenxuecity.com/");

            parser.Parse("<a href='/news/2012/05/01/1.html'>一</a><a href='/bbs/2.html'>bbs</a>"
                + "<a href='http://www.wenxuecity.com/news/2012/3.html'>absolute</a><a href='/news/2013/4.html'>四</a>");

            Assert.Equal(new[] { "http://www.wenxuecity.com/news/2012/05/01/1.html", "http://www.wenxuecity.com/news/2013/4.html" },
                parser.NewsArticleLinks.Select(l => l.Link));
        }

        [Fact]
        public void CTArticle_ReadsThePostBody_QuotesReplaced_BoldApart()
        {
            var parser = new CTArticleParser("http://www.wenxuecity.com/news/2012/05/01/1.html");

            parser.Parse("<p>not in the post</p><div id='postbody'><p>  &ldquo;甲&rdquo;说</p><p><b>要点</b> 乙</p>"
                + "<p><img src='/pic/a%20b.png' /><br />图</p></div>");

            Assert.Equal(new[]
            {
                "Text Normal “甲”说",
                "Text Black 要点",
                "Text Normal  乙",
                "Image  http://www.wenxuecity.com/pic/a%20b.png",
                "Text Normal 图"
            }, parser.ArticleElements.Select(e => e.ElementType + " " + (e.ElementType == ArticleContentElementType.Text ? Weight(e.FontWeight) + " " + e.Text : " " + e.Link)));
        }

        [Fact]
        public void BothArticleParsers_ShowABoldOrALinkThatEndsItsParagraph_Once()
        {
            const string paragraphs = "<p>一<b>粗体</b></p><p>二<a href='x'>链接</a></p>";
            var sixPark = new SixParkArticleParser("http://www.6park.com/news/messages/1.html");
            var ct = new CTArticleParser("http://www.wenxuecity.com/news/2012/05/01/1.html");

            sixPark.Parse("<div><!--bodybegin-->" + paragraphs + "<p>三<font color=E6E6DD>mark</font></p><p>四</p><!--bodyend--></div>");
            ct.Parse("<div id='postbody'>" + paragraphs + "<p>四</p></div>");

            Assert.Equal(new[] { "一", "粗体", "二\n链接\n三\n四" }, sixPark.ArticleElements.Select(e => e.Text));
            Assert.Equal(new[] { "一", "粗体", "二\n链接\n四" }, ct.ArticleElements.Select(e => e.Text));
        }

        private static string Weight(FontWeight weight)
        {
            return weight == FontWeights.Bold ? "Bold" : weight == FontWeights.Black ? "Black" : "Normal";
        }
    }
}
