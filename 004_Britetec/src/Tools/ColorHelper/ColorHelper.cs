using System;
using System.Windows.Media;

#nullable enable
namespace Britetec.Tools.ColorHelper
{
    public static class ColorHelper
    {
        /// <summary>
        /// Measure the Luminance of the <see cref="Color"/> as described at
        /// https://www.w3.org/TR/WCAG20/#relativeluminancedef and then returns white or black to
        /// give as much contrast as possible.
        /// </summary>
        /// <param name="color">
        /// The <see cref="Color"/> to calculate the foreground versus background.
        /// </param>
        /// <returns>
        /// Returns white or black to give as much contrast as possible.
        /// </returns>
        public static Color ContrastColor(this Color color)
        {
            // Each sRGB channel is linearised before weighting. For example, grey 128 becomes
            // about 0.216, which is above 0.179, so black is chosen.
            double r = CalculateLuminanceStep1(color.R);
            double g = CalculateLuminanceStep1(color.G);
            double b = CalculateLuminanceStep1(color.B);

            // This is the equation for Relative Luminance: https://www.w3.org/TR/WCAG20/#relativeluminancedef
            double luminance = ( 0.2126 * r ) + ( 0.7152 * g ) + ( 0.0722 * b );

            // The magic number 0.179 is the transition point where black and white text have
            // equal contrast.
            return luminance > 0.179 ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Lowers CIELab lightness by 18 per step and keeps a and b. For example, L 60 with one
        /// step becomes 42. Results outside the gamut are clamped later in StandardizeByte.
        /// </summary>
        public static Color Darken(this Color inColor, int steps)
        {
            Lab lab = inColor.ToLab();
            Lab newLab = new(lab.L - 18 * ( steps ), lab.A, lab.B);
            return newLab.ToColor();
        }

        public static Color Darker(this Color inColor, int steps)
        {
            return inColor.Darken(steps);
        }

        /// <summary>
        /// Negating the steps raises L, so Lighter(c, 2) adds 36.
        /// </summary>
        public static Color Lighter(this Color inColor, int steps)
        {
            return inColor.Darken(-steps);
        }

        /// <summary>
        /// Plain Euclidean distance in CIELab. Black against white gives about 100, almost all of
        /// it from L.
        /// </summary>
        public static double Difference(this Color a, Color b)
        {
            Lab aLab = a.ToLab();
            Lab bLab = b.ToLab();

            return Math.Sqrt(Math.Pow(bLab.L - aLab.L, 2) + // distance squared of two colors in CIELab  space
                             Math.Pow(bLab.A - aLab.A, 2) +
                             Math.Pow(bLab.B - aLab.B, 2));
        }

        #region Helpers

        /// <summary>
        /// A helper method for CalculateLuminance(), part 1.
        /// </summary>
        /// <param name="color">
        /// The color.
        /// </param>
        /// <returns>
        /// The <see cref="double"/>.
        /// </returns>
        internal static double CalculateLuminanceStep1(double color)
        {
            // Scales the byte to 0..1. The low segment is linear and the rest follows the sRGB
            // power curve.
            color /= 255d;
            if (color <= 0.03928)
            {
                return color /= 12.92;
            }
            return color = Math.Pow(( color + 0.055 ) / 1.055, 2.4);
        }

        #endregion Helpers
    }

    internal struct Lab
    {
        private readonly double l;
        private readonly double a;
        private readonly double b;

        public Lab(double l, double a, double b)
        {
            this.l = l;
            this.a = a;
            this.b = b;
        }

        public double L => l;
        public double A => a;
        public double B => b;
    }

    internal sealed class LabConstants
    {
        /// <summary>
        /// The cube root of 216/24389 (about 0.2069), which is the f-value where the Lab curve
        /// switches between its linear and cube segments.
        /// </summary>
        public static double Epsilon = Math.Pow(( 216d / 24389d ), ( 1d / 3d ));
    }

    internal static class LabConverter
    {
        public static Lab ToLab(this Color c)
        {
            return c.ToXyz().ToLab();
        }

        public static Lab ToLab(this Xyz c)
        {
            // The white-point divisors are D65, with Y normalised to 1, so pure white gives fy = 1
            // and L = 100.
            double fy = Flab(c.Y / 1.0d);
            double l = ( 116d * fy ) - 16;
            double a = 500d * ( Flab(c.X / 0.95047) - fy );
            double b = 200d * ( fy - Flab(c.Z / 1.08883) );

            return new Lab(l, a, b);
        }

        public static Color ToColor(this Lab lab)
        {
            return lab.ToXyz().ToXyzAsColor();
        }

        #region Helpers

        /// <summary>
        /// Above 216/24389 (about 0.008856) the cube root is used. Below it a linear segment (slope
        /// 24389/27, about 903.3) avoids the steep slope of the cube root near zero.
        /// </summary>
        internal static double Flab(double value) =>
            value > ( 216d / 24389d ) ? Math.Pow(value, 1d / 3d) : ( value * ( 24389d / 27d ) + 16d ) / 116d;

        #endregion Helpers
    }

    internal struct Xyz
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;

        public Xyz(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X => x;
        public double Y => y;
        public double Z => z;
    }

    internal static class XyzToConverter
    {
        /// <summary>
        /// Converts an XYZ value represented as D65 normalized sRGB into a Color.
        /// </summary>
        /// <param name="input">The D65 normalized sRGB (XYZ) formatted value.</param>
        /// <returns>A color equal to the XYZ value given.</returns>
        public static Color ToXyzAsColor(this Xyz input)
        {
            // The inverse of the matrix in ToXyz. Out-of-gamut inputs can give negative or
            // above-255 channels, which StandardizeByte clamps.
            double r = XyzToRgb(( 3.2404542 * input.X ) - ( 1.5371385 * input.Y ) - ( 0.4985314 * input.Z ));
            double g = XyzToRgb(( -0.969266 * input.X ) + ( 1.8760108 * input.Y ) + ( 0.041556 * input.Z ));
            double b = XyzToRgb(( 0.0556434 * input.X ) - ( 0.2040259 * input.Y ) + ( 1.0572252 * input.Z ));

            return Color.FromRgb(StandardizeByte(r), StandardizeByte(g), StandardizeByte(b));
        }

        #region Helpers

        /// <summary>
        /// The ToRGB method for ToXyzAsColor.
        /// </summary>
        internal static double XyzToRgb(double value) =>
            value > 0.0031308d ? 255d * ( ( 1.055d * Math.Pow(value, 1d / 2.4d) ) - 0.055d ) : 255d * ( 12.92d * value );

        /// <summary>
        /// Standardizes a double by rounding it off to a byte.
        /// </summary>
        /// <remarks>
        /// The requirements for rounding are fairly modest here just to make a round trip from Xyz to
        /// Rgb which works
        /// </remarks>
        /// <param name="input">A random real number, normally a color part</param>
        /// <returns>
        /// A byte value that is between 0-255 defined as the closest round number
        /// </returns>
        internal static byte StandardizeByte(double input)
        {
            // Clamping keeps the byte cast from wrapping when Darken pushes L below 0 or Lighter
            // pushes it above 100.
            if (input < 0d)
            {
                return 0;
            }
            return input > 255 ? byte.MaxValue : (byte)Math.Round(input);
        }

        #endregion Helpers

        /// <summary>
        /// Converts a Color to an XYZ format in D65 normalized sRGB space.
        /// </summary>
        /// <param name="rgb">The color.</param>
        /// <returns>An XYZ value where the range of values is that of sRGB.</returns>
        public static Xyz ToXyz(this Color rgb)
        {
            double r = RgbToXyz(rgb.R);
            double g = RgbToXyz(rgb.G);
            double b = RgbToXyz(rgb.B);

            double x = ( 0.4124564d * r ) + ( 0.3575761d * g ) + ( 0.1804375d * b );
            double y = ( 0.2126729d * r ) + ( 0.7151522d * g ) + ( 0.0721750d * b );
            double z = ( 0.0193339d * r ) + ( 0.1191920d * g ) + ( 0.9503041d * b );

            Xyz xyz = new(x, y, z);

            return xyz;
        }

        /// <summary>
        /// Converts a <see cref="Lab"/> representation to an <see cref="Xyz"/> representation.
        /// </summary>
        /// <param name="input">The the <see cref="Lab"/> representation.</param>
        /// <returns>The <see cref="Xyz"/> representation.</returns>
        public static Xyz ToXyz(this Lab input)
        {
            double y = ( input.L + 16 ) / 116d;

            // A NaN a or b is treated as neutral, giving x or z equal to y before the white-point
            // scaling.
            double x = double.IsNaN(input.A) ? y : y + input.A / 500d;
            double z = double.IsNaN(input.B) ? y : y - input.B / 200d;

            // Despite its name, XyzToLab is the inverse Lab curve here, turning f-values back into
            // linear XYZ.
            y = XyzToLab(y);
            x = 0.95047 * XyzToLab(x);
            z = 1.08883 * XyzToLab(z);

            return new Xyz(x, y, z);
        }

        #region Helpers

        /// <summary>
        /// The ToXYZ method for ToXyz.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The <see cref="double"/>.
        /// </returns>
        internal static double RgbToXyz(double value)
        {
            value /= 255d;

            return value > 0.04045d
                ? Math.Pow(( value + 0.055d ) / 1.055d, 2.4d)
                : value / 12.92d;
        }

        /// <summary>
        /// A helper for the to rgb calculation that does the actual calculation.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The <see cref="double"/>.
        /// </returns>
        internal static double XyzToLab(double value) =>
            value > LabConstants.Epsilon ? value * value * value : ( ( 116d * value ) - 16d ) / ( 24389d / 27d );

        #endregion Helpers
    }
}
