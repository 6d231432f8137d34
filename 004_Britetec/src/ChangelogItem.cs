/*
 * News item that groups changelog entries under one month. The key, in YYYY-MM form, is parsed
 * into Year and Month. AddChangelogEntry appends key/value pairs to an observable list and raises
 * Id and ShortDate to those of the highest-id entry added. MonthName renders the month in the
 * culture given by cultureName, and ToString flattens every field and entry into one line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Globalization;

namespace Britetec
{
    public sealed class ChangelogItem : AbstractNewsItem
    {
        /// <summary>
        /// Holds the cultureName argument, not the base langCode; MonthName uses it as the culture.
        /// </summary>
        private readonly string _languageCode;
        private int _month;
        private int _year;
        private ObservableCollection<KeyValuePair<string, string>> _logsList;

        public ChangelogItem(long id, string shortDate, string title, string key, string langCode, string cultureName) : base(id, shortDate, title, key, langCode)
        {
            // GetDate returns the pair as year then month; for example, a key ending in "-07"
            // gives Month 7. A malformed key makes the constructor throw.
            int[] monthYearOut = GetDate(key);
            Year = monthYearOut[0];
            Month = monthYearOut[1];
            _languageCode = cultureName ?? throw new System.ArgumentNullException(nameof(cultureName));
            LogsList = new ObservableCollection<KeyValuePair<string, string>>();
        }

        public int Month
        {
            get { return _month; }
            private set { _month = value; }
        }

        public int Year
        {
            get { return _year; }
            private set { _year = value; }
        }

        public string MonthName
        {
            get
            {
                // Months outside 1..12, which GetDate does not reject, give an empty string
                // instead of being passed to GetMonthName.
                if (Month < 1 || Month > 12)
                    return string.Empty;
                else
                    return CultureInfo.GetCultureInfo(_languageCode).DateTimeFormat.GetMonthName(Month);
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> LogsList
        {
            get { return _logsList; }
            private set { _logsList = value; }
        }

        /// <summary>
        /// Only the first two dash-separated parts are read, so any further parts are ignored.
        /// Conversion failures are rethrown as ArgumentException that names the bad part, and a
        /// null input throws from Split.
        /// </summary>
        public static int[] GetDate(string input) // format YYYY-MM
        {
            int[] monthYearOut = new int[2];

            string[] inputSplit = input.Split('-');
            if (inputSplit == null || inputSplit.Length < 2)
                throw new ArgumentException("Key's format is YYYY-MM");
            try
            {
                monthYearOut[0] = Convert.ToInt32(inputSplit[0]);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Key's format is YYYY-MM; YYYY is not numeric.", e);
            }
            try
            {
                monthYearOut[1] = Convert.ToInt32(inputSplit[1]);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Key's format is YYYY-MM; MM is not numeric.", e);
            }

            return monthYearOut;
        }

        public void AddChangelogEntry(long id, string shortDate, string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key was not supplied.");
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException("value was not supplied.");

            LogsList.Add(new KeyValuePair<string, string>(key, value));

            // Entries may arrive in any order. Id and ShortDate follow the highest id seen, so an
            // entry with id 12 arriving after one with id 15 only adds to the list.
            if (id > Id)
            {
                Id = id;
                ShortDate = shortDate;
            }
        }

        public override string ToString()
        {
            return string.Format("Month '{0}', Year '{1}', Id '{2}', NewsType '{3}', LangCode '{4}', ShortDate '{5}', AbsoluteUri '{6}', Logs {7}", Month, Year, Id, NewsType, LangCode, ShortDate, AbsoluteUri, LogListToString());
        }

        private string LogListToString()
        {
            if (LogsList.Count == 0)
                return string.Empty;

            StringBuilder combined = new StringBuilder();
            foreach (var kvp in LogsList)
                combined.Append(kvp.ToString() + " + ");

            // Each entry is followed by " + ". Cutting the last two characters removes the final
            // "+ ", so two entries give "[a, b] + [c, d] ".
            combined = combined.Remove(combined.Length - 2, 2);

            return combined.ToString();
        }
    }
}
