/*
 * Runs the attendance jobs end to end against the database. Each test builds a shift order and an
 * arrangement for a fresh person, stores punches under a fixed device serial, runs the day or
 * month job, and checks the stored result row. The constructor saves the current attendance
 * configuration and swaps in known values, then creates the person. Dispose deletes the result,
 * leave, punch, arrangement, order and person rows and writes the saved configuration back. Most
 * expected numbers follow from the configuration set in the constructor, above all the 30-minute
 * overtime delay. Two tests call the minute helpers directly and store no rows.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using Xunit;

namespace ValtaVex.Tests
{
    /// <summary>
    /// The attendance jobs on MariaDB: a person with an arrangement, a shift and punches in
    /// mqtt_record, worked out by att_deal_date and gathered by att_deal_month. Each test makes
    /// its own rows and removes them.
    /// </summary>
    public class AttendanceTests : IDisposable
    {
        /// <summary>
        /// Device serial for every punch the tests store. Dispose deletes records by this serial,
        /// so any other records kept under it would go too.
        /// </summary>
        const string Serial = "ATTTEST";
        readonly IDb db = new DbMysql(ConfigurationManager.AppSettings["db_string"]);
        /// <summary>
        /// Configuration found before the test. Dispose writes it back so the values set in the
        /// constructor don't outlive the test.
        /// </summary>
        readonly AttConfig savedConfig;
        readonly long userId;
        /// <summary>
        /// Ten hex digits of a new GUID make the person number unique for each test instance. Day
        /// and the month lookup find the person by this number.
        /// </summary>
        readonly string no = "att" + Guid.NewGuid().ToString("N").Substring(0, 10);
        /// <summary>
        /// Set by Arrange. They stay zero when a test makes no arrangement, and Dispose then skips
        /// deleting them.
        /// </summary>
        int orderId, arrangeId;

        public AttendanceTests()
        {
            Assert.True(db.Open());
            // Read before it is overwritten, so Dispose can restore it.
            savedConfig = db.getAttConfig();
            // Fixes the rules the expected results rely on. With overtime = 30, a 17:00 shift end
            // starts overtime at 17:30. late_normal = 5 is the threshold that the 08:20 punch in
            // the month test passes.
            db.setAttConfig(new AttConfig { late_normal = 5, late_completion = 60, late_completion_days = 0.5f, leave_normal = 5, leave_completion = 60, leave_completion_days = 0.5f, makeup_times = 2, overtime = 30, card_valid_time = 30 });
            // Card numbers fall between 3000000000 and 3000999999, so parallel test instances
            // rarely collide. The validity range covers every day the tests use.
            userId = db.addConsumer(new ConsumerAdd { consumer_no = no, consumer_name = no, card_no = 3000000000L + new Random().Next(1000000), begin_date = "2001-01-01", end_date = "2099-12-31" });
            Assert.True(userId > 0);
        }

        public void Dispose()
        {
            // Results are deleted first. Leave rows are deleted here too, because some tests add
            // leave without removing it.
            Exec("delete from t_att_result_day where user_id=@id");
            Exec("delete from t_att_result_month where user_id=@id");
            Exec("delete from t_att_ask_leave where user_id=@id");
            // Removes the punches that Punch stored under Serial.
            db.deleteRecords(Serial, int.MaxValue);
            // The arrangement refers to the order, so it is deleted before the order.
            if (arrangeId > 0) db.deleteAttArrange(arrangeId);
            if (orderId > 0) db.deleteAttOrder(orderId);
            // The person is deleted after every row keyed by userId. The configuration is restored
            // last, before the connection closes.
            db.deleteConsumer(userId);
            db.setAttConfig(savedConfig);
            db.Close();
        }

        void Exec(string sql)
        {
            using (IDbCommand cmd = db.getConnection().CreateCommand())
            {
                cmd.CommandText = sql;
                IDbDataParameter p = cmd.CreateParameter();
                p.ParameterName = "@id";
                p.Value = userId;
                cmd.Parameters.Add(p);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Saves the order under a random name and finds its id by that name, because addAttOrder
        /// returns only success. It then schedules the person on the order for all seven weekdays
        /// with no holidays, so every tested day is a working day.
        /// </summary>
        void Arrange(AttOrder order)
        {
            order.name = "att" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Assert.True(db.addAttOrder(order));
            orderId = db.getAttOrders().Find(o => o.name == order.name).id;
            AttArrange arrange = new AttArrange { name = order.name, order_id = orderId, workingday = "1,2,3,4,5,6,7", holiday = "", depart = "", employee = userId.ToString() };
            Assert.True(db.addAttArrange(arrange));
            // Relies on addAttArrange filling in the id of the object it was given.
            arrangeId = arrange.id;
        }

        /// <summary>
        /// Stores one face punch for each time on the given day. The device user id is userId
        /// written as eight hex digits, and the moment is passed as the seconds value from
        /// Util.GetUTCSeconds.
        /// </summary>
        void Punch(string date, params string[] times)
        {
            foreach (string t in times)
                db.addBrushRecord(0, Serial, userId.ToString("X8"), RecordType.FaceId, Util.GetUTCSeconds(DateTime.Parse(date + " " + t)), 0);
        }

        AttResultDay Day(string date)
        {
            // Assert.Single fails unless exactly one day row exists for this person on that day.
            // This also catches a duplicate row left by a second run.
            return Assert.Single(db.getAttDayResults(no, "", 0, 0, DateTime.Parse(date), DateTime.Parse(date)));
        }

        /// <summary>
        /// Each punch lies a minute or two from a boundary (07:58 before 08:00, 10:01 after 10:00,
        /// and so on). A run with a given number of points therefore takes exactly that many
        /// leading punches, finds none late, and finds no overtime, since 16:01 is before 16:30.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(4)]
        [InlineData(6)]
        public void DayJobTakesEveryOnTimePunchOfTheShift(int times)
        {
            Arrange(new AttOrder { times = times, time1_start = "08:00", time1_end = "10:00", time2_start = "11:00", time2_end = "13:00", time3_start = "14:00", time3_end = "16:00" });
            string[] punches = { "07:58", "10:01", "10:58", "13:01", "13:58", "16:01" };
            Punch("2001-03-05", punches.Take(times).ToArray());

            // Worked out twice: the second run must replace the first and find the same punches.
            db.att_deal_date(userId, "2001-03-05");
            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal(times, day.times_real);
            Assert.Equal(0, day.type);
            Assert.Equal("07:58", day.time1_start);
            Assert.Equal(0, day.overtime);
        }

        [Fact]
        public void DayJobCountsOvertimeAfterTheShiftEnd()
        {
            Arrange(new AttOrder { times = 2, time1_start = "08:00", time1_end = "17:00" });
            // 19:30 lies beyond the shift end plus the 30-minute overtime delay.
            Punch("2001-03-05", "07:58", "17:02", "19:30");

            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal("17:02", day.time1_end);
            Assert.Equal("17:30", day.overtime_start);
            Assert.Equal("19:30", day.overtime_end);
            // Overtime starts at 17:00 + 30 = 17:30 and runs to the last punch: 19:30 − 17:30 =
            // 120 minutes.
            Assert.Equal(120, day.overtime);
        }

        [Fact]
        public void DayJobCountsOvertimeAfterTheSecondSession()
        {
            Arrange(new AttOrder { times = 4, time1_start = "08:00", time1_end = "12:00", time2_start = "13:00", time2_end = "17:00" });
            Punch("2001-03-05", "07:58", "12:02", "12:58", "17:02", "18:00");

            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal("17:02", day.time2_end);
            Assert.Equal("17:30", day.overtime_start);
            // Overtime is measured from the end of the second session. From 17:00 + 30 = 17:30 to
            // the 18:00 punch gives 30 minutes.
            Assert.Equal(30, day.overtime);
        }

        [Fact]
        public void DayJobTakesAFirstSessionPunchOnce()
        {
            Arrange(new AttOrder { times = 4, time1_start = "08:00", time1_end = "12:00", time2_start = "13:00", time2_end = "17:00" });
            // 10:00 is the one punch of the first session, late beyond the excused window.
            Punch("2001-03-05", "10:00", "12:58", "17:02");

            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal("10:00", day.time1_start);
            // The single first-session punch fills only time1_start. It must not also be taken as
            // the session end.
            Assert.Equal("", day.time1_end);
            Assert.Equal(4, day.times);
            // Three of the four points were punched.
            Assert.Equal(3, day.times_real);
            // 10:00 is 120 minutes past 08:00, beyond late_completion = 60. The expected 0.5
            // matches late_completion_days from the constructor.
            Assert.Equal(0.5f, day.completion);
        }

        [Fact]
        public void DayJobTakesANightFirstSessionAndTheSecondSessionNextDay()
        {
            // The first session runs across midnight from 22:00 to 02:00, and the second runs
            // 03:00 to 07:00 on the next calendar day.
            Arrange(new AttOrder { times = 4, time1_start = "22:00", time1_end = "02:00", time2_start = "03:00", time2_end = "07:00" });
            Punch("2001-03-05", "21:58");
            // These punches fall on the next calendar day, yet they belong to the shift day being
            // worked out.
            Punch("2001-03-06", "02:02", "02:58", "07:02");

            // Only the shift day is processed, and the next day's punches must still be found.
            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal("02:02", day.time1_end);
            Assert.Equal("07:02", day.time2_end);
            Assert.Equal(4, day.times_real);
            Assert.Equal(0, day.type);
        }

        /// <summary>
        /// Leave from 11:00 to 14:00 overlaps 11:00–12:00 and 13:00–14:00, giving 60 + 60 = 120.
        /// Leave from 07:00 to 18:00 covers both four-hour sessions, giving 240 + 240 = 480.
        /// </summary>
        [Theory]
        [InlineData("11:00", "14:00", 120)]
        [InlineData("07:00", "18:00", 480)]
        public void DayJobCountsLeaveInBothSessions(string from, string to, int minutes)
        {
            Arrange(new AttOrder { times = 4, time1_start = "08:00", time1_end = "12:00", time2_start = "13:00", time2_end = "17:00" });
            Punch("2001-03-05", "07:58", "17:02");
            Assert.True(db.addAttAskLeave(new AttAskLeave { user_id = userId, type = 1, time_start = DateTime.Parse("2001-03-05 " + from), time_end = DateTime.Parse("2001-03-05 " + to), remark = "" }));
            try
            {
                db.att_deal_date(userId, "2001-03-05");

                AttResultDay day = Day("2001-03-05");
                Assert.Equal(minutes, day.ask_leave);
                Assert.Equal(1, day.ask_leave_times);
            }
            finally
            {
                Exec("delete from t_att_ask_leave where user_id=@id");
            }
        }

        [Fact]
        public void NightShiftMinutesLeaveOutARestAfterMidnight()
        {
            // 22:00 to 06:00 is 480 minutes. The rests 23:00–23:30 and 02:00–02:30 take 30 minutes
            // each, leaving 420, so the rest after midnight must be subtracted as well.
            Assert.Equal(420, Funs.CalMinutes("22:00", "06:00", 2, "23:00", "23:30", "02:00", "02:30", "", ""));
        }

        [Fact]
        public void SinglePointShiftLastsEightHours()
        {
            // An order with one punch point and no times set is expected to last 480 minutes.
            Assert.Equal(480, new AttOrder { times = 1 }.CalTimeLength());
        }

        [Fact]
        public void ThreePeriodDayTakesAPunchOnceAndOvertimeAfterTheLastPeriod()
        {
            Arrange(new AttOrder { times = 6, time1_start = "08:00", time1_end = "12:00", time2_start = "13:00", time2_end = "15:00", time3_start = "16:00", time3_end = "18:00" });
            // 10:00 is the one punch of period 1, late beyond the excused window.
            Punch("2001-03-05", "10:00", "12:58", "15:01", "15:58", "18:01", "20:00");

            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal("10:00", day.time1_start);
            Assert.Equal("", day.time1_end);
            Assert.Equal(6, day.times);
            // Six points and five punched. 20:00 is the extra punch that is taken as the overtime
            // end.
            Assert.Equal(5, day.times_real);
            Assert.Equal(0.5f, day.completion);
            Assert.Equal("18:30", day.overtime_start);
            // Overtime starts 30 minutes after the last period ends at 18:00. From 18:30 to 20:00
            // is 90 minutes.
            Assert.Equal(90, day.overtime);
        }

        [Fact]
        public void ThreePeriodDayOnLeaveKeepsTheLeave()
        {
            Arrange(new AttOrder { times = 6, time1_start = "08:00", time1_end = "12:00", time2_start = "13:00", time2_end = "15:00", time3_start = "16:00", time3_end = "18:00" });
            // The leave from 07:00 to 19:00 covers every period. With no punches, the day is
            // expected as type 3 with zero completion.
            Assert.True(db.addAttAskLeave(new AttAskLeave { user_id = userId, time_start = DateTime.Parse("2001-03-05 07:00"), time_end = DateTime.Parse("2001-03-05 19:00"), remark = "" }));

            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal(3, day.type);
            Assert.Equal(0f, day.completion);
            Assert.Equal(1, day.ask_leave_times);
            // Only the period lengths count: 240 + 120 + 120 = 480, not the 720 minutes of the
            // request.
            Assert.Equal(240 + 120 + 120, day.ask_leave);
        }

        [Fact]
        public void ThreePeriodNightShiftTakesThePeriodsAfterMidnightNextDay()
        {
            // Only the first period starts before midnight. The other two lie wholly on the next
            // calendar day.
            Arrange(new AttOrder { times = 6, time1_start = "22:00", time1_end = "02:00", time2_start = "03:00", time2_end = "05:00", time3_start = "06:00", time3_end = "08:00" });
            Punch("2001-03-05", "21:58");
            Punch("2001-03-06", "02:02", "02:58", "05:02", "05:58", "08:02");

            db.att_deal_date(userId, "2001-03-05");

            AttResultDay day = Day("2001-03-05");
            Assert.Equal("02:02", day.time1_end);
            Assert.Equal("08:02", day.time3_end);
            Assert.Equal(6, day.times_real);
            Assert.Equal(0, day.type);
        }

        [Fact]
        public void LeaveOverSeveralDaysCountsEachCalendarDay()
        {
            Arrange(new AttOrder { times = 2, time1_start = "08:00", time1_end = "17:00" });
            // The leave starts at 14:00 on the first day and ends at 10:00 on the third.
            Assert.True(db.addAttAskLeave(new AttAskLeave { user_id = userId, time_start = DateTime.Parse("2001-03-05 14:00"), time_end = DateTime.Parse("2001-03-07 10:00"), remark = "" }));

            // The range covers the whole month in seconds. The leave count and minutes come back
            // through out parameters.
            db.att_cal_ask_leave(userId, orderId, (int)Util.GetUTCSeconds(DateTime.Parse("2001-03-01 08:00")), (int)Util.GetUTCSeconds(DateTime.Parse("2001-03-31 17:00")), out int times, out int minutes);

            Assert.Equal(1, times);
            // Each day is clipped to the 08:00–17:00 shift: 14:00–17:00 gives 180, the middle day
            // gives the full 540, and 08:00–10:00 gives 120. The count stays 1 for the single
            // leave that spans three days.
            Assert.Equal(180 + 540 + 120, minutes);
        }

        [Fact]
        public void MonthJobGathersTheDays()
        {
            Arrange(new AttOrder { times = 2, time1_start = "08:00", time1_end = "17:00" });
            // The first day is complete, with 18:30 taken for overtime. The second day has only a
            // late 08:20 start, and the third day has no punch.
            Punch("2001-03-05", "07:58", "17:02", "18:30");
            Punch("2001-03-06", "08:20");
            db.att_deal_date(userId, "2001-03-05");
            db.att_deal_date(userId, "2001-03-06");
            // Each day is worked out before the month job runs.
            db.att_deal_date(userId, "2001-03-07");

            db.att_deal_month(userId, "2001-03");

            AttResultMonth m = Assert.Single(db.getAttMonthResults(no, "", 0, 0, DateTime.Parse("2001-03-01")));
            Assert.Equal(3, m.work_days);
            Assert.Equal(2, m.work_days_real);
            Assert.Equal(1, m.late_times);
            // Three lost punches: the missing end on the second day plus both punches on the
            // third.
            Assert.Equal(3, m.lost_card_times);
            // Overtime comes from the first day only: 17:30 to 18:30 is 60 minutes.
            Assert.Equal(60, m.overtime);
            Assert.Equal(1f, m.completion);
        }
    }
}
