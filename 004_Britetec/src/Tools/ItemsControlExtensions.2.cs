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
        /// Autoscrolls to an item if needed
        /// </summary>
        public static void ScrollToItem(this ItemsControl itemsControl, object item)
        {
            // Is the item not in view? If so, scroll it into view
            if (!itemsControl.IsFullyInViewPort(item))
            {
                // To make sure a minimum of just the one item is scrolled into view
                if (itemsControl is ListBox)
                    ((ListBox)itemsControl).ScrollIntoView(item);

                // We want to scroll slightly out of possible edge scrolling case
                itemsControl.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => itemsControl.IsFullyInViewPort(item)));
            }
        }

        /// <summary>
        /// Scrolls an Itemscontrol so an item is fully viewable. This avoids the case where
        /// an item is at the edge of the viewport and scrolling to it is "considered" in view.
        /// </summary>
        private static bool IsFullyInViewPort(this ItemsControl itemsControl, object item)
        {
            // Get the visual for the item. Can be null if item is outside of
            // the available list (which we don't test against).
            UIElement uiTestItem = itemsControl.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
            // No container means the item is not generated yet, as with virtualization, so nothing
            // is scrolled.
            if (uiTestItem == null)
                return false;

            // Find the correct presenter. Has to be a scroll content presenter
            ScrollContentPresenter presenter = null;
            // Walks up from the item container and stops at the ItemsControl, so a ScrollViewer
            // outside the control is never used.
            for (Visual current = uiTestItem; current != null && current != itemsControl; current = VisualTreeHelper.GetParent(current) as Visual)
            {
                if ((presenter = current as ScrollContentPresenter) != null)
                    break;
            }
            if (presenter == null) // Should never happen
                return false;

            // Find our required scroll presenter and modify values
            IScrollInfo scrollInfo = presenter.CanContentScroll
                ? (presenter.Content as IScrollInfo ?? GetVisualChild(presenter.Content as ItemsPresenter) as IScrollInfo) ?? presenter
                : presenter;

            // Get position
            var itemBounds = uiTestItem.RenderSize;
            // Uses the centre of the item, so the offset below centres it instead of just bringing
            // an edge into view.
            Point itemPosition = uiTestItem.TransformToAncestor(scrollInfo as Visual).Transform(new Point(itemBounds.Width / 2, itemBounds.Height / 2));
            itemPosition.Y += scrollInfo.VerticalOffset;
            itemPosition.X += scrollInfo.HorizontalOffset;

            // Special case for virtualizing stack panels
            if ((scrollInfo is StackPanel) || (scrollInfo is VirtualizingStackPanel))
            {
                // Stack panels with logical scrolling count offsets in items, not pixels, so the
                // index plus 0.5 replaces the pixel position.
                var index = (double)itemsControl.ItemContainerGenerator.IndexFromContainer(uiTestItem) + 0.5; //the 0.5 will scroll it in the center
                var orientation = scrollInfo is StackPanel
                    ? ((StackPanel)scrollInfo).Orientation
                    : ((VirtualizingStackPanel)scrollInfo).Orientation;
                if (orientation == Orientation.Horizontal)
                    itemPosition.X = index;
                else
                    itemPosition.Y = index;
            }

            // Scroll into view
            if (scrollInfo.CanVerticallyScroll)
                scrollInfo.SetVerticalOffset(CalculateScrollOffset(itemPosition.Y, scrollInfo.ViewportHeight, scrollInfo.ExtentHeight));
            if (scrollInfo.CanHorizontallyScroll)
                scrollInfo.SetHorizontalOffset(CalculateScrollOffset(itemPosition.X, scrollInfo.ViewportWidth, scrollInfo.ExtentWidth));

            return true;
        }

        /// <summary>
        /// Calculates the required offset to scroll the actual position to the centered position
        /// </summary>
        private static double CalculateScrollOffset(double itemPosition, double viewPortExtent, double scrollExtent)
        {
            // Centres the position and clamps it to [0, extent - viewport]: position 500, viewport
            // 200, extent 1000 gives 400.
            return Math.Min(scrollExtent - viewPortExtent, Math.Max(0, itemPosition - (viewPortExtent / 2)));
        }

        /// <summary>
        /// Gets the visual child
        /// </summary>
        private static DependencyObject GetVisualChild(Visual visual)
        {
            if (visual == null)
                return null;

            if (VisualTreeHelper.GetChildrenCount(visual) == 0)
                return null;

            return VisualTreeHelper.GetChild(visual, 0);
        }
    }
}
