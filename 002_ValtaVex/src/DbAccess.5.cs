/*
 * Reads and writes the swipe-record and attendance tables of an OLE DB (Jet) database for
 * DbAccess. There are paged lookups of mqtt_record, alone or joined to consumers, groups and keys,
 * and add, edit and delete methods for attendance settings, holidays, time orders, arrangement
 * plans and leave requests. Reads go through getColumn, getRecord or getRecords with a lambda that
 * maps each row by column name. Writes run an OleDbCommand on the shared conn, or call exec. Each
 * count method feeds its paged list method, and the two build the same filter. Named rows are
 * checked for a duplicate name first, and plan changes also rewrite order_id and arrange_id on
 * t_consumer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OleDb;

namespace ValtaVex
{
    /// <summary>
    /// 数据库接口 access JET v4.0类型
    /// 执行sql语句
    /// </summary>
    public partial class DbAccess : IDb
    {
        #region 额外异常事件记录表
        /// <summary>
        /// Counts doorno 1 rows in mqtt_record. The optional filters are the same ones
        /// queryOtherRecords applies, so page totals match the pages returned.
        /// </summary>
        public override int queryOtherRecordCount(String serial, long cardNo, int pageSize)
        {
            String sql = "select count(*) from mqtt_record where doorno=1 ";
            // strcomp with mode 0 compares in binary, so the serial must match exactly, case
            // included. Doubling each quote keeps a quote in the serial inside the string literal.
            if (!String.IsNullOrEmpty(serial)) sql = sql + " and strcomp(serial,'" + serial.Replace("'", "''") + "',0)=0";
            // A cardNo of 0 or below adds no card filter. X8 writes the number as eight upper-case
            // hex digits, so 4660 is matched as '00001234'.
            if (cardNo > 0) sql = sql + " and cardno='" + cardNo.ToString("X8") + "'";
            return getColumn<int>(sql);
        }
        /// <summary>
        /// Returns one page of doorno 1 records, newest first, using the same serial and card
        /// filters as queryOtherRecordCount.
        /// </summary>
        public override List<mqtt_record> queryOtherRecords(String serial, long cardNo, int pageIndex, int pageSize)
        {
            // Page slicing: the inner query takes the newest pageIndex*pageSize rows, the middle
            // query keeps the oldest pageSize of those, and the outer query flips them back to
            // newest first. For example, pageIndex 3 with pageSize 20 takes the newest 60 rows and
            // returns rows 41 to 60. pageIndex is 1-based, so 0 asks for top 0. On the last page
            // the middle query keeps only the rows that remain.
            int rest = queryOtherRecordCount(serial, cardNo, pageSize) - (pageIndex - 1) * pageSize;
            // If the page starts past the last match, or nothing matches, an empty list comes back
            // and no page query runs.
            if (rest <= 0) return new List<mqtt_record>();
            String sql = "select top " + (pageIndex * pageSize) + " * from mqtt_record where doorno=1 ";
            if (!String.IsNullOrEmpty(serial)) sql = sql + " and strcomp(serial,'" + serial.Replace("'", "''") + "',0)=0";
            if (cardNo > 0) sql = sql + " and cardno='" + cardNo.ToString("X8") + "'";
            // The column name is bracketed so Jet reads it as a name and not as a keyword. The
            // newest rows must come first so that the top N in this query are the newest N.
            sql = sql + " order by [datetime] desc";
            // Worked case on the last page: with 45 matches, pageIndex 3 and pageSize 20, rest is
            // 5. The inner query yields all 45 rows, the middle query keeps the oldest 5 of them,
            // and the page holds rows 41 to 45.
            sql = "select * from (select top " + Math.Min(pageSize, rest) + " * from (" + sql + ") order by [datetime]) order by [datetime] desc";
            // cardno is parsed back from hex, so '00001234' becomes 4660. dateTime is read as a
            // whole number and not as a DateTime, and doorno is stored in keyType.
            return getRecords<mqtt_record>(sql,
                (rs) => { return new mqtt_record
                {
                    id = Int64.Parse(rs["id"].ToString()),
                    card_no = Int64.Parse(rs["cardno"].ToString(), System.Globalization.NumberStyles.HexNumber),
                    serial = rs["serial"].ToString(),
                    addTime = Int64.Parse(rs["dateTime"].ToString()),
                    keyType = int.Parse(rs["doorno"].ToString()),
                    status = int.Parse(rs["status"].ToString()),
                }; });
        }
        #endregion

        #region 记录表
        /// <summary>
        /// Counts records whose cardno matches a key of type Constants.key_type. That key must
        /// belong to a consumer with id above 1 whose group row exists. The filters must stay
        /// identical to those in queryRecords, or page numbers drift.
        /// </summary>
        public override Int32 queryRecordCount(String serial, String keyword, int pageSize, bool normalRecord = true)
        {
            String sql = "select count(*) from t_consumer as a,t_group as b,mqtt_record as c,t_key as d ";
            sql = sql + "where b.id=a.f_GroupID and c.cardno=d.keyId and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
            // normalRecord true keeps doorno below 15 and false keeps 15 and above, so the two
            // sets never overlap and together cover every doorno.
            if (normalRecord)
            {
                sql = sql + " and c.doorno<" + 15;
            }
            else
            {
                sql = sql + " and c.doorno>=" + 15;
            }
            // A keyword matches the consumer number exactly, the consumer or group name as a
            // substring, or the card number when it converts to a positive number. For example,
            // "123" can match any of these, while text that does not convert to a number matches
            // only by text.
            if (!String.IsNullOrEmpty(keyword))
            {
                // Quotes are doubled once here, and the escaped keyword is then reused in each of
                // the three string tests.
                keyword = keyword.Replace("'", "''");
                sql = sql + " and (a.f_ConsumerNo='" + keyword + "'";
                sql = sql + " or a.f_ConsumerName like '%" + keyword + "%'";
                long l = Util.ObjectToLong(keyword);
                // The card number is appended without quotes, so f_CardNo is compared as a number,
                // not as text.
                if (l > 0) sql = sql + " or a.f_CardNo=" + l;
                sql = sql + " or b.f_GroupName like '%" + keyword + "%')";
            }
            // Uses the same binary, case-sensitive serial match as the record count above, applied
            // to c.serial.
            if (!String.IsNullOrEmpty(serial)) sql = sql + " and strcomp(c.serial,'" + serial.Replace("'", "''") + "',0)=0";
            return getColumn<int>(sql);
        }
        /// <summary>
        /// Returns one page of joined records, newest first. It uses the same nested TOP scheme as
        /// queryOtherRecords and the same filters as queryRecordCount.
        /// </summary>
        public override List<mqtt_record> queryRecords(String serial, String keyword, int pageIndex, int pageSize, bool normalRecord = true)
        {
            // Rows left from this page on; the last page keeps only these.
            int rest = queryRecordCount(serial, keyword, pageSize, normalRecord) - (pageIndex - 1) * pageSize;
            if (rest <= 0) return new List<mqtt_record>();
            // The record id is aliased recordId so it does not clash with a.id. cardNo and doorno
            // are aliased keyId and keyType, and the row mapping below reads them by those names.
            String sql = "select top " + (pageIndex * pageSize) + " a.*,b.f_GroupName,c.id as recordId,c.serial,c.cardNo as keyId,c.doorno as keyType,c.[dateTime],c.status ";
            sql = sql + "from t_consumer as a,t_group as b,mqtt_record as c,t_key as d ";
            sql = sql + "where b.id=a.f_GroupID and c.cardno=d.keyId and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
            if (normalRecord)
            {
                sql = sql + " and c.doorno<" + 15;
            }
            else
            {
                sql = sql + " and c.doorno>=" + 15;
            }
            if (!String.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("'", "''");
                sql = sql + " and (a.f_ConsumerNo='" + keyword + "'";
                sql = sql + " or a.f_ConsumerName like '%" + keyword + "%'";
                long l = Util.ObjectToLong(keyword);
                if (l > 0) sql = sql + " or a.f_CardNo=" + l;
                sql = sql + " or b.f_GroupName like '%" + keyword + "%')";
            }
            if (!String.IsNullOrEmpty(serial)) sql = sql + " and strcomp(c.serial,'" + serial.Replace("'", "''") + "',0)=0";
            // The outer wrappers name the column by its bare name, [datetime], which is how the
            // derived table exposes c.[dateTime].
            sql = sql + " order by c.[datetime] desc";
            // Same slicing as queryOtherRecords. With 30 matches, pageIndex 2 and pageSize 20,
            // rest is 10, and rows 21 to 30 come back newest first.
            sql = "select * from (select top " + Math.Min(pageSize, rest) + " * from (" + sql + ") order by [datetime]) order by [datetime] desc";
            // Consumer fields come from a.*, and id is filled from recordId, not from a.id.
            // f_CardNO goes through Double and is cast to Int64, so text with a decimal part still
            // converts and the fraction is dropped. keyId stays the stored hex text.
            return getRecords<mqtt_record>(sql,
                (rs) => {
                    return new mqtt_record
                    {
                        id = Int64.Parse(rs["recordId"].ToString()),
                        //下面a.*
                        consumer_id = int.Parse(rs["id"].ToString()),
                        consumer_no = rs["f_ConsumerNO"].ToString(),
                        consumer_name = rs["f_ConsumerName"].ToString(),
                        card_no = (Int64)Double.Parse(rs["f_CardNO"].ToString()),
                        group_id = int.Parse(rs["f_GroupID"].ToString()),
                        group_name = rs["f_GroupName"].ToString(),
                        //下面c.*
                        serial = rs["serial"].ToString(),
                        keyId = rs["keyId"].ToString(),
                        keyType=int.Parse(rs["keyType"].ToString()),
                        addTime = Int64.Parse(rs["dateTime"].ToString()),
                        status = int.Parse(rs["status"].ToString()),
                    }; });
        }
        #endregion

        #region 考勤-参数配置
        /// <summary>
        /// Reads the attendance settings from t_att_config through getRecord. setAttConfig updates
        /// every row of that table, so the table acts as a single settings row.
        /// </summary>
        public override AttConfig getAttConfig()
        {
            // Each value is converted from its string form. The two completion-day values are
            // floats, and all other values are ints.
            return getRecord<AttConfig>("select * from t_att_config",
                (rs) => { return new AttConfig
                {
                    late_normal = int.Parse(rs["late_normal"].ToString()),
                    late_completion = int.Parse(rs["late_completion"].ToString()),
                    late_completion_days = float.Parse(rs["late_completion_days"].ToString()),
                    leave_normal = int.Parse(rs["leave_normal"].ToString()),
                    leave_completion = int.Parse(rs["leave_completion"].ToString()),
                    leave_completion_days = float.Parse(rs["leave_completion_days"].ToString()),
                    makeup_times = int.Parse(rs["makeup_times"].ToString()),
                    overtime = int.Parse(rs["overtime"].ToString()),
                    card_valid_time = int.Parse(rs["card_valid_time"].ToString()),
                }; });
        }
        /// <summary>
        /// Writes every field of config into t_att_config. The update has no where clause, so all
        /// rows change; on an empty table nothing is written and no error is raised.
        /// </summary>
        public override void setAttConfig(AttConfig config)
        {
            String sql = @"update t_att_config set 
late_normal = @late_normal,late_completion=@late_completion,late_completion_days=@late_completion_days,
leave_normal = @leave_normal,leave_completion=@leave_completion,leave_completion_days=@leave_completion_days,
makeup_times = @makeup_times,overtime=@overtime,card_valid_time=@card_valid_time
";
            // OLE DB binds parameters by position, not by name, so the Add calls must follow the
            // order of the placeholders in the SQL text.
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                cmd.Parameters.Add("@late_normal", OleDbType.Integer).Value = config.late_normal;
                cmd.Parameters.Add("@late_completion", OleDbType.Integer).Value = config.late_completion;
                // The completion-day values are floats in AttConfig and are sent as Double, so
                // fractional days such as 0.5 are kept.
                cmd.Parameters.Add("@late_completion_days", OleDbType.Double).Value = config.late_completion_days;
                cmd.Parameters.Add("@leave_normal", OleDbType.Integer).Value = config.leave_normal;
                cmd.Parameters.Add("@leave_completion", OleDbType.Integer).Value = config.leave_completion;
                cmd.Parameters.Add("@leave_completion_days", OleDbType.Double).Value = config.leave_completion_days;
                cmd.Parameters.Add("@makeup_times", OleDbType.Integer).Value = config.makeup_times;
                cmd.Parameters.Add("@overtime", OleDbType.Integer).Value = config.overtime;
                cmd.Parameters.Add("@card_valid_time", OleDbType.Integer).Value = config.card_valid_time;
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region 考勤-节假日
        /// <summary>
        /// Lists all holidays. date_start and date_end are stored as UTC seconds in integer columns
        /// and turned back into DateTime values by Util.UtcSecondsToDateTime.
        /// </summary>
        public override List<AttHoliday> getAttHolidays()
        {
            return getRecords<AttHoliday>("select * from t_att_rest_day",
                (rs) =>
                {
                    return new AttHoliday
                    {
                        id = int.Parse(rs["id"].ToString()),
                        name = rs["name"].ToString(),
                        date_start = Util.UtcSecondsToDateTime(int.Parse(rs["date_start"].ToString())),
                        date_end = Util.UtcSecondsToDateTime(int.Parse(rs["date_end"].ToString())),
                    };
                });
        }
        /// <summary>
        /// Inserts a holiday only if no row has the same name. It returns false without writing
        /// when the name is taken, and true after the insert.
        /// </summary>
        public override bool addAttHoliday(AttHoliday holiday)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_att_rest_day where name=@name", conn))
            {
                cmd.Parameters.Add("@name", OleDbType.VarChar, 50).Value = holiday.name;
                // The count comes back from ExecuteScalar as an object and is parsed through its
                // string form.
                int record_cnt = int.Parse(cmd.ExecuteScalar().ToString());
                if (record_cnt == 0)
                {
                    // The @name parameter is still on the command from the count query, and @name
                    // is the first placeholder here, so only the two date parameters are added
                    // after it.
                    cmd.CommandText = "insert into t_att_rest_day(name,date_start,date_end) values(@name,@date_start,@date_end)";
                    // The start is cut to midnight by formatting it as a date and parsing it back.
                    // The end is set to 23:59:59 of its own day, so a one-day holiday with the
                    // same start and end date covers the whole day.
                    cmd.Parameters.Add("@date_start", OleDbType.Integer).Value = Util.GetUTCSeconds(DateTime.Parse(holiday.date_start.ToString("yyyy-MM-dd")));
                    cmd.Parameters.Add("@date_end", OleDbType.Integer).Value = Util.GetUTCSeconds(DateTime.Parse(holiday.date_end.ToString("yyyy-MM-dd") + " 23:59:59"));
                    cmd.ExecuteNonQuery();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// The id is an int, so the concatenation adds only digits. Deleting an id that does not
        /// exist changes no rows.
        /// </summary>
        public override void deleteAttHoliday(int id)
        {
            exec("delete from t_att_rest_day where [id]=" + id);
        }
        #endregion

        #region 考勤-考勤时间段
        /// <summary>
        /// Lists all time orders with every window field copied as stored text; nothing here parses
        /// or checks the times. The mapping matches getAttOrder, so a new column must be added to
        /// both.
        /// </summary>
        public override List<AttOrder> getAttOrders()
        {
            return getRecords<AttOrder>("select * from t_att_order",
                    (rs) => {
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
                            work_hours = int.Parse(rs["work_hours"].ToString()),
                            rest_times = int.Parse(rs["rest_times"].ToString()),
                            rest_time1_start = rs["rest_time1_start"].ToString(),
                            rest_time1_end = rs["rest_time1_end"].ToString(),
                            rest_time2_start = rs["rest_time2_start"].ToString(),
                            rest_time2_end = rs["rest_time2_end"].ToString(),
                            rest_time3_start = rs["rest_time3_start"].ToString(),
                            rest_time3_end = rs["rest_time3_end"].ToString(),
                        };
                    });
        }
        /// <summary>
        /// Loads one time order by id. The mapping is the same as in getAttOrders.
        /// </summary>
        public override AttOrder getAttOrder(int id)
        {
            return getRecord<AttOrder>("select * from t_att_order where [id]=" + id,
                    (rs) => {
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
                            work_hours = int.Parse(rs["work_hours"].ToString()),
                            rest_times = int.Parse(rs["rest_times"].ToString()),
                            rest_time1_start = rs["rest_time1_start"].ToString(),
                            rest_time1_end = rs["rest_time1_end"].ToString(),
                            rest_time2_start = rs["rest_time2_start"].ToString(),
                            rest_time2_end = rs["rest_time2_end"].ToString(),
                            rest_time3_start = rs["rest_time3_start"].ToString(),
                            rest_time3_end = rs["rest_time3_end"].ToString(),
                        };
                    });
        }
        /// <summary>
        /// Inserts a time order if its name is not taken, and returns false without writing when it
        /// is.
        /// </summary>
        public override bool addAttOrder(AttOrder order)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_att_order where name=@name", conn))
            {
                cmd.Parameters.Add("@name", OleDbType.VarChar, 50).Value = order.name;
                int record_cnt = int.Parse(cmd.ExecuteScalar().ToString());
                if (record_cnt == 0)
                {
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
                    // After the reused @name, these Add calls follow the placeholder order of the
                    // insert list: the three counts first, then the three time windows, then the
                    // three rest windows. Reordering either list would put values into the wrong
                    // columns.
                    cmd.Parameters.Add("@times", OleDbType.Integer).Value = order.times;
                    cmd.Parameters.Add("@work_hours", OleDbType.Integer).Value = order.work_hours;
                    cmd.Parameters.Add("@rest_times", OleDbType.Integer).Value = order.rest_times;
                    // Time fields are sent as text of up to five characters, enough for a value
                    // like 08:30.
                    cmd.Parameters.Add("@time1_start", OleDbType.VarChar, 5).Value = order.time1_start;
                    cmd.Parameters.Add("@time1_earliest", OleDbType.VarChar, 5).Value = order.time1_earliest;
                    cmd.Parameters.Add("@time1_end", OleDbType.VarChar, 5).Value = order.time1_end;
                    cmd.Parameters.Add("@time1_latest", OleDbType.VarChar, 5).Value = order.time1_latest;
                    cmd.Parameters.Add("@time2_start", OleDbType.VarChar, 5).Value = order.time2_start;
                    cmd.Parameters.Add("@time2_earliest", OleDbType.VarChar, 5).Value = order.time2_earliest;
                    cmd.Parameters.Add("@time2_end", OleDbType.VarChar, 5).Value = order.time2_end;
                    cmd.Parameters.Add("@time2_latest", OleDbType.VarChar, 5).Value = order.time2_latest;
                    cmd.Parameters.Add("@time3_start", OleDbType.VarChar, 5).Value = order.time3_start;
                    cmd.Parameters.Add("@time3_earliest", OleDbType.VarChar, 5).Value = order.time3_earliest;
                    cmd.Parameters.Add("@time3_end", OleDbType.VarChar, 5).Value = order.time3_end;
                    cmd.Parameters.Add("@time3_latest", OleDbType.VarChar, 5).Value = order.time3_latest;
                    cmd.Parameters.Add("@rest_time1_start", OleDbType.VarChar, 5).Value = order.rest_time1_start;
                    cmd.Parameters.Add("@rest_time1_end", OleDbType.VarChar, 5).Value = order.rest_time1_end;
                    cmd.Parameters.Add("@rest_time2_start", OleDbType.VarChar, 5).Value = order.rest_time2_start;
                    cmd.Parameters.Add("@rest_time2_end", OleDbType.VarChar, 5).Value = order.rest_time2_end;
                    cmd.Parameters.Add("@rest_time3_start", OleDbType.VarChar, 5).Value = order.rest_time3_start;
                    cmd.Parameters.Add("@rest_time3_end", OleDbType.VarChar, 5).Value = order.rest_time3_end;
                    cmd.ExecuteNonQuery();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Updates a time order unless another row already has the new name. Excluding the row's
        /// own id lets it save without changing its name.
        /// </summary>
        public override bool updateAttOrder(int id, AttOrder order)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_att_order where [id]<>" + id + " and name=@name", conn))
            {
                cmd.Parameters.Add("@name", OleDbType.VarChar, 50).Value = order.name;
                int record_cnt = int.Parse(cmd.ExecuteScalar().ToString());
                if (record_cnt == 0)
                {
                    // The id is joined into the where clause as text and has no placeholder. The
                    // @name parameter from the count query, added first, binds to name=@name at
                    // the start of the set list.
                    cmd.CommandText = @"update t_att_order set
    name=@name,times=@times,work_hours=@work_hours,rest_times=@rest_times,
    time1_start=@time1_start,time1_earliest=@time1_earliest,time1_end=@time1_end,time1_latest=@time1_latest,
    time2_start=@time2_start,time2_earliest=@time2_earliest,time2_end=@time2_end,time2_latest=@time2_latest,
    time3_start=@time3_start,time3_earliest=@time3_earliest,time3_end=@time3_end,time3_latest=@time3_latest,
    rest_time1_start=@rest_time1_start,rest_time1_end=@rest_time1_end,
    rest_time2_start=@rest_time2_start,rest_time2_end=@rest_time2_end,
    rest_time3_start=@rest_time3_start,rest_time3_end=@rest_time3_end
where [id]=" + id;
                    cmd.Parameters.Add("@times", OleDbType.Integer).Value = order.times;
                    cmd.Parameters.Add("@work_hours", OleDbType.Integer).Value = order.work_hours;
                    cmd.Parameters.Add("@rest_times", OleDbType.Integer).Value = order.rest_times;
                    cmd.Parameters.Add("@time1_start", OleDbType.VarChar, 5).Value = order.time1_start;
                    cmd.Parameters.Add("@time1_earliest", OleDbType.VarChar, 5).Value = order.time1_earliest;
                    cmd.Parameters.Add("@time1_end", OleDbType.VarChar, 5).Value = order.time1_end;
                    cmd.Parameters.Add("@time1_latest", OleDbType.VarChar, 5).Value = order.time1_latest;
                    cmd.Parameters.Add("@time2_start", OleDbType.VarChar, 5).Value = order.time2_start;
                    cmd.Parameters.Add("@time2_earliest", OleDbType.VarChar, 5).Value = order.time2_earliest;
                    cmd.Parameters.Add("@time2_end", OleDbType.VarChar, 5).Value = order.time2_end;
                    cmd.Parameters.Add("@time2_latest", OleDbType.VarChar, 5).Value = order.time2_latest;
                    cmd.Parameters.Add("@time3_start", OleDbType.VarChar, 5).Value = order.time3_start;
                    cmd.Parameters.Add("@time3_earliest", OleDbType.VarChar, 5).Value = order.time3_earliest;
                    cmd.Parameters.Add("@time3_end", OleDbType.VarChar, 5).Value = order.time3_end;
                    cmd.Parameters.Add("@time3_latest", OleDbType.VarChar, 5).Value = order.time3_latest;
                    cmd.Parameters.Add("@rest_time1_start", OleDbType.VarChar, 5).Value = order.rest_time1_start;
                    cmd.Parameters.Add("@rest_time1_end", OleDbType.VarChar, 5).Value = order.rest_time1_end;
                    cmd.Parameters.Add("@rest_time2_start", OleDbType.VarChar, 5).Value = order.rest_time2_start;
                    cmd.Parameters.Add("@rest_time2_end", OleDbType.VarChar, 5).Value = order.rest_time2_end;
                    cmd.Parameters.Add("@rest_time3_start", OleDbType.VarChar, 5).Value = order.rest_time3_start;
                    cmd.Parameters.Add("@rest_time3_end", OleDbType.VarChar, 5).Value = order.rest_time3_end;
                    cmd.ExecuteNonQuery();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Deletes the order, clears order_id and arrange_id on every consumer that used it, and
        /// sets order_id to 0 on arrangements that pointed at it. Those arrangements stay in place.
        /// </summary>
        public override void deleteAttOrder(int id)
        {
            using (OleDbCommand cmd = new OleDbCommand("delete from t_att_order where [id]=" + id, conn))
            {
                // The three statements run one after another on the same command with no
                // transaction, so if a later one fails the earlier ones stay applied.
                cmd.ExecuteNonQuery();
                cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where order_id=" + id;
                cmd.ExecuteNonQuery();
                cmd.CommandText = "update t_att_arrange set order_id=0 where order_id=" + id;
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region 考勤-考勤班次
        /// <summary>
        /// Lists all arrangement plans. depart and employee hold comma-separated id lists that the
        /// write methods pass through sqlIdList into an in(...) clause.
        /// </summary>
        public override List<AttArrange> getAttArranges()
        {
            return getRecords<AttArrange>("select * from t_att_arrange",
                    (rs) =>
                    {
                        return new AttArrange
                        {
                            id = int.Parse(rs["id"].ToString()),
                            order_id = int.Parse(rs["order_id"].ToString()),
                            name = rs["name"].ToString(),
                            workingday = rs["workingday"].ToString(),
                            holiday = rs["holiday"].ToString(),
                            depart = rs["depart"].ToString(),
                            employee = rs["employee"].ToString(),
                        };
                    });
        }
        /// <summary>
        /// Loads one arrangement by id with the same field mapping as getAttArranges.
        /// </summary>
        public override AttArrange getAttArrange(int id)
        {
            return getRecord<AttArrange>("select * from t_att_arrange where [id]=" + id,
                    (rs) =>
                    {
                        return new AttArrange
                        {
                            id = int.Parse(rs["id"].ToString()),
                            order_id = int.Parse(rs["order_id"].ToString()),
                            name = rs["name"].ToString(),
                            workingday = rs["workingday"].ToString(),
                            holiday = rs["holiday"].ToString(),
                            depart = rs["depart"].ToString(),
                            employee = rs["employee"].ToString(),
                        };
                    });
        }
        /// <summary>
        /// Inserts a plan if its name is free, then points the listed departments' staff and the
        /// listed employees at it. It returns true only when the insert reports exactly one row.
        /// </summary>
        public override bool addAttArrange(AttArrange arrange)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_att_arrange where name=@name", conn))
            {
                cmd.Parameters.Add("@name", OleDbType.VarChar, 50).Value = arrange.name;
                int record_cnt = int.Parse(cmd.ExecuteScalar().ToString());
                if (record_cnt == 0)
                {
                    cmd.CommandText = @"insert into t_att_arrange(
    name,order_id,workingday,holiday,depart,employee,add_time
) values(
    @name,@order_id,@workingday,@holiday,@depart,@employee,@add_time
)";
                    cmd.Parameters.Add("@order_id", OleDbType.Integer).Value = arrange.order_id;
                    cmd.Parameters.Add("@workingday", OleDbType.VarChar, 20).Value = arrange.workingday;
                    // AddWithValue infers the type from the string value; binding is still by
                    // position in the insert list.
                    cmd.Parameters.AddWithValue("@holiday", arrange.holiday);
                    cmd.Parameters.AddWithValue("@depart", arrange.depart);
                    cmd.Parameters.AddWithValue("@employee", arrange.employee);
                    // add_time is set to the current time in UTC seconds, not taken from arrange.
                    cmd.Parameters.Add("@add_time", OleDbType.Integer).Value = Util.GetUTCSeconds();
                    if(1 == cmd.ExecuteNonQuery())
                    {
                        // The new id is found by name. This works because the count above has just
                        // checked that the name is unique.
                        arrange.id = getColumn<int>("select [id] from t_att_arrange where name='"+ arrange.name.Replace("'", "''")+"'");
                        // The following statements put their values directly into the SQL text, so
                        // the parameters left from the insert are removed before the command is
                        // reused.
                        cmd.Parameters.Clear();
                        if (!String.IsNullOrEmpty(arrange.depart))
                        {
                            // Department staff are assigned first and the listed employees second.
                            // Both steps write the same order and plan ids, so a person matched by
                            // both ends up with the same values.
                            cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + arrange.id + " where f_GroupID in("+ sqlIdList(arrange.depart) + ")";
                            cmd.ExecuteNonQuery();
                        }
                        if (!String.IsNullOrEmpty(arrange.employee))
                        {
                            cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + arrange.id + " where id in(" + sqlIdList(arrange.employee) + ")";
                            cmd.ExecuteNonQuery();
                        }
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// deletedDeparts and deletedEmployees are the ids removed from this plan. Their staff are
        /// reset to 0 before the new lists are applied, so a person still listed, or still in a
        /// listed department, keeps the plan.
        /// </summary>
        public override bool updateAttArrange(int id, AttArrange arrange, String deletedDeparts, String deletedEmployees)
        {
            // Like updateAttOrder, the duplicate-name check leaves out this plan's own row.
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_att_arrange where [id]<>" + id + " and name=@name", conn))
            {
                cmd.Parameters.Add("@name", OleDbType.VarChar, 50).Value = arrange.name;
                int record_cnt = int.Parse(cmd.ExecuteScalar().ToString());
                if (record_cnt == 0)
                {
                    cmd.CommandText = @"update t_att_arrange set
    name=@name,order_id=@order_id,workingday=@workingday,holiday=@holiday,depart=@depart,employee=@employee
where [id]=" + id;
                    cmd.Parameters.Add("@order_id", OleDbType.Integer).Value = arrange.order_id;
                    cmd.Parameters.Add("@workingday", OleDbType.VarChar, 20).Value = arrange.workingday;
                    cmd.Parameters.AddWithValue("@holiday", arrange.holiday);
                    cmd.Parameters.AddWithValue("@depart", arrange.depart);
                    cmd.Parameters.AddWithValue("@employee", arrange.employee);
                    cmd.ExecuteNonQuery();
                    // The reset and assignment statements that follow take no parameters, so the
                    // bound ones are cleared first.
                    cmd.Parameters.Clear();
                    if (!Util.IsEmpty(deletedDeparts))
                    {
                        cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where f_GroupID in(" + sqlIdList(deletedDeparts) + ")";
                        cmd.ExecuteNonQuery();
                    }
                    if (!Util.IsEmpty(deletedEmployees))
                    {
                        cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where id in(" + sqlIdList(deletedEmployees) + ")";
                        cmd.ExecuteNonQuery();
                    }
                    // Example of why resets come first: if deletedDeparts is "3" and employee is
                    // "9", and person 9 is in department 3, the reset clears person 9 and the
                    // employee step then sets them back to this plan.
                    if (!String.IsNullOrEmpty(arrange.depart))
                    {
                        // The id argument, not arrange.id, is written as arrange_id here.
                        cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + id + " where f_GroupID in(" + sqlIdList(arrange.depart) + ")";
                        cmd.ExecuteNonQuery();
                    }
                    if (!String.IsNullOrEmpty(arrange.employee))
                    {
                        cmd.CommandText = "update t_consumer set order_id=" + arrange.order_id + ",arrange_id=" + id + " where id in(" + sqlIdList(arrange.employee) + ")";
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Deletes the plan, then sets order_id and arrange_id to 0 for every consumer assigned to
        /// it. Jet accepts delete * as a form of delete.
        /// </summary>
        public override void deleteAttArrange(int id)
        {
            using (OleDbCommand cmd = new OleDbCommand("delete * from t_att_arrange where [id]=" + id, conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "update t_consumer set order_id=0,arrange_id=0 where arrange_id=" + id;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Keeps only digits, commas and spaces from an id list, so "1, 2;3x" becomes "1, 23". Null
        /// input comes back as null.
        /// </summary>
        private static String sqlIdList(String ids)
        {
            if (ids == null) return ids;
            return new String(ids.Where(ch => Char.IsDigit(ch) || ch == ',' || ch == ' ').ToArray());
        }
        #endregion

        #region 考勤-请假管理
        /// <summary>
        /// Lists leave requests newest first by id, each with the consumer's name. The inner join
        /// leaves out any request whose user_id matches no consumer.
        /// </summary>
        public override List<AttAskLeave> getAttAskLeaves()
        {
            return getRecords<AttAskLeave>("select a.*,b.f_ConsumerName as ConsumerName from t_att_ask_leave as a,t_consumer as b where b.id=a.user_id order by a.id desc",
                    (rs) =>
                    {
                        return new AttAskLeave
                        {
                            id = int.Parse(rs["id"].ToString()),
                            user_id = int.Parse(rs["user_id"].ToString()),
                            type = int.Parse(rs["type"].ToString()),
                            time_start = Util.UtcSecondsToDateTime(Int64.Parse(rs["time_start"].ToString())),
                            time_end = Util.UtcSecondsToDateTime(Int64.Parse(rs["time_end"].ToString())),
                            remark = rs["remark"].ToString(),
                            consumerName = rs["ConsumerName"].ToString(),
                        };
                    });
        }
        /// <summary>
        /// Loads one leave request by id without the consumer join, so consumerName is not filled.
        /// </summary>
        public override AttAskLeave getAttAskLeave(int id)
        {
            return getRecord<AttAskLeave>("select * from t_att_ask_leave where [id]=" + id,
                    (rs) =>
                    {
                        return new AttAskLeave
                        {
                            id = int.Parse(rs["id"].ToString()),
                            user_id = int.Parse(rs["user_id"].ToString()),
                            type = int.Parse(rs["type"].ToString()),
                            time_start = Util.UtcSecondsToDateTime(Int64.Parse(rs["time_start"].ToString())),
                            time_end = Util.UtcSecondsToDateTime(Int64.Parse(rs["time_end"].ToString())),
                            remark = rs["remark"].ToString(),
                        };
                    });
        }
        /// <summary>
        /// Stores a leave request with its times as UTC seconds in integer columns and the remark
        /// as text of up to 100 characters. It returns true once the insert runs; a failure reaches
        /// the caller as an exception.
        /// </summary>
        public override bool addAttAskLeave(AttAskLeave askLeave)
        {
            using (OleDbCommand cmd = new OleDbCommand("insert into t_att_ask_leave(user_id,type,time_start,time_end,remark) values(@user_id,@type,@time_start,@time_end,@remark)", conn))
            {
                cmd.Parameters.Add("@user_id", OleDbType.Integer).Value = askLeave.user_id;
                cmd.Parameters.Add("@type", OleDbType.Integer).Value = askLeave.type;
                cmd.Parameters.Add("@time_start", OleDbType.Integer).Value = Util.GetUTCSeconds(askLeave.time_start);
                cmd.Parameters.Add("@time_end", OleDbType.Integer).Value = Util.GetUTCSeconds(askLeave.time_end);
                cmd.Parameters.Add("@remark", OleDbType.VarChar, 100).Value = askLeave.remark;
                cmd.ExecuteNonQuery();
                return true;
            }
        }
        /// <summary>
        /// Updates the type, times and remark of a leave request. user_id is not changed, and the
        /// parameters are added in the same order as their placeholders.
        /// </summary>
        public override bool updateAttAskLeave(int id, AttAskLeave askLeave)
        {
            using (OleDbCommand cmd = new OleDbCommand("update t_att_ask_leave set type=@type,time_start=@time_start,time_end=@time_end,remark=@remark where [id]=" + id, conn))
            {
                cmd.Parameters.Add("@type", OleDbType.Integer).Value = askLeave.type;
                cmd.Parameters.Add("@time_start", OleDbType.Integer).Value = Util.GetUTCSeconds(askLeave.time_start);
                cmd.Parameters.Add("@time_end", OleDbType.Integer).Value = Util.GetUTCSeconds(askLeave.time_end);
                cmd.Parameters.Add("@remark", OleDbType.VarChar, 100).Value = askLeave.remark;
                cmd.ExecuteNonQuery();
                return true;
            }
        }
        /// <summary>
        /// Removes a single leave request by its integer id. No other table is touched.
        /// </summary>
        public override void deleteAttAskLeave(int id)
        {
            exec("delete from t_att_ask_leave where [id]=" + id);
        }
        #endregion
    }
}
