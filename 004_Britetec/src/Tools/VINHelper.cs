/*
 * Detects text wrapped in a pair of ampersands and returns the last such segment of a name, or
 * null when there is none.
 */
using System.Text.RegularExpressions;

namespace Britetec.Tools
{
    public static class VINHelper
    {
        // constants
        private static string EXTRACT_PATTERN = "&(.*?)&";

        // check for vin match
        public static bool IsValid(string name)
        {
            // execute
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.Contains("&") && Regex.IsMatch(name, EXTRACT_PATTERN);
        }

        // extract vin from string
        public static string ExtractSegment(string input)
        {
            if (IsValid(input))
            {
                // The pattern has a capture group, so Regex.Split keeps each captured segment
                // between the pieces around it: "a&X&b&Y&c" splits to [a, X, b, Y, c], and the
                // second-to-last entry is Y.
                var splitStrs = Regex.Split(input, EXTRACT_PATTERN);
                if (splitStrs.Length >= 2)
                {
                    // Second to last
                    return splitStrs[splitStrs.Length - 2];
                }
            }
            return null;
        }
    }
}
