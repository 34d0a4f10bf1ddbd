using System.Windows;

namespace CNews.Models
{
    /// <summary>
    /// The unit of the article element.
    /// </summary>
    public enum ArticleContentElementType
    {
        /// <summary>
        /// Text has value zero, so a default-initialized element counts as text.
        /// </summary>
        Text,
        Link,
        Image,
        LargeImage,
        Video,
        Unknown
    }
}
