// Stands in for Silverlight's XAML reader (Application.LoadComponent, DataTemplate.LoadContent, the
// frame's page lookup): builds the stand-in elements from the XAML that the app embeds by path (see
// stubs/Xaml.targets). Attributes that the stand-in has no property for (layout, attached, d:, mc:)
// are skipped, as are property elements without a property.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
    internal class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces = { "System.Windows.Controls", "System.Windows", "System.Windows.Media" };

        private readonly object root;
        private readonly Stack<object> building = new Stack<object>();
        private readonly Dictionary<string, object> names = new Dictionary<string, object>();

        private XamlLoader(object root)
        {
            this.root = root;
        }

        /// <summary>Applies "/Assembly;component/Path.xaml" to the component that its x:Class names.</summary>
        internal static void LoadComponent(object component, Uri resourceLocator)
        {
            string uri = resourceLocator.OriginalString;
            XamlLoader loader = new XamlLoader(component);
            loader.Apply(component, Read(component.GetType().Assembly, uri.Substring(uri.IndexOf(";component/") + 11)));
            if (component is FrameworkElement)
            {
                ((FrameworkElement)component).NameScope = loader.names;
            }
        }

        /// <summary>Creates the page that the XAML at the uri's path names in its x:Class.</summary>
        internal static object CreatePage(Uri uri)
        {
            Assembly app = Application.Current.GetType().Assembly;
            XElement page = Read(app, uri.OriginalString.Split('?')[0].TrimStart('/'));
            return Activator.CreateInstance(app.GetType((string)page.Attribute(X + "Class"), true));
        }

        internal static object LoadTemplate(XElement content)
        {
            return new XamlLoader(null).Create(content);
        }

        private static XElement Read(Assembly assembly, string path)
        {
            using (Stream xaml = assembly.GetManifestResourceStream(path))
            {
                if (xaml == null)
                {
                    throw new InvalidOperationException("The app has no XAML at /" + path);
                }
                return XDocument.Load(xaml).Root;
            }
        }

        private object Create(XElement element)
        {
            if (element.Name.LocalName == "StaticResource")
            {
                return FindResource((string)element.Attribute("ResourceKey"));
            }
            object created = Activator.CreateInstance(ResolveType(element.Name));
            if (created is FrameworkTemplate)
            {
                ((FrameworkTemplate)created).Content = element.Elements().FirstOrDefault();
            }
            else
            {
                Apply(created, element);
            }
            return created;
        }

        private void Apply(object target, XElement element)
        {
            Type type = target.GetType();
            building.Push(target);
            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name == X + "Name")
                {
                    names[attribute.Value] = target;
                    if (target is FrameworkElement)
                    {
                        ((FrameworkElement)target).Name = attribute.Value;
                    }
                }
                else if (attribute.Name.Namespace == XNamespace.None && !name.Contains("."))
                {
                    SetAttribute(target, type, name, attribute.Value);
                }
            }
            foreach (XElement child in element.Elements())
            {
                string name = child.Name.LocalName;
                if (name.Contains("."))
                {
                    PropertyInfo property = type.GetProperty(name.Substring(name.IndexOf('.') + 1));
                    foreach (XElement value in property == null ? Enumerable.Empty<XElement>() : child.Elements())
                    {
                        Add(target, property, value);
                    }
                }
                else
                {
                    ContentPropertyAttribute content = type.GetCustomAttribute<ContentPropertyAttribute>(true);
                    if (content == null)
                    {
                        throw new InvalidOperationException(type.Name + " takes no content");
                    }
                    Add(target, type.GetProperty(content.Name), child);
                }
            }
            building.Pop();
        }

        private void SetAttribute(object target, Type type, string name, string value)
        {
            EventInfo handler = type.GetEvent(name);
            if (handler != null)
            {
                MethodInfo method = root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, root, method));
                return;
            }
            PropertyInfo property = type.GetProperty(name);
            if (property == null || !property.CanWrite)
            {
                return;
            }
            if (value.StartsWith("{Binding"))
            {
                // Only the path is kept: anything after the first comma, such as Mode or
                // Converter, is dropped, so every binding here is one way.
                string path = value.Substring(8, value.Length - 9).Split(',')[0].Trim();
                path = path.StartsWith("Path=") ? path.Substring(5) : path;
                ((FrameworkElement)target).AddBinding(new BindingExpression((FrameworkElement)target, property, path.Split('.')));
            }
            else if (value.StartsWith("{StaticResource "))
            {
                property.SetValue(target, FindResource(value.Substring(16, value.Length - 17).Trim()));
            }
            else if (!value.StartsWith("{"))
            {
                property.SetValue(target, FromString(value, property.PropertyType));
            }
        }

        /// <summary>Puts the element's value into a dictionary by its x:Key, into a list, or into the property.</summary>
        private void Add(object target, PropertyInfo property, XElement element)
        {
            object value = Create(element);
            object current = property.GetValue(target);
            if (current is IDictionary)
            {
                ((IDictionary)current)[(string)element.Attribute(X + "Key")] = value;
            }
            else if (current is IList)
            {
                ((IList)current).Add(value);
            }
            else
            {
                property.SetValue(target, value);
            }
        }

        private object FindResource(string key)
        {
            foreach (FrameworkElement element in building.OfType<FrameworkElement>())
            {
                if (element.Resources.ContainsKey(key))
                {
                    return element.Resources[key];
                }
            }
            object value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            throw new InvalidOperationException("No resource has the key " + key);
        }

        private static Type ResolveType(XName name)
        {
            string[] clr = name.NamespaceName.Split(';');
            if (clr.Length > 1)
            {
                try
                {
                    Assembly.Load(clr[1].Substring("assembly=".Length));
                }
                catch (IOException)
                {
                    // Microsoft.Phone and the toolkit are in the stand-in
                }
            }
            IEnumerable<string> candidates = name.NamespaceName == Presentation
                ? PresentationNamespaces.Select(ns => ns + "." + name.LocalName)
                : new[] { clr[0].Substring("clr-namespace:".Length) + "." + name.LocalName };
            foreach (string fullName in candidates)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(fullName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            throw new InvalidOperationException("No type for the XAML element " + name);
        }

        private static object FromString(string value, Type type)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, value);
            }
            if (type == typeof(Uri))
            {
                return new Uri(value, UriKind.RelativeOrAbsolute);
            }
            if (type == typeof(Color))
            {
                // Only hex is read, and six digits give alpha 0: #FF0000 parses to 0x00FF0000, a
                // transparent red, where Silverlight takes #RRGGBB as opaque. Named colors such as
                // Red throw FormatException.
                uint argb = Convert.ToUInt32(value.TrimStart('#'), 16);
                return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            if (type == typeof(Thickness))
            {
                double[] sides = value.Split(',').Select(side => double.Parse(side, CultureInfo.InvariantCulture)).ToArray();
                // Takes one or four comma-separated values. Two values, which Silverlight reads as
                // left-right and top-bottom, fail on sides[2] with IndexOutOfRangeException.
                return sides.Length == 1 ? new Thickness(sides[0]) : new Thickness(sides[0], sides[1], sides[2], sides[3]);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>{Binding Path}: one way from the inherited DataContext, following change notification along the path.</summary>
    internal class BindingExpression
    {
        private readonly FrameworkElement target;
        private readonly PropertyInfo property;
        private readonly string[] path;
        private readonly List<INotifyPropertyChanged> sources = new List<INotifyPropertyChanged>();

        internal BindingExpression(FrameworkElement target, PropertyInfo property, string[] path)
        {
            this.target = target;
            this.property = property;
            this.path = path;
        }

        internal void Refresh()
        {
            foreach (INotifyPropertyChanged source in sources)
            {
                source.PropertyChanged -= SourceChanged;
            }
            sources.Clear();
            object value = target.DataContext;
            foreach (string step in path)
            {
                if (value == null)
                {
                    // A null part leaves the target's last value in place, where Silverlight would
                    // give the property its fallback or default value.
                    return;
                }
                if (value is INotifyPropertyChanged)
                {
                    ((INotifyPropertyChanged)value).PropertyChanged += SourceChanged;
                    sources.Add((INotifyPropertyChanged)value);
                }
                // A step that names no property throws NullReferenceException here, where
                // Silverlight only reports a binding error and goes on.
                value = value.GetType().GetProperty(step).GetValue(value);
            }
            if (value != null || !property.PropertyType.IsValueType)
            {
                property.SetValue(target, value);
            }
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            Refresh();
        }
    }
}
