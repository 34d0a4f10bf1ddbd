// Stands in for Silverlight for Windows Phone 7.1 (System.Windows): dependency properties, the element
// tree with its inherited DataContext and bindings, and the small value types that CNews uses.
// There is no layout and no drawing: TextPhone shows the element tree as text.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace System.Windows.Markup
{
    /// <summary>Names the property that a XAML element's child elements go into.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }
    }

    public class PropertyMetadata
    {
        /// <summary>
        /// With no default given, GetValue yields null even for a value-type property, where
        /// Silverlight gives the type's default value.
        /// </summary>
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
            : this(null, propertyChangedCallback)
        {
        }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            Callback = propertyChangedCallback;
        }

        internal object DefaultValue { get; private set; }

        internal PropertyChangedCallback Callback { get; private set; }
    }

    public class DependencyProperty
    {
        private DependencyProperty(PropertyMetadata metadata)
        {
            Metadata = metadata;
        }

        internal PropertyMetadata Metadata { get; private set; }

        /// <summary>
        /// name, propertyType and ownerType are ignored and only the metadata is kept, so SetValue
        /// takes a value of any type, where Silverlight throws for one that does not fit
        /// propertyType.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(typeMetadata);
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            // Only the locally set value or the metadata default comes back; there is no style,
            // template or animation layer as in Silverlight.
            return values.TryGetValue(dp, out value) ? value : dp.Metadata?.DefaultValue;
        }

        /// <summary>Stores the value; the property's callback runs only when the value changes.</summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object oldValue = GetValue(dp);
            values[dp] = value;
            if (!Equals(oldValue, value) && dp.Metadata?.Callback != null)
            {
                dp.Metadata.Callback(this, new DependencyPropertyChangedEventArgs(oldValue, value));
            }
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum TextWrapping
    {
        NoWrap,
        Wrap
    }

    public enum LineStackingStrategy
    {
        MaxHeight,
        BlockLineHeight
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
            : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }

    public struct FontWeight : IEquatable<FontWeight>
    {
        internal FontWeight(int weight)
        {
            Weight = weight;
        }

        internal int Weight { get; private set; }

        public static bool operator ==(FontWeight left, FontWeight right)
        {
            return left.Weight == right.Weight;
        }

        public static bool operator !=(FontWeight left, FontWeight right)
        {
            return left.Weight != right.Weight;
        }

        public bool Equals(FontWeight other)
        {
            return Weight == other.Weight;
        }

        public override bool Equals(object obj)
        {
            return obj is FontWeight && Equals((FontWeight)obj);
        }

        public override int GetHashCode()
        {
            return Weight;
        }
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight(400); } }

        public static FontWeight Bold { get { return new FontWeight(700); } }

        public static FontWeight Black { get { return new FontWeight(900); } }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    [Markup.ContentProperty("Setters")]
    public class Style
    {
        public Style()
        {
            Setters = new List<Setter>();
        }

        public List<Setter> Setters { get; private set; }
    }

    public class Setter
    {
        public string Property { get; set; }

        public object Value { get; set; }
    }

    /// <summary>Keeps its XAML and builds the elements anew for each use.</summary>
    public abstract class FrameworkTemplate
    {
        internal Xml.Linq.XElement Content { get; set; }
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent()
        {
            return (DependencyObject)XamlLoader.LoadTemplate(Content);
        }
    }

    /// <summary>A collection of children that become the owner's logical children.</summary>
    public class PresentationFrameworkCollection<T> : Collection<T>
    {
        private readonly FrameworkElement owner;

        internal PresentationFrameworkCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            // An element that already has a parent is simply moved to this owner, whereas
            // Silverlight throws when an element that is already another element's child is added.
            base.InsertItem(index, item);
            owner.OnChildAdded(index, item);
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            owner.OnChildRemoved(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            while (Count > 0)
            {
                RemoveItem(Count - 1);
            }
        }
    }

    public class UIElement : DependencyObject
    {
        public UIElement()
        {
            Opacity = 1.0;
        }

        public Visibility Visibility { get; set; }

        public double Opacity { get; set; }

        public event EventHandler<GestureEventArgs> Tap;

        public event EventHandler<GestureEventArgs> DoubleTap;

        internal bool HandlesDoubleTap
        {
            get { return DoubleTap != null; }
        }

        internal void OnDoubleTap(GestureEventArgs e)
        {
            DoubleTap(this, e);
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private DependencyObject parent;
        private List<BindingExpression> bindings;

        public FrameworkElement()
        {
            Width = double.NaN;
            Height = double.NaN;
            Resources = new ResourceDictionary();
        }

        public string Name { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>The stand-in does no layout.</summary>
        public double ActualHeight
        {
            get { return 0; }
        }

        public Thickness Margin { get; set; }

        public object Tag { get; set; }

        public Style Style { get; set; }

        public ResourceDictionary Resources { get; set; }

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        public DependencyObject Parent
        {
            get { return parent; }
            // Set internally as children come and go; Silverlight's Parent is read-only.
            internal set
            {
                parent = value;
                RefreshBindings();
            }
        }

        /// <summary>Its own DataContext, else its parent's.</summary>
        public object DataContext
        {
            get { return dataContext ?? (parent as FrameworkElement)?.DataContext; }
            set
            {
                // Null here means the parent's DataContext is inherited again, whereas in
                // Silverlight an explicitly set null is a local value that stops inheritance.
                dataContext = value;
                RefreshBindings();
            }
        }

        /// <summary>The names of the XAML that built this element and of the XAML around it.</summary>
        internal Dictionary<string, object> NameScope { get; set; }

        internal virtual IEnumerable<object> LogicalChildren
        {
            get { return Enumerable.Empty<object>(); }
        }

        public object FindName(string name)
        {
            object found;
            for (FrameworkElement e = this; e != null; e = e.parent as FrameworkElement)
            {
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }

        internal virtual void OnChildAdded(int index, object child)
        {
            FrameworkElement element = child as FrameworkElement;
            if (element != null)
            {
                element.Parent = this;
            }
        }

        internal virtual void OnChildRemoved(int index, object child)
        {
            FrameworkElement element = child as FrameworkElement;
            if (element != null && element.parent == this)
            {
                element.Parent = null;
            }
        }

        /// <summary>For a single child: the old one leaves, the new one comes.</summary>
        internal void ReplaceChild(object oldChild, object newChild)
        {
            if (oldChild != null)
            {
                OnChildRemoved(0, oldChild);
            }
            if (newChild != null)
            {
                OnChildAdded(0, newChild);
            }
        }

        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }

        internal void AddBinding(BindingExpression binding)
        {
            (bindings ?? (bindings = new List<BindingExpression>())).Add(binding);
            binding.Refresh();
        }

        /// <summary>Re-reads the bindings here and below, where the DataContext is inherited.</summary>
        internal void RefreshBindings()
        {
            if (bindings != null)
            {
                foreach (BindingExpression binding in bindings)
                {
                    binding.Refresh();
                }
            }
            foreach (object child in LogicalChildren)
            {
                FrameworkElement element = child as FrameworkElement;
                if (element != null && element.dataContext == null)
                {
                    element.RefreshBindings();
                }
            }
        }
    }
}
