/*
 * Turns a support opening schedule given in headquarters time into local-time open and close pairs
 * for one week. The constructor takes the date from the HQ timestamp and the time of day from
 * open_on and close_on. It spreads these over the listed weekdays, subtracts the HQ offset to
 * reach UTC, converts to the machine's zone, and stores the sorted pairs. IsOpenNow, NextOpenTime
 * and NextCloseTime walk those pairs in order, and ToString builds a localized one-line summary.
 * ATSupportScheduleJsonParser is the raw JSON shape that FromJson feeds into the constructor.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

using Britetec.Properties;

namespace Britetec.Controllers
{
    /// <summary>
    /// The parameterless constructor lets Newtonsoft.Json create the object before it fills the
    /// fields.
    /// </summary>
    public sealed class ATSupportScheduleJsonParser
    {
        [Newtonsoft.Json.JsonProperty("open_on")]
        public string open_on;

        [Newtonsoft.Json.JsonProperty("close_on")]
        public string close_on;

        [Newtonsoft.Json.JsonProperty("days")]
        public string days;

        [Newtonsoft.Json.JsonProperty("AT_HQ_datetime")]
        public string AT_HQ_datetime;

        public ATSupportScheduleJsonParser(string open_on, string close_on, string days, string AT_HQ_datetime)
        {
            this.open_on = open_on;
            this.close_on = close_on;
            this.days = days;
            this.AT_HQ_datetime = AT_HQ_datetime;
        }

        public ATSupportScheduleJsonParser()
        {

        }
    }

    public sealed class ATSupportSchedule
    {
        public string open_on;
        public string close_on;
        public string days_counter;
        public string AT_HQ_datetime;

        /// <summary>
        /// Holds one (begin, end) pair per open day, in local time and in weekday order from
        /// Monday, because the day numbers are sorted first. The lookups below depend on that
        /// order.
        /// </summary>
        private List<(DateTime begin, DateTime end)> openHours;

        public ATSupportSchedule(string open_on, string close_on, string days_counter, string AT_HQ_datetime)
        {
            this.open_on = open_on;
            this.close_on = close_on;
            this.days_counter = days_counter;
            this.AT_HQ_datetime = AT_HQ_datetime;

            // Gives the whole-hour offset of the HQ timestamp; for example, a timestamp ending in
            // +02:00 gives 2. It is subtracted later to reach UTC.
            int timezoneTimeDiff = this.TimeZoneStringToInt(AT_HQ_datetime);

            // The date is the headquarters one, as written in AT_HQ_datetime. Only the time of day
            // comes from open_on and close_on.
            DateTime openOnDT = this.DateTimeToLocal(AT_HQ_datetime, open_on);
            DateTime closeOnDT = this.DateTimeToLocal(AT_HQ_datetime, close_on);

            // Holds comma-separated weekday numbers, Monday 1 to Sunday 7, as SetDayOfWeekForDT
            // counts them. A non-numeric item makes int.Parse throw out of the constructor.
            var days_open_counter = Array.ConvertAll(days_counter.Split(',') as string[], int.Parse).ToList();
            days_open_counter.Sort();

            List<DateTime> timeOpen = SetDayOfWeekForDT(openOnDT, days_open_counter);
            List<DateTime> timeClose = SetDayOfWeekForDT(closeOnDT, days_open_counter);

            // Subtracting the HQ offset turns HQ clock times into UTC; for example, 09:00 at
            // +02:00 becomes 07:00.
            List<DateTime> timeOpenDSTFix = AdjustForDSTIfAny(timeOpen, timezoneTimeDiff);
            List<DateTime> timeCloseDSTFix = AdjustForDSTIfAny(timeClose, timezoneTimeDiff);

            List<DateTime> UTC2LocalTimeOpen = ConvertAllUTC2Local(timeOpenDSTFix);
            List<DateTime> UTC2LocalTimeClose = ConvertAllUTC2Local(timeCloseDSTFix);

            this.openHours = ToSpanList(UTC2LocalTimeOpen, UTC2LocalTimeClose);
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static ATSupportSchedule FromJson(ATSupportScheduleJsonParser asp)
        {
            return new ATSupportSchedule(asp.open_on, asp.close_on, asp.days, asp.AT_HQ_datetime);
        }

        public override string ToString()
        {
            if (openHours == null || openHours.Count < 1)
                return string.Empty;

            try
            {
                // The label spans the first open day to the last, but both times come from the
                // first pair, so every day is shown with the first day's hours.
                string begDOW = DowToString(openHours[0].begin.DayOfWeek);
                string endDOW = DowToString(openHours[openHours.Count - 1].end.DayOfWeek);

                TimeSpan begTime = openHours[0].begin.TimeOfDay;
                TimeSpan endTime = openHours[0].end.TimeOfDay;

                // Only whole hours of the local offset are shown. Zero prints as "0" with no sign,
                // and negative values carry their own minus.
                int utcOffset = System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
                string tz = string.Format("{0}{1}", utcOffset > 0 ? "+" : string.Empty, utcOffset);

                return string.Format(Resources.OpeningHours,
                    begDOW, begTime.Hours.ToString("00"), begTime.Minutes.ToString("00"), begTime.Seconds.ToString("00"),
                    endDOW, endTime.Hours.ToString("00"), endTime.Minutes.ToString("00"), endTime.Seconds.ToString("00"),
                    tz);
            }
            catch (Exception e)
            {
                _logger.Error("Unable to parse opening schedule, exception : {0}", e.Message);
                _logger.Error("Opening schedule will not be displayed.");
                return string.Empty;
            }
        }

        public List<(DateTime begin, DateTime end)> ToSpanList(List<DateTime> begin, List<DateTime> end)
        {
            if (begin == null)
                throw new ArgumentNullException("begin input list is null.");
            if (end == null)
                throw new ArgumentNullException("end input list is null.");
            if (begin.Count != end.Count)
                throw new ArgumentException("Input lists sizes mismatch.");

            List<(DateTime begin, DateTime end)> span = new List<(DateTime, DateTime)>();

            // Pairs items by index, which is why the lengths must match.
            for (int i = 0; i < begin.Count; i++)
            {
                span.Add((begin[i], end[i]));
            }

            return span;
        }

        public List<DateTime> ConvertAllUTC2Local(List<DateTime> input)
        {
            if (input == null)
                throw new ArgumentNullException("input is null.");

            List<DateTime> output = new List<DateTime>();

            // Values built by the constructor have Kind Unspecified, which ConvertTime treats as
            // UTC here. An input with Kind Local would make ConvertTime throw.
            foreach (DateTime dt in input)
                output.Add(TimeZoneInfo.ConvertTime(dt, TimeZoneInfo.Utc, TimeZoneInfo.Local));

            return output;
        }

        public List<DateTime> AdjustForDSTIfAny(List<DateTime> input, int timeZoneTimeDifference)
        {
            if (input == null)
                throw new ArgumentNullException("input is null.");

            List<DateTime> output = new List<DateTime>();

            // Shifts every time by minus the given hours; with -5, each time moves five hours
            // later.
            foreach (DateTime inDt in input)
                output.Add(inDt.AddHours(-timeZoneTimeDifference));

            return output;
        }

        public int TimeZoneStringToInt(string dt)
        {
            if (dt == null)
                throw new ArgumentNullException("dt is null.");

            try
            {
                // Reads the sign six characters from the end, so the string must end in ±hh:mm;
                // for example, "-05:00" gives -5. Offset minutes are dropped. Any failure,
                // including a string shorter than six characters, becomes an ArgumentException.
                switch (dt[dt.Length - 6])
                {
                    case '-':
                        return 0 - TimeSpan.Parse(dt.Substring(dt.Length - 5)).Hours;
                    case '+':
                        return TimeSpan.Parse(dt.Substring(dt.Length - 5)).Hours;
                    default:
                        throw new ArgumentException("Timezone Difference parsing error.");
                }
            }
            catch (Exception e)
            {
                throw new ArgumentException("Timezone Difference parsing error.", e);
            }
        }

        public DateTime DateTimeToLocal(string dtdate, string dttime)
        {
            // The DateTime property drops the offset and keeps the date as written in the
            // timestamp. Only that date is used; the time comes from dttime.
            DateTime dtDt = System.DateTimeOffset.Parse(dtdate).DateTime;
            TimeSpan dtTs = System.TimeSpan.Parse(dttime);

            return new DateTime(dtDt.Year, dtDt.Month, dtDt.Day, dtTs.Hours, dtTs.Minutes, dtTs.Seconds);
        }

        public List<DateTime> SetDayOfWeekForDT(DateTime dt, List<int> DOWs)
        {
            if (DOWs == null)
                throw new ArgumentNullException("DOW : Days of the week input list is null.");

            List<DateTime> dowDtList = new List<DateTime>();
            // Counts Monday as 1 and Sunday as 7, so each requested day lands in the
            // Monday-to-Sunday week that holds dt. For example, a Wednesday (3) with day 1 moves
            // back two days.
            int dtDow = dt.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dt.DayOfWeek;

            foreach (int day in DOWs)
                dowDtList.Add(dt.AddDays(day - dtDow));

            return dowDtList;
        }

        public bool IsOpenNow(DateTime now)
        {
            // Relies on the sorted order: the first pair whose end is still ahead decides, and
            // being before its begin means closed. A time past every end gives false.
            foreach ((DateTime begin, DateTime end) in openHours)
            {
                if (now < begin)
                    return false;
                else if (now < end)
                    return true;
                else
                    continue;
            }

            return false;
        }

        public TimeSpan NextOpenTime()
        {
            if (openHours == null)
                throw new NullReferenceException("Opening hours list is null.");

            DateTime now = DateTime.Now;

            // Returns the time until the first begin later than now. The pairs cover only the week
            // of the HQ date, so once that week is over the result is TimeSpan.MaxValue.
            foreach ((DateTime begin, _) in openHours)
            {
                if (begin > now)
                    return begin - now;
            }

            return TimeSpan.MaxValue;
        }

        public TimeSpan NextCloseTime()
        {
            if (openHours == null)
                throw new NullReferenceException("Opening hours list is null.");

            DateTime now = DateTime.Now;

            // During open hours, the first end still ahead is the current day's closing. The
            // result is TimeSpan.MaxValue once all ends have passed.
            foreach ((_, DateTime end) in openHours)
            {
                if (end > now)
                    return end - now;
            }

            return TimeSpan.MaxValue;
        }

        private string DowToString(DayOfWeek dow)
        {
            switch (dow)
            {
                case DayOfWeek.Monday: return Resources.Monday;
                case DayOfWeek.Tuesday: return Resources.Tuesday;
                case DayOfWeek.Wednesday: return Resources.Wednesday;
                case DayOfWeek.Thursday: return Resources.Thursday;
                case DayOfWeek.Friday: return Resources.Friday;
                case DayOfWeek.Saturday: return Resources.Saturday;
                case DayOfWeek.Sunday: return Resources.Sunday;
                default:
                    {
                        _logger.Error("Unable to parse day of week.");
                        return null;
                    }
            }
        }
    }
}
