/*
 * Captures a WPF visual as a bitmap at the display's real DPI. The visual's logical bounds are
 * scaled by its presentation source's device transform, and a white background plus a VisualBrush
 * of the visual are drawn and rendered into the bitmap. Null input is logged and yields null.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NLog;

namespace Britetec.Tools
{
    /// <summary>
    ///     Получение скриншотов окна
    /// </summary>
    internal sealed class ScreenshotHelper
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Получение скриншота окна
        /// </summary>
        /// <param name="visual">Окно</param>
        /// <returns>Скриншот</returns>
        /// <see cref="https://stackoverflow.com/questions/4387986/how-to-take-screenshot-of-a-wpf-window"/>
        public static RenderTargetBitmap GetScreenshot(Visual visual)
        {
            if (visual == null)
            {
                Logger.Error(nameof(visual));
                return null;
            }

            // Descendant bounds cover the visual and its children, in logical 1/96-inch units.
            Rect bounds = VisualTreeHelper.GetDescendantBounds(visual);
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Visual descent bounds: {Width}x{Height}", bounds.Width, bounds.Height);
            }

            PresentationSource source = PresentationSource.FromVisual(visual);

            // ReSharper disable once PossibleNullReferenceException
            double resolutionX = 96 * source.CompositionTarget.TransformToDevice.M11;
            // M11 and M22 are the DPI scale factors; at 150% scaling, 96 * 1.5 gives 144 DPI.
            double resolutionY = 96 * source.CompositionTarget.TransformToDevice.M22;
            int ssWidth = (int)resolutionX;
            int ssHeight = (int)resolutionY;
            // A 400x300 visual at scale 1.5 becomes 600x450 pixels, truncated by the cast.
            int visualWidth = (int)(bounds.Width * source.CompositionTarget.TransformToDevice.M11);
            int visualHeight = (int)(bounds.Height * source.CompositionTarget.TransformToDevice.M22);
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Current resolution: {ResX}x{ResY}", ssWidth, ssHeight);
                Logger.Debug("Visual bounds: {Width}x{Height}", visualWidth, visualHeight);
            }

            RenderTargetBitmap screenshot = new RenderTargetBitmap(
                visualWidth, visualHeight, ssWidth, ssHeight, PixelFormats.Pbgra32);
            DrawingVisual drawing = new DrawingVisual();
            using (DrawingContext context = drawing.RenderOpen())
            {
                VisualBrush visualBrush = new VisualBrush(visual);
                // White goes first so transparent areas come out white rather than transparent.
                context.DrawRectangle(Brushes.White, null, new Rect(new Point(), bounds.Size));
                context.DrawRectangle(visualBrush, null, new Rect(new Point(), bounds.Size));
            }

            // Rendering follows the using block, whose disposal closes the DrawingContext and
            // commits its content.
            screenshot.Render(drawing);
            return screenshot;
        }
    }
}
