/*
 * Defines one command-line option from a prototype string: names joined by '|', an optional '=' or
 * ':' marker, and value separators after it. The constructor checks its arguments, splits the
 * names and parses the markers to set the value requirement and the separators. It then checks
 * that result against the maximum value count. Subclasses supply ApplyValue, and Bind calls it and
 * then resets the shared OptionContext. ConvertValue turns a raw string into a typed value through
 * a TypeDescriptor converter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

public abstract class CommandLineOption
{
    private string prototype;
    private string description;
    private string[] names;
    private ValueRequirement type;
    private int count;
    /// <summary>
    /// Value separators used when more than one value is allowed; null when none apply, which
    /// GetValues reports as an empty array.
    /// </summary>
    private string[] separators;
    private bool allowsEmpty;

    protected abstract void ApplyValue(OptionContext context);

    protected CommandLineOption(string prototype, string description)
        : this(prototype, description, 1, false)
    {
    }

    protected CommandLineOption(string prototype, string description, int maxValueCount)
        : this(prototype, description, maxValueCount, false)
    {
    }

    protected CommandLineOption(string prototype, string description, int maxValueCount, bool allowsEmpty)
    {
        if (prototype == null)
        {
            throw new ArgumentNullException(StringResources.GetString(-495432429));
        }
        if (prototype.Length == 0)
        {
            throw new ArgumentException(StringResources.GetString(-495432424), StringResources.GetString(-495432194));
        }
        if (maxValueCount < 0)
        {
            throw new ArgumentOutOfRangeException(StringResources.GetString(-495432245));
        }

        this.prototype = prototype;
        this.description = description;
        // count must be set before ParseValueRequirement runs, since that method reads it to
        // decide on the separators.
        this.count = maxValueCount;
        // Categories skip the '|' split and get a single name made unique by the hash code, so
        // their prototype is never read for markers.
        this.names = (this is OptionSet.Category)
            ? new string[] { prototype + GetHashCode().ToString() }
            : prototype.Split(new char[] { '|' });

        if (this is OptionSet.Category)
        {
            // Categories stop here, so type keeps its default value and allowsEmpty stays false.
            return;
        }

        this.type = ParseValueRequirement();
        this.allowsEmpty = allowsEmpty;

        if (this.count == 0 && this.type != ValueRequirement.None)
        {
            throw new ArgumentException(StringResources.GetString(-495432240), StringResources.GetString(-495432074));
        }
        // A name with no value marker can't take several values; "v" with maxValueCount 2 fails
        // here.
        if (this.type == ValueRequirement.None && maxValueCount > 1)
        {
            throw new ArgumentException(string.Format(StringResources.GetString(-495432125), maxValueCount), StringResources.GetString(-495432185));
        }
        // Extra rules apply when a name equals one read from the string resources: on its own it
        // must take no value, and beside other names it may take at most one.
        if (Array.IndexOf<string>(this.names, StringResources.GetString(-495432180)) >= 0)
        {
            if ((this.names.Length == 1 && this.type != ValueRequirement.None) ||
                (this.names.Length > 1 && GetValueCount() > 1))
            {
                throw new ArgumentException(StringResources.GetString(-495432165), StringResources.GetString(-495431978));
            }
        }
    }

    private static readonly char[] NameTerminators = new char[] { '=', ':' };

    public string GetName()
    {
        return prototype;
    }

    public string Description
    {
        get
        {
            return description;
        }
    }

    public ValueRequirement GetValueRequirement()
    {
        return type;
    }

    public int GetValueCount()
    {
        return count;
    }

    public bool GetAllowsEmpty()
    {
        return allowsEmpty;
    }

    public string[] GetNames()
    {
        return (string[])names.Clone();
    }

    public string[] GetValues()
    {
        if (separators == null)
        {
            return new string[0];
        }
        return (string[])separators.Clone();
    }

    protected static T ConvertValue<T>(string value, OptionContext context)
    {
        Type targetType = typeof(T);
        // For Nullable<T> the converter is looked up for the underlying type, so int? converts
        // with the int converter.
        Type valueType = targetType.IsValueType && targetType.IsGenericType && !targetType.IsGenericTypeDefinition &&
                         targetType.GetGenericTypeDefinition() == typeof(Nullable<>)
            ? targetType.GetGenericArguments()[0]
            : typeof(T);
        TypeConverter converter = TypeDescriptor.GetConverter(valueType);
        T result = default(T);
        try
        {
            // A null value skips conversion and yields default(T), which is null for a nullable
            // target and zero for int.
            if (value != null)
            {
                result = (T)converter.ConvertFromString(value);
            }
        }
        catch (Exception e)
        {
            // Any conversion failure becomes an OptionException whose localized message carries
            // the value, the target type name and the option name, with the original exception
            // kept as the inner one.
            throw new OptionException(
                string.Format(context.GetOptionSet().GetMessageLocalizer().Invoke(StringResources.GetString(-495432029)), value, valueType.Name, context.GetOptionName()),
                context.GetOptionName(),
                e);
        }
        return result;
    }

    internal string[] GetRawNames()
    {
        return names;
    }

    internal string[] GetRawValues()
    {
        return separators;
    }

    // Strips the value markers from the names and works out whether a value is required or optional
    private ValueRequirement ParseValueRequirement()
    {
        char separator = '\0';
        List<string> valueSeparators = new List<string>();
        for (int i = 0; i < names.Length; i++)
        {
            string name = names[i];
            if (name.Length == 0)
            {
                throw new ArgumentException(StringResources.GetString(-495431840), StringResources.GetString(-495431860));
            }

            // Each name is cut at its first '=' or ':'; for "o|out=" the second name becomes "out"
            // with marker '='. Names mixing '=' and ':' throw.
            int end = name.IndexOfAny(NameTerminators);
            if (end == -1)
            {
                continue;
            }

            names[i] = name.Substring(0, end);
            if (separator == '\0' || separator == name[end])
            {
                separator = name[end];
            }
            else
            {
                throw new ArgumentException(string.Format(StringResources.GetString(-495431844), separator, name[end]), StringResources.GetString(-495431860));
            }
            AddSeparators(name, end, valueSeparators);
        }

        if (separator == '\0')
        {
            return ValueRequirement.None;
        }

        // Separators are only allowed when more than one value may be given, since a single value
        // needs no splitting.
        if (count <= 1 && valueSeparators.Count != 0)
        {
            throw new ArgumentException(string.Format(StringResources.GetString(-495431917), count), StringResources.GetString(-495431860));
        }
        if (count > 1)
        {
            if (valueSeparators.Count == 0)
            {
                // With several values and no separators written, two default separators from the
                // string resources are used; a lone empty group '{}' leaves separators null
                // instead.
                this.separators = new string[] { StringResources.GetString(-495349725), StringResources.GetString(-495431720) };
            }
            else if (valueSeparators.Count == 1 && valueSeparators[0].Length == 0)
            {
                this.separators = null;
            }
            else
            {
                this.separators = valueSeparators.ToArray();
            }
        }

        // '=' means the value is required and ':' that it is optional; for "out=" this returns
        // Required.
        return separator == '=' ? ValueRequirement.Required : ValueRequirement.Optional;
    }

    // Collects the value separators written after the name, single characters or groups in braces
    private static void AddSeparators(string name, int end, ICollection<string> separators)
    {
        // start is the index after an open '{', or -1 outside braces; nested, stray or unclosed
        // braces throw.
        int start = -1;
        for (int i = end + 1; i < name.Length; i++)
        {
            switch (name[i])
            {
                case '{':
                    if (start != -1)
                    {
                        throw new ArgumentException(string.Format(StringResources.GetString(-495431776), name), StringResources.GetString(-495431860));
                    }
                    start = i + 1;
                    break;
                case '}':
                    if (start == -1)
                    {
                        throw new ArgumentException(string.Format(StringResources.GetString(-495431776), name), StringResources.GetString(-495431860));
                    }
                    separators.Add(name.Substring(start, i - start));
                    start = -1;
                    break;
                default:
                    // Outside braces each character is its own separator; for "v:{=>}x" the list
                    // gets "=>" and "x".
                    if (start == -1)
                    {
                        separators.Add(name[i].ToString());
                    }
                    break;
            }
        }
        if (start != -1)
        {
            throw new ArgumentException(string.Format(StringResources.GetString(-495431776), name), StringResources.GetString(-495431860));
        }
    }

    public void Bind(OptionContext context)
    {
        // ApplyValue reads the name and values left in the context; they are cleared only after it
        // returns, so if it throws the context keeps them.
        ApplyValue(context);
        context.SetOptionName(null);
        context.SetOption(null);
        context.GetOptionValues().Clear();
    }

    public override string ToString()
    {
        return GetName();
    }
}
