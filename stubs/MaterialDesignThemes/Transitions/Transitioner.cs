// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf.Transitions
{
    /// <summary>Shows the given slides, the first on top, and hides every other slide.</summary>
    public interface IZIndexController
    {
        void Stack(params TransitionerSlide[] highestToLowest);
    }

    /// <summary>Brings <paramref name="toSlide"/> in over <paramref name="fromSlide"/>.</summary>
    public interface ITransitionWipe
    {
        void Wipe(TransitionerSlide fromSlide, TransitionerSlide toSlide, Point origin, IZIndexController zIndexController);
    }

    /// <summary>
    /// Shows one of its slides at a time: the selected one. Moving to a later slide plays the new
    /// slide's <see cref="TransitionerSlide.ForwardWipe"/>, to an earlier one its BackwardWipe.
    /// </summary>
    public class Transitioner : Selector, IZIndexController
    {
        public static readonly RoutedCommand MoveNextCommand = new RoutedCommand(nameof(MoveNextCommand), typeof(Transitioner));
        public static readonly RoutedCommand MovePreviousCommand = new RoutedCommand(nameof(MovePreviousCommand), typeof(Transitioner));

        static Transitioner()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Transitioner), new FrameworkPropertyMetadata(typeof(Transitioner)));
        }

        public Transitioner()
        {
            // Four instance bindings, which callers may take away and put back: the two commands
            // and the Right and Left arrow keys, which move the same way.
            CommandBindings.Add(new CommandBinding(MoveNextCommand, (s, e) => Move(1)));
            CommandBindings.Add(new CommandBinding(MovePreviousCommand, (s, e) => Move(-1)));
            CommandBindings.Add(new CommandBinding(ComponentCommands.MoveRight, (s, e) => Move(1)));
            CommandBindings.Add(new CommandBinding(ComponentCommands.MoveLeft, (s, e) => Move(-1)));
        }

        public void Stack(params TransitionerSlide[] highestToLowest)
        {
            foreach (var item in Items)
            {
                if (ItemContainerGenerator.ContainerFromItem(item) is TransitionerSlide slide)
                    slide.Visibility = Array.IndexOf(highestToLowest, slide) < 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            for (var i = 0; i < highestToLowest.Length; i++)
                Panel.SetZIndex(highestToLowest[i], highestToLowest.Length - i);
        }

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TransitionerSlide;

        protected override DependencyObject GetContainerForItemOverride() => new TransitionerSlide();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((TransitionerSlide)element).Visibility = Equals(item, SelectedItem) ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            var to = SelectedItem == null ? null : ItemContainerGenerator.ContainerFromItem(SelectedItem) as TransitionerSlide;
            if (to == null) return;

            var fromItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            var from = fromItem == null ? null : ItemContainerGenerator.ContainerFromItem(fromItem) as TransitionerSlide;
            if (from == null || from == to)
            {
                Stack(to);
                return;
            }

            var wipe = Items.IndexOf(fromItem) < SelectedIndex ? to.ForwardWipe : to.BackwardWipe;
            if (wipe == null)
                Stack(to);
            else
                wipe.Wipe(from, to, new Point(ActualWidth / 2, ActualHeight / 2), this);
        }

        private void Move(int step)
        {
            var index = SelectedIndex + step;
            if (index >= 0 && index < Items.Count) SelectedIndex = index;
        }
    }

    /// <summary>One page of a <see cref="Transitioner"/>, drawn on an opaque background so that it covers the slides below it.</summary>
    public class TransitionerSlide : ContentControl
    {
        public static readonly DependencyProperty ForwardWipeProperty = DependencyProperty.Register(
            nameof(ForwardWipe), typeof(ITransitionWipe), typeof(TransitionerSlide));

        public static readonly DependencyProperty BackwardWipeProperty = DependencyProperty.Register(
            nameof(BackwardWipe), typeof(ITransitionWipe), typeof(TransitionerSlide));

        static TransitionerSlide()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TransitionerSlide), new FrameworkPropertyMetadata(typeof(TransitionerSlide)));
        }

        public ITransitionWipe ForwardWipe
        {
            get => (ITransitionWipe)GetValue(ForwardWipeProperty);
            set => SetValue(ForwardWipeProperty, value);
        }

        public ITransitionWipe BackwardWipe
        {
            get => (ITransitionWipe)GetValue(BackwardWipeProperty);
            set => SetValue(BackwardWipeProperty, value);
        }
    }
}
