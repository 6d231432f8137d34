// Stands in for PWLib.Config, the settings files of PWLib: a group of named settings read from and
// written to a text file of "Name = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PWLib.Config
{
    /// <summary>Texts of the user interface in the chosen language (the program only names the class).</summary>
    public static class Language
    {
    }

    public abstract class SettingBase
    {
        public string Name { get; protected set; }
        public abstract string Text { get; set; }
    }

    public class Setting<T> : SettingBase
    {
        public T Value;

        public Setting(string name, T defaultValue)
        {
            Name = name;
            Value = defaultValue;
        }

        public override string Text
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static implicit operator T(Setting<T> setting) => setting.Value;

        public override string ToString() => Text;
    }

    /// <summary>An enum setting stored under the text given for each value.</summary>
    public class EnumSetting<T> : Setting<T> where T : struct
    {
        readonly Dictionary<T, string> _choices;

        public EnumSetting(string name, T defaultValue, Dictionary<T, string> choices) : base(name, defaultValue)
        {
            _choices = choices;
        }

        public override string Text
        {
            get => _choices[Value];
            set
            {
                var match = _choices.Where(c => string.Equals(c.Value, value, StringComparison.OrdinalIgnoreCase)).ToList();
                if (match.Count == 0) throw new FormatException($"'{value}' is no choice of {Name}");
                Value = match[0].Key;
            }
        }
    }

    public class SettingsGroup
    {
        public string DefaultFilename;
        public string DefaultDirectory;
        readonly List<SettingBase> _settings = new List<SettingBase>();

        public string DefaultPath => Path.Combine(DefaultDirectory, DefaultFilename);

        protected Setting<T> Add<T>(string name, T defaultValue)
        {
            var setting = new Setting<T>(name, defaultValue);
            _settings.Add(setting);
            return setting;
        }

        protected void Add<T>(ref EnumSetting<T> field, string name, T defaultValue, Dictionary<T, string> choices) where T : struct
        {
            field = new EnumSetting<T>(name, defaultValue, choices);
            _settings.Add(field);
        }

        /// <summary>Reads the default file; false when there is none (the defaults stay).</summary>
        public bool Load() => Load(DefaultPath);

        public bool Load(string path)
        {
            if (!File.Exists(path)) return false;
            foreach (var line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0 || line.TrimStart().StartsWith("#")) continue;
                var name = line.Substring(0, eq).Trim();
                var setting = _settings.FirstOrDefault(s => s.Name == name);
                if (setting != null) setting.Text = line.Substring(eq + 1).Trim();
            }
            return true;
        }

        public void Save() => Save(DefaultPath);

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, _settings.Select(s => $"{s.Name} = {s.Text}"));
        }
    }
}
