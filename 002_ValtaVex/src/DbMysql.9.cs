/*
 * Turns a person's raw punches in mqtt_record and leave requests in t_att_ask_leave into one
 * attendance row per day and one summary row per month, all through a MySQL connection.
 * att_deal_date deletes the day's old row, checks the arrangement's working days and holidays,
 * unmarks the day's punches and then calls a version chosen by the shift's number of checks.
 * att_deal_date_1 handles one-check shifts and att_deal_date_2 handles two-check shifts. Each
 * version finds every check first in a leave request and then in time bands around the shift
 * times, and sets is_deal=1 on the punches it used. att_cal_overtime then reads only unmarked
 * punches after the shift, and att_deal_month sums the stored day rows, so a month must be
 * gathered only after its days are worked out.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {
        /// <summary>
        /// Works out one person's day: the old result of the day is removed, and when the person
        /// has an arrangement whose working days hold the date and whose holidays do not, the
        /// _1, _2, _4 or _6 version is picked by the shift's times value.
        /// </summary>
        public override void att_deal_date(long userId, string date)
        {
            // One command serves the lookup, the delete and the unmarking. MySqlCommand matches
            // parameters by name, so @date can be added after the lookup has already run.
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                // The id and all UTC seconds are passed as long, with no narrowing.
                cmd.Parameters.AddWithValue("@user_id", userId);
                // Only the shift id (order_id) and arrangement id (arrange_id) are read here. The
                // full records are loaded further down, once the day is known to need them.
                DataRow row = getRow(cmd, "select order_id,arrange_id from t_consumer where `id`=@user_id");
                cmd.Parameters.AddWithValue("@date", date);
                // The delete runs before every check below. A day that is no longer a working day,
                // falls in a holiday, or belongs to a person without a shift therefore ends with
                // no day row at all.
                exec(cmd, "delete from t_att_result_day where user_id=@user_id and `date`=@date");
                // getRow gives null when the person has no t_consumer row. That case, and an order
                // or arrangement id of 0, ends the method right after the delete.
                if (row == null || Util.ObjectToInt(row["order_id"]) == 0 || Util.ObjectToInt(row["arrange_id"]) == 0)
                    return;

                AttArrange arrange = getAttArrange(Util.ObjectToInt(row["arrange_id"]));
                // date must be text that DateTime.Parse accepts. The day versions later join this
                // same string with HH:mm times to build their bounds.
                DateTime day = DateTime.Parse(date);
                // workingday lists the days of the week as 1 (Monday) to 7 (Sunday).
                int week = day.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)day.DayOfWeek;
                // Example: workingday "1,2,3,4,5" becomes ",1,2,3,4,5,". A Saturday gives week 6,
                // ",6," is not found, and the method returns. The added commas make only whole
                // entries match, so 1 cannot match inside an entry such as 11.
                if (!("," + arrange.workingday + ",").Contains("," + week + ","))
                    return;
                if (!string.IsNullOrEmpty(arrange.holiday))
                {
                    // Both ends of each holiday range count. Because day is midnight of the date,
                    // a range whose date_end holds midnight of a date still covers that date. A
                    // hit ends the method with the day row already deleted.
                    foreach (AttHoliday holiday in getHolidays(arrange.holiday))
                    {
                        if (holiday.date_start <= day && day <= holiday.date_end)
                            return;
                    }
                }

                // The shift is loaded only after all early returns. Its times value picks the
                // version, and its times set the end of the unmarking range.
                AttOrder order = getAttOrder(Util.ObjectToInt(row["order_id"]));
                // The versions mark the punches they use as is_deal=1, and the last clock-out only
                // takes unmarked ones, so the day's punches (up to the end of the day the shift
                // ends on) are unmarked first for the day to be worked out again.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@user_id", userId);
                // @t1 is midnight of the date in UTC seconds. Punches of earlier dates keep their
                // is_deal marks, so an earlier day's use of them stays in place.
                cmd.Parameters.AddWithValue("@t1", Util.GetUTCSeconds(day));
                cmd.Parameters.AddWithValue("@t2", Funs.CalNewDateInt(date, order.times, order.time1_start, order.time1_end, order.time2_start, order.time2_end, order.time3_start, order.time3_end) + 86400);
                exec(cmd, "update mqtt_record set is_deal=0 where user_id=@user_id and `datetime`>=@t1 and `datetime`<@t2");

                // Any times value other than 1, 2, 4 or 6 leaves the day with no row: the old row
                // is already deleted and no version runs.
                if (order.times == 1)
                    att_deal_date_1(userId, date, order);
                else if (order.times == 2)
                    att_deal_date_2(userId, date, order);
                else if (order.times == 4)
                    att_deal_date_4(userId, date, order);
                else if (order.times == 6)
                    att_deal_date_6(userId, date, order);
            }
        }

        /// <summary>
        /// Works out one day of a single-point shift: one clock-in at time1_start. A leave request
        /// covering the point replaces the punch. The shift has no end, so there is no make-up
        /// band and no overtime.
        /// </summary>
        public override void att_deal_date_1(long userId, string date, AttOrder order)
        {
            // The config is read on every call. time1_earliest (the clock-in minus
            // card_valid_time) opens the on-time band, and it is written onto the passed order.
            AttConfig config = getAttConfig();
            order.time1_earliest = Funs.TimeDel(order.time1_start, config.card_valid_time);

            // max is midnight of the date. It serves as the lower end of the is_deal marking
            // below, not as an upper limit.
            long max = Util.GetUTCSeconds(DateTime.Parse(date));

            // type is the status written to the row: 3 for a leave, 6 for late and 9 for no check.
            // It stays 0 for an on-time punch.
            int type = 0;
            int time_real = 0;
            // time_real sums leave minutes from CalMinutes, and abs_nums counts leave requests.
            // They are stored as ask_leave and ask_leave_times.
            int abs_nums = 0;
            int times = 0;
            int early_leave1 = 0;
            int comp1 = 0;
            // id1 is the id of the leave request, and id5 is the UTC seconds of the chosen punch.
            // Both stay 0 when nothing is found.
            int id1 = 0;
            long id5 = 0;
            string time1 = "";
            DataRow dataRow;

            var cmd = new MySqlCommand();
            cmd.Connection = conn;
            // The three parameters are added once with long values, and only their values change
            // between the queries below.
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@t1", 0L);
            cmd.Parameters.AddWithValue("@t2", 0L);

            // Clock-in bands, all on the date: the earliest time to start+late_normal is on time,
            // and start+late_normal to start+late_completion is late.
            long session_start_earliest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest));
            long session_start = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_start));
            long punch_on_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time1_start, config.late_normal)));
            long punch_on_complete = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time1_start, config.late_completion)));

            // Both bounds are the start instant, so the query finds a leave that has begun by the
            // start and ends after it.
            cmd.Parameters["@t1"].Value = session_start;
            cmd.Parameters["@t2"].Value = session_start;
            // The query has no order by. When several requests cover the start, the query itself
            // does not decide which row is used.
            dataRow = getRow(cmd, "select * from t_att_ask_leave where user_id=@user_id and time_start<=@t1 and time_end>@t2");
            if (dataRow != null)
            {
                type = 3;
                id1 = int.Parse(dataRow["id"].ToString());
                // Example: a start of 09:00 and a leave ending 12:00 add CalMinutes(09:00, 12:00,
                // rest times) to time_real. A leave found here leaves time1 empty and times at 0.
                abs_nums++;
                // With no end, the leave counts from the point to the end of the leave.
                time_real += Funs.CalMinutes(order.time1_start, Util.UtcSecondsToDateTime(long.Parse(dataRow["time_end"].ToString())).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
            }
            else
            {
                cmd.Parameters["@t1"].Value = session_start_earliest;
                cmd.Parameters["@t2"].Value = punch_on_normal;
                // The on-time query includes both ends and takes the earliest punch, whether
                // marked or not. The late query below excludes both ends, so a punch exactly at
                // start+late_normal counts as on time.
                dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=@user_id and `datetime`>=@t1 and `datetime`<=@t2 order by `datetime` limit 1");
                if (dataRow != null)
                {
                    // id5 keeps the punch's full UTC seconds for the marking step, while time1
                    // keeps only its HH:mm.
                    id5 = long.Parse(dataRow[0].ToString());
                    time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                }
                if (time1 == "")
                {
                    // A punch after start+late_normal and before start+late_completion is late
                    // (type 6).
                    cmd.Parameters["@t1"].Value = punch_on_normal;
                    cmd.Parameters["@t2"].Value = punch_on_complete;
                    // Example: start 09:00, start+late_normal 09:05, start+late_completion 09:30.
                    // With no punch up to 09:05 and one at 09:12, the result is type 6, time1
                    // 09:12, and early_leave1 from TimeDiff(09:00, 09:12).
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=@user_id and `datetime`>@t1 and `datetime`<@t2 order by `datetime` limit 1");
                    if (dataRow != null)
                    {
                        type = 6;
                        id5 = long.Parse(dataRow[0].ToString());
                        time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                        early_leave1 = Funs.TimeDiff(order.time1_start, time1);
                        // comp1 counts the late check and is stored in the late column. There is
                        // no make-up band, so a first punch at or after start+late_completion
                        // leaves the check missing.
                        comp1++;
                    }
                }
                // times counts only checks found by a punch; a leave never adds to it.
                if (time1 != "")
                    times++;
                else
                    type = 9;
            }

            // Every punch of the person from midnight of the date up to the chosen punch, both
            // ends included, is marked as used. Later queries that read is_deal=0 skip these
            // punches.
            if (id5 > 0)
            {
                cmd.Parameters["@t1"].Value = id5;
                cmd.Parameters["@t2"].Value = max;
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=@user_id and `datetime`<=@t1 and `datetime`>=@t2");
            }

            // The parameters are cleared and rebuilt, so no band bound stays attached to the
            // insert.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@date", date);
            cmd.Parameters.AddWithValue("@order_id", order.id);
            // As in the other versions, a day without any punch is stored as type 8 with
            // completion 1, here only when no leave request covers the point either.
            if (time1 == "" && id1 == 0)
            {
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,completion,overtime,overtime_start,overtime_end)"
                    + " VALUES(@user_id, @date, @order_id, 8, 1, 0, 1, 0, '', '')");
            }
            else
            {
                // For a leave, type is 3, time1 is empty, times_real is 0 and id1 holds the
                // request. For a punch, type is 0 or 6 and id1 is 0.
                cmd.Parameters.AddWithValue("@type", type);
                cmd.Parameters.AddWithValue("@times_real", times);
                cmd.Parameters.AddWithValue("@time1", time1);
                // Column mapping: early_leave1 goes to time1_late, comp1 to late, time_real to
                // ask_leave and abs_nums to ask_leave_times.
                cmd.Parameters.AddWithValue("@late1", early_leave1);
                cmd.Parameters.AddWithValue("@id1", id1);
                cmd.Parameters.AddWithValue("@late", comp1);
                cmd.Parameters.AddWithValue("@ask_leave", time_real);
                cmd.Parameters.AddWithValue("@ask_leave_times", abs_nums);
                // The leave, completion, overtime, makeup and leave_in_lieu columns are fixed at 0
                // or empty for a single-check day.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,"
                    + "time1_start,time1_late,time1_start_completion,time1_start_approval_id,"
                    + "late,`leave`,completion,overtime,overtime_start,overtime_end,makeup,ask_leave,ask_leave_times,leave_in_lieu)"
                    + " VALUES(@user_id, @date, @order_id, @type, 1, @times_real, "
                    + "@time1, @late1, 0, @id1, "
                    + "@late, 0, 0, 0, '', '', 0, @ask_leave, @ask_leave_times, 0)");
            }
        }

        /// <summary>
        /// Works out one day of a one-session shift: a clock-in and a clock-out, as the first
        /// session of att_deal_date_4, with overtime counted after the session end.
        /// </summary>
        public override void att_deal_date_2(long userId, string date, AttOrder order)
        {
            AttConfig config = getAttConfig();
            order.time1_earliest = Funs.TimeDel(order.time1_start, config.card_valid_time);
            // time1_latest is time1_end plus card_valid_time. It closes the on-time clock-out
            // band.
            order.time1_latest = Funs.TimeAdd(order.time1_end, config.card_valid_time);

            long max = Util.GetUTCSeconds(DateTime.Parse(date));

            int time_leave;
            int type = 0;
            int time_real = 0;
            int abs_nums = 0;
            int times = 0;
            int early_leave1 = 0;
            int early_leave2 = 0;
            int comp1 = 0;
            int comp2 = 0;
            float comp1_d = 0;
            float comp2_d = 0;
            int id1 = 0;
            int id2 = 0;
            long id5 = 0;
            long id6 = 0;
            string time1 = "";
            string time2 = "";
            DataRow dataRow;

            var cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@t1", 0L);
            cmd.Parameters.AddWithValue("@t2", 0L);

            // time_punch_off_complete is time1_end minus leave_completion. As punch_off_normal, it
            // is the lower edge of the early band and the upper edge of both make-up bands.
            string time_punch_off_complete = Funs.TimeDel(order.time1_end, config.leave_completion);
            long session_start_earliest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest));
            long session_start = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_start));
            long punch_on_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time1_start, config.late_normal)));
            long punch_on_complete = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time1_start, config.late_completion)));
            long session_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end));
            long punch_off_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_off_complete));
            // The bands in time order are: earliest to start+late_normal is on-time in; then up to
            // start+late_completion is late; then up to punch_off_normal is make-up for either
            // check; then up to pm_max is early out; then up to session_end_latest is on-time out.
            long session_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest));
            // A session that crosses midnight has its end-side bounds on the next day, as the
            // second session of att_deal_date_4.
            if (session_end < session_start)
            {//跨天
                // Example: a 22:00 to 06:00 shift first gets session_end at 06:00 on the date,
                // which is before 22:00. The end-side bounds therefore move to 06:00 of the next
                // day, while the start-side bounds stay on the date.
                session_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end).AddDays(1));
                punch_off_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_off_complete).AddDays(1));
                session_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest).AddDays(1));
            }

            /*
             * 上班
             */
            cmd.Parameters["@t1"].Value = session_start;
            cmd.Parameters["@t2"].Value = session_start;
            // The leave must have begun by the start and must end after it.
            dataRow = getRow(cmd, "select * from t_att_ask_leave where user_id=@user_id and time_start<=@t1 and time_end>@t2");
            if (dataRow != null)
            {
                type = 3;
                id1 = int.Parse(dataRow["id"].ToString());
                // time_leave holds the leave's end as int UTC seconds, compared directly with the
                // long session bounds.
                time_leave = int.Parse(dataRow["time_end"].ToString());
                abs_nums++;
                // A leave ending after the session end counts the whole session; otherwise it
                // counts from the start to the leave end. Example: a 09:00 to 18:00 shift and a
                // leave from 08:00 to 12:00 add CalMinutes(09:00, 12:00, rest times).
                if (time_leave > session_end)
                    time_real += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                else
                    time_real += Funs.CalMinutes(order.time1_start, Util.UtcSecondsToDateTime(time_leave).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
            }
            else
            {
                // On time, then late (type 6), then the make-up band (type 8); the earliest punch
                // of the first band that has one is used.
                cmd.Parameters["@t1"].Value = session_start_earliest;
                cmd.Parameters["@t2"].Value = punch_on_normal;
                dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=@user_id and `datetime`>=@t1 and `datetime`<=@t2 order by `datetime` limit 1");
                if (dataRow != null)
                {
                    id5 = long.Parse(dataRow[0].ToString());
                    time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                }
                if (time1 == "")
                {
                    cmd.Parameters["@t1"].Value = punch_on_normal;
                    cmd.Parameters["@t2"].Value = punch_on_complete;
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=@user_id and `datetime`>@t1 and `datetime`<@t2 order by `datetime` limit 1");
                    if (dataRow != null)
                    {
                        type = 6;
                        id5 = long.Parse(dataRow[0].ToString());
                        time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                        early_leave1 = Funs.TimeDiff(order.time1_start, time1);
                        comp1++;
                    }
                }
                if (time1 == "")
                {
                    cmd.Parameters["@t1"].Value = punch_on_complete;
                    cmd.Parameters["@t2"].Value = punch_off_normal;
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=@user_id and `datetime`>@t1 and `datetime`<@t2 order by `datetime` limit 1");
                    if (dataRow != null)
                    {
                        // A make-up clock-in sets comp1_d to late_completion_days and leaves comp1
                        // at 0. It adds to completion but not to the late count.
                        type = 8;
                        id5 = long.Parse(dataRow[0].ToString());
                        time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                        early_leave1 = Funs.TimeDiff(order.time1_start, time1);
                        comp1_d = config.late_completion_days;
                    }
                }
                if (time1 != "")
                    times++;
                else
                    type = 9;
            }

            // Marks every punch from midnight of the date up to the clock-in punch as used. The
            // clock-out queries below then cannot pick the clock-in punch, even in the shared
            // make-up band.
            if (id5 > 0)
            {
                cmd.Parameters["@t1"].Value = id5;
                cmd.Parameters["@t2"].Value = max;
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=@user_id and `datetime`<=@t1 and `datetime`>=@t2");
            }

            // pm_max is time1_end minus leave_normal, the lower edge of the on-time clock-out
            // band.
            long pm_max = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeDel(order.time1_end, config.leave_normal)));
            // Overtime starts config.overtime minutes after the session end.
            long pm_max_overtime = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time1_end, config.overtime)));
            // Like session_end, pm_max is compared with session_start, so on a cross-midnight
            // shift the clock-out bound and the overtime start move to the next day together.
            if (pm_max < session_start)
            {//跨天
                pm_max = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeDel(order.time1_end, config.leave_normal)).AddDays(1));
                pm_max_overtime = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time1_end, config.overtime)).AddDays(1));
            }

            /*
             * 下班
             */
            cmd.Parameters["@t1"].Value = session_end;
            cmd.Parameters["@t2"].Value = session_end;
            // Here the leave must have begun before the end and must last until at least the end.
            dataRow = getRow(cmd, "select * from t_att_ask_leave where user_id=@user_id and time_start<@t1 and time_end>=@t2");
            if (dataRow != null)
            {
                type = 3;
                id2 = int.Parse(dataRow["id"].ToString());
                time_leave = int.Parse(dataRow["time_start"].ToString());
                // A single leave covering both checks has id2 equal to id1. It is counted once,
                // and its minutes were already added at the clock-in.
                if (id2 != id1)
                {
                    abs_nums++;
                    // Example: a 09:00 to 18:00 shift and a leave from 14:00 to 19:00 add
                    // CalMinutes(14:00, 18:00, rest times). A leave that began before 09:00 counts
                    // the whole session.
                    if (session_start <= time_leave)
                        time_real += Funs.CalMinutes(Util.UtcSecondsToDateTime(time_leave).ToString("HH:mm"), order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    else
                        time_real += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }
            else
            {
                // The clock-out is the last check of the day, so it takes only unmarked punches,
                // the latest in the first band that has one: on time, early (type 7), make-up
                // (type 8).
                cmd.Parameters["@t1"].Value = pm_max;
                cmd.Parameters["@t2"].Value = session_end_latest;
                // desc with limit 1 takes the latest punch in the band, and is_deal=0 keeps out
                // the clock-in punch and every punch before it.
                dataRow = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=@user_id and `datetime`>=@t1 and `datetime`<=@t2 order by `datetime` desc limit 1");
                if (dataRow != null)
                {
                    id6 = long.Parse(dataRow[0].ToString());
                    time2 = Util.UtcSecondsToDateTime(id6).ToString("HH:mm");
                }
                if (time2 == "")
                {
                    cmd.Parameters["@t1"].Value = punch_off_normal;
                    cmd.Parameters["@t2"].Value = pm_max;
                    // Example: end 18:00, punch_off_normal 17:30, pm_max 17:55. A last unmarked
                    // punch at 17:40 gives type 7, time2 17:40 and early_leave2 from
                    // TimeDiff(17:40, 18:00).
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=@user_id and `datetime`>@t1 and `datetime`<@t2 order by `datetime` desc limit 1");
                    if (dataRow != null)
                    {
                        type = 7;
                        id6 = long.Parse(dataRow[0].ToString());
                        time2 = Util.UtcSecondsToDateTime(id6).ToString("HH:mm");
                        early_leave2 = Funs.TimeDiff(time2, order.time1_end);
                        comp2++;
                    }
                }
                if (time2 == "")
                {
                    cmd.Parameters["@t1"].Value = punch_on_complete;
                    cmd.Parameters["@t2"].Value = punch_off_normal;
                    // This band matches the clock-in make-up band. A single punch in it becomes
                    // the clock-in and is marked, so the clock-out then finds nothing and the day
                    // gets type 9.
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=@user_id and `datetime`>@t1 and `datetime`<@t2 order by `datetime` desc limit 1");
                    if (dataRow != null)
                    {
                        type = 8;
                        id6 = long.Parse(dataRow[0].ToString());
                        time2 = Util.UtcSecondsToDateTime(id6).ToString("HH:mm");
                        early_leave2 = Funs.TimeDiff(time2, order.time1_end);
                        comp2_d = config.leave_completion_days;
                    }
                }
                // type keeps only the last status set, and clock-out statuses overwrite the
                // clock-in one. A late clock-in (6) with an on-time clock-out stays 6, an early
                // clock-out makes it 7, and a missing one makes it 9.
                if (time2 != "")
                    times++;
                else
                    type = 9;
            }

            // Marks from id5 to the clock-out punch, both ends included, so punches between the
            // two checks are not read as overtime. id5 is 0 when the clock-in came from a leave or
            // was missing, and the range then reaches back to the person's earliest punch.
            if (id6 > 0)
            {
                cmd.Parameters["@t1"].Value = id6;
                cmd.Parameters["@t2"].Value = id5;
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=@user_id and `datetime`<=@t1 and `datetime`>=@t2");
            }

            //计算加班
            string real_start = "";
            string real_end = "";
            int minutes_ot = 0;
            // The overtime window ends at the next day's time1_earliest, so a punch that could be
            // the next day's clock-in is not taken as overtime. It is worked out even for a day
            // with no checks, and its results are stored in both branches below.
            att_cal_overtime(userId, Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest).AddDays(1)), pm_max_overtime, ref real_start, ref real_end, ref minutes_ot);

            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@date", date);
            cmd.Parameters.AddWithValue("@order_id", order.id);
            // A day without any punch or leave is stored as type 8 with completion 1.
            if (time1 == "" && time2 == "" && id1 == 0 && id2 == 0)
            {
                cmd.Parameters.AddWithValue("@overtime", minutes_ot);
                cmd.Parameters.AddWithValue("@real_start", real_start);
                cmd.Parameters.AddWithValue("@real_end", real_end);
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,completion,overtime,overtime_start,overtime_end)"
                    + " VALUES(@user_id, @date, @order_id, 8, 2, 0, 1, @overtime, @real_start, @real_end)");
            }
            else
            {
                // Column mapping: early_leave1 and early_leave2 go to time1_late and time1_leave,
                // comp1_d and comp2_d go to the completion columns, and comp1 and comp2 go to late
                // and leave.
                cmd.Parameters.AddWithValue("@type", type);
                cmd.Parameters.AddWithValue("@times_real", times);
                cmd.Parameters.AddWithValue("@time1", time1);
                cmd.Parameters.AddWithValue("@time2", time2);
                cmd.Parameters.AddWithValue("@late1", early_leave1);
                cmd.Parameters.AddWithValue("@leave1", early_leave2);
                cmd.Parameters.AddWithValue("@comp1_d", comp1_d);
                cmd.Parameters.AddWithValue("@comp2_d", comp2_d);
                cmd.Parameters.AddWithValue("@id1", id1);
                cmd.Parameters.AddWithValue("@id2", id2);
                cmd.Parameters.AddWithValue("@late", comp1);
                cmd.Parameters.AddWithValue("@leave", comp2);
                // Example: a make-up clock-in with late_completion_days 0.5 and an on-time
                // clock-out store a completion of 0.5 + 0 = 0.5.
                cmd.Parameters.AddWithValue("@completion", comp1_d + comp2_d);
                cmd.Parameters.AddWithValue("@overtime", minutes_ot);
                cmd.Parameters.AddWithValue("@real_start", real_start);
                cmd.Parameters.AddWithValue("@real_end", real_end);
                cmd.Parameters.AddWithValue("@ask_leave", time_real);
                cmd.Parameters.AddWithValue("@ask_leave_times", abs_nums);
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,"
                    + "time1_start,time1_end,time1_late,time1_leave,time1_start_completion,time1_end_completion,time1_start_approval_id,time1_end_approval_id,"
                    + "late,`leave`,completion,overtime,overtime_start,overtime_end,makeup,ask_leave,ask_leave_times,leave_in_lieu)"
                    + " VALUES(@user_id, @date, @order_id, @type, 2, @times_real, "
                    + "@time1, @time2, @late1, @leave1, @comp1_d, @comp2_d, @id1, @id2, "
                    + "@late, @leave, @completion, @overtime, @real_start, @real_end, 0, @ask_leave, @ask_leave_times, 0)");
            }
        }

        /// <summary>
        /// Gives the overtime after a shift: from the overtime start (the shift end plus
        /// config.overtime, in UTC seconds) to the last punch not used by the shift before the
        /// next day's earliest clock-in (time1_start_add_days1). Without such a punch the outputs
        /// are left as they are.
        /// </summary>
        public override void att_cal_overtime(long userId, long time1_start_add_days1, long overtime, ref string overtime_start_time, ref string overtime_end_time, ref int overtime_minutes)
        {
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@user_id", userId);
                // Both bounds are exclusive and only unmarked punches count. Punches the shift
                // marked can therefore never be the overtime end.
                cmd.Parameters.AddWithValue("@t1", overtime);
                cmd.Parameters.AddWithValue("@t2", time1_start_add_days1);
                DataRow row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=@user_id and `datetime`>@t1 and `datetime`<@t2 order by `datetime` desc limit 1");
                if (row != null)
                {
                    long end = long.Parse(row[0].ToString());
                    // The start is the computed overtime start itself, not a punch; only the end
                    // comes from a punch.
                    overtime_start_time = Util.UtcSecondsToDateTime(overtime).ToString("HH:mm");
                    overtime_end_time = Util.UtcSecondsToDateTime(end).ToString("HH:mm");
                    // Example: an overtime start of 18:30 and a last punch at 20:15:40 give 6340
                    // seconds, and integer division by 60 gives 105 minutes. Leftover seconds
                    // under a minute are dropped.
                    overtime_minutes = (int)((end - overtime) / 60);
                }
            }
        }

        /// <summary>
        /// Gathers a person's day results of a month (yyyy-MM) into one row of
        /// t_att_result_month, replacing the month's old row.
        /// </summary>
        public override void att_deal_month(long userId, string month)
        {
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@user_id", userId);
                // The range is inclusive from day 01 to day 31, and 31 is used whatever the
                // month's length. month must be yyyy-MM text for these bounds to form dates.
                cmd.Parameters.AddWithValue("@date_start", month + "-01");
                cmd.Parameters.AddWithValue("@date_end", month + "-31");
                // The shift's times value is the number of checks a day should have.
                DataTable days = getRows(cmd, "select a.*,b.times as order_times from t_att_result_day as a left join t_att_order as b on b.`id`=a.order_id"
                    + " where a.user_id=@user_id and a.`date`>=@date_start and a.`date`<=@date_end");

                // order_times comes from the shift now stored under order_id through a left join,
                // not from the times column written into the day row.
                int work_days_real = 0, late_times = 0, leave_times = 0, card_times = 0, lost_card_times = 0, ask_leave = 0, leave_in_lieu_times = 0, overtime = 0;
                float completion = 0;
                foreach (DataRow row in days.Rows)
                {
                    int times_real = Util.ObjectToInt(row["times_real"]);
                    // A day counts as worked only when at least one check was found by a punch, so
                    // a day covered only by leave does not count.
                    if (times_real > 0)
                        work_days_real++;
                    late_times += Util.ObjectToInt(row["late"]);
                    leave_times += Util.ObjectToInt(row["leave"]);
                    // A check taken in a make-up band carries completion days; a check with
                    // neither a punch nor a leave request is a lost punch.
                    int checks = times_real;
                    foreach (string n in new string[] { "time1_start", "time1_end", "time2_start", "time2_end", "time3_start", "time3_end" })
                    {
                        // Each check column with a positive completion value counts as one make-up
                        // check.
                        if (Util.ObjectToFloat(row[n + "_completion"]) > 0)
                            card_times++;
                        // A check covered by a leave request counts toward the expected checks
                        // just like a punched one.
                        if (Util.ObjectToInt(row[n + "_approval_id"]) > 0)
                            checks++;
                    }
                    // Example: a four-check shift with two punched checks and one leave gives
                    // checks of 3 and one lost punch. A count above order_times adds nothing.
                    if (Util.ObjectToInt(row["order_times"]) > checks)
                        lost_card_times += Util.ObjectToInt(row["order_times"]) - checks;
                    ask_leave += Util.ObjectToInt(row["ask_leave"]);
                    leave_in_lieu_times += Util.ObjectToInt(row["leave_in_lieu"]);
                    completion += Util.ObjectToFloat(row["completion"]);
                    overtime += Util.ObjectToInt(row["overtime"]);
                }

                // The old month row is deleted only after all day rows are read, and the insert
                // follows on the same command.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@user_id", userId);
                cmd.Parameters.AddWithValue("@month", month);
                exec(cmd, "delete from t_att_result_month where user_id=@user_id and `month`=@month");
                // work_days is the number of day rows found in the range.
                cmd.Parameters.AddWithValue("@work_days", days.Rows.Count);
                cmd.Parameters.AddWithValue("@work_days_real", work_days_real);
                cmd.Parameters.AddWithValue("@late_times", late_times);
                cmd.Parameters.AddWithValue("@leave_times", leave_times);
                cmd.Parameters.AddWithValue("@card_times", card_times);
                cmd.Parameters.AddWithValue("@lost_card_times", lost_card_times);
                cmd.Parameters.AddWithValue("@ask_leave", ask_leave);
                cmd.Parameters.AddWithValue("@leave_in_lieu_times", leave_in_lieu_times);
                cmd.Parameters.AddWithValue("@completion", completion);
                cmd.Parameters.AddWithValue("@overtime", overtime);
                // trip is always stored as 0.
                exec(cmd, "insert into t_att_result_month(user_id,`month`,work_days,work_days_real,late_times,leave_times,card_times,lost_card_times,ask_leave,leave_in_lieu_times,trip,completion,overtime)"
                    + " values(@user_id,@month,@work_days,@work_days_real,@late_times,@leave_times,@card_times,@lost_card_times,@ask_leave,@leave_in_lieu_times,0,@completion,@overtime)");
            }
        }
    }
}
