using System.Collections.Generic;
using System.IO;

public abstract partial class ResponseFileSourceBase
{
    public abstract string[] GetNames();

    public abstract string Description { get; }

    /// <summary>
    /// Returns true, with the arguments to use in place of value, when value names a response file.
    /// </summary>
    public abstract bool TryGetArguments(string value, out IEnumerable<string> replacement);

    protected ResponseFileSourceBase()
    {
    }

    // Reads the arguments from a file, the reader is closed when done
    public static IEnumerable<string> ReadLines(string path)
    {
        return ReadLines((TextReader)File.OpenText(path), true);
    }

    // Reads the arguments from a reader owned by the caller
    public static IEnumerable<string> ReadLines(TextReader reader)
    {
        return ReadLines(reader, false);
    }
}
