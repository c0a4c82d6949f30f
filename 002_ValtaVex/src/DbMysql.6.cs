/*
 * Stores and reads attendance and access-control data in MySQL. The data covers rest days,
 * attendance orders with up to three work spans and three rest spans, arrangements that tie an
 * order to departments and people, leave requests, numbered periods, ID card registrations, and
 * lookups by comma-separated id lists. Every method works on the class's shared connection `conn`,
 * either directly or through the helpers getRecords, getRow, getRows, getColumn and exec. Adding
 * or renaming an item first counts rows with the same name and returns false before writing
 * anything. Order and arrangement changes are copied onto t_consumer's order_id and arrange_id,
 * and period changes keep t_period_nos and t_period_del in step with t_period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {
        /// <summary>
        /// Adds a rest day unless one with the same name exists, in which case it returns false and
        /// writes nothing. The stored span covers whole days: it runs from midnight of date_start
        /// to 23:59:59 of date_end, both kept as the Int32 that Util.GetUTCSeconds returns.
        /// </summary>
        public override bool addAttHoliday(AttHoliday holiday)
        {
            // One command serves both the name check and the insert, so the @name bound here is
            // reused by the insert.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_rest_day where name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = holiday.name;
                // MySQL returns count(*) as a 64-bit value, so it is read through ToString and
                // int.Parse rather than cast.
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                cmd.CommandText = "insert into t_att_rest_day(name,date_start,date_end) values(@name,@date_start,@date_end)";
                // Formatting to yyyy-MM-dd and parsing back drops any time of day, so a date_start
                // holding 14:30 is stored as 00:00:00 of that day.
                cmd.Parameters.Add("@date_start", MySqlDbType.Int32).Value = Util.GetUTCSeconds(DateTime.Parse(holiday.date_start.ToString("yyyy-MM-dd")));
                // Appending 23:59:59 makes the end the last second of date_end, so a one-day
                // holiday with equal start and end dates still spans that whole day.
                cmd.Parameters.Add("@date_end", MySqlDbType.Int32).Value = Util.GetUTCSeconds(DateTime.Parse(holiday.date_end.ToString("yyyy-MM-dd") + " 23:59:59"));
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        /// <summary>
        /// Deletes only the rest-day row. Arrangements whose holiday list names this id are left as
        /// they are, so getHolidayNames and getHolidays simply find no row for it.
        /// </summary>
        public override void deleteAttHoliday(int id)
        {
            exec("delete from t_att_rest_day where `id`=" + id);
        }

        /// <summary>
        /// Reads every order row into an AttOrder. times, work_hours and rest_times go through
        /// int.Parse, so a NULL there becomes "" and throws FormatException, while the time columns
        /// are copied as text and NULL turns into "".
        /// </summary>
        public override List<AttOrder> getAttOrders()
        {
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

        /// <summary>
        /// Maps one order the same way as getAttOrders. The id must exist, because the row is used
        /// without the null check that deletePeriod applies to getRow.
        /// </summary>
        public override AttOrder getAttOrder(int id)
        {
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
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_order where name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = order.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                // The 22 columns are listed in the same order as the values, and @name is the
                // parameter already bound for the count query.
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
                // times, work_hours and rest_times are whole numbers; the clock fields below are
                // bound as five-character VarChar, which fits HH:mm text.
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

        /// <summary>
        /// Renames are checked against every other order but not against this one. For example,
        /// updating order 3 while keeping its own name counts 0 rows and goes ahead, but choosing
        /// the name of order 5 counts 1 and returns false.
        /// </summary>
        public override bool updateAttOrder(int id, AttOrder order)
        {
            // id is an int, so it is concatenated into the text, while the name is bound as a
            // parameter.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_order where `id`<>" + id + " and name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = order.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                // All order fields are overwritten, including name through the @name bound for the
                // check. A missing id changes no row and the method still returns true.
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

        /// <summary>
        /// Deletes the order and then unlinks everything that pointed at it. The steps run one
        /// after another on the same command with no transaction, so a failure part way leaves the
        /// earlier steps applied.
        /// </summary>
        public override void deleteAttOrder(int id)
        {
            using (MySqlCommand cmd = new MySqlCommand("delete from t_att_order where `id`=" + id, conn))
            {
                cmd.ExecuteNonQuery();
                // People on this order lose their arrangement as well as their order, because both
                // columns are reset to 0.
                cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where order_id=" + id;
                cmd.ExecuteNonQuery();
                // Arrangements that used this order are kept but drop to order 0; their depart and
                // employee lists are not changed.
                cmd.CommandText = "update t_att_arrange set order_id=0 where order_id=" + id;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every arrangement. depart and employee hold the comma-separated id lists that
        /// addInParams later binds, and holiday is returned as stored text.
        /// </summary>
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

        /// <summary>
        /// Maps one arrangement; the id must exist, because the row is used without a null check.
        /// </summary>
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

        /// <summary>
        /// Inserts an arrangement, reads back its new id and then assigns its order and id to the
        /// listed departments and people in t_consumer. It returns false on a duplicate name or
        /// when the insert does not affect exactly one row, and in both cases no consumer is
        /// touched.
        /// </summary>
        public override bool addAttArrange(AttArrange arrange)
        {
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
                // holiday, depart and employee go through AddWithValue, so their type comes from
                // the string value and no size is set, unlike the 20-character workingday.
                cmd.Parameters.AddWithValue("@holiday", arrange.holiday);
                cmd.Parameters.AddWithValue("@depart", arrange.depart);
                cmd.Parameters.AddWithValue("@employee", arrange.employee);
                // add_time is set only here; updateAttArrange leaves it unchanged.
                cmd.Parameters.Add("@add_time", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                if (cmd.ExecuteNonQuery() != 1)
                    return false;

                // The new id is found by name, which is unique because of the count check above.
                // The name is placed in the SQL as a literal, with backslashes and single quotes
                // doubled. arrange.id is written back into the caller's object.
                arrange.id = getColumn<int>("select `id` from t_att_arrange where name='" + arrange.name.Replace("\\", "\\\\").Replace("'", "''") + "'");
                // Drops the insert's parameters before the consumer updates; addInParams then
                // binds its own @p0, @p1 and so on.
                cmd.Parameters.Clear();
                // depart holds f_GroupID values, so every person in a listed group receives this
                // order and arrangement.
                if (!string.IsNullOrEmpty(arrange.depart))
                {
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + arrange.id + " where f_GroupID in(" + addInParams(cmd, arrange.depart) + ")";
                    cmd.ExecuteNonQuery();
                }
                if (!string.IsNullOrEmpty(arrange.employee))
                {
                    // Listed people are updated by t_consumer id. Someone who is both in a listed
                    // group and listed by name simply receives the same two values twice.
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + arrange.id + " where id in(" + addInParams(cmd, arrange.employee) + ")";
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
        }

        /// <summary>
        /// Updates the arrangement row, then moves people: members of deletedDeparts and people in
        /// deletedEmployees are reset to 0, after which the current depart and employee lists
        /// receive order_id and this id. A duplicate name returns false before any write.
        /// </summary>
        public override bool updateAttArrange(int id, AttArrange arrange, string deletedDeparts, string deletedEmployees)
        {
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_att_arrange where `id`<>" + id + " and name=@name", conn))
            {
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = arrange.name;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                // Overwrites the listed columns for this id; add_time is not in the list, so it
                // keeps its insert value.
                cmd.CommandText = @"update t_att_arrange set
    name=@name,order_id=@order_id,workingday=@workingday,holiday=@holiday,depart=@depart,employee=@employee
where `id`=" + id;
                cmd.Parameters.Add("@order_id", MySqlDbType.Int32).Value = arrange.order_id;
                cmd.Parameters.Add("@workingday", MySqlDbType.VarChar, 20).Value = arrange.workingday;
                cmd.Parameters.AddWithValue("@holiday", arrange.holiday);
                cmd.Parameters.AddWithValue("@depart", arrange.depart);
                cmd.Parameters.AddWithValue("@employee", arrange.employee);
                cmd.ExecuteNonQuery();

                // Drops the update's parameters; each later statement gets fresh @p parameters
                // from addInParams.
                cmd.Parameters.Clear();
                // Removed departments and staff are cleared before the current lists are applied,
                // so a person still listed, or still in a listed department, keeps this
                // arrangement.
                if (!Util.IsEmpty(deletedDeparts))
                {
                    // This reset matches on group only, so every person in a removed group is set
                    // to 0 whatever arrangement they currently hold.
                    cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where f_GroupID in(" + addInParams(cmd, deletedDeparts) + ")";
                    cmd.ExecuteNonQuery();
                }
                if (!Util.IsEmpty(deletedEmployees))
                {
                    cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where id in(" + addInParams(cmd, deletedEmployees) + ")";
                    cmd.ExecuteNonQuery();
                }
                if (!string.IsNullOrEmpty(arrange.depart))
                {
                    // Uses the id argument, not arrange.id, as the arrangement written to
                    // consumers.
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + id + " where f_GroupID in(" + addInParams(cmd, arrange.depart) + ")";
                    cmd.ExecuteNonQuery();
                }
                if (!string.IsNullOrEmpty(arrange.employee))
                {
                    cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + id + " where id in(" + addInParams(cmd, arrange.employee) + ")";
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
                // Values are bound as strings; MySQL converts them when it compares them with the
                // numeric id columns.
                cmd.Parameters.AddWithValue(name, value);
                names.Add(name);
            }
            return names.Count == 0 ? "null" : string.Join(",", names);
        }

        /// <summary>
        /// Deletes the arrangement and resets every person holding it to order 0 and arrangement 0.
        /// The two statements run in order without a transaction.
        /// </summary>
        public override void deleteAttArrange(int id)
        {
            using (MySqlCommand cmd = new MySqlCommand("delete from t_att_arrange where `id`=" + id, conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where arrange_id=" + id;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists leave requests newest first by id. The where-clause join to t_consumer drops any
        /// request whose user_id has no consumer row, and it supplies consumerName from
        /// f_ConsumerName.
        /// </summary>
        public override List<AttAskLeave> getAttAskLeaves()
        {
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

        /// <summary>
        /// Reads one request without the consumer join, so consumerName stays unset. The id must
        /// exist, because the row is used without a null check.
        /// </summary>
        public override AttAskLeave getAttAskLeave(int id)
        {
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

        /// <summary>
        /// Inserts a leave request with no check for duplicates or overlaps and always returns
        /// true; the remark is bound with size 100.
        /// </summary>
        public override bool addAttAskLeave(AttAskLeave askLeave)
        {
            using (MySqlCommand cmd = new MySqlCommand("insert into t_att_ask_leave(user_id,type,time_start,time_end,remark) values(@user_id,@type,@time_start,@time_end,@remark)", conn))
            {
                cmd.Parameters.Add("@user_id", MySqlDbType.Int32).Value = askLeave.user_id;
                cmd.Parameters.Add("@type", MySqlDbType.Int32).Value = askLeave.type;
                cmd.Parameters.Add("@time_start", MySqlDbType.Int32).Value = Util.GetUTCSeconds(askLeave.time_start);
                cmd.Parameters.Add("@time_end", MySqlDbType.Int32).Value = Util.GetUTCSeconds(askLeave.time_end);
                cmd.Parameters.Add("@remark", MySqlDbType.VarChar, 100).Value = askLeave.remark;
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        /// <summary>
        /// Changes type, times and remark only; user_id cannot be changed here. It returns true
        /// even when no row has this id.
        /// </summary>
        public override bool updateAttAskLeave(int id, AttAskLeave askLeave)
        {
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

        /// <summary>
        /// Deletes one leave request by its integer id.
        /// </summary>
        public override void deleteAttAskLeave(int id)
        {
            exec("delete from t_att_ask_leave where `id`=" + id);
        }

        /// <summary>
        /// The row with periodNo 0 holds the addIndex counter that addPeriod and updatePeriod bump,
        /// so it is filtered out and only real periods are returned.
        /// </summary>
        public override List<Period> getPeriods()
        {
            string sql = "select * from t_period where periodNo>0";
            return getRecords(sql, newPeriod);
        }

        /// <summary>
        /// 获取指定时间段
        /// </summary>
        public override Period getPeriod(int id)
        {
            // Returns null when no row has this id. The query does not exclude periodNo 0, so the
            // counter row comes back if its id is asked for.
            using (MySqlCommand cmd = new MySqlCommand("select * from t_period where `id`=@id", conn))
            {
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    // newPeriod runs while the reader is still open; the reader is disposed once
                    // the single row has been mapped.
                    return rs.Read() ? newPeriod(rs) : null;
                }
            }
        }

        /// <summary>
        /// Maps a t_period row; the stored name column is periodName. dateStart and dateEnd are
        /// kept as yyyy-MM-dd text and parsed back with DateTime.Parse.
        /// </summary>
        private static Period newPeriod(MySqlDataReader rs)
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
        }

        /// <summary>
        /// 新增时间段
        /// </summary>
        public override bool addPeriod(Period period)
        {
            // The new row takes the next addIndex from the periodNo 0 counter row, the counter row is
            // set to it and the period number is marked used in t_period_nos.
            int addIndex = getColumn<int>("select addIndex from t_period where periodNo=0") + 1;
            // The insert carries the new addIndex, so the counter row and the new period hold the
            // same value once the update below has run.
            using (MySqlCommand cmd = new MySqlCommand("insert into t_period(periodName,periodNo,nextPeriodNo,dateStart,dateEnd,time1Start,time1End,time2Start,time2End,time3Start,time3End,weekDays,monthTimes,dayTimes,time1Times,time2Times,time3Times,addIndex) values(@name,@periodNo,@nextPeriodNo,@dateStart,@dateEnd,@time1Start,@time1End,@time2Start,@time2End,@time3Start,@time3End,@weekDays,@monthTimes,@dayTimes,@time1Times,@time2Times,@time3Times,@addIndex)", conn))
            {
                // Binds every period field and @addIndex, which the follow-up statements reuse.
                addPeriodParams(cmd, period, addIndex);
                cmd.ExecuteNonQuery();
                // exec with cmd runs new text with the parameters already bound, so @addIndex and
                // @periodNo here are the values just inserted. For example, with a counter of 7,
                // the new row gets 8 and the counter becomes 8.
                exec(cmd, "update t_period set addIndex=@addIndex where periodNo=0");
                exec(cmd, "update t_period_nos set used=1 where periodNo=@periodNo");
                // The chosen periodNo is not checked against t_period_nos before use; the method
                // always returns true.
                return true;
            }
        }

        /// <summary>
        /// 修改时间段
        /// </summary>
        public override bool updatePeriod(int id, Period period)
        {
            // Both counters move: t_period's stamps the changed row, t_period_del's stamps the old
            // period number, which gets one t_period_del row inserted the first time and updated
            // after that. The old number is freed in t_period_nos and the new one taken.
            int addIndex = getColumn<int>("select addIndex from t_period where periodNo=0") + 1;
            // Both counters are read before anything is written, so each rises by exactly one for
            // this call.
            int addIndex2 = getColumn<int>("select addIndex from t_period_del where periodNo=0") + 1;
            int oldPeriodNo;
            // The old number has to be read before the update overwrites periodNo.
            using (MySqlCommand cmd = new MySqlCommand("select periodNo from t_period where `id`=@id", conn))
            {
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;
                // getColumn receives the command with @id bound and its own text, so it runs the
                // select as prepared.
                oldPeriodNo = getColumn<int>(cmd, cmd.CommandText);
            }
            using (MySqlCommand cmd = new MySqlCommand("update t_period set periodName=@name,periodNo=@periodNo,nextPeriodNo=@nextPeriodNo,dateStart=@dateStart,dateEnd=@dateEnd,time1Start=@time1Start,time1End=@time1End,time2Start=@time2Start,time2End=@time2End,time3Start=@time3Start,time3End=@time3End,weekDays=@weekDays,monthTimes=@monthTimes,dayTimes=@dayTimes,time1Times=@time1Times,time2Times=@time2Times,time3Times=@time3Times,addIndex=@addIndex where `id`=@id", conn))
            {
                addPeriodParams(cmd, period, addIndex);
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;
                cmd.ExecuteNonQuery();
                // These two parameters are added after the update has run, so they only feed the
                // statements below.
                cmd.Parameters.Add("@addIndex2", MySqlDbType.Int32).Value = addIndex2;
                cmd.Parameters.Add("@oldPeriodNo", MySqlDbType.Int32).Value = oldPeriodNo;
                exec(cmd, "update t_period set addIndex=@addIndex where periodNo=0");
                exec(cmd, "update t_period_del set addIndex=@addIndex2 where periodNo=0");
                // A number already stamped once in t_period_del gets its row updated rather than a
                // second row inserted.
                if (getColumn<int>(cmd, "select count(*) from t_period_del where periodNo=@oldPeriodNo") == 0)
                    exec(cmd, "insert into t_period_del(periodNo,addIndex) values(@oldPeriodNo,@addIndex2)");
                else
                    exec(cmd, "update t_period_del set addIndex=@addIndex2 where periodNo=@oldPeriodNo");
                // The old number is freed before the new one is taken. When periodNo has not
                // changed, the first statement sets used to 0 and the second sets it back to 1, so
                // the number ends up marked used, and it still receives a fresh t_period_del
                // stamp.
                exec(cmd, "update t_period_nos set used=0 where periodNo=@oldPeriodNo");
                exec(cmd, "update t_period_nos set used=1 where periodNo=@periodNo");
                return true;
            }
        }

        /// <summary>
        /// Binds every period field and the given addIndex; addPeriod and updatePeriod share it so
        /// the insert and the update use identical parameter names.
        /// </summary>
        private static void addPeriodParams(MySqlCommand cmd, Period period, int addIndex)
        {
            // Dates are stored as yyyy-MM-dd text and times as HH:mm text.
            cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = period.name;
            cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = period.periodNo;
            cmd.Parameters.Add("@nextPeriodNo", MySqlDbType.Int32).Value = period.nextPeriodNo;
            cmd.Parameters.Add("@dateStart", MySqlDbType.VarChar, 10).Value = period.dateStart.ToString("yyyy-MM-dd");
            cmd.Parameters.Add("@dateEnd", MySqlDbType.VarChar, 10).Value = period.dateEnd.ToString("yyyy-MM-dd");
            cmd.Parameters.Add("@time1Start", MySqlDbType.VarChar, 5).Value = period.time1Start;
            cmd.Parameters.Add("@time1End", MySqlDbType.VarChar, 5).Value = period.time1End;
            cmd.Parameters.Add("@time2Start", MySqlDbType.VarChar, 5).Value = period.time2Start;
            cmd.Parameters.Add("@time2End", MySqlDbType.VarChar, 5).Value = period.time2End;
            cmd.Parameters.Add("@time3Start", MySqlDbType.VarChar, 5).Value = period.time3Start;
            cmd.Parameters.Add("@time3End", MySqlDbType.VarChar, 5).Value = period.time3End;
            // weekDays is bound as text of at most 15 characters.
            cmd.Parameters.Add("@weekDays", MySqlDbType.VarChar, 15).Value = period.weekDays;
            cmd.Parameters.Add("@monthTimes", MySqlDbType.Int32).Value = period.monthTimes;
            cmd.Parameters.Add("@dayTimes", MySqlDbType.Int32).Value = period.dayTimes;
            cmd.Parameters.Add("@time1Times", MySqlDbType.Int32).Value = period.time1Times;
            cmd.Parameters.Add("@time2Times", MySqlDbType.Int32).Value = period.time2Times;
            cmd.Parameters.Add("@time3Times", MySqlDbType.Int32).Value = period.time3Times;
            cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = addIndex;
        }

        /// <summary>
        /// 删除指定时间段
        /// </summary>
        public override void deletePeriod(int id)
        {
            // Periods that pointed at the deleted one now point at its successor, its number is freed,
            // and the deletion is stamped in t_period_del with the next counter value.
            using (MySqlCommand cmd = new MySqlCommand())
            {
                // The command starts with no text; each statement below comes from getRow, exec or
                // getColumn with the parameters built up so far.
                cmd.Connection = conn;
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;
                // Returns quietly when the id does not exist, so deleting twice does nothing the
                // second time.
                DataRow row = getRow(cmd, "select * from t_period where `id`=@id");
                if (row == null) return;
                // nextPeriodNo and periodNo are taken from the row before it is deleted, because
                // the relinking below needs both.
                cmd.Parameters.Add("@nextPeriodNo", MySqlDbType.Int32).Value = int.Parse(row["nextPeriodNo"].ToString());
                cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = int.Parse(row["periodNo"].ToString());

                exec(cmd, "delete from t_period where `id`=@id");
                // Relinks the chain around the removed period. For example, with period 2 pointing
                // to 5 and period 5 pointing to 9, deleting 5 leaves 2 pointing to 9.
                exec(cmd, "update t_period set nextPeriodNo=@nextPeriodNo where nextPeriodNo=@periodNo");
                exec(cmd, "update t_period_nos set used=0 where periodNo=@periodNo");

                // The counter is read after the delete and bumped by one. The new value both
                // becomes the counter and stamps this periodNo.
                cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = getColumn<int>(cmd, "select addIndex from t_period_del where periodNo=0") + 1;
                exec(cmd, "update t_period_del set addIndex=@addIndex where periodNo=0");
                // As in updatePeriod, a number gets one t_period_del row the first time and is
                // updated after that.
                if (getColumn<int>(cmd, "select count(*) from t_period_del where periodNo=@periodNo") == 0)
                    exec(cmd, "insert into t_period_del(periodNo,addIndex) values(@periodNo,@addIndex)");
                else
                    exec(cmd, "update t_period_del set addIndex=@addIndex where periodNo=@periodNo");
            }
        }

        /// <summary>
        /// 获取空闲的时间段编号
        /// </summary>
        public override int getUnUsedPeriodNo()
        {
            // The lowest free number.
            return getColumn<int>("select periodNo from t_period_nos where used=0 order by periodNo limit 1");
        }

        /// <summary>
        /// All free period numbers, in ascending order, each read from the first column as an int.
        /// </summary>
        public override List<int> getUnUsedPeriodNos()
        {
            return getRecords("select periodNo from t_period_nos where used=0 order by periodNo", rs => int.Parse(rs[0].ToString()));
        }

        /// <summary>
        /// 查询身份证登记
        /// </summary>
        public override List<IDCard> getIDCards()
        {
            // idcardNo and address are stored encrypted by Util.Ept4Database.
            return getRecords("select * from t_idcard", rs =>
            {
                // Builds each IDCard. birthday and the two expiry dates are stored as yyyy-MM-dd
                // text and parsed back, and addTime is read from seconds.
                return new IDCard
                {
                    id = int.Parse(rs["id"].ToString()),
                    consumerId = long.Parse(rs["consumerId"].ToString()),
                    name = rs["name"].ToString(),
                    sex = int.Parse(rs["sex"].ToString()),
                    nation = int.Parse(rs["nation"].ToString()),
                    birthday = DateTime.Parse(rs["birthday"].ToString()),
                    idcardNo = Util.Dpt4Database(rs["idcardNo"].ToString()),
                    idcardUID = rs["idcardUID"].ToString(),
                    address = Util.Dpt4Database(rs["address"].ToString()),
                    issueOffice = rs["issueOffice"].ToString(),
                    expiresStart = DateTime.Parse(rs["expiresStart"].ToString()),
                    expiresEnd = DateTime.Parse(rs["expiresEnd"].ToString()),
                    photo = rs["photo"].ToString(),
                    idType = int.Parse(rs["idType"].ToString()),
                    addTime = Util.UtcSecondsToDateTime(long.Parse(rs["addTime"].ToString()))
                };
            });
        }

        /// <summary>
        /// 新增身份证登记
        /// </summary>
        public override bool addIDCard(IDCard idcard)
        {
            // Returns false, writing nothing, when the same ID number is stored already.
            string address = Util.Ept4Database(idcard.address);
            // Both values are encrypted before the check, so the duplicate test compares
            // ciphertext. It finds an existing card only if Util.Ept4Database gives the same
            // output for the same input.
            string idcardNo = Util.Ept4Database(idcard.idcardNo);
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_idcard where idcardNo=@idcardNo", conn))
            {
                cmd.Parameters.Add("@idcardNo", MySqlDbType.VarChar, 100).Value = idcardNo;
                if (int.Parse(cmd.ExecuteScalar().ToString()) != 0)
                    return false;
                cmd.CommandText = "insert into t_idcard(consumerId,name,sex,nation,birthday,address,idcardNo,idcardUID,issueOffice,expiresStart,expiresEnd,idType,photo,addTime) values(@consumerId,@name,@sex,@nation,@birthday,@address,@idcardNo,@idcardUID,@issueOffice,@expiresStart,@expiresEnd,@idType,@photo,@addTime)";
                // The insert reuses @idcardNo, which was already bound with the encrypted number
                // for the count query.
                cmd.Parameters.Add("@consumerId", MySqlDbType.Int32).Value = idcard.consumerId;
                cmd.Parameters.Add("@name", MySqlDbType.VarChar, 50).Value = idcard.name;
                cmd.Parameters.Add("@sex", MySqlDbType.Int32).Value = idcard.sex;
                cmd.Parameters.Add("@nation", MySqlDbType.Int32).Value = idcard.nation;
                cmd.Parameters.Add("@birthday", MySqlDbType.VarChar, 10).Value = idcard.birthday.ToString("yyyy-MM-dd");
                cmd.Parameters.Add("@address", MySqlDbType.VarChar, 255).Value = address;
                cmd.Parameters.Add("@idcardUID", MySqlDbType.VarChar, 20).Value = idcard.idcardUID;
                cmd.Parameters.Add("@issueOffice", MySqlDbType.VarChar, 50).Value = idcard.issueOffice;
                cmd.Parameters.Add("@expiresStart", MySqlDbType.VarChar, 10).Value = idcard.expiresStart.ToString("yyyy-MM-dd");
                cmd.Parameters.Add("@expiresEnd", MySqlDbType.VarChar, 10).Value = idcard.expiresEnd.ToString("yyyy-MM-dd");
                cmd.Parameters.Add("@idType", MySqlDbType.Int32).Value = idcard.idType;
                cmd.Parameters.Add("@photo", MySqlDbType.VarChar, 100).Value = idcard.photo;
                // addTime is the time of the insert, not a value from the card.
                cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        /// <summary>
        /// Runs sql with its {0} filled by parameters bound from the comma-separated idlist through
        /// addInParams; an empty list matches no row.
        /// </summary>
        private List<T> getRecordsIn<T>(string sql, string idlist, Func<MySqlDataReader, T> funNewRecord)
        {
            List<T> list = new List<T>();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                // The SQL goes through string.Format, so {0} receives the parameter names and any
                // other literal brace in sql must be doubled. A null idlist becomes "", which
                // addInParams turns into null, so no row matches.
                cmd.CommandText = string.Format(sql, addInParams(cmd, idlist ?? ""));
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    // Rows are mapped one at a time while the reader is open and collected in
                    // database order.
                    while (rs.Read())
                        list.Add(funNewRecord(rs));
                }
            }
            return list;
        }

        /// <summary>
        /// Joins the names with commas, keeping only the part after the last backslash of each, so
        /// "A\B\C" gives "C". An empty list gives an empty string.
        /// </summary>
        private string getNames(string sql, string idlist)
        {
            // An empty or null list returns "" without running a query.
            if (string.IsNullOrEmpty(idlist)) return "";
            return string.Join(",", getRecordsIn(sql, idlist, rs =>
            {
                string name = rs[0].ToString();
                // When a name has no backslash, LastIndexOf gives -1, and adding 1 keeps the whole
                // name.
                return name.Substring(name.LastIndexOf('\\') + 1);
            }));
        }

        public override string getGroupNames(string idlist)
        {
            // Names come in the order the database returns them, not in the order of the ids; ids
            // with no row are left out.
            return getNames("select f_GroupName from t_group where `id` in({0})", idlist);
        }

        public override string getConsumerNames(string idlist)
        {
            return getNames("select f_ConsumerName from t_consumer where `id` in({0})", idlist);
        }

        public override string getHolidayNames(string idlist)
        {
            return getNames("select name from t_att_rest_day where `id` in({0})", idlist);
        }

        public override List<Group> getGroups(string idlist)
        {
            // Maps t_group rows with the given ids; id and f_GroupID are read as long and
            // f_GroupNO as text.
            return getRecordsIn("select * from t_group where `id` in({0})", idlist, rs =>
            {
                return new Group
                {
                    id = long.Parse(rs["id"].ToString()),
                    group_id = long.Parse(rs["f_GroupID"].ToString()),
                    group_no = rs["f_GroupNO"].ToString(),
                    group_name = rs["f_GroupName"].ToString()
                };
            });
        }

        public override List<Consumer> getConsumers(string idlist)
        {
            // Filters on the consumer id. The where-clause join leaves out anyone whose f_GroupID
            // matches no t_group id, because the group name comes from that join.
            return getRecordsIn("select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.`id` in({0})", idlist, newConsumer);
        }

        /// <summary>
        /// 获取部门人员
        /// </summary>
        public override List<Consumer> getConsumersByGroup(string idlist)
        {
            // The people of the listed groups (t_group ids).
            return getRecordsIn("select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and b.`id` in({0})", idlist, newConsumer);
        }

        /// <summary>
        /// Maps a consumer row joined with its group name. f_BeginYMD and f_EndYMD are normalised
        /// to yyyy-MM-dd text.
        /// </summary>
        private static Consumer newConsumer(MySqlDataReader rs)
        {
            return new Consumer
            {
                id = long.Parse(rs["id"].ToString()),
                consumer_id = int.Parse(rs["f_ConsumerID"].ToString()),
                consumer_no = rs["f_ConsumerNO"].ToString(),
                consumer_name = rs["f_ConsumerName"].ToString(),
                card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                group_id = int.Parse(rs["f_GroupID"].ToString()),
                group_name = rs["f_GroupName"].ToString(),
                begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd"),
                end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd"),
                face_pic = rs["f_FacePic"].ToString(),
                periodNo = int.Parse(rs["periodNo"].ToString())
            };
        }

        public override List<AttHoliday> getHolidays(string idlist)
        {
            // Maps rest days. Their seconds are parsed with int.Parse here, while leave times
            // elsewhere use long.Parse.
            return getRecordsIn("select * from t_att_rest_day where `id` in({0})", idlist, rs =>
            {
                return new AttHoliday
                {
                    id = int.Parse(rs["id"].ToString()),
                    name = rs["name"].ToString(),
                    date_start = Util.UtcSecondsToDateTime(int.Parse(rs["date_start"].ToString())),
                    date_end = Util.UtcSecondsToDateTime(int.Parse(rs["date_end"].ToString()))
                };
            });
        }

        /// <summary>
        /// Adds the person filters of the result queries. They are joined with OR, so a row matches
        /// when any given one holds; with none given every person is kept.
        /// </summary>
        private static string addPersonFilter(MySqlCommand cmd, string no, string name, long cardNo, long groupId)
        {
            // With no filter set, the result query keeps every person.
            if (string.IsNullOrEmpty(no) && string.IsNullOrEmpty(name) && cardNo <= 0 && groupId <= 0) return "";
            // Starting the group with 1=0 lets each filter be added as an " or" term. For example,
            // no "A1" and groupId 4 give " and (1=0 or b.f_ConsumerNo=@no or
            // b.f_GroupId=@groupId)".
            string sql = " and (1=0";
            if (!string.IsNullOrEmpty(no)) { sql += " or b.f_ConsumerNo=@no"; cmd.Parameters.AddWithValue("@no", no); }
            // The name is wrapped in % for a substring match; any % or _ inside the name also act
            // as LIKE wildcards.
            if (!string.IsNullOrEmpty(name)) { sql += " or b.f_ConsumerName like @name"; cmd.Parameters.AddWithValue("@name", "%" + name + "%"); }
            if (cardNo > 0) { sql += " or b.f_CardNo=@cardNo"; cmd.Parameters.AddWithValue("@cardNo", cardNo); }
            if (groupId > 0) { sql += " or b.f_GroupId=@groupId"; cmd.Parameters.AddWithValue("@groupId", groupId); }
            return sql + ")";
        }

        /// <summary>
        /// 根据条件获取人员考勤日统计
        /// </summary>
        public override List<AttResultDay> getAttDayResults(string no, string name, long cardNo, long groupId, DateTime dateStart, DateTime dateEnd)
        {
            // Both ends of the date range are included; rows come ordered by date and user.
            List<AttResultDay> list = new List<AttResultDay>();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                // Dates are bound as yyyy-MM-dd text, whose text order equals date order, so the
                // >= and <= comparisons on `date` cover whole days.
                cmd.Parameters.AddWithValue("@dateStart", dateStart.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@dateEnd", dateEnd.ToString("yyyy-MM-dd"));
                // addPersonFilter is called while the text is being built, so its parameters are
                // already on cmd when the reader runs.
                cmd.CommandText = "select a.*,b.f_ConsumerNo,b.f_ConsumerName,b.f_CardNo from t_att_result_day as a,t_consumer as b where b.id=a.user_id and a.`date`>=@dateStart and a.`date`<=@dateEnd"
                    + addPersonFilter(cmd, no, name, cardNo, groupId) + " order by a.`date`,a.user_id";
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        list.Add(new AttResultDay
                        {
                            id = int.Parse(rs["id"].ToString()),
                            user_id = int.Parse(rs["user_id"].ToString()),
                            user_name = rs["f_ConsumerName"].ToString(),
                            user_no = rs["f_ConsumerNo"].ToString(),
                            type = int.Parse(rs["type"].ToString()),
                            times = Util.ObjectToInt(rs["times"]),
                            times_real = Util.ObjectToInt(rs["times_real"]),
                            time1_start = rs["time1_start"].ToString(),
                            time1_start_completion = Util.ObjectToFloat(rs["time1_start_completion"]),
                            time1_end = rs["time1_end"].ToString(),
                            time1_end_completion = Util.ObjectToFloat(rs["time1_end_completion"]),
                            time1_late = Util.ObjectToInt(rs["time1_late"]),
                            time1_leave = Util.ObjectToInt(rs["time1_leave"]),
                            time2_start = rs["time2_start"].ToString(),
                            time2_start_completion = Util.ObjectToFloat(rs["time2_start_completion"]),
                            time2_end = rs["time2_end"].ToString(),
                            time2_end_completion = Util.ObjectToFloat(rs["time2_end_completion"]),
                            time2_late = Util.ObjectToInt(rs["time2_late"]),
                            time2_leave = Util.ObjectToInt(rs["time2_leave"]),
                            time3_start = rs["time3_start"].ToString(),
                            time3_start_completion = Util.ObjectToFloat(rs["time3_start_completion"]),
                            time3_end = rs["time3_end"].ToString(),
                            time3_end_completion = Util.ObjectToFloat(rs["time3_end_completion"]),
                            time3_late = Util.ObjectToInt(rs["time3_late"]),
                            time3_leave = Util.ObjectToInt(rs["time3_leave"]),
                            ask_leave = Util.ObjectToInt(rs["ask_leave"]),
                            ask_leave_times = Util.ObjectToInt(rs["ask_leave_times"]),
                            date = DateTime.Parse(rs["date"].ToString()),
                            completion = Util.ObjectToFloat(rs["completion"]),
                            late = Util.ObjectToInt(rs["late"]),
                            leave = Util.ObjectToInt(rs["leave"]),
                            overtime = Util.ObjectToInt(rs["overtime"]),
                            overtime_start = rs["overtime_start"].ToString(),
                            overtime_end = rs["overtime_end"].ToString()
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 根据条件获取人员考勤月统计
        /// </summary>
        public override List<AttResultMonth> getAttMonthResults(string no, string name, long cardNo, long groupId, DateTime month)
        {
            // One yyyy-MM month, with the same person filters as the day results.
            List<AttResultMonth> list = new List<AttResultMonth>();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                // The month is matched as yyyy-MM text, so any day inside month selects the same
                // rows.
                cmd.Parameters.AddWithValue("@month", month.ToString("yyyy-MM"));
                // There is no order by, so rows come in whatever order the database returns them.
                cmd.CommandText = "select a.*,b.f_ConsumerNo,b.f_ConsumerName,b.f_CardNo from t_att_result_month as a,t_consumer as b where b.id=a.user_id and a.`month`=@month"
                    + addPersonFilter(cmd, no, name, cardNo, groupId);
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        list.Add(new AttResultMonth
                        {
                            id = int.Parse(rs["id"].ToString()),
                            user_id = int.Parse(rs["user_id"].ToString()),
                            user_name = rs["f_ConsumerName"].ToString(),
                            user_no = rs["f_ConsumerNo"].ToString(),
                            work_days = Util.ObjectToInt(rs["work_days"]),
                            work_days_real = Util.ObjectToInt(rs["work_days_real"]),
                            card_times = Util.ObjectToInt(rs["card_times"]),
                            lost_card_times = Util.ObjectToInt(rs["lost_card_times"]),
                            ask_leave = Util.ObjectToInt(rs["ask_leave"]),
                            completion = Util.ObjectToFloat(rs["completion"]),
                            late_times = Util.ObjectToInt(rs["late_times"]),
                            leave_times = Util.ObjectToInt(rs["leave_times"]),
                            trip = Util.ObjectToInt(rs["trip"]),
                            overtime = Util.ObjectToInt(rs["overtime"])
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Counts the user's leave requests lying strictly inside [time_start, time_end] (UTC
        /// seconds) and sums their minutes less the order's rest breaks. A leave over several days
        /// counts, on each day, the clock span from time_start's to time_end's time of day. An
        /// unknown order leaves both at 0.
        /// </summary>
        public override void att_cal_ask_leave(long userId, int orderId, int time_start, int time_end, out int times, out int minutes)
        {
            // Both outputs are set first, so the early return for an unknown order yields 0 and 0.
            times = 0;
            minutes = 0;
            DataRow order;
            DataTable leaves;
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                // All four parameters are bound once, and both queries below run on this one
                // command.
                cmd.Parameters.Add("@orderId", MySqlDbType.Int32).Value = orderId;
                cmd.Parameters.Add("@userId", MySqlDbType.Int64).Value = userId;
                cmd.Parameters.Add("@timeStart", MySqlDbType.Int32).Value = time_start;
                cmd.Parameters.Add("@timeEnd", MySqlDbType.Int32).Value = time_end;
                order = getRow(cmd, "select rest_times,rest_time1_start,rest_time1_end,rest_time2_start,rest_time2_end,rest_time3_start,rest_time3_end from t_att_order where `id`=@orderId");
                if (order == null) return;
                // Only requests that begin strictly after time_start and end strictly before
                // time_end are counted; a request touching either edge is left out. The rows are
                // loaded into a DataTable, so no reader stays open during the loop.
                leaves = getRows(cmd, "select id,time_start,time_end from t_att_ask_leave where user_id=@userId and @timeStart<time_start and @timeEnd>time_end");
            }
            // Columns are read by position, so the order of the select list above must not change.
            int rest_times = int.Parse(order[0].ToString());
            string rest_time1_start = order[1].ToString();
            string rest_time1_end = order[2].ToString();
            string rest_time2_start = order[3].ToString();
            string rest_time2_end = order[4].ToString();
            string rest_time3_start = order[5].ToString();
            string rest_time3_end = order[6].ToString();
            // The window's start and end clock times bound every day of a multi-day leave except
            // the leave's own first start and last end.
            string start = Util.UtcSecondsToDateTime(time_start).ToString("HH:mm");
            string end = Util.UtcSecondsToDateTime(time_end).ToString("HH:mm");

            foreach (DataRow rs in leaves.Rows)
            {
                // Each request is counted even when the branches below add no minutes.
                times++;
                int leave_start = int.Parse(rs[1].ToString());
                int leave_end = int.Parse(rs[2].ToString());
                string start_ymd = Util.UtcSecondsToDateTime(leave_start).ToString("yyyy-MM-dd");
                string end_ymd = Util.UtcSecondsToDateTime(leave_end).ToString("yyyy-MM-dd");
                // days is the count of calendar days between the two dates, so a leave spanning
                // three dates gives 2.
                int days = (DateTime.Parse(end_ymd) - DateTime.Parse(start_ymd)).Days;
                // yyyy-MM-dd strings compare in date order. If the end date comes before the start
                // date, neither branch runs and the request counts in times with no minutes.
                int res = String.Compare(start_ymd, end_ymd);
                if (res == 0)
                {
                    // A same-day leave is passed whole to Funs.CalMinutesInt together with the
                    // order's rest spans.
                    minutes += Funs.CalMinutesInt(leave_start, leave_end, rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                }
                else if (res < 0)
                {
                    // First day up to the end clock time, whole middle days, last day from the
                    // start clock time.
                    minutes += Funs.CalMinutesInt(leave_start, (int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + end)), rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                    // The loop runs days - 1 times, once for each middle day. For example, a leave
                    // from day 1 09:00 to day 4 12:00 in a 08:00–18:00 window gives day 1
                    // 09:00–18:00, then days 2 and 3 at 08:00–18:00, then day 4 08:00–12:00.
                    for (int i = 1; i < days; i++)
                    {
                        // start_ymd is moved forward one day before use, so the first pass covers
                        // the day after the leave starts.
                        start_ymd = DateTime.Parse(start_ymd).AddDays(1).ToString("yyyy-MM-dd");
                        minutes += Funs.CalMinutesInt((int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + start)), (int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + end)), rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                    }
                    // After the loop start_ymd is the last middle day, or the first day when there
                    // are none; one more day reaches the leave's end date.
                    start_ymd = DateTime.Parse(start_ymd).AddDays(1).ToString("yyyy-MM-dd");
                    minutes += Funs.CalMinutesInt((int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + start)), leave_end, rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                }
            }
        }
    }
}
