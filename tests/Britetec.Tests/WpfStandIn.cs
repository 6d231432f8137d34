// Stands in for the WPF types that the catalogue and the server-file dialogs name in their fields and
// bases, which Mono lacks: PresentationCore's ImageSource and BitmapSource (ATBrand's logo; the
// Models tests' PresentationCoreStandIn.cs, built here too) and PresentationFramework's Window (the
// software selection dialogs, the workers' download box). A test class that reaches them calls
// WpfStandIn.Use() first.
using System;

namespace System.Windows
{
    public class Window : DependencyObject
    {
        public void Close()
        {
        }

        public Window Owner { get; set; }
        public string Title { get; set; }

        // The last window a test's code opened; it closes at once.
        public static Window LastShown { get; private set; }

        public bool? ShowDialog()
        {
            LastShown = this;
            return false;
        }
    }
}

namespace System.Windows.Controls
{
    // The controls the workers' dialogs (ATMessageBoxDownloadWindow, NoVRAvailableDialog,
    // UserChallengeDialog) hold in their fields.
    public partial class Control : FrameworkElement { }
    public class Border : DependencyObject { }
    public class Button : ContentControl { }
    public class Grid : DependencyObject { }
    public class ProgressBar : Primitives.RangeBase { }
    public class ScrollViewer : Control { }
    public partial class TextBlock : FrameworkElement { }
    public partial class TextBox : Control { }
    public class StackPanel : DependencyObject { }
}

namespace Britetec.Tests
{
    internal static class WpfStandIn
    {
        static WpfStandIn()
        {
            PresentationFrameworkStandIn.Use();
            Britetec.Models.Tests.PresentationCoreStandIn.Use();
        }

        internal static void Use()
        {
        }

        /// <summary>A WPF object of the program without its own constructor: only its DependencyObject base is made.</summary>
        internal static T Uninitialized<T>() where T : System.Windows.DependencyObject
        {
            var made = (T)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(T));
            typeof(System.Windows.DependencyObject).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(made, null);
            return made;
        }
    }
}


// The operation console: the elements, flow document and text ranges that OperationPanel
// writes its console with, so that its writers and its export run under Mono. The document holds
// blocks of inlines; a text range runs from a position in the last paragraph (or the document's end)
// to the end, and setting its text replaces what follows that position. Application loads a
// component by creating its named elements (the fields its XAML fills), without their attributes.
namespace System.Windows
{
    using System.Reflection;
    using System.Windows.Media;

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public struct Thickness
    {
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct FontWeight
    {
        internal int Weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal => new FontWeight { Weight = 400 };
        public static FontWeight Bold => new FontWeight { Weight = 700 };
        public static FontWeight ExtraBold => new FontWeight { Weight = 800 };
    }

    public struct FontStyle
    {
        internal bool Italic;
    }

    public static class FontStyles
    {
        public static FontStyle Normal => new FontStyle();
        public static FontStyle Italic => new FontStyle { Italic = true };
    }

    public class FrameworkPropertyMetadata : PropertyMetadata
    {
        public FrameworkPropertyMetadata(object defaultValue) : base(defaultValue) { }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ContentElement : DependencyObject
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class FrameworkContentElement : ContentElement { }

    public partial class UIElement : Visual
    {
        public bool Focusable { get; set; }
        public bool IsHitTestVisible { get; set; }

        protected virtual void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
        }
    }

    public class FrameworkElement : UIElement
    {
        protected static readonly DependencyProperty DefaultStyleKeyProperty = DependencyProperty.Register("DefaultStyleKey", typeof(object), typeof(FrameworkElement));

        public object DataContext { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public Thickness Margin { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public event RoutedEventHandler Loaded;

        // An element holds no resources of its own here: the application's are looked up.
        public object TryFindResource(object resourceKey) => Application.Current?.TryFindResource(resourceKey);
    }

    public partial class Application : System.Windows.Threading.DispatcherObject
    {
        // The running App, where a test sets one.
        public static Application Current { get; set; }

        protected virtual void OnExit(ExitEventArgs e)
        {
        }

        public object TryFindResource(object resourceKey) => null;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if ((field.FieldType.Assembly == typeof(Application).Assembly || field.FieldType == typeof(MaterialDesignThemes.Wpf.PackIcon)) && typeof(DependencyObject).IsAssignableFrom(field.FieldType)
                    && field.GetValue(component) == null && field.FieldType.GetConstructor(Type.EmptyTypes) != null)
                {
                    field.SetValue(component, Activator.CreateInstance(field.FieldType));
                }
            }
        }
    }
}

namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject { }
    public class MediaPlayer { }
    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public abstract class Brush { }
    public sealed partial class SolidColorBrush : Brush { }

    public static class Brushes
    {
        public static SolidColorBrush Black { get; } = new SolidColorBrush();
        public static SolidColorBrush Blue { get; } = new SolidColorBrush();
        public static SolidColorBrush Green { get; } = new SolidColorBrush();
        public static SolidColorBrush Orange { get; } = new SolidColorBrush();
        public static SolidColorBrush Red { get; } = new SolidColorBrush();
    }
}

namespace System.Windows.Navigation
{
    public class RequestNavigateEventArgs : RoutedEventArgs { }
    public delegate void RequestNavigateEventHandler(object sender, RequestNavigateEventArgs e);
}

namespace System.Windows.Controls
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Documents;
    using System.Windows.Media;

    public enum Orientation { Horizontal, Vertical }

    public partial class Control
    {
        public Brush Foreground { get; set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }
    public class UserControl : ContentControl { }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    public partial class TextBlock
    {
        public TextBlock() { }
        public TextBlock(Inline inline) => Inlines.Add(inline);
        public InlineCollection Inlines { get; } = new InlineCollection();
        public string Text { get; set; }
    }

    public class UIElementCollection : IEnumerable
    {
        private readonly List<UIElement> elements = new List<UIElement>();

        public int Add(UIElement element)
        {
            elements.Add(element);
            return elements.Count - 1;
        }

        public IEnumerator GetEnumerator() => elements.GetEnumerator();
    }

    public class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
    }

    public class WrapPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class RichTextBox : Primitives.TextBoxBase
    {
        // As in WPF, a new box holds a document of one empty paragraph.
        public FlowDocument Document { get; } = new FlowDocument(new Paragraph());
    }
}

namespace System.Windows.Controls.Primitives
{
    public class TextBoxBase : Control
    {
        // Nothing is drawn here: scrolling leaves the document as it is.
        public void ScrollToEnd() { }
    }
}

namespace System.Windows.Documents
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;

    public enum LogicalDirection { Backward, Forward }

    public abstract class TextElement : FrameworkContentElement
    {
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(TextElement));
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register("FontWeight", typeof(FontWeight), typeof(TextElement));
        public static readonly DependencyProperty FontStyleProperty = DependencyProperty.Register("FontStyle", typeof(FontStyle), typeof(TextElement));

        public Brush Foreground { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }

        // The element's text (a line break gives "\r\n").
        internal abstract string PlainText { get; }

        public TextPointer ElementStart => new TextPointer((Paragraph)this, 0);
        public TextPointer ElementEnd => new TextPointer((Paragraph)this, PlainText.Length);
    }

    public abstract class Inline : TextElement { }

    public class Run : Inline
    {
        public Run(string text) => Text = text;
        public string Text { get; set; }
        internal override string PlainText => Text ?? string.Empty;
    }

    public class LineBreak : Inline
    {
        internal override string PlainText => "\r\n";
    }

    public class Span : Inline
    {
        public InlineCollection Inlines { get; } = new InlineCollection();
        internal override string PlainText => string.Concat(Inlines.Select(i => i.PlainText));
    }

    public class Hyperlink : Span
    {
        public Uri NavigateUri { get; set; }
        public event Navigation.RequestNavigateEventHandler RequestNavigate;
    }

    public class InlineUIContainer : Inline
    {
        public InlineUIContainer(UIElement childUIElement) => Child = childUIElement;
        public UIElement Child { get; }
        internal override string PlainText => " ";
    }

    public abstract class Block : TextElement
    {
        public Thickness Margin { get; set; }
        public Thickness Padding { get; set; }
        public Thickness BorderThickness { get; set; }
        public Brush BorderBrush { get; set; }
    }

    public class Paragraph : Block
    {
        public InlineCollection Inlines { get; } = new InlineCollection();
        internal override string PlainText => string.Concat(Inlines.Select(i => i.PlainText));
    }

    public class TextElementCollection<TextElementType> : IEnumerable<TextElementType> where TextElementType : TextElement
    {
        internal readonly List<TextElementType> Items = new List<TextElementType>();

        public int Count => Items.Count;

        public void Add(TextElementType item) => Items.Add(item);

        // By reference: Mono's DependencyObject.Equals throws.
        public bool Remove(TextElementType item)
        {
            int index = Items.FindIndex(element => ReferenceEquals(element, item));
            if (index >= 0)
            {
                Items.RemoveAt(index);
            }
            return index >= 0;
        }

        public IEnumerator<TextElementType> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class InlineCollection : TextElementCollection<Inline>
    {
        public void Add(string text) => Add(new Run(text));
        public void Add(UIElement uiElement) => Add(new InlineUIContainer(uiElement));
    }

    public class BlockCollection : TextElementCollection<Block>
    {
        public Block LastBlock => Items.LastOrDefault();
    }

    public class FlowDocument : FrameworkContentElement
    {
        public FlowDocument(Block block) => Blocks.Add(block);
        public BlockCollection Blocks { get; } = new BlockCollection();
        public TextPointer ContentEnd => new TextPointer(null, 0) { Document = this };
    }

    /// <summary>
    /// A position in a paragraph (an offset in its text), or the document's end.
    /// </summary>
    public class TextPointer
    {
        internal readonly Paragraph Paragraph;
        internal readonly int Offset;
        internal FlowDocument Document;

        internal TextPointer(Paragraph paragraph, int offset)
        {
            Paragraph = paragraph;
            Offset = offset;
        }

        public TextPointer GetPositionAtOffset(int offset, LogicalDirection direction)
            => offset <= Paragraph.PlainText.Length ? new TextPointer(Paragraph, offset) : null;

        public bool IsAtLineStartPosition => Offset == 0 || Paragraph.PlainText[Offset - 1] == '\n';
    }

    /// <summary>
    /// The text from a position to the document's end; one from the document's end is in its last
    /// paragraph (a new one when the last block is none).
    /// </summary>
    public class TextRange
    {
        private readonly Paragraph paragraph;
        private readonly int offset;
        private Run written;

        public TextRange(TextPointer position1, TextPointer position2)
        {
            paragraph = position1.Paragraph;
            offset = position1.Offset;
            if (position1.Document != null)
            {
                paragraph = position1.Document.Blocks.LastBlock as Paragraph;
                if (paragraph == null)
                {
                    paragraph = new Paragraph();
                    position1.Document.Blocks.Add(paragraph);
                }
                offset = paragraph.PlainText.Length;
            }
        }

        public string Text
        {
            get => paragraph.PlainText.Substring(offset);
            set
            {
                // Keeps the inlines (and the part of a run) before the start, drops the rest.
                var kept = new List<Inline>();
                int length = 0;
                foreach (Inline inline in paragraph.Inlines.ToList())
                {
                    string text = inline.PlainText;
                    if (length + text.Length <= offset)
                    {
                        kept.Add(inline);
                    }
                    else if (length < offset)
                    {
                        kept.Add(new Run(text.Substring(0, offset - length)));
                    }
                    length += text.Length;
                }
                paragraph.Inlines.Items.Clear();
                paragraph.Inlines.Items.AddRange(kept);
                written = new Run(value);
                paragraph.Inlines.Add(written);
            }
        }

        public void ApplyPropertyValue(DependencyProperty formattingProperty, object value)
        {
            if (written == null)
            {
                return;
            }
            if (formattingProperty == TextElement.ForegroundProperty) written.Foreground = (Brush)value;
            else if (formattingProperty == TextElement.FontWeightProperty) written.FontWeight = (FontWeight)value;
            else if (formattingProperty == TextElement.FontStyleProperty) written.FontStyle = (FontStyle)value;
        }
    }
}

// StartJobTests: what the recent-vehicle tiles (Models/ATVehicleTile, a UserControl) need to
// load: the routed event they register and the types of their named parts. DeviceJobTests:
// the types App and MainWindow name in their bases and fields, so that MainWindow.UILanguage (the
// language of the backups the device jobs keep) can be read. The message box answers that
// MasterOperations.LoadEcuData names.
namespace System.Windows
{
    public enum RoutingStrategy { Tunnel, Bubble, Direct }
    public sealed class RoutedEvent { }

    public static class EventManager
    {
        public static RoutedEvent RegisterRoutedEvent(string name, RoutingStrategy routingStrategy, Type handlerType, Type ownerType) => new RoutedEvent();
    }

    public class ExitEventArgs : EventArgs { }

    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    // ATMessageBox's boxes (the three-button one is the system's, which no test opens).
    public enum MessageBoxImage { None = 0, Error = 16, Warning = 48, Information = 64 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image) => throw new NotSupportedException();
        public static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton buttons, MessageBoxImage image) => throw new NotSupportedException();
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Media
{
    public sealed class ScaleTransform { }
}

namespace System.Windows.Media.Animation
{
    public sealed class BeginStoryboard { }
}

namespace System.Windows.Controls
{
    public class DockPanel : DependencyObject { }
    public class Menu : Control { }
    public class MenuItem : Control { }
    public class Expander : ContentControl { }
    public class Viewbox : DependencyObject { }
}

namespace System.Windows.Controls.Primitives
{
    public class ToggleButton : Control { }
    public class StatusBar : Control { }

    // The main window's progress bar value (MainWindow.ProgressValue).
    public class RangeBase : Control
    {
        public double Value { get; set; }
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}

// ServerStandInTests: what App.CheckCustomColors reads and writes, so that the colours
// MwProxy.CustomizeGuiAsync keeps are put in the application's resources: the resources, a colour,
// a brush of one colour and the converter of "#AARRGGBB" or "#RRGGBB" text.
namespace System.Windows
{
    using System.Collections;
    using System.Collections.Generic;

    public partial class Application
    {
        public ResourceDictionary Resources { get; set; }
    }

    public class ResourceDictionary : IEnumerable
    {
        private readonly Dictionary<object, object> entries = new Dictionary<object, object>();

        public object this[object key] => entries.TryGetValue(key, out object value) ? value : null;

        // As in WPF: an existing key is refused.
        public void Add(object key, object value) => entries.Add(key, value);

        public void Remove(object key) => entries.Remove(key);

        public void BeginInit() { }

        public void EndInit() { }

        public IEnumerator GetEnumerator() => entries.GetEnumerator();
    }
}

namespace System.Windows.Media
{
    using System.ComponentModel;
    using System.Globalization;

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public sealed partial class SolidColorBrush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) => Color = color;
        public Color Color { get; set; }
    }

    public sealed class BrushConverter : TypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = ((string)value).Trim();
            if (!text.StartsWith("#") || (text.Length != 7 && text.Length != 9) || !uint.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
                throw new FormatException("Token is not valid.");
            if (text.Length == 7)
                argb |= 0xFF000000;
            return new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }
    }
}

// OperationConsoleTests: the VIN label the console shows when a message gives a VIN.
namespace System.Windows
{
    public enum Visibility { Visible, Hidden, Collapsed }

    public partial class UIElement
    {
        public Visibility Visibility { get; set; }
        public bool IsEnabled { get; set; } = true;
    }
}

// SelectionJobTests: the quick search's box and results list, and the text change that
// the box hands on.
namespace System.Windows.Controls
{
    public class ListBox : Control { }

    public partial class TextBox
    {
        public string Text { get; set; }
    }

    public class TextChangedEventArgs : RoutedEventArgs { }
}
