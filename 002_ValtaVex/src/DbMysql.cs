/*
 * Stores and reads MQTT device, key grant, consumer and record data in MySQL through one shared
 * MySqlConnection. Every method runs on that connection, so Open must succeed before any query or
 * command. Device rows live in two linked tables: mqtt_device.sourceid points at t_device.id.
 * Grant lists, messages and records are all keyed by serial. Most statements build SQL text with
 * values passed through escapeSqlValue, while inserts and some updates bind typed parameters; row
 * mapping and scalar reads go through the class's getRecords, getRecord, getColumn and exec
 * helpers.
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
        /// The one connection all methods use; it is null until Open runs and set back to null by
        /// Close, so queries need a prior successful Open.
        /// </summary>
        MySqlConnection conn;
        /// <summary>
        /// Connection string kept from the constructor; Open builds a fresh MySqlConnection from it
        /// each time it has to connect.
        /// </summary>
        string connectionStrings;

        public DbMysql(string connectionStrings)
        {
            this.connectionStrings = connectionStrings;
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string escapeSqlValue(string value)
        {
            // A null value becomes an empty string, so a null serial or name turns into a
            // comparison with '' rather than an error; other text has its special characters
            // escaped by MySqlHelper.EscapeString before being placed between single quotes in SQL
            // text.
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// 是否打开
        /// </summary>
        /// <returns></returns>
        public override bool IsOpen()
        {
            // True only when Open has created a connection and it is currently open; a connection
            // that failed to open or was closed reads as false.
            return conn != null && conn.State == ConnectionState.Open;
        }
        /// <summary>
        /// 打开
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            // An already open connection is reused and reported as success without reconnecting.
            if (conn != null && conn.State == ConnectionState.Open) return true;
            // Any other state, including an object left unopened by an earlier failed attempt, is
            // replaced with a new MySqlConnection.
            conn = new MySqlConnection(connectionStrings);
            // Failure is logged with the message and the DataSource host and reported as false;
            // conn then holds the unopened object, so IsOpen stays false until a later Open
            // succeeds.
            try { conn.Open(); return true; }
            catch (Exception ex) { Util.SaveLog("db:" + ex.Message + "," + conn.DataSource); return false; }
        }
        /// <summary>
        /// 关闭
        /// </summary>
        public override void Close()
        {
            // Only a connection that is not already closed is closed and dropped; one already in
            // the Closed state stays referenced, and the next Open replaces it.
            if (conn != null && conn.State != ConnectionState.Closed)
            {
                conn.Close();
                conn = null;
            }
        }

        /// <summary>
        /// 获取连接对象
        /// </summary>
        /// <returns></returns>
        public override IDbConnection getConnection() { return conn; }

        /// <summary>
        /// 执行更新
        /// </summary>
        public override void update()
        {
            MySqlCommand cmd;
            float version = 0;
            cmd = new MySqlCommand("select `version` from t_version", conn);
            version = float.Parse(cmd.ExecuteScalar().ToString(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 表格是否存在
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public override bool isTableExists(string tableName)
        {
            // Searches information_schema.TABLES by name alone, with no schema filter, so a table
            // of that name in any schema visible to the account counts; a null row means no match
            // and gives false.
            DataRow row = getRow("SELECT table_name FROM information_schema.TABLES WHERE table_name ='" + escapeSqlValue(tableName) + "'");
            return row != null;
        }

        /// <summary>
        /// 清除设备权限
        /// </summary>
        /// <param name="serial"></param>
        public override void clearDeviceMembers(string serial)
        {
            // BINARY makes the serial comparison byte-wise, so only rows whose serial matches
            // exactly, letter case included, are deleted; every serial filter in this class works
            // this way except the case-insensitive branch of isExistsDevice.
            exec("delete from mqtt_device_key_up where serial=BINARY'" + escapeSqlValue(serial) + "'");
        }

        /// <summary>
        /// 添加设备权限
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="member"></param>
        public override void addDeviceMember(string serial, UserMemberAdd member)
        {
            // Adds one grant row for the device; nothing here checks for an existing row with the
            // same serial and keyId, so repeated calls add more rows unless the table itself
            // prevents them.
            using (MySqlCommand cmd = new MySqlCommand("insert into mqtt_device_key_up(serial,keyId,keyType,keyDate,floorNo,periodNo) values(@serial,@keyId,@keyType,@keyDate,@floorNo,@periodNo)", conn))
            {
                cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                // The member id is stored as eight upper-case hex digits, e.g. id 255 becomes
                // 000000FF and 6699 becomes 00001A2B.
                cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 20).Value = member.id.ToString("X8");
                cmd.Parameters.Add("@keyType", MySqlDbType.Int32).Value = member.type;
                // expires is bound as text to keyDate; type, floorNo and periodNo go in as
                // integers.
                cmd.Parameters.Add("@keyDate", MySqlDbType.VarChar, 20).Value = member.expires;
                cmd.Parameters.Add("@floorNo", MySqlDbType.Int32).Value = member.floorNo;
                cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = member.periodNo;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 清除设备验证权限
        /// </summary>
        /// <param name="serial"></param>
        public override void clearDeviceCheckMembers(string serial)
        {
            // Same as clearDeviceMembers but for the verification list in mqtt_device_key_check.
            exec("delete from mqtt_device_key_check where serial=BINARY'" + escapeSqlValue(serial) + "'");
        }

        /// <summary>
        /// 添加设备验证权限
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="member"></param>
        public override void addDeviceCheckMember(string serial, UserMemberAdd member)
        {
            // Shares its column list, parameter types and keyId hex format with addDeviceMember;
            // only the target table differs.
            using (MySqlCommand cmd = new MySqlCommand("insert into mqtt_device_key_check(serial,keyId,keyType,keyDate,floorNo,periodNo) values(@serial,@keyId,@keyType,@keyDate,@floorNo,@periodNo)", conn))
            {
                cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 20).Value = member.id.ToString("X8");
                cmd.Parameters.Add("@keyType", MySqlDbType.Int32).Value = member.type;
                cmd.Parameters.Add("@keyDate", MySqlDbType.VarChar, 20).Value = member.expires;
                cmd.Parameters.Add("@floorNo", MySqlDbType.Int32).Value = member.floorNo;
                cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = member.periodNo;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 获取已授权用户
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public override List<mqtt_record> getDeviceMembers(string serial, string keyword)
        {
            // Implicit inner join: consumer a to its group b, grant c to key d by keyId, and d
            // back to the consumer. Both c and d must carry Constants.key_type, and a.id>1 drops
            // the placeholder consumer with id 1 that deleteAllConsumers reinserts.
            string sql = "select a.*,b.f_GroupName,c.serial,c.keyId,c.keyType,c.keyDate ";
            sql += "from t_consumer as a,t_group as b,mqtt_device_key_up as c,t_key as d ";
            sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType=" + (int)Constants.key_type + " and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
            if (!string.IsNullOrEmpty(keyword))
            {
                // The keyword is escaped once and reused in each OR branch below; the branches sit
                // in one parenthesis so they combine with the earlier AND conditions as a single
                // alternative.
                keyword = escapeSqlValue(keyword);
                sql += " and (a.f_ConsumerNo='" + keyword + "'";
                sql += " or a.f_ConsumerName like '%" + keyword + "%'";
                // A keyword that converts to a positive number also matches card numbers, e.g.
                // keyword 1024 adds or a.f_CardNo=1024; a result of zero or less leaves the card
                // branch out.
                long no = Util.ObjectToLong(keyword);
                if (no > 0) sql += " or a.f_CardNo=" + no;
                sql += " or b.f_GroupName like '%" + keyword + "%')";
            }
            // An empty serial returns grants for all devices.
            if (!string.IsNullOrEmpty(serial)) sql += " and c.serial=BINARY'" + escapeSqlValue(serial) + "'";
            // Results are capped at Constants.show_record_count rows; there is no ORDER BY, so
            // which rows fall inside the cap is up to the server.
            sql += " limit " + Constants.show_record_count;
            return this.getRecords<mqtt_record>(sql, delegate (MySqlDataReader rs)
            {
                // The card number goes through double, so a value stored as 12345.0 still yields
                // 12345; int.Parse throws FormatException on an empty or non-numeric id, group or
                // key type column.
                return new mqtt_record
                {
                    id = int.Parse(rs["id"].ToString()),
                    consumer_id = int.Parse(rs["f_ConsumerID"].ToString()),
                    consumer_no = rs["f_ConsumerNO"].ToString(),
                    consumer_name = rs["f_ConsumerName"].ToString(),
                    card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                    group_id = int.Parse(rs["f_GroupID"].ToString()),
                    group_name = rs["f_GroupName"].ToString(),
                    serial = rs["serial"].ToString(),
                    keyId = rs["keyId"].ToString(),
                    keyType = int.Parse(rs["keyType"].ToString()),
                    face_pic = rs["keyDate"].ToString()
                };
            });
        }
        /// <summary>
        /// 获取已授权用户
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="no"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public override List<mqtt_record> getDeviceMembers(string serial, string no, string name, long cardNo = 0, long departId = 0)
        {
            // Same join and placeholder exclusion as the keyword overload, but each filter is its
            // own AND condition, so all supplied filters must match together.
            string sql = "select a.*,b.f_GroupName,c.serial,c.keyId,c.keyType,c.keyDate ";
            sql += "from t_consumer as a,t_group as b,mqtt_device_key_up as c,t_key as d ";
            sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType=" + (int)Constants.key_type + " and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
            // A departId or cardNo of zero or less, and a null or empty string, mean no filter for
            // that field.
            if (departId > 0) sql += " and a.f_GroupID=" + departId;
            // The consumer number must match exactly, while the name is a substring match through
            // LIKE.
            if (!string.IsNullOrEmpty(no)) sql += " and a.f_ConsumerNo='" + escapeSqlValue(no) + "'";
            if (!string.IsNullOrEmpty(name)) sql += " and a.f_ConsumerName like '%" + escapeSqlValue(name) + "%'";
            if (!string.IsNullOrEmpty(serial)) sql += " and c.serial=BINARY'" + escapeSqlValue(serial) + "'";
            if (cardNo > 0) sql += " and a.f_CardNo=" + cardNo;
            sql += " limit " + Constants.show_record_count;
            // Row mapping is identical to the keyword overload.
            return this.getRecords<mqtt_record>(sql, delegate (MySqlDataReader rs)
            {
                return new mqtt_record
                {
                    id = int.Parse(rs["id"].ToString()),
                    consumer_id = int.Parse(rs["f_ConsumerID"].ToString()),
                    consumer_no = rs["f_ConsumerNO"].ToString(),
                    consumer_name = rs["f_ConsumerName"].ToString(),
                    card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                    group_id = int.Parse(rs["f_GroupID"].ToString()),
                    group_name = rs["f_GroupName"].ToString(),
                    serial = rs["serial"].ToString(),
                    keyId = rs["keyId"].ToString(),
                    keyType = int.Parse(rs["keyType"].ToString()),
                    face_pic = rs["keyDate"].ToString()
                };
            });
        }

        /// <summary>
        /// 删除所有人员
        /// </summary>
        public override void deleteAllConsumers()
        {
            // Empties the group, consumer and key tables and reseeds each with a placeholder row
            // whose id is 1, which the member queries skip with a.id>1. MySQL TRUNCATE commits at
            // once and cannot be rolled back, so a failure partway leaves the earlier tables
            // already emptied.
            using (MySqlCommand cmd = new MySqlCommand("TRUNCATE TABLE t_group", conn))
            {
                cmd.ExecuteNonQuery();
                // One command object is reused for every statement, and exec(cmd, sql) runs each
                // text on it in this order.
                exec(cmd, "INSERT INTO `t_group` VALUES (1,0,'0',0,0)");
                exec(cmd, "TRUNCATE TABLE t_consumer");
                exec(cmd, "INSERT INTO `t_consumer` VALUES (1,0,'0','0',0,0,NULL,NULL,0,NULL,0,NULL,0,0,0,0,NULL)");
                exec(cmd, "TRUNCATE TABLE t_key");
                exec(cmd, "INSERT INTO `t_key` VALUES (1,0,'0',0,'0',0,0,0,0)");
                //清除mqtt没用的数据
                exec(cmd, "truncate table mqtt_device_key");
                // Grant, message, record and picture tables and the attendance tables are emptied
                // along with the consumers.
                exec(cmd, "truncate table mqtt_device_key_up");
                exec(cmd, "truncate table mqtt_device_key_check");
                exec(cmd, "truncate table mqtt_device_key_del");
                exec(cmd, "truncate table mqtt_device_user_message");
                exec(cmd, "truncate table mqtt_device_user_message_del");
                exec(cmd, "truncate table mqtt_record");
                exec(cmd, "truncate table mqtt_pic_record");
                exec(cmd, "truncate table t_att_ask_leave");
                exec(cmd, "truncate table t_att_result_day");
                exec(cmd, "truncate table t_att_result_month");
                // Device rows themselves are kept; only their add1, del1, add3, del3, lastadd1 and
                // lastdel1 columns are set to 0.
                exec(cmd, "update mqtt_device set add1=0,del1=0,add3=0,del3=0,lastadd1=0,lastdel1=0");
            }
        }

        /// <summary>
        /// Records a device's state and last-seen time in UTC seconds. A serial found in
        /// mqtt_device is updated there; otherwise mqtt_device_other is updated or gets a new row.
        /// </summary>
        public override void updateDeviceState(string serial, int state)
        {
            string safeSerial = escapeSqlValue(serial);
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from mqtt_device where serial=BINARY'" + safeSerial + "'", conn))
            {
                // The count must be exactly 1; zero matches or duplicates fall through to the
                // mqtt_device_other path.
                if (cmd.ExecuteScalar().ToString() == "1")
                {
                    cmd.CommandText = "update mqtt_device set state=" + state + ",lasttime=" + Util.GetUTCSeconds() + " where serial=BINARY'" + safeSerial + "'";
                }
                else
                {
                    cmd.CommandText = "select count(*) from mqtt_device_other where serial=BINARY'" + safeSerial + "'";
                    if (cmd.ExecuteScalar().ToString() == "1")
                    {
                        cmd.CommandText = "update mqtt_device_other set state=" + state + ",lasttime=" + Util.GetUTCSeconds() + " where serial=BINARY'" + safeSerial + "'";
                    }
                    else
                    {
                        // A serial found in neither table gets a row in mqtt_device_other, so
                        // later calls for it take the update branch above.
                        cmd.CommandText = "insert into mqtt_device_other(serial,state,lasttime) values('" + safeSerial + "'," + state + "," + Util.GetUTCSeconds() + ")";
                    }
                }
                // Only the statement chosen above runs here; the lookups already ran through
                // ExecuteScalar.
                cmd.ExecuteNonQuery();
            }
        }

        public override void offlineAllDevices()
        {
            // Marks every mqtt_device row offline and stamps all of them with the same current UTC
            // second; rows in mqtt_device_other are untouched.
            exec("update mqtt_device set state=0,lasttime=" + Util.GetUTCSeconds());
        }

        public override DeviceInfo getDevice(string serial)
        {
            // The device name comes from the linked t_device row through sourceid, so an
            // mqtt_device row without its t_device counterpart is not returned.
            string sql = "select a.*,b.name from mqtt_device as a,t_device as b where b.id=a.sourceid and a.serial=BINARY'" + escapeSqlValue(serial) + "'";
            return this.getRecord<DeviceInfo>(sql, delegate (MySqlDataReader rs)
            {
                // serial is filled from the argument rather than the column. state and btkey_type
                // must fit a byte, so a stored value above 255 makes byte.Parse throw
                // OverflowException.
                return new DeviceInfo
                {
                    id = int.Parse(rs["id"].ToString()),
                    serial = serial,
                    name = rs["name"].ToString(),
                    password = rs["password"].ToString(),
                    state = byte.Parse(rs["state"].ToString()),
                    mac = rs["mac"].ToString(),
                    btkey = rs["btkey"].ToString(),
                    btkey_type = byte.Parse(rs["btkey_type"].ToString()),
                    device_no = int.Parse(rs["device_no"].ToString())
                };
            });
        }

        /// <summary>
        /// Registers a device in both tables: first a t_device row, whose id becomes
        /// mqtt_device.sourceid, then the mqtt_device row. It returns the new mqtt_device id, or 0
        /// when the serial already exists in t_device or the second insert does not add exactly one
        /// row.
        /// </summary>
        public override int addDevice(string name, string serial, string password, int deviceNo, string mac, string btkey, int btkeyType, string ipaddress, bool online = false)
        {
            string safeSerial = escapeSqlValue(serial);
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_device where serial=BINARY'" + safeSerial + "'", conn))
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    // type and addIndex are written as 0 for every new device.
                    cmd.CommandText = "insert into t_device(name,serial,type,addIndex) values('" + escapeSqlValue(name) + "','" + safeSerial + "',0," + 0 + ")";
                    cmd.ExecuteNonQuery();
                    // The new t_device id is read back by serial, which depends on the check above
                    // having found no earlier row with this serial.
                    cmd.CommandText = "select `id` from t_device where serial=BINARY'" + safeSerial + "'";
                    int sourceId = int.Parse(cmd.ExecuteScalar().ToString());
                    // source is fixed at 1, lastadd1 and lastdel1 start at 0, and online sets the
                    // initial state to 1 or 0.
                    cmd.CommandText = "insert into mqtt_device(`serial`,`password`,`source`,`sourceid`,`mac`,btkey,btkey_type,device_no,ipaddress,`state`,lastadd1,lastdel1) values(@serial,@password,1,@sourceid,@mac,@btkey,@btkey_type,@deviceNo,@ipaddress,@state,0,0)";
                    cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                    cmd.Parameters.Add("@password", MySqlDbType.VarChar, 10).Value = password;
                    cmd.Parameters.Add("@sourceid", MySqlDbType.Int32).Value = sourceId;
                    cmd.Parameters.Add("@mac", MySqlDbType.VarChar, 20).Value = mac;
                    cmd.Parameters.Add("@btkey", MySqlDbType.VarChar, 50).Value = btkey;
                    cmd.Parameters.Add("@btkey_type", MySqlDbType.Byte).Value = btkeyType;
                    cmd.Parameters.Add("@deviceNo", MySqlDbType.Int32).Value = deviceNo;
                    cmd.Parameters.Add("@ipaddress", MySqlDbType.VarChar, 20).Value = ipaddress;
                    cmd.Parameters.Add("@state", MySqlDbType.Byte).Value = online ? 1 : 0;
                    if (1 == cmd.ExecuteNonQuery())
                    {
                        // The insert's bindings are cleared before the id lookup, which uses no
                        // parameters.
                        cmd.Parameters.Clear();
                        cmd.CommandText = "select id from mqtt_device where serial=BINARY'" + safeSerial + "'";
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Updates both tables for the t_device row with this id. If another t_device row already
        /// uses the serial, the whole call does nothing and gives no error or return value to show
        /// it.
        /// </summary>
        public override void updateDevice(int id, string name, int type, string serial, string password, int deviceNo, string mac, string btkey, int btkey_type, string ipaddress)
        {
            string safeSerial = escapeSqlValue(serial);
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_device where id<>" + id + " and serial=BINARY'" + safeSerial + "'", conn))
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    // t_device gets its new name, type and serial first; then the mqtt_device row
                    // linked by sourceid=id gets the new serial and connection fields.
                    cmd.CommandText = "update t_device set name='" + escapeSqlValue(name) + "',type=" + type + ",serial='" + safeSerial + "' where id=" + id;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "update mqtt_device set serial=@serial,`password`=@password,mac=@mac,btkey=@btkey,btkey_type=@btkey_type,ipaddress=@ipaddress,device_no=@deviceNo where sourceid=@sourceid";
                    cmd.Parameters.Add("@serial", MySqlDbType.VarChar).Value = serial;
                    cmd.Parameters.Add("@password", MySqlDbType.VarChar).Value = password;
                    cmd.Parameters.Add("@mac", MySqlDbType.VarChar).Value = mac;
                    cmd.Parameters.Add("@btkey", MySqlDbType.VarChar).Value = btkey;
                    cmd.Parameters.Add("@btkey_type", MySqlDbType.Byte).Value = btkey_type;
                    cmd.Parameters.Add("@ipaddress", MySqlDbType.VarChar).Value = ipaddress;
                    cmd.Parameters.Add("@deviceNo", MySqlDbType.Int32).Value = deviceNo;
                    cmd.Parameters.Add("@sourceid", MySqlDbType.Int32).Value = id;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// With serialCaseSensitive true the comparison is byte-wise through BINARY; otherwise the
        /// column's collation decides, and under a case-insensitive collation ABC would match abc.
        /// </summary>
        public override bool isExistsDevice(string serial, bool serialCaseSensitive = true)
        {
            string sql;
            if (serialCaseSensitive)
            {
                sql = "select count(*) from mqtt_device where serial=BINARY'" + escapeSqlValue(serial) + "'";
            }
            else
            {
                sql = "select count(*) from mqtt_device where serial='" + escapeSqlValue(serial) + "'";
            }
            // Any count above zero, duplicates included, counts as existing.
            return 0 < this.getColumn<int>(sql);
        }

        /// <summary>
        /// Removes the device and every row keyed by its serial across the device, key, message,
        /// record and picture tables, each as its own statement on one reused command.
        /// </summary>
        public override void deleteDevice(string serial)
        {
            string safeSerial = escapeSqlValue(serial);
            using (MySqlCommand cmd = new MySqlCommand("delete from mqtt_device where serial=BINARY'" + safeSerial + "'", conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_key where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_key_del where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_user_message where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_user_message_del where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_record where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_pic_record where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_message where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from t_device where serial=BINARY'" + safeSerial + "'";
                cmd.ExecuteNonQuery();
                // The last two deletes bind the raw serial as @serial instead of embedding the
                // escaped text; the parameter is added once and serves both statements.
                cmd.Parameters.Add("@serial", MySqlDbType.VarChar).Value = serial;
                cmd.CommandText = "delete from mqtt_device_key_up where serial=BINARY @serial";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_key_check where serial=BINARY @serial";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the IP address in mqtt_device, then looks up the t_device row by serial and renames
        /// it. If no t_device row has this serial, ExecuteScalar returns null and the ToString call
        /// throws after the IP update has already run.
        /// </summary>
        public override void updateDevice(string serial, string name, string ipaddress)
        {
            string safeSerial = escapeSqlValue(serial);
            using (MySqlCommand cmd = new MySqlCommand("update mqtt_device set ipaddress='" + escapeSqlValue(ipaddress) + "' where serial=BINARY'" + safeSerial + "'", conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "select id from t_device where serial=BINARY'" + safeSerial + "'";
                int id = int.Parse(cmd.ExecuteScalar().ToString());
                cmd.CommandText = "update t_device set name='" + escapeSqlValue(name) + "' where id=" + id;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the IP address changes; an unknown serial updates no rows and raises no error.
        /// </summary>
        public override void updateDevice(string serial, string ipaddress)
        {
            using (MySqlCommand cmd = new MySqlCommand("update mqtt_device set ipaddress='" + escapeSqlValue(ipaddress) + "' where serial=BINARY'" + escapeSqlValue(serial) + "'", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public override bool isExistsUser(string username, string password)
        {
            // Username and password are bound as parameters and both compared with BINARY, so each
            // must match exactly, case included; the count is read through the getColumn overload
            // that takes this command.
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from mqtt_user where username=BINARY @username and password=BINARY @password", conn))
            {
                cmd.Parameters.Add("@username", MySqlDbType.VarChar).Value = username;
                cmd.Parameters.Add("@password", MySqlDbType.VarChar).Value = password;
                return 0 < this.getColumn<int>(cmd, cmd.CommandText);
            }
        }

        /// <summary>
        /// 添加照片记录
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="serial"></param>
        /// <param name="keyId"></param>
        /// <param name="keyType"></param>
        /// <param name="recordTime"></param>
        /// <param name="addTime"></param>
        /// <param name="picName"></param>
        public override void addPicRecord(int deviceId, string serial, string keyId, RecordType keyType, long recordTime, long addTime, string picName)
        {
            // keyType is stored as its enum number, and recordTime and addTime are narrowed to int
            // by an unchecked cast, so values beyond the Int32 range wrap.
            using (MySqlCommand cmd = new MySqlCommand("insert into mqtt_pic_record(deviceId,serial,keyId,keyType,recordTime,addTime,picName) values(@deviceId,@serial,@keyId,@keyType,@recordTime,@addTime,@picName)", conn))
            {
                cmd.Parameters.Add("@deviceId", MySqlDbType.Int32).Value = deviceId;
                cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = keyId;
                cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)keyType;
                cmd.Parameters.Add("@recordTime", MySqlDbType.Int32).Value = (int)recordTime;
                cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = (int)addTime;
                cmd.Parameters.Add("@picName", MySqlDbType.VarChar, 30).Value = picName;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 添加刷卡记录
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="serial"></param>
        /// <param name="keyId"></param>
        /// <param name="keyType"></param>
        /// <param name="recordTime"></param>
        /// <param name="status"></param>
        public override void addBrushRecord(int deviceId, string serial, string keyId, RecordType keyType, long recordTime, int status)
        {
            // user_id defaults to 0 and is resolved to a consumer id only for face and card
            // records; any other record type is stored with user_id 0.
            long status_long = 0;
            if (keyType == RecordType.FaceId)
            {//人脸Id，取人员Id
                // For a face record keyId holds the consumer id in hex, e.g. 0000000A gives 10.
                status_long = long.Parse(keyId, System.Globalization.NumberStyles.HexNumber);
            }
            else if (keyType == RecordType.CardNo)
            {//卡号，取人员Id
                // For a card record the hex keyId is first turned into the displayed card number,
                // e.g. 00003039 gives 12345, and that number is then replaced by the id of the
                // consumer holding the card.
                status_long = long.Parse(keyId, System.Globalization.NumberStyles.HexNumber);
                status_long = getColumn<long>("select id from t_consumer where f_CardNo=" + status_long);//t_consumer.f_CardNo是显示的那串数字
            }
            // keyId goes into the cardno column and the record type into doorno; is_deal starts at
            // 0.
            using (MySqlCommand cmd = new MySqlCommand("insert into mqtt_record(deviceId,serial,user_id,cardno,doorno,`datetime`,status,is_deal) values(@deviceId,@serial,@user_id,@keyId,@keyType,@recordTime,@status,0)", conn))
            {
                cmd.Parameters.Add("@deviceId", MySqlDbType.Int32).Value = deviceId;
                cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                // The resolved id is narrowed to int for the user_id column.
                cmd.Parameters.Add("@user_id", MySqlDbType.Int32).Value = (int)status_long;
                cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = keyId;
                cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)keyType;
                cmd.Parameters.Add("@recordTime", MySqlDbType.Int32).Value = (int)recordTime;
                cmd.Parameters.Add("@status", MySqlDbType.Byte).Value = status;
                cmd.ExecuteNonQuery();
            }
        }

        public override long getMaxCardNo()
        {
            // Largest f_CardNO across all rows of t_consumer, read as a long.
            return getColumn<long>("select max(f_CardNO) from t_consumer");
        }

        /// <summary>
        /// Loads one consumer with its group name. Begin and end dates are parsed with the current
        /// culture and returned as yyyy-MM-dd strings; a NULL date column becomes an empty string
        /// and makes DateTime.Parse throw.
        /// </summary>
        public override Consumer getConsumer(long consumerId)
        {
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.id=" + consumerId;
            return this.getRecord<Consumer>(sql, delegate (MySqlDataReader rs)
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
        /// Maps a value of the f_ConsumerID column to the table's own id; getConsumerID does the
        /// same from a card number.
        /// </summary>
        public override long getImportConsumerID(long consumerId)
        {
            return this.getColumn<long>("select id from t_consumer where f_ConsumerID=" + consumerId);
        }

        public override long getConsumerID(long cardNo)
        {
            return this.getColumn<long>("select id from t_consumer where f_CardNo=" + cardNo);
        }
    }
}
