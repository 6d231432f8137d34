using System.Collections.Generic;

/// <summary>
/// Added: the line iterator that TextSplitter.SplitLines returns, which its file names but does
/// not hold. Each line is cut where GetLineEnd says, with the width GetNextWidth gives for it; the
/// line feed or trailing space that ends a line is not part of it.
/// </summary>
internal static partial class TextSplitter
{
    private static IEnumerable<string> CreateLineIterator(string text, IEnumerable<int> widths)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield return string.Empty;
            yield break;
        }
        using (IEnumerator<int> widthEnumerator = widths.GetEnumerator())
        {
            bool? hasMore = null;
            // With no widths at all, a line runs to the next line feed.
            int width = GetNextWidth(widthEnumerator, text.Length + 1, ref hasMore);
            int start = 0;
            while (start < text.Length)
            {
                int end = GetLineEnd(start, width, text);
                yield return text.Substring(start, end - start).TrimEnd(' ', '\n', '\r');
                start = end;
                if (start < text.Length)
                {
                    width = GetNextWidth(widthEnumerator, width, ref hasMore);
                }
            }
        }
    }
}
