/*
 * Renders a NewsArticle as a vertical stack of controls inside RootPanel. Assigning Article runs
 * OnArticleChanged, which calls ParseContent to clear the panel and rebuild it from the article's
 * elements. Text becomes wrapped TextBlocks, images come from NewImageWrapper2.AddImage with the
 * shared static Referer, and any other element becomes a HyperlinkButton. Clicking a link either
 * opens a YouTube id through the phone's web browser task or navigates the current page to the
 * EmBrowser page, with the link URL-encoded in its query string.
 */
namespace CNews.Control
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using CNews.Models;
    using WelriTia.Utility;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Tasks;

    public partial class ArticleContentViewer : UserControl
    {
        #region Public Properties

        public NewsArticle Article
        {
            get { return (NewsArticle)GetValue(ArticleProperty); }
            set
            {
                SetValue(ArticleProperty, value);
            }
        }

        /// <summary>
        /// ParseContent replaces the constructor's empty list with the article's own Elements list,
        /// the same object rather than a copy.
        /// </summary>
        public List<ArticleContentElement> Elements { get; set; }

        public delegate void OnViewFullText(object sender, string text);

        #endregion

        #region Static Public Method
        /// <summary>
        /// Passes the call to NewImageWrapper2.ClearStacks; any exception is logged and not thrown
        /// to the caller.
        /// </summary>
        public static void ClearLoadingStack()
        {
            try
            {                
                NewImageWrapper2.ClearStacks();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        #endregion

        #region Static Public Proterties

        /// <summary>
        /// Static, so one value is shared by every viewer and passed along with each image load
        /// made while parsing.
        /// </summary>
        public static string Referer
        {
            get;
            set;
        }

        #endregion

        #region Dependency Properties
        public static readonly DependencyProperty ArticleProperty =
            DependencyProperty.Register(
                "Article",
                typeof(NewsArticle),
                typeof(ArticleContentViewer),
                new PropertyMetadata(
                    new PropertyChangedCallback(OnArticleChanged)));

        #endregion

        #region Private Static Fields

        /// <summary>
        /// Shared by the text blocks and hyperlink buttons this control creates.
        /// </summary>
        private static double DefaultFontSize = 25.0;

        #endregion

        #region Constructor

        public ArticleContentViewer()
        {
            this.InitializeComponent();
            // The property's default is already null, so this assignment raises no change and does
            // not call ParseContent.
            Article = null;

            Elements = new List<ArticleContentElement>();
        }

        #endregion

        #region private methods

        private void ParseContent()
        {
            try
            {
                Elements.Clear();
                // Clearing first means each new article replaces the previous one's controls
                // instead of being appended to them.
                RootPanel.Children.Clear();

                #region Use parsed Elements in Post

                // If Article is null this line throws; the catch logs it and the panel stays
                // empty.
                Elements = Article.Elements;

                if (Elements.Count > 0)
                {
                    foreach (var element in Elements)
                    {
                        if (element.ElementType == ArticleContentElementType.Text)
                        {
                            AddTextBlock(element.Text);
                        }
                        else if (element.ElementType == ArticleContentElementType.Image)
                        {
                            // The returned element is added in document order, between the text
                            // and link controls around it.
                            var image = NewImageWrapper2.AddImage(element.Link, null, Referer, false);

                            RootPanel.Children.Add(image);
                        }
                        else
                        {
                            AddHyperLink(element.Link, element.Text);
                        }
                    }

                    return;
                }
                #endregion
            }
            catch(Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        #region Add Dynamic Elements

        private void AddHyperLink(string link, string content)
        {
            try
            {
                var hpb = new HyperlinkButton();
                hpb.Style = (Style)Application.Current.Resources["WrapPhoneHyperlinkButton"];
                hpb.Width = 460;
                hpb.FontSize = DefaultFontSize;
                // Falls back to showing the raw link when the element has no text.
                hpb.Content = string.IsNullOrEmpty(content) ? link : content;
                hpb.HorizontalContentAlignment = HorizontalAlignment.Left;

                // The click handler reads the link back from Tag, so Content is free to show
                // display text.
                hpb.Tag = link;

                hpb.Click += new RoutedEventHandler(HyperLink_Click);
                RootPanel.Children.Add(hpb);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        void HyperLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var hpb = sender as HyperlinkButton;

                var link = hpb.Tag as string;
                // GetYoutubeID returns an empty string for anything it does not recognise as a
                // YouTube link, which selects the in-app browser branch.
                var youtubeId = GetYoutubeID(link);
                if (youtubeId == "")
                {
                    var uri = "/Control/EmBrowser.xaml?url=" + HttpUtility.UrlEncode(link);

                    var frame = Application.Current.RootVisual as PhoneApplicationFrame;
                    // Navigation needs the page currently shown in the root frame; if there is
                    // none, the click does nothing.
                    var phoneApp = frame == null ? null : frame.Content as PhoneApplicationPage;
                    if (phoneApp != null)
                        phoneApp.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
                }
                else
                {
                    var webTask = new WebBrowserTask();
                    // The id goes into a vnd.youtube URI that is opened through the phone's web
                    // browser task.
                    webTask.URL = string.Format("vnd.youtube:{0}?vndapp=youtube_mobile&vndclient=mv-google&vndel=watch", youtubeId);
                    webTask.Show();
                }
            }
            catch(Exception ex)
            {
            }
        }

        private string GetYoutubeID(string link)
        {
            string id = "";

            try
            {
                string video = "http://www.youtube.com/v/";


                if (link.ToLower().StartsWith("http://www.youtube.com/watch?"))
                {
                    var loc = link.IndexOf("?v=");
                    if (loc > 0 && loc < link.Length - 1)
                    {
                        id = link.Substring(loc + 3, link.Length - loc - 3);
                    }
                }
                else if (link.ToLower().StartsWith(video))
                {
                    var idStart = video.Length;
                    // Requires at least two characters after the prefix before taking an id.
                    if (idStart < link.Length - 1)
                    {
                        id = link.Substring(idStart, link.Length - idStart);
                    }
                }

                // the id ends where further parameters begin
                var end = id.IndexOfAny(new[] { '&', '?', '#' });
                if (end >= 0)
                {
                    id = id.Substring(0, end);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }

            return id;
        }

        /// <summary>
        /// The fixed 450 width is in place when AddTextBlock reads ActualHeight, and it is replaced
        /// with NaN only for blocks that are kept.
        /// </summary>
        private TextBlock CreateTextBlock(string text)
        {
            return new TextBlock()
            {
                Width = 450,
                FontSize = DefaultFontSize,
                FontWeight = this.FontWeight,
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                LineHeight = 39,
                Margin = new Thickness(0, 0, 0, 15)
            };
        }

        private void AddTextBlock(string text)
        {
            try
            {
                var block = CreateTextBlock(text);


                // the height of text block is determined by its content.
                // As a result, a large text block element(the size of which is greater than 65536) in ui canvas 
                // can't be displayed correctly.
                // To workaround this limitation, we recursively divide the text by half (if its height is too 
                // large) and create smaller block to fit into in ui canvas
                if (block.ActualHeight > 2000)
                {
                    // Splits by character count, not at word or line boundaries. For example, a
                    // 3001-character text gives halves of 1500 and 1501 characters, and each is
                    // measured again and split further if still over 2000.
                    var mid = text.Length / 2;
                    var firstHalf = text.Substring(0, mid);
                    var secondHalf = text.Substring(mid, text.Length - mid);
                    AddTextBlock(firstHalf);
                    AddTextBlock(secondHalf);
                }
                else
                {
                    block.Width = Double.NaN;   // text block will take the maximum space from it's parent

                    RootPanel.Children.Add(block);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Runs on every change of Article, on any instance, and rebuilds that viewer's content.
        /// </summary>
        private static void OnArticleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (ArticleContentViewer)o;

            viewer.ParseContent();
        }

        #endregion
    }
}
