// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MaterialDesignThemes.Wpf.Transitions
{
    public enum TransitionEffectKind
    {
        None,
        ExpandIn,
        FadeIn
    }

    /// <summary>An effect played on an element as it opens.</summary>
    public abstract class TransitionEffectBase : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        internal abstract void Play(UIElement element);
    }

    /// <summary>
    /// XAML <c>{materialDesign:TransitionEffect Kind=...}</c> or code: ExpandIn grows the element
    /// from its centre, FadeIn fades it in, None shows it at once.
    /// </summary>
    public class TransitionEffect : TransitionEffectBase
    {
        public TransitionEffect()
        {
        }

        public TransitionEffect(TransitionEffectKind kind)
        {
            Kind = kind;
        }

        public TransitionEffectKind Kind { get; set; }

        public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(400);

        internal override void Play(UIElement element)
        {
            var grow = new DoubleAnimation(0, 1, new Duration(Duration));
            switch (Kind)
            {
                case TransitionEffectKind.ExpandIn:
                    var scale = new ScaleTransform();
                    element.RenderTransformOrigin = new Point(0.5, 0.5);
                    element.RenderTransform = scale;
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                    break;
                case TransitionEffectKind.FadeIn:
                    element.BeginAnimation(UIElement.OpacityProperty, grow);
                    break;
            }
        }
    }

    /// <summary>Content that plays its <see cref="OpeningEffect"/> each time it is shown.</summary>
    public class TransitioningContent : ContentControl
    {
        public static readonly DependencyProperty OpeningEffectProperty = DependencyProperty.Register(
            nameof(OpeningEffect), typeof(TransitionEffectBase), typeof(TransitioningContent));

        public TransitioningContent()
        {
            IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue) OpeningEffect?.Play(this);
            };
        }

        public TransitionEffectBase OpeningEffect
        {
            get => (TransitionEffectBase)GetValue(OpeningEffectProperty);
            set => SetValue(OpeningEffectProperty, value);
        }
    }
}
