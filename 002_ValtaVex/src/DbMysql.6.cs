using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {
        public override bool addAttHoliday(AttHoliday holiday)
        {
            // Holiday names must be unique. A duplicate returns false and inserts nothing; the
            // same command is then reused for the insert, keeping the @name already bound.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_rest_day where name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = holiday.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                cmd.CommandText = "insert into t_att_rest_day(name,date_start,date_end) values(@name,@date_start,@date_end)";
                // The start is cut to the date alone, so the holiday begins at 00:00:00 of its
                // first day and any time of day in date_start is dropped.
                cmd.Parameters.Add("@date_start", MySqlDbType.Int32).Value = Util.GetUTCSeconds(DateTime.Parse(holiday.date_start.ToString("yyyy-MM-dd")));
                // The end is pushed to 23:59:59 of its last day, so a one-day holiday with equal
                // start and end dates covers the whole day, 86399 seconds after the start.
                cmd.Parameters.Add("@date_end", MySqlDbType.Int32).Value = Util.GetUTCSeconds(DateTime.Parse(holiday.date_end.ToString("yyyy-MM-dd") + " 23:59:59"));
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        public override void deleteAttHoliday(int id)
        {
            exec("delete from t_att_rest_day where `id`=" + id);
        }

        public override List<AttOrder> getAttOrders()
        {
            // Columns are read by name, so a rename in t_att_order breaks this mapping at runtime.
            // int.Parse throws if times, work_hours or rest_times come back empty or null.
            string sql = "select * from t_att_order";
            return getRecords(sql, rs =>
            {
                return new AttOrder
                {
                    id = int.Parse(rs["id"].ToString()),
                    name = rs["name"].ToString(),
                    times = int.Parse(rs["times"].ToString()),
                    time1_start = rs["time1_start"].ToString(),
                    time1_earliest = rs["time1_earliest"].ToString(),
                    time1_end = rs["time1_end"].ToString(),
                    time1_latest = rs["time1_latest"].ToString(),
                    time2_start = rs["time2_start"].ToString(),
                    time2_earliest = rs["time2_earliest"].ToString(),
                    time2_end = rs["time2_end"].ToString(),
                    time2_latest = rs["time2_latest"].ToString(),
                    time3_start = rs["time3_start"].ToString(),
                    time3_earliest = rs["time3_earliest"].ToString(),
                    time3_end = rs["time3_end"].ToString(),
                    time3_latest = rs["time3_latest"].ToString(),
                    work_hours =int.Parse(rs["work_hours"].ToString()),
                    rest_times = int.Parse(rs["rest_times"].ToString()),
                    rest_time1_start = rs["rest_time1_start"].ToString(),
                    rest_time1_end = rs["rest_time1_end"].ToString(),
                    rest_time2_start = rs["rest_time2_start"].ToString(),
                    rest_time2_end = rs["rest_time2_end"].ToString(),
                    rest_time3_start = rs["rest_time3_start"].ToString(),
                    rest_time3_end = rs["rest_time3_end"].ToString()
                };
            });
        }

        public override AttOrder getAttOrder(int id)
        {
            // Builds one timetable with the same mapping as getAttOrders; both must change
            // together when a column is added.
            DataRow row = getRow("select * from t_att_order where `id`=" + id);
            return new AttOrder
            {
                id = int.Parse(row["id"].ToString()),
                name = row["name"].ToString(),
                times = int.Parse(row["times"].ToString()),
                time1_start = row["time1_start"].ToString(),
                time1_earliest = row["time1_earliest"].ToString(),
                time1_end = row["time1_end"].ToString(),
                time1_latest = row["time1_latest"].ToString(),
                time2_start = row["time2_start"].ToString(),
                time2_earliest = row["time2_earliest"].ToString(),
                time2_end = row["time2_end"].ToString(),
                time2_latest = row["time2_latest"].ToString(),
                time3_start = row["time3_start"].ToString(),
                time3_earliest = row["time3_earliest"].ToString(),
                time3_end = row["time3_end"].ToString(),
                time3_latest = row["time3_latest"].ToString(),
                work_hours = int.Parse(row["work_hours"].ToString()),
                rest_times = int.Parse(row["rest_times"].ToString()),
                rest_time1_start = row["rest_time1_start"].ToString(),
                rest_time1_end = row["rest_time1_end"].ToString(),
                rest_time2_start = row["rest_time2_start"].ToString(),
                rest_time2_end = row["rest_time2_end"].ToString(),
                rest_time3_start = row["rest_time3_start"].ToString(),
                rest_time3_end = row["rest_time3_end"].ToString()
            };
        }

        public override bool addAttOrder(AttOrder order)
        {
            // Timetable names must be unique, and false means nothing was written. The @name
            // parameter bound here is reused by the insert below.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_order where name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = order.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                cmd.CommandText = @"insert into t_att_order(
    name,times,work_hours,rest_times,
    time1_start,time1_earliest,time1_end,time1_latest,
    time2_start,time2_earliest,time2_end,time2_latest,
    time3_start,time3_earliest,time3_end,time3_latest,
    rest_time1_start,rest_time1_end,
    rest_time2_start,rest_time2_end,
    rest_time3_start,rest_time3_end
) values(
    @name,@times,@work_hours,@rest_times,
    @time1_start,@time1_earliest,@time1_end,@time1_latest,
    @time2_start,@time2_earliest,@time2_end,@time2_latest,
    @time3_start,@time3_earliest,@time3_end,@time3_latest,
    @rest_time1_start,@rest_time1_end,
    @rest_time2_start,@rest_time2_end,
    @rest_time3_start,@rest_time3_end
)";
                cmd.Parameters.Add("@times", MySqlDbType.Int32).Value = order.times;
                cmd.Parameters.Add("@work_hours", MySqlDbType.Int32).Value = order.work_hours;
                cmd.Parameters.Add("@rest_times", MySqlDbType.Int32).Value = order.rest_times;
                cmd.Parameters.Add("@time1_start", MySqlDbType.VarChar, 5).Value = order.time1_start;
                cmd.Parameters.Add("@time1_earliest", MySqlDbType.VarChar, 5).Value = order.time1_earliest;
                cmd.Parameters.Add("@time1_end", MySqlDbType.VarChar, 5).Value = order.time1_end;
                cmd.Parameters.Add("@time1_latest", MySqlDbType.VarChar, 5).Value = order.time1_latest;
                cmd.Parameters.Add("@time2_start", MySqlDbType.VarChar, 5).Value = order.time2_start;
                cmd.Parameters.Add("@time2_earliest", MySqlDbType.VarChar, 5).Value = order.time2_earliest;
                cmd.Parameters.Add("@time2_end", MySqlDbType.VarChar, 5).Value = order.time2_end;
                cmd.Parameters.Add("@time2_latest", MySqlDbType.VarChar, 5).Value = order.time2_latest;
                cmd.Parameters.Add("@time3_start", MySqlDbType.VarChar, 5).Value = order.time3_start;
                cmd.Parameters.Add("@time3_earliest", MySqlDbType.VarChar, 5).Value = order.time3_earliest;
                cmd.Parameters.Add("@time3_end", MySqlDbType.VarChar, 5).Value = order.time3_end;
                cmd.Parameters.Add("@time3_latest", MySqlDbType.VarChar, 5).Value = order.time3_latest;
                cmd.Parameters.Add("@rest_time1_start", MySqlDbType.VarChar, 5).Value = order.rest_time1_start;
                cmd.Parameters.Add("@rest_time1_end", MySqlDbType.VarChar, 5).Value = order.rest_time1_end;
                cmd.Parameters.Add("@rest_time2_start", MySqlDbType.VarChar, 5).Value = order.rest_time2_start;
                cmd.Parameters.Add("@rest_time2_end", MySqlDbType.VarChar, 5).Value = order.rest_time2_end;
                cmd.Parameters.Add("@rest_time3_start", MySqlDbType.VarChar, 5).Value = order.rest_time3_start;
                cmd.Parameters.Add("@rest_time3_end", MySqlDbType.VarChar, 5).Value = order.rest_time3_end;
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        public override bool updateAttOrder(int id, AttOrder order)
        {
            // The row being updated is left out of the name check, so saving a timetable under its
            // own name is allowed; a name held by any other row returns false.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_order where `id`<>" + id + " and name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = order.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                cmd.CommandText = @"update t_att_order set
    name=@name,times=@times,work_hours=@work_hours,rest_times=@rest_times,
    time1_start=@time1_start,time1_earliest=@time1_earliest,time1_end=@time1_end,time1_latest=@time1_latest,
    time2_start=@time2_start,time2_earliest=@time2_earliest,time2_end=@time2_end,time2_latest=@time2_latest,
    time3_start=@time3_start,time3_earliest=@time3_earliest,time3_end=@time3_end,time3_latest=@time3_latest,
    rest_time1_start=@rest_time1_start,rest_time1_end=@rest_time1_end,
    rest_time2_start=@rest_time2_start,rest_time2_end=@rest_time2_end,
    rest_time3_start=@rest_time3_start,rest_time3_end=@rest_time3_end
where `id`=" + id;
                cmd.Parameters.Add("@times", MySqlDbType.Int32).Value = order.times;
                cmd.Parameters.Add("@work_hours", MySqlDbType.Int32).Value = order.work_hours;
                cmd.Parameters.Add("@rest_times", MySqlDbType.Int32).Value = order.rest_times;
                cmd.Parameters.Add("@time1_start", MySqlDbType.VarChar, 5).Value = order.time1_start;
                cmd.Parameters.Add("@time1_earliest", MySqlDbType.VarChar, 5).Value = order.time1_earliest;
                cmd.Parameters.Add("@time1_end", MySqlDbType.VarChar, 5).Value = order.time1_end;
                cmd.Parameters.Add("@time1_latest", MySqlDbType.VarChar, 5).Value = order.time1_latest;
                cmd.Parameters.Add("@time2_start", MySqlDbType.VarChar, 5).Value = order.time2_start;
                cmd.Parameters.Add("@time2_earliest", MySqlDbType.VarChar, 5).Value = order.time2_earliest;
                cmd.Parameters.Add("@time2_end", MySqlDbType.VarChar, 5).Value = order.time2_end;
                cmd.Parameters.Add("@time2_latest", MySqlDbType.VarChar, 5).Value = order.time2_latest;
                cmd.Parameters.Add("@time3_start", MySqlDbType.VarChar, 5).Value = order.time3_start;
                cmd.Parameters.Add("@time3_earliest", MySqlDbType.VarChar, 5).Value = order.time3_earliest;
                cmd.Parameters.Add("@time3_end", MySqlDbType.VarChar, 5).Value = order.time3_end;
                cmd.Parameters.Add("@time3_latest", MySqlDbType.VarChar, 5).Value = order.time3_latest;
                cmd.Parameters.Add("@rest_time1_start", MySqlDbType.VarChar, 5).Value = order.rest_time1_start;
                cmd.Parameters.Add("@rest_time1_end", MySqlDbType.VarChar, 5).Value = order.rest_time1_end;
                cmd.Parameters.Add("@rest_time2_start", MySqlDbType.VarChar, 5).Value = order.rest_time2_start;
                cmd.Parameters.Add("@rest_time2_end", MySqlDbType.VarChar, 5).Value = order.rest_time2_end;
                cmd.Parameters.Add("@rest_time3_start", MySqlDbType.VarChar, 5).Value = order.rest_time3_start;
                cmd.Parameters.Add("@rest_time3_end", MySqlDbType.VarChar, 5).Value = order.rest_time3_end;
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        public override void deleteAttOrder(int id)
        {
            using (MySqlCommand cmd = new MySqlCommand("delete from t_att_order where `id`=" + id, conn))
            {
                cmd.ExecuteNonQuery();
                // Staff on the deleted timetable lose both their timetable and their arrangement,
                // while arrangements that used it keep their own row with order_id set to 0. The
                // delete runs first and nothing wraps these statements together, so a failure
                // between them leaves the deleted id still referenced.
                cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where order_id=" + id;
                cmd.ExecuteNonQuery();
                cmd.CommandText = "update t_att_arrange set order_id=0 where order_id=" + id;
                cmd.ExecuteNonQuery();
            }
        }

        public override List<AttArrange> getAttArranges()
        {
            string sql = "select * from t_att_arrange";
            return getRecords(sql, rs =>
            {
                return new AttArrange
                {
                    id = int.Parse(rs["id"].ToString()),
                    order_id = int.Parse(rs["order_id"].ToString()),
                    name = rs["name"].ToString(),
                    workingday = rs["workingday"].ToString(),
                    holiday = rs["holiday"].ToString(),
                    depart = rs["depart"].ToString(),
                    employee = rs["employee"].ToString()
                };
            });
        }

        public override AttArrange getAttArrange(int id)
        {
            DataRow row = getRow("select * from t_att_arrange where `id`=" + id);
            return new AttArrange
            {
                id = int.Parse(row["id"].ToString()),
                order_id = int.Parse(row["order_id"].ToString()),
                name = row["name"].ToString(),
                workingday = row["workingday"].ToString(),
                holiday = row["holiday"].ToString(),
                depart = row["depart"].ToString(),
                employee = row["employee"].ToString()
            };
        }

        public override bool addAttArrange(AttArrange arrange)
        {
            // Arrangement names must be unique. A later step relies on this to find the inserted
            // row by name.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_arrange where name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = arrange.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                cmd.CommandText = @"insert into t_att_arrange(
    name,order_id,workingday,holiday,depart,employee,add_time
) values(
    @name,@order_id,@workingday,@holiday,@depart,@employee,@add_time
)";
                cmd.Parameters.Add("@order_id", MySqlDbType.Int32).Value = arrange.order_id;
                cmd.Parameters.Add("@workingday", MySqlDbType.VarChar, 20).Value = arrange.workingday;
                // holiday, depart and employee are bound without an explicit type or length, so
                // their size limits come from the column and not from this code.
                cmd.Parameters.AddWithValue("@holiday", arrange.holiday);
                cmd.Parameters.AddWithValue("@depart", arrange.depart);
                cmd.Parameters.AddWithValue("@employee", arrange.employee);
                cmd.Parameters.Add("@add_time", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                // Any affected-row count other than one is reported as failure, and no staff
                // records are changed.
                if (cmd.ExecuteNonQuery() != 1)
                    return false;

                // The new row's id is looked up by name, which only finds the right row because
                // the count check above keeps names unique; backslash and quote are doubled so the
                // name stays a single SQL string literal.
                arrange.id = getColumn<int>("select `id` from t_att_arrange where name='" + arrange.name.Replace("\\", "\\\\").Replace("'", "''") + "'");
                // The insert parameters must go before the staff updates, which bind only the @p
                // names built by addInParams.
                cmd.Parameters.Clear();
                // Departments are applied first and listed staff second; a staff record matched by
                // both gets the same values either way.
                if (!string.IsNullOrEmpty(arrange.depart))
                {
                    // order_id and arrange_id are ints concatenated into the SQL text, while the
                    // department list is bound through parameters.
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + arrange.id + " where f_GroupID in(" + addInParams(cmd, arrange.depart) + ")";
                    cmd.ExecuteNonQuery();
                }
                if (!string.IsNullOrEmpty(arrange.employee))
                {
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + arrange.id + " where id in(" + addInParams(cmd, arrange.employee) + ")";
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
        }

        public override bool updateAttArrange(int id, AttArrange arrange, string deletedDeparts, string deletedEmployees)
        {
            // The arrangement's own row is left out, so keeping its name passes; a clash with
            // another arrangement returns false before anything changes.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_arrange where `id`<>" + id + " and name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = arrange.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                // @name is still bound from the duplicate check and is reused here.
                cmd.CommandText = @"update t_att_arrange set
    name=@name,order_id=@order_id,workingday=@workingday,holiday=@holiday,depart=@depart,employee=@employee
where `id`=" + id;
                cmd.Parameters.Add("@order_id", MySqlDbType.Int32).Value = arrange.order_id;
                cmd.Parameters.Add("@workingday", MySqlDbType.VarChar, 20).Value = arrange.workingday;
                cmd.Parameters.AddWithValue("@holiday", arrange.holiday);
                cmd.Parameters.AddWithValue("@depart", arrange.depart);
                cmd.Parameters.AddWithValue("@employee", arrange.employee);
                cmd.ExecuteNonQuery();

                cmd.Parameters.Clear();
                // Department assignment runs before the per-person one, so a person listed by id
                // keeps this arrangement even when their department is assigned elsewhere in the
                // same call.
                if (!string.IsNullOrEmpty(arrange.depart))
                {
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + id + " where f_GroupID in(" + addInParams(cmd, arrange.depart) + ")";
                    cmd.ExecuteNonQuery();
                }
                if (!string.IsNullOrEmpty(arrange.employee))
                {
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + id + " where id in(" + addInParams(cmd, arrange.employee) + ")";
                    cmd.ExecuteNonQuery();
                }
                // Removed departments and staff are cleared after the current lists are applied,
                // so an id that is in both a current and a removed list ends up with order_id and
                // arrange_id set to 0.
                if (!Util.IsEmpty(deletedDeparts))
                {
                    cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where f_GroupID in(" + addInParams(cmd, deletedDeparts) + ")";
                    cmd.ExecuteNonQuery();
                }
                if (!Util.IsEmpty(deletedEmployees))
                {
                    cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where id in(" + addInParams(cmd, deletedEmployees) + ")";
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
        }

        private static string addInParams(MySqlCommand cmd, string list)
        {
            cmd.Parameters.Clear();
            List<string> names = new List<string>();
            foreach (string item in list.Split(','))
            {
                string value = item.Trim();
                if (value.Length == 0)
                    continue;
                string name = "@p" + names.Count;
                cmd.Parameters.AddWithValue(name, value);
                names.Add(name);
            }
            // When nothing is left after trimming, "null" is returned so the IN clause stays
            // valid; IN(null) matches no row, and the update changes nothing.
            return names.Count == 0 ? "null" : string.Join(",", names);
        }

        public override void deleteAttArrange(int id)
        {
            using (MySqlCommand cmd = new MySqlCommand("delete from t_att_arrange where `id`=" + id, conn))
            {
                cmd.ExecuteNonQuery();
                // Staff linked to the removed arrangement are reset to no timetable and no
                // arrangement. Staff that got the same order_id through a different arrangement
                // are not touched.
                cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where arrange_id=" + id;
                cmd.ExecuteNonQuery();
            }
        }

        public override List<AttAskLeave> getAttAskLeaves()
        {
            // The inner join drops any leave request whose user_id has no matching t_consumer row.
            // Newest requests come first because of the descending id order.
            string sql = "select a.*,b.f_ConsumerName as ConsumerName from t_att_ask_leave as a,t_consumer as b where b.id=a.user_id order by a.id desc";
            return getRecords(sql, rs =>
            {
                return new AttAskLeave
                {
                    id = int.Parse(rs["id"].ToString()),
                    user_id = int.Parse(rs["user_id"].ToString()),
                    type = int.Parse(rs["type"].ToString()),
                    time_start = Util.UtcSecondsToDateTime(long.Parse(rs["time_start"].ToString())),
                    time_end = Util.UtcSecondsToDateTime(long.Parse(rs["time_end"].ToString())),
                    remark = rs["remark"].ToString(),
                    consumerName = rs["ConsumerName"].ToString()
                };
            });
        }

        public override AttAskLeave getAttAskLeave(int id)
        {
            // No staff name is joined here, so consumerName is left unset on the returned object.
            DataRow row = getRow("select * from t_att_ask_leave where `id`=" + id);
            return new AttAskLeave
            {
                id = int.Parse(row["id"].ToString()),
                user_id = int.Parse(row["user_id"].ToString()),
                type = int.Parse(row["type"].ToString()),
                time_start = Util.UtcSecondsToDateTime(long.Parse(row["time_start"].ToString())),
                time_end = Util.UtcSecondsToDateTime(long.Parse(row["time_end"].ToString())),
                remark = row["remark"].ToString()
            };
        }

        public override bool addAttAskLeave(AttAskLeave askLeave)
        {
            // The leave request is inserted without a duplicate or overlap check, and true is
            // returned whenever the insert does not throw.
            using (MySqlCommand cmd = new MySqlCommand("insert into t_att_ask_leave(user_id,type,time_start,time_end,remark) values(@user_id,@type,@time_start,@time_end,@remark)", conn))
            {
                cmd.Parameters.Add("@user_id", MySqlDbType.Int32).Value = askLeave.user_id;
                cmd.Parameters.Add("@type", MySqlDbType.Int32).Value = askLeave.type;
                // Times are stored as Int32 seconds, so they must stay within the range the int
                // column can hold.
                cmd.Parameters.Add("@time_start", MySqlDbType.Int32).Value = Util.GetUTCSeconds(askLeave.time_start);
                cmd.Parameters.Add("@time_end", MySqlDbType.Int32).Value = Util.GetUTCSeconds(askLeave.time_end);
                cmd.Parameters.Add("@remark", MySqlDbType.VarChar, 100).Value = askLeave.remark;
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        public override bool updateAttAskLeave(int id, AttAskLeave askLeave)
        {
            // user_id is not part of the update, so a leave request always stays with the person
            // it was created for.
            using (MySqlCommand cmd = new MySqlCommand("update t_att_ask_leave set type=@type,time_start=@time_start,time_end=@time_end,remark=@remark where `id`=" + id, conn))
            {
                cmd.Parameters.Add("@type", MySqlDbType.Int32).Value = askLeave.type;
                cmd.Parameters.Add("@time_start", MySqlDbType.Int32).Value = Util.GetUTCSeconds(askLeave.time_start);
                cmd.Parameters.Add("@time_end", MySqlDbType.Int32).Value = Util.GetUTCSeconds(askLeave.time_end);
                cmd.Parameters.Add("@remark", MySqlDbType.VarChar, 100).Value = askLeave.remark;
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        public override void deleteAttAskLeave(int id)
        {
            exec("delete from t_att_ask_leave where `id`=" + id);
        }

        public override List<Period> getPeriods()
        {
            // Only rows with periodNo above zero are returned, so any row numbered zero or below
            // is never listed.
            string sql = "select * from t_period where periodNo>0";
            return getRecords(sql, rs =>
            {
                return new Period
                {
                    id = int.Parse(rs["id"].ToString()),
                    name = rs["periodName"].ToString(),
                    periodNo = int.Parse(rs["periodNo"].ToString()),
                    nextPeriodNo = int.Parse(rs["nextPeriodNo"].ToString()),
                    dateStart = DateTime.Parse(rs["dateStart"].ToString()),
                    dateEnd = DateTime.Parse(rs["dateEnd"].ToString()),
                    time1Start = rs["time1Start"].ToString(),
                    time1End = rs["time1End"].ToString(),
                    time2Start = rs["time2Start"].ToString(),
                    time2End = rs["time2End"].ToString(),
                    time3Start = rs["time3Start"].ToString(),
                    time3End = rs["time3End"].ToString(),
                    weekDays = rs["weekDays"].ToString(),
                    monthTimes = int.Parse(rs["monthTimes"].ToString()),
                    dayTimes = int.Parse(rs["dayTimes"].ToString()),
                    time1Times = int.Parse(rs["time1Times"].ToString()),
                    time2Times = int.Parse(rs["time2Times"].ToString()),
                    time3Times = int.Parse(rs["time3Times"].ToString()),
                };
            });
        }
    }
}
