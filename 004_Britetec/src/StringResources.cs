/// <summary>
/// Added: the hidden-string helper that CommandLineOption, ValueCollection and TextSplitter call.
/// The program's hidden strings are not decoded: every id gives an empty string.
/// </summary>
internal static class StringResources
{
    public static string GetString(int id)
    {
        return string.Empty;
    }
}
