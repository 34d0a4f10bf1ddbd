#region Using directives
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

#endregion Using directives

namespace WelriTia.Utility
{
    /// <summary>
    /// Helpers for urls, message boxes, query strings and the application's isolated storage
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Compared with a lowercased extension, so every entry must be lowercase.
        /// </summary>
        private static readonly string[] ImageFileExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        #region Url

        /// <summary>
        /// Make a link found in a page absolute, against the url of that page
        /// </summary>
        public static string ApplyRelativeurl(string pageUrl, string link)
        {
            try
            {
                // When link is already absolute, the result is that link. If pageUrl is not
                // absolute or link does not parse, the error is logged and link comes back
                // unchanged.
                return new Uri(new Uri(pageUrl, UriKind.Absolute), link).AbsoluteUri;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                return link;
            }
        }

        /// <summary>
        /// Append a unique parameter to the url, so that no cache answers the request
        /// </summary>
        public static string UniqueUrl(string url)
        {
            // The "N" format gives 32 hex digits without dashes, so the value needs no url
            // encoding. "a/x" becomes "a/x?unique=…" and "a/x?p=1" becomes "a/x?p=1&unique=…".
            return url + (url.Contains("?") ? "&" : "?") + "unique=" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// File extension of an image url, such as ".jpg"; null when the url names no image file
        /// </summary>
        public static string GetImageFileExtension(string url)
        {
            try
            {
                string extension = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
                if (Array.IndexOf(ImageFileExtensions, extension) >= 0)
                {
                    return extension;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// SHA1 hash of the text, as hex digits
        /// </summary>
        public static string GetSHAHashString(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // ToHexString gives uppercase digits; the result is 40 lowercase hex characters.
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            }
        }

        #endregion Url

        #region Message and query string

        /// <summary>
        /// Show a message with one button, from any thread
        /// </summary>
        public static void ShowMessage(string caption, string message, string button)
        {
            // Queued on the UI dispatcher, so this returns before the message is shown and can be
            // called from a background thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(message, caption, MessageBoxButton.OK);
            });
        }

        /// <summary>
        /// Show a message with an OK button and, when there are more buttons, a cancel button
        /// </summary>
        /// <returns>The index of the chosen button</returns>
        public static int ShowMessage(string caption, string message, string[] buttons)
        {
            // Shows the box on the calling thread and blocks until it closes, so this must be
            // called on the UI thread. Any result other than OK returns 1, whatever the number of
            // buttons.
            MessageBoxResult result = MessageBox.Show(message, caption,
                buttons.Length > 1 ? MessageBoxButton.OKCancel : MessageBoxButton.OK);
            return result == MessageBoxResult.OK ? 0 : 1;
        }

        /// <summary>
        /// Value of the key in a query string, or the default value when it is not there
        /// </summary>
        public static T GetValue<T>(IDictionary<string, string> dictionary, string key, T defaultValue)
        {
            string value;
            if (dictionary != null && dictionary.TryGetValue(key, out value))
            {
                // Uses invariant culture, so "1.5" converts the same under any phone locale. A
                // value that does not convert throws; it does not fall back to defaultValue.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            return defaultValue;
        }

        #endregion Message and query string

        #region Isolated storage

        private static IsolatedStorageFile Store
        {
            get { return IsolatedStorageFile.GetUserStoreForApplication(); }
        }

        public static bool FileExists(string folder, string fileName)
        {
            // Paths are relative to the application's store root and joined with "/".
            return Store.FileExists(folder + "/" + fileName);
        }

        public static Stream OpenFile(string folder, string fileName, FileMode mode, FileAccess access)
        {
            return Store.OpenFile(folder + "/" + fileName, mode, access);
        }

        public static bool DirectoryExists(string folder)
        {
            return Store.DirectoryExists(folder);
        }

        public static void CreateDirectory(string folder)
        {
            Store.CreateDirectory(folder);
        }

        /// <summary>
        /// Delete the files of the folder once it holds more than maxFileCount of them
        /// </summary>
        public static void CleanDirectory(string folder, int maxFileCount)
        {
            try
            {
                IsolatedStorageFile store = Store;
                if (!store.DirectoryExists(folder))
                {
                    return;
                }

                string[] files = store.GetFileNames(folder + "/*");
                // All files are deleted, not just the excess. With maxFileCount 10, eleven files
                // leave zero. A failed delete stops the rest and is only logged.
                if (files.Length > maxFileCount)
                {
                    foreach (string file in files)
                    {
                        store.DeleteFile(folder + "/" + file);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        #endregion Isolated storage
    }
}
