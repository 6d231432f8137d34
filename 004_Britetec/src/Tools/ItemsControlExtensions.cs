using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Britetec.Tools
{
    public static class ItemsControlExtensions
    {

        /// <summary>
        /// Centres the item in the viewport. If its container does not exist yet,
        /// ListBox.ScrollIntoView brings it into view, and a second try runs after layout.
        /// </summary>
        public static void ScrollIntoView(this ItemsControl element, object dataObject)
        {
            // Try to scroll directly to the container of the data object
            if (element.ScrollIntoViewWithoutFocus(dataObject))
                return; // scroll succeeded

            if (element is ListBox)
            {
                ((ListBox)element).ScrollIntoView(dataObject);
            }

            // Don't have a UIElement for ScrollIntoView?
            // Must be it's not in view so try another method
            element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
            {
                // Loaded priority runs after layout, when a container made by the scroll above can
                // be found. If there is still none, nothing happens.
                element.ScrollIntoViewWithoutFocus(dataObject);
            });
        }

        private static bool ScrollIntoViewWithoutFocus(this ItemsControl element, object dataObject)
        {
            // Null when the item has no generated container, for example when it is virtualised
            // out of view.
            var uiElement = element.ItemContainerGenerator.ContainerFromItem(dataObject) as UIElement;
            if (uiElement == null)
                return false;

            // walk up the chain from the scroll item until we find 
            // the visual container of type Scrollable panel 
            // (scroll content presenter)
            Visual visual = uiElement;
            ScrollContentPresenter presenter = null;
            // Stops at the ItemsControl itself, so a presenter from an outer ScrollViewer is never
            // used.
            while (visual != null && visual != element)
            {
                if ((presenter = visual as ScrollContentPresenter) != null)
                    break;
                visual = VisualTreeHelper.GetParent(visual) as Visual;
            }
            if (presenter == null)
            {
                // scroll panel wasn't found - probably the data is 
                // not in tree view - so quit here as there's no scroller here
                return false;
            }
            // Falls back to the presenter when neither its content nor the items panel implements
            // IScrollInfo.
            IScrollInfo scroller;

            if (presenter.CanContentScroll)
            {
                // If CanContentScroll is true the content either scrolls itself
                // or is an ItemsPresenter whose panel does the scrolling
                scroller = presenter.Content as IScrollInfo ??
                           FindScrollableVisualChild(presenter.Content as ItemsPresenter) as IScrollInfo ??
                           presenter;
            }
            else
            {
                // if CanContentScroll is false the presenter 
                // itself does the scrolling
                scroller = presenter;
            }

            var size = uiElement.RenderSize;
            // Maps the item's centre into the scroller's coordinates. Adding the current offsets
            // turns viewport coordinates into extent coordinates: centre 40 with offset 200 gives
            // 240.
            var transform = uiElement.TransformToAncestor((Visual)scroller);
            var position = transform.Transform(new Point(size.Width / 2.0, size.Height / 2.0));
            position.Y += scroller.VerticalOffset;
            position.X += scroller.HorizontalOffset;

            if (scroller is StackPanel || scroller is VirtualizingStackPanel)
            {
                // stack panels scroll by item counter, not by pixel
                var itemIndex = element.ItemContainerGenerator.IndexFromContainer(uiElement) + 0.5;
                if (scroller is StackPanel stackPanel ? stackPanel.Orientation == Orientation.Horizontal : ((VirtualizingStackPanel)scroller).Orientation == Orientation.Horizontal)
                    position.X = itemIndex;
                else
                    position.Y = itemIndex;
            }

            // Figure out where in the viewport the item — should be
            // in the middle of the scrollviewer
            if (scroller.CanVerticallyScroll)
            {
                scroller.SetVerticalOffset(CenteringOffset(position.Y, scroller.ViewportHeight, scroller.ExtentHeight));
            }
            if (scroller.CanHorizontallyScroll)
            {
                scroller.SetHorizontalOffset(CenteringOffset(position.X, scroller.ViewportWidth, scroller.ExtentWidth));
            }

            // True once a scroller is found, even if it scrolls in neither direction.
            return true;
        }

        private static double CenteringOffset(double center, double viewport, double extent)
        {
            // Centre minus half the viewport, kept between 0 and extent minus viewport. With
            // viewport 5 and extent 20: centre 7.5 gives 5, centre 1.5 gives 0, and centre 19.5
            // gives 15.
            return Math.Min(extent - viewport, Math.Max(0.0, center - viewport / 2));
        }

        private static DependencyObject FindScrollableVisualChild(Visual reference)
        {
            if (reference == null)
                return null;

            var visualChildren = VisualTreeHelper.GetChildrenCount(reference);
            if (visualChildren == 0)
                return null;

            // Only the first visual child is checked; for an ItemsPresenter this is its items
            // panel.
            return VisualTreeHelper.GetChild(reference, 0);
        }
    }
}
