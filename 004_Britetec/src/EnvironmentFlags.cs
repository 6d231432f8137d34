using System;
using System.Collections.Generic;

namespace Britetec
{
    /// <summary>
    /// Added: the program's command-line flags, which App registers and reads at start. Each flag is
    /// a CommandLineOption whose action gets the flag's name when it is given ("-dev", "--dev" or
    /// "/dev"), null when it is switched off ("-dev-"), or the value of a flag that takes one
    /// ("-name=value").
    /// </summary>
    public sealed class EnvironmentFlags
    {
        private readonly OptionSet optionSet = new OptionSet();
        private readonly Dictionary<string, CommandLineOption> flags = new Dictionary<string, CommandLineOption>();

        public void AddEnvironmentFlag(string prototype, string description, Action<string> action)
        {
            var flag = new EnvironmentFlag(prototype, description, action);
            foreach (string name in flag.GetNames())
            {
                flags.Add(name, flag);
            }
        }

        /// <summary>
        /// Applies the flags in order; an argument that is no known flag, or a flag given without
        /// its value, throws after the flags before it were applied.
        /// </summary>
        public void ParseParameters(string[] args)
        {
            var context = new OptionContext(optionSet);
            foreach (string arg in args)
            {
                string name = arg.StartsWith("--") ? arg.Substring(2) : arg.StartsWith("-") || arg.StartsWith("/") ? arg.Substring(1) : null;
                string value = null;
                int separator = name?.IndexOfAny(new[] { '=', ':' }) ?? -1;
                if (separator >= 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }

                bool switchedOff = false;
                if (name != null && !flags.ContainsKey(name) && name.EndsWith("-"))
                {
                    name = name.Substring(0, name.Length - 1);
                    switchedOff = true;
                }

                if (name == null || !flags.TryGetValue(name, out CommandLineOption flag))
                {
                    throw new EnvironmentFlagException(string.Format("Unknown command-line flag '{0}'.", arg));
                }

                context.SetOption(flag);
                context.SetOptionName(name);
                if (flag.GetValueRequirement() == ValueRequirement.None)
                {
                    context.GetOptionValues().Add(switchedOff ? null : name);
                }
                else if (value != null)
                {
                    context.GetOptionValues().Add(value);
                }

                try
                {
                    flag.Bind(context);
                }
                catch (OptionException e)
                {
                    context.GetOptionValues().Clear();
                    throw new EnvironmentFlagException(string.Format("Command-line flag '{0}' needs a value.", arg), e);
                }
            }
        }

        private sealed class EnvironmentFlag : CommandLineOption
        {
            private readonly Action<string> action;

            public EnvironmentFlag(string prototype, string description, Action<string> action)
                : base(prototype, description)
            {
                this.action = action ?? throw new ArgumentNullException(nameof(action));
            }

            protected override void ApplyValue(OptionContext context)
            {
                action(context.GetOptionValues()[0]);
            }
        }
    }

    public sealed class EnvironmentFlagException : Exception
    {
        public EnvironmentFlagException(string message)
            : base(message)
        {
        }

        public EnvironmentFlagException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
