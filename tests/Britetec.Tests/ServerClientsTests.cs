using System;
using System.Collections.Generic;
using Britetec.Controllers;
using Newtonsoft.Json;
using Xunit;

namespace Britetec.Tests
{
    public class ServerClientsTests
    {
        private static DateTime Local(int day, int hour, int minute) =>
            TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2024, 5, day, hour, minute, 0, DateTimeKind.Utc), TimeZoneInfo.Local);

        // The support schedule the sign-in server sends (headquarters hours at +02:00) tells
        // when support is open, in the user's time.
        [Fact]
        public void TheSupportScheduleIsOpenOnItsDaysBetweenItsHours()
        {
            var json = "{ 'open_on': '09:00:00', 'close_on': '17:00:00', 'days': '5,1,2,3,4', 'AT_HQ_datetime': '2024-05-15T12:00:00+02:00' }";
            ATSupportSchedule schedule = ATSupportSchedule.FromJson(JsonConvert.DeserializeObject<ATSupportScheduleJsonParser>(json));

            // 09:00 to 17:00 at +02:00 is 07:00 to 15:00 UTC, Monday 13 to Friday 17 May.
            Assert.False(schedule.IsOpenNow(Local(13, 6, 59)));
            Assert.True(schedule.IsOpenNow(Local(13, 7, 0)));
            Assert.True(schedule.IsOpenNow(Local(17, 14, 59)));
            Assert.False(schedule.IsOpenNow(Local(15, 15, 0)));
            Assert.False(schedule.IsOpenNow(Local(18, 10, 0)));
            Assert.NotEqual(string.Empty, schedule.ToString());

            // The headquarters date stays the date, near midnight and whatever this machine's zone.
            Assert.Equal(new DateTime(2024, 5, 15, 9, 0, 0), schedule.DateTimeToLocal("2024-05-15T00:30:00+14:00", "09:00:00"));
            Assert.Equal(new DateTime(2024, 5, 15, 9, 0, 0), schedule.DateTimeToLocal("2024-05-15T23:30:00-12:00", "09:00:00"));
        }

        [Fact]
        public void AScheduleWithoutItsHeadquartersOffsetIsRefused()
        {
            Assert.Throws<ArgumentException>(() => new ATSupportSchedule("09:00:00", "17:00:00", "1", "2024-05-15T12:00:00Z"));
        }

        // A support request goes out under the server's field names; its answer names the page to open.
        [Fact]
        public void ASupportRequestCarriesTheProtocolAndItsAnswerThePage()
        {
            var message = new ATSupportRequestMsg("subject", "text", "SERIAL_7", "en-US", 1, 2, 100, 3, 10, "OBD");
            var sent = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(message));
            Assert.Equal("technical", sent["type"]);
            Assert.Equal(100L, sent["engine_id"]);
            Assert.Equal(10L, sent["method_id"]);
            Assert.Equal("http://127.0.0.1/price", JsonConvert.DeserializeObject<SupportRequestURL>("{ 'url': 'http://127.0.0.1/price' }").url);
        }

        // The changelog shown after an update comes from the news feed, in its current and older formats.
        [Fact]
        public void AChangelogEntryGivesItsTypeAndDateInBothFeedFormats()
        {
            News news = JsonConvert.DeserializeObject<List<News>>("[ { 'id': 5, 'type': 'Changelog', 'publish_date': '2024-05-01T10:00:00', 'title': '2.1' } ]")[0];
            Assert.Equal(News.NewsType.changelog.ToString(), news.Type.ToLower());
            Assert.Equal("2024-05-01", news.ShortDate);

            string older = "[ { 'id': 5, 'type': 'changelog', 'publish_date': { 'date': '2019-12-17 11:14:15.000000' } } ]";
            Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<List<News>>(older));
            Assert.Equal("2019-12-17", JsonConvert.DeserializeObject<List<NewsOld>>(older)[0].ShortDate);
        }
    }
}
