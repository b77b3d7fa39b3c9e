/*
 * Exercises Access against data.mdb through its insert, delete and query methods, with the
 * constructor deleting every row dated before a year from now and Dispose closing the connection.
 * The hour-bucket tests build their rows from one fixed hour, so the expected buckets never depend
 * on the clock. Their byte totals are whole or half mebibytes, so the megabyte figures can be
 * checked exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NetService.Tests
{
    /// <summary>
    /// Access on the data.mdb that the build puts beside the test assembly, emptied before each test.
    /// </summary>
    public class AccessTests : IDisposable
    {
        private readonly Access access = new Access();
        /// <summary>
        /// A fixed 10:00 on a known day, so bucket boundaries fall on whole hours counted from it.
        /// </summary>
        private readonly DateTime hour = new DateTime(2026, 1, 1, 10, 0, 0);

        public AccessTests()
        {
            // The #date# literal is written with the invariant culture so it reads month first, as
            // the provider parses it, whatever the machine's culture.
            access.deleteData("addtime<#" + DateTime.Now.AddYears(1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "#");
        }

        public void Dispose()
        {
            access.Close();
        }

        /// <summary>
        /// Only the cumulative totals vary between rows. Up and down are fixed at 1.5 and 2.5, so
        /// every row's sum is 4.0.
        /// </summary>
        private void Insert(DateTime addtime, double totalUp = 0, double totalDown = 0)
        {
            access.insertData(new network { up = 1.5, down = 2.5, total_up = totalUp, total_down = totalDown, addtime = addtime });
        }

        [Fact]
        public void DeleteDataWithTheConditionThatSampleTrafficBuildsRemovesOnlyOlderRows()
        {
            DateTime dateTime = DateTime.Now;
            Insert(dateTime.AddDays(-10));
            Insert(dateTime.AddDays(-6));
            Insert(dateTime);
            access.deleteData("addtime<#" + dateTime.AddDays(7 * -1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "#");
            // The row from ten days back is older than the seven-day cut and goes. The six-day-old
            // row and the current one stay, both inside the inclusive 30-day window, so the count
            // is 2.
            Assert.Equal(2, access.getData(dateTime.AddDays(-30), dateTime).Count);
        }

        [Fact]
        public void GetDataReturnsTheRangeWithBothBoundsInclusive()
        {
            DateTime end = hour.AddHours(2);
            Insert(hour.AddSeconds(-1));
            Insert(end);
            Insert(hour.AddHours(1));
            Insert(hour);
            Insert(end.AddSeconds(1));
            List<chartData> rows = access.getData(hour, end);
            // Rows inserted out of order come back sorted by time, and the ones a second outside
            // either bound are dropped. Times are compared as DateTime.ToString text in the
            // current culture.
            Assert.Equal(new[] { hour, hour.AddHours(1), end }.Select(t => t.ToString()), rows.Select(r => r.uptime));
            Assert.Equal(rows.Select(r => r.uptime), rows.Select(r => r.downtime));
            Assert.All(rows, r => Assert.Equal(4.0, r.up + r.down));
        }

        [Fact]
        public void GetFindGivesEachHoursMegabytesAndSkipsEmptyHours()
        {
            Insert(hour.AddMinutes(5), 10485760, 1048576);
            Insert(hour.AddMinutes(50), 15728640, 3145728);
            Insert(hour.AddHours(2).AddMinutes(10), 15728640, 3145728);
            Insert(hour.AddHours(2).AddMinutes(40), 16777216, 3670016);
            List<chartData> rows = access.getFind(hour, hour.AddHours(2).AddMinutes(59));
            Assert.Equal(new[] { hour.ToString(), hour.AddHours(2).ToString() }, rows.Select(r => r.uptime));
            // Each hour's figure is its last cumulative total minus its first, in mebibytes.
            // 15728640−10485760 gives 5 up at 10:00 and 16777216−15728640 gives 1 at 12:00. Hour
            // 11:00 has no rows and gets no entry.
            Assert.Equal(new[] { 5.0, 1.0 }, rows.Select(r => r.up));
            // Down works the same way: 3145728−1048576 gives 2.0 and 3670016−3145728 gives 0.5.
            Assert.Equal(new[] { 2.0, 0.5 }, rows.Select(r => r.down));
        }

        [Fact]
        public void GetFindOverMoreThanADayCoversTheLastPartialHour()
        {
            Insert(hour.AddHours(26).AddMinutes(5), 0, 0);
            Insert(hour.AddHours(26).AddMinutes(25), 2097152, 1048576);
            // The range ends at 10:30 the next day, halfway through that hour, yet the hour's
            // 2097152−0 bytes still show as 2.0.
            List<chartData> rows = access.getFind(hour, hour.AddHours(26).AddMinutes(30));
            Assert.Equal(new[] { hour.AddHours(26).ToString() }, rows.Select(r => r.uptime));
            Assert.Equal(new[] { 2.0 }, rows.Select(r => r.up));
        }
    }
}
