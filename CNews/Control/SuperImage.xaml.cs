using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;

using ImageTools.Controls;
using ImageTools;

namespace CNews.Control
{
    public partial class SuperImage : UserControl
    {
        private const double DefaultFontSize = 25.0;
        /// <summary>
        /// Bounding box used by ResizeImage. Images are shrunk to fit it but never enlarged; 1.5
        /// times the height is the threshold for the tall-image rule.
        /// </summary>
        private static double MaxImageWidth = 440.0;
        private static double MaxImageHeight = 780.0;

        // To give consumer an opportunity to handle related events
        public event ImageDownloadHandler ImageOpenedEvent;
        /// <summary>
        /// Raised from ImageFailed with this control as sender and the fetcher's event args.
        /// </summary>
        public event ImageDownloadHandler ImageFailedEvent;
        /// <summary>
        /// Raised with null args just before a load started by the user, either the manual or retry
        /// button or bigImgBtn.
        /// </summary>
        public event ImageDownloadHandler ManualLoadingEvent;
        // The original image link
        public string ImageUrl
        {
            // Backed by ImageUrlProperty, whose change callback is empty, so setting it does not
            // start a load; LoadImage must be called.
            get { return (string)GetValue(ImageUrlProperty); }
            set { SetValue(ImageUrlProperty, value); }
        }

        /// <summary>
        /// Alternative link, requested only when the second URL is asked for and this value is
        /// non-empty; otherwise ImageUrl is used instead.
        /// </summary>
        public string ImageUrl2
        {
            get;
            set;
        }

        /// <summary>
        /// When true, InitializeControl shows the load button instead of the loading caption;
        /// SwitchToManualLoad also sets it.
        /// </summary>
        public bool LoadManually
        {
            get;
            set;
        }

        /// <summary>
        /// Passed to the fetcher with every request, and also to GetProxyImageLink, which does not
        /// use it.
        /// </summary>
        public string RefererUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Chooses the URL for LoadImage(bool): true means ImageUrl, false means ImageUrl2. It also
        /// decides whether bigImgBtn appears after ImageUrl loads.
        /// </summary>
        private bool _defaultLoadImageUrl1;

        private string _imageUrlToRequest;

        /// <summary>
        /// Only this constructor hooks Unloaded; it does not call InitializeControl, so the message
        /// and button keep their markup state.
        /// </summary>
        public SuperImage()
        {
            LoadManually = false;
            this.Unloaded += new RoutedEventHandler(SuperImage_Unloaded);

            InitializeComponent();
        }

        /// <summary>
        /// Runs once: after releasing the image it unhooks itself. A new delegate for the same
        /// method and target compares equal, so the removal succeeds.
        /// </summary>
        void SuperImage_Unloaded(object sender, RoutedEventArgs e)
        {
            UnLoad();

            this.Unloaded -= new RoutedEventHandler(SuperImage_Unloaded);
        }

        /// <summary>
        /// Detaches the shown element first and then clears its Source, so the panel and the
        /// element no longer hold the decoded image. Any exception is swallowed.
        /// </summary>
        public void UnLoad()
        {
            try
            {
                FrameworkElement img = this.imagePanel.Child as FrameworkElement;
                this.imagePanel.Child = null;

                if (img != null)
                {
                    AnimatedImage ai = img as AnimatedImage;
                    if (ai != null)
                    {
                        ai.Source = null;
                    }
                    Image i = img as Image;
                    if (i != null)
                    {
                        i.Source = null;
                    }
                }
            }
            catch (Exception)
            { 
            }
        }

        /// <summary>
        /// Properties are set before InitializeComponent and InitializeControl because
        /// InitializeControl reads LoadManually. This constructor does not subscribe to Unloaded,
        /// so the image is released only when UnLoad is called explicitly.
        /// </summary>
        public SuperImage(string imgUrl, string imgUrl2, string referer, bool loadManually, bool defaultLoadUrl1)
        {
            try
            {
                this.ImageUrl = imgUrl;
                this.ImageUrl2 = imgUrl2;
                this.RefererUrl = referer;
                this.LoadManually = loadManually;
                this._defaultLoadImageUrl1 = defaultLoadUrl1;

                InitializeComponent();
                InitializeControl();
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Requests the default link: ImageUrl2 when _defaultLoadImageUrl1 is false, ImageUrl
        /// otherwise.
        /// </summary>
        public void LoadImage(bool forceRefresh)
        {
            this.LoadImage(!_defaultLoadImageUrl1, forceRefresh);
        }

        // forceRefresh: Ignore cache
        public void LoadImage(bool useSecondUrl, bool forceRefresh)
        {
            try
            {
                // Initialize image link if _imageUrlToRequest has never been assigned.
                if (useSecondUrl || _imageUrlToRequest == null)
                {
                    // Example: with useSecondUrl true and ImageUrl2 empty, ImageUrl is requested
                    // instead.
                    if (useSecondUrl && !string.IsNullOrEmpty(ImageUrl2))
                    {
                        _imageUrlToRequest = ImageUrl2;
                    }
                    else
                    {
                        _imageUrlToRequest = ImageUrl;
                    }
                }

                NewImageFetcher fetcher = new NewImageFetcher();
                fetcher.ForceRefresh = forceRefresh;

                // If it's from saved page, do NOT use url proxy.
                bool fromSavedArticle = IsFromSavedArticle(_imageUrlToRequest);
                // The fetcher receives both the stripped link and the proxied one;
                // GetProxyImageLink returns the stripped link unchanged, so both are the same
                // string.
                string cleanLink = RemoveCacheMark(_imageUrlToRequest);
                string proxiedLink = GetProxyImageLink(cleanLink, RefererUrl);

                fetcher.RefererUrl = RefererUrl;
                // Completion is reported only through ImageOpened or ImageFailed; this method
                // returns before the image arrives.
                fetcher.FetchImage(cleanLink, proxiedLink, fromSavedArticle, new ImageDownloadHandler(ImageOpened),
                    new ImageDownloadHandler(ImageFailed));
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// When image loading failed, out of some reason.
        /// Show load image button and message to remind the user to load manually.
        /// </summary>
        public void SwitchToManualLoad()
        {
            try
            {
                // Clears any shown image and leaves only the button, whose caption lacks the
                // failure text, so a click loads the default link instead of retrying.
                this.imagePanel.Child = null;
                this.imagePanel.Visibility = Visibility.Collapsed;
                this.LoadManually = true;// to indicate the image is for manual loading
                this.messageLabel.Visibility = Visibility.Collapsed;
                this.manualLoadBtn.Content = "加载图像";
                this.manualLoadBtn.Visibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Resets the view to the loading caption before requesting, so the button cannot be
        /// pressed twice while a request is pending.
        /// </summary>
        private void manualLoadBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.imagePanel.Visibility = Visibility.Collapsed;
                this.imagePanel.Child = null;
                this.messageLabel.Text = "图像加载中...";
                this.messageLabel.Visibility = Visibility.Visible;
                this.manualLoadBtn.Visibility = Visibility.Collapsed;

                if (ManualLoadingEvent != null)
                {
                    ManualLoadingEvent(this, null);
                }

                bool retryUsingSecondUrl = false;
                string btnContent = manualLoadBtn.Content as string;
                // Tells a retry apart from a first manual load by the failure caption that
                // ImageFailed puts on the button. Example: after a failure the call becomes
                // LoadImage(true, true), which asks for ImageUrl2, or ImageUrl if that is empty,
                // and skips the cache.
                if (btnContent.Contains("图像加载失败"))
                {
                    retryUsingSecondUrl = true;
                }

                // a retry takes the second link past the cache; a manual load takes the default link
                LoadImage(retryUsingSecondUrl || !_defaultLoadImageUrl1, retryUsingSecondUrl);
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Handler for bigImgBtn's link: hides it and requests the second URL through the cache. If
        /// ImageUrl2 is empty this reloads ImageUrl.
        /// </summary>
        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.bigImgBtn.Visibility = Visibility.Collapsed;
                this.imagePanel.Visibility = Visibility.Collapsed;
                this.imagePanel.Child = null;
                this.messageLabel.Text = "图像加载中...";
                this.messageLabel.Visibility = Visibility.Visible;
                this.manualLoadBtn.Visibility = Visibility.Collapsed;

                if (ManualLoadingEvent != null)
                {
                    ManualLoadingEvent(this, null);
                }
                // Passing true replaces _imageUrlToRequest, so a later ImageOpened sees a URL
                // other than ImageUrl and leaves bigImgBtn hidden.
                LoadImage(true, false);
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Image is loaded or load manually
        /// </summary>
        private void InitializeControl()
        {
            // Sets the initial view only; no request is made here, so the owner must call
            // LoadImage unless LoadManually is true.
            try
            {
                // prepare the image
                this.imagePanel.Visibility = Visibility.Collapsed;

                if (LoadManually)
                {
                    // Require user to load image by click button and display warning message
                    this.messageLabel.Visibility = Visibility.Visible;
                    // In manual mode the message label keeps whatever text it has from markup;
                    // only the button caption is set.
                    this.manualLoadBtn.Content = "点击这里加载图像";
                    this.manualLoadBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    this.messageLabel.Text = "图像加载中...";
                    this.messageLabel.Visibility = Visibility.Visible;
                    this.manualLoadBtn.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// The sender is the element the fetcher produced. Its pixel size drives the scaling, and
        /// the element is then placed in imagePanel. A missing source returns without changing the
        /// view, so the loading caption stays.
        /// </summary>
        private void ImageOpened(object sender, EventArgs e)
        {
            try
            {
                int imgWidth, imgHeight;
                FrameworkElement img = null;

                // Judge whether the image is a "gif"
                AnimatedImage animatedImage = sender as AnimatedImage;
                if (animatedImage != null)
                {
                    img = animatedImage;
                    ExtendedImage source = animatedImage.Source;
                    if (source == null)
                    {
                        return;
                    }

                    imgWidth = source.PixelWidth;
                    imgHeight = source.PixelHeight;
                }
                else
                {
                    Image image = sender as Image;
                    img = image;
                    if (image == null || image.Source == null)
                    {
                        return;
                    }

                    // Static images are read as BitmapImage to get their pixel size.
                    BitmapImage bitmap = image.Source as BitmapImage;
                    imgWidth = bitmap.PixelWidth;
                    imgHeight = bitmap.PixelHeight;
                }

                // the image needs to be resized, since it may be too large to show 
                ResizeImage(img, imgWidth, imgHeight);

                // Add picture-saving-menu
                AttachContextMenu(img);

                this.imagePanel.Visibility = Visibility.Visible;
                this.imagePanel.Child = img;
                // The panel is 4 units larger than the scaled image in each dimension.
                this.imagePanel.Width = img.Width + 4.0;
                this.imagePanel.Height = img.Height + 4.0;

                this.messageLabel.Visibility = Visibility.Collapsed;

                if (ImageOpenedEvent != null)
                {
                    ImageOpenedEvent(this, e);
                }

                // bigImgBtn is shown only when the first link was loaded and it is the default.
                // After loading ImageUrl2 it is left as it was.
                if (_imageUrlToRequest == this.ImageUrl)
                {
                    // Might not necessarily set to visible
                    this.bigImgBtn.Visibility = (!_defaultLoadImageUrl1 ? Visibility.Collapsed : Visibility.Visible);
                }
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Shows the retry button with the failure caption that manualLoadBtn_Click checks. This is
        /// what switches the next click to the second URL and a forced refresh.
        /// </summary>
        private void ImageFailed(object sender, EventArgs e)
        {
            try
            {
                this.imagePanel.Visibility = Visibility.Visible;
                this.messageLabel.Visibility = Visibility.Visible;
                this.manualLoadBtn.Content = "图像加载失败，点击这里重新加载";
                this.manualLoadBtn.Visibility = Visibility.Visible;

                if (ImageFailedEvent != null)
                {
                    ImageFailedEvent(this, e);
                }
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Scale factor is the smaller of the two box ratios, capped at 1. Example: 880x600 gives
        /// min(0.5, 1.3) = 0.5, so 440x300; 200x100 keeps ratio 1 and stays 200x100.
        /// </summary>
        private void ResizeImage(FrameworkElement image, int sourceWidth, int sourceHeight)
        {
            try
            {
                double ratioWidth = MaxImageWidth / sourceWidth;
                double ratioHeight = MaxImageHeight / sourceHeight;
                double ratio = ratioWidth < ratioHeight ? ratioWidth : ratioHeight;

                // For very heigh images, do special process
                if (sourceHeight >= MaxImageHeight * 1.5)
                {
                    double width = sourceWidth > MaxImageWidth ? MaxImageWidth : sourceWidth;

                    ratio = width / sourceWidth;
                }

                // Never stretch small images
                ratio = (ratio < 1.0) ? ratio : 1.0;
                // Resize
                image.Width = sourceWidth * ratio;
                image.Height = sourceHeight * ratio;
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// A null link throws inside the try, is logged, and counts as not saved.
        /// </summary>
        private bool IsFromSavedArticle(string link)
        {
            bool fromSavedArticle = false;
            try
            {
                string urlHeader4Cache = "cache://";
                fromSavedArticle = link.StartsWith(urlHeader4Cache);
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }

            return fromSavedArticle;
        }

        private string RemoveCacheMark(string link)
        {
            string urlHeader4Cache = "cache://";
            string cleanLink = link;
            try
            {
                if (link.StartsWith(urlHeader4Cache))
                {
                    cleanLink = link.Substring(urlHeader4Cache.Length, link.Length - urlHeader4Cache.Length);
                }
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }

            return cleanLink;
        }

        /// <summary>
        /// Returns originalUrl unchanged; referer is not consulted.
        /// </summary>
        private string GetProxyImageLink(string originalUrl, string referer)
        {
            return originalUrl;
        }        

        /// <summary>
        /// Builds a one-item menu with the theme brushes swapped (foreground as background and the
        /// reverse). For animated images the item is disabled and relabelled.
        /// </summary>
        private void AttachContextMenu(FrameworkElement sender)
        {
            try
            {
                bool isAnimatedImage = false;
                AnimatedImage img = sender as AnimatedImage;
                if (img != null)
                {
                    isAnimatedImage = true;
                }

                ContextMenu menu = new ContextMenu();
                menu.Background = (SolidColorBrush)Application.Current.Resources["PhoneForegroundBrush"];
                menu.Opacity = 0.9;

                MenuItem mi = new MenuItem();
                mi.FontSize = 24;
                mi.Header = "保存图片到手机相册";
                mi.Click += new RoutedEventHandler(SaveImgMenu_Click);

                if (isAnimatedImage)
                {
                    mi.Header = "保存图片到手机相册 (不支持Gif格式)";
                    mi.IsEnabled = false;
                }

                mi.Background = new SolidColorBrush(Colors.Transparent);
                mi.Foreground = (SolidColorBrush)Application.Current.Resources["PhoneBackgroundBrush"];

                menu.Items.Add(mi);

                ContextMenuService.SetContextMenu(sender, menu);
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Builds and attaches the same menu as AttachContextMenu.
        /// </summary>
        private void DetachContextMenu(FrameworkElement sender)
        {
            try
            {
                bool isAnimatedImage = false;
                AnimatedImage img = sender as AnimatedImage;
                if (img != null)
                {
                    isAnimatedImage = true;
                }

                ContextMenu menu = new ContextMenu();
                menu.Background = (SolidColorBrush)Application.Current.Resources["PhoneForegroundBrush"];
                menu.Opacity = 0.9;

                MenuItem mi = new MenuItem();
                mi.FontSize = 24;
                mi.Header = "保存图片到手机相册";
                mi.Click += new RoutedEventHandler(SaveImgMenu_Click);

                if (isAnimatedImage)
                {
                    mi.Header = "保存图片到手机相册 (不支持Gif格式)";
                    mi.IsEnabled = false;
                }

                mi.Background = new SolidColorBrush(Colors.Transparent);
                mi.Foreground = (SolidColorBrush)Application.Current.Resources["PhoneBackgroundBrush"];

                menu.Items.Add(mi);

                ContextMenuService.SetContextMenu(sender, menu);
            }
            catch (Exception e)
            {
                WelriTia.Utility.Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Only works when the menu's owner is a static Image; animated images return early.
        /// Encodes the image as a full-quality JPEG and saves it to the phone's picture library
        /// under the fixed name picname. Errors inside the queued work are swallowed without
        /// logging.
        /// </summary>
        static void SaveImgMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mi = sender as MenuItem;
                ContextMenu menu = mi.Parent as ContextMenu;
                Image img = null;
                if (menu != null)
                {
                    img = menu.Owner as Image;
                }

                if (img == null)
                {
                    return;
                }    

                //WriteableBitmap would block UI, so use dispatcher
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        //1st convert to WriteableBitmap
                        WriteableBitmap wb = new WriteableBitmap(img.Source as BitmapSource);
                        //2nd save to JPEG stream
                        using (MemoryStream ms = new MemoryStream())
                        {
                            //SaveJpeg() is an extension method
                            wb.SaveJpeg(ms, wb.PixelWidth, wb.PixelHeight, 0, 100);
                            //3rd release temporary bitmap
                            wb = null;
                            //4th move position of stream pointer to start
                            ms.Seek(0, SeekOrigin.Begin);
                            //5th save
                            //SavePicture() is provided by the Xna media library
                            string picname = "TestImage";
                            // The stream is already rewound, so SavePicture reads the whole JPEG
                            // from the start.
                            Microsoft.Xna.Framework.Media.MediaLibrary media = new Microsoft.Xna.Framework.Media.MediaLibrary();
                            media.SavePicture(picname, ms);
                            //6th close stream
                            ms.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        static void OnImageUrlChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Registered with an empty change callback, so ImageUrl is plain stored data.
        /// </summary>
        public static readonly DependencyProperty ImageUrlProperty =
            DependencyProperty.Register("ImageUrl", typeof(String), typeof(SuperImage),
            new PropertyMetadata(new PropertyChangedCallback(OnImageUrlChanged)));
    }
}
