/*
 * Builds one day's attendance row for a user whose order has two shifts, each with a clock-in and
 * a clock-out point, four points in all. For each point in turn it first looks in t_att_ask_leave
 * for a leave covering that point, and only when there is none does it search mqtt_record for a
 * punch. The search tries an on-time window, then a late or early-leave window, then a completion
 * window. After each accepted punch, the user's records from the start of the day, or from the
 * previous accepted punch, up to that punch are marked is_deal=1, and the later clock-out queries
 * that filter on is_deal=0 rely on that order. Overtime comes from att_cal_overtime, and
 * everything ends in one insert into t_att_result_day.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace ValtaVex
{
    public partial class DbAccess : IDb
    {
        /// <summary>
        /// The four derived earliest and latest bounds are written back into order before use, so
        /// the caller's AttOrder is changed. The outcome codes set below are 3 when a leave covers
        /// a point, 6 for a late-window clock-in, 7 for an early-leave clock-out, 8 for a
        /// completion-window punch and 9 when no punch is found. Each assignment overwrites
        /// type_result, so the stored type is the one set last in the order shift 1 in, shift 1
        /// out, shift 2 in, shift 2 out.
        /// </summary>
        public override void att_deal_date_4(long userId, string date, AttOrder order)
        {
            //局部变量
            AttConfig c = getAttConfig();

            // Each shift is widened by c.card_valid_time on both sides: earliest is the start
            // moved back and latest is the end moved forward. These strings become window bounds
            // in seconds and are also compared as HH:mm text against accepted punches.
            order.time1_earliest = Funs.TimeDel(order.time1_start, c.card_valid_time);
            order.time1_latest = Funs.TimeAdd(order.time1_end, c.card_valid_time);
            order.time2_earliest = Funs.TimeDel(order.time2_start, c.card_valid_time);
            order.time2_latest = Funs.TimeAdd(order.time2_end, c.card_valid_time);

            //零时变量
            int day_start = (int)Util.GetUTCSeconds(DateTime.Parse(date));
            // These hold a leave row's start and end seconds for the minute calculations below.
            int time_start;
            int time_end;

            //结果变量
            int type_result = 0;
            // times_real counts the points, out of four, that got a punch; points covered by leave
            // do not add to it.
            int times_real = 0;

            // Shared by both shifts despite the prefix: each newly found leave adds to the count,
            // and the CalMinutes results of all covered spans add up into the value stored as
            // ask_leave.
            int time1_ask_leave_times = 0;
            int time1_ask_leave_second = 0;

            // Only punches in the late and early-leave windows (types 6 and 7) are counted here,
            // not completion punches.
            int late_times = 0;
            int leave_times = 0;

            int time1_late = 0;
            int time1_leave = 0;
            int time2_late = 0;
            int time2_leave = 0;

            // Each is set to c.late_completion_days or c.leave_completion_days when its point was
            // matched in a completion window, and their sum becomes the completion column.
            float time1_late_completion = 0;
            float time1_leave_completion = 0;
            float time2_late_completion = 0;
            float time2_leave_completion = 0;

            // Leave row ids per point, 0 meaning no leave there. Comparing neighbouring ids keeps
            // one leave that spans several points from being counted twice, and all four being 0
            // is part of the condition for the short result row.
            int time1_start_ask_leave_id = 0;
            int time1_end_ask_leave_id = 0;
            int time2_start_ask_leave_id = 0;
            int time2_end_ask_leave_id = 0;

            // Accepted punch seconds, 0 meaning none; they gate the is_deal updates and give the
            // lower bound of the next update.
            int time1_in_s = 0;
            int time1_out_s = 0;
            int time2_in_s = 0;
            int time2_out_s = 0;

            // HH:mm text of the accepted punches; an empty string means the point has no punch,
            // which drives both type 9 and the choice of result row.
            string time1_in = "";
            string time1_out = "";
            string time2_in = "";
            string time2_out = "";

            // One command on the shared connection is reused for every getRow and exec below.
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = conn;

            DataRow row;
            // d works as a flag: it is set to date only when no leave covers the point, and a
            // non-empty d lets the punch search run.
            string d = "";

            //上课1开始时间段
            string time1_start1 = Funs.TimeAdd(order.time1_start, c.late_normal);
            // time1_start1 closes the on-time window (start moved by c.late_normal), time1_start2
            // closes the late window (start moved by c.late_completion), and time1_end1 (end moved
            // back by c.leave_completion) closes the completion window. For example, if a start of
            // 08:00 gives bounds of 08:05 and 08:30, a first punch at 08:12 is late.
            string time1_start2 = Funs.TimeAdd(order.time1_start, c.late_completion);
            string time1_end1 = Funs.TimeDel(order.time1_end, c.leave_completion);

            // Each HH:mm bound is turned into seconds on date through Util.GetUTCSeconds so it can
            // be compared directly with mqtt_record.[datetime].
            long time1_start_earliest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest));
            long time1_start_normal_s = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_start));
            long time1_start_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_start1));
            long time1_start_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_start2));
            long time1_end_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end));
            long time1_end_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_end1));
            long time1_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest));

            // A shift 1 that ends past midnight has its end, completion and latest bounds on the
            // next day, as shift 2 below.
            if (time1_end_normal < time1_start_normal_s)
            {
                // Example: start 22:00 and end 06:00 give an end second before the start second,
                // so the end, its completion bound and the latest bound are taken on the day after
                // date.
                time1_end_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end).AddDays(1));
                time1_end_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_end1).AddDays(1));
                time1_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest).AddDays(1));
            }

            //如果在请假范围之内，则直接统计请假，请假优先
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + time1_start_normal_s + " and time_end>" + time1_start_normal_s);
            // The leave must have started at or before the shift start second and still run after
            // it; a leave beginning later in the shift is found only by the end-point check.
            if (row == null)
                d = date;
            else
            {
                //请假结果
                type_result = 3;
                time1_start_ask_leave_id = int.Parse(row["id"].ToString());
                time_end = int.Parse(row["time_end"].ToString());
                time1_ask_leave_times++;
                // When the leave outlasts the shift end, the whole shift is counted through
                // CalMinutes with the order's rest periods; otherwise only shift start up to the
                // leave end as HH:mm. For example, a leave ending at 10:00 in an 08:00 to 12:00
                // shift counts 08:00 to 10:00.
                if (time_end > time1_end_normal)
                {
                    time1_ask_leave_second += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
                else
                {
                    time1_ask_leave_second += Funs.CalMinutes(order.time1_start, Util.UtcSecondsToDateTime(time_end).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }

            if (d != "")
            {
                //查找记录
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>=" + time1_start_earliest + " and [datetime]<=" + time1_start_normal + " order by [datetime]");
                // The on-time clock-in is the earliest punch from time1_start_earliest up to the
                // end of the on-time window, both ends inclusive.
                if (row != null)
                {
                    time1_in_s = int.Parse(row[0].ToString());
                    // Accepted punches are turned back to HH:mm through Util.UtcSecondsToDateTime,
                    // both for storage and for the text checks.
                    time1_in = Util.UtcSecondsToDateTime(time1_in_s).ToString("HH:mm");
                    // The punch's clock time is compared as text with order.time1_earliest; when
                    // it sorts earlier, only the text is cleared, so the late and completion
                    // windows are searched next.
                    if (string.Compare(time1_in, order.time1_earliest) < 0)
                        time1_in = "";
                }

                //正常上班
                if (time1_in == "")
                {
                    // The late window is open at both ends and takes the earliest punch after the
                    // on-time window; the late minutes are Funs.TimeDiff from the scheduled start
                    // to the punch.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time1_start_normal + " and [datetime]<" + time1_start_completion + " order by [datetime]");
                    if (row != null)
                    {
                        type_result = 6;
                        time1_in_s = int.Parse(row[0].ToString());
                        time1_in = Util.UtcSecondsToDateTime(time1_in_s).ToString("HH:mm");
                        time1_late = Funs.TimeDiff(order.time1_start, time1_in);
                        late_times++;
                    }
                }

                //补时上班
                if (time1_in == "")
                {
                    // A first punch after the late window but before the completion bound near the
                    // shift end counts as a completion clock-in, carrying c.late_completion_days
                    // instead of a late count.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time1_start_completion + " and [datetime]<" + time1_end_completion + " order by [datetime]");
                    if (row != null)
                    {
                        type_result = 8;
                        time1_in_s = int.Parse(row[0].ToString());
                        time1_in = Util.UtcSecondsToDateTime(time1_in_s).ToString("HH:mm");
                        time1_late = Funs.TimeDiff(order.time1_start, time1_in);
                        time1_late_completion = c.late_completion_days;
                    }
                }

                // A point searched for punches either adds to times_real or sets type 9.
                if (time1_in != "")
                    times_real++;
                else
                {
                    type_result = 9;
                }
            }

            // A punch second is set only on the search path, so a leave-covered point marks
            // nothing. Marking here must come before the clock-out search, because the completion
            // clock-out query takes only is_deal=0 rows.
            if (time1_in_s > 0)
            {
                //将此次刷卡之前的记录全部置为已使用
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + time1_in_s + " and [datetime]>=" + day_start);
            }

            // t1 opens the on-time clock-out window: the shift end moved back by c.leave_normal,
            // placed on the next day when it falls before the shift start second.
            string d1 = Funs.TimeDel(order.time1_end, c.leave_normal);
            long t1 = Util.GetUTCSeconds(DateTime.Parse(date + " " + d1));
            if (t1 < time1_start_normal_s)
                t1 = Util.GetUTCSeconds(DateTime.Parse(date + " " + d1).AddDays(1));
            d = "";

            //如果在请假范围之内，则直接统计请假，请假优先
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + time1_end_normal + " and time_end>=" + time1_end_normal);
            // Here the leave must have started before the shift end and last at least until it.
            if (row == null)
                d = date;
            else
            {
                //请假结果
                type_result = 3;
                time1_end_ask_leave_id = int.Parse(row["id"].ToString());
                time_start = int.Parse(row["time_start"].ToString());

                // The same leave row as at the shift start is not counted or added again, because
                // the start branch already took its span up to the shift end.
                if (!(time1_end_ask_leave_id == time1_start_ask_leave_id))
                {
                    time1_ask_leave_times++;
                    // If the leave began before the shift start, the full shift is counted;
                    // otherwise the span from the leave start to the shift end.
                    if (time1_start_normal_s > time_start)
                    {
                        time1_ask_leave_second += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                    else
                    {
                        time1_ask_leave_second += Funs.CalMinutes(Util.UtcSecondsToDateTime(time_start).ToString("HH:mm"), order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                }
            }

            if (d != "")
            {
                //查找记录
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>=" + t1 + " and [datetime]<=" + time1_end_latest + " order by [datetime] desc");
                // The on-time clock-out is the latest punch from t1 to time1_end_latest inclusive,
                // hence the descending order.
                if (row != null)
                {
                    time1_out_s = int.Parse(row[0].ToString());
                    time1_out = Util.UtcSecondsToDateTime(time1_out_s).ToString("HH:mm");
                    // A punch whose HH:mm text sorts after order.time1_latest loses its text, so
                    // the early-leave and completion windows are searched.
                    if (string.Compare(time1_out, order.time1_latest) > 0)
                        time1_out = "";
                }

                if (time1_out == "")
                {
                    // The early-leave window lies strictly between the completion bound and t1;
                    // early minutes are TimeDiff from the punch to the scheduled end.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time1_end_completion + " and [datetime]<" + t1 + " order by [datetime] desc");
                    if (row != null)
                    {
                        type_result = 7;
                        time1_out_s = int.Parse(row[0].ToString());
                        time1_out = Util.UtcSecondsToDateTime(time1_out_s).ToString("HH:mm");
                        time1_leave = Funs.TimeDiff(time1_out, order.time1_end);
                        leave_times++;
                    }
                }

                if (time1_out == "")
                {
                    // The completion window for clock-out is the same range that clock-in uses for
                    // completion. Only unmarked punches are taken, so the punch already taken as
                    // clock-in is not taken again as clock-out.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time1_start_completion + " and [datetime]<" + time1_end_completion + " order by [datetime] desc");
                    if (row != null)
                    {
                        type_result = 8;
                        time1_out_s = int.Parse(row[0].ToString());
                        time1_out = Util.UtcSecondsToDateTime(time1_out_s).ToString("HH:mm");
                        time1_leave = Funs.TimeDiff(time1_out, order.time1_end);
                        time1_leave_completion = c.leave_completion_days;
                    }
                }

                if (time1_out != "")
                    times_real++;
                else
                {
                    type_result = 9;
                }
            }

            // The lower bound is the clock-in second when there was one, else the start of the
            // day, so the marked range never begins before day_start.
            if (time1_out_s > 0)
            {
                //将此次刷卡之前的记录全部置为已使用
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + time1_out_s + " and [datetime]>=" + Math.Max(time1_in_s, day_start));
            }

            // From here the time1_* locals hold shift 2's bounds; the shift 1 values are no longer
            // read.
            time1_start1 = Funs.TimeAdd(order.time2_start, c.late_normal);
            time1_start2 = Funs.TimeAdd(order.time2_start, c.late_completion);
            time1_end1 = Funs.TimeDel(order.time2_end, c.leave_completion);

            // Shift 2 lies on the next day when shift 1 or the break crosses midnight.
            string date2 = string.Compare(order.time1_start, order.time1_end) > 0 || string.Compare(order.time1_end, order.time2_start) > 0 ? DateTime.Parse(date).AddDays(1).ToString("yyyy-MM-dd") : date;
            // Shift 2's bounds are parsed on date2. Example: a shift 1 from 20:00 to 02:00 has
            // time1_start sorting after time1_end, so shift 2 is placed on the day after date.
            time1_start_earliest = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_earliest));
            time1_start_normal_s = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_start));
            time1_start_normal = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_start1));
            time1_start_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_start2));
            time1_end_normal = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_end));
            time1_end_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_end1));
            time1_end_latest = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_latest));

            // When shift 2 itself wraps, its end-side bounds are rebuilt from date plus one day.
            if (time1_end_normal < time1_start_normal_s)
            {
                time1_end_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time2_end).AddDays(1));
                time1_end_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_end1).AddDays(1));
                time1_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time2_latest).AddDays(1));
            }

            d = "";
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + time1_start_normal_s + " and time_end>" + time1_start_normal_s);
            // The same leave rule as at shift 1 start, now tested against shift 2's start second.
            if (row == null)
                d = date;
            else
            {
                //请假结果
                type_result = 3;
                time2_start_ask_leave_id = int.Parse(row["id"].ToString());
                time_end = int.Parse(row["time_end"].ToString());
                // A leave is only counted once if it is the same one already counted at shift 1
                // end; its minutes in shift 2 are still added.
                if (!(time2_start_ask_leave_id == time1_end_ask_leave_id))
                {
                    time1_ask_leave_times++;
                }
                // Shift 2 leave minutes follow the shift 1 rule: the whole shift when the leave
                // outlasts its end, otherwise its start up to the leave end.
                if (time_end > time1_end_normal)
                {
                    time1_ask_leave_second += Funs.CalMinutes(order.time2_start, order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
                else
                {
                    time1_ask_leave_second += Funs.CalMinutes(order.time2_start, Util.UtcSecondsToDateTime(time_end).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }

            if (d != "")
            {
                //查找记录
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>=" + time1_start_earliest + " and [datetime]<=" + time1_start_normal + " order by [datetime]");
                // The shift 2 clock-in searches, like those of shift 1, do not filter on is_deal;
                // only the window bounds limit them.
                if (row != null)
                {
                    time2_in_s = int.Parse(row[0].ToString());
                    time2_in = Util.UtcSecondsToDateTime(time2_in_s).ToString("HH:mm");
                    if (string.Compare(time2_in, order.time2_earliest) < 0)
                        time2_in = "";
                }

                //正常上班
                if (time2_in == "")
                {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time1_start_normal + " and [datetime]<" + time1_start_completion + " order by [datetime]");
                    if (row != null)
                    {
                        type_result = 6;
                        time2_in_s = int.Parse(row[0].ToString());
                        time2_in = Util.UtcSecondsToDateTime(time2_in_s).ToString("HH:mm");
                        time2_late = Funs.TimeDiff(order.time2_start, time2_in);
                        late_times++;
                    }
                }

                //补时上班
                if (time2_in == "")
                {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time1_start_completion + " and [datetime]<" + time1_end_completion + " order by [datetime]");
                    if (row != null)
                    {
                        type_result = 8;
                        time2_in_s = int.Parse(row[0].ToString());
                        time2_in = Util.UtcSecondsToDateTime(time2_in_s).ToString("HH:mm");
                        time2_late = Funs.TimeDiff(order.time2_start, time2_in);
                        time2_late_completion = c.late_completion_days;
                    }
                }

                if (time2_in != "")
                    times_real++;
                else
                {
                    type_result = 9;
                }
            }

            //将此次刷卡之前的记录全部置为已使用
            if (time2_in_s > 0)
            {
                // The lower bound is the shift 1 clock-out second, or the start of the day when
                // there was none.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + time2_in_s + " and [datetime]>=" + Math.Max(time1_out_s, day_start));
            }

            // t1 is parsed on date, not date2, and is compared with shift 2's start second to
            // decide whether it moves to the next day.
            d1 = Funs.TimeDel(order.time2_end, c.leave_normal);
            t1 = Util.GetUTCSeconds(DateTime.Parse(date + " " + d1));

            // The overtime threshold is measured from the shift 2 end plus c.overtime, and it
            // moves a day only when shift 2's normal clock-out wraps.
            string timeOvertime = Funs.TimeAdd(order.time2_end, c.overtime);
            long tOvertime = Util.GetUTCSeconds(DateTime.Parse(date + " " + timeOvertime));

            if (t1 < time1_start_normal_s)
            {
                t1 = Util.GetUTCSeconds(DateTime.Parse(date + " " + d1).AddDays(1));
                tOvertime = Util.GetUTCSeconds(DateTime.Parse(date + " " + timeOvertime).AddDays(1));
            }

            d = "";
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + time1_end_normal + " and time_end>=" + time1_end_normal);
            // Shift 2 end check; a leave id equal to the one recorded at shift 2 start is not
            // counted or added again.
            if (row == null)
                d = date;
            else
            {
                //请假结果
                type_result = 3;
                time2_end_ask_leave_id = int.Parse(row["id"].ToString());
                time_start = int.Parse(row["time_start"].ToString());
                if (!(time2_end_ask_leave_id == time2_start_ask_leave_id))
                {
                    time1_ask_leave_times++;
                    if (time1_start_normal_s > time_start)
                    {
                        time1_ask_leave_second += Funs.CalMinutes(order.time2_start, order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                    else
                    {
                        time1_ask_leave_second += Funs.CalMinutes(Util.UtcSecondsToDateTime(time_start).ToString("HH:mm"), order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                }
            }

            if (d != "")
            {
                //查找记录
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>=" + t1 + " and [datetime]<=" + time1_end_latest + " order by [datetime] desc");
                // All three shift 2 clock-out queries take only is_deal=0 rows, so punches already
                // marked up to the shift 2 clock-in are excluded.
                if (row != null)
                {
                    time2_out_s = int.Parse(row[0].ToString());
                    time2_out = Util.UtcSecondsToDateTime(time2_out_s).ToString("HH:mm");
                    if (string.Compare(time2_out, order.time2_latest) > 0)
                        time2_out = "";
                }
                if (time2_out == "")
                {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time1_end_completion + " and [datetime]<" + t1 + " order by [datetime] desc");
                    if (row != null)
                    {
                        type_result = 7;
                        time2_out_s = int.Parse(row[0].ToString());
                        time2_out = Util.UtcSecondsToDateTime(time2_out_s).ToString("HH:mm");
                        time2_leave = Funs.TimeDiff(time2_out, order.time2_end);
                        leave_times++;
                    }
                }

                if (time2_out == "")
                {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time1_start_completion + " and [datetime]<" + time1_end_completion + " order by [datetime] desc");
                    if (row != null)
                    {
                        type_result = 8;
                        time2_out_s = int.Parse(row[0].ToString());
                        time2_out = Util.UtcSecondsToDateTime(time2_out_s).ToString("HH:mm");
                        time2_leave = Funs.TimeDiff(time2_out, order.time2_end);
                        time2_leave_completion = c.leave_completion_days;
                    }
                }

                if (time2_out != "")
                    times_real++;
                else
                {
                    type_result = 9;
                }
            }

            // The range runs from the shift 2 clock-in, or the start of the day, up to the
            // clock-out.
            if (time2_out_s > 0)
            {
                //将此次刷卡之前的记录全部置为已使用
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + time2_out_s + " and [datetime]>=" + Math.Max(time2_in_s, day_start));
            }

            // time1_start_normal is reused as the next day's shift 1 earliest second and passed
            // with tOvertime to att_cal_overtime, which fills the overtime start, end and makeup
            // values through ref.
            time1_start_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest).AddDays(1));
            string d_overtime_start = "";
            string d_overtime_end = "";
            int makeup = 0;
            // A negative c.overtime skips the calculation, leaving both overtime strings empty and
            // makeup at 0 in the stored row.
            if (c.overtime > -1)
                att_cal_overtime(userId, time1_start_normal, tOvertime, ref d_overtime_start, ref d_overtime_end, ref makeup);

            // With no punch and no leave at all (every point missing), a short row is written
            // with type 8, completion 1 and only the overtime fields.
            if (time1_in == "" && time1_out == "" && time2_in == "" && time2_out == "" && time1_start_ask_leave_id == 0 && time1_end_ask_leave_id == 0 && time2_start_ask_leave_id == 0 && time2_end_ask_leave_id == 0)
            {
                // The short row stores times_real 0 and makeup in the overtime column; its column
                // list leaves out every per-point field.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,[date],order_id,type,times,times_real,completion,overtime,overtime_start,overtime_end)   " +
                    "VALUES(" + userId + ", '" + date + "', " + order.id + ", 8, 4, 0, 1, " + makeup + ", '" + d_overtime_start + "',  '" + d_overtime_end + "')");
            }
            else
            {
                // The full row stores times as 4, the type set last, makeup in the overtime
                // column, 0 in makeup and leave_in_lieu, the leave total as ask_leave, and
                // completion as the sum of the four completion values. For example, a completion
                // clock-in and a completion clock-out on shift 1, with both day settings at 0.5,
                // give completion 1.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,[date],order_id,type,times,times_real,time1_start,time1_end,time1_late,time1_leave,time1_start_completion,time1_end_completion,time1_start_approval_id,time1_end_approval_id,"
                                    + "time2_start,time2_end,time2_late,time2_leave,time2_start_completion,time2_end_completion,time2_start_approval_id,time2_end_approval_id,late,leave,completion,overtime,overtime_start,overtime_end,makeup,ask_leave,ask_leave_times,leave_in_lieu) "
                                    + "VALUES(" + userId + ", '" + date + "', " + order.id + ", " + type_result + ", 4, " + times_real + ", '" + time1_in + "', '" + time1_out + "', " + time1_late + ", " + time1_leave + ", " + time1_late_completion + ", " + time1_leave_completion + ", " + time1_start_ask_leave_id + ", " + time1_end_ask_leave_id + "," +
                                    "'" + time2_in + "', '" + time2_out + "', " + time2_late + ", " + time2_leave + ", " + time2_late_completion + ", " + time2_leave_completion + ", " + time2_start_ask_leave_id + ", " + time2_end_ask_leave_id + "," + late_times + ", " + leave_times + ", " +
                                    (time1_late_completion + time1_leave_completion + time2_late_completion + time2_leave_completion) + ", " + makeup + ", '" + d_overtime_start + "',  '" + d_overtime_end + "', 0, " + time1_ask_leave_second + ", " + time1_ask_leave_times + ", 0)");
            }
        }
    }
}
