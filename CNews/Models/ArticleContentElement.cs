using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace CNews.Models
{
    public class ArticleContentElement
    {
        public ArticleContentElement(ArticleContentElementType type, string text, string link)
        {
            ElementType = type;
            Text = text;
            Link = link;
            // FontWeight is not a constructor argument, so every element starts at normal weight
            // until a caller changes it; Link2 stays null here.
            FontWeight = FontWeights.Normal;
        }

        public ArticleContentElementType ElementType
        { get; set; }

        public string Text
        { get; set; }

        public string Link
        { get; set; }

        // It's used to indicate proper link, due to the fact that there might exist two different urls for an image
        public string Link2
        { get; set; } 

        public FontWeight FontWeight
        { get; set; }
    }
}
