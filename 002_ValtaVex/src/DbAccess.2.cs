/*
 * Stores and reads people, visitors and groups in an Access database through OleDb, using the
 * class's conn connection. Most writers first run count or select queries to reject a card number
 * or staff number held by another row. They then insert or update with positional parameters and
 * read back the new id through @@IDENTITY or a lookup by external id, reporting the outcome as a
 * small integer or bool code. Readers build SQL text from quoted keywords and pass a row-mapping
 * delegate to getRecord or getRecords, which yields Consumer or Visitor objects. A person links to
 * a group through t_group.id stored in f_GroupID, while imported rows also keep the external ids
 * in f_ConsumerID and f_GroupID.
 */
using System;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Linq;

namespace ValtaVex
{
    /// <summary>
    /// Access数据库操作类
    /// </summary>
    public partial class DbAccess : IDb
    {
        /// <summary>
        /// 根据Id获取消费者信息
        /// </summary>
        /// <param name="consumerId">消费者Id</param>
        /// <returns>消费者信息</returns>
        public override Consumer getConsumer(long consumerId)
        {
            // This is an inner join on t_group.id, so a person whose f_GroupID matches no group
            // row yields no record. f_CardNO is parsed as a double and cast to long, which matches
            // the Double parameter type the writers use for card numbers.
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id=" + consumerId;
            return getRecord<Consumer>(sql, delegate(OleDbDataReader rs)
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
            });
        }

        /// <summary>
        /// 根据OldId获取入库的ID
        /// </summary>
        /// <param name="consumerId">Mqtt Id</param>
        /// <returns>Gv Id</returns>
        public override long getImportConsumerID(long consumerId)
        {
            // Maps an external f_ConsumerID to the local id. It returns 0 when no row matches, and
            // when several rows share the external id it takes the first row the reader returns.
            using (OleDbCommand cmd = new OleDbCommand("select id from t_consumer where f_ConsumerID=" + consumerId, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    long id = 0;
                    if(rs.Read())
                    {
                        id = long.Parse(rs[0].ToString());
                    } else
                    {
                        id = 0;
                    }
                    rs.Close();
                    return id;
                }
            }
        }

        /// <summary>
        /// 根据卡号获取入库的ID
        /// </summary>
        /// <param name="cardNo">消费者卡号</param>
        /// <returns>Gv Id</returns>
        public override long getConsumerID(long cardNo)
        {
            // This is the same lookup as getImportConsumerID but keyed by card number. It returns
            // 0 when no row holds the card, so callers treat 0 as "not found".
            using (OleDbCommand cmd = new OleDbCommand("select id from t_consumer where f_CardNo=" + cardNo, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    long id = 0;
                    if (rs.Read())
                    {
                        id = long.Parse(rs[0].ToString());
                    }
                    else
                    {
                        id = 0;
                    }
                    rs.Close();
                    return id;
                }
            }
        }


        /// <summary>
        /// 存储门禁的人员导入记录
        /// </summary>
        /// <param name="consumer">门禁的人员数据</param>
        public override int importConsumer(ConsumerAdd consumer)
        {
            // Imports or refreshes one person keyed by external id. It returns the local id after
            // an insert, 0 after an update, -3 when nothing changed, -2 when another person
            // already holds the card, and -1 when the insert or update did not touch exactly one
            // row.
            OleDbCommand cmd = new OleDbCommand("select count(*) from t_consumer where f_ConsumerId=" + consumer.consumer_id, conn);
            try
            {
                int count = int.Parse(cmd.ExecuteScalar().ToString());

                // Translates the external group id into the local t_group.id, because
                // t_consumer.f_GroupID stores the local id that the joins in the query methods
                // use.
                cmd.CommandText = "select id from t_group where f_GroupID=" + consumer.group_id;
                OleDbDataReader rs = cmd.ExecuteReader();
                // groupIndex stays 0 when no t_group row carries the external group id, and that 0
                // is then written as the person's f_GroupID.
                int groupIndex = 0;
                if (rs.Read())
                {
                    groupIndex = int.Parse(rs[0].ToString());
                }
                // The reader is closed here so the same command object can be executed again on
                // the connection for the following scalar queries.
                rs.Close();

                if (count == 0)
                { //新增
                    // For a new person, any existing row with the same card number, imported or
                    // not, makes the import return -2 without inserting.
                    cmd.CommandText = "select count(*) from t_consumer where f_CardNO=" + consumer.card_no;
                    int count1 = int.Parse(cmd.ExecuteScalar().ToString());
                    if (count1 == 0)
                    {

                        // OleDb binds parameters by position, not by name, so the Add calls below
                        // must follow the placeholder order in the values list. FacePic is written
                        // as an empty string, and order_id, periodNo, blacklist and is_visitor are
                        // written as 0.
                        cmd.CommandText = "insert into t_consumer(f_ConsumerID,f_ConsumerName,f_ConsumerNo,f_CardNo,f_GroupID,f_BeginYMD,f_EndYMD,f_FacePic,f_AddIndex,order_id,periodNo,blacklist,is_visitor) values(@consumerid,@consumername,@consumerno,@cardno,@groupid,@beginymd,@endymd,'',@addindex,0,0,0,0)";
                        cmd.Parameters.Add("@consumerid", OleDbType.Integer).Value = consumer.consumer_id;
                        cmd.Parameters.Add("@consumername", OleDbType.VarChar, 150).Value = consumer.consumer_name;
                        cmd.Parameters.Add("@consumerno", OleDbType.VarChar, 60).Value = consumer.consumer_no;
                        cmd.Parameters.Add("@cardno", OleDbType.Double).Value = consumer.card_no;
                        cmd.Parameters.Add("@groupid", OleDbType.Integer).Value = groupIndex;
                        cmd.Parameters.Add("@beginymd", OleDbType.DBTimeStamp).Value = consumer.begin_date;
                        cmd.Parameters.Add("@endymd", OleDbType.DBTimeStamp).Value = consumer.end_date;
                        cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            // The new local id is read back by external id rather than @@IDENTITY.
                            // The earlier count of 0 means this external id now matches only the
                            // inserted row.
                            cmd.CommandText = "select id from t_consumer where f_ConsumerId=" + consumer.consumer_id;
                            return int.Parse(cmd.ExecuteScalar().ToString());
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return -2;
                    }
                }
                else
                {
                    //存在判断卡号是否存在
                    cmd.CommandText = "select count(*) from t_consumer where f_ConsumerId<>" + consumer.consumer_id + " and f_CardNO=" + consumer.card_no;
                    int count1 = int.Parse(cmd.ExecuteScalar().ToString());
                    // For an existing person, the card conflict check excludes rows with the same
                    // external id, so keeping one's own card is allowed.
                    if (count1 == 0)
                    { //修改
                        // Reads the stored values to detect a change. Dates are reformatted as
                        // yyyy-MM-dd, so an incoming begin_date or end_date in any other text form
                        // compares unequal and causes an update.
                        cmd.CommandText = "select * from t_consumer where f_ConsumerId=" + consumer.consumer_id;
                        rs = cmd.ExecuteReader();
                        rs.Read();
                        string consumer_name = rs["f_ConsumerName"].ToString();
                        string consumer_no = rs["f_ConsumerNo"].ToString();
                        long card_no = long.Parse(rs["f_CardNo"].ToString());
                        int group_id = int.Parse(rs["f_GroupID"].ToString());
                        string begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                        string end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                        rs.Close();

                        // The group is compared through groupIndex, the mapped local id, because
                        // that is what f_GroupID holds. When all six values match, -3 is returned
                        // and no write happens.
                        if (consumer.consumer_name == consumer_name && consumer.consumer_no == consumer_no && consumer.card_no == card_no &&
                            groupIndex == group_id && consumer.begin_date == begin_date && consumer.end_date == end_date)
                        {
                            //无修改直接退出              
                            return -3;
                        }

                        // This update is keyed by external id and resets f_AddIndex to 0 on every
                        // change, as the insert does. The positional order of the parameters again
                        // follows the SET list.
                        cmd.CommandText = "update t_consumer set f_ConsumerName=@consumername,f_ConsumerNo=@consumerno,f_CardNo=@cardno,f_GroupID=@groupid,f_BeginYMD=@beginymd,f_EndYMD=@endymd,f_AddIndex=@addindex where f_ConsumerID = " + consumer.consumer_id;
                        // Parameters from the insert branch are never present here because each
                        // branch runs alone; the sizes are the insert's (150/60).
                        cmd.Parameters.Add("@consumername", OleDbType.VarChar, 150).Value = consumer.consumer_name;
                        cmd.Parameters.Add("@consumerno", OleDbType.VarChar, 60).Value = consumer.consumer_no;
                        cmd.Parameters.Add("@cardno", OleDbType.Double).Value = consumer.card_no;
                        cmd.Parameters.Add("@groupid", OleDbType.Integer).Value = groupIndex;
                        cmd.Parameters.Add("@beginymd", OleDbType.DBTimeStamp).Value = consumer.begin_date;
                        cmd.Parameters.Add("@endymd", OleDbType.DBTimeStamp).Value = consumer.end_date;
                        cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            return 0;
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return -2;
                    }
                }
            }
            finally
            {
                // The command is disposed on every exit, including the early returns and any
                // exception thrown by the parse or execute calls.
                if (cmd != null) cmd.Dispose();
            }
        }

        /// <summary>
        /// 新增访客
        /// </summary>
        /// <param name="consumer">访客</param>
        /// <returns>访客Id</returns>
        public override int addVisitor(Visitor consumer)
        {
            // Visitors live in t_consumer with is_visitor 1, external id 0, group 0 and a
            // single-space staff number. The method returns the new local id, -2 when a row with
            // id above 1 already holds the card, or -1 when the insert did not add one row.
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_consumer where id>1 and f_CardNO=" + consumer.card_no ?? "", conn))
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    // The parameters must be added in the placeholder order consumername, cardno,
                    // mobile, beginymd, endymd, addindex, because OleDb ignores the names.
                    cmd.CommandText = "insert into t_consumer(f_ConsumerID,f_ConsumerName,f_ConsumerNo,f_CardNo,mobile,f_GroupID,f_BeginYMD,f_EndYMD,f_FacePic,f_AddIndex,order_id,arrange_id,periodNo,blacklist,is_visitor) values(0,@consumername,' ',@cardno,@mobile,0,@beginymd,@endymd,'',@addindex,0,0,0,0,1)";
                    cmd.Parameters.Add("@consumername", OleDbType.VarChar, 150).Value = consumer.consumer_name;
                    cmd.Parameters.Add("@cardno", OleDbType.Double).Value = consumer.card_no;
                    cmd.Parameters.Add("@mobile", OleDbType.VarChar, 20).Value = consumer.mobile;
                    cmd.Parameters.Add("@beginymd", OleDbType.DBTimeStamp).Value = consumer.begin_date;
                    cmd.Parameters.Add("@endymd", OleDbType.DBTimeStamp).Value = consumer.end_date;
                    cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                    if (1 == cmd.ExecuteNonQuery())
                    {
                        // @@IDENTITY on this connection is the id of the row just inserted.
                        cmd.CommandText = "select @@IDENTITY";
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                    return -1;
                }
                return -2;
            }
        }

        /// <summary>
        /// Adds a locally created person. A non-empty groupName is resolved to a local t_group.id
        /// that overwrites consumer.group_id, and an empty one leaves group_id as passed so it is
        /// stored directly as the local group id. The return values follow addVisitor: the new id,
        /// -2 on a duplicate, -1 on a failed insert.
        /// </summary>
        public override int addConsumer(ConsumerAdd consumer, string groupName = "")
        {
            if (groupName != "")
            { //若指定组名则创建或查找组资料
                using (OleDbCommand cmd = new OleDbCommand("select * from t_group where f_GroupName='" + groupName.Replace("'", "''") + "'", conn))
                {
                    using (OleDbDataReader rs = cmd.ExecuteReader())
                    {
                        if (rs.Read())
                        {
                            consumer.group_id = int.Parse(rs["id"].ToString());
                        }
                        else
                        {  //新增门禁组
                            // The reader is closed before the command is reused for the insert.
                            // The surrounding using then disposes an already closed reader.
                            rs.Close();
                            // A group created here gets f_GroupID 0 and f_GroupNO 0, so
                            // getImportedRecordCount, which counts only f_GroupID greater than 0,
                            // does not treat it as imported.
                            cmd.CommandText = "insert into t_group(f_GroupID,f_GroupNO,f_GroupName,f_AddIndex) values(0,0,'" + groupName.Replace("'", "''") + "',0)";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "select @@IDENTITY";
                            consumer.group_id = int.Parse(cmd.ExecuteScalar().ToString());
                        }
                    }
                }
            }

            //禁止多个人员使用相同卡号或工号
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_consumer where id>1 and (f_CardNO=" + consumer.card_no + " or f_ConsumerNo='" + (consumer.consumer_no ?? "").Replace("'", "''") + "')", conn))
            {
                // Returns -2 when any person with id above 1 shares either the card or the staff
                // number. A null consumer_no is compared as an empty string, so it collides with
                // any stored empty f_ConsumerNo.
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {  //新增

                    cmd.CommandText = "insert into t_consumer(f_ConsumerID,f_ConsumerName,f_ConsumerNo,f_CardNo,f_GroupID,f_BeginYMD,f_EndYMD,f_FacePic,f_AddIndex,order_id,arrange_id,periodNo,blacklist,is_visitor) values(@consumerid,@consumername,@consumerno,@cardno,@groupid,@beginymd,@endymd,'',@addindex,0,0,@periodNo,0,0)";
                    // External id 0 marks the person as locally added. getImportedRecordCount and
                    // queryImportedConsumers filter such rows out with f_ConsumerID greater than
                    // 0.
                    cmd.Parameters.Add("@consumerid", OleDbType.Integer).Value = 0;
                    cmd.Parameters.Add("@consumername", OleDbType.VarChar, 150).Value = consumer.consumer_name;
                    cmd.Parameters.Add("@consumerno", OleDbType.VarChar, 60).Value = consumer.consumer_no;
                    cmd.Parameters.Add("@cardno", OleDbType.Double).Value = consumer.card_no;
                    cmd.Parameters.Add("@groupid", OleDbType.Integer).Value = consumer.group_id;
                    cmd.Parameters.Add("@beginymd", OleDbType.DBTimeStamp).Value = consumer.begin_date;
                    cmd.Parameters.Add("@endymd", OleDbType.DBTimeStamp).Value = consumer.end_date;
                    cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                    cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = consumer.periodNo;

                    if (1 == cmd.ExecuteNonQuery())
                    {
                        cmd.CommandText = "select @@IDENTITY";
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return -2;
                }
            }
        }

        /// <summary>
        /// Returns true when the stored row already matches or exactly one row was updated. It
        /// returns false when id is 0 or less, when another person holds the card, or when the
        /// update count is not 1. The count query text is built first but runs only after the id
        /// check.
        /// </summary>
        public override bool updateConsumer(ConsumerAdd consumer)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_consumer where  id>1 and id<>" + consumer.id + " and f_CardNO=" + consumer.card_no, conn))
            {
                if (consumer.id > 0)
                {
                    if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                    {
                        // Reads the current row by local id to skip unchanged writes. Unlike
                        // importConsumer, periodNo takes part in the comparison and the group is
                        // compared as passed, without mapping.
                        cmd.CommandText = "select * from t_consumer where id=" + consumer.id;
                        OleDbDataReader rs = cmd.ExecuteReader();
                        rs.Read();
                        string consumer_name = rs["f_ConsumerName"].ToString();
                        string consumer_no = rs["f_ConsumerNo"].ToString();
                        long card_no = long.Parse(rs["f_CardNo"].ToString());
                        int group_id = int.Parse(rs["f_GroupID"].ToString());
                        string begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                        string end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                        int periodNo = int.Parse(rs["periodNo"].ToString());
                        rs.Close();

                        if ((consumer.consumer_name == consumer_name && consumer.consumer_no == consumer_no && consumer.card_no == card_no &&
                            consumer.group_id == group_id && consumer.begin_date == begin_date && consumer.end_date == end_date) &&
                            consumer.periodNo == periodNo)
                        {
                            //无修改直接退出
                            return true;
                        }

                        // The update is keyed by local id, and the parameters are added in the
                        // order of the SET list because binding is positional.
                        cmd.CommandText = "update t_consumer set f_ConsumerName=@consumername,f_ConsumerNo=@consumerno,f_CardNo=@cardno,f_GroupID=@groupid,f_BeginYMD=@beginymd,f_EndYMD=@endymd,f_AddIndex=@addindex,periodNo=@periodNo where id = " + consumer.id;
                        cmd.Parameters.Add("@consumername", OleDbType.VarChar, 50).Value = consumer.consumer_name;
                        cmd.Parameters.Add("@consumerno", OleDbType.VarChar, 20).Value = consumer.consumer_no;
                        cmd.Parameters.Add("@cardno", OleDbType.Double).Value = consumer.card_no;
                        cmd.Parameters.Add("@groupid", OleDbType.Integer).Value = consumer.group_id;
                        cmd.Parameters.Add("@beginymd", OleDbType.DBTimeStamp).Value = consumer.begin_date;
                        cmd.Parameters.Add("@endymd", OleDbType.DBTimeStamp).Value = consumer.end_date;
                        cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                        cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = consumer.periodNo;
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public override void updateConsumer(long consumerId, string facePic)
        {
            using (OleDbCommand cmd = new OleDbCommand("update t_consumer set f_FacePic=@facePic where id=@consumerId", conn))
            {
                cmd.Parameters.Add("@facePic", OleDbType.VarChar, 50).Value = facePic;
                cmd.Parameters.Add("@consumerId", OleDbType.Integer).Value = consumerId;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets or clears the blacklist flag, then rewrites the device keys that carry the flag, so
        /// devices receive the new state.
        /// </summary>
        public override void updateConsumer(ConsumerAdd consumer, bool blacklist)
        {
            exec("update t_consumer set blacklist=" + (blacklist ? 1 : 0) + " where id=" + consumer.id);
            //更新所有相关通讯密钥
            var serials = queryDevicesSerial();
            serials.ForEach(delegate (string serial)
            {
                if (isExistsDeviceKey(serial, consumer.id, Constants.key_type, true))
                {
                    deleteDeviceKey(serial, consumer.id, Constants.key_type, false);
                    deleteDeviceKey(serial, consumer.card_no, KeyType.CardNo, false);
                    // Keys expire at the end of the person's last day: end_date in yyyy-MM-dd form
                    // plus 23:59:59. An end_date that is not a parseable date throws here.
                    DateTime endTime = DateTime.Parse(consumer.end_date + " 23:59:59");
                    addDeviceKey(serial, consumer.id, consumer.id, Constants.key_type, endTime, consumer.periodNo, blacklist);
                    addDeviceKey(serial, consumer.id, consumer.card_no, KeyType.CardNo, endTime, consumer.periodNo, blacklist);
                }
            });
        }

        public override void updateFaceRegisterStatus(string serial, long faceId, bool success)
        {
            // Success is stored as 0 and failure as 1. strcomp with mode 0 compares the serial in
            // binary, so the match is case-sensitive. keyId is faceId as eight uppercase hex
            // digits, for example 255 becomes 000000FF. A null serial is matched as an empty
            // string.
            exec("update mqtt_device_key set faceRegStatus=" + (success ? 0 : 1) + " where strcomp(serial,'" + (serial ?? "").Replace("'", "''") + "',0)=0 and keyId='" + faceId.ToString("X8") + "' and keyType=" + (int)Constants.key_type);
        }

        /// <summary>
        /// 删除门禁的人员资料
        /// </summary>
        /// <param name="consumerId">门禁的人员Id</param>
        public override void deleteConsumer(long consumerId)
        {
            // Removes only the t_consumer row by local id. Device keys are not touched here.
            exec("delete from t_consumer where id=" + consumerId);
        }


        /// <summary>
        /// 查询已导入的人员及组记录数
        /// </summary>
        /// <returns>返回已导入的人员及组记录数</returns>
        public override int getImportedRecordCount()
        {
            // Counts rows carrying a positive external id in both tables, which are the rows
            // written by the import methods. Locally added people and groups use 0 and are
            // excluded.
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_consumer where id>1 and f_ConsumerID>0", conn))
            {
                int rc = int.Parse(cmd.ExecuteScalar().ToString());

                cmd.CommandText = "select count(*) from t_group where id>1 and f_GroupID>0";
                rc = rc + int.Parse(cmd.ExecuteScalar().ToString());

                return rc;
            }
        }

        /// <summary>
        /// 查询已导入的人员记录
        /// </summary>
        /// <param name="consumerId">人员Id</param>
        /// <param name="count">记录行数</param>
        /// <returns>返回已导入的人员列表</returns>
        public override List<Consumer> queryImportedConsumers(long consumerId, int count)
        {
            // Batches imported people by id. The caller passes the last id from the previous
            // batch: consumerId 0 with count 100 returns the first 100 imported rows in ascending
            // id, and the next call passes the last of those ids.
            string sql = "select top " + count + " * from t_consumer where id>1 and id>" + consumerId + " and f_ConsumerID>0 order by id";
            return getRecords<Consumer>(sql, delegate (OleDbDataReader rs)
            {
                return new Consumer
                {
                    id = long.Parse(rs["id"].ToString()),
                    consumer_id = int.Parse(rs["f_ConsumerID"].ToString()),
                    consumer_no = rs["f_ConsumerNO"].ToString(),
                    consumer_name = rs["f_ConsumerName"].ToString(),
                    card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                    group_id = int.Parse(rs["f_GroupID"].ToString())
                };
            });
        }

        /// <summary>
        /// 查询消费者数量
        /// </summary>
        /// <param name="keyword">查询关键字(可以为空,如果是数字则匹配卡号)</param>
        /// <returns>消费者数量</returns>
        public override int queryConsumersCount(string keyword, bool selectOrder = false)
        {
            string sql;

            if (!selectOrder)
            {
                // Both query forms count only people whose f_GroupID matches a group. The
                // selectOrder form wraps the join under alias a so the same keyword filter text
                // works against it.
                sql = "select count(*) from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            } else
            {
                sql = "select count(*) from (select b.*,c.f_GroupName from t_consumer as b, t_group as c where c.id=b.f_GroupID) as a left join t_att_order as d on d.id=a.order_id where a.id>1";
            }

            if (!string.IsNullOrEmpty(keyword))
            {
                // Single quotes are doubled so the keyword can sit inside SQL string literals.
                keyword = keyword.Replace("'", "''");
                long keywordValue = Util.ObjectToLong(keyword);
                sql += " and (a.f_ConsumerNo='" + keyword + "' or a.f_ConsumerName like '%" + keyword + "%'";
                // A keyword that Util.ObjectToLong turns into a positive number also matches the
                // card. For example, 1024 matches staff number 1024, names containing 1024, card
                // 1024 and group names containing 1024.
                if (keywordValue > 0) sql += " or a.f_CardNo=" + keywordValue;
                // This filter must stay the same as the one in the paged queryConsumers, whose
                // page arithmetic relies on this count.
                sql += " or f_GroupName like '%" + keyword + "%')";
            }
            return getColumn<int>(sql);
        }

        /// <summary>
        /// 查询消费者
        /// </summary>
        /// <param name="keyword">查询关键字(可以为空,如果是数字则匹配卡号)</param>
        /// <param name="pageIndex">查询页的索引</param>
        /// <param name="pageSize">每页记录数</param>
        /// <returns>消费者列表</returns>
        public override List<Consumer> queryConsumers(string keyword, int pageIndex, int pageSize, bool selectOrder = false)
        {
            // Rows left from this page on; the last page keeps only these.
            int rest = queryConsumersCount(keyword, selectOrder) - (pageIndex - 1) * pageSize;
            // A page past the end returns an empty list without running the page query. With 45
            // matches and a page size of 20, page 4 gives rest -15.
            if (rest <= 0) return new List<Consumer>();
            string sql;
            if (!selectOrder)
            {
                // pageIndex starts at 1, so the inner query takes every row up to the end of the
                // requested page: pageIndex times pageSize rows.
                sql = "select top " + (pageIndex * pageSize) + " a.*,b.f_GroupName,'' as order_name from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            }
            else
            {
                sql = "select top " + (pageIndex * pageSize) + " a.*,d.name as order_name from (select b.*,c.f_GroupName from t_consumer as b, t_group as c where c.id=b.f_GroupID) as a left join t_att_order as d on d.id=a.order_id where a.id>1";
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("'", "''");
                long keywordValue = Util.ObjectToLong(keyword);
                sql += " and (a.f_ConsumerNo='" + keyword + "' or a.f_ConsumerName like '%" + keyword + "%'";
                if (keywordValue > 0) sql += " or a.f_CardNo=" + keywordValue;
                sql += " or f_GroupName like '%" + keyword + "%')";
            }
            sql += " order by a.id";
            // Keyset-free paging over Jet: the inner query takes the first pageIndex*pageSize rows
            // in id order, the middle keeps the last pageSize of those by id desc, the outer
            // restores ascending order. Example: pageIndex 3, pageSize 20 takes top 60, keeps ids
            // 41st–60th. On the last page the middle step keeps only the rows that remain, so no
            // row of the previous page repeats.
            sql = "select * from (select top " + Math.Min(pageSize, rest) + " * from (" + sql + ") order by id desc) order by id";
            // Each row maps to a Consumer. order_name is an empty string when selectOrder is
            // false, and is d.name, possibly null, otherwise.
            return getRecords<Consumer>(sql, delegate (OleDbDataReader rs)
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
                    order_id = int.Parse(rs["order_id"].ToString()),
                    order_name = rs["order_name"].ToString(),
                    begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd"),
                    end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd"),
                    face_pic = rs["f_FacePic"].ToString(),
                    periodNo = int.Parse(rs["periodNo"].ToString()),
                    blacklist = int.Parse(rs["blacklist"].ToString())
                };
            });
        }

        /// <summary>
        /// 查询消费者
        /// </summary>
        /// <param name="keyword">查询关键字(可以为空,如果是数字则匹配卡号)</param>
        /// <returns>消费者列表</returns>
        public override List<Consumer> queryConsumers(string keyword, long groupId = 0)
        {
            // This unpaged search matches the staff number, name and card only, without the group
            // name clause of the paged form. groupId filters by the local group id and is ignored
            // when 0 or less.
            string sql = "select a.*,b.f_GroupName,'' as order_name from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("'", "''");
                long keywordValue = Util.ObjectToLong(keyword);
                sql += " and (a.f_ConsumerNo='" + keyword + "' or a.f_ConsumerName like '%" + keyword + "%'";
                if (keywordValue > 0) sql += " or a.f_CardNo=" + keywordValue;
                sql += ")";

            }
            if (groupId > 0) sql += " and a.f_GroupID=" + groupId;
            sql += " order by a.id";
            return getRecords<Consumer>(sql, delegate (OleDbDataReader rs)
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
                    order_id = int.Parse(rs["order_id"].ToString()),
                    order_name = rs["order_name"].ToString(),
                    begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd"),
                    end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd"),
                    face_pic = rs["f_FacePic"].ToString(),
                    periodNo = int.Parse(rs["periodNo"].ToString()),
                    blacklist = int.Parse(rs["blacklist"].ToString())
                };
            });
        }

        /// <summary>
        /// 查询消费者
        /// </summary>
        /// <param name="no">工号</param>
        /// <param name="name">姓名</param>
        /// <param name="cardNo">卡号</param>
        /// <returns>消费者列表</returns>
        public override List<Consumer> queryConsumers(string no, string name, long cardNo = 0, long groupId = 0, bool selectOrder = false)
        {
            string sql;
            if (!selectOrder)
            {
                sql = "select a.*,b.f_GroupName,'' as order_name from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1";
            } else
            {
                sql = "select a.*,d.name as order_name from (select b.*,c.f_GroupName from t_consumer as b, t_group as c where c.id=b.f_GroupID) as a left join t_att_order as d on d.id=a.order_id where a.id>1";
            }
            // Each filter is skipped when empty or 0, and the ones given are combined with AND.
            // For example, name and groupId together return only people in that group whose name
            // contains the text.
            if (!string.IsNullOrEmpty(no)) sql += " and a.f_ConsumerNo='" + no.Replace("'", "''") + "'";
            if (!string.IsNullOrEmpty(name)) sql += " and a.f_ConsumerName like '%" + name.Replace("'", "''") + "%'";
            if (cardNo > 0) sql += " and a.f_CardNo=" + cardNo;
            if (groupId > 0) sql += " and a.f_GroupID=" + groupId;
            sql += " order by a.id";
            return getRecords<Consumer>(sql, delegate (OleDbDataReader rs)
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
                    order_id = int.Parse(rs["order_id"].ToString()),
                    order_name = rs["order_name"].ToString(),
                    begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd"),
                    end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd"),
                    face_pic = rs["f_FacePic"].ToString(),
                    periodNo = int.Parse(rs["periodNo"].ToString()),
                    blacklist = int.Parse(rs["blacklist"].ToString())
                };
            });
        }

        /// <summary>
        /// 查询黑名单
        /// </summary>
        /// <returns>消费者列表</returns>
        public override List<Consumer> queryBlacklist()
        {
            // Lists flagged people joined to their groups. order_name is fixed to an empty string
            // and blacklist to 1, since every row matched blacklist=1.
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id>1 and a.blacklist=1 order by a.id";
            return getRecords<Consumer>(sql, delegate (OleDbDataReader rs)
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
                    order_id = int.Parse(rs["order_id"].ToString()),
                    order_name = "",
                    begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd"),
                    end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd"),
                    face_pic = rs["f_FacePic"].ToString(),
                    periodNo = int.Parse(rs["periodNo"].ToString()),
                    blacklist = 1
                };
            });
        }

        public override List<Visitor> queryVisitors(string keyword)
        {
            // Lists visitor rows only. A keyword matches a name substring, or the card when it
            // converts to a positive number, and fields that visitors do not use are filled with
            // fixed empty or zero values.
            string sql = "select * from t_consumer where id>1 and is_visitor=1";
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("'", "''");
                long keywordValue = Util.ObjectToLong(keyword);
                sql += " and (f_ConsumerName like '%" + keyword + "%'";
                if (keywordValue > 0) sql += " or f_CardNo=" + keywordValue;
                sql += ")";
            }
            sql += " order by id";
            return getRecords<Visitor>(sql, delegate (OleDbDataReader rs)
            {
                return new Visitor
                {
                    id = long.Parse(rs["id"].ToString()),
                    consumer_id = 0,
                    consumer_no = "",
                    consumer_name = rs["f_ConsumerName"].ToString(),
                    mobile = rs["mobile"].ToString(),
                    card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                    group_id = 0,
                    group_name = "",
                    order_id = 0,
                    order_name = "",
                    begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd"),
                    end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd"),
                    face_pic = rs["f_FacePic"].ToString(),
                    periodNo = int.Parse(rs["periodNo"].ToString()),
                    blacklist = 0,
                    is_visitor = true
                };
            });
        }

        /// <summary>
        /// 导入门禁的组
        /// </summary>
        /// <param name="group">门禁的组信息</param>
        public override int importGroup(GroupAdd group)
        {
            // Imports or refreshes a group keyed by external id. It returns the local id after an
            // insert, -1 when an update changed no row, and 0 when the group was unchanged,
            // updated, or the insert did not add one row.
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_group where f_GroupId=" + group.group_id, conn))
            {
                int count = int.Parse(cmd.ExecuteScalar().ToString());
                if (count == 0)
                { //新增
                    cmd.CommandText = "insert into t_group(f_GroupId,f_GroupName,f_GroupNo,f_AddIndex) values(@groupid,@groupname,@groupno,@addindex)";
                    cmd.Parameters.Add("@groupid", OleDbType.Integer).Value = group.group_id;
                    cmd.Parameters.Add("@groupname", OleDbType.VarChar, 50).Value = group.group_name;
                    cmd.Parameters.Add("@groupno", OleDbType.VarChar, 20).Value = group.group_no;
                    cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                    if (1 == cmd.ExecuteNonQuery())
                    {
                        cmd.CommandText = "select id from t_group where f_GroupId=" + group.group_id;
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                }
                else
                { //修改
                    cmd.CommandText = "select * from t_group where f_GroupId=" + group.group_id;
                    using(OleDbDataReader rs= cmd.ExecuteReader())
                    {
                        rs.Read();
                        string group_name = rs["f_GroupName"].ToString();
                        string group_no = rs["f_GroupNo"].ToString();
                        rs.Close();
                        // Only the name and number are compared, and the update runs only when one
                        // of them differs.
                        if (group.group_name != group_name || group.group_no != group_no)
                        {
                            cmd.CommandText = "update t_group set f_GroupName=@groupname,f_GroupNo=@groupno,f_AddIndex=@addindex where f_GroupId = " + group.group_id;
                            cmd.Parameters.Add("@groupname", OleDbType.VarChar, 50).Value = group.group_name;
                            cmd.Parameters.Add("@groupno", OleDbType.VarChar, 20).Value = group.group_no;
                            cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                            if (cmd.ExecuteNonQuery() == 0)
                            {
                                return -1;
                            }
                        }
                    }
                }
            }
            return 0;
        }

    }
}
