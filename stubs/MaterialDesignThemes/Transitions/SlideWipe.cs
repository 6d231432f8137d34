// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MaterialDesignThemes.Wpf.Transitions
{
    public enum SlideDirection
    {
        Left,
        Right
    }

    /// <summary>
    /// The new slide slides in over the old one, toward <see cref="Direction"/>: Left brings it in
    /// from the right edge, Right from the left edge.
    /// </summary>
    public class SlideWipe : ITransitionWipe
    {
        public SlideDirection Direction { get; set; }

        public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(500);

        public void Wipe(TransitionerSlide fromSlide, TransitionerSlide toSlide, Point origin, IZIndexController zIndexController)
        {
            if (fromSlide == null) throw new ArgumentNullException(nameof(fromSlide));
            if (toSlide == null) throw new ArgumentNullException(nameof(toSlide));
            if (zIndexController == null) throw new ArgumentNullException(nameof(zIndexController));

            zIndexController.Stack(toSlide, fromSlide);
            var width = fromSlide.ActualWidth;
            var shift = new TranslateTransform();
            toSlide.RenderTransform = shift;
            shift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(Direction == SlideDirection.Left ? width : -width, 0, new Duration(Duration)));
        }
    }
}
