/*
 * Grades one day of attendance for one user against a three-period, six-punch shift order, writes
 * one row to t_att_result_day, and supplies the MySQL query helpers the DbMysql partial class
 * calls. For each punch, att_deal_date_6 first looks in t_att_ask_leave for a leave covering the
 * punch time. Only when none matches does it search mqtt_record through a cascade of windows: on
 * time, excused late or early, then penalized. After each accepted reading it sets is_deal=1 on
 * the readings from the previous accepted punch, or the day's midnight, up to that reading. The
 * six steps therefore run in order, because the clock-out queries that filter on is_deal=0 depend
 * on those marks; overtime is then computed by att_cal_overtime and everything goes into one
 * INSERT.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {
        /// <summary>
        /// Takes the punch rules from getAttConfig and the period times from order, writes the
        /// derived earliest and latest fields onto order, and inserts one result row for userId and
        /// date. date must parse with DateTime.Parse both alone and with " HH:mm" appended, since
        /// every bound below is built that way.
        /// </summary>
        public override void att_deal_date_6(long userId, string date, AttOrder order)
        {
            // c supplies the card validity margin, the late and early-leave thresholds with their
            // penalty days, and the overtime offset used near the end.
            var c = getAttConfig();
            
            // Each period accepts readings from card_valid_time before its start to
            // card_valid_time after its end. These six fields are set on order and then read both
            // for the UTC windows and for the text checks on HH:mm strings.
            order.time1_earliest = Funs.TimeDel(order.time1_start, c.card_valid_time);
            order.time1_latest = Funs.TimeAdd(order.time1_end, c.card_valid_time);
            order.time2_earliest = Funs.TimeDel(order.time2_start, c.card_valid_time);
            order.time2_latest = Funs.TimeAdd(order.time2_end, c.card_valid_time);
            order.time3_earliest = Funs.TimeDel(order.time3_start, c.card_valid_time);
            order.time3_latest = Funs.TimeAdd(order.time3_end, c.card_valid_time);

            // Midnight of the processed day. Readings are marked as processed from here at the
            // earliest, so readings before the day are left alone.
            var deal_utc = (int)Util.GetUTCSeconds(DateTime.Parse(date));

            // type ends up as the code set by the last non-normal event in punch order: 3 when a
            // leave covers a punch, 6 for a late clock-in in the excused window, 7 for an early
            // clock-out in it, 8 for a penalized punch, 9 for a missing one. An on-time punch
            // never resets it, so a late period 1 followed by clean periods 2 and 3 still stores
            // 6; it stays 0 only when all six punches were on time.
            var type = 0;
            // count_fact_card counts punches for which a reading was accepted, from 0 to 6, and is
            // stored as times_real. times_absent counts the distinct leaves met at the punches,
            // and rest_times sums the leave minutes from Funs.CalMinutes.
            var count_fact_card = 0;
            var times_absent = 0;
            var rest_times = 0;
            // count_makeup counts late clock-ins in the excused window and count_absent counts
            // early clock-outs in it; penalized type 8 punches raise neither.
            var count_makeup = 0;
            var count_absent = 0;

            // Per-period minutes late and early, and the completion-day penalty charged for a type
            // 8 punch. All stay 0 when a punch is on time, covered by leave or missing.
            int late_minutes1 = 0, late_minutes2 = 0, late_minutes3 = 0;
            int leave_minutes1 = 0, leave_minutes2 = 0, leave_minutes3 = 0;
            float late_completion_days1 = 0f, late_completion_days2 = 0f, late_completion_days3 = 0f;
            float leave_completion_days1 = 0f, leave_completion_days2 = 0f, leave_completion_days3 = 0f;
            // Leave ids by punch: odd numbers for clock-ins, even for clock-outs, period by
            // period. 0 means no leave matched that punch, and comparing neighbouring ids decides
            // whether a leave is counted again.
            int ask_leave_id1 = 0, ask_leave_id2 = 0, ask_leave_id3 = 0, ask_leave_id4 = 0, ask_leave_id5 = 0, ask_leave_id6 = 0;
            // UTC seconds of the accepted reading for each punch, 0 when none. Each is the upper
            // bound of one is_deal update and the lower bound of the next.
            int card_utc1 = 0, card_utc2 = 0, card_utc3 = 0, card_utc4 = 0, card_utc5 = 0, card_utc6 = 0;

            // HH:mm text of each accepted reading, empty when none was accepted. These strings go
            // straight into the result row, and the all-empty case selects the short insert.
            string time1_start = "", time1_end = "", time2_start = "", time2_end = "", time3_start = "", time3_end = "";
            // One command, bound to the shared conn, is passed to every getRow and exec call below
            // instead of a new command per query.
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;

            // Used only as a flag: each leave lookup sets it to the date when no leave matched,
            // and the reading search for that punch runs only when it is non-empty. Its text is
            // only ever compared against the empty string.
            string time_next_alarm = "";

            DataRow row;

            #region 第一时段
            //迟到时间
            string time_nomal = Funs.TimeAdd(order.time1_start, c.late_normal);
            // Thresholds for period 1. With a start of "09:00", if time_nomal comes out as "09:05"
            // and time_completion as "09:30", a reading at 09:03 is on time, 09:10 is a type 6
            // late clock-in, and 09:40 falls into the penalized window that reaches up to the
            // excused early-leave limit.
            string time_completion = Funs.TimeAdd(order.time1_start, c.late_completion);
            //早退时间
            string time_completion_leave = Funs.TimeDel(order.time1_end, c.leave_completion);

            // All thresholds are turned into UTC seconds on the processed date, so that they can
            // be compared directly with mqtt_record.`datetime`. The end side of a period that
            // crosses midnight moves to the next day, and so do the periods after it.
            var utc1_earliest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest));//最早时
            var utc1_start = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_start));//上班
            var utc1_late = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_nomal));//应迟到
            var utc1_late_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_completion));//迟到免罚
            var utc1_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end));//下班
            var utc1_leave_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_completion_leave));//早退免罚
            var utc1_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest));//最晚时
            // Period 1 may cross midnight: its end, excused-early and latest bounds then move to
            // the next day, as for period 3.
            if (utc1_end < utc1_start)
            {
                utc1_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end).AddDays(1));
                utc1_leave_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_completion_leave).AddDays(1));
                utc1_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest).AddDays(1));
            }

            //请假
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + utc1_start + " and time_end>" + utc1_start);
            // The clock-in leave must have begun at or before the period start and end after it.
            if (row == null)
            {
                time_next_alarm = date;
            }
            else
            {
                // A leave at the clock-in replaces the reading search, so card_utc1 stays 0 and no
                // readings are marked for this punch.
                type = 3;
                // The first leave found for the day is always counted once. The later checks
                // compare leave ids so that a single leave spanning several punches adds to
                // times_absent only once, and each period's minutes to rest_times once.
                ask_leave_id1 = int.Parse(row["id"].ToString());
                var end1 = int.Parse(row["time_end"].ToString());
                times_absent++;
                // With a period of 09:00-12:00, a leave ending after utc1_end counts the whole
                // period; one ending at 10:30 passes "09:00" and "10:30" to Funs.CalMinutes
                // together with the order's rest settings.
                if (end1 > utc1_end)
                    rest_times += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                else
                    rest_times += Funs.CalMinutes(order.time1_start, Util.UtcSecondsToDateTime(end1).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
            }
            //迟到
            if (time_next_alarm != "")
            {
                // On-time window: the earliest reading from the earliest accepted time through the
                // late limit, both ends inclusive.
                row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>=" + utc1_earliest + " and `datetime`<=" + utc1_late + " order by `datetime` limit 1");
                if (row != null)
                {
                    card_utc1 = int.Parse(row[0].ToString());
                    time1_start = Util.UtcSecondsToDateTime(card_utc1).ToString("HH:mm");
                    // The reading is also checked as clock text against order.time1_earliest; if
                    // its HH:mm sorts before it, the reading is dropped and the late windows are
                    // tried instead.
                    if (string.Compare(time1_start, order.time1_earliest) < 0) time1_start = "";
                }
                if (time1_start == "")
                {
                    // Excused late window, open at both ends: a reading here sets type 6, records
                    // the minutes late and counts toward the late total, with no penalty days.
                    row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + utc1_late + " and `datetime`<" + utc1_late_completion + " order by `datetime` limit 1");
                    if (row != null)
                    {
                        type = 6;
                        card_utc1 = int.Parse(row[0].ToString());
                        time1_start = Util.UtcSecondsToDateTime(card_utc1).ToString("HH:mm");
                        // Funs.TimeDiff gets the scheduled start first and the reading second, so
                        // late_minutes1 runs from the start to the reading.
                        late_minutes1 = Funs.TimeDiff(order.time1_start, time1_start);
                        count_makeup++;
                    }
                }
                if (time1_start == "")
                {
                    // Penalized window: a first reading after the excused late limit but before
                    // the excused early-leave limit still counts as the clock-in, with type 8.
                    row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + utc1_late_completion + " and `datetime`<" + utc1_leave_completion + " order by `datetime` limit 1");
                    if (row != null)
                    {
                        type = 8;
                        card_utc1 = int.Parse(row[0].ToString());
                        time1_start = Util.UtcSecondsToDateTime(card_utc1).ToString("HH:mm");
                        late_minutes1 = Funs.TimeDiff(order.time1_start, time1_start);
                        // The penalty is the configured late_completion_days as a whole, however
                        // late the reading is; the minutes late are still recorded beside it.
                        late_completion_days1 = c.late_completion_days;
                    }
                }
                // times_real counts the punch whenever any of the three windows produced a
                // reading; otherwise the punch is missing and type becomes 9.
                if (time1_start != "")
                {
                    count_fact_card++;
                }
                else
                {
                    type = 9;
                }
            }
            // Readings from midnight of the day through the accepted clock-in are marked
            // processed. Each later update starts from the previous accepted punch, so break and
            // in-period readings get marked as each punch is taken.
            if (card_utc1 > 0)
            {
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + card_utc1 + " and `datetime`>=" + deal_utc);
            }
            //早退
            string time_nomal_leave = Funs.TimeDel(order.time1_end, c.leave_normal);
            // On-time leave limit, leave_normal before the period end. If it lands before the
            // period start, the period runs past midnight and the limit moves to the next day.
            var utc1_leave = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_nomal_leave));//应下班
            if (utc1_leave < utc1_start)
                utc1_leave = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_nomal_leave).AddDays(1));
            // Cleared so that the clock-in's leave result does not carry over to the clock-out.
            time_next_alarm = "";
            //请假
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + utc1_end + " and time_end>=" + utc1_end);
            // The clock-out leave must have begun strictly before the period end and last at least
            // until it, the mirror of the clock-in lookup.
            if (row == null)
            {
                time_next_alarm = date;
            }
            else
            {
                type = 3;
                ask_leave_id2 = int.Parse(row["id"].ToString());
                var start1 = int.Parse(row["time_start"].ToString());
                // If the clock-in leave is the same record, its minutes were already added there;
                // a different leave adds its own count and minutes.
                if (ask_leave_id2 != ask_leave_id1)
                {
                    times_absent++;
                    // A leave that began before the period start counts the whole period;
                    // otherwise the minutes run from the leave start's HH:mm to the period end,
                    // e.g. "10:30" to "12:00" in a 09:00-12:00 period.
                    if (utc1_start > start1)
                        rest_times += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    else
                        rest_times += Funs.CalMinutes(Util.UtcSecondsToDateTime(start1).ToString("HH:mm"), order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }
            if (time_next_alarm != "")
            {
                // On-time clock-out: the latest reading from the on-time leave limit through the
                // latest accepted time, both ends inclusive.
                row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>=" + utc1_leave + " and `datetime`<=" + utc1_latest + " order by `datetime` desc limit 1");
                if (row != null)
                {
                    card_utc2 = int.Parse(row[0].ToString());
                    time1_end = Util.UtcSecondsToDateTime(card_utc2).ToString("HH:mm");
                    // Checked as clock text against order.time1_latest; a later HH:mm drops the
                    // reading and the early windows are tried.
                    if (string.Compare(time1_end, order.time1_latest) > 0) time1_end = "";
                }
                if (time1_end == "")
                {
                    // Excused early window, open at both ends and searched from the latest reading
                    // down: type 7, minutes early recorded, count_absent raised.
                    row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + utc1_leave_completion + " and `datetime`<" + utc1_leave + " order by `datetime` desc limit 1");
                    if (row != null)
                    {
                        type = 7;
                        card_utc2 = int.Parse(row[0].ToString());
                        time1_end = Util.UtcSecondsToDateTime(card_utc2).ToString("HH:mm");
                        // TimeDiff gets the reading first and the scheduled end second, so the
                        // minutes run from the reading to the end.
                        leave_minutes1 = Funs.TimeDiff(time1_end, order.time1_end);
                        count_absent++;
                    }
                }
                if (time1_end == "")
                {
                    // The fallback window is the same span that the clock-in used, from the late
                    // excused limit to the early excused limit. Only unmarked readings are taken, so
                    // the reading already graded as the clock-in is not graded again.
                    row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + utc1_late_completion + " and `datetime`<" + utc1_leave_completion + " order by `datetime` desc limit 1");
                    if (row != null)
                    {
                        type = 8;
                        card_utc2 = int.Parse(row[0].ToString());
                        time1_end = Util.UtcSecondsToDateTime(card_utc2).ToString("HH:mm");
                        leave_minutes1 = Funs.TimeDiff(time1_end, order.time1_end);
                        // The configured leave_completion_days is charged as a whole, and
                        // leave_minutes1 is filled as well.
                        leave_completion_days1 = c.leave_completion_days;
                    }
                }
                // As for the clock-in, a found reading counts toward times_real and a missing one
                // sets type 9.
                if (time1_end != "")
                {
                    count_fact_card++;
                }
                else
                {
                    type = 9;
                }
            }
            if (card_utc2 > 0)
            {
                // The readings between this period's clock-in and clock-out are marked. If no
                // clock-in was found, card_utc1 is 0, and the marking starts at midnight of the
                // day.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + card_utc2 + " and `datetime`>=" + Math.Max(card_utc1, deal_utc));
            }
            #endregion

            #region 第二时段
            //迟到时间
            time_nomal = Funs.TimeAdd(order.time2_start, c.late_normal);
            // Same threshold construction as period 1, now from order.time2_start and
            // order.time2_end, with the bounds built on date2.
            time_completion = Funs.TimeAdd(order.time2_start, c.late_completion);
            //早退时间
            time_completion_leave = Funs.TimeDel(order.time2_end, c.leave_completion);

            // Period 2 lies on the next day when period 1 or the break 1-2 crosses midnight.
            string date2 = string.Compare(order.time1_start, order.time1_end) > 0 || string.Compare(order.time1_end, order.time2_start) > 0 ? DateTime.Parse(date).AddDays(1).ToString("yyyy-MM-dd") : date;
            // The utc1_* variables are reused for period 2; from here until the period 3 block
            // they hold the period 2 bounds.
            utc1_earliest = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_earliest));//最早时
            utc1_start = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_start));//上班
            utc1_late = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_nomal));//应迟到
            utc1_late_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_completion));//迟到免罚
            utc1_end = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_end));//下班
            utc1_leave_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_completion_leave));//早退免罚
            utc1_latest = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_latest));//最晚时
            // Period 2 may cross midnight too, with its end side moved as for period 1.
            if (utc1_end < utc1_start)
            {
                utc1_end = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_end).AddDays(1));
                utc1_leave_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_completion_leave).AddDays(1));
                utc1_latest = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_latest).AddDays(1));
            }

            time_next_alarm = "";
            //请假
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + utc1_start + " and time_end>" + utc1_start);
            if (row == null)
            {
                // Set to date, not date2, but only its emptiness is ever tested.
                time_next_alarm = date;
            }
            else
            {
                type = 3;
                ask_leave_id3 = int.Parse(row["id"].ToString());
                var end1 = int.Parse(row["time_end"].ToString());
                // The start punch of period 2 is compared with the leave on the end punch of
                // period 1, so a leave that spans the break is counted once in times_absent; its
                // minutes in period 2 are still added.
                if (ask_leave_id3 != ask_leave_id2)
                    times_absent++;
                // Same split as period 1: the whole period when the leave outlasts utc1_end,
                // otherwise from order.time2_start to the leave end's HH:mm.
                if (end1 > utc1_end)
                    rest_times += Funs.CalMinutes(order.time2_start, order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                else
                    rest_times += Funs.CalMinutes(order.time2_start, Util.UtcSecondsToDateTime(end1).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
            }
            //迟到
            if (time_next_alarm != "")
            {
                // The three clock-in windows of period 1 are repeated on the period 2 bounds, with
                // the same types, counters and penalties.
                row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>=" + utc1_earliest + " and `datetime`<=" + utc1_late + " order by `datetime` limit 1");
                if (row != null)
                {
                    card_utc3 = int.Parse(row[0].ToString());
                    time2_start = Util.UtcSecondsToDateTime(card_utc3).ToString("HH:mm");
                    // A reading whose HH:mm sorts before order.time2_earliest is dropped and the
                    // late windows are searched.
                    if (string.Compare(time2_start, order.time2_earliest) < 0) time2_start = "";
                }
                if (time2_start == "")
                {
                    row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + utc1_late + " and `datetime`<" + utc1_late_completion + " order by `datetime` limit 1");
                    if (row != null)
                    {
                        type = 6;
                        card_utc3 = int.Parse(row[0].ToString());
                        time2_start = Util.UtcSecondsToDateTime(card_utc3).ToString("HH:mm");
                        late_minutes2 = Funs.TimeDiff(order.time2_start, time2_start);
                        count_makeup++;
                    }
                }
                if (time2_start == "")
                {
                    row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + utc1_late_completion + " and `datetime`<" + utc1_leave_completion + " order by `datetime` limit 1");
                    if (row != null)
                    {
                        type = 8;
                        card_utc3 = int.Parse(row[0].ToString());
                        time2_start = Util.UtcSecondsToDateTime(card_utc3).ToString("HH:mm");
                        late_minutes2 = Funs.TimeDiff(order.time2_start, time2_start);
                        late_completion_days2 = c.late_completion_days;
                    }
                }
                if (time2_start != "")
                {
                    count_fact_card++;
                }
                else
                {
                    type = 9;
                }
            }
            if (card_utc3 > 0)
            {
                // The lower bound is the period 1 clock-out, so readings taken in the break
                // between periods are marked with the clock-in. If that clock-out was not accepted
                // or was covered by leave, card_utc2 is 0 and the marking reaches back to midnight
                // of date.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + card_utc3 + " and `datetime`>=" + Math.Max(card_utc2, deal_utc));
            }
            //早退
            time_nomal_leave = Funs.TimeDel(order.time2_end, c.leave_normal);
            // On-time leave limit for period 2, moved a day when it falls before the period start.
            utc1_leave = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_nomal_leave));//应下班
            if (utc1_leave < utc1_start)
                utc1_leave = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_nomal_leave).AddDays(1));
            time_next_alarm = "";
            //请假
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + utc1_end + " and time_end>=" + utc1_end);
            if (row == null)
            {
                time_next_alarm = date;
            }
            else
            {
                type = 3;
                ask_leave_id4 = int.Parse(row["id"].ToString());
                var start1 = int.Parse(row["time_start"].ToString());
                // Compared with the leave at the period 2 clock-in, so one leave covering the
                // whole period is counted only there.
                if (ask_leave_id4 != ask_leave_id3)
                {
                    times_absent++;
                    if (utc1_start > start1)
                        rest_times += Funs.CalMinutes(order.time2_start, order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    else
                        rest_times += Funs.CalMinutes(Util.UtcSecondsToDateTime(start1).ToString("HH:mm"), order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }
            if (time_next_alarm != "")
            {
                // The period 2 clock-out windows take only readings not yet marked, so readings
                // already consumed by earlier punches are not picked up as this clock-out.
                row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>=" + utc1_leave + " and `datetime`<=" + utc1_latest + " order by `datetime` desc limit 1");
                if (row != null)
                {
                    card_utc4 = int.Parse(row[0].ToString());
                    time2_end = Util.UtcSecondsToDateTime(card_utc4).ToString("HH:mm");
                    // A reading whose HH:mm sorts after order.time2_latest is dropped and the
                    // early windows are searched.
                    if (string.Compare(time2_end, order.time2_latest) > 0) time2_end = "";
                }
                if (time2_end == "")
                {
                    // Excused early window for period 2: type 7, minutes early, count_absent
                    // raised.
                    row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + utc1_leave_completion + " and `datetime`<" + utc1_leave + " order by `datetime` desc limit 1");
                    if (row != null)
                    {
                        type = 7;
                        card_utc4 = int.Parse(row[0].ToString());
                        time2_end = Util.UtcSecondsToDateTime(card_utc4).ToString("HH:mm");
                        leave_minutes2 = Funs.TimeDiff(time2_end, order.time2_end);
                        count_absent++;
                    }
                }
                if (time2_end == "")
                {
                    // Penalized window, the same span as this period's clock-in range and limited
                    // to unmarked readings, as for period 1.
                    row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + utc1_late_completion + " and `datetime`<" + utc1_leave_completion + " order by `datetime` desc limit 1");
                    if (row != null)
                    {
                        type = 8;
                        card_utc4 = int.Parse(row[0].ToString());
                        time2_end = Util.UtcSecondsToDateTime(card_utc4).ToString("HH:mm");
                        leave_minutes2 = Funs.TimeDiff(time2_end, order.time2_end);
                        leave_completion_days2 = c.leave_completion_days;
                    }
                }
                if (time2_end != "")
                {
                    count_fact_card++;
                }
                else
                {
                    type = 9;
                }
            }
            if (card_utc4 > 0)
            {
                // Marks from the period 2 clock-in through its clock-out; if the clock-in was
                // missing or covered by leave, the update starts at midnight of date.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + card_utc4 + " and `datetime`>=" + Math.Max(card_utc3, deal_utc));
            }
            #endregion

            #region 第三时段
            //迟到时间
            time_nomal = Funs.TimeAdd(order.time3_start, c.late_normal);
            // Period 3 thresholds, built on date3.
            time_completion = Funs.TimeAdd(order.time3_start, c.late_completion);
            //早退时间
            time_completion_leave = Funs.TimeDel(order.time3_end, c.leave_completion);

            // Period 3 lies on the next day when anything before it crosses midnight.
            string date3 = date2 != date || string.Compare(order.time2_start, order.time2_end) > 0 || string.Compare(order.time2_end, order.time3_start) > 0 ? DateTime.Parse(date).AddDays(1).ToString("yyyy-MM-dd") : date;
            utc1_earliest = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_earliest));//最早时
            utc1_start = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_start));//上班
            utc1_late = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_nomal));//应迟到
            utc1_late_completion = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_completion));//迟到免罚
            utc1_end = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_end));//下班
            utc1_leave_completion = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_completion_leave));//早退免罚
            utc1_latest = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_latest));//最晚时

            // Period 3 may cross midnight. When its end falls before its start, the end, the
            // excused-early limit and the latest-accepted time are moved to the next day. The late
            // and earliest limits stay on the period's date.
            if (utc1_end < utc1_start)
            {
                utc1_end = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_end).AddDays(1));
                utc1_leave_completion = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_completion_leave).AddDays(1));
                utc1_latest = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_latest).AddDays(1));
            }

            time_next_alarm = "";
            //请假
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + utc1_start + " and time_end>" + utc1_start);
            if (row == null)
            {
                time_next_alarm = date;
            }
            else
            {
                type = 3;
                ask_leave_id5 = int.Parse(row["id"].ToString());
                var end1 = int.Parse(row["time_end"].ToString());
                // A leave already seen at the period 2 clock-out is not counted again; its period
                // 3 minutes are still added below.
                if (ask_leave_id5 != ask_leave_id4)
                    times_absent++;
                // Whole period 3 when the leave outlasts utc1_end, otherwise from
                // order.time3_start to the leave end's HH:mm.
                if (end1 > utc1_end)
                    rest_times += Funs.CalMinutes(order.time3_start, order.time3_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                else
                    rest_times += Funs.CalMinutes(order.time3_start, Util.UtcSecondsToDateTime(end1).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
            }
            //迟到
            if (time_next_alarm != "")
            {
                // Clock-in windows for period 3, the same cascade as the earlier periods.
                row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>=" + utc1_earliest + " and `datetime`<=" + utc1_late + " order by `datetime` limit 1");
                if (row != null)
                {
                    card_utc5 = int.Parse(row[0].ToString());
                    time3_start = Util.UtcSecondsToDateTime(card_utc5).ToString("HH:mm");
                    if (string.Compare(time3_start, order.time3_earliest) < 0) time3_start = "";
                }
                if (time3_start == "")
                {
                    row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + utc1_late + " and `datetime`<" + utc1_late_completion + " order by `datetime` limit 1");
                    if (row != null)
                    {
                        type = 6;
                        card_utc5 = int.Parse(row[0].ToString());
                        time3_start = Util.UtcSecondsToDateTime(card_utc5).ToString("HH:mm");
                        late_minutes3 = Funs.TimeDiff(order.time3_start, time3_start);
                        count_makeup++;
                    }
                }
                if (time3_start == "")
                {
                    row = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + utc1_late_completion + " and `datetime`<" + utc1_leave_completion + " order by `datetime` limit 1");
                    if (row != null)
                    {
                        type = 8;
                        card_utc5 = int.Parse(row[0].ToString());
                        time3_start = Util.UtcSecondsToDateTime(card_utc5).ToString("HH:mm");
                        late_minutes3 = Funs.TimeDiff(order.time3_start, time3_start);
                        late_completion_days3 = c.late_completion_days;
                    }
                }
                if (time3_start != "")
                {
                    count_fact_card++;
                }
                else
                {
                    type = 9;
                }
            }
            if (card_utc5 > 0)
            {
                // Lower bound is the period 2 clock-out, or midnight of date when there is none.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + card_utc5 + " and `datetime`>=" + Math.Max(card_utc4, deal_utc));
            }
            //早退
            time_nomal_leave = Funs.TimeDel(order.time3_end, c.leave_normal);
            utc1_leave = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_nomal_leave));//应下班
            // The overtime start is taken from the end of period 3 plus c.overtime. It is shifted
            // a day along with the on-time leave limit when that limit wraps past midnight.
            string time_overtime = Funs.TimeAdd(order.time3_end, c.overtime);
            var utc1_end_overtime = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_overtime));//加班起时间
            if (utc1_leave < utc1_start)
            {
                utc1_leave = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_nomal_leave).AddDays(1));//应下班
                utc1_end_overtime = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time_overtime).AddDays(1));//加班起时间
            }
            time_next_alarm = "";
            //请假
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + utc1_end + " and time_end>=" + utc1_end);
            if (row == null)
            {
                time_next_alarm = date;
            }
            else
            {
                type = 3;
                ask_leave_id6 = int.Parse(row["id"].ToString());
                var start1 = int.Parse(row["time_start"].ToString());
                // Compared only with the leave at the period 3 clock-in.
                if (ask_leave_id6 != ask_leave_id5)
                {
                    times_absent++;
                    if (utc1_start > start1)
                        rest_times += Funs.CalMinutes(order.time3_start, order.time3_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    else
                        rest_times += Funs.CalMinutes(Util.UtcSecondsToDateTime(start1).ToString("HH:mm"), order.time3_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }
            if (time_next_alarm != "")
            {
                // Period 3 clock-out: the latest unmarked reading from the on-time leave limit to
                // the latest accepted time.
                row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>=" + utc1_leave + " and `datetime`<=" + utc1_latest + " order by `datetime` desc limit 1");
                if (row != null)
                {
                    card_utc6 = int.Parse(row[0].ToString());
                    time3_end = Util.UtcSecondsToDateTime(card_utc6).ToString("HH:mm");
                    if (string.Compare(time3_end, order.time3_latest) > 0) time3_end = "";
                }
                if (time3_end == "")
                {
                    row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + utc1_leave_completion + " and `datetime`<" + utc1_leave + " order by `datetime` desc limit 1");
                    if (row != null)
                    {
                        type = 7;
                        card_utc6 = int.Parse(row[0].ToString());
                        time3_end = Util.UtcSecondsToDateTime(card_utc6).ToString("HH:mm");
                        leave_minutes3 = Funs.TimeDiff(time3_end, order.time3_end);
                        count_absent++;
                    }
                }
                if (time3_end == "")
                {
                    row = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + utc1_late_completion + " and `datetime`<" + utc1_leave_completion + " order by `datetime` desc limit 1");
                    if (row != null)
                    {
                        type = 8;
                        card_utc6 = int.Parse(row[0].ToString());
                        time3_end = Util.UtcSecondsToDateTime(card_utc6).ToString("HH:mm");
                        leave_minutes3 = Funs.TimeDiff(time3_end, order.time3_end);
                        leave_completion_days3 = c.leave_completion_days;
                    }
                }
                if (time3_end != "")
                {
                    count_fact_card++;
                }
                else
                {
                    type = 9;
                }
            }
            if (card_utc6 > 0)
            {
                // Marks from the period 3 clock-in, or midnight when there is none, through the
                // final clock-out.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + card_utc6 + " and `datetime`>=" + Math.Max(card_utc5, deal_utc));
            }
            #endregion

            //计算加班
            utc1_start = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest).AddDays(1));
            // utc1_start has just been reused as the earliest accepted period 1 time on the
            // following day. That value and the overtime start after period 3 are the two bounds
            // passed to att_cal_overtime, which fills the start and end strings and the overtime
            // amount through its ref arguments; they start empty and 0.
            string time_overtime_start = "", time_overtime_end = "";
            var overtime = 0;
            att_cal_overtime(userId, utc1_start, utc1_end_overtime, ref time_overtime_start, ref time_overtime_end, ref overtime);
            // When no punch and no leave was found at all, a short row is stored with type 8 and
            // completion 1. The per-period details and rest minutes are left out.
            if (time1_start == "" && time1_end == "" && time2_start == "" && time2_end == "" && time3_start == "" && time3_end == "" && ask_leave_id1 == 0 && ask_leave_id2 == 0 && ask_leave_id3 == 0 && ask_leave_id4 == 0 && ask_leave_id5 == 0 && ask_leave_id6 == 0)
            {
                // The short row still carries the overtime result, with times 6 and times_real 0.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,completion,overtime,overtime_start,overtime_end) "
                    + "  VALUES(" + userId + ", '" + date + "', " + order.id + ", 8, 6, 0, 1, " + overtime + ", '" + time_overtime_start + "',  '" + time_overtime_end + "')");
            }
            else
            {
                // The times column is 6, the number of punches graded. The completion column is
                // the sum of all six completion-day penalties. For example, two penalized punches
                // at 0.5 each give a completion of 1.0.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,time1_start,time1_end,time1_late,time1_leave,time1_start_completion,time1_end_completion,time1_start_approval_id,time1_end_approval_id,time2_start,time2_end,time2_late,time2_leave,time2_start_completion,time2_end_completion,time2_start_approval_id,time2_end_approval_id,time3_start,time3_end,time3_late,time3_leave,time3_start_completion,time3_end_completion,time3_start_approval_id,time3_end_approval_id,late,`leave`,completion,overtime,overtime_start,overtime_end,makeup,ask_leave,ask_leave_times,leave_in_lieu) "
                    + "VALUES(" + userId + ", '" + date + "', " + order.id + ", " + type + ", 6, " + count_fact_card + ", '" + time1_start + "', '" + time1_end + "', " + late_minutes1 + ", " + leave_minutes1 + ", " + late_completion_days1 + ", " + leave_completion_days1 + ", " + ask_leave_id1 + ", " + ask_leave_id2 + ","
                    + "'" + time2_start + "', '" + time2_end + "', " + late_minutes2 + ", " + leave_minutes2 + ", " + late_completion_days2 + ", " + leave_completion_days2 + ", " + ask_leave_id3 + ", " + ask_leave_id4 + ",'" + time3_start + "', '" + time3_end + "', " + late_minutes3 + ", " + leave_minutes3 + ", " + late_completion_days3 + ", " + leave_completion_days3 + ", " + ask_leave_id5 + ", " + ask_leave_id6 + ","
                    + count_makeup + ", " + count_absent + ", " + (late_completion_days1 + leave_completion_days1 + late_completion_days2 + leave_completion_days2 + late_completion_days3 + leave_completion_days3) + ", " + overtime + ", '" + time_overtime_start + "',  '" + time_overtime_end + "', 0, " + rest_times + ", " + times_absent + ", 0)");
            }
            // The shared command is released after the final insert.
            cmd.Dispose();
        }
        /// <summary>
        /// Runs one statement on conn with its own command, disposed on return, and returns the
        /// affected-row count from ExecuteNonQuery.
        /// </summary>
        protected override int exec(string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates a command on conn and hands it to the overload below, which fills a table
        /// through the generic helper with the MySQL command and adapter types; the command is
        /// disposed once the table comes back.
        /// </summary>
        protected override DataTable getRows(string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                return getRows(cmd, sql);
            }
        }
        /// <summary>
        /// Fills a table through a MySqlDataAdapter on conn and returns its first row, or null for
        /// an empty result. The row stays usable after the adapter is disposed because it belongs
        /// to the table.
        /// </summary>
        protected override DataRow getRow(string sql)
        {
            using (MySqlDataAdapter da = new MySqlDataAdapter(sql, conn))
            {
                DataTable table = new DataTable();
                da.Fill(table);

                if (table.Rows.Count > 0) return table.Rows[0];
                return null;
            }
        }

        /// <summary>
        /// Builds a command from the query on conn and passes it to the generic column reader, with
        /// the query text passed again beside it.
        /// </summary>
        protected override T getColumn<T>(string query)
        {
            using (MySqlCommand cmd = new MySqlCommand(query, conn))
            {
                return getColumn<T>(cmd, query);
            }
        }

        /// <summary>
        /// These overloads only bind the MySQL command, adapter and reader types for the generic
        /// helpers; att_deal_date_6 calls getRow with its one shared command through them.
        /// </summary>
        DataTable getRows(MySqlCommand cmd, string sql)
        {
            return getRows<MySqlCommand, MySqlDataAdapter>(cmd, sql);
        }
        DataRow getRow(MySqlCommand cmd, string sql)
        {
            return getRow<MySqlCommand, MySqlDataAdapter>(cmd, sql);
        }
        T getColumn<T>(MySqlCommand cmd, string sql)
        {
            return getColumn<MySqlCommand, MySqlDataReader, T>(cmd, sql);
        }

        /// <summary>
        /// Adapts the caller's delegate to the generic helper's callback by wrapping it in a
        /// lambda; the reader passed back is handed to funNewRecord unchanged.
        /// </summary>
        T getRecord<T>(string sql, Func<MySqlDataReader, T> funNewRecord)
        {
            return getRecord<MySqlCommand, MySqlDataReader, T>(sql, reader => funNewRecord(reader));
        }
        /// <summary>
        /// List form of getRecord, with the same delegate wrapping.
        /// </summary>
        List<T> getRecords<T>(string sql, Func<MySqlDataReader, T> funNewRecord)
        {
            return getRecords<MySqlCommand, MySqlDataReader, T>(sql, reader => funNewRecord(reader));
        }
    }
}
