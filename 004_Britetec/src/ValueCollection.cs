/*
 * Holds the raw string values collected for the option currently being parsed, in a list tied to
 * an OptionContext. Most members forward straight to an inner List<string>. Only reads through the
 * indexer check the values against the context's current option, its maximum count and whether a
 * value is required. ToList and ToArray return copies, and ToString joins the values with a
 * separator read from the string resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class ValueCollection : IList, ICollection, IEnumerable, IList<string>, ICollection<string>, IEnumerable<string>
{
    /// <summary>
    /// Read on every indexed get to find the current option and its name.
    /// </summary>
    private OptionContext context;
    private List<string> values = new List<string>();

    internal ValueCollection(OptionContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// The non-generic ICollection and IList members forward to the list viewed through the same
    /// interfaces.
    /// </summary>
    void ICollection.CopyTo(Array array, int index)
    {
        ((ICollection)values).CopyTo(array, index);
    }

    bool ICollection.IsSynchronized
    {
        get
        {
            return ((ICollection)values).IsSynchronized;
        }
    }

    object ICollection.SyncRoot
    {
        get
        {
            return ((ICollection)values).SyncRoot;
        }
    }

    public void Add(string item)
    {
        values.Add(item);
    }

    public void Clear()
    {
        values.Clear();
    }

    public bool Contains(string item)
    {
        return values.Contains(item);
    }

    public void CopyTo(string[] array, int arrayIndex)
    {
        values.CopyTo(array, arrayIndex);
    }

    public bool Remove(string item)
    {
        return values.Remove(item);
    }

    public int Count
    {
        get
        {
            return values.Count;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            return false;
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return values.GetEnumerator();
    }

    public IEnumerator<string> GetEnumerator()
    {
        return values.GetEnumerator();
    }

    int IList.Add(object value)
    {
        return ((IList)values).Add(value);
    }

    bool IList.Contains(object value)
    {
        return ((IList)values).Contains(value);
    }

    int IList.IndexOf(object value)
    {
        return ((IList)values).IndexOf(value);
    }

    void IList.Insert(int index, object value)
    {
        ((IList)values).Insert(index, value);
    }

    void IList.Remove(object value)
    {
        ((IList)values).Remove(value);
    }

    void IList.RemoveAt(int index)
    {
        ((IList)values).RemoveAt(index);
    }

    bool IList.IsFixedSize
    {
        get
        {
            return false;
        }
    }

    object IList.this[int index]
    {
        get
        {
            // Goes through the typed indexer, so non-generic reads get the same checks.
            return this[index];
        }
        set
        {
            ((IList)values)[index] = value;
        }
    }

    public int IndexOf(string item)
    {
        return values.IndexOf(item);
    }

    public void Insert(int index, string item)
    {
        values.Insert(index, item);
    }

    public void RemoveAt(int index)
    {
        values.RemoveAt(index);
    }

    // Checks that a value may be read at this index for the current option
    private void AssertValid(int index)
    {
        // Reading fails in three cases: no option is current, the index is at or beyond the
        // option's value count, or a required value was not supplied at that index. The last case
        // throws an OptionException with a localized message naming the option.
        if (context.GetOption() == null)
        {
            throw new InvalidOperationException(StringResources.GetString(-495433157));
        }
        if (index >= context.GetOption().GetValueCount())
        {
            throw new ArgumentOutOfRangeException(StringResources.GetString(-495433185));
        }
        if (context.GetOption().GetValueRequirement() == ValueRequirement.Required && index >= values.Count)
        {
            throw new OptionException(
                string.Format(context.GetOptionSet().GetMessageLocalizer().Invoke(StringResources.GetString(-495432988)), context.GetOptionName()),
                context.GetOptionName());
        }
    }

    public string this[int index]
    {
        get
        {
            AssertValid(index);
            // An optional value that was allowed but not given reads as null; for a ':' option
            // with count 2 and one value, index 1 returns null.
            if (index < values.Count)
            {
                return values[index];
            }
            return null;
        }
        set
        {
            // Setting writes straight to the list without those checks.
            values[index] = value;
        }
    }

    public List<string> ToList()
    {
        return new List<string>(values);
    }

    public string[] ToArray()
    {
        return values.ToArray();
    }

    public override string ToString()
    {
        return string.Join(StringResources.GetString(-495332214), values.ToArray());
    }
}
