/*
 * Fetches one image for an article from a local cache or by queuing a download, and hands the
 * resulting UI element to caller callbacks. FetchImage stores the callbacks, source link and cache
 * choice in instance fields. GetImage then either opens a cached file or queues a request whose
 * DownloadingCallback caches the bytes and decodes them on the UI dispatcher. LoadImageFromStream
 * checks for the GIF signature to choose an animated ImageTools image or a plain BitmapImage, and
 * reports through ImageLoadCompleted or ImageLoadFailed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using WelriTia.Utility;
using ImageTools;
using ImageTools.Controls;
using ImageTools.IO.Gif;

namespace CNews.Control
{
    public class NewImageFetcher
    {
        /// <summary>
        /// Shared by all instances and set only after a cleanup succeeds, so the general image
        /// cache is cleaned before the first successful caching write and not again; the
        /// saved-article folder is never cleaned here.
        /// </summary>
        private static bool HasCleanedupCacheDirectory = false;
        /// <summary>
        /// Shared by all instances; the ImageTools GIF decoder is registered when the first GIF is
        /// loaded and not again after that succeeds.
        /// </summary>
        private static bool GifDecoderAdded = false;

        private ImageDownloadHandler imageOpenedCallback = null;
        private ImageDownloadHandler imageFailedCallback = null;

        /// <summary>
        /// Cache key: its hash names the cache file, so the proxied request URL never affects which
        /// file is used.
        /// </summary>
        private string originalUrl;
        private bool isFromLocalSavedArticle;
        /// <summary>
        /// When null or empty, both GetImage and CacheImage fall back to ".jpg".
        /// </summary>
        private string fileExtension = null;

        public bool ForceRefresh { get; set; }
        public string RefererUrl { get; set; }

        public NewImageFetcher()
        {
        }

        /// <summary>
        /// Records the per-fetch state that GetImage, CacheImage and the load callbacks read later,
        /// then requests urlThroughProxy. The fields are overwritten on every call, so calling
        /// again on the same instance before the first fetch ends changes what that fetch caches
        /// and reports to.
        /// </summary>
        public void FetchImage(string originalLink, string urlThroughProxy, bool fromLocalSavedArticle, ImageDownloadHandler openedCallback, ImageDownloadHandler failedCallback)
        {
            try
            {
                isFromLocalSavedArticle = fromLocalSavedArticle;
                fileExtension = WelriTia.Utility.Utilities.GetImageFileExtension(originalLink);

                imageOpenedCallback = openedCallback;
                imageFailedCallback = failedCallback;

                originalUrl = originalLink;

                GetImage(urlThroughProxy);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void GetImage(string url)
        {
            try
            {
                // Saved-article images are kept in their own folder, apart from the general cache
                // that CacheImage cleans.
                string cacheFolder = isFromLocalSavedArticle ? Constants.Path_ArticleImageStorage : Constants.Path_ImageCache;
                string hashString = Utilities.GetSHAHashString(originalUrl);

                // Example: a link ending in ".png" is looked up as <hash>.png, then <hash>.gif,
                // because CacheImage stores any downloaded GIF as .gif whatever the link says; an
                // empty extension looks for <hash>.jpg.
                string fileExtension = (string.IsNullOrEmpty(this.fileExtension) ? ".jpg" : this.fileExtension);
                string imgName = hashString + fileExtension;
                string gifImgName = hashString + ".gif";

                string fileName = null;
                if (Utilities.FileExists(cacheFolder, imgName))
                {
                    fileName = imgName;
                }
                else if (Utilities.FileExists(cacheFolder, gifImgName))
                {
                    fileName = gifImgName;
                }

                // With ForceRefresh a found file is ignored and the image is downloaded again.
                if (fileName != null && ForceRefresh == false)
                {
                    Logger.Log("Loading image from cache, url = {0}", url);
                    bool isGif = fileName.EndsWith("gif", StringComparison.OrdinalIgnoreCase);

                    Stream stream = Utilities.OpenFile(cacheFolder, fileName, FileMode.Open, FileAccess.Read);
                    LoadImageFromStream(stream);
                }
                else
                {
                    Logger.Log("Downloading image, url = {0}", url);

                    HttpRequestData requestData = new HttpRequestData(url);
                    // The given URL is requested unchanged, with the caller's referer and
                    // redirects followed, and DownloadingCallback receives the result.
                    requestData.AppendAuthenticateParametersToUrl = false;
                    requestData.Url = url;
                    requestData.Referer = RefererUrl;
                    requestData.AllowRedirect = true;

                    WebRequestManager.Instance.QueueRequest(DownloadingCallback, requestData, WebRequestPriority.ImageDownloadPriority);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to get image, exception: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// A null response counts as failure. Otherwise the bytes are checked for the "GIF"
        /// signature that opens every GIF file, written to the cache, and the same MemoryStream is
        /// then decoded on the UI dispatcher.
        /// </summary>
        private void DownloadingCallback(WebRequestHelper request)
        {
            try
            {
                if (request.ResponseData.Response == null)
                {
                    ImageLoadFailed(null);
                    return;
                }
                byte[] byteArray = request.ResponseData.Response.ToArray();

                bool isGif = false;
                if ((byteArray[0] == 'G') && (byteArray[1] == 'I') && (byteArray[2] == 'F'))
                {
                    isGif = true;
                }

                MemoryStream imgStream = new MemoryStream(byteArray);

                CacheImage(imgStream, isGif);
                // Posted to the dispatcher because the Image and BitmapImage built from the stream
                // are UI objects; CacheImage has already copied the buffer.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    LoadImageFromStream(imgStream);
                });
            }
            catch (Exception e)
            {
                Logger.Log("Image downloadingCallback failed, exception: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Reads three header bytes to tell GIF from other formats, then seeks back so the decoder
        /// sees the whole file. A GIF goes to an ExtendedImage whose events finish later; anything
        /// else becomes a uniformly stretched Image, reported at once. A null stream leaves the
        /// header zeroed, takes the non-GIF branch, throws at Seek and ends in ImageLoadFailed.
        /// </summary>
        private void LoadImageFromStream(Stream stream)
        {
            FrameworkElement img = null;
            try
            {
                byte[] headerBytes = new byte[3];
                if (stream != null)
                {
                    stream.Read(headerBytes, 0, 3);
                }
                bool isGif = false;
                if ((headerBytes[0] == 'G') && (headerBytes[1] == 'I') && (headerBytes[2] == 'F'))
                {
                    isGif = true;
                }

                if (isGif)
                {
                    if (!GifDecoderAdded)
                    {
                        ImageTools.IO.Decoders.AddDecoder<GifDecoder>();
                        GifDecoderAdded = true;
                    }

                    ExtendedImage image = new ExtendedImage();
                    image.LoadingCompleted += new EventHandler(gifImg_LoadingCompleted);
                    image.LoadingFailed += new EventHandler<UnhandledExceptionEventArgs>(gifImg_LoadingFailed);
                    stream.Seek(0, SeekOrigin.Begin);
                    image.SetSource(stream);
                }
                else
                {
                    Image oImage = new Image();
                    img = oImage;
                    oImage.Stretch = System.Windows.Media.Stretch.Uniform;
                    stream.Seek(0, SeekOrigin.Begin);

                    BitmapImage imgSource = new BitmapImage();
                    imgSource.SetSource(stream);
                    oImage.Source = imgSource;
                    stream.Close();

                    this.ImageLoadCompleted(oImage);
                }
            }
            catch (Exception ex)
            {
                ImageLoadFailed(img);
                Logger.Log("Failed to load image from stream, exception: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes the bytes to &lt;hash&gt;&lt;extension&gt; in the folder GetImage searches, using
        /// .gif for any GIF so GetImage's second lookup finds it. An existing file of that name is
        /// kept and not rewritten, including on ForceRefresh downloads.
        /// </summary>
        private void CacheImage(MemoryStream srcStream, bool isGif)
        {
            try
            {
                if (HasCleanedupCacheDirectory == false)
                {
                    Utilities.CleanDirectory(Constants.Path_ImageCache, 200);
                    HasCleanedupCacheDirectory = true;
                }

                string extension = string.IsNullOrEmpty(this.fileExtension) ? ".jpg" : this.fileExtension;

                if (isGif)
                {
                    extension = ".gif";
                }

                string fileName = Utilities.GetSHAHashString(originalUrl) + extension;
                string cacheFolder = isFromLocalSavedArticle ? Constants.Path_ArticleImageStorage : Constants.Path_ImageCache;

                if (Utilities.FileExists(cacheFolder, fileName))
                {
                    return;
                }

                if (!Utilities.DirectoryExists(cacheFolder))
                {
                    Utilities.CreateDirectory(cacheFolder);
                }

                Stream fileStream = Utilities.OpenFile(cacheFolder, fileName, FileMode.Create, FileAccess.Write);
                // MemoryStream.WriteTo copies the whole buffer whatever the stream's position.
                srcStream.WriteTo(fileStream);
                srcStream.Flush();
                fileStream.Close();
                fileStream = null;
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to cache image stream to local storage, exception: {0}", ex.StackTrace);
            }
        }

        private void gifImg_LoadingFailed(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Log("Load gif image failed, exception = {0}", e.ToString());
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    ImageLoadFailed(null);
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// The AnimatedImage wrapping the decoded GIF is built on the dispatcher because it is a UI
        /// element.
        /// </summary>
        private void gifImg_LoadingCompleted(object sender, EventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    ExtendedImage image = sender as ExtendedImage;
                    AnimatedImage animatedImage = new AnimatedImage();
                    animatedImage.Stretch = System.Windows.Media.Stretch.Uniform;

                    animatedImage.Source = image;
                    ImageLoadCompleted(animatedImage);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Both result methods post the caller's callback to the dispatcher with the element as
        /// sender and null arguments; a null callback is skipped.
        /// </summary>
        private void ImageLoadCompleted(object sender)
        {
            try
            {
                if (imageOpenedCallback != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        imageOpenedCallback.Invoke(sender, null);
                    });

                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        private void ImageLoadFailed(object sender)
        {
            try
            {
                if (imageFailedCallback != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        imageFailedCallback.Invoke(sender, null);
                    });
                }

            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }
    }
}
