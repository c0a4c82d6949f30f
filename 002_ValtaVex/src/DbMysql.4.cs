/*
 * Reads and writes the MySQL tables behind period sync, QR code use counts, per-device keys and
 * per-device key names, all over the shared connection conn. Period changes are paged out by
 * addIndex: callers pass the last addIndex they saw by ref and get it back advanced, and
 * getPeriodsLostCount tells how many rows remain beyond the caller's marks. Device keys and key
 * names follow one pattern: each add takes the device's add1 or add3 counter plus one, stamps it
 * on the new row and writes it back to the device. Each delete does the same with del1 or del3 on
 * a row in the matching _del table before removing the live row. copyDeviceKeys clones one
 * device's keys, names and counters onto another.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {

        /// <summary>
        /// Pages through t_period rows added after maxIndex, in addIndex order, up to pageSize
        /// rows, leaving out the periodNo 0 row. maxIndex is overwritten with each row's addIndex,
        /// so it ends at the last one returned and the next call resumes after it. For example,
        /// with maxIndex 5, pageSize 3 and rows at 6, 7 and 9, three items come back and maxIndex
        /// becomes 9. With no newer rows the list is empty and maxIndex is unchanged.
        /// </summary>
        public override List<PeriodAdd> getPeriodsAdd(ref long maxIndex, int pageSize)
        {
            List<PeriodAdd> items = new List<PeriodAdd>();
            using (MySqlCommand cmd = new MySqlCommand("select * from t_period where periodNo>0 and addIndex>" + maxIndex + " order by addIndex limit " + pageSize, conn))
            {
                using (MySqlDataReader r = cmd.ExecuteReader())
                {

                    while (r.Read())
                    {
                        // Numeric and date columns are parsed from their string form, so a null or
                        // non-numeric value throws instead of being skipped. The time window and
                        // weekDays columns are kept as raw strings.
                        items.Add(new PeriodAdd()
                        {
                            periodNo = Int32.Parse(r["periodNo"].ToString()),
                            nextPeriodNo = Int32.Parse(r["nextPeriodNo"].ToString()),
                            dateStart = DateTime.Parse(r["dateStart"].ToString()),
                            dateEnd = DateTime.Parse(r["dateEnd"].ToString()),
                            time1Start = r["time1Start"].ToString(),
                            time1End = r["time1End"].ToString(),
                            time2Start = r["time2Start"].ToString(),
                            time2End = r["time2End"].ToString(),
                            time3Start = r["time3Start"].ToString(),
                            time3End = r["time3End"].ToString(),
                            weekDays = r["weekDays"].ToString(),
                            monthTimes = Int32.Parse(r["monthTimes"].ToString()),
                            dayTimes = Int32.Parse(r["dayTimes"].ToString()),
                            time1Times = Int32.Parse(r["time1Times"].ToString()),
                            time2Times = Int32.Parse(r["time2Times"].ToString()),
                            time3Times = Int32.Parse(r["time3Times"].ToString())
                        });
                        // Because rows come in addIndex order, this is the largest index seen so
                        // far.
                        maxIndex = Util.ObjectToInt(r["addIndex"]);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Reads the addIndex of the t_period_del row with periodNo 0 into maxIndex and returns a
        /// single entry with id 0. It reads no other delete rows, and the passed-in maxIndex is
        /// replaced whatever its value was.
        /// </summary>
        public override List<PeriodDelete> getPeriodsDeleteMax(ref long maxIndex)
        {
            List<PeriodDelete> items = new List<PeriodDelete>();
            maxIndex = getColumn<int>("select addIndex from t_period_del where periodNo=0");
            items.Add(new PeriodDelete() { id = 0 });
            return items;
        }

        /// <summary>
        /// Uses the same paging as getPeriodsAdd, but over t_period_del. Only periodNo and addIndex
        /// are read, and each periodNo becomes an item id. maxIndex ends at the last row's
        /// addIndex, or stays as passed when nothing is newer. The periodNo 0 row is excluded here
        /// and is read by getPeriodsDeleteMax instead.
        /// </summary>
        public override List<PeriodDelete> getPeriodsDelete(ref long maxIndex, int pageSize)
        {
            List<PeriodDelete> items = new List<PeriodDelete>();
            using (MySqlCommand cmd = new MySqlCommand("select * from t_period_del where periodNo>0 and addIndex>" + maxIndex + " order by addIndex limit " + pageSize, conn))
            {
                using (MySqlDataReader r = cmd.ExecuteReader())
                {

                    while (r.Read())
                    {
                        items.Add(new PeriodDelete()
                        {
                            id = Int32.Parse(r["periodNo"].ToString())
                        });
                        // addIndex is parsed as Int32 here and widened to long on assignment.
                        maxIndex = Int32.Parse(r["addIndex"].ToString());
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Counts period changes still to be fetched: deletes after maxDel plus adds after maxAdd.
        /// When both marks are 0, pending deletes count as at most 1, in line with
        /// getPeriodsDeleteMax handing back a single entry for them. For example, 4 pending deletes
        /// and 2 adds give 3 rather than 6.
        /// </summary>
        public override int getPeriodsLostCount(long maxAdd, long maxDel)
        {
            int iCount = 0;
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            if (maxAdd == 0 && maxDel == 0)
            {
                cmd.CommandText = "select count(*) from t_period_del where periodNo>0";
                iCount = Int32.Parse(cmd.ExecuteScalar().ToString());
                if (iCount > 0) iCount = 1;
            }
            else
            {
                cmd.CommandText = "select count(*) from t_period_del where periodNo>0 and addIndex>" + maxDel;
                iCount = Int32.Parse(cmd.ExecuteScalar().ToString());
            }
            // Adds are counted from maxAdd in both branches.
            cmd.CommandText = "select count(*) from t_period where periodNo>0 and addIndex>" + maxAdd;
            iCount += Int32.Parse(cmd.ExecuteScalar().ToString());
            cmd.Dispose();
            return iCount;
        }

        /// <summary>
        /// True only when exactly one row has this qrcode. Zero rows and more than one both give
        /// false, since the count is compared as the text "1".
        /// </summary>
        public override bool isExistsQrcode(string qrcode)
        {
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from mqtt_qrcode where qrcode=@qrcode", conn))
            {
                cmd.Parameters.Add("@qrcode", MySqlDbType.VarChar, 50).Value = qrcode;
                return "1" == cmd.ExecuteScalar().ToString();
            }
        }

        /// <summary>
        /// Inserts the qrcode with times left to the table's default. It does not check for an
        /// existing row first; isExistsQrcode does that check.
        /// </summary>
        public override void addQrcode(string qrcode)
        {
            using (MySqlCommand cmd = new MySqlCommand("insert into mqtt_qrcode(qrcode) values(@qrcode)", conn))
            {
                cmd.Parameters.Add("@qrcode", MySqlDbType.VarChar, 50).Value = qrcode;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The increment happens in the database from the row's current value, with no read here.
        /// An unknown qrcode updates nothing and raises no error.
        /// </summary>
        public override void addQrcodeTimes(string qrcode)
        {
            using (MySqlCommand cmd = new MySqlCommand("update mqtt_qrcode set times=times+1 where qrcode=@qrcode", conn))
            {
                cmd.Parameters.Add("@qrcode", MySqlDbType.VarChar, 50).Value = qrcode;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first matching row's times, or -1 when no row has this qrcode.
        /// </summary>
        public override int getQrcodeTimes(string qrcode)
        {
            using (MySqlCommand cmd = new MySqlCommand("select times from mqtt_qrcode where qrcode=@qrcode", conn))
            {
                cmd.Parameters.Add("@qrcode", MySqlDbType.VarChar, 50).Value = qrcode;
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        return int.Parse(r["times"].ToString());
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// keyId is matched as its 8-digit uppercase hex text, so 255 becomes 000000FF, and BINARY
        /// makes the serial comparison case- and byte-exact. Only the first matching row is mapped;
        /// null means no match.
        /// </summary>
        public override mqtt_key getDeviceKey(string serial, long keyId, KeyType keyType = KeyType.IdentityId)
        {
            using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_key where serial=BINARY @serial and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType, conn))
            {
                cmd.Parameters.AddWithValue("@serial", serial);
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        return new mqtt_key()
                        {
                            id = int.Parse(r["id"].ToString()),
                            keyId = r["keyId"].ToString(),
                            keyType = int.Parse(r["keyType"].ToString()),
                            keyDate = r["keyDate"].ToString(),
                            addTime = int.Parse(r["addTime"].ToString()),
                            addIndex = int.Parse(r["addIndex"].ToString())
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True only when the count is exactly 1. With serialCaseSensitive false, BINARY is dropped
        /// and the serial compares under the column's collation, so a serial with different letter
        /// case can match.
        /// </summary>
        public override bool isExistsDeviceKey(string serial, long keyId, KeyType keyType = KeyType.IdentityId, bool serialCaseSensitive = true)
        {
            string sql;
            if (serialCaseSensitive)
            {
                sql = "select count(*) from mqtt_device_key where serial=BINARY @serial and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType;
            }
            else
            {
                sql = "select count(*) from mqtt_device_key where serial=@serial and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType;
            }
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@serial", serial);
                return 1 == int.Parse(cmd.ExecuteScalar().ToString());
            }
        }

        /// <summary>
        /// Adds a key row for the device with this serial and moves the device's add1 counter
        /// forward. It returns false without touching the database when keyId is 0 or negative, and
        /// also returns false when no device has this serial. The new row's addIndex is add1 + 1,
        /// and add1 is then set to that value. For example, add1 10 gives a row with addIndex 11
        /// and leaves add1 at 11.
        /// </summary>
        public override bool addDeviceKey(string serial, long consumerId, long keyId, KeyType keyType, DateTime keyDate, int periodNo, bool blacklist = false)
        {

            string keyIdHex = keyId.ToString("X8");
            if (keyId > 0)
            {
                using (MySqlCommand cmd = new MySqlCommand("select id,add1 from mqtt_device where serial=BINARY @serial", conn))
                {
                    cmd.Parameters.AddWithValue("@serial", serial);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return false;
                        int deviceId = int.Parse(r["id"].ToString());
                        int addIndex = int.Parse(r["add1"].ToString()) + 1;
                        // The reader must be closed before the same command and connection run the
                        // insert, since a MySQL connection allows only one open reader at a time.
                        r.Close();
                        // Clearing removes the earlier @serial so it can be added again with a
                        // declared size alongside the insert's other parameters.
                        cmd.Parameters.Clear();
                        cmd.CommandText = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,floorNo,periodNo,addTime,addIndex,blacklist,faceRegStatus) values(@deviceId,@serial,@consumerId,@keyId,@keyType,@keyDate,0,@periodNo,@addTime,@addIndex,@blacklist,0)";
                        cmd.Parameters.Add("@deviceId", MySqlDbType.Int32).Value = deviceId;
                        cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                        cmd.Parameters.Add("@consumerId", MySqlDbType.Int32).Value = consumerId;
                        cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = keyIdHex;
                        cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)keyType;
                        // keyDate is stored as 14 digits: year, month, day, hour, minute and
                        // second.
                        cmd.Parameters.Add("@keyDate", MySqlDbType.VarChar, 20).Value = keyDate.ToString("yyyyMMddHHmmss");
                        cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = periodNo;
                        cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                        cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = addIndex;
                        cmd.Parameters.Add("@blacklist", MySqlDbType.Int32).Value = blacklist ? 1 : 0;
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        // add1 is written back only after the insert has run, so an insert that
                        // throws leaves the counter where it was.
                        cmd.CommandText = "update mqtt_device set add1=" + addIndex + " where serial=BINARY @serial";
                        cmd.Parameters.AddWithValue("@serial", serial);
                        cmd.ExecuteNonQuery();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Follows the same flow as the DateTime overload, except that the keyDate column receives
        /// cardNo instead of a formatted date. An unknown serial closes the reader and returns
        /// false.
        /// </summary>
        public override bool addDeviceKey(string serial, long consumerId, long keyId, KeyType keyType, long cardNo, int periodNo, bool blacklist = false)
        {
            string keyIdHex = keyId.ToString("X8");
            if (keyId > 0)
            {
                using (MySqlCommand cmd = new MySqlCommand("select id,add1 from mqtt_device where serial=BINARY @serial", conn))
                {
                    cmd.Parameters.AddWithValue("@serial", serial);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            int deviceId = int.Parse(r["id"].ToString());
                            int addIndex = int.Parse(r["add1"].ToString()) + 1;
                            r.Close();
                            cmd.Parameters.Clear();
                            cmd.CommandText = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,floorNo,periodNo,addTime,addIndex,blacklist,faceRegStatus) values(@deviceId,@serial,@consumerId,@keyId,@keyType,@keyDate,0,@periodNo,@addTime,@addIndex,@blacklist,0)";
                            cmd.Parameters.Add("@deviceId", MySqlDbType.Int32).Value = deviceId;
                            cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                            cmd.Parameters.Add("@consumerId", MySqlDbType.Int32).Value = consumerId;
                            cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = keyIdHex;
                            cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)keyType;
                            cmd.Parameters.Add("@keyDate", MySqlDbType.VarChar, 20).Value = cardNo;
                            cmd.Parameters.Add("@periodNo", MySqlDbType.Int32).Value = periodNo;
                            cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                            cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = addIndex;
                            cmd.Parameters.Add("@blacklist", MySqlDbType.Int32).Value = blacklist ? 1 : 0;
                            cmd.ExecuteNonQuery();
                            cmd.Parameters.Clear();
                            cmd.CommandText = "update mqtt_device set add1=" + addIndex + " where serial=BINARY @serial";
                            cmd.Parameters.AddWithValue("@serial", serial);
                            cmd.ExecuteNonQuery();
                            return true;
                        }
                        r.Close();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes one key from a device and leaves a tombstone for sync. It acts only when exactly
        /// one live row matches the serial, hex keyId and keyType. Otherwise, or for a keyId of 0
        /// or below, it returns false and changes nothing. The tombstone in mqtt_device_key_del
        /// gets addIndex del1 + 1, and the device's del1 is set to the same value; for example,
        /// del1 7 gives 8 on both.
        /// </summary>
        public override bool deleteDeviceKey(string serial, long keyId, KeyType keyType, bool needDeleteKey = true)
        {
            if (keyId <= 0) return false;
            string keyIdHex = keyId.ToString("X8");
            int intKeyType = (int)keyType;
            bool needDelete = false;
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from mqtt_device_key where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + intKeyType, conn))
            {
                cmd.Parameters.AddWithValue("@serial", serial);
                if (1 == int.Parse(cmd.ExecuteScalar().ToString()))
                {
                    cmd.CommandText = "select count(*) from mqtt_device_key_del where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + intKeyType;
                    // A key deleted before already has a tombstone, which is updated in place
                    // rather than inserted again, so this method adds no second tombstone for the
                    // same serial, keyId and keyType.
                    bool isFirstDelete = int.Parse(cmd.ExecuteScalar().ToString()) == 0;
                    cmd.CommandText = "select del1 from mqtt_device where serial=BINARY @serial";
                    int addIndex = int.Parse(cmd.ExecuteScalar().ToString()) + 1;
                    if (isFirstDelete)
                    {
                        // The insert reuses the @serial parameter still on the command from the
                        // count queries, which is why parameters are not cleared before this
                        // branch.
                        cmd.CommandText = "insert into mqtt_device_key_del(serial,keyId,keyType,addTime,addIndex) values(@serial,@keyId,@keyType,@addTime,@addIndex)";
                        cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = keyIdHex;
                        cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = intKeyType;
                    }
                    else
                    {
                        cmd.CommandText = "update mqtt_device_key_del set addTime=@addTime,addIndex=@addIndex where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + intKeyType;
                    }
                    cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                    cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = addIndex;
                    cmd.ExecuteNonQuery();
                    // Parameters are rebuilt with only @serial, which both the del1 update and the
                    // key delete need.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@serial", serial);
                    cmd.CommandText = "update mqtt_device set del1=" + addIndex + " where serial=BINARY @serial";
                    cmd.ExecuteNonQuery();
                    // The live row is deleted last, after the tombstone and counter are in place.
                    cmd.CommandText = "delete from mqtt_device_key where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + intKeyType;
                    cmd.ExecuteNonQuery();
                    needDelete = true;
                }
            }
            // This runs after the command is disposed. When no device holds this keyId and keyType
            // any more, deleteKey is called for it; passing needDeleteKey as false skips the
            // check.
            if (needDelete && needDeleteKey)
            {
                int cnt = getColumn<int>("select count(*) from mqtt_device_key where keyId='" + keyIdHex + "' and keyType=" + intKeyType);
                if (cnt == 0) deleteKey(keyId, keyType);
            }
            return needDelete;
        }

        /// <summary>
        /// True when one or more name rows match. The message type is stored in the keyType column
        /// of mqtt_device_user_message.
        /// </summary>
        public override bool isExistsDeviceKeyName(string serial, long keyId, MessageType messageType = MessageType.Text)
        {
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from mqtt_device_user_message where serial=BINARY @serial and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)messageType, conn))
            {
                cmd.Parameters.AddWithValue("@serial", serial);
                return 1 <= int.Parse(cmd.ExecuteScalar().ToString());
            }
        }

        /// <summary>
        /// Adds a display name for the key using add3. The row gets add3 + 1, and the device's add3
        /// is set to the same value. For example, if add3 is 10, the row and add3 both get 11.
        /// Returns false when keyId is 0 or negative, or when the serial is unknown.
        /// </summary>
        public override bool addDeviceKeyName(string serial, long keyId, MessageType messageType, string keyName)
        {

            string keyIdHex = keyId.ToString("X8");
            if (keyId > 0)
            {
                using (MySqlCommand cmd = new MySqlCommand("select id,add3 from mqtt_device where serial=BINARY @serial", conn))
                {
                    cmd.Parameters.AddWithValue("@serial", serial);
                    using (MySqlDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            int deviceId = int.Parse(r["id"].ToString());
                            int addIndex = int.Parse(r["add3"].ToString());
                            // Closing the reader frees the connection for the insert and update
                            // that follow on the same command.
                            r.Close();
                            cmd.Parameters.Clear();
                            cmd.CommandText = "insert into mqtt_device_user_message(deviceId,serial,keyId,keyType,content,addTime,addIndex) values(@deviceId,@serial,@keyId,@keyType,@content,@addTime,@addIndex)";
                            cmd.Parameters.Add("@deviceId", MySqlDbType.Int32).Value = deviceId;
                            cmd.Parameters.Add("@serial", MySqlDbType.VarChar, 20).Value = serial;
                            cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = keyIdHex;
                            cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)messageType;
                            cmd.Parameters.Add("@content", MySqlDbType.VarChar, 20).Value = keyName;
                            cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                            cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = addIndex + 1;
                            cmd.ExecuteNonQuery();
                            cmd.Parameters.Clear();
                            cmd.CommandText = "update mqtt_device set add3=" + (addIndex + 1) + " where serial=BINARY @serial";
                            cmd.Parameters.AddWithValue("@serial", serial);
                            cmd.ExecuteNonQuery();
                            return true;
                        }
                        r.Close();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes every name row for the serial, hex keyId and message type, and leaves or
        /// refreshes one tombstone in mqtt_device_user_message_del. The tombstone gets del3 + 1,
        /// and the device's del3 is set to that value. Returns false for a keyId of 0 or below, and
        /// when no name row matches. Unlike deleteDeviceKey, there is no follow-up cleanup call.
        /// </summary>
        public override bool deleteDeviceKeyName(string serial, long keyId, MessageType messageType)
        {
            if (keyId <= 0) return false;
            string keyIdHex = keyId.ToString("X8");
            int intKeyType = (int)messageType;
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from mqtt_device_user_message where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + (int)messageType, conn))
            {
                cmd.Parameters.AddWithValue("@serial", serial);
                if (1 <= int.Parse(cmd.ExecuteScalar().ToString()))
                {
                    cmd.CommandText = "select count(*) from mqtt_device_user_message_del where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + (int)messageType;
                    bool isFirstDelete = int.Parse(cmd.ExecuteScalar().ToString()) == 0;
                    cmd.CommandText = "select del3 from mqtt_device where serial=BINARY @serial";
                    int addIndex = int.Parse(cmd.ExecuteScalar().ToString());
                    addIndex++;
                    // Parameters are reset to just @serial before either branch, and the tombstone
                    // statement, the del3 update and the final delete then all run with this same
                    // parameter set.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@serial", serial);
                    if (isFirstDelete)
                    {
                        cmd.CommandText = "insert into mqtt_device_user_message_del(serial,keyId,keyType,addTime,addIndex) values(@serial,@keyId,@keyType,@addTime,@addIndex)";
                        cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = keyIdHex;
                        cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)messageType;
                    }
                    else
                    {
                        cmd.CommandText = "update mqtt_device_user_message_del set addTime=@addTime,addIndex=@addIndex where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + (int)messageType;
                    }
                    cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                    cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = addIndex;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "update mqtt_device set del3=" + addIndex + " where serial=BINARY @serial";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "delete from mqtt_device_user_message where serial=BINARY @serial and keyId='" + keyIdHex + "' and keyType=" + (int)messageType;
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts only rows whose keyType equals Constants.key_type, so other key types on the
        /// device are not included.
        /// </summary>
        public override int getDeviceKeyCount(string serial)
        {
            using (MySqlCommand cmd = new MySqlCommand("select count(*) from mqtt_device_key where serial=BINARY @serial and keyType=" + (int)Constants.key_type, conn))
            {
                cmd.Parameters.AddWithValue("@serial", serial);
                return int.Parse(cmd.ExecuteScalar().ToString());
            }
        }

        /// <summary>
        /// Makes the device serialTo a copy of serialFrom for keys and names. Serials are escaped
        /// with MySqlHelper.EscapeString because they are placed inside quoted SQL literals rather
        /// than parameters. The target takes the source's add1, del1, add3 and del3, so its
        /// counters line up with the copied addIndex values, and its lastadd1 and lastdel1 are
        /// reset to 0.
        /// </summary>
        public override void copyDeviceKeys(string serialFrom, string serialTo)
        {
            string fromSql = MySqlHelper.EscapeString(serialFrom);
            string toSql = MySqlHelper.EscapeString(serialTo);
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                // The target keeps its own id, which is written into every copied row, so those
                // rows point at serialTo's device rather than the source's.
                int deviceId = getColumn<int>(cmd, "select id from mqtt_device where serial=BINARY'" + toSql + "'");
                DataRow dr = getRow(cmd, "select * from mqtt_device where serial=BINARY'" + fromSql + "'");
                int add1 = int.Parse(dr["add1"].ToString());
                int add3 = int.Parse(dr["add3"].ToString());
                int del1 = int.Parse(dr["del1"].ToString());
                int del3 = int.Parse(dr["del3"].ToString());
                exec(cmd, "update mqtt_device set add1=" + add1 + ",del1=" + del1 + ",add3=" + add3 + ",del3=" + del3 + ",lastadd1=0,lastdel1=0 where serial=BINARY'" + toSql + "'");
                // Everything the target held is cleared first: keys, key tombstones, pic records,
                // records, names and name tombstones. Source tombstones are not copied, so the
                // target ends with none.
                exec(cmd, "delete from mqtt_device_key where serial=BINARY'" + toSql + "'");
                exec(cmd, "delete from mqtt_device_key_del where serial=BINARY'" + toSql + "'");
                exec(cmd, "delete from mqtt_pic_record where serial=BINARY'" + toSql + "'");
                exec(cmd, "delete from mqtt_record where serial=BINARY'" + toSql + "'");
                exec(cmd, "delete from mqtt_device_user_message where serial=BINARY'" + toSql + "'");
                exec(cmd, "delete from mqtt_device_user_message_del where serial=BINARY'" + toSql + "'");

                // Copied rows keep the source's addIndex, addTime and other columns; only deviceId
                // and serial are replaced.
                String sql = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,addTime,addIndex,startDate,floorNo,periodNo,blacklist,faceRegStatus)";
                sql += " select " + deviceId + ",'" + toSql + "',consumerId,keyId,keyType,keyDate,addTime,addIndex,startDate,floorNo,periodNo,blacklist,faceRegStatus from mqtt_device_key where serial=BINARY'" + fromSql + "'";
                exec(cmd, sql);

                sql = "insert into mqtt_device_user_message(deviceId,serial,keyId,keyType,content,addTime,addIndex)";
                sql += " select " + deviceId + ",'" + toSql + "',keyId,keyType,content,addTime,addIndex from mqtt_device_user_message where serial=BINARY'" + fromSql + "'";
                exec(cmd, sql);

            }
        }

    }
}
