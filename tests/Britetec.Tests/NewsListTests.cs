/*
 * Checks how news changelog entries are grouped by month. A month item gathers its entries and
 * takes on the id and date of the newest one. Dates or entries that cannot be read are refused.
 */
using System;
using Xunit;

namespace Britetec.Tests
{
    public class NewsListTests
    {
        // The news list shows one changelog item per month of the feed's changelog entries
        // (MainWindow's news fetch); the month takes the id and date of its newest entry.
        [Fact]
        public void AChangelogMonthGathersItsEntriesAndFollowsTheNewest()
        {
            // GetDate gives the year and month of a date string and ignores the day.
            Assert.Equal(new[] { 2023, 7 }, ChangelogItem.GetDate("2023-07-15"));
            var month = new ChangelogItem(4, "changelog", "en", "2023-07-02", "http://127.0.0.1/news/4", "en-US");
            // The entries are added out of date order. The latest date, id 9, sets the month's id
            // and date, not the last entry added, id 6, and all three entries are kept.
            month.AddChangelogEntry(4, "2023-07-02", "2.1", "Model A");
            month.AddChangelogEntry(9, "2023-07-20", "2.2", "Model B");
            month.AddChangelogEntry(6, "2023-07-10", "2.1", "Model C");

            Assert.Equal(9, month.Id);
            Assert.Equal("2023-07-20", month.ShortDate);
            Assert.Equal(3, month.LogsList.Count);
            Assert.Equal("July", month.MonthName);
        }

        [Fact]
        public void AChangelogDateOrEntryThatCannotBeReadIsRefused()
        {
            Assert.Throws<ArgumentException>(() => ChangelogItem.GetDate("2023"));
            Assert.Throws<ArgumentException>(() => ChangelogItem.GetDate("2023-xx"));
            // The constructor parses its date, so a text that is not a date fails before any entry
            // can be added.
            Assert.Throws<ArgumentException>(() => new ChangelogItem(1, "changelog", "en", "July", "http://127.0.0.1/news/1", "en-US"));
            var month = new ChangelogItem(1, "changelog", "en", "2023-07-01", "http://127.0.0.1/news/1", "en-US");
            // An empty version throws ArgumentNullException, and the refused entry is not kept in
            // the list.
            Assert.Throws<ArgumentNullException>(() => month.AddChangelogEntry(2, "2023-07-02", string.Empty, "Model A"));
            Assert.Empty(month.LogsList);
            // Month zero does not throw; it only gives an empty month name.
            Assert.Equal(string.Empty, new ChangelogItem(1, "changelog", "en", "2023-00", "http://127.0.0.1/news/1", "en-US").MonthName);
        }
    }
}
