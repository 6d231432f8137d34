/*
 * Breaks text into lines whose widths come from a sequence, reusing the last width once the
 * sequence runs out.
 */
using System;
using System.Collections.Generic;

internal static partial class TextSplitter
{
    public static IEnumerable<string> SplitLines(string text, int[] widths)
    {
        // The array is passed on as a sequence, so a null array reaches the same null check.
        IEnumerable<int> lineWidths = widths;
        return SplitLines(text, lineWidths);
    }

    public static IEnumerable<string> SplitLines(string text, IEnumerable<int> widths)
    {
        if (widths == null)
        {
            throw new ArgumentNullException(StringResources.GetString(-495433066));
        }
        return CreateLineIterator(text, widths);
    }

    // Takes the next width while there are any, otherwise keeps the current one
    private static int GetNextWidth(IEnumerator<int> widths, int currentWidth, ref bool? hasMore)
    {
        // hasMore is null before the first call and false once the widths are used up; for widths
        // 10 and 20, calls return 10, 20, then 20 again without touching the enumerator. Widths
        // below 2 throw.
        if (!hasMore.HasValue || hasMore.Value)
        {
            hasMore = widths.MoveNext();
            currentWidth = hasMore.Value ? widths.Current : currentWidth;
            if (currentWidth < 2)
            {
                throw new ArgumentOutOfRangeException(StringResources.GetString(-495432861), string.Format(StringResources.GetString(-495432850), 2, currentWidth));
            }
            return currentWidth;
        }
        return currentWidth;
    }

    private static bool IsBreakChar(char c)
    {
        return !char.IsLetterOrDigit(c);
    }

    // Finds where the line starting at start ends: at a line feed, after the last break character, or at the width
    private static int GetLineEnd(int start, int length, string text)
    {
        // For "ab cd ef" from 0 with width 5, the space sets sep to 3 and the line ends there; a
        // line feed ends it just after itself, and with no break character or at the text end the
        // width limit is used.
        int end = Math.Min(start + length, text.Length);
        int sep = -1;
        for (int i = start; i < end; i++)
        {
            if (text[i] == '\n')
            {
                return i + 1;
            }
            if (IsBreakChar(text[i]))
            {
                sep = i + 1;
            }
        }
        if (sep == -1 || end == text.Length)
        {
            return end;
        }
        return sep;
    }
}
