/*
 * Turns a support desk's weekly hours into open/close pairs in this machine's local time. The
 * inputs are open and close times, a comma list of weekday numbers, and the desk's own clock with
 * its UTC offset. The constructor runs the whole pipeline once: it parses the offset and both
 * times, places them on each listed weekday of the clock's week, subtracts the offset to reach
 * UTC, converts to local time, and pairs opens with closes by index. IsOpen and the countdown
 * methods walk those pairs in weekday order, and ToString renders them with localized day names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Britetec.Controllers
{
    public sealed class ATSupportSchedule
    {
        public string closeOn;
        public string openOn;
        public string days;
        public string wallclock;

        private List<(DateTime open, DateTime close)> openHours;
        private static Logger log = NLog.LogManager.GetCurrentClassLogger();

        public ATSupportSchedule(string openOn, string closeOn, string days, string wallClock)
        {
            this.closeOn = closeOn;
            this.openOn = openOn;
            this.days = days;
            this.wallclock = wallClock;

            int offset = CalcTimeOffset(wallclock);
            DateTime open = CalcDateTime(wallclock, this.openOn);
            DateTime close = CalcDateTime(wallclock, this.closeOn);
            // int.Parse throws on a non-numeric entry. Sorting puts the pairs in weekday order,
            // which IsOpen depends on. Duplicate day numbers are kept and yield duplicate pairs.
            List<int> intDays = days.Split(new char[] { ',' }).Select(x => int.Parse(x)).ToList();
            intDays.Sort();
            List<DateTime> closeList = CombineDateTimeDays(close, intDays);
            List<DateTime> openList = CombineDateTimeDays(open, intDays);
            // With offset +2 an opening at 09:00 becomes 07:00, which is UTC;
            // CovertToLocalTimeZones then moves it into the machine's zone.
            List<DateTime> closeListShifted = ShiftByOffset(closeList, offset);
            List<DateTime> openListShifted = ShiftByOffset(openList, offset);
            List<DateTime> closeListSmallOffset = CovertToLocalTimeZones(closeListShifted);
            List<DateTime> openListSmallOffset = CovertToLocalTimeZones(openListShifted);
            openHours = Combine(openListSmallOffset, closeListSmallOffset);
        }

        public static ATSupportSchedule CreateFromJSON(ATSupportScheduleJsonParser parser)
        {
            return new ATSupportSchedule(parser.openOn, parser.closeOn, parser.days, parser.wallclock);
        }

        public override string ToString()
        {
            // With no intervals there is nothing to show, so an empty string is returned.
            if (openHours == null || openHours.Count < 1)
                return string.Empty;
            string timeZone = string.Empty;
            int hou;
            try
            {
                // The range runs from the first interval's opening day to the last interval's
                // closing day. Both times come from the first interval only, so differing daily
                // hours are not shown.
                string day1 = TranslateDateOfWeek(openHours[0].open.DayOfWeek);
                string day2 = TranslateDateOfWeek(openHours[openHours.Count - 1].close.DayOfWeek);
                TimeSpan openTime = openHours[0].open.TimeOfDay;
                TimeSpan closeTime = openHours[0].close.TimeOfDay;
                // Only the whole-hour part of the machine's current UTC offset is shown, and the
                // extra prefix is added only for positive offsets.
                hou = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
                timeZone = string.Format(am.st(-495332207), hou > 0 ? am.st(-495332000) : string.Empty, hou);

                return string.Format(Britetec.Properties.Resources.OpeningHours,
                    day1,
                    openTime.Hours.ToString(am.st(-495331992)), openTime.Minutes.ToString(am.st(-495331992)), openTime.Seconds.ToString(am.st(-495331992)),
                    day2,
                    closeTime.Hours.ToString(am.st(-495331992)), closeTime.Minutes.ToString(am.st(-495331992)), closeTime.Seconds.ToString(am.st(-495331992)),
                    timeZone
                    );
            }
            catch (Exception e)
            {
                // Any formatting failure is logged and turned into an empty string rather than
                // thrown.
                log.Error(am.st(-495331977), e.Message);
                log.Error(am.st(-495332043));
                return string.Empty;
            }
        }

        /// <summary>
        /// Zips the two lists by index into (open, close) pairs. A null list or unequal counts
        /// throw.
        /// </summary>
        public List<(DateTime openTime, DateTime closeTime)> Combine(List<DateTime> openTime, List<DateTime> closeTime)
        {
            if (openTime == null)
                throw new ArgumentNullException(am.st(-495332073));
            if (closeTime == null)
                throw new ArgumentNullException(am.st(-495331864));
            if (openTime.Count != closeTime.Count)
                throw new ArgumentException(am.st(-495331903));
            List<(DateTime open, DateTime close)> ret = new List<(DateTime open, DateTime close)>();
            for (int index = 0; index < openTime.Count; index++)
            {
                ret.Add((open: openTime[index], close: closeTime[index]));
            }
            return ret;
        }

        public List<DateTime> CovertToLocalTimeZones(List<DateTime> TimeValues)
        {
            if (TimeValues == null)
                throw new ArgumentNullException(am.st(-495331922));
            List<DateTime> ret = new List<DateTime>();
            foreach (DateTime currTime in TimeValues)
            {
                // Each value is read as UTC and converted into the machine's local zone, so that
                // zone's daylight-saving rule for the date applies.
                ret.Add(TimeZoneInfo.ConvertTime(currTime, TimeZoneInfo.Utc, TimeZoneInfo.Local));
            }
            return ret;
        }

        public List<DateTime> ShiftByOffset(List<DateTime> TimeValues, int offset)
        {
            if (TimeValues == null)
                throw new ArgumentNullException(am.st(-495331968));
            List<DateTime> ret = new List<DateTime>();
            foreach (DateTime currTime in TimeValues)
            {
                // Subtracting the offset turns a wall-clock time into UTC: with offset -5, 09:00
                // becomes 14:00.
                ret.Add(currTime.AddHours(-offset));
            }
            return ret;
        }

        public int CalcTimeOffset(string TimeValue)
        {
            if (TimeValue == null)
                throw new ArgumentNullException(am.st(-495331947));
            try
            {
                // The sign must sit six characters from the end, as in a trailing "+02:00". Only
                // the Hours of the parsed span are kept, so "-05:30" yields -5. A missing sign, a
                // too-short string or an unparsable span all surface as one wrapped
                // ArgumentException, because the throw below is caught too.
                switch (TimeValue[TimeValue.Length - 6])
                {
                    case '+':
                        return TimeSpan.Parse(TimeValue.Substring(TimeValue.Length - 5, 5)).Hours;
                    case '-':
                        int offset = 0;
                        return offset - (TimeSpan.Parse(TimeValue.Substring(TimeValue.Length - 5, 5)).Hours);
                }
                throw new ArgumentException(am.st(-495331730));
            }
            catch (Exception e)
            {
                throw new ArgumentException(am.st(-495331745), e);
            }

        }

        public DateTime CalcDateTime(string SplittetDate, string SplittetTime)
        {
            // Keeps the clock's calendar date as written, drops its offset, and puts the given
            // time of day on it. Any days part in the time string is ignored.
            DateTime date = DateTimeOffset.Parse(SplittetDate).DateTime;
            TimeSpan time = TimeSpan.Parse(SplittetTime);
            return new DateTime(date.Year, date.Month, date.Day, time.Hours, time.Minutes, time.Seconds);
        }

        public List<DateTime> CombineDateTimeDays(DateTime exampleDate, List<int> DaysList)
        {
            if (DaysList == null)
                throw new ArgumentNullException(am.st(-495331778));
            List<DateTime> ret = new List<DateTime>();
            // Maps Sunday to 7 so weekdays run from Monday=1 to Sunday=7. Each listed day is
            // placed in the same Monday-started week: from a Wednesday (3), day 1 is two days back
            // and day 5 is two days ahead.
            int dayOfWeek = exampleDate.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)exampleDate.DayOfWeek;
            foreach (int dayValue in DaysList)
            {
                ret.Add(exampleDate.AddDays(dayValue - dayOfWeek));
            }
            return ret;
        }

        public bool IsOpen(DateTime value)
        {
            // Walks the pairs in order: a value before the next opening is closed, and one before
            // that interval's close is open. A value after the last close, or outside the computed
            // week, is reported closed.
            foreach ((DateTime open, DateTime close) in openHours)
            {
                if (value < open)
                {
                    return false;
                }
                else if (value < close)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the time from now until the first opening still ahead, or TimeSpan.MaxValue once
        /// every opening of the computed week has passed.
        /// </summary>
        public TimeSpan IsOpenInMin()
        {
            if (openHours == null)
                throw new NullReferenceException(am.st(-495331812));
            DateTime now = DateTime.Now;
            foreach ((DateTime open, DateTime close) in openHours)
            {
                DateTime closeD = open;
                if (closeD > now)
                {
                    return closeD - now;
                }
            }
            return TimeSpan.MaxValue;
        }
        /// <summary>
        /// Returns the time from now until the first closing still ahead, so while open it gives
        /// the time left before closing. TimeSpan.MaxValue means every closing has passed.
        /// </summary>
        public TimeSpan IsClosedInNMin()
        {
            if (openHours == null)
                throw new NullReferenceException(am.st(-495331812));
            DateTime now = DateTime.Now;
            foreach ((DateTime open, DateTime close) in openHours)
            {
                DateTime openD = close;
                if (openD > now)
                {
                    return openD - now;
                }
            }
            return TimeSpan.MaxValue;
        }
        /// <summary>
        /// Returns the resource-localized day name. An undefined enum value is logged and yields
        /// null.
        /// </summary>
        private string TranslateDateOfWeek(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday: return Britetec.Properties.Resources.Monday;
                case DayOfWeek.Tuesday: return Britetec.Properties.Resources.Tuesday;
                case DayOfWeek.Wednesday: return Britetec.Properties.Resources.Wednesday;
                case DayOfWeek.Thursday: return Britetec.Properties.Resources.Thursday;
                case DayOfWeek.Friday: return Britetec.Properties.Resources.Friday;
                case DayOfWeek.Saturday: return Britetec.Properties.Resources.Saturday;
                case DayOfWeek.Sunday: return Britetec.Properties.Resources.Sunday;
            }
            log.Error(am.st(-495331595));
            return null;
        }

    }

    /// <summary>
    /// Holds the raw JSON fields. The parameterless constructor lets Json.NET create it and fill
    /// the fields by their attribute names, and CreateFromJSON then passes them to
    /// ATSupportSchedule.
    /// </summary>
    public sealed class ATSupportScheduleJsonParser
    {
        [Newtonsoft.Json.JsonPropertyAttribute("open_on")]
        public string openOn;

        [Newtonsoft.Json.JsonPropertyAttribute("close_on")]
        public string closeOn;

        [Newtonsoft.Json.JsonPropertyAttribute("days")]
        public string days;

        [Newtonsoft.Json.JsonPropertyAttribute("AT_HQ_datetime")]
        public string wallclock;

        public ATSupportScheduleJsonParser(string openOn, string closeOn, string days, string wallClock)
        {
            this.openOn = openOn;
            this.closeOn = closeOn;
            this.days = days;
            this.wallclock = wallClock;
        }

        public ATSupportScheduleJsonParser()
        {
        }

    }
}
