// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf.Transitions
{
    public enum TransitionEffectKind
    {
        None,
        ExpandIn,
        FadeIn
    }

    /// <summary>An effect played on an element as it opens.</summary>
    public abstract class TransitionEffectBase
    {
    }

    /// <summary>
    /// An opening effect of the given kind and duration. Britetec keeps one per kind for its
    /// animations toggle; no element of its plays one.
    /// </summary>
    public class TransitionEffect : TransitionEffectBase
    {
        public TransitionEffect(TransitionEffectKind kind)
        {
            Kind = kind;
        }

        public TransitionEffectKind Kind { get; set; }

        public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(400);
    }

    /// <summary>The splash screen's steps: content shown as it is.</summary>
    public class TransitioningContent : ContentControl
    {
    }
}
