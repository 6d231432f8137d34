/*
 * Groups the changelog entries of one month. Year and month come from an id of the form
 * year-month, and entries are kept as version/model pairs in an observable list. Each added entry
 * can move the item's Id and date to the newest one. MonthName localizes the month through the
 * stored culture name, and ToString formats all of it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Britetec {
    /// <summary>
    /// This class handles news item
    /// </summary>
    public sealed class ChangelogItem : AbstractNewsItem {
        #region fields
        /// <summary>
        /// This is the culture name used only for MonthName. It is separate from lang, which goes
        /// to the base class.
        /// </summary>
        private readonly string language;
        private int month;
        private int year;
        private ObservableCollection<KeyValuePair<string, string>> logsList; // <version number, model>
        #endregion

        #region core
        public ChangelogItem(long id, string date, string lang, string Id, string title, string language) :
            base(id, date, lang, Id, title) {
            // Parsing runs before the language check, so a malformed id throws ArgumentException
            // even when language is null.
            int[] yearMonth = ParseIntChangelogDate(Id);
            Year = yearMonth[0];
            Month = yearMonth[1];
            this.language = language ?? throw new ArgumentNullException(am.st(-495332287));
            LogsList = new ObservableCollection<KeyValuePair<string, string>>();
        }
        #endregion core

        #region properties
        public int Month {
            get => month;
            private set {
                month = value;
            }
        }

        public int Year {
            get => year;
            private set {
                year = value;
            }
        }

        public string MonthName {
            get {
                if (Month < 1 || Month > 12)
                    return string.Empty;
                // language must be a known culture name. An unknown one makes GetCultureInfo throw
                // when MonthName is read.
                return CultureInfo.GetCultureInfo(language).DateTimeFormat.GetMonthName(Month);
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> LogsList {
            get => logsList;
            private set => logsList = value;
        }
        #endregion properties

        #region methods

        /// <summary>
        /// Splits on '-' and converts the first two parts, so an id like "10-4" gives {10, 4}.
        /// Further parts are ignored. A missing, empty or non-numeric part throws ArgumentException
        /// wrapping the cause.
        /// </summary>
        public static int[] ParseIntChangelogDate(string changelogId) {
            int[] yearMonth = new int[2];
            string[] idSplitt = changelogId.Split(new char[] { '-' });
            if (idSplitt == null || idSplitt.Length < 2)
                throw new ArgumentException(am.st(-495332274));
            try {
                yearMonth[0] = Convert.ToInt32(idSplitt[0]);
            } catch (Exception e) {
                throw new ArgumentException(am.st(-495332258), e);
            }
            try {
                yearMonth[1] = Convert.ToInt32(idSplitt[1]);
            } catch (Exception e) {
                throw new ArgumentException(am.st(-495332347), e);
            }
            return yearMonth;
        }

        public void AddChanglog(long id, string date, string version, string model) {
            if (string.IsNullOrEmpty(version))
                throw new ArgumentNullException(am.st(-495332109));
            if (string.IsNullOrEmpty(model))
                throw new ArgumentNullException(am.st(-495332104));
            // Pairs are not checked for duplicates, so the same version and model can be listed
            // twice.
            logsList.Add(new KeyValuePair<string, string>(version, model));
            // Only a larger id replaces the item's Id and ShortDate, so the item reports its
            // newest entry whatever the order of adds.
            if (id > Id) {
                Id = id;
                ShortDate = date;
            }
        }

        public override string ToString() {
            return
                string.Format(am.st(-495332155), Month, Year,
                    Id, NewsType, LangCode, ShortDate, AbsoluteUri, TranslateLogsListToString());
        }

        private string TranslateLogsListToString() {
            if (logsList.Count == 0)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in logsList) {
                sb.Append(kvp.ToString() + am.st(-495332214));
            }
            // Trims the last two characters off the joined text.
            sb = sb.Remove(sb.Length - 2, 2);
            return sb.ToString();
        }

        #endregion methods
    }
}
