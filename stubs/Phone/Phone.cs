// Stands in for Microsoft.Phone (pages, frame, app bar, Start tiles, tasks, device properties), the
// Silverlight toolkit's ContextMenu and XNA's MediaLibrary. What the device would open (email, browser,
// Start) is printed by TextPhone; saved pictures go to the folder $PHONE_PICTURES, else ~/Pictures/CNews.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using Stubs;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        public ApplicationBar ApplicationBar { get; set; }

        internal Uri Uri { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }
    }

    /// <summary>Shows one page at a time; navigation runs on the UI thread after the caller returns.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();

        public event EventHandler<NavigationEventArgs> Navigated;

        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        public bool Navigate(Uri source)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                PhoneApplicationPage page;
                try
                {
                    page = (PhoneApplicationPage)XamlLoader.CreatePage(source);
                }
                catch (Exception e)
                {
                    NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(source, e));
                    TextPhone.Say("navigation to " + source + " failed: " + (e.InnerException ?? e).Message);
                    return;
                }
                if (Content is PhoneApplicationPage)
                {
                    backStack.Push((PhoneApplicationPage)Content);
                }
                page.Uri = source;
                page.NavigationService = new NavigationService(this);
                page.NavigationContext = new NavigationContext(source);
                Show(page);
            });
            return true;
        }

        public void GoBack()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => Show(backStack.Pop()));
        }

        /// <summary>Shows the page and tells it so: OnNavigatedTo, Navigated, Loaded.</summary>
        internal void Show(PhoneApplicationPage page)
        {
            Content = page;
            NavigationEventArgs e = new NavigationEventArgs(page, page.Uri);
            page.OnNavigatedTo(e);
            Navigated?.Invoke(this, e);
            page.RaiseLoaded();
        }
    }

    public class WebBrowser : Control
    {
        public Uri Source { get; private set; }

        public void Navigate(Uri uri)
        {
            // Only records the uri and prints it, where the phone's control would load and render
            // the page.
            Source = uri;
            TextPhone.Say("web browser control opens " + uri);
        }
    }

    public class MenuItem : Control
    {
        public object Header { get; set; }

        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class ContextMenu : ItemsControl
    {
        public DependencyObject Owner { get; internal set; }
    }

    public static class ContextMenuService
    {
        private static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.Register("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), null);

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return (ContextMenu)element.GetValue(ContextMenuProperty);
        }

        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.SetValue(ContextMenuProperty, value);
            value.Owner = element;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        /// <summary>
        /// This is a plain stored value in this stub; on the phone, Disabled keeps the screen from
        /// locking while the user is idle.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ClosingEventArgs> Closing;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void OnLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar
    {
        public ApplicationBar()
        {
            Buttons = new List<object>();
        }

        public IList Buttons { get; private set; }
    }

    public class ApplicationBarIconButton
    {
        public string Text { get; set; }

        public Uri IconUri { get; set; }

        public event EventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class StandardTileData
    {
        public string Title { get; set; }

        public string BackTitle { get; set; }

        public string BackContent { get; set; }

        public Uri BackgroundImage { get; set; }
    }

    /// <summary>The Start screen's tiles, kept in memory: the app's primary tile first.</summary>
    public class ShellTile
    {
        private static readonly List<ShellTile> tiles = new List<ShellTile>();

        private ShellTile(Uri navigationUri)
        {
            NavigationUri = navigationUri;
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get
            {
                lock (tiles)
                {
                    return tiles.ToArray();
                }
            }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>Pins the tile; the phone shows Start, and Back returns to the page.</summary>
        public static void Create(Uri navigationUri, StandardTileData initialData)
        {
            lock (tiles)
            {
                // Adds the tile even when one with the same uri already exists, where the phone
                // throws InvalidOperationException. Only the uri is kept, and BackgroundImage goes
                // unused.
                tiles.Add(new ShellTile(navigationUri));
            }
            TextPhone.Say(string.Format("Start shows the new tile {0} ({1} / {2}) for {3}; back to the app",
                initialData.Title, initialData.BackTitle, initialData.BackContent, navigationUri));
            TextPhone.Current?.Return();
        }

        public void Delete()
        {
            lock (tiles)
            {
                tiles.Remove(this);
            }
            TextPhone.Say("Start no longer shows the tile for " + NavigationUri);
        }

        internal static void AddPrimary(Uri startPage)
        {
            lock (tiles)
            {
                if (tiles.Count == 0)
                {
                    tiles.Add(new ShellTile(startPage));
                }
            }
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            // Prints the fields instead of opening the phone's email composer.
            TextPhone.Say(string.Format("email composer: to {0}, subject \"{1}\", body \"{2}\"", To, Subject, Body));
        }
    }

    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show()
        {
            TextPhone.Say("web browser task opens " + URL);
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        /// <summary>"ApplicationCurrentMemoryUsage" is the managed memory in use (live after a collection) and the
        /// pixels of the pictures that the app still holds, in bytes.</summary>
        public static object GetValue(string propertyName)
        {
            if (propertyName != "ApplicationCurrentMemoryUsage")
            {
                throw new ArgumentOutOfRangeException(propertyName);
            }
            // Forces a full garbage collection before measuring, which reading the phone's
            // property does not do.
            return GC.GetTotalMemory(true) + System.Windows.Media.Imaging.BitmapSource.HeldPixelBytes();
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public class MediaLibrary
    {
        internal static string PicturesFolder
        {
            get
            {
                return Environment.GetEnvironmentVariable("PHONE_PICTURES")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "CNews");
            }
        }

        /// <summary>Writes the picture as name.jpg, or name (2).jpg and so on when that is taken.</summary>
        public void SavePicture(string name, Stream source)
        {
            Directory.CreateDirectory(PicturesFolder);
            // The bytes are written as given, with no check that they form a JPEG. Nothing is
            // returned, where the phone's library gives back the saved Picture.
            string file = Path.Combine(PicturesFolder, name + ".jpg");
            for (int i = 2; File.Exists(file); i++)
            {
                file = Path.Combine(PicturesFolder, name + " (" + i + ").jpg");
            }
            using (FileStream target = File.Create(file))
            {
                source.CopyTo(target);
            }
            TextPhone.Say("saved picture " + file);
        }
    }
}
