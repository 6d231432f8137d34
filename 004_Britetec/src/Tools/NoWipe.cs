/*
 * Switches transitioner slides with no animation: after checking its arguments, the wipe only
 * reorders the two slides' z-order, so the incoming slide shows at once.
 */
using System;
using System.Windows;
using MaterialDesignThemes.Wpf.Transitions;

namespace Britetec.Tools
{
    /// <inheritdoc />
    public sealed class NoWipe : ITransitionWipe
    {
        /// <inheritdoc />
        public void Wipe(TransitionerSlide from, TransitionerSlide to, Point wipePoint, IZIndexController zIndexController)
        {
            if (from == null)
            {
                throw new ArgumentNullException(nameof(@from));
            }

            if (to == null)
            {
                throw new ArgumentNullException(nameof(to));
            }

            if (zIndexController == null)
            {
                throw new ArgumentNullException(nameof(zIndexController));
            }

            // Stack takes slides from highest to lowest, so the target ends above the source.
            zIndexController.Stack(to, from);
        }
    }
}
