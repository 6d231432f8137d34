/// <summary>
/// Added: the hidden-string helper that bd and bg call, as StringResources is for the other files.
/// The program's hidden strings are not decoded: every id gives an empty string.
/// </summary>
internal static class am
{
    public static string st(int id)
    {
        return string.Empty;
    }
}
