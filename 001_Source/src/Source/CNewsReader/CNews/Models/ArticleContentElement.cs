namespace CNews.Models
{
    using System.Windows;

    public enum ArticleContentElementType
    {
        Text,
        Image,
        Link
    }

    public class ArticleContentElement
    {
        public ArticleContentElementType ElementType { get; set; }

        public string Text { get; set; }

        public string Link { get; set; }

        public FontWeight FontWeight { get; set; }

        public ArticleContentElement(ArticleContentElementType type, string text, string link)
        {
            ElementType = type;
            Text = text;
            Link = link;
        }
    }
}
