// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Content with a badge at its top right corner, drawn on <see cref="BadgeBackground"/>. The
    /// badge shows while <see cref="Badge"/> is set and not false (Britetec binds a bool alert
    /// flag to it).
    /// </summary>
    public class Badged : ContentControl
    {
        public static readonly DependencyProperty BadgeProperty = DependencyProperty.Register(
            nameof(Badge), typeof(object), typeof(Badged), new FrameworkPropertyMetadata(null, (d, e) => ((Badged)d).UpdateBadge()));

        public static readonly DependencyProperty BadgeBackgroundProperty = DependencyProperty.Register(
            nameof(BadgeBackground), typeof(Brush), typeof(Badged), new FrameworkPropertyMetadata(Brushes.Red));

        static Badged()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Badged), new FrameworkPropertyMetadata(typeof(Badged)));
        }

        public object Badge
        {
            get => GetValue(BadgeProperty);
            set => SetValue(BadgeProperty, value);
        }

        public Brush BadgeBackground
        {
            get => (Brush)GetValue(BadgeBackgroundProperty);
            set => SetValue(BadgeBackgroundProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            UpdateBadge();
        }

        private void UpdateBadge()
        {
            if (GetTemplateChild("PART_Badge") is UIElement badge)
                badge.Visibility = Badge == null || Badge is bool shown && !shown ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
