/*
 * Keeps per-user settings and brand usage statistics in the current user's registry, under a key
 * built from the assembly publisher and product. The ShowFavorites flag is read from and written
 * to the registry on every access. Usage records are cached in a static dictionary that _syncDict
 * loads lazily on first access, and each LogUsage call then writes through to the registry.
 * Listeners register plain Action callbacks: favorites listeners run after every ShowFavorites
 * set, and count listeners run after ClearRecords.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using NLog;

#nullable enable
namespace Britetec.Tools
{
    public static class BrandUsageStore
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null means the records have not been loaded yet; an empty dictionary means they were
        /// loaded and there are none.
        /// </summary>
        private static Dictionary<int, Usage>? _dict;

        #region Events and Event Invocation

        /// <summary>
        /// Subscriptions are combined into a multicast delegate; removing an action that was never
        /// added leaves it unchanged.
        /// </summary>
        public static void AddCountUpdated(Action action) { _countUpdated += action; }
        public static void RemoveCountUpdated(Action action) { _countUpdated -= action; }

        private static Action? _countUpdated;

        public static void AddFavoritesUpdated(Action action) { _favoritesUpdated += action; }
        public static void RemoveFavoritesUpdated(Action action) { _favoritesUpdated -= action; }

        private static Action? _favoritesUpdated;

        #endregion Events and Event Invocation


        /// <summary>
        /// Defaults to true. A missing key or value, an unparsable string, or any registry
        /// exception all give true; only a stored string that parses as false gives false.
        /// </summary>
        public static bool ShowFavorites
        {
            get
            {
                bool showFavorites = false;
                bool result;
                try
                {
                    using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                        $@"Software\{AssemblyInfo.Publisher}\{AssemblyInfo.Product}");
                    string? value = key?.GetValue(@"ShowFavorites") as string;
                    result = value == null || !bool.TryParse(value, out showFavorites) || showFavorites;
                }
                catch (Exception e)
                {
                    Log.Error(e,
                        "Failed to get HKCU\\Software\\Fabrikam Ltd.\\Fabrikam Tuner 2\\ShowFavorites, returning unknown.");
                    result = true;
                }

                return result;
            }

            set
            {
                try
                {
                    using RegistryKey key =
                        Registry.CurrentUser.CreateSubKey($@"Software\{AssemblyInfo.Publisher}\{AssemblyInfo.Product}");
                    // The flag is stored as the text from bool.ToString ("True" or "False"), which
                    // bool.TryParse in the getter reads back regardless of case.
                    key.SetValue(@"ShowFavorites", value.ToString(), RegistryValueKind.String);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to set HKCU\\Software\\Fabrikam Ltd.\\Fabrikam Tuner 2\\ShowFavorites!");
                }

                // The info log line and the favorites callback run even when the registry write
                // above failed.
                Log.Info("HKCU\\Software\\Fabrikam Ltd.\\Fabrikam Tuner 2\\ShowFavorites set to {value}", value ? @"true" : @"false");
                _favoritesUpdated?.Invoke();
            }
        }

        /// <summary>
        /// A brand's usage count and the UTC tick stamp of its most recent use.
        /// </summary>
        public sealed class Usage
        {
            public int Count { get; set; }

            public long LastUseTicks { get; set; }
        }

        /// <summary>
        /// Returns the live cached dictionary behind a read-only interface, so later LogUsage calls
        /// show through it.
        /// </summary>
        public static IReadOnlyDictionary<int, Usage> GetCopy() { _syncDict(); return _dict!; }

        public static bool HasRecords() { _syncDict(); return _dict!.Count > 0; }

        public static void ClearRecords()
        {
            // The cache is set to empty before the delete. It therefore counts as loaded, and
            // later reads do not reload from the registry even if the delete fails.
            _dict = new();
            try
            {
                // Passing false suppresses the exception when the key does not exist.
                Registry.CurrentUser.DeleteSubKeyTree(
                    $@"Software\{AssemblyInfo.Publisher}\{AssemblyInfo.Product}\BrandUsage",
                    false);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to delete HKCU\\Software\\Fabrikam Ltd.\\Fabrikam Tuner 2\\BrandUsage!");
            }

            Log.Info("Cleared HKCU\\Software\\Fabrikam Ltd.\\Fabrikam Tuner 2\\BrandUsage.");
            // The count callback runs whether or not the delete succeeded.
            _countUpdated?.Invoke();
        }

        /// <summary>
        /// Raises the brand's count, stamps the current UTC time, and writes the record as
        /// "count;ticks" under the brand id. For example, brand 42 used for the third time is
        /// stored as value "42" with text "3;" followed by the tick value.
        /// </summary>
        public static void LogUsage(int idBrand)
        {
            _syncDict();
            if (!_dict!.TryGetValue(idBrand, out Usage? usage))
            {
                usage = new Usage();
                _dict[idBrand] = usage;
            }
            // The cache is updated before the registry write, so a failed write still leaves the
            // in-memory count raised.
            ++usage.Count;
            usage.LastUseTicks = DateTime.UtcNow.Ticks;
            try
            {
                using RegistryKey key =
                    Registry.CurrentUser.CreateSubKey(
                        $@"Software\{AssemblyInfo.Publisher}\{AssemblyInfo.Product}\BrandUsage");
                key.SetValue(
                    idBrand.ToString(CultureInfo.InvariantCulture),
                    string.Format(CultureInfo.InvariantCulture, @"{0};{1}", usage.Count, usage.LastUseTicks),
                    RegistryValueKind.String);
            }
            catch (Exception e)
            {
                Log.Error(e,
                    "HKCU\\Software\\Fabrikam Ltd.\\Fabrikam Tuner 2\\BrandUsage\\{brand} failed to log usage!",
                    idBrand);
            }
        }

        /// <summary>
        /// Loads the cache at most once. The empty dictionary is assigned before reading, so a
        /// missing key or a read exception leaves an empty, already-loaded cache instead of a retry
        /// on the next call.
        /// </summary>
        private static void _syncDict()
        {
            if (_dict != null)
            {
                return;
            }
            _dict = new();

            try
            {
                using RegistryKey? key =
                    Registry.CurrentUser.OpenSubKey(
                        $@"Software\{AssemblyInfo.Publisher}\{AssemblyInfo.Product}\BrandUsage");
                if (key == null)
                {
                    return;
                }
                foreach (string valueName in key.GetValueNames())
                {
                    string[]? split = (key.GetValue(valueName) as string)?.Split(';');
                    // A record needs a string value with exactly two ';'-separated parts, an
                    // integer value name, an int count and a long tick value. For example, name
                    // "7" with "5;1234" loads as count 5 and ticks 1234.
                    if (split != null
                        && split.Length == 2
                        && int.TryParse(valueName, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                        && int.TryParse(
                            split[0],
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out int intOut)
                        && long.TryParse(
                            split[1],
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out long longOut))
                    {
                        Usage usage = new()
                        {
                            Count = intOut,
                            LastUseTicks = longOut,
                        };
                        // If two names parse to the same id, such as "7" and "07", the one read
                        // later overwrites the earlier one.
                        _dict[id] = usage;
                    }
                    else
                    {
                        // The malformed entry is left out of the cache.
                        Log.Warn(@"{value} in .\BrandUsage is malformed, removing it!", valueName);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to load data from Brands .\\BrandUsage key!");
            }
        }
    }
}
