using System;

// Added: the parts of the command-line option parser that CommandLineOption and ValueCollection
// use and that no file holds: the value requirement, the option set with its message localizer and
// categories, the binding context and the option error.

public enum ValueRequirement
{
    None,
    Optional,
    Required,
}

/// <summary>
/// The option set, with only what its options use: the localizer applied to error messages, and
/// Category, a heading among the options that takes no value.
/// </summary>
public class OptionSet
{
    private readonly Func<string, string> messageLocalizer;

    public OptionSet()
        : this(message => message)
    {
    }

    public OptionSet(Func<string, string> messageLocalizer)
    {
        this.messageLocalizer = messageLocalizer ?? throw new ArgumentNullException(nameof(messageLocalizer));
    }

    public Func<string, string> GetMessageLocalizer()
    {
        return messageLocalizer;
    }

    public sealed class Category : CommandLineOption
    {
        public Category(string description)
            : base(description, description, 0)
        {
        }

        protected override void ApplyValue(OptionContext context)
        {
            throw new NotSupportedException();
        }
    }
}

/// <summary>
/// The option being bound, the name it was given under and the values gathered for it.
/// </summary>
public sealed class OptionContext
{
    private readonly OptionSet optionSet;
    private readonly ValueCollection optionValues;
    private CommandLineOption option;
    private string optionName;

    public OptionContext(OptionSet optionSet)
    {
        this.optionSet = optionSet;
        optionValues = new ValueCollection(this);
    }

    public OptionSet GetOptionSet()
    {
        return optionSet;
    }

    public CommandLineOption GetOption()
    {
        return option;
    }

    public void SetOption(CommandLineOption value)
    {
        option = value;
    }

    public string GetOptionName()
    {
        return optionName;
    }

    public void SetOptionName(string value)
    {
        optionName = value;
    }

    public ValueCollection GetOptionValues()
    {
        return optionValues;
    }
}

public sealed class OptionException : Exception
{
    private readonly string optionName;

    public OptionException(string message, string optionName)
        : base(message)
    {
        this.optionName = optionName;
    }

    public OptionException(string message, string optionName, Exception innerException)
        : base(message, innerException)
    {
        this.optionName = optionName;
    }

    public string GetOptionName()
    {
        return optionName;
    }
}
