/*
 * Works out one user's attendance for one day on a three-period shift and stores the result.
 * att_deal_date_6 reads the attendance config and turns each period's start and end into
 * UTC-second windows on the given date, or on the next day when a period or the break before it
 * crosses midnight. For each of the six boundaries it either finds a leave in t_att_ask_leave or
 * picks a punch from mqtt_record in a normal, late or early, or completion window. Accepted
 * punches and the records before them are marked is_deal=1, and later end searches skip marked
 * records, so the six boundaries must be handled in order. Overtime is then computed and one row
 * is inserted into t_att_result_day. The remaining methods are thin OleDb wrappers over the base
 * class's generic query helpers.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace ValtaVex {
    /// <summary>
    /// Access数据库连接类
    /// </summary>
    public partial class DbAccess : IDb {
        /// <summary>
        /// Handles the six boundaries in a fixed order: start then end of period one, then two,
        /// then three. Each step can set day_res, add to the counters and mark records. Later steps
        /// read those marks and the leave ids, so moving a step changes the results of the ones
        /// after it.
        /// </summary>
        public override void att_deal_date_6(long userId, string date, AttOrder order) {
            // The config is read once here. card_valid_time, late_normal, late_completion,
            // leave_normal, leave_completion, the two completion-day values and overtime all come
            // from it.
            AttConfig attConfig = getAttConfig();
            //计算上班最早、最晚打卡时间
            order.time1_earliest = Funs.TimeDel(order.time1_start, attConfig.card_valid_time);
            order.time1_latest = Funs.TimeAdd(order.time1_end, attConfig.card_valid_time);
            order.time2_earliest = Funs.TimeDel(order.time2_start, attConfig.card_valid_time);
            order.time2_latest = Funs.TimeAdd(order.time2_end, attConfig.card_valid_time);
            order.time3_earliest = Funs.TimeDel(order.time3_start, attConfig.card_valid_time);
            order.time3_latest = Funs.TimeAdd(order.time3_end, attConfig.card_valid_time);

            // Midnight of the day in UTC seconds. This is the lowest bound when marking records,
            // also where the earlier punch is missing.
            int day_begin = (int)Util.GetUTCSeconds(DateTime.Parse(date));         //当天零点
            int leave_start, leave_end;                                              //请假开始、结束时间
            // day_res is overwritten by every step that sets it: 3 when a leave covers a boundary,
            // 6 for a late start, 7 for an early end, 8 for a completion-window punch and 9 for a
            // missing punch. The value from the last step that set it is the one stored.
            int day_res = 0;                                                    //考勤结果
            // real_times counts accepted punches out of six. late_times and leave_times count only
            // late-window and early-window punches, not completion-window ones. ask_leave_minutes
            // sums att_leave_minutes for each boundary a leave covers.
            int real_times = 0, ask_leave_times = 0, ask_leave_minutes = 0, late_times = 0, leave_times = 0;       //实际打卡次数、请假次数、请假时长、迟到次数、早退次数
            // Per-period late and early minutes come from Funs.TimeDiff. They stay 0 when the
            // punch is normal or missing, or when a leave covers that boundary.
            int late1 = 0, late2 = 0, late3 = 0, leave1 = 0, leave2 = 0, leave3 = 0;                              //迟到时间、早退时间
            // Set to late_completion_days or leave_completion_days only for completion-window
            // punches. Their sum becomes the completion column of the result row.
            float late_completion = 0, leave_completion = 0, late_completion2 = 0, leave_completion2 = 0, late_completion3 = 0, leave_completion3 = 0;
            // A leave id stays 0 when no leave covers that boundary. The ids are compared so one
            // leave spanning two boundaries is not counted twice. They are also tested in the
            // no-record check before the insert.
            int time1_start_leave_id = 0, time1_end_leave_id = 0, time2_start_leave_id = 0, time2_end_leave_id = 0, time3_start_leave_id = 0, time3_end_leave_id = 0;
            // UTC seconds of the accepted punches, where 0 means none was found. The marking
            // ranges fall back to day_begin through Math.Max when a neighbouring punch is 0.
            int dt1_start = 0, dt1_end = 0, dt2_start = 0, dt2_end = 0, dt3_start = 0, dt3_end = 0;              //打卡记录时间
            // These window bounds are reused: they are recomputed for each period and partly
            // overwritten between its start side and its end side.
            long time_begin, time_begin_on, time_begin_late, time_begin_completion, time_end, time_end_leave, time_end_completion;
            // HH:mm text of the accepted punches. "" means none was found; it triggers the next
            // fallback search and feeds the final no-record test.
            string time1_start = "", time2_start = "", time3_start = "", time1_end = "", time2_end = "", time3_end = "";
            // One command serves every getRow and exec call in this method. It is disposed at the
            // end.
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = conn;
            // Used as a flag: it is set to the non-empty date when no leave covers the boundary,
            // which enables the punch searches. It is reset to "" before each later boundary.
            string have_record = "";
            DataRow row;
            //上班时间段
            //时间段一
            string time1_on_late = Funs.TimeAdd(order.time1_start, attConfig.late_normal);
            string time1_late_completion = Funs.TimeAdd(order.time1_start, attConfig.late_completion);
            string time1_leave_completion = Funs.TimeDel(order.time1_end, attConfig.leave_completion);


            // Every HH:mm boundary is turned into absolute UTC seconds on the given date, so it
            // can be compared with mqtt_record.[datetime]. The end side of a period that crosses
            // midnight moves to the next day, and so do the periods after it.
            time_begin = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest));
            time_begin_on = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_start));
            time_begin_late = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_on_late));
            time_begin_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_late_completion));
            time_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end));
            time_end_leave = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_leave_completion));
            time_end_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest));
            // Period one may end after midnight too: its end, leave limit and latest valid time
            // then move to the next day, as for period three.
            if (time_end < time_begin_on) {
                time_end = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_end).AddDays(1));
                time_end_leave = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_leave_completion).AddDays(1));
                time_end_completion = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_latest).AddDays(1));
            }
            //判断是否请假（上班期间）
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + time_begin_on + " and time_end>" + time_begin_on);
            if(row == null) {
                have_record = date;
            } else {//请假
                day_res = 3;
                time1_start_leave_id = int.Parse(row["id"].ToString());
                leave_end = int.Parse(row["time_end"].ToString());
                ask_leave_times++;
                // If the leave ends inside the period, minutes run from the period start to the
                // leave end's HH:mm; otherwise the whole period is counted. For example, a
                // 09:00–12:00 period with a leave ending at 10:30 counts 09:00–10:30.
                if (leave_end <= time_end) {
                    ask_leave_minutes += att_leave_minutes(order, order.time1_start, Util.UtcSecondsToDateTime(leave_end).ToString("HH:mm"));
                } else {
                    ask_leave_minutes += att_leave_minutes(order, order.time1_start, order.time1_end);
                }
            }
            if(have_record != "") {//无请假
                // The normal start window is [earliest, late limit], searched ascending, so the
                // first punch wins. Start searches read records whatever their is_deal value.
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>=" + time_begin + " and [datetime]<=" + time_begin_late + " order by [datetime]");
                if (row != null) {    //正常出勤
                    dt1_start = int.Parse(row[0].ToString());
                    time1_start = Util.UtcSecondsToDateTime(dt1_start).ToString("HH:mm");//最早打上班卡记录

                    // Zero-padded HH:mm strings compare in time order. A punch whose clock text
                    // sorts before time1_earliest is dropped, and the late window is tried next.
                    if (String.Compare(time1_start, order.time1_earliest) < 0) {
                        time1_start = "";
                    }
                }
                if (time1_start == "") {
                    // The late window is open at both ends: after the late limit and before the
                    // late-completion limit. A hit sets day_res 6, the late minutes and
                    // late_times.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time_begin_late + " and [datetime]<" + time_begin_completion + " order by [datetime]");
                    if (row != null) {
                        day_res = 6;
                        dt1_start = int.Parse(row[0].ToString());
                        time1_start = Util.UtcSecondsToDateTime(dt1_start).ToString("HH:mm");

                        // The late minutes run from the scheduled start to the punch's clock text,
                        // as computed by Funs.TimeDiff.
                        late1 = Funs.TimeDiff(order.time1_start, time1_start);
                        late_times++;
                    }
                }
                if (time1_start == "") {
                    // The completion window lies after the late-completion limit and before end
                    // minus leave_completion. A hit sets the late minutes and the completion days
                    // but does not add to late_times.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time_begin_completion + " and [datetime]<" + time_end_leave + " order by [datetime]");
                    if (row != null) {
                        day_res = 8;
                        dt1_start = int.Parse(row[0].ToString());
                        time1_start = Util.UtcSecondsToDateTime(dt1_start).ToString("HH:mm");

                        late1 = Funs.TimeDiff(order.time1_start, time1_start);
                        late_completion = attConfig.late_completion_days;
                    }
                }
                // This is reached only when no leave covers the start. A leave-covered start adds
                // neither to real_times nor to the missing result.
                if (time1_start != "") {//记录签到次数
                    real_times += 1;
                } else {//缺卡
                    day_res = 9;
                }
            }
            // Marks all of the user's records from midnight up to the accepted start punch,
            // including unused earlier ones. The is_deal=0 searches below then cannot take them.
            if (dt1_start > 0) {//标记读取了的打卡记录
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + dt1_start + " and [datetime]>=" + day_begin);
            }
            // The end side starts at the early limit, end minus leave_normal, which opens the
            // normal end window.
            string time1_off_early = Funs.TimeDel(order.time1_end, attConfig.leave_normal);
            string time1_early_completion = Funs.TimeDel(order.time1_end, attConfig.leave_completion);
            string time1_off_late_completion = Funs.TimeAdd(order.time1_start, attConfig.late_completion);
            time_begin = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_off_early));
            // When the early limit lands before the start on the same date, the period crosses
            // midnight and the limit moves to the next day. For example, a 22:00–06:00 period with
            // an early limit of 05:50 uses 05:50 on the next day.
            if(time_begin < time_begin_on) {
                time_begin = Util.GetUTCSeconds(DateTime.Parse(date + " " + time1_off_early).AddDays(1));
            }
            have_record = "";
            // A leave covers the end when it starts before the end instant and ends at or after
            // it.
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + time_end + " and time_end>=" + time_end);
            if (row == null) {
                have_record = date;
            } else {//请假
                day_res = 3;
                time1_end_leave_id = int.Parse(row["id"].ToString());
                leave_start = int.Parse(row["time_start"].ToString());
                // When the same leave also covered the start, its whole period was already counted
                // there, because its end is at or after the period end. It is therefore neither
                // counted nor timed again.
                if(time1_end_leave_id != time1_start_leave_id) {//需要打下班卡的基础上请假
                    ask_leave_times++;
                    // If the leave began inside the period, minutes run from its start HH:mm to
                    // the period end; otherwise the whole period is counted.
                    if (leave_start >= time_begin_on) {
                        ask_leave_minutes += att_leave_minutes(order, Util.UtcSecondsToDateTime(leave_start).ToString("HH:mm"), order.time1_end);
                    } else {
                        ask_leave_minutes += att_leave_minutes(order, order.time1_start, order.time1_end);
                    }
                }
            }
            if (have_record != "") {
                // The normal end window is [early limit, latest], searched descending, so the last
                // punch wins.
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>=" + time_begin + " and [datetime]<=" + time_end_completion + " order by [datetime] desc");
                if (row != null) {    //正常出勤
                    dt1_end = int.Parse(row[0].ToString());
                    time1_end = Util.UtcSecondsToDateTime(dt1_end).ToString("HH:mm");

                    // A punch whose clock text sorts after time1_latest is dropped, and the early
                    // window is tried next.
                    if (string.Compare(time1_end, order.time1_latest) > 0) {
                        time1_end = "";
                    }
                }
                if (time1_end == "") {
                    // The early window lies after end minus leave_completion and before the early
                    // limit, searched descending. A hit sets day_res 7, the early minutes and
                    // leave_times.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time_end_leave + " and [datetime]<" + time_begin + " order by [datetime] desc");
                    if (row != null) {
                        day_res = 7;
                        dt1_end = int.Parse(row[0].ToString());
                        time1_end = Util.UtcSecondsToDateTime(dt1_end).ToString("HH:mm");
                        // The early minutes run from the punch's clock text to the scheduled end,
                        // as computed by Funs.TimeDiff.
                        leave1 = Funs.TimeDiff(time1_end, order.time1_end);
                        leave_times++;
                    }
                }
                if (time1_end == "") {
                    // The widest fallback for the end punch searches from the late-completion
                    // limit to the early limit. It takes the completion days. Only unmarked records
                    // are taken, so the record already taken as the start punch is not reused.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time_begin_completion + " and [datetime]<" + time_end_leave + " order by [datetime] desc");
                    if (row != null) {
                        day_res = 8;
                        dt1_end = int.Parse(row[0].ToString());
                        time1_end = Util.UtcSecondsToDateTime(dt1_end).ToString("HH:mm");
                        leave1 = Funs.TimeDiff(time1_end, order.time1_end);
                        leave_completion = attConfig.leave_completion_days;
                    }
                }
                if (time1_end != "") {
                    real_times += 1;
                } else {
                    day_res = 9;
                }
            }

            if (dt1_end > 0) {
                // Marks records between this period's start and end punches. If the start punch is
                // missing, dt1_start is zero and the range starts at midnight of the day.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + dt1_end + " and [datetime]>=" + Math.Max(dt1_start, day_begin));
            }

            //时间段二
            time1_on_late = Funs.TimeAdd(order.time2_start, attConfig.late_normal); ;
            time1_late_completion = Funs.TimeAdd(order.time2_start, attConfig.late_completion);
            time1_leave_completion = Funs.TimeDel(order.time2_end, attConfig.leave_completion);
            // Period two lies on the next day when period one or the break before it crosses
            // midnight.
            string date2 = String.Compare(order.time1_start, order.time1_end) > 0 || String.Compare(order.time1_end, order.time2_start) > 0 ? DateTime.Parse(date).AddDays(1).ToString("yyyy-MM-dd") : date;
            time_begin = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_earliest));
            time_begin_on = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_start));
            time_begin_late = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_on_late));
            time_begin_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_late_completion));
            time_end = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_end));
            time_end_leave = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_leave_completion));
            time_end_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_latest));
            // Period two may end after midnight too, with its end side moved as for period one.
            if (time_end < time_begin_on) {
                time_end = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_end).AddDays(1));
                time_end_leave = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_leave_completion).AddDays(1));
                time_end_completion = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + order.time2_latest).AddDays(1));
            }

            //判断是否请假
            have_record = "";
            // Uses the same rule as period one: the leave must begin at or before period two's
            // start and end after it.
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + time_begin_on + " and time_end>" + time_begin_on);
            if (row == null) {
                have_record = date;
            } else {
                day_res = 3;
                time2_start_leave_id = int.Parse(row["id"].ToString());
                leave_end = int.Parse(row["time_end"].ToString());
                // A leave already counted at the end of period one is not counted again at the
                // start of period two. Its minutes in period two are still added.
                if (time2_start_leave_id != time1_end_leave_id) {
                    ask_leave_times++;
                }
                if (leave_end <= time_end) {
                    ask_leave_minutes += att_leave_minutes(order, order.time2_start, Util.UtcSecondsToDateTime(leave_end).ToString("HH:mm"));
                } else {
                    ask_leave_minutes += att_leave_minutes(order, order.time2_start, order.time2_end);
                }
            }
            if (have_record != "") {
                // The normal window for period two's start is searched the same way as in period
                // one, ascending and without an is_deal filter.
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>=" + time_begin + " and [datetime]<=" + time_begin_late + " order by [datetime]");
                if (row != null) {    //正常出勤
                    dt2_start = int.Parse(row[0].ToString());
                    time2_start = Util.UtcSecondsToDateTime(dt2_start).ToString("HH:mm");

                    if (String.Compare(time2_start, order.time2_earliest) < 0) {
                        time2_start = "";
                    }
                }
                if (time2_start == "") {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time_begin_late + " and [datetime]<" + time_begin_completion + " order by [datetime]");
                    if (row != null) {
                        day_res = 6;
                        dt2_start = int.Parse(row[0].ToString());
                        time2_start = Util.UtcSecondsToDateTime(dt2_start).ToString("HH:mm");

                        // The late minutes for period two are measured from its scheduled start.
                        late2 = Funs.TimeDiff(order.time2_start, time2_start);
                        late_times++;
                    }
                }
                if (time2_start == "") {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time_begin_completion + " and [datetime]<" + time_end_leave + " order by [datetime]");
                    if (row != null) {
                        day_res = 8;
                        dt2_start = int.Parse(row[0].ToString());
                        time2_start = Util.UtcSecondsToDateTime(dt2_start).ToString("HH:mm");
                        late2 = Funs.TimeDiff(order.time2_start, time2_start);
                        late_completion2 = attConfig.late_completion_days;
                    }
                }
                if (time2_start != "") {
                    real_times += 1;
                } else {
                    day_res = 9;
                }
            }
            if (dt2_start > 0) {
                // Marks records from period one's end punch, or from midnight when there was none,
                // up to period two's start punch.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + dt2_start + " and [datetime]>=" + Math.Max(dt1_end, day_begin));
            }

            // The reused variables now hold period two's end-side limits. time1_on_late is the
            // early limit that opens the normal end window.
            time1_on_late = Funs.TimeDel(order.time2_end, attConfig.leave_normal); ;
            time1_late_completion = Funs.TimeDel(order.time2_end, attConfig.leave_completion);
            time1_leave_completion = Funs.TimeAdd(order.time2_start, attConfig.late_completion);
            time_begin = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_on_late));
            // Moves the early limit to the next day when period two crosses midnight, as for
            // period one.
            if(time_begin < time_begin_on) {
                time_begin = Util.GetUTCSeconds(DateTime.Parse(date2 + " " + time1_on_late).AddDays(1));
            }
            have_record = "";
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + time_end + " and time_end>=" + time_end);
            if (row == null) {
                have_record = date;
            } else {
                day_res = 3;
                time2_end_leave_id = int.Parse(row["id"].ToString());
                leave_start = int.Parse(row["time_start"].ToString());
                // A leave already counted at period two's start is not counted or timed again at
                // its end.
                if (time2_end_leave_id != time2_start_leave_id) {
                    ask_leave_times++;
                    if (leave_start >= time_begin_on) {
                        ask_leave_minutes += att_leave_minutes(order, Util.UtcSecondsToDateTime(leave_start).ToString("HH:mm"), order.time2_end);
                    } else {
                        ask_leave_minutes += att_leave_minutes(order, order.time2_start, order.time2_end);
                    }
                }
            }
            if (have_record != "") {
                // Each end search for period two filters is_deal=0, so records marked by any
                // earlier step, including period two's start punch, are skipped.
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>=" + time_begin + " and [datetime]<=" + time_end_completion + " order by [datetime] desc");
                if (row != null) {    //正常出勤
                    dt2_end = int.Parse(row[0].ToString());
                    time2_end = Util.UtcSecondsToDateTime(dt2_end).ToString("HH:mm");

                    if (String.Compare(time2_end, order.time2_latest) > 0) {
                        time2_end = "";
                    }
                }
                if (time2_end == "") {
                    // This early window uses period two's leave-completion limit and early limit,
                    // searched descending.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time_end_leave + " and [datetime]<" + time_begin + " order by [datetime] desc");
                    if (row != null) {
                        day_res = 7;
                        dt2_end = int.Parse(row[0].ToString());
                        time2_end = Util.UtcSecondsToDateTime(dt2_end).ToString("HH:mm");

                        leave2 = Funs.TimeDiff(time2_end, order.time2_end);
                        leave_times++;
                    }
                }
                if (time2_end == "") {
                    // This completion window for period two's end runs between its late-completion
                    // limit and end minus leave_completion.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time_begin_completion + " and [datetime]<" + time_end_leave + " order by [datetime] desc");
                    if (row != null) {
                        day_res = 8;
                        dt2_end = int.Parse(row[0].ToString());
                        time2_end = Util.UtcSecondsToDateTime(dt2_end).ToString("HH:mm");
                        leave2 = Funs.TimeDiff(time2_end, order.time2_end);
                        leave_completion2 = attConfig.leave_completion_days;
                    }
                }
                if (time2_end != "") {
                    real_times += 1;
                } else {
                    day_res = 9;
                }
            }
            if (dt2_end > 0) {
                // Marks records from period two's start punch, or from midnight when there was
                // none, up to its end punch.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + dt2_end + " and [datetime]>=" + Math.Max(dt2_start, day_begin));
            }

            //时间段三
            time1_on_late = Funs.TimeAdd(order.time3_start, attConfig.late_normal);
            time1_late_completion = Funs.TimeAdd(order.time3_start, attConfig.late_completion);
            time1_leave_completion = Funs.TimeDel(order.time3_end, attConfig.leave_completion);
            // Period three lies on the next day when anything before it crosses midnight.
            string date3 = date2 != date || String.Compare(order.time2_start, order.time2_end) > 0 || String.Compare(order.time2_end, order.time3_start) > 0 ? DateTime.Parse(date).AddDays(1).ToString("yyyy-MM-dd") : date;
            time_begin = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_earliest));
            time_begin_on = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_start));
            time_begin_late = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_on_late));
            time_begin_completion = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_late_completion));
            time_end = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_end));
            time_end_leave = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_leave_completion));
            time_end_completion = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_latest));
            // Moves the end side of period three to the next day when it ends after midnight, as
            // for periods one and two.
            if (time_end < time_begin_on) {
                time_end = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_end).AddDays(1));
                time_end_leave = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_leave_completion).AddDays(1));
                time_end_completion = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + order.time3_latest).AddDays(1));
            }
            //判断是否请假
            have_record = "";
            // A leave covers period three's start when it begins at or before that start and ends
            // after it.
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<=" + time_begin_on + " and time_end>" + time_begin_on);
            if (row == null) {
                have_record = date;
            } else {
                day_res = 3;
                time3_start_leave_id = int.Parse(row["id"].ToString());
                leave_end = int.Parse(row["time_end"].ToString());
                // A leave that already covered the end of period two is not counted again here.
                // Its minutes in period three are still added.
                if (time3_start_leave_id != time2_end_leave_id) {
                    ask_leave_times++;
                }
                if (leave_end <= time_end) {
                    ask_leave_minutes += att_leave_minutes(order, order.time3_start, Util.UtcSecondsToDateTime(leave_end).ToString("HH:mm"));
                } else {
                    ask_leave_minutes += att_leave_minutes(order, order.time3_start, order.time3_end);
                }
            }
            if (have_record != "") {
                // Period three's start uses the same three ascending windows as the earlier
                // periods.
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>=" + time_begin + " and [datetime]<=" + time_begin_late + " order by [datetime]");
                if (row != null) {    //正常出勤
                    dt3_start = int.Parse(row[0].ToString());
                    time3_start = Util.UtcSecondsToDateTime(dt3_start).ToString("HH:mm");

                    if (String.Compare(time3_start, order.time3_earliest) < 0) {
                        time3_start = "";
                    }
                }
                if (time3_start == "") {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time_begin_late + " and [datetime]<" + time_begin_completion + " order by [datetime]");
                    if (row != null) {
                        day_res = 6;
                        dt3_start = int.Parse(row[0].ToString());
                        time3_start = Util.UtcSecondsToDateTime(dt3_start).ToString("HH:mm");

                        late3 = Funs.TimeDiff(order.time3_start, time3_start);
                        late_times++;
                    }
                }
                if (time3_start == "") {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where user_id=" + userId + " and [datetime]>" + time_begin_completion + " and [datetime]<" + time_end_leave + " order by [datetime]");
                    if (row != null) {
                        day_res = 8;
                        dt3_start = int.Parse(row[0].ToString());
                        time3_start = Util.UtcSecondsToDateTime(dt3_start).ToString("HH:mm");

                        late3 = Funs.TimeDiff(order.time3_start, time3_start);
                        late_completion3 = attConfig.late_completion_days;
                    }
                }
                if (time3_start != "") {
                    real_times += 1;
                } else {
                    day_res = 9;
                }
            }
            if (dt3_start > 0) {
                // Marks records from period two's end punch, or from midnight, up to period
                // three's start punch.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + dt3_start + " and [datetime]>=" + Math.Max(dt2_end, day_begin));
            }

            time1_on_late = Funs.TimeDel(order.time3_end, attConfig.leave_normal);
            time1_late_completion = Funs.TimeDel(order.time3_end, attConfig.leave_completion);
            time1_leave_completion = Funs.TimeAdd(order.time3_start, attConfig.late_completion);
            // Period three's early limit, end minus leave_normal, opens its normal end window.
            time_begin = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_on_late));
            // The overtime threshold counts from the end of period three. It moves to the next
            // day together with the end window when period three crosses midnight.
            string time1_overtime = Funs.TimeAdd(order.time3_end, attConfig.overtime);
            long time_overtime = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_overtime));
            if (time_begin < time_begin_on) {
                time_begin = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_on_late).AddDays(1));
                time_overtime = Util.GetUTCSeconds(DateTime.Parse(date3 + " " + time1_overtime).AddDays(1));
            }
            have_record = "";
            // A leave covers period three's end when it starts before that end and ends at or
            // after it.
            row = getRow(cmd, "select * from t_att_ask_leave where user_id=" + userId + " and time_start<" + time_end + " and time_end>=" + time_end);
            if (row == null) {
                have_record = date;
            } else {
                day_res = 3;
                time3_end_leave_id = int.Parse(row["id"].ToString());
                leave_start = int.Parse(row["time_start"].ToString());
                // A leave already counted at period three's start is skipped here, as in the other
                // periods.
                if (time3_end_leave_id != time3_start_leave_id) {
                    ask_leave_times++;
                    if (leave_start >= time_begin_on) {
                        ask_leave_minutes += att_leave_minutes(order, Util.UtcSecondsToDateTime(leave_start).ToString("HH:mm"), order.time3_end);
                    } else {
                        ask_leave_minutes += att_leave_minutes(order, order.time3_start, order.time3_end);
                    }
                }
            }
            if (have_record != "") {
                // Each end search for period three filters is_deal=0, like period two's.
                row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>=" + time_begin + " and [datetime]<=" + time_end_completion + " order by [datetime] desc");
                if (row != null) {    //正常出勤
                    dt3_end = int.Parse(row[0].ToString());
                    time3_end = Util.UtcSecondsToDateTime(dt3_end).ToString("HH:mm");

                    if (String.Compare(time3_end, order.time3_latest) > 0) {
                        time3_end = "";
                    }
                }
                if (time3_end == "") {
                    // The early window for period three's end is searched descending between its
                    // leave-completion limit and its early limit.
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time_end_leave + " and [datetime]<" + time_begin + " order by [datetime] desc");
                    if (row != null) {
                        day_res = 7;
                        dt3_end = int.Parse(row[0].ToString());
                        time3_end = Util.UtcSecondsToDateTime(dt3_end).ToString("HH:mm");

                        leave3 = Funs.TimeDiff(time3_end, order.time3_end);
                        leave_times++;
                    }
                }
                if (time3_end == "") {
                    row = getRow(cmd, "select top 1 [datetime] from mqtt_record where is_deal=0 and user_id=" + userId + " and [datetime]>" + time_begin_completion + " and [datetime]<" + time_end_leave + " order by [datetime] desc");
                    if (row != null) {
                        day_res = 8;
                        dt3_end = int.Parse(row[0].ToString());
                        time3_end = Util.UtcSecondsToDateTime(dt3_end).ToString("HH:mm");
                        leave3 = Funs.TimeDiff(time3_end, order.time3_end);
                        leave_completion3 = attConfig.leave_completion_days;
                    }
                }
                if (time3_end != "") {
                    real_times += 1;
                } else {
                    day_res = 9;
                }
            }
            if (dt3_end > 0) {
                // Marks records from period three's start punch, or from midnight, up to its end
                // punch.
                exec(cmd, "update mqtt_record set is_deal=1 where user_id=" + userId + " and [datetime]<=" + dt3_end + " and [datetime]>=" + Math.Max(dt3_start, day_begin));
            }
            // The next day's earliest valid period-one punch time. It is passed with the overtime
            // threshold to att_cal_overtime, which fills the overtime minutes and its start and
            // end through ref.
            time_begin = Util.GetUTCSeconds(DateTime.Parse(date + " " + order.time1_earliest).AddDays(1));

            // These defaults are written to the row whenever overtime is not computed.
            string time_overtime_start = "";
            string time_overtime_end = "";
            int overtime = 0;
            // A negative overtime setting turns overtime off. The row then stores 0 with empty
            // start and end text.
            if (attConfig.overtime > -1)            //需要计算加班
                att_cal_overtime(userId, time_begin, time_overtime, ref time_overtime_start, ref time_overtime_end, ref overtime);

            // With no accepted punch and no leave in any period, a short row is written with a
            // fixed result, six times and completion 1. The per-period detail is left out.
            if (time1_start == "" && time1_end == "" && time2_start == "" && time2_end == "" && time3_start == "" && time3_end == "" && time1_start_leave_id == 0 && time1_end_leave_id == 0 && time2_start_leave_id == 0 && time2_end_leave_id == 0 && time3_start_leave_id == 0 && time3_end_leave_id == 0) {//当天无打卡记录
                exec(cmd, "INSERT INTO t_att_result_day(user_id,[date],order_id,type,times,times_real,completion,overtime,overtime_start,overtime_end) " +
                    "  VALUES(" + userId + ", '" + date + "', " + order.id + ", 8, 6, 0, 1, " + overtime + ", '" + time_overtime_start + "',  '" + time_overtime_end + "')");
            } else {//不是当天无打卡记录
                // The full row stores six expected punches, the accepted count and per-period
                // punch text ('' when missing). completion is the sum of all six completion-day
                // values, ask_leave holds the leave minutes, and makeup and leave_in_lieu are 0.
                exec(cmd, "INSERT INTO t_att_result_day(user_id,[date],order_id,type,times,times_real,time1_start,time1_end,time1_late,time1_leave,time1_start_completion,time1_end_completion,time1_start_approval_id,time1_end_approval_id," +
                    "time2_start,time2_end,time2_late,time2_leave,time2_start_completion,time2_end_completion,time2_start_approval_id,time2_end_approval_id," +
                    "time3_start,time3_end,time3_late,time3_leave,time3_start_completion,time3_end_completion,time3_start_approval_id,time3_end_approval_id,late,leave,completion,overtime,overtime_start,overtime_end," +
                    "makeup,ask_leave,ask_leave_times,leave_in_lieu) " +
                    "VALUES(" + userId + ", '" + date + "', " + order.id + ", " + day_res + ", 6, " + real_times + ", '" + time1_start + "', '" + time1_end + "', " + late1 + ", " +
                    leave1 + ", " + late_completion + ", " + leave_completion + ", " + time1_start_leave_id + ", " + time1_end_leave_id + "," +
                    "'" + time2_start + "', '" + time2_end + "', " + late2 + ", " + leave2 + ", " + late_completion2 + ", " + leave_completion2 + ", " + time2_start_leave_id + ", " + time2_end_leave_id + "," +
                    "'" + time3_start + "', '" + time3_end + "', " + late3 + ", " + leave3 + ", " + late_completion3 + ", " + leave_completion3 + ", " + time3_start_leave_id + ", " + time3_end_leave_id + "," +
                    late_times + ", " + leave_times + ", " + (late_completion + leave_completion + late_completion2 + leave_completion2 + late_completion3 + leave_completion3) + ", " + overtime + ", '" + time_overtime_start + "',  '" + time_overtime_end + "', 0, " + ask_leave_minutes + ", " + ask_leave_times + ", 0)");

            }
            // Releases the command shared by every query and update in this method.
            cmd.Dispose();
        }
        /// <summary>
        /// 计算请假时长（分钟）
        /// </summary>
        private int att_leave_minutes(AttOrder order, string start, string end) {
            // Passes the span to Funs.CalMinutes together with the order's rest count and its
            // three rest spans.
            return Funs.CalMinutes(start, end, order.rest_times, order.rest_time1_start, order.rest_time1_end, order.rest_time2_start, order.rest_time2_end, order.rest_time3_start, order.rest_time3_end);
        }
        /// <summary>
        /// 执行非查询，增删改
        /// </summary>
        protected override int exec(string sql) {
            // Runs the statement on the shared connection and returns the affected-row count; the
            // command is disposed afterwards.
            using (OleDbCommand cmd = new OleDbCommand(sql, conn)) {
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// 查询结果集
        /// </summary>
        protected override DataTable getRows(string sql) {
            // Binds a new command to conn and hands it to the private overload, which calls the
            // base generic helper with OleDb types.
            using (OleDbCommand cmd = new OleDbCommand()) {
                cmd.Connection = conn;
                return getRows(cmd, sql);
            }
        }
        /// <summary>
        /// Fills a new DataTable through its own adapter and returns the first row, or null when
        /// nothing matches. Callers test for null to tell an absent row.
        /// </summary>
        protected override DataRow getRow(string sql) {
            using (OleDbDataAdapter oda = new OleDbDataAdapter(sql, conn)) {
                DataTable dataTable = new DataTable();
                oda.Fill(dataTable);
                if (dataTable.Rows.Count > 0) return dataTable.Rows[0];
                return null;
            }
        }
        /// <summary>
        /// 查询第一行记录
        /// </summary>
        protected override T getColumn<T>(string query) {
            // Wraps the query in an OleDbCommand and reads the value through the base generic
            // helper with an OleDbDataReader.
            using (OleDbCommand cmd = new OleDbCommand(query, conn)) {
                return getColumn<OleDbCommand, OleDbDataReader, T>(cmd, query);
            }
        }
        /// <summary>
        /// These private overloads fix the base class's generic helpers to OleDb command, adapter
        /// and reader types.
        /// </summary>
        private DataTable getRows(OleDbCommand cmd, string sql) {
            return getRows<OleDbCommand, OleDbDataAdapter>(cmd, sql);
        }
        private DataRow getRow(OleDbCommand cmd, string sql) {
            return getRow<OleDbCommand, OleDbDataAdapter>(cmd, sql);
        }
        private T getColumn<T>(OleDbCommand cmd, string sql) {
            return getColumn<OleDbCommand, OleDbDataReader, T>(cmd, sql);
        }
        /// <summary>
        /// Wraps funNewRecord in a lambda so the base helper can build a record from each
        /// OleDbDataReader.
        /// </summary>
        private T getRecord<T>(string sql, Func<OleDbDataReader, T> funNewRecord) {
            return base.getRecord<OleDbCommand, OleDbDataReader, T>(sql, (OleDbDataReader reader) => funNewRecord(reader));
        }
        /// <summary>
        /// Same as getRecord, but the base helper collects one record per row into a list.
        /// </summary>
        private System.Collections.Generic.List<T> getRecords<T>(string sql, Func<OleDbDataReader, T> funNewRecord) {
            return base.getRecords<OleDbCommand, OleDbDataReader, T>(sql, (OleDbDataReader reader) => funNewRecord(reader));
        }
    }
}
