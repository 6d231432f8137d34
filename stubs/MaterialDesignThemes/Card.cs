// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>A content panel drawn on its own background (template in Themes/Generic.xaml).</summary>
    public class Card : ContentControl
    {
        static Card()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
        }

        public static readonly DependencyProperty UniformCornerRadiusProperty =
            DependencyProperty.Register(nameof(UniformCornerRadius), typeof(double), typeof(Card), new FrameworkPropertyMetadata(2.0));

        /// <summary>The radius of the background's four corners.</summary>
        public double UniformCornerRadius
        {
            get => (double)GetValue(UniformCornerRadiusProperty);
            set => SetValue(UniformCornerRadiusProperty, value);
        }
    }
}
