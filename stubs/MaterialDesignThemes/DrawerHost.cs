// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Main content with a drawer that opens over its right side. <see cref="OpenDrawerCommand"/>
    /// opens it; a click on the overlay that covers the content meanwhile closes it. The template
    /// (Themes/Generic.xaml) names the overlay PART_TopDrawerOverlay, with a Grid named overlayLeft
    /// inside it: ATDrawerHost looks one of them up by name and collapses it.
    /// </summary>
    public class DrawerHost : ContentControl
    {
        public static readonly RoutedCommand OpenDrawerCommand = new RoutedCommand(nameof(OpenDrawerCommand), typeof(DrawerHost));

        public static readonly DependencyProperty RightDrawerContentProperty = DependencyProperty.Register(
            nameof(RightDrawerContent), typeof(object), typeof(DrawerHost));

        public static readonly DependencyProperty IsRightDrawerOpenProperty = DependencyProperty.Register(
            nameof(IsRightDrawerOpen), typeof(bool), typeof(DrawerHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static DrawerHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
            CommandManager.RegisterClassCommandBinding(typeof(DrawerHost), new CommandBinding(OpenDrawerCommand, OnOpenDrawer));
        }

        public object RightDrawerContent
        {
            get => GetValue(RightDrawerContentProperty);
            set => SetValue(RightDrawerContentProperty, value);
        }

        public bool IsRightDrawerOpen
        {
            get => (bool)GetValue(IsRightDrawerOpenProperty);
            set => SetValue(IsRightDrawerOpenProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_TopDrawerOverlay") is UIElement overlay)
                overlay.MouseLeftButtonDown += (s, e) => SetCurrentValue(IsRightDrawerOpenProperty, false);
        }

        private static void OnOpenDrawer(object sender, ExecutedRoutedEventArgs e)
        {
            // Only the right drawer exists here; Britetec passes Dock.Right.
            if (e.Parameter == null || Equals(e.Parameter, Dock.Right))
                ((DrawerHost)sender).SetCurrentValue(IsRightDrawerOpenProperty, true);
        }
    }
}
