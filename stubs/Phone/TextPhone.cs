// Stands in for the phone itself: its screen, shown as text, and its user's gestures, typed.
// Gestures: tap LABEL (button, hyperlink, app-bar button, menu item), select N (list item), hold N
// (the Nth picture's context menu), doubletap Y, back, tile N (start from Start's Nth tile; 0 is the
// app's own), show. After each it prints the screen once the UI thread and the network have gone quiet.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ImageTools.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Stubs
{
    public class TextPhone
    {
        public const string Gestures = "tap LABEL, select N, hold N, doubletap Y, back, tile N, show";

        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(200);
        private static readonly TimeSpan Stuck = TimeSpan.FromSeconds(2);
        private static int requestsMade;
        private static int requestsAnswered;
        private static int answersHandedOn;

        private readonly Func<PhoneApplicationFrame> startApp;
        private readonly List<string> notes = new List<string>();
        private ContextMenu openMenu;

        static TextPhone()
        {
            // The phone watches its network: each http request from its making, through its answer,
            // until the app hands the answer on to the UI thread.
            WebRequest.RegisterPrefix("http://", new RequestWatch());
            ActivitySource.AddActivityListener(new ActivityListener()
            {
                ShouldListenTo = source => source.Name == "System.Net.Http",
                Sample = (ref ActivityCreationOptions<ActivityContext> options) => ActivitySamplingResult.AllData,
                ActivityStopped = activity => Answered()
            });
        }

        /// <param name="startApp">Creates the app and returns its frame, as the phone does at each start.</param>
        public TextPhone(Func<PhoneApplicationFrame> startApp)
        {
            this.startApp = startApp;
            Shown = new List<string>();
            MessageBoxAnswer = MessageBoxResult.OK;
            Current = this;
        }

        public static TextPhone Current { get; private set; }

        public PhoneApplicationFrame Frame { get; private set; }

        /// <summary>All that the phone showed beside the page: message boxes, email, browser, Start.</summary>
        public List<string> Shown { get; private set; }

        /// <summary>What message boxes with OK and Cancel are answered.</summary>
        public MessageBoxResult MessageBoxAnswer { get; set; }

        /// <summary>Starts the app afresh: creates it, raises Launching and navigates to the page.</summary>
        public void Launch(Uri page)
        {
            OnUiThread(() =>
            {
                openMenu = null;
                Frame = startApp();
                ShellTile.AddPrimary(page);
                PhoneApplicationService.Current?.OnLaunching();
                return Frame.Navigate(page);
            });
        }

        public string Do(string gesture)
        {
            string[] words = gesture.Trim().Split(new[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                if (words[0] == "tile")
                {
                    Launch(ShellTile.ActiveTiles.ElementAt(int.Parse(argument)).NavigationUri);
                }
                else if (words[0] != "show" && words[0] != "")
                {
                    OnUiThread(() => Gesture(words[0], argument));
                }
            }
            catch (Exception e)
            {
                Say("cannot " + gesture + ": " + (e.InnerException ?? e).Message);
            }
            return Screen();
        }

        /// <summary>The screen, once the UI thread and the network have gone quiet.</summary>
        public string Screen()
        {
            WaitIdle();
            return OnUiThread(Render);
        }

        /// <summary>Waits until the UI thread has been idle for a while and each request's answer has been
        /// handed on to it (a request that shows no progress for two seconds no longer counts).</summary>
        public void WaitIdle()
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            DateTime quietSince = DateTime.UtcNow;
            DateTime changedAt = DateTime.UtcNow;
            Tuple<int, int, int> lastState = null;
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
                Tuple<int, int, int> state = Tuple.Create(requestsMade, requestsAnswered, answersHandedOn);
                bool uiIdle = Deployment.Current.Dispatcher.IsIdle;
                if (!state.Equals(lastState))
                {
                    lastState = state;
                    changedAt = DateTime.UtcNow;
                }
                // Unlike on the phone, a request that shows no progress for two seconds stops
                // holding the screen back, and 30 seconds end the wait whatever the state.
                bool waiting = state.Item3 < state.Item1 && DateTime.UtcNow - changedAt < Stuck;
                if (!uiIdle || waiting)
                {
                    quietSince = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - quietSince > Quiet)
                {
                    return;
                }
            }
        }

        /// <summary>A request was answered. A redirect's legs are answers to one request: the answers never
        /// outnumber the requests made.</summary>
        private static void Answered()
        {
            // Answers are capped at the requests made: with 2 made and 3 stopped activities, the
            // count stays 2.
            int answered = Volatile.Read(ref requestsAnswered);
            while (answered < Volatile.Read(ref requestsMade)
                && Interlocked.CompareExchange(ref requestsAnswered, answered + 1, answered) != answered)
            {
                answered = Volatile.Read(ref requestsAnswered);
            }
        }

        /// <summary>The UI thread was handed work: the answers so far have come through.</summary>
        internal static void HandedOn()
        {
            Volatile.Write(ref answersHandedOn, Volatile.Read(ref requestsAnswered));
        }

        internal static void Say(string text)
        {
            TextPhone phone = Current;
            if (phone != null)
            {
                lock (phone.notes)
                {
                    phone.notes.Add(text);
                    phone.Shown.Add(text);
                }
            }
        }

        internal static void ReportUnhandled(Exception e)
        {
            Application.Current?.OnUnhandledException(e);
            Say("unhandled exception: " + e);
        }

        /// <summary>The user comes back from Start to the page.</summary>
        internal void Return()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => Frame.Show((PhoneApplicationPage)Frame.Content));
        }

        /// <summary>The lines of text that the element shows.</summary>
        internal static List<string> Lines(object element)
        {
            List<string> lines = new List<string>();
            AddLines(element, lines);
            return lines;
        }

        private static T OnUiThread<T>(Func<T> action)
        {
            return Deployment.Current.Dispatcher.Invoke(action);
        }

        private sealed class RequestWatch : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                Interlocked.Increment(ref requestsMade);
                return WebRequest.CreateHttp(uri);
            }
        }

        private bool Gesture(string verb, string argument)
        {
            ContextMenu menu = openMenu;
            openMenu = null;
            PhoneApplicationPage page = (PhoneApplicationPage)Frame.Content;
            switch (verb)
            {
                case "tap":
                    Tap(menu, page, argument);
                    break;
                case "select":
                    // Only the page's first visible list box can be selected, and N counts from 1.
                    Find<ListBox>(page).First().SelectedIndex = int.Parse(argument) - 1;
                    break;
                case "hold":
                    FrameworkElement picture = Find<FrameworkElement>(page).Where(e => e is Image || e is AnimatedImage).ElementAt(int.Parse(argument) - 1);
                    openMenu = Microsoft.Phone.Controls.ContextMenuService.GetContextMenu(picture) ?? throw new InvalidOperationException("the picture has no menu");
                    break;
                case "doubletap":
                    // X is always 240 here, where the phone reports where the finger lands.
                    Find<UIElement>(page).First(e => e.HandlesDoubleTap).OnDoubleTap(new GestureEventArgs() { Position = new Point(240, double.Parse(argument)) });
                    break;
                case "back":
                    if (!Frame.CanGoBack)
                    {
                        throw new InvalidOperationException("the app has no page to go back to");
                    }
                    Frame.GoBack();
                    break;
                default:
                    throw new InvalidOperationException("gestures are " + Gestures);
            }
            return true;
        }

        private static void Tap(ContextMenu menu, PhoneApplicationPage page, string label)
        {
            // An open menu's items are matched before the page's buttons and the app bar.
            MenuItem item = Match(menu == null ? null : menu.Items.OfType<MenuItem>(), i => i.Header as string, label);
            ButtonBase button = Match(Find<ButtonBase>(page), b => b.Content as string, label);
            ApplicationBarIconButton barButton = Match(page.ApplicationBar?.Buttons.OfType<ApplicationBarIconButton>(), b => b.Text, label);
            if (item != null && !item.IsEnabled)
            {
                Say(item.Header + " is disabled");
            }
            else if (item != null)
            {
                item.OnClick();
            }
            else if (button != null)
            {
                button.OnClick();
            }
            else if (barButton != null)
            {
                barButton.OnClick();
            }
            else
            {
                throw new InvalidOperationException("nothing on the screen reads " + label);
            }
        }

        /// <summary>The first whose label is the text, else the first whose label begins with it.</summary>
        private static T Match<T>(IEnumerable<T> candidates, Func<T, string> label, string text) where T : class
        {
            List<T> list = candidates == null ? new List<T>() : candidates.ToList();
            return list.FirstOrDefault(c => label(c) == text) ?? list.FirstOrDefault(c => label(c) != null && label(c).StartsWith(text));
        }

        /// <summary>The visible elements of the type, in the order of the screen.</summary>
        private static IEnumerable<T> Find<T>(object element)
        {
            if (element is UIElement && ((UIElement)element).Visibility == Visibility.Collapsed)
            {
                yield break;
            }
            if (element is T)
            {
                yield return (T)element;
            }
            if (element is FrameworkElement)
            {
                foreach (T found in ((FrameworkElement)element).LogicalChildren.ToList().SelectMany(Find<T>))
                {
                    yield return found;
                }
            }
        }

        private string Render()
        {
            PhoneApplicationPage page = Frame?.Content as PhoneApplicationPage;
            List<string> lines = new List<string>() { "==== " + (page == null ? "(no page)" : System.Net.WebUtility.UrlDecode(page.Uri.OriginalString)) };
            AddLines(page, lines);
            if (page != null && page.ApplicationBar != null)
            {
                lines.Add("app bar: " + string.Join(" ", page.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>().Select(b => "[" + b.Text + "]")));
            }
            if (openMenu != null)
            {
                lines.Add("menu: " + string.Join(" ", openMenu.Items.OfType<MenuItem>().Select(i => "[" + i.Header + "]" + (i.IsEnabled ? "" : " (disabled)"))));
            }
            lock (notes)
            {
                lines.AddRange(notes.Select(note => "phone: " + note));
                notes.Clear();
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static void AddLines(object element, List<string> lines)
        {
            if (element is UIElement && ((UIElement)element).Visibility == Visibility.Collapsed)
            {
                return;
            }
            if (element is TextBlock)
            {
                lines.AddRange((((TextBlock)element).Text ?? "").Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
            }
            else if (element is ButtonBase)
            {
                lines.Add("[" + ((ButtonBase)element).Content + "]");
            }
            else if (element is Image)
            {
                lines.Add(string.Format("<picture {0:0}x{1:0}>", ((Image)element).Width, ((Image)element).Height));
            }
            else if (element is AnimatedImage)
            {
                AnimatedImage animation = (AnimatedImage)element;
                lines.Add(string.Format("<animated picture {0:0}x{1:0}, {2} frames>", animation.Width, animation.Height, animation.Source.FrameCount));
            }
            else if (element is ProgressBar)
            {
                lines.Add("(loading...)");
            }
            else if (element is WebBrowser)
            {
                lines.Add("(web page " + ((WebBrowser)element).Source + ")");
            }
            else if (element is ListBox)
            {
                List<object> items = ((ListBox)element).LogicalChildren.ToList();
                lines.AddRange(items.Select((item, i) => (i + 1) + ". " + string.Join(" ", Lines(item))));
            }
            else if (element is ScrollViewer)
            {
                ScrollViewer viewer = (ScrollViewer)element;
                AddLines(viewer.Content, lines);
                lines.Add(string.Format("(scrolled to {0:0} of {1:0})", viewer.VerticalOffset, viewer.ScrollableHeight));
            }
            else if (element is FrameworkElement)
            {
                foreach (object child in ((FrameworkElement)element).LogicalChildren)
                {
                    AddLines(child, lines);
                }
            }
        }
    }
}
