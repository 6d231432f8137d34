/*
 * Expands a command-line value into arguments read from a file when the value starts with a marker
 * read from the string resources; other values are left alone.
 */
using System.Collections.Generic;

public sealed class ResponseFileSource : ResponseFileSourceBase
{
    public ResponseFileSource()
    {
    }

    public override string[] GetNames()
    {
        return new string[] { StringResources.GetString(-495433003) };
    }

    public override string Description
    {
        get
        {
            return StringResources.GetString(-495433055);
        }
    }

    public override bool TryGetArguments(string value, out IEnumerable<string> replacement)
    {
        // Null, empty or unmarked values return false with a null replacement.
        if (string.IsNullOrEmpty(value) || !value.StartsWith(StringResources.GetString(-495433074)))
        {
            replacement = null;
            return false;
        }

        // The first character only marks the value as a response file
        replacement = ReadLines(value.Substring(1));
        return true;
    }
}
