/*
 * Keeps device access keys and their name messages in per-device OleDb tables, plus a global t_key
 * table, and reads door and picture records back out. Every per-device statement finds its rows by
 * serial with StrComp mode 0, and all work runs on the shared conn field. Each device row in
 * mqtt_device holds running counters: add1 and del1 for keys, add3 and del3 for name messages. An
 * add takes the next counter value as the row's addIndex, and a delete logs the next del value in
 * a matching _del table. The composite addKey and deleteDeviceKey chain the single-table methods:
 * global key first, then device key, then the Text and Audio name rows.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;

namespace ValtaVex
{
    public partial class DbAccess : IDb
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, turning
        /// O'Neil into O''Neil; a null argument comes back as null.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 用来增加设备钥匙散列值
        /// </summary>
        public override bool addDeviceKey(string serial, long consumerId, long keyId, KeyType keyType, long cardNo, int periodNo, bool blacklist = false)
        {
            // Adds one row to mqtt_device_key for the device with this serial and advances that
            // device's add1 counter. It returns false without writing when keyId is not positive
            // or no device matches. userNo is keyId as uppercase hex padded to eight digits, so
            // 255 is stored as 000000FF.
            string userNo = keyId.ToString("X8");
            if (keyId > 0)
            {
                // StrComp with compare mode 0 compares in binary, so the serial match is
                // case-sensitive. The same filter is used by every per-device statement in this
                // file.
                using (OleDbCommand cmd = new OleDbCommand("select id,add1 from mqtt_device where strcomp(serial,'" + escapeSql(serial) + "',0)=0", conn))
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    if (rs.Read())
                    {
                        // Only the first device row with this serial is read.
                        int deviceId = Int32.Parse(rs["id"].ToString());
                        //KeyIndex
                        int addIndex = Int32.Parse(rs["add1"].ToString()) + 1;
                        // The reader must be closed before this command runs another statement,
                        // because ADO.NET rejects a new command on the connection while a reader
                        // is open.
                        rs.Close();

                        // The new row's addIndex is add1 plus one. With add1 at 7, the key gets
                        // addIndex 8 and add1 is written back as 8, so indexes on a device rise
                        // with each add. floorNo and faceRegStatus start at 0.
                        cmd.CommandText = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,floorNo,periodNo,addTime,addIndex,blacklist,faceRegStatus) " +
                            "values(@deviceId,@serial,@consumerId,@keyId,@keyType,@keyDate,0,@periodNo,@addTime,@addIndex,@blacklist,0)";

                        // OleDb binds these parameters by position, not by name, so the Add calls
                        // must follow the order of the values list.
                        cmd.Parameters.Add("@deviceId", OleDbType.Integer).Value = deviceId;
                        cmd.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                        cmd.Parameters.Add("@consumerId", OleDbType.Integer).Value = consumerId;
                        cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = userNo;
                        cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)keyType;
                        // The card number is written into the keyDate text column.
                        cmd.Parameters.Add("@keyDate", OleDbType.VarChar, 20).Value = cardNo;
                        cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = periodNo;
                        cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                        cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex;
                        cmd.Parameters.Add("@blacklist", OleDbType.Integer).Value = blacklist ? 1 : 0;

                        cmd.ExecuteNonQuery();
                        // Cleared so the counter update, which uses no parameters, does not carry
                        // the insert's values.
                        cmd.Parameters.Clear();
                        // Runs only after the insert returned; if the insert throws, add1 stays as
                        // it was.
                        cmd.CommandText = "update mqtt_device set add1=" + addIndex + " where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                        cmd.ExecuteNonQuery();
                        return true;
                    }
                    else
                    {
                        rs.Close();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 用来删除设备钥匙散列值
        /// </summary>
        public override bool deleteDeviceKey(string serial, long keyId, KeyType keyType, bool needDeleteKey = true)
        {
            // Removes a key from one device, logs the removal in mqtt_device_key_del under the
            // next del1 index, and reports whether it did. It acts only when exactly one row
            // matches serial, keyId and keyType. Zero or several matches change nothing and return
            // false.
            if (keyId > 0)
            {
                string userNo = keyId.ToString("X8");
                int _keyType = (int)keyType;

                bool isDeleted = false;

                using (OleDbCommand cmd = new OleDbCommand("select count(*) from mqtt_device_key where strcomp(serial,'"
                + escapeSql(serial) + "',0)=0 and keyId='" + userNo + "' and keyType=" + _keyType, conn))
                {
                    // The count must be exactly 1 for the deletion to go ahead.
                    int lenNow = int.Parse(cmd.ExecuteScalar().ToString());
                    if (1 == lenNow)
                    {
                        //detect if this record has been deleted by same key
                        cmd.CommandText = "select count(*) from mqtt_device_key_del where strcomp(serial,'"
                            + escapeSql(serial) + "',0)=0 and keyId='" + userNo + "' and keyType=" + _keyType;
                        // From this method the _del table holds one row per serial, keyId and
                        // keyType. The first deletion inserts it, and later deletions of the same
                        // key overwrite its time and index.
                        bool noRecordAdded = int.Parse(cmd.ExecuteScalar().ToString()) == 0;

                        //get old index
                        cmd.CommandText = "select del1 from mqtt_device where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                        // With del1 at 3, the log row gets addIndex 4 and del1 is then set to 4.
                        int delIndex = int.Parse(cmd.ExecuteScalar().ToString()) + 1;

                        //save old value
                        if (noRecordAdded)
                        {
                            cmd.CommandText = "insert into mqtt_device_key_del(serial,keyId,keyType,addTime,addIndex) "
                            + "values('" + escapeSql(serial) + "',@keyId,@keyType,@addTime,@addIndex)";

                            // These two come first so that, once addTime and addIndex are appended
                            // below, the positional order matches the insert's values list.
                            cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = userNo;
                            cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = _keyType;
                        }
                        else
                        {
                            cmd.CommandText = "update mqtt_device_key_del set addTime=@addTime,addIndex=@addIndex where strcomp(serial,'" + escapeSql(serial)
                                + "',0)=0 and keyId='" + userNo + "' and keyType=" + _keyType;
                        }

                        // Added after the branch, so in the insert they follow @keyId and
                        // @keyType, and in the update they are the only two, matching its set
                        // clause order.
                        cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                        cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = delIndex;

                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();

                        //update index
                        cmd.CommandText = "update mqtt_device set del1=" + delIndex + " where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                        // The counter moves only after the log row is written.
                        cmd.ExecuteNonQuery();

                        //delete key
                        cmd.CommandText = "delete from mqtt_device_key where strcomp(serial,'"
                            + escapeSql(serial) + "',0)=0 and keyId='" + userNo + "' and keyType=" + _keyType;
                        // The key row goes last, after its deletion has been logged and counted.
                        cmd.ExecuteNonQuery();

                        isDeleted = true;
                    }
                }
                // With needDeleteKey set, once no device holds this keyId and keyType any more,
                // the global t_key row is removed as well. A key still present on another device
                // stays in t_key.
                if (isDeleted && needDeleteKey)
                {
                    // No serial filter: this counts the key across all devices.
                    string sql = "select count(*) from mqtt_device_key where keyId='" + userNo + "' and keyType=" + _keyType;
                    int length = getColumn<int>(sql);
                    if (length == 0) deleteKey(keyId, keyType);
                }
                return isDeleted;

            }
            else return false;
        }

        /// <summary>
        /// The message type is stored in the keyType column of the name table, so the Text and
        /// Audio names of one key are separate rows.
        /// </summary>
        public override bool isExistsDeviceKeyName(string serial, long keyId, MessageType messageType = MessageType.Text)
        {
            string sql = "select count(*) from mqtt_device_user_message where strcomp(serial,'"
                    + escapeSql(serial) + "',0)=0 and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)messageType;
            return 0 < getColumn<int>(sql);
        }
        /// <summary>
        /// 用来增加钥匙的名字
        /// </summary>
        public override bool addDeviceKeyName(string serial, long keyId, MessageType messageType, string keyName)
        {
            // Works like addDeviceKey, but for name messages: it uses mqtt_device_user_message and
            // the add3 counter. It returns false when keyId is not positive or no device has the
            // serial.
            string userNo = keyId.ToString("X8");
            if (keyId > 0)
            {
                using (OleDbCommand cmd = new OleDbCommand("select id,add3 from mqtt_device where strcomp(serial,'" + escapeSql(serial) + "',0)=0", conn))
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    if (rs.Read())
                    {
                        int deviceId = Int32.Parse(rs["id"].ToString());
                        //MessageIndex
                        int addIndex = Int32.Parse(rs["add3"].ToString());
                        // Closed for the same reason as in addDeviceKey: the command is reused for
                        // the insert below.
                        rs.Close();

                        cmd.CommandText = "insert into mqtt_device_user_message(deviceId,serial,keyId,keyType,content,addTime,addIndex) "
                            + "values(@deviceId,@serial,@keyId,@keyType,@content,@addTime,@addIndex)";

                        // Positional binding again: the order matches deviceId, serial, keyId,
                        // keyType, content, addTime, addIndex in the values list.
                        cmd.Parameters.Add("@deviceId", OleDbType.Integer).Value = deviceId;
                        cmd.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                        cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = userNo;
                        cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)messageType;
                        cmd.Parameters.Add("@content", OleDbType.VarChar, 20).Value = keyName;
                        cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                        cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex + 1;

                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        // The stored add3 is the inserted addIndex. With add3 at 5, this row gets
                        // addIndex 6 and add3 becomes 6, as add1 moves in addDeviceKey.
                        cmd.CommandText = "update mqtt_device set add3=" + (addIndex + 1) + " where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                        cmd.ExecuteNonQuery();
                        return true;
                    }
                    else
                    {
                        rs.Close();
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 用来删除钥匙的名字
        /// </summary>
        public override bool deleteDeviceKeyName(string serial, long keyId, MessageType messageType)
        {
            // Unlike deleteDeviceKey, this proceeds when any rows match and deletes all of them.
            // It logs one removal under the del3 counter and returns true whenever matching rows
            // were found.
            if (keyId > 0)
            {
                string userNo = keyId.ToString("X8");
                int _keyType = (int)messageType;

                using (OleDbCommand cmd = new OleDbCommand("select count(*) from mqtt_device_user_message where strcomp(serial,'"
                + escapeSql(serial) + "',0)=0 and keyId='" + userNo + "' and keyType=" + (int)messageType, conn))
                {
                    int lenNow = int.Parse(cmd.ExecuteScalar().ToString());
                    if (0 < lenNow)
                    {
                        //detect if this record has been deleted by same key
                        cmd.CommandText = "select count(*) from mqtt_device_user_message_del where strcomp(serial,'"
                            + escapeSql(serial) + "',0)=0 and keyId='" + userNo + "' and keyType=" + (int)messageType;
                        // As with keys, one log row per serial, keyId and message type: inserted
                        // on the first deletion, overwritten afterwards.
                        bool noRecordAdded = int.Parse(cmd.ExecuteScalar().ToString()) == 0;

                        //get old index
                        cmd.CommandText = "select del3 from mqtt_device where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                        // With del3 at 5, the log row gets addIndex 6 and del3 becomes 6.
                        int delIndex = int.Parse(cmd.ExecuteScalar().ToString());
                        delIndex++;
                        cmd.Parameters.Clear();

                        //save old value
                        if (noRecordAdded)
                        {
                            cmd.CommandText = "insert into mqtt_device_user_message_del(serial,keyId,keyType,addTime,addIndex) "
                            + "values('" + escapeSql(serial) + "',@keyId,@keyType,@addTime,@addIndex)";

                            // Added before addTime and addIndex so the positional order fits the
                            // insert's values list.
                            cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = userNo;
                            cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)messageType;
                        }
                        else
                        {
                            cmd.CommandText = "update mqtt_device_user_message_del set addTime=@addTime,addIndex=@addIndex where strcomp(serial,'"
                            + escapeSql(serial) + "',0)=0 and keyId='" + userNo + "' and keyType=" + (int)messageType;
                        }

                        // In the update branch these are the only parameters, matching the set
                        // clause order.
                        cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                        cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = delIndex;

                        cmd.ExecuteNonQuery();

                        //update index
                        cmd.CommandText = "update mqtt_device set del3=" + delIndex + " where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                        cmd.ExecuteNonQuery();

                        //delete key
                        cmd.CommandText = "delete from mqtt_device_user_message where strcomp(serial,'"
                            + escapeSql(serial) + "',0)=0 and keyId='" + userNo + "' and keyType=" + (int)messageType;
                        // Removes every matching name row, even if the count above was more than
                        // one.
                        cmd.ExecuteNonQuery();

                        return true;
                    }
                }

            }
            return false;
        }
        /// <summary>
        /// 得到指定设备的钥匙数
        /// </summary>
        public override int getDeviceKeyCount(string serial)
        {
            // Only rows of Constants.key_type are counted, so card keys and other key types on the
            // device are left out.
            string sql = "select count(*) from mqtt_device_key where strcomp(serial,'" + escapeSql(serial) + "',0)=0 and keyType=" + (int)Constants.key_type;
            return getColumn<int>(sql);
        }
        /// <summary>
        /// 从一个设备复制钥匙到另一个设备
        /// </summary>
        public override void copyDeviceKeys(string serialFrom, string serialTo)
        {
            // Replaces the target device's key state with the source's. The counters are copied,
            // the target's rows in six tables are deleted, and then the source's key and name rows
            // are copied under the target's id and serial.
            using (OleDbCommand cmd = new OleDbCommand())
            {
                cmd.Connection = conn;

                // The target id is read first because every copied row is inserted with it as
                // deviceId.
                int idSerialTo = getColumn<int>(cmd, "select id from mqtt_device where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");

                // Reads the whole source device row to take its four counters.
                DataRow rowFrom = getRow(cmd, "select * from mqtt_device where strcomp(serial,'" + escapeSql(serialFrom) + "',0)=0");

                int add1V = int.Parse(rowFrom["add1"].ToString());
                int add3V = int.Parse(rowFrom["add3"].ToString());
                int del1V = int.Parse(rowFrom["del1"].ToString());
                int del3V = int.Parse(rowFrom["del3"].ToString());
                // The counters are copied as they are, and the copied rows keep their addIndex
                // values, which the source issued under those same counters. lastadd1 and lastdel1
                // are reset to 0 on the target only.
                exec(cmd, "update mqtt_device set add1=" + add1V + ",del1=" + del1V + ",add3=" + add3V + ",del3=" + del3V + ",lastadd1=0,lastdel1=0 where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");

                exec(cmd, "delete from mqtt_device_key where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");
                // The target's deletion logs are emptied and none are copied from the source, so
                // the target has no log rows even though del1 and del3 now hold the source's
                // values.
                exec(cmd, "delete from mqtt_device_key_del where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");
                exec(cmd, "delete from mqtt_pic_record where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");
                exec(cmd, "delete from mqtt_record where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");
                exec(cmd, "delete from mqtt_device_user_message where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");
                exec(cmd, "delete from mqtt_device_user_message_del where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0");

                // An insert-select that puts the target id and serial into each row as literals
                // and copies every other listed column from the source's key rows.
                string sql = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,addTime,addIndex,startDate,floorNo,periodNo,blacklist,faceRegStatus)";
                sql += " select " + idSerialTo + ",'" + escapeSql(serialTo) + "',consumerId,keyId,keyType,keyDate,addTime,addIndex,startDate,floorNo,periodNo,blacklist,faceRegStatus from mqtt_device_key where strcomp(serial,'" + escapeSql(serialFrom) + "',0)=0";
                exec(cmd, sql);
                // Name rows are copied the same way, keeping their addIndex values under the
                // copied add3.
                sql = "insert into mqtt_device_user_message(deviceId,serial,keyId,keyType,content,addTime,addIndex)";
                sql += " select " + idSerialTo + ",'" + escapeSql(serialTo) + "',keyId,keyType,content,addTime,addIndex from mqtt_device_user_message where strcomp(serial,'" + escapeSql(serialFrom) + "',0)=0";
                exec(cmd, sql);
            }
        }
        /// <summary>
        /// 从一个设备复制钥匙到另一个设备
        /// </summary>
        public override List<long> copyDeviceKeys(string serialFrom, string serialTo, long[] keyIds)
        {
            // For each keyId, copies the source rows to the target when the target has none,
            // giving each row a fresh addIndex from the target's counters. It returns the keyIds
            // that failed, and writes the counters back once at the end.
            List<long> serialFails = new List<long>();
            using (OleDbCommand cmd = new OleDbCommand("select id,add1,add3 from mqtt_device where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0", conn))
            {
                int toId, add1V, add3V;
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    // Takes the first target device row for its id and its add1 and add3 counters.
                    rs.Read();

                    toId = int.Parse(rs["id"].ToString());
                    add1V = int.Parse(rs["add1"].ToString());
                    add3V = int.Parse(rs["add3"].ToString());
                }

                foreach (long keyId in keyIds)
                {
                    string srcId = keyId.ToString("X8");

                    // The check ignores keyType. Any target key row with this keyId blocks copying
                    // every source row for it, and the keyId is reported as failed.
                    cmd.CommandText = "select count(*) from mqtt_device_key where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0 and keyId='" + srcId + "'";
                    if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                    {
                        DataTable tables = getRows(cmd, "select " + toId + ",'" + escapeSql(serialTo) + "',consumerId,keyId,keyType,keyDate,addTime,startDate,floorNo,periodNo,blacklist,faceRegStatus from mqtt_device_key where strcomp(serial,'" + escapeSql(serialFrom)
                            + "',0)=0 and keyId='" + srcId + "'");
                        // Each copied row takes the next add1 value. With add1 at 10 and two
                        // source rows for the keyId, they get addIndex 11 and 12, and add1 ends at
                        // 12.
                        for (int i = 0; i < tables.Rows.Count; i++)
                        {
                            add1V++;
                            DataRow dr = tables.Rows[i];
                            string sql = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,addTime,addIndex,startDate,floorNo,periodNo,blacklist,faceRegStatus)";
                            sql += " values(" + toId + ",'" + escapeSql(serialTo) + "'," + dr["consumerId"] + ",'" + escapeSql(dr["keyId"].ToString()) + "'," + dr["keyType"] + ",'" + escapeSql(dr["keyDate"].ToString()) + "'," + dr["addTime"] + "," + add1V + "," + dr["startDate"] + "," + dr["floorNo"] + "," + dr["periodNo"] + "," + dr["blacklist"] + "," + dr["faceRegStatus"] + ")";

                            cmd.CommandText = sql;

                            // An insert that affects no rows records the keyId as failed and hands
                            // its index back, so the next row reuses it.
                            if (cmd.ExecuteNonQuery() == 0)
                            {
                                // One keyId can appear in the list more than once, once per failed
                                // row.
                                serialFails.Add(keyId);
                                add1V--;
                            }
                        }
                    }
                    else
                    {
                        serialFails.Add(keyId);
                    }

                    // Checked whether or not the key copy worked. An existing name on the target
                    // skips the copy without counting as a failure.
                    cmd.CommandText = "select count(*) from mqtt_device_user_message where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0 and keyId='" + srcId + "'";
                    if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                    {
                        DataTable tables = getRows(cmd, "select " + toId + ",'" + escapeSql(serialTo) + "',keyId,keyType,content,addTime from mqtt_device_user_message where strcomp(serial,'" + escapeSql(serialFrom)
                        + "',0)=0 and keyId='" + srcId + "'");
                        for (int i = 0; i < tables.Rows.Count; i++)
                        {
                            // Name rows take indexes from add3 the same way key rows take them
                            // from add1.
                            add3V++;
                            DataRow dr = tables.Rows[i];
                            string sql = "insert into mqtt_device_user_message(deviceId,serial,keyId,keyType,content,addTime,addIndex)";
                            sql += " values(" + toId + ",'" + escapeSql(serialTo) + "','" + escapeSql(dr["keyId"].ToString()) + "'," + dr["keyType"] + ",'" + escapeSql(dr["content"].ToString()) + "'," + dr["addTime"] + "," + add3V + ")";

                            cmd.CommandText = sql;

                            if (cmd.ExecuteNonQuery() == 0)
                            {
                                serialFails.Add(keyId);
                                add3V--;
                            }
                        }
                    }
                }

                // Written once after the loop: add1 and add3 become the last index handed out for
                // each kind, or stay unchanged if nothing was copied.
                cmd.CommandText = "update mqtt_device set add1=" + add1V + ",add3=" + add3V + " where strcomp(serial,'" + escapeSql(serialTo) + "',0)=0";
                cmd.ExecuteNonQuery();

                return serialFails;
            }
        }

        //---------------------------------------------------------------------

        public override bool isExistsKey(long keyId, KeyType keyType, out string serial)
        {
            // Looks for the key on any device. TOP 1 without ORDER BY leaves open which serial
            // comes back when several devices hold the key. When none do, serial is an empty
            // string.
            using (OleDbCommand cmd = new OleDbCommand("select top 1 * from mqtt_device_key where keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType, conn))
            using (OleDbDataReader rs = cmd.ExecuteReader())
            {
                bool _found = rs.Read();
                serial = _found ? rs["serial"].ToString() : "";
                return _found;
            }
        }

        /// <summary>
        /// Reads from the global t_key table, not from a device's key rows.
        /// </summary>
        public override mqtt_key getKey(long keyId, KeyType keyType = KeyType.IdentityId)
        {
            return getRecord<mqtt_key>("select * from t_key where keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType, rs =>
            {
                return new mqtt_key()
                {
                    id = int.Parse(rs["id"].ToString()),
                    keyId = rs["keyId"].ToString(),
                    keyType = int.Parse(rs["keyType"].ToString()),
                    keyDate = rs["keyDate"].ToString(),
                    addTime = int.Parse(rs["addTime"].ToString()),
                    addIndex = int.Parse(rs["addIndex"].ToString())
                };
            });
        }

        /// <summary>
        /// Tells whether the key is in the global t_key table, whatever devices hold it.
        /// </summary>
        public override bool isExistsKey(long keyId, KeyType keyType = KeyType.IdentityId)
        {
            string sql = "select count(*) from t_key where keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType;
            return 0 < getColumn<int>(sql);
        }

        /// <summary>
        /// Inserts into the global t_key table only when keyId is positive and the key is not
        /// already there, and returns whether it inserted. addIndex is always 0 here, and the card
        /// number goes into the keyDate text column.
        /// </summary>
        public override bool addKey(long consumerId, long keyId, KeyType keyType, long cardNo)
        {
            string userNo = keyId.ToString("X8");
            if (keyId > 0 && !isExistsKey(keyId, keyType))
            {
                using (OleDbCommand cmd = new OleDbCommand("insert into t_key(consumerId,keyId,keyType,keyDate,addTime,addIndex) "
                    + "values(@consumerId,@keyId,@keyType,@keyDate,@addTime,@addIndex)", conn))
                {
                    cmd.Parameters.Add("@consumerId", OleDbType.Integer).Value = consumerId;
                    cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = userNo;
                    cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)keyType;
                    cmd.Parameters.Add("@keyDate", OleDbType.VarChar, 20).Value = cardNo;
                    cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                    cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = 0;
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same as the overload above, except that keyDate is stored as a 14-digit year-to-second
        /// string from the "yyyyMMddHHmmss" format.
        /// </summary>
        public override bool addKey(long consumerId, long keyId, KeyType keyType, DateTime keyDate)
        {
            string userNo = keyId.ToString("X8");
            if (keyId > 0 && !isExistsKey(keyId, keyType))
            {
                using (OleDbCommand cmd = new OleDbCommand("insert into t_key(consumerId,keyId,keyType,keyDate,addTime,addIndex) "
                    + "values(@consumerId,@keyId,@keyType,@keyDate,@addTime,@addIndex)", conn))
                {
                    cmd.Parameters.Add("@consumerId", OleDbType.Integer).Value = consumerId;
                    cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = userNo;
                    cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)keyType;
                    cmd.Parameters.Add("@keyDate", OleDbType.VarChar, 20).Value = keyDate.ToString("yyyyMMddHHmmss");
                    cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                    cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = 0;
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true whether or not any row matched.
        /// </summary>
        public override bool deleteKey(long keyId, KeyType keyType)
        {
            string userNo = keyId.ToString("X8");
            int _keyType = (int)keyType;
            exec("delete from t_key where keyId='" + userNo + "' and keyType=" + _keyType);
            return true;
        }

        /// <summary>
        /// Registers a consumer on one device. When cardNo is positive it adds the card key first,
        /// then the consumer's own key, which uses consumerId as keyId with Constants.key_type,
        /// then Text and Audio name rows that both carry consumerName. Each device step checks
        /// first, so repeating the call adds no duplicate rows, and the global addKey calls skip
        /// keys that already exist.
        /// </summary>
        public override void addKey(string serial, long consumerId, string consumerName, long cardNo, long keyId, KeyType keyType,
            DateTime keyDate, int periodNo = 0, bool blacklist = false)
        {
            if (cardNo > 0)  //卡号钥匙
            {
                addKey(consumerId, cardNo, KeyType.CardNo, keyDate);
                if (!isExistsDeviceKey(serial, cardNo, KeyType.CardNo, true))
                {
                    addDeviceKey(serial, consumerId, cardNo, KeyType.CardNo, keyDate, periodNo, blacklist);
                }
            }

            //增加用户钥匙
            addKey(consumerId, consumerId, Constants.key_type, keyDate);
            if (!isExistsDeviceKey(serial, consumerId, Constants.key_type, true))
            {
                addDeviceKey(serial, consumerId, consumerId, Constants.key_type, keyDate, periodNo, blacklist);
            }

            if (!isExistsDeviceKeyName(serial, consumerId, MessageType.Text))
            {
                addDeviceKeyName(serial, consumerId, MessageType.Text, consumerName);
            }
            if (!isExistsDeviceKeyName(serial, consumerId, MessageType.Audio))
            {
                addDeviceKeyName(serial, consumerId, MessageType.Audio, consumerName);
            }

        }
        public override void deleteDeviceKey(string serial, long cardNo, long keyId, KeyType keyType)
        {
            // Reverses the composite addKey: the main key, the card key when cardNo is positive,
            // then both name rows. needDeleteKey is true, so a global t_key row goes once no
            // device holds it.
            deleteDeviceKey(serial, keyId, keyType, true);
            if (cardNo > 0)
            {
                deleteDeviceKey(serial, cardNo, KeyType.CardNo, true);
            }
            deleteDeviceKeyName(serial, keyId, MessageType.Text);
            deleteDeviceKeyName(serial, keyId, MessageType.Audio);
        }

        /// <summary>
        /// Deletes this serial's rows from seven tables and resets all six counters to 0, so the
        /// next addDeviceKey on the device gives addIndex 1.
        /// </summary>
        public override void clearDeviceKeys(string serial)
        {
            using (OleDbCommand cmd = new OleDbCommand("delete from mqtt_device_key where strcomp(serial,'" + escapeSql(serial) + "',0)=0", conn))
            {
                cmd.ExecuteNonQuery();

                cmd.CommandText = "delete from mqtt_device_key_del where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "delete from mqtt_device_user_message where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "delete from mqtt_device_user_message_del where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "delete from mqtt_record where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "delete from mqtt_pic_record where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "delete from mqtt_message where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "update mqtt_device set add1=0,del1=0,add3=0,del3=0,lastadd1=0,lastdel1=0 where strcomp(serial,'" + escapeSql(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
            }
        }

        //=====================================================================

        public override long getNewOpenRecordId(string serial)
        {
            //近期记录
            if (!String.IsNullOrEmpty(serial))
            {
                // A null or empty serial takes the branch below, which searches all devices.
                return getColumn<long>("select top 1 * from mqtt_record where strcomp(serial,'" + escapeSql(serial) + "',0)=0 order by id desc ");
            }
            else
            {
                return getColumn<long>("select top 1 * from mqtt_record order by id desc ");
            }
        }

        public override List<mqtt_record> queryNewRecords(string serial, long lastId)
        {
            // Returns up to ten records with ids above lastId. Each is joined to its key in t_key,
            // that key's consumer and the consumer's group, and consumers with id 1 or less are
            // left out. A record matches only through doorno 6 with a Constants.key_type key or
            // doorno 1 with a keyType 3 key.
            string sql = "select top 10 a.*,b.f_GroupName,c.id as recordId,c.serial,c.cardNo as keyId,c.doorno as keyType,c.[dateTime],c.status ";
            sql += "from t_consumer as a,t_group as b,mqtt_record as c,t_key as d ";
            sql += "where b.id=a.f_GroupID and c.cardno=d.keyId and ((c.doorno=6 and d.keyType="
                + (int)Constants.key_type + ") or (c.doorno=1 and d.keyType=3)) and d.consumerId=a.id and a.id>1";

            if (!String.IsNullOrEmpty(serial))
            {
                sql += " and strcomp(c.serial,'" + escapeSql(serial) + "')=0";
            }
            // TOP 10 applies after ORDER BY, so these are the ten latest by dateTime among ids
            // above lastId, not the ten lowest ids.
            sql += " and c.id>" + lastId;
            sql += " order by c.[datetime] desc";

            // f_CardNO is parsed as a double and then truncated, so numeric text with a decimal
            // part such as 123.0 still converts.
            return getRecords<mqtt_record>(sql, rs =>
            {
                return new mqtt_record()
                {
                    id = long.Parse(rs["recordId"].ToString()),
                    consumer_id = int.Parse(rs["id"].ToString()),
                    consumer_no = rs["f_ConsumerNO"].ToString(),
                    consumer_name = rs["f_ConsumerName"].ToString(),
                    card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                    group_id = int.Parse(rs["f_GroupID"].ToString()),
                    group_name = rs["f_GroupName"].ToString(),
                    serial = rs["serial"].ToString(),
                    keyId = rs["keyId"].ToString(),
                    keyType = int.Parse(rs["keyType"].ToString()),
                    addTime = long.Parse(rs["dateTime"].ToString()),
                    status = int.Parse(rs["status"].ToString())
                };
            });

        }

        public override long getNewOpenKeyId(string serial, long lastId, RecordType type = RecordType.CardNo)
        {
            // Takes the cardno text of the newest record of the given type with an id above lastId
            // and converts it with Util.HexToLong.
            return Util.HexToLong(getColumn<string>("select top 1 cardno from mqtt_record where strcomp(serial,'" + escapeSql(serial) + "',0)=0 and doorno=" + (int)type + " and id>" + lastId + " order by id desc "), true);
        }

        public override List<mqtt_record> queryRecords(string serial, int lastId, int count = 20)
        {
            // Returns records in ascending id order with doorno below 15. A caller can pass the
            // last id it has seen to read onward in batches of count.
            string sql = "select top " + count + " * from mqtt_record where doorno<15 and strcomp(serial,'" + escapeSql(serial) + "',0)=0 and id>"
                + lastId + " order by id";
            return getRecords<mqtt_record>(sql, rs =>
            {
                return new mqtt_record
                {
                    id = long.Parse(rs["id"].ToString()),
                    keyId = rs["cardno"].ToString(),
                    keyType = int.Parse(rs["doorno"].ToString()),
                    addTime = long.Parse(rs["dateTime"].ToString()),
                    status = int.Parse(rs["status"].ToString())
                };
            });
        }

        public override void deleteRecords(string serial, int lastId)
        {
            // Inclusive: the record with id lastId is deleted too.
            exec("delete * from mqtt_record where strcomp(serial,'" + escapeSql(serial) + "',0)=0 and id<=" + lastId);
        }

        public override int queryPicRecordCount(string serial, string keyword, int pageSize)
        {
            // Uses the same joins and filters as queryPicRecords, so the paging arithmetic there
            // counts the same set of rows.
            string sql = "select  count(*) from t_consumer as a,t_group as b,mqtt_pic_record as c,t_key as d ";
            sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType in(" + (int)Constants.key_type + ",3) and d.keyType in("
                + (int)Constants.key_type + ",3) and d.consumerId=a.id and a.id>1";
            if (!String.IsNullOrEmpty(keyword))
            {
                // Doubles quotes the same way escapeSql does, because the keyword goes into
                // several quoted literals below.
                keyword = keyword.Replace("'", "''");
                sql += " and (a.f_ConsumerNo='" + keyword + "'";
                sql += " or a.f_ConsumerName like '%" + keyword + "%'";

                // A keyword that Util.ObjectToLong turns into a positive number also matches the
                // card number. Keyword 1024 then matches consumer number 1024, names or group
                // names containing 1024, and card number 1024.
                long keyIdOrCardNo = Util.ObjectToLong(keyword);
                if (keyIdOrCardNo > 0) sql += " or a.f_CardNo=" + keyIdOrCardNo;

                sql += " or b.f_GroupName like '%" + keyword + "%')";
            }
            if (!String.IsNullOrEmpty(serial)) sql += " and strcomp(c.serial,'" + escapeSql(serial) + "',0)=0";
            return getColumn<int>(sql);
        }

        public override List<mqtt_record> queryPicRecords(string serial, string keyword, int pageIndex, int pageSize)
        {
            // rest is the number of rows left from the start of this page. With 45 rows and
            // pageSize 20, pageIndex 3 gives 45 - 40 = 5, and pageIndex 4 gives -15, which returns
            // an empty list without running the query.
            int rest = queryPicRecordCount(serial, keyword, pageSize) - (pageIndex - 1) * pageSize;
            if (rest <= 0) return new List<mqtt_record>();
            // The TOP limit grows with the page number, so later pages read more rows through the
            // inner query.
            string sql = "select top " + pageIndex * pageSize + " a.*,b.f_GroupName,c.id as recordId,c.serial,c.keyId,c.keyType,c.recordTime,c.picName ";
            sql += "from t_consumer as a,t_group as b,mqtt_pic_record as c,t_key as d ";
            sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType in(" + (int)Constants.key_type + ",3) and d.keyType in("
                + (int)Constants.key_type + ",3) and d.consumerId=a.id and a.id>1";
            if (!String.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Replace("'", "''");
                sql += " and (a.f_ConsumerNo='" + keyword + "'";
                sql += " or a.f_ConsumerName like '%" + keyword + "%'";

                long keyIdOrCardNo = Util.ObjectToLong(keyword);
                if (keyIdOrCardNo > 0) sql += " or a.f_CardNo=" + keyIdOrCardNo;

                sql += " or b.f_GroupName like '%" + keyword + "%')";
            }
            if (!String.IsNullOrEmpty(serial)) sql += " and strcomp(c.serial,'" + escapeSql(serial) + "',0)=0";

            sql += " order by c.recordTime desc";

            // Reverse-paging: the inner query keeps the first pageIndex*pageSize rows newest
            // first, the middle query keeps the last pageSize of those, and the outer query
            // restores newest-first order. With pageIndex 3 and pageSize 20, the inner query keeps
            // 60 rows, the middle keeps rows 41 to 60, and they are returned newest first. On the
            // last page the middle query keeps only the rows that remain.
            sql = "select * from (select top " + Math.Min(pageSize, rest) + " * from (" + sql + ") order by recordTime) order by recordTime desc";
            // With 45 rows, pageSize 20 and pageIndex 3, Math.Min gives 5. The inner query keeps
            // all 45 rows, the middle query keeps the 5 oldest of them (rows 41 to 45 in
            // newest-first order), and these are mapped here newest first.
            return getRecords<mqtt_record>(sql, rs =>
            {
                return new mqtt_record
                {
                    id = int.Parse(rs["recordId"].ToString()),
                    consumer_id = int.Parse(rs["id"].ToString()),
                    consumer_no = rs["f_ConsumerNO"].ToString(),
                    consumer_name = rs["f_ConsumerName"].ToString(),
                    card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                    group_id = int.Parse(rs["f_GroupID"].ToString()),
                    group_name = rs["f_GroupName"].ToString(),
                    serial = rs["serial"].ToString(),
                    keyId = rs["keyId"].ToString(),
                    keyType = int.Parse(rs["keyType"].ToString()),
                    addTime = long.Parse(rs["recordTime"].ToString()),
                    face_pic = rs["picName"].ToString()
                };
            });
        }



    }
}
