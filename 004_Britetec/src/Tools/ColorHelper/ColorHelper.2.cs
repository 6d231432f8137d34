/*
 * Provides Color extension methods that pick black or white text for a background, and that
 * lighten, darken or compare colours in CIELAB space. The one-argument Contrast uses sRGB relative
 * luminance. The other methods go from Color through XYZ to Lab and back through XYZ to clamped
 * RGB bytes. Each converter class has its own F, and the two are inverses of each other, so a
 * round trip returns the start colour up to rounding.
 */
using System;
using System.Windows.Media;

namespace Britetec.Tools.ColorHelper
{
    /// <summary>
    /// Diese Methode färbt den Schriftartfarbe um, je nach Hintergrundfarbe. 
    /// </summary>
    public static class ColorHelper
        {
            /// <summary>
            /// Weights the linearised channels and compares the sum with 0.179. White sums to 1.0
            /// and gets black text, and black sums to 0 and gets white. Mid grey 128 linearises to
            /// about 0.216, so it also gets black.
            /// </summary>
            public static Color Contrast(this Color source)
            {
                var r = Luminance(source.R);
                var g = Luminance(source.G);
                var b = Luminance(source.B);
                return (0.2126 * r + 0.7152 * g + 0.0722 * b) > 0.179
                    ? Colors.Black
                    : Colors.White;
            }
            /// <summary>
            /// Scales a 0–255 channel to 0–1 and removes the sRGB curve. The assignments inside the
            /// ternary only set the local that is returned.
            /// </summary>
            internal static double Luminance(double c)
            {
                c /= 255;
                return c <= 0.03928
                    ? c = c / 12.92
                    : c = Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            /// <summary>
            /// Each amount step moves Lab lightness by 18, and L is not clamped. Large amounts
            /// therefore end at white or black through ToByte. Alpha is dropped, because
            /// Color.FromRgb gives an opaque colour.
            /// </summary>
            public static Color Contrast(this Color source, int amount)
            {
                var x = source.ToLab();
                return new Lab(x.L + 18 * amount, x.A, x.B)
                        .ToColor();
            }
            public static Color Lighter(this Color source, int amount)
            {
                return Contrast(source, amount);
            }
            public static Color Darker(this Color source, int amount)
            {
                return Contrast(source, -amount);
            }
            /// <summary>
            /// Returns the Euclidean distance in Lab. Identical colours give 0, and black against
            /// white gives about 100, mostly from L.
            /// </summary>
            public static double Diff(this Color source, Color target)
            {
                var x = source.ToLab();
                var y = target.ToLab();

                return Math.Sqrt(Math.Pow(y.L - x.L, 2) + Math.Pow(y.A - x.A, 2) + Math.Pow(y.B - x.B, 2));
            }
        }
        internal struct Lab
        {
            public Lab(double l, double a, double b)
            {
                this.l = l;
                this.a = a;
                this.b = b;
            }

            readonly double l;
            public double L { get { return l; } }

            readonly double a;
            public double A { get { return a; } }

            readonly double b;
            public double B { get { return b; } }
        }
        internal static class LabConverter
        {
            public static Lab ToLab(this Color source)
            {
                return XyzToConverter.ToXyz(source).ToLab();
            }
            /// <summary>
            /// Divides each component by the reference white before F. White (y = 1) maps to L 100,
            /// and black (F(0) = 16/116) maps to L 0.
            /// </summary>
            public static Lab ToLab(this Xyz source)
            {
                var x = F(source.X / 0.95047);
                var y = F(source.Y / 1.00000);
                var z = F(source.Z / 1.08883);

                var l = (116 * y) - 16;
                var a = 500 * (x - y);
                var b = 200 * (y - z);
                return new Lab(l, a, b);
            }
            public static Color ToColor(this Lab source)
            {
                return XyzToConverter.ToXyz(source).ToColor();
            }
            /// <summary>
            /// Uses a cube root above the threshold and a linear segment below it. At the threshold
            /// both branches give about 0.2069, so the curve stays continuous.
            /// </summary>
            internal static double F(double t)
            {
                return t > 0.008856451679035631
                            ? Math.Pow(t, 1.0 / 3)
                            : ((903.2962962962963 * t) + 16) / 116;
            }
        }
        internal sealed class LabConstants
        {
            /// <summary>
            /// This is the value of LabConverter.F at its threshold. XyzToConverter.F switches
            /// branches here, which keeps the two functions exact inverses.
            /// </summary>
            public static double Eps = Math.Pow(0.008856451679035631, 1.0 / 3);
        }
        internal struct Xyz
        {
            public Xyz(double x, double y, double z)
            {
                this.x = x;
                this.y = y;
                this.z = z;
            }

            readonly double x;
            public double X { get { return x; } }

            readonly double y;
            public double Y { get { return y; } }

            readonly double z;
            public double Z { get { return z; } }
        }
        internal static class XyzToConverter
        {
            /// <summary>
            /// Gamma output can fall outside 0–255 for out-of-gamut colours, and ToByte clamps it.
            /// </summary>
            public static Color ToColor(this Xyz source)
            {
                var linearR = Gamma(3.2404542 * source.X - 1.5371385 * source.Y - 0.4985314 * source.Z);
                var linearG = Gamma(-0.9692660 * source.X + 1.8760108 * source.Y + 0.0415560 * source.Z);
                var linearB = Gamma(0.0556434 * source.X - 0.2040259 * source.Y + 1.0572252 * source.Z);
                return Color.FromRgb(ToByte(linearR), ToByte(linearG), ToByte(linearB));
            }
            public static Xyz ToXyz(this Color source)
            {
                var r = InverseGamma(source.R);
                var g = InverseGamma(source.G);
                var b = InverseGamma(source.B);
                var x = 0.4124564 * r + 0.3575761 * g + 0.1804375 * b;
                var y = 0.2126729 * r + 0.7151522 * g + 0.0721750 * b;
                var z = 0.0193339 * r + 0.1191920 * g + 0.9503041 * b;
                return new Xyz(x, y, z);
            }
            /// <summary>
            /// A NaN a or b is treated like 0, which leaves that axis equal to y.
            /// </summary>
            public static Xyz ToXyz(this Lab source)
            {
                var y = (source.L + 16) / 116;

                var x = double.IsNaN(source.A) ? y : y + source.A / 500;
                var z = double.IsNaN(source.B) ? y : y - source.B / 200;

                y = F(y);
                x = 0.95047 * F(x);
                z = 1.08883 * F(z);

                return new Xyz(x, y, z);
            }
            internal static double Gamma(double t)
            {
                return t > 0.0031308
                            ? 255 * (1.055 * Math.Pow(t, 1 / 2.4) - 0.055)
                            : 255 * (12.92 * t);
            }
            /// <summary>
            /// Clamps to 0–255 and rounds. For example, -3.2 gives 0, 300 gives 255 and 127.6 gives
            /// 128.
            /// </summary>
            internal static byte ToByte(double value)
            {
                return value < 0
                    ? (byte)0
                    : (value > 255
                        ? (byte)255
                        : (byte)Math.Round(value));
            }
            internal static double InverseGamma(double c)
            {
                c /= 255;
                return c > 0.04045
                    ? c = Math.Pow((c + 0.055) / 1.055, 2.4)
                    : c = c / 12.92;
            }
            internal static double F(double t)
            {
                return t > LabConstants.Eps 
                    ? t * t * t 
                    : (116 * t - 16) / 903.2962962962963;
            }
        }

}
