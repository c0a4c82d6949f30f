/*
 * Computes one user's attendance for a date under a four-check order (two sessions, each with a
 * clock-in and a clock-out) and writes a single row to t_att_result_day. The checks run in
 * sequence. Each one first looks in t_att_ask_leave for leave covering it. Only when there is no
 * leave does it search mqtt_record for a punch, through successively wider time bands: normal,
 * late or early within an allowance, then make-up. After a check finds a punch, the punches up to
 * it are flagged is_deal=1, and some later clock-out queries skip flagged rows, so the checks must
 * run in this order; overtime is delegated to att_cal_overtime before the insert.
 */
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {
        /// <summary>
        /// Overrides att_deal_date_4 from the base type for orders with four checks per day. The
        /// AttOrder passed in is changed: its four earliest/latest fields are filled here and stay
        /// set for the caller. date must parse with DateTime.Parse, and the order's time fields are
        /// appended to it after a space and parsed the same way.
        /// </summary>
        public override void att_deal_date_4(long userId, string date, AttOrder order)
        {
            // config supplies every offset used below: card_valid_time for the outer windows,
            // late_normal/late_completion and leave_normal/leave_completion for the bands, the two
            // completion_days values and overtime.
            AttConfig config = getAttConfig();
            // Widens each session: the earliest acceptable clock-in comes from start and
            // card_valid_time through Funs.TimeDel, and the latest clock-out from end through
            // Funs.TimeAdd. These bound the normal-band queries and the HH:mm string checks.
            order.time1_earliest = Funs.TimeDel(order.time1_start, config.card_valid_time);
            order.time1_latest = Funs.TimeAdd(order.time1_end, config.card_valid_time);
            order.time2_earliest = Funs.TimeDel(order.time2_start, config.card_valid_time);
            order.time2_latest = Funs.TimeAdd(order.time2_end, config.card_valid_time);

            // Midnight (UTC seconds) of the given date, used as the lower bound when marking
            // punches as processed.
            int max = (int)Util.GetUTCSeconds(DateTime.Parse(date));

            // Holds the boundary (UTC seconds) of a matched leave request: its time_end for a
            // clock-in check, its time_start for a clock-out check.
            int time_leave;

            // Result type of the day. Each check may overwrite it, so the stored value comes from
            // the last check that set one: 3 leave, 6 late within allowance, 7 early within
            // allowance, 8 make-up band, 9 missing. A normal punch sets nothing, so a late first
            // clock-in (6) followed by three normal punches stores 6.
            int type = 0;

            // Leave minutes summed over the sessions (stored as ask_leave), distinct leave
            // requests (ask_leave_times) and checks with a usable punch (times_real).
            int time_real = 0;
            int abs_nums = 0;
            int times = 0;

            // Minutes late or early per check, in check order; stored as time1_late, time1_leave,
            // time2_late and time2_leave.
            int early_leave1 = 0;
            int early_leave2 = 0;
            int early_leave3 = 0;
            int early_leave4 = 0;

            // comp1 counts late clock-ins and comp2 early clock-outs found in the allowance bands,
            // across both sessions.
            int comp1 = 0;
            int comp2 = 0;

            // Make-up day values for the first clock-in, first clock-out and second clock-in;
            // comp_full2 below is the same for the second clock-out. Their sum is stored as
            // completion.
            float comp1_d = 0;
            float comp2_d = 0;
            float comp3_d = 0;

            float comp_full2 = 0;

            // id1 to id4 hold the leave request id matched by each check, 0 when none. id5 to id8
            // hold the UTC-seconds timestamp of the punch taken for each check and later bound the
            // is_deal updates.
            int id1 = 0;
            int id2 = 0;
            int id3 = 0;
            int id4 = 0;
            int id5 = 0;
            int id6 = 0;
            int id7 = 0;
            int id8 = 0;

            // HH:mm of the punch used for each check; an empty string means no usable punch and is
            // what each tier tests before trying the next.
            string time1 = "";
            string time2 = "";
            string time3 = "";
            string time4 = "";

            // One command on the shared conn is reused for every query; its parameters are only
            // set just before the final insert.
            var cmd = new MySqlCommand();
            cmd.Connection = conn;

            // Set to date when no leave covers the current check, and acts as the flag that lets
            // the punch search run; it is reset to empty before each later check.
            string date_cal = "";
            DataRow dataRow;

            //上班时刻
            String time_punch_on_normal = Funs.TimeAdd(order.time1_start, config.late_normal);
            // Band edges for the first clock-in: start plus late_normal ends the normal band,
            // start plus late_completion ends the late band, and end minus leave_completion ends
            // the make-up band. With start 09:00 and edges of 09:05 and 09:30, a first punch at
            // 09:03 is normal, 09:10 is late (type 6) and 09:40 falls in the make-up band (type
            // 8).
            String time_punch_on_complete = Funs.TimeAdd(order.time1_start, config.late_completion);
            //下班时刻
            String time_punch_off_complete = Funs.TimeDel(order.time1_end, config.leave_completion);

            // All bounds are UTC seconds on the given date; the queries compare them against
            // mqtt_record.datetime and the leave time_start/time_end columns.
            long session_start_earliest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest));
            long session_start = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_start));
            long punch_on_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_on_normal));
            long punch_on_complete = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_on_complete));
            long session_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end));
            // This holds end minus leave_completion. It is the top of the make-up band for
            // clock-in and the bottom of the early-leave band for clock-out.
            long punch_off_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_off_complete));
            long session_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest));

            // A first session that crosses midnight has its end-side bounds on the next day, as
            // the second session below.
            if (session_end < session_start)
            {//跨天
                // AddDays(1) is applied before conversion, so the end, the early-leave edge and
                // the latest clock-out all move by one calendar day.
                session_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end).AddDays(1));
                punch_off_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_off_complete).AddDays(1));
                session_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest).AddDays(1));
            }

            /*
             * 上半班
             */
            dataRow = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + session_start + " and time_end>" + session_start);
            // The leave query just above matches a request that began at or before session_start
            // and ends after it, so it covers the clock-in. The punch search is enabled only when
            // no row comes back.
            if (dataRow == null)
            {
                date_cal = date;
            } else
            {
                // Leave replaces the punch: the type becomes 3, the request is counted once, and
                // its minutes within the session are added.
                type = 3;
                id1 = int.Parse(dataRow["id"].ToString());
                time_leave = int.Parse(dataRow["time_end"].ToString());
                abs_nums++;
                // When the leave outlasts the session, the whole session is counted; otherwise the
                // span from start to the leave's end in HH:mm. Both go through Funs.CalMinutes
                // with the order's rest periods.
                if (time_leave > session_end)
                {
                    time_real += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
                else
                {
                    time_real += Funs.CalMinutes(order.time1_start, Util.UtcSecondsToDateTime(time_leave).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }

            if (date_cal != "")
            {
                // Normal band: the earliest punch from time1_earliest through the normal edge. The
                // HH:mm check that follows drops a punch sorting before time1_earliest. If no
                // later tier replaces it, id5 keeps the dropped punch's value, so the marking
                // below still runs up to it.
                dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>=" + session_start_earliest + " and `datetime`<=" + punch_on_normal + " order by `datetime` limit 1");
                if (dataRow != null)
                {
                    id5 = int.Parse(dataRow[0].ToString());
                    time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                    if (String.Compare(time1, order.time1_earliest) < 0)
                    {
                        time1 = "";
                    }
                }
                if (time1 == "")
                {
                    // Late band: strictly after the normal edge and before the late_completion
                    // edge; the lateness in minutes comes from Funs.TimeDiff(start, punch).
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + punch_on_normal + " and `datetime`<" + punch_on_complete + " order by `datetime` limit 1");
                    if (dataRow != null)
                    {
                        type = 6;
                        id5 = int.Parse(dataRow[0].ToString());
                        time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                        early_leave1 = Funs.TimeDiff(order.time1_start, time1);
                        comp1++;
                    }
                }
                if (time1 == "")
                {
                    // Make-up band: after the late edge and before end minus leave_completion.
                    // comp1 is not incremented here; instead the clock-in earns
                    // late_completion_days.
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + punch_on_complete + " and `datetime`<" + punch_off_normal + " order by `datetime` limit 1");
                    if (dataRow != null)
                    {
                        type = 8;
                        id5 = int.Parse(dataRow[0].ToString());
                        time1 = Util.UtcSecondsToDateTime(id5).ToString("HH:mm");
                        early_leave1 = Funs.TimeDiff(order.time1_start, time1);
                        comp1_d = config.late_completion_days;
                    }
                }
                // A check with no punch in any band is typed 9, overwriting any earlier type.
                if (time1 != "")
                {
                    times++;
                } else
                {
                    type = 9;

                }
            }


            // Flags the user's punches from midnight of date up to the chosen clock-in as
            // processed, so the make-up clock-out query, which filters is_deal=0, cannot reuse
            // them.
            if (id5 > 0)
            {
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + id5 + " and `datetime`>=" + max);
            }

            // The strings are reused for the clock-out, where the normal band starts at end minus
            // leave_normal. The long bounds punch_on_complete and punch_off_normal keep their
            // clock-in values and serve as edges below.
            time_punch_on_normal = Funs.TimeDel(order.time1_end, config.leave_normal);
            time_punch_on_complete = Funs.TimeDel(order.time1_end, config.leave_completion);
            time_punch_off_complete = Funs.TimeAdd(order.time1_start, config.late_completion);

            //下午班日期
            long pm_max = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_on_normal));
            // pm_max starts the normal clock-out band; if it falls before session_start on the
            // same date, it is moved to the next day.
            if (pm_max < session_start)
            {//跨天
                pm_max = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_on_normal).AddDays(1));
            }

            /*
             * 下半班
             */
            date_cal = "";
            // Matches leave that started before session_end and lasts to at least it, so it covers
            // the clock-out.
            dataRow = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + session_end + " and time_end>=" + session_end);
            if (dataRow == null)
            {
                date_cal = date;
            } else
            {
                type = 3;
                id2 = int.Parse(dataRow["id"].ToString());
                time_leave = int.Parse(dataRow["time_start"].ToString());
                // A request already matched at clock-in (id1) is neither counted nor added again,
                // so one request covering the whole session adds its minutes once.
                if (id2 != id1)
                {
                    abs_nums++;
                    // If the leave began inside the session, only the span from its start to the
                    // session end counts; otherwise the whole session does.
                    if (session_start <= time_leave)
                    {
                        time_real += Funs.CalMinutes(Util.UtcSecondsToDateTime(time_leave).ToString("HH:mm"), order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                    else
                    {
                        time_real += Funs.CalMinutes(order.time1_start, order.time1_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                }
            }



            if (date_cal != "")
            {
                // Normal clock-out: the latest punch from the normal edge through time1_latest,
                // dropped if its HH:mm sorts after time1_latest.
                dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>=" + pm_max + " and `datetime`<=" + session_end_latest + " order by `datetime` desc limit 1");
                if (dataRow != null)
                {
                    id6 = int.Parse(dataRow[0].ToString());
                    time2 = Util.UtcSecondsToDateTime(id6).ToString("HH:mm");
                    if (String.Compare(time2, order.time1_latest) > 0)
                    {
                        time2 = "";
                    }
                }
                if (time2 == "")
                {
                    // Early band: after end minus leave_completion and before the normal edge;
                    // Funs.TimeDiff(punch, end) gives the minutes left early.
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + punch_off_normal + " and `datetime`<" + pm_max + " order by `datetime` desc limit 1");
                    if (dataRow != null)
                    {
                        type = 7;
                        id6 = int.Parse(dataRow[0].ToString());
                        time2 = Util.UtcSecondsToDateTime(id6).ToString("HH:mm");
                        early_leave2 = Funs.TimeDiff(time2, order.time1_end);
                        comp2++;
                    }
                }
                if (time2 == "")
                {
                    // The make-up band is the clock-in's own; only unmarked punches are taken, so
                    // the punch already used as clock-in is not used again as clock-out.
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + punch_on_complete + " and `datetime`<" + punch_off_normal + " order by `datetime` desc limit 1");
                    if (dataRow != null)
                    {
                        type = 8;
                        id6 = int.Parse(dataRow[0].ToString());
                        time2 = Util.UtcSecondsToDateTime(id6).ToString("HH:mm");
                        early_leave2 = Funs.TimeDiff(time2, order.time1_end);
                        comp2_d = config.leave_completion_days;
                    }
                }
                if (time2 != "")
                {
                    times++;
                } else
                {
                    type = 9;

                }
            }

            if (id6 > 0)
            {
                // The range starts at the first-session clock-in (id5), so every punch between
                // clock-in and clock-out is consumed. If id5 is 0, it starts at midnight of the date.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + id6 + " and `datetime`>=" + Math.Max(id5, max));
            }



            //上班班时刻
            time_punch_on_normal = Funs.TimeAdd(order.time2_start, config.late_normal);
            // Second-session clock-in edges, built the same way from time2_start, time2_end and
            // the late and leave offsets.
            time_punch_on_complete = Funs.TimeAdd(order.time2_start, config.late_completion);
            //下班时刻
            time_punch_off_complete = Funs.TimeDel(order.time2_end, config.leave_completion);

            // The second session lies on the next day when the first session or the break
            // crosses midnight.
            string date2 = String.Compare(order.time1_start, order.time1_end) > 0 || String.Compare(order.time1_end, order.time2_start) > 0 ? DateTime.Parse(date).AddDays(1).ToString("yyyy-MM-dd") : date;
            // Rebuilt on date2 so the clock-in search looks on the day the second session lies on.
            session_start_earliest = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_earliest));
            session_start = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_start));
            punch_on_normal = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_punch_on_normal));
            punch_on_complete = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_punch_on_complete));
            session_end = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_end));
            punch_off_normal = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time_punch_off_complete));
            session_end_latest = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_latest));


            // A second session crossing midnight gets its end-side bounds rebuilt one day after
            // date.
            if (session_end < session_start)
            {//跨天
                session_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time2_end).AddDays(1));
                punch_off_normal = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_off_complete).AddDays(1));
                session_end_latest = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time2_latest).AddDays(1));
            }


            /*
             * 上半班
             */
            date_cal = "";
            // Same leave test as the first clock-in, now against the second session's start.
            dataRow = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + session_start + " and time_end>" + session_start);
            if (dataRow == null)
            {
                date_cal = date;
            } else
            {
                type = 3;
                id3 = int.Parse(dataRow["id"].ToString());
                time_leave = int.Parse(dataRow["time_end"].ToString());
                // Leave covering this clock-in is compared with the previous check's request, so
                // one request spanning the break is counted only once; its minutes in this
                // session are still added.
                if (id3 != id2)
                {
                    abs_nums++;
                }
                // Same minute rule as the first clock-in, using the second session's start and
                // end.
                if (time_leave > session_end)
                {
                    time_real += Funs.CalMinutes(order.time2_start, order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
                else
                {
                    time_real += Funs.CalMinutes(order.time2_start, Util.UtcSecondsToDateTime(time_leave).ToString("HH:mm"), order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                }
            }



            if (date_cal != "")
            {
                // Same three tiers as the first clock-in; comp1 keeps counting across sessions,
                // and the make-up value goes to comp3_d.
                dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>=" + session_start_earliest + " and `datetime`<=" + punch_on_normal + " order by `datetime` limit 1");
                if (dataRow != null)
                {
                    id7 = int.Parse(dataRow[0].ToString());
                    time3 = Util.UtcSecondsToDateTime(id7).ToString("HH:mm");
                    if (String.Compare(time3, order.time2_earliest) < 0)
                    {
                        time3 = "";
                    }
                }
                if (time3 == "")
                {
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + punch_on_normal + " and `datetime`<" + punch_on_complete + " order by `datetime` limit 1");
                    if (dataRow != null)
                    {
                        type = 6;
                        id7 = int.Parse(dataRow[0].ToString());
                        time3 = Util.UtcSecondsToDateTime(id7).ToString("HH:mm");
                        early_leave3 = Funs.TimeDiff(order.time2_start, time3);
                        comp1++;
                    }
                }
                if (time3 == "")
                {
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where user_id=" + userId + " and `datetime`>" + punch_on_complete + " and `datetime`<" + punch_off_normal + " order by `datetime` limit 1");
                    if (dataRow != null)
                    {
                        type = 8;
                        id7 = int.Parse(dataRow[0].ToString());
                        time3 = Util.UtcSecondsToDateTime(id7).ToString("HH:mm");
                        early_leave3 = Funs.TimeDiff(order.time2_start, time3);
                        comp3_d = config.late_completion_days;
                    }
                }
                if (time3 != "")
                {
                    times++;
                } else
                {
                    type = 9;

                }
            }

            if (id7 > 0)
            {
                // The range runs from the first-session clock-out (id6) to the second-session
                // clock-in. If id6 is 0, the lower bound is midnight of the date.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + id7 + " and `datetime`>=" + Math.Max(id6, max));
            }


            // Second-session clock-out edges: the normal band starts at time2_end minus
            // leave_normal.
            time_punch_on_normal = Funs.TimeDel(order.time2_end, config.leave_normal);
            time_punch_on_complete = Funs.TimeDel(order.time2_end, config.leave_completion);
            time_punch_off_complete = Funs.TimeAdd(order.time2_start, config.late_completion);


            //下午班日期
            pm_max = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_on_normal));
            // The overtime window starts at the second session's end plus the overtime allowance.
            long pm_max_overtime = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time2_end, config.overtime)));
            // pm_max is built on date, so if it falls before the second session's start, it and
            // the overtime bound both move one day later.
            if (pm_max < session_start)
            {//跨天
                pm_max = Util.GetUTCSeconds(DateTime.Parse(date + " " + time_punch_on_normal).AddDays(1));
                pm_max_overtime = Util.GetUTCSeconds(DateTime.Parse(date + " " + Funs.TimeAdd(order.time2_end, config.overtime)).AddDays(1));
            }

            /*
             * 下半班
             */
            date_cal = "";
            // Leave covering the second clock-out; a request already matched at the second
            // clock-in (id3) adds nothing.
            dataRow = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + session_end + " and time_end>=" + session_end);
            if (dataRow == null)
            {
                date_cal = date;
            } else
            {
                type = 3;
                id4 = int.Parse(dataRow["id"].ToString());
                time_leave = int.Parse(dataRow["time_start"].ToString());
                if (id4 != id3)
                {
                    abs_nums++;
                    if (session_start <= time_leave)
                    {
                        time_real += Funs.CalMinutes(Util.UtcSecondsToDateTime(time_leave).ToString("HH:mm"), order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                    else
                    {
                        time_real += Funs.CalMinutes(order.time2_start, order.time2_end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
                    }
                }
            }



            if (date_cal != "")
            {
                // The last-clock-out queries filter on is_deal=0, so punches already claimed by
                // the earlier slots of this day cannot be taken again as the final clock-out.
                dataRow = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>=" + pm_max + " and `datetime`<=" + session_end_latest + " order by `datetime` desc limit 1");
                if (dataRow != null)
                {
                    id8 = int.Parse(dataRow[0].ToString());
                    time4 = Util.UtcSecondsToDateTime(id8).ToString("HH:mm");
                    // Dropped if its HH:mm sorts after time2_latest, letting the early and make-up
                    // bands be tried.
                    if (String.Compare(time4, order.time2_latest) > 0)
                    {
                        time4 = "";
                    }
                }
                if (time4 == "")
                {
                    // Early band for the last clock-out, between time2_end minus leave_completion
                    // and the normal edge, still limited to unflagged punches.
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + punch_off_normal + " and `datetime`<" + pm_max + " order by `datetime` desc limit 1");
                    if (dataRow != null)
                    {
                        type = 7;
                        id8 = int.Parse(dataRow[0].ToString());
                        time4 = Util.UtcSecondsToDateTime(id8).ToString("HH:mm");
                        early_leave4 = Funs.TimeDiff(time4, order.time2_end);
                        comp2++;
                    }
                }
                if (time4 == "")
                {
                    // Make-up band from the second session's late_completion edge to time2_end
                    // minus leave_completion; it stores leave_completion_days.
                    dataRow = getRow(cmd, "select `datetime` from mqtt_record where is_deal=0 and user_id=" + userId + " and `datetime`>" + punch_on_complete + " and `datetime`<" + punch_off_normal + " order by `datetime` desc limit 1");
                    if (dataRow != null)
                    {
                        type = 8;
                        id8 = int.Parse(dataRow[0].ToString());
                        time4 = Util.UtcSecondsToDateTime(id8).ToString("HH:mm");
                        early_leave4 = Funs.TimeDiff(time4, order.time2_end);
                        comp_full2 = config.leave_completion_days;
                    }
                }
                if (time4 != "")
                {
                    times++;
                } else
                {
                    type = 9;

                }
            }

            if (id8 > 0)
            {
                // Marks as processed every punch between the second-session clock-in and the last
                // clock-out. If the second-session clock-in was missing, id7 is 0, so the lower
                // bound is midnight of the date.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and `datetime`<=" + id8 + " and `datetime`>=" + Math.Max(id7, max));
            }

            //计算加班
            session_start = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest).AddDays(1));
            string real_start = "";
            string real_end = "";
            int minutes_ot = 0;
            att_cal_overtime(userId, session_start, pm_max_overtime, ref real_start, ref real_end, ref minutes_ot);

            // Cleared so only the values bound here reach the insert: the date, the four HH:mm
            // strings and the overtime bounds. Numeric values are still concatenated into the
            // insert text.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@date", date);
            cmd.Parameters.AddWithValue("@time1", time1);
            cmd.Parameters.AddWithValue("@time2", time2);
            cmd.Parameters.AddWithValue("@time3", time3);
            cmd.Parameters.AddWithValue("@time4", time4);
            cmd.Parameters.AddWithValue("@real_start", real_start);
            // In the full insert, the four HH:mm values fill time1_start, time1_end, time2_start
            // and time2_end, and the leave ids fill the four approval_id columns. comp1 and comp2
            // fill late and leave, time_real fills ask_leave, and abs_nums fills ask_leave_times.
            // makeup and leave_in_lieu are always 0.
            cmd.Parameters.AddWithValue("@real_end", real_end);

            // No punch and no leave in any slot is stored as type 8 with completion 1 and no detail
            // columns.
            if (time1 == "" && time2 == "" && time3 == "" && time4 == "" && id1 == 0 && id2 == 0 && id3 == 0 && id4 == 0)
            {
                // The empty day stores 4 expected checks, 0 done, type 8 and completion 1, plus
                // the overtime from att_cal_overtime.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,completion,overtime,overtime_start,overtime_end)  "
                     + " VALUES(" + userId + ", @date, " + order.id + ", 8, 4, 0, 1, " + minutes_ot + ", @real_start, @real_end)");
            }
            else
            {

                // times is the 4 checks of the day. times_real is the number of the four checks that
                // had a usable punch, so it ranges from 0 to 4. completion is the sum of the four
                // make-up day values.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,`date`,order_id,type,times,times_real,"
                    + "time1_start,time1_end,time1_late,time1_leave,time1_start_completion,time1_end_completion,time1_start_approval_id,time1_end_approval_id,"
                    + "time2_start,time2_end,time2_late,time2_leave,time2_start_completion,time2_end_completion,time2_start_approval_id,time2_end_approval_id,"
                    + "late,`leave`,completion,overtime,overtime_start,overtime_end,makeup,ask_leave,ask_leave_times,leave_in_lieu)"
                     + " VALUES(" + userId + ", @date, " + order.id + ", " + type + ", 4, " + times + ", "
                     + "@time1, @time2, " + early_leave1 + ", " + early_leave2 + ", " + comp1_d + ", " + comp2_d + ", " + id1 + ", " + id2
                     + ", @time3, @time4, " + early_leave3 + ", " + early_leave4 + ", " + comp3_d + ", " + comp_full2 + ", " + id3 + ", " + id4 + ","
                     + comp1 + ", " + comp2 + ", " + (comp1_d + comp2_d + comp3_d + comp_full2) + ", " + minutes_ot + ", @real_start, @real_end, 0, "
                     + time_real + ", " + abs_nums + ", 0)");
            }

        }
    }
}
