/*
 * Stores and reads consumer rows in t_consumer, and the groups they belong to in t_group, over the
 * shared MySQL connection `conn`. The import and add methods first run a count(*) to check that
 * the card number is unused, then insert the row. They return the new row id, or a negative code:
 * -1 when the insert did not affect exactly one row, -2 when the card is taken, and -3 from
 * importConsumer when nothing changed. The update methods read the stored row first and write only
 * when a compared field differs. The query methods build their WHERE clause from optional filters,
 * double backslashes and single quotes in text values, and map each row to a Consumer through
 * getRecords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace ValtaVex
{
	public partial class DbMysql : IDb
	{
        /// <summary>
        /// Matches the record by the external f_ConsumerID and inserts it if absent or updates it
        /// if present. Example: consumer_id 500 with no stored row and an unused card goes to the
        /// insert and returns the new t_consumer.id. If row 500 exists, the card must not belong to
        /// any other consumer, and the row is rewritten only when a field changed (0), otherwise -3
        /// is returned.
        /// </summary>
        public override int importConsumer(ConsumerAdd consumer)
        {
            // The reader is declared outside the using block because two different queries reuse
            // it. Each must be closed before the command runs its next statement, since the
            // connection allows only one open reader at a time.
            MySqlDataReader rs;
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_consumer where f_ConsumerId=" + consumer.consumer_id, conn))
            {
                int n = int.Parse(cmd.ExecuteScalar().ToString()); //是否存在指定的f_ConsumerId

                // The incoming group_id is an external f_GroupID, so it is turned into the
                // internal t_group.id. That internal id is what gets stored in f_GroupID and
                // compared below.
                cmd.CommandText = "select id from t_group where f_GroupID=" + consumer.group_id;
                rs = cmd.ExecuteReader();
                // Stays 0 when no t_group row has that f_GroupID, and the consumer is then saved
                // with group 0.
                int topGroupId = 0;
                if (rs.Read()) 
                    topGroupId = int.Parse(rs[0].ToString());
                rs.Close();

                if (n == 0)
                {
                    cmd.CommandText = "select count(*) from t_consumer where f_CardNO=" + consumer.card_no; //f_CardNO是否唯一
                    if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                    {
                        // The face picture is stored empty, and order_id, periodNo, blacklist and
                        // is_visitor are all set to 0, which marks an imported non-visitor.
                        cmd.CommandText = "insert into t_consumer(f_ConsumerID,f_ConsumerName,f_ConsumerNo,f_CardNo,f_GroupID,f_BeginYMD,f_EndYMD,f_FacePic,f_AddIndex,order_id,periodNo,blacklist,is_visitor) "
                            + "values(@consumerid,@consumername,@consumerno,@cardno,@groupid,@beginymd,@endymd,'',@addindex,0,0,0,0)";
                        cmd.Parameters.Add("@consumerid", MySqlDbType.Int32).Value = consumer.consumer_id;
                        cmd.Parameters.Add("@consumername", MySqlDbType.VarChar, 150).Value = consumer.consumer_name;
                        cmd.Parameters.Add("@consumerno", MySqlDbType.VarChar, 60).Value = consumer.consumer_no;
                        cmd.Parameters.Add("@cardno", MySqlDbType.Double).Value = (Int64)consumer.card_no;
                        cmd.Parameters.Add("@groupid", MySqlDbType.Int32).Value = topGroupId;
                        cmd.Parameters.Add("@beginymd", MySqlDbType.DateTime).Value = consumer.begin_date;
                        cmd.Parameters.Add("@endymd", MySqlDbType.DateTime).Value = consumer.end_date;
                        cmd.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                        // ExecuteNonQuery returns the number of affected rows. Exactly 1 means the
                        // row was written.
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            // The row is found again by f_ConsumerId instead of LAST_INSERT_ID().
                            // Because n was 0 before the insert, the new row should be the only
                            // one with this external id.
                            cmd.CommandText = "select id from t_consumer where f_ConsumerId=" + consumer.consumer_id;
                            return int.Parse(cmd.ExecuteScalar().ToString());
                        }
                        return -1;  //导入访客失败
                    }
                    return -2;  //卡号重复
                }
                else
                {
                    // In the update branch the card may stay with this same consumer, so rows that
                    // share its f_ConsumerId are left out of the duplicate count.
                    cmd.CommandText = "select count(*) from t_consumer where f_ConsumerId<>" + consumer.consumer_id + " and f_CardNO=" + consumer.card_no; //f_CardNO是否唯一
                    if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                    {
                        cmd.CommandText = "select * from t_consumer where f_ConsumerId=" + consumer.consumer_id;
                        rs = cmd.ExecuteReader(); //查找记录是否有修改,如果没有则不更新
                        // The result of Read is not checked, because n > 0 above means a row with
                        // this f_ConsumerId exists.
                        rs.Read();
                        string consumer_name = rs["f_ConsumerName"].ToString();
                        string consumer_no = rs["f_ConsumerNo"].ToString();
                        Int64 card_no = Int64.Parse( rs["f_CardNo"].ToString() );
                        int group_id = int.Parse(rs["f_GroupID"].ToString());
                        // Stored dates are reduced to yyyy-MM-dd strings so they can be compared
                        // as text with begin_date and end_date. Any time part in the stored value
                        // is dropped before the comparison.
                        string begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                        string end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");

                        rs.Close();
                        // The group is compared through topGroupId rather than consumer.group_id,
                        // because the stored column holds the resolved internal id.
                        if (consumer.consumer_name != consumer_name || consumer.consumer_no != consumer_no || consumer.card_no != card_no
                            || topGroupId != group_id || consumer.begin_date != begin_date || consumer.end_date != end_date)
                        {
                            // No parameters were added earlier on this branch, so these names do
                            // not clash. The insert branch that also adds them returns before
                            // reaching here.
                            cmd.CommandText = "update t_consumer set f_ConsumerName=@consumername,f_ConsumerNo=@consumerno,f_CardNo=@cardno,f_GroupID=@groupid,f_BeginYMD=@beginymd,f_EndYMD=@endymd,f_AddIndex=@addindex"
                                + " where f_ConsumerID = " + consumer.consumer_id;
                            cmd.Parameters.Add("@consumername", MySqlDbType.VarChar, 50).Value = consumer.consumer_name;
                            cmd.Parameters.Add("@consumerno", MySqlDbType.VarChar, 20).Value = consumer.consumer_no;
                            cmd.Parameters.Add("@cardno", MySqlDbType.Double).Value = (Int64)consumer.card_no;
                            cmd.Parameters.Add("@groupid", MySqlDbType.Int32).Value = topGroupId;
                            cmd.Parameters.Add("@beginymd", MySqlDbType.DateTime).Value = consumer.begin_date;
                            cmd.Parameters.Add("@endymd", MySqlDbType.DateTime).Value = consumer.end_date; 
                            cmd.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                            if (1 == cmd.ExecuteNonQuery())
                            {
                                // A successful update returns 0, while a successful insert returns
                                // the row id. Callers tell the two apart only by these values.
                                return 0;
                            }
                            return -1;  //编辑或修改访客失败
                        }
                        return -3; //访客资料没有修改
                    }
                    return -2;  //卡号重复
                }
            }
        }

        public override int addVisitor(Visitor consumer)
        {
            // Checks the card number across all rows with id above 1, visitors and regular
            // consumers alike. The card is cast to Int64 so it goes into the SQL text as an
            // integer literal.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_consumer where id>1 and f_CardNO=" + (Int64)consumer.card_no, conn)) //包括卡号
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    // A visitor gets f_ConsumerID 0, a blank consumer number, group 0 and
                    // is_visitor 1. With f_ConsumerID 0 it is left out of getImportedRecordCount
                    // and queryImportedConsumers.
                    cmd.CommandText = "insert into t_consumer(f_ConsumerID,f_ConsumerName,f_ConsumerNo,f_CardNo,mobile,f_GroupID,f_BeginYMD,f_EndYMD,f_FacePic,f_AddIndex,order_id,arrange_id,periodNo,blacklist,is_visitor) "
                        + "values(0,@consumername,' ',@cardno,@mobile,0,@beginymd,@endymd,'',@addindex,0,0,0,0,1)";
                    cmd.Parameters.Add("@consumername", MySqlDbType.VarChar, 150).Value = consumer.consumer_name;
                    cmd.Parameters.Add("@cardno", MySqlDbType.Decimal).Value = consumer.card_no;
                    cmd.Parameters.Add("@mobile", MySqlDbType.VarChar, 20).Value = consumer.mobile;
                    cmd.Parameters.Add("@beginymd", MySqlDbType.DateTime).Value = consumer.begin_date;
                    cmd.Parameters.Add("@endymd", MySqlDbType.DateTime).Value = consumer.end_date;
                    cmd.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                    if (1 == cmd.ExecuteNonQuery())
                    {
                        // LAST_INSERT_ID() on this connection is the id of the row just inserted.
                        cmd.CommandText = "select LAST_INSERT_ID()";
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                    return -1;  //导入访客失败
                }
                return -2;  //卡号重复
            }
        }

        /// <summary>
        /// When groupName is not empty, the group is looked up by name, or created if missing, and
        /// its id overwrites consumer.group_id before the consumer is inserted. With an empty
        /// groupName, the group_id the caller supplied is used unchanged.
        /// </summary>
        public override int addConsumer(ConsumerAdd consumer, string groupName = "")
        {
            //检查组名称是否存在,不存在则新增
            if (groupName != "") {
                // Single quotes are doubled for the SQL string literal, so a name with an
                // apostrophe such as O'Neil becomes O''Neil, and backslashes are doubled as well.
                using (MySqlCommand cmd = new MySqlCommand("select * from t_group where f_GroupName='" + groupName.Replace("\\", "\\\\").Replace("'", "''") + "'", conn)) {
                    using (MySqlDataReader rs = cmd.ExecuteReader()) {
                        if (rs.Read())
                        {
                            // The group's internal id column is used here, not its f_GroupID.
                            consumer.group_id = int.Parse(rs["id"].ToString());
                        }
                        else
                        {
                            // The reader must be closed before the insert runs on the same
                            // connection. The enclosing using disposes it again afterwards.
                            rs.Close();
                            // A new group gets f_GroupID 0, so getImportedRecordCount does not
                            // count it as imported.
                            cmd.CommandText = "insert into t_group(f_GroupID,f_GroupNO,f_GroupName,f_AddIndex) values(0,0,'" + groupName.Replace("\\", "\\\\").Replace("'", "''") + "',0)";
                            cmd.ExecuteNonQuery();
                            // The new group id is the id of the row just inserted.
                            cmd.CommandText = "select LAST_INSERT_ID()";
                            consumer.group_id = int.Parse(cmd.ExecuteScalar().ToString());
                        }
                    }
                }
            }
            // The -2 result also covers a clash on consumer number, not only on card number. A
            // null consumer_no is checked as an empty string.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_consumer where id>1 and (f_CardNO=" + consumer.card_no + " or f_ConsumerNo='" + (consumer.consumer_no ?? "").Replace("\\", "\\\\").Replace("'", "''") + "')", conn))
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    cmd.CommandText = "insert into t_consumer(f_ConsumerID,f_ConsumerName,f_ConsumerNo,f_CardNo,f_GroupID,f_BeginYMD,f_EndYMD,f_FacePic,f_AddIndex,order_id,arrange_id,periodNo,blacklist,is_visitor) "
                        + "values(@consumerid,@consumername,@consumerno,@cardno,@groupid,@beginymd,@endymd,'',@addindex,0,0,@periodNo,0,0)";
                    // f_ConsumerID 0 keeps manually added consumers apart from imported ones,
                    // which the import queries select with f_ConsumerID > 0.
                    cmd.Parameters.Add("@consumerid", MySqlDbType.Int32).Value = 0;
                    cmd.Parameters.Add("@consumername", MySqlDbType.VarChar, 150).Value = consumer.consumer_name;
                    cmd.Parameters.Add("@consumerno", MySqlDbType.VarChar, 60).Value = consumer.consumer_no;
                    cmd.Parameters.Add("@cardno", MySqlDbType.Double).Value = (Int64)consumer.card_no;
                    cmd.Parameters.Add("@groupid", MySqlDbType.Int32).Value = consumer.group_id;
                    cmd.Parameters.Add("@beginymd", MySqlDbType.DateTime).Value = consumer.begin_date;
                    cmd.Parameters.Add("@endymd", MySqlDbType.DateTime).Value = consumer.end_date;
                    cmd.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                    cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = consumer.periodNo;
                    if (1 == cmd.ExecuteNonQuery())
                    {
                        // The new id is the id of the row just inserted.
                        cmd.CommandText = "select LAST_INSERT_ID()";
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                    return -1;  //导入访客失败
                }
                return -2;  //卡号重复
            }
        }

        /// <summary>
        /// Returns true when the row was updated, or when nothing differed and no write was needed.
        /// Returns false when another row above id 1 already holds the card, or when the update did
        /// not affect exactly one row.
        /// </summary>
        public override bool updateConsumer(ConsumerAdd consumer)
        {
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_consumer where  id>1 and id<>" + consumer.id + " and f_CardNO=" + consumer.card_no, conn))
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    cmd.CommandText = "select * from t_consumer where id=" + consumer.id;
                    MySqlDataReader rs = cmd.ExecuteReader(); //查找记录是否有修改,如果没有则不更新
                    // consumer.id must name an existing row, because the column reads below assume
                    // Read found one.
                    rs.Read();
                    string consumer_name = rs["f_ConsumerName"].ToString();
                    string consumer_no = rs["f_ConsumerNo"].ToString();
                    Int64 card_no = Int64.Parse(rs["f_CardNo"].ToString());
                    int group_id = int.Parse(rs["f_GroupID"].ToString());
                    string begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                    string end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                    int periodNo = int.Parse(rs["periodNo"].ToString());

                    rs.Close();
                    // Unlike importConsumer, this also compares periodNo and uses
                    // consumer.group_id as given, since it is already an internal group id.
                    if (consumer.consumer_name != consumer_name || consumer.consumer_no != consumer_no || consumer.card_no != card_no
                        || consumer.group_id != group_id || consumer.begin_date != begin_date || consumer.end_date != end_date|| consumer.periodNo != periodNo)
                    {
                        cmd.CommandText = "update t_consumer set f_ConsumerName=@consumername,f_ConsumerNo=@consumerno,f_CardNo=@cardno,f_GroupID=@groupid,f_BeginYMD=@beginymd,f_EndYMD=@endymd,f_AddIndex=@addindex,periodNo=@periodNo"
                            + " where id = " + consumer.id;
                        cmd.Parameters.Add("@consumername", MySqlDbType.VarChar, 50).Value = consumer.consumer_name;
                        cmd.Parameters.Add("@consumerno", MySqlDbType.VarChar, 20).Value = consumer.consumer_no;
                        cmd.Parameters.Add("@cardno", MySqlDbType.Double).Value = (Int64)consumer.card_no;
                        cmd.Parameters.Add("@groupid", MySqlDbType.Int32).Value = consumer.group_id;
                        cmd.Parameters.Add("@beginymd", MySqlDbType.DateTime).Value = consumer.begin_date;
                        cmd.Parameters.Add("@endymd", MySqlDbType.DateTime).Value = consumer.end_date;
                        cmd.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                        cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = consumer.periodNo;
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets only the face picture column, matched by internal id. The long id is bound through
        /// an Int32 parameter.
        /// </summary>
        public override void updateConsumer(long consumerId, string facePic)
        {
            using (MySqlCommand cmd = new MySqlCommand("update t_consumer set f_FacePic=@facePic where id=@consumerId", conn))
            {
                cmd.Parameters.Add("@facePic", MySqlDbType.VarChar, 50).Value = facePic;
                cmd.Parameters.Add("@consumerId", MySqlDbType.Int32).Value = consumerId;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the blacklist flag to the row, then refreshes the device-side keys on every known
        /// device serial. A device is changed only if it already holds this consumer's key; its
        /// consumer key and its card-number key are deleted and added again carrying the new
        /// blacklist value.
        /// </summary>
        public override void updateConsumer(ConsumerAdd consumer, bool blacklist)
        {
            exec("update t_consumer set blacklist=" + (blacklist ? 1 : 0) + " where id=" + consumer.id);

            //更新对应设备的人员卡和群组
            List<string> serialList = queryDevicesSerial();
            serialList.ForEach(serial=>{
               
                if (isExistsDeviceKey(serial, consumer.id, Constants.key_type, true)) {
                    deleteDeviceKey(serial, consumer.id, Constants.key_type, false);
                    deleteDeviceKey(serial, consumer.card_no, KeyType.CardNo, false);
                    // The end time is the last second of end_date, so the key stays valid through
                    // that whole day. end_date must be a string that DateTime.Parse accepts before
                    // the time is appended.
                    DateTime etime = DateTime.Parse( consumer.end_date + " 23:59:59" );
                    addDeviceKey(serial, consumer.id, consumer.id, Constants.key_type, etime, consumer.periodNo, blacklist);
                    addDeviceKey(serial, consumer.id, consumer.card_no, KeyType.CardNo, etime, consumer.periodNo, blacklist);
                }
            });
        }

        public override void updateFaceRegisterStatus(string serial, long faceId, bool success) {
            // The face key is stored as 8 upper-case hex digits, for example faceId 255 gives
            // "000000FF". BINARY makes the serial match byte for byte and case-sensitive. A null
            // serial is matched as an empty string.
            exec( "update mqtt_device_key set faceRegStatus=" + (success?1:0) + " where serial=BINARY'" + (serial ?? "").Replace("\\", "\\\\").Replace("'", "''") + "' and keyId='" + faceId.ToString("X8") + "' and keyType=" + (int)Constants.key_type );
        }

        public override void deleteConsumer(long consumerId)
        {
            // Only the t_consumer row is removed here. The device keys written by updateConsumer
            // are not touched by this method.
            exec("delete from t_consumer where id=" + consumerId);
        }

        /// <summary>
        /// Adds imported consumers and imported groups into one total, for example 120 consumers
        /// and 5 groups give 125. Both counts skip rows with id 1 or lower and count only rows
        /// whose external id is above 0.
        /// </summary>
        public override int getImportedRecordCount()
        {
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_consumer where id>1 and f_ConsumerID>0", conn))
            {
                int n = int.Parse(cmd.ExecuteScalar().ToString());
                cmd.CommandText = "select count(*) from t_group where id>1 and f_GroupID>0";
                n += int.Parse(cmd.ExecuteScalar().ToString());
                return n;
            }
        }

        public override List<Consumer> queryImportedConsumers(long consumerId, int count)
        {
            // Pages by id rather than by offset: pass 0 first, then pass the id of the last row
            // returned. Example: with count 100, the first call returns ids in ascending order,
            // and the next call starts after the last of them.
            string sql = "select * from t_consumer where id>1 and id>" + consumerId + " and f_ConsumerID>0 order by id limit " + count;
            return getRecords<Consumer>(sql, rs => {
                Consumer consumer = new Consumer();//取记录数据
                consumer.id = long.Parse(rs["id"].ToString());
                consumer.consumer_id = int.Parse(rs["f_ConsumerID"].ToString());
                consumer.consumer_no = rs["f_ConsumerNO"].ToString();
                consumer.consumer_name = rs["f_ConsumerName"].ToString();
                // The card column is parsed as a double and then truncated to Int64.
                consumer.card_no = (Int64)double.Parse(rs["f_CardNO"].ToString());
                consumer.group_id = int.Parse(rs["f_GroupID"].ToString());
                return consumer;
            });
        }

        /// <summary>
        /// Uses the same joins and keyword filter as the paged queryConsumers, so it gives the
        /// total for that paging. Consumers whose group row, or whose order row when selectOrder is
        /// set, is missing are not counted. Keep the two filters the same.
        /// </summary>
        public override int queryConsumersCount(string keyword, bool selectOrder = false)
        {
            string sql;
            if (!selectOrder)
            {
                sql = "select count(*) from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            }
            else {
                sql = "select count(*) from t_consumer as a,t_group as b,t_att_order as c where b.id=a.f_GroupID and c.id=a.order_id and a.id>1";
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("\\", "\\\\").Replace("'", "''");
                // If the keyword converts to a number above 0, an exact card-number match is also
                // allowed. Example: "1002" also finds card 1002, while "Li" matches only on
                // number, name or group name.
                Int64 n = Util.ObjectToLong(keyword);
                // The consumer number must match exactly, while name and group name match any
                // substring.
                sql += " and (a.f_ConsumerNo='" + keyword + "' or a.f_ConsumerName like '%" + keyword + "%'";
                if (n > 0) sql += " or a.f_CardNo=" + n;
                sql += " or b.f_GroupName like '%" + keyword + "%')";
            }
            return getColumn<int>(sql);
        }

        public override List<Consumer> queryConsumers(string keyword, int pageIndex, int pageSize, bool selectOrder=false)
        {
            string sql;
            if (!selectOrder)
            {
                // An empty order_name column keeps the row shape the same in both branches, so the
                // one row mapper can read order_name either way.
                sql = "select a.*,b.f_GroupName,'' as order_name from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            }
            else {
                sql = "select a.*,b.f_GroupName,c.name as order_name from t_consumer as a, t_group as b,t_att_order as c where b.id=a.f_GroupID and c.id=a.order_id and a.id>1";
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("\\", "\\\\").Replace("'", "''");
                Int64 n = Util.ObjectToLong(keyword);
                sql += " and (a.f_ConsumerNo='" + keyword + "' or a.f_ConsumerName like '%" + keyword + "%'";
                if (n > 0) sql += " or a.f_CardNo=" + n;
                sql += " or b.f_GroupName like '%" + keyword + "%')";
            }
            // pageIndex starts at 1. For example, pageIndex 3 and pageSize 20 give "limit 40,20",
            // which returns rows 41 to 60 in id order.
            sql += " order by a.id limit " + ((pageIndex - 1) * pageSize) + "," + pageSize;
            return getRecords<Consumer>(sql, rs => {
                Consumer consumer = new Consumer();//取记录数据
                consumer.id = long.Parse(rs["id"].ToString());
                consumer.consumer_id = int.Parse(rs["f_ConsumerID"].ToString());
                consumer.consumer_no = rs["f_ConsumerNO"].ToString();
                consumer.consumer_name = rs["f_ConsumerName"].ToString();
                consumer.card_no = (Int64)double.Parse(rs["f_CardNO"].ToString());
                consumer.group_id = int.Parse(rs["f_GroupID"].ToString());
                consumer.group_name = rs["f_GroupName"].ToString();
                consumer.order_id = int.Parse(rs["order_id"].ToString());
                consumer.order_name = rs["order_name"].ToString();
                consumer.begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.face_pic = rs["f_FacePic"].ToString();
                consumer.periodNo = int.Parse(rs["periodNo"].ToString());
                consumer.blacklist = int.Parse(rs["blacklist"].ToString());
                return consumer;
            });
        }

        /// <summary>
        /// Returns every match without paging. Here the keyword does not search group names, and
        /// groupId 0 means all groups.
        /// </summary>
        public override List<Consumer> queryConsumers(string keyword, Int64 groupId=0)
        {
            string sql = "select a.*,b.f_GroupName,'' as order_name from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("\\", "\\\\").Replace("'", "''");
                Int64 n = Util.ObjectToLong(keyword);
                sql += " and (a.f_ConsumerNo='" + keyword + "' or a.f_ConsumerName like '%" + keyword + "%'";
                if (n > 0) sql += " or a.f_CardNo=" + n;
                sql += ")";
            }
            if (groupId > 0) sql += " and a.f_GroupID=" + groupId;
            sql += " order by a.id";
            return getRecords<Consumer>(sql, rs => {
                Consumer consumer = new Consumer();//取记录数据
                consumer.id = long.Parse(rs["id"].ToString());
                consumer.consumer_id = int.Parse(rs["f_ConsumerID"].ToString());
                consumer.consumer_no = rs["f_ConsumerNO"].ToString();
                consumer.consumer_name = rs["f_ConsumerName"].ToString();
                consumer.card_no = (Int64)double.Parse(rs["f_CardNO"].ToString());
                consumer.group_id = int.Parse(rs["f_GroupID"].ToString());
                consumer.group_name = rs["f_GroupName"].ToString();
                consumer.order_id = int.Parse(rs["order_id"].ToString());
                consumer.order_name = rs["order_name"].ToString();
                consumer.begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.face_pic = rs["f_FacePic"].ToString();
                consumer.periodNo = int.Parse(rs["periodNo"].ToString());
                consumer.blacklist = int.Parse(rs["blacklist"].ToString());
                return consumer;
            });
        }

        /// <summary>
        /// The filters are combined with AND, and a null or empty string or a 0 number skips its
        /// filter. The number must match exactly, while the name may match any substring.
        /// </summary>
        public override List<Consumer> queryConsumers(string no, string name, Int64 cardNo = 0, Int64 groupId = 0, bool selectOrder=false)
        {
            string sql;
            if (!selectOrder)
            {
                sql = "select a.*,b.f_GroupName,'' as order_name from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            }
            else {
                sql = "select a.*,b.f_GroupName,c.name as order_name from t_consumer as a, t_group as b,t_att_order as c where b.id=a.f_GroupID and c.id=a.order_id and a.id>1";
            }
            if (!string.IsNullOrEmpty(no)) sql += " and a.f_ConsumerNo='" + no.Replace("\\", "\\\\").Replace("'", "''") + "'";
            if (!string.IsNullOrEmpty(name)) sql += " and a.f_ConsumerName like '%" + name.Replace("\\", "\\\\").Replace("'", "''") + "%'";
            if (cardNo > 0) sql += " and a.f_CardNo=" + cardNo;
            if (groupId > 0) sql += " and a.f_GroupID=" + groupId;
            sql += " order by a.id";

            return getRecords<Consumer>(sql, rs => {
                Consumer consumer = new Consumer();//取记录数据
                consumer.id = long.Parse(rs["id"].ToString());
                consumer.consumer_id = int.Parse(rs["f_ConsumerID"].ToString());
                consumer.consumer_no = rs["f_ConsumerNO"].ToString();
                consumer.consumer_name = rs["f_ConsumerName"].ToString();
                consumer.card_no = (Int64)double.Parse(rs["f_CardNO"].ToString());
                consumer.group_id = int.Parse(rs["f_GroupID"].ToString());
                consumer.group_name = rs["f_GroupName"].ToString();
                consumer.order_id = int.Parse(rs["order_id"].ToString());
                consumer.order_name = rs["order_name"].ToString();
                consumer.begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.face_pic = rs["f_FacePic"].ToString();
                consumer.periodNo = int.Parse(rs["periodNo"].ToString());
                consumer.blacklist = int.Parse(rs["blacklist"].ToString());
                return consumer;
            });
        }

        /// <summary>
        /// The query selects no order name, so it is set to empty. blacklist is set to 1 directly,
        /// because the WHERE clause already limits the rows to blacklisted ones.
        /// </summary>
        public override List<Consumer> queryBlacklist() {
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1 and a.blacklist=1 order by a.id";
            return getRecords<Consumer>(sql, rs => {
                Consumer consumer = new Consumer();//取记录数据
                consumer.id = long.Parse(rs["id"].ToString());
                consumer.consumer_id = int.Parse(rs["f_ConsumerID"].ToString());
                consumer.consumer_no = rs["f_ConsumerNO"].ToString();
                consumer.consumer_name = rs["f_ConsumerName"].ToString();
                consumer.card_no = (Int64)double.Parse(rs["f_CardNO"].ToString());
                consumer.group_id = int.Parse(rs["f_GroupID"].ToString());
                consumer.group_name = rs["f_GroupName"].ToString();
                consumer.order_id = int.Parse(rs["order_id"].ToString());
                consumer.order_name = "";
                consumer.begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                consumer.face_pic = rs["f_FacePic"].ToString();
                consumer.periodNo = int.Parse(rs["periodNo"].ToString());
                consumer.blacklist = 1;
                return consumer;
            });
        }
    }
}
