// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Attached hint settings. Britetec sets only the hint background of its text boxes; it shows no
    /// hint text, so the value is kept on the element for styles to read.
    /// </summary>
    public static class HintAssist
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.RegisterAttached(
            "Background", typeof(Brush), typeof(HintAssist), new FrameworkPropertyMetadata(null));

        public static void SetBackground(DependencyObject element, Brush value) => element.SetValue(BackgroundProperty, value);

        public static Brush GetBackground(DependencyObject element) => (Brush)element.GetValue(BackgroundProperty);
    }
}
