// Stands in for Silverlight's System.Windows.Controls: the controls that CNews's XAML and code create,
// with the members that they use. Buttons are clicked and lists selected by TextPhone's gestures.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public class ControlTemplate : FrameworkTemplate
    {
    }

    public class Control : FrameworkElement
    {
        public Control()
        {
            FontSize = 20;
            FontWeight = FontWeights.Normal;
            IsEnabled = true;
        }

        public double FontSize { get; set; }

        public FontWeight FontWeight { get; set; }

        public Brush Foreground { get; set; }

        public Brush Background { get; set; }

        public HorizontalAlignment HorizontalContentAlignment { get; set; }

        public bool IsEnabled { get; set; }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                ReplaceChild(content, value);
                content = value;
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return content == null ? Enumerable.Empty<object>() : new[] { content }; }
        }
    }

    public class UserControl : ContentControl
    {
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new PresentationFrameworkCollection<UIElement>(this);
        }

        public PresentationFrameworkCollection<UIElement> Children { get; private set; }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return Children; }
        }
    }

    public class StackPanel : Panel
    {
    }

    public class Grid : Panel
    {
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement child;

        public UIElement Child
        {
            get { return child; }
            set
            {
                ReplaceChild(child, value);
                child = value;
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return child == null ? Enumerable.Empty<object>() : new object[] { child }; }
        }
    }

    public class TextBlock : FrameworkElement
    {
        public TextBlock()
        {
            FontWeight = FontWeights.Normal;
        }

        public string Text { get; set; }

        public double FontSize { get; set; }

        public FontWeight FontWeight { get; set; }

        public TextWrapping TextWrapping { get; set; }

        public LineStackingStrategy LineStackingStrategy { get; set; }

        public double LineHeight { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        public Stretch Stretch { get; set; }
    }

    /// <summary>Shows its items, or for data items the ItemTemplate's elements with the item as DataContext.</summary>
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private readonly List<FrameworkElement> containers = new List<FrameworkElement>();
        private IEnumerable itemsSource;

        public ItemsControl()
        {
            Items = new PresentationFrameworkCollection<object>(this);
        }

        public PresentationFrameworkCollection<object> Items { get; private set; }

        public DataTemplate ItemTemplate { get; set; }

        /// <summary>
        /// Setting it refills Items, which stay writable, whereas Silverlight throws when Items is
        /// changed while ItemsSource is set, or when ItemsSource is set while Items is not empty.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged -= ItemsSourceChanged;
                }
                itemsSource = value;
                if (value is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)value).CollectionChanged += ItemsSourceChanged;
                }
                ItemsSourceChanged(value, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return containers; }
        }

        private void ItemsSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                Items.Insert(e.NewStartingIndex, e.NewItems[0]);
                return;
            }
            Items.Clear();
            foreach (object item in itemsSource ?? Enumerable.Empty<object>())
            {
                Items.Add(item);
            }
        }

        internal override void OnChildAdded(int index, object child)
        {
            FrameworkElement container = child as FrameworkElement;
            if (container == null)
            {
                // The container is the template's root, or a TextBlock of the item's ToString when
                // there is no template; Silverlight's ListBox would wrap each item in a
                // ListBoxItem.
                container = (FrameworkElement)ItemTemplate?.LoadContent() ?? new TextBlock() { Text = child.ToString() };
                container.DataContext = child;
            }
            containers.Insert(index, container);
            base.OnChildAdded(index, container);
        }

        internal override void OnChildRemoved(int index, object child)
        {
            FrameworkElement container = containers[index];
            containers.RemoveAt(index);
            base.OnChildRemoved(index, container);
        }
    }

    public class ListBox : ItemsControl
    {
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value != selectedIndex)
                {
                    selectedIndex = value;
                    // These args carry no AddedItems or RemovedItems, unlike Silverlight's
                    // SelectionChangedEventArgs.
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
                }
            }
        }
    }

    /// <summary>Its extent is the content's lines on the text screen, each one line high; the viewport is 600 high.</summary>
    public class ScrollViewer : ContentControl
    {
        internal const double LineHeight = 39;
        internal const double ViewportHeight = 600;

        public double VerticalOffset { get; private set; }

        public double ScrollableHeight
        {
            // Content that shows as 20 text lines gives 20 × 39 − 600 = 180; 15 lines or fewer
            // give 585 or less, so 0.
            get { return Math.Max(0, Stubs.TextPhone.Lines(Content).Count * LineHeight - ViewportHeight); }
        }

        public void ScrollToVerticalOffset(double offset)
        {
            // The offset is clamped to 0 through ScrollableHeight and set at once; with the 180
            // above, 500 gives 180 and −10 gives 0.
            VerticalOffset = Math.Max(0, Math.Min(offset, ScrollableHeight));
        }
    }
}
