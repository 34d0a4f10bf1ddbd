// Stands in for Silverlight's Application, Deployment and its one UI thread, MessageBox, gestures and
// navigation types. The phone (TextPhone) runs navigation, gestures and the app's BeginInvoke calls on
// that thread.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Stubs;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        /// <summary>
        /// The handled flag is dropped and these args have no Handled property, unlike
        /// Silverlight's, where a handler sets Handled to keep the app running.
        /// </summary>
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
        }

        public Exception ExceptionObject { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Host = new SilverlightHost();
            ApplicationLifetimeObjects = new List<object>();
            // A fixed dark theme with a blue accent, whereas on the phone these brushes follow the
            // user's theme and accent settings.
            Resources = new ResourceDictionary()
            {
                // The phone's theme, as far as CNews reads it
                { "PhoneForegroundBrush", new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)) },
                { "PhoneBackgroundBrush", new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)) },
                { "PhoneAccentBrush", new SolidColorBrush(Color.FromArgb(255, 27, 161, 226)) },
                { "PhoneFontSizeNormal", 20.0 },
                { "PhoneFontSizeMedium", 22.667 },
                { "PhoneTextNormalStyle", new Style() },
                { "PhoneTextTitle1Style", new Style() }
            };
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }

        public IList ApplicationLifetimeObjects { get; private set; }

        public UIElement RootVisual { get; set; }

        public SilverlightHost Host { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }

        internal void OnUnhandledException(Exception e)
        {
            UnhandledException?.Invoke(this, new ApplicationUnhandledExceptionEventArgs(e, false));
        }
    }

    public class Deployment
    {
        private static readonly Deployment current = new Deployment();

        private Deployment()
        {
            Dispatcher = new Dispatcher();
        }

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher { get; private set; }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    /// <summary>The phone prints the message; it answers OK unless TextPhone.MessageBoxAnswer says otherwise.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            MessageBoxResult answer = button == MessageBoxButton.OK || TextPhone.Current == null
                ? MessageBoxResult.OK : TextPhone.Current.MessageBoxAnswer;
            TextPhone.Say(string.Format("message box \"{0}\": {1} {2} -> {3}", caption, messageBoxText,
                button == MessageBoxButton.OK ? "[OK]" : "[OK] [Cancel]", answer));
            return answer;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost()
        {
            Settings = new Settings();
        }

        public Settings Settings { get; private set; }
    }

    public class Settings
    {
        /// <summary>
        /// Only stored: nothing draws a frame-rate counter here, unlike Silverlight, which shows
        /// one over the app when this is true.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>The one UI thread: runs what is queued, in order.</summary>
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private int pending;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        internal bool IsIdle
        {
            get { return Volatile.Read(ref pending) == 0; }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        /// <summary>
        /// Takes an Action and returns nothing, whereas Silverlight's BeginInvoke returns a
        /// DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            TextPhone.HandedOn();
            Interlocked.Increment(ref pending);
            queue.Add(a);
        }

        /// <summary>Runs the function on the UI thread and waits for it.</summary>
        internal T Invoke<T>(Func<T> function)
        {
            if (CheckAccess())
            {
                return function();
            }
            T result = default(T);
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                throw new InvalidOperationException(error.Message, error);
            }
            return result;
        }

        private void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    TextPhone.ReportUnhandled(e);
                }
                Interlocked.Decrement(ref pending);
            }
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        internal Point Position { get; set; }

        /// <summary>
        /// relativeTo is ignored and the stored point comes back as is, whereas the phone gives the
        /// position relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return Position;
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; private set; }

        public Uri Uri { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; private set; }

        public Exception Exception { get; private set; }
    }

    /// <summary>The query of the page's uri, as it stands there.</summary>
    public sealed class NavigationContext
    {
        internal NavigationContext(Uri uri)
        {
            string[] parts = uri.OriginalString.Split(new[] { '?' }, 2);
            QueryString = parts.Length < 2 ? new Dictionary<string, string>() : parts[1].Split('&')
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }
    }
}
