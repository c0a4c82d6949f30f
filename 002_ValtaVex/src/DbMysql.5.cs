/*
 * Reads and writes key, device-key, access-record and attendance settings for the DbMysql class
 * through its shared connection conn. Key ids are formatted with X8 (uppercase hex padded to at
 * least eight digits) before they are compared with keyId or cardno columns. Per-device rows are
 * matched by serial using BINARY, so serial matching is case-sensitive. Device key rows and
 * user-message rows carry an addIndex that mirrors the add1 and add3 counters on mqtt_device:
 * copyDeviceKeys advances those counters and clearDeviceKeys resets them. Record queries join
 * consumers, groups and keys, page with LIMIT offset,count, and map rows to mqtt_record through
 * getRecords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {
        /// <summary>
        /// Null becomes an empty string before escaping, so callers can pass a null serial or
        /// keyword. MySqlHelper.EscapeString escapes quote and backslash characters so the result
        /// can be placed between single quotes in the SQL text.
        /// </summary>
        private static string escapeSql(string value)
        {
          return MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>
        /// Copies the key rows and user-message rows for each id in keyIds from device serialFrom
        /// to device serialTo, and returns the ids that were not copied. An id is added to the list
        /// when the target already has that key or when an insert affects no rows. The key check
        /// and the message copy run separately, so one id can appear more than once in the list.
        /// </summary>
        public override List<long> copyDeviceKeys(string serialFrom, string serialTo, long[] keyIds)
        {
            List<long> lsFailed = new List<long>();
            string sTo = escapeSql(serialTo);
            string sFrom = escapeSql(serialFrom);
            // Reads the target device's id and its add1 and add3 counters. These counters hold the
            // last addIndex used for keys and for messages, and every copied row takes the next
            // number.
            using(MySqlCommand cmd = new MySqlCommand("select id,add1,add3 from mqtt_device where serial=BINARY'" + sTo + "'", conn))
            {
              int nDeviceId, nAddIndex, nMsgAddIndex;
              using (MySqlDataReader drd = cmd.ExecuteReader())
              {
                drd.Read();
                nDeviceId = int.Parse(drd["id"].ToString());
                nAddIndex = int.Parse(drd["add1"].ToString());
                nMsgAddIndex = int.Parse(drd["add3"].ToString());
              }
              string sql;
              DataRow drow;
              DataTable dtKeys;

              foreach (long l in keyIds)
              {
                // Converts the id to the stored text form. For example, 255 becomes "000000FF".
                string keyid = l.ToString("X8");
                cmd.CommandText = "select count(*) from mqtt_device_key where serial=BINARY'" + sTo + "' and keyId='" + keyid + "'";
                // If the target device already has this key, no key rows are copied. The message
                // copy further down still runs for this id.
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                  // Loads every source-device row for this key id. More than one row comes back
                  // when the key is stored under several key types.
                  dtKeys = getRows(cmd, "select "+nDeviceId+",'"+sTo+"',consumerId,keyId,keyType,keyDate,addTime,startDate,floorNo,periodNo,blacklist,faceRegStatus from mqtt_device_key where serial=BINARY'" + sFrom + "' and keyId='" + keyid + "'");
                  for (int i = 0; i < dtKeys.Rows.Count; i++)
                  {
                    // The counter is incremented before the insert. For example, with add1 = 5 and
                    // two rows copied, the rows get addIndex 6 and 7, and 7 is written back to
                    // add1.
                    nAddIndex++;
                    drow = dtKeys.Rows[i];
                    sql = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,addTime,addIndex,startDate,floorNo,periodNo,blacklist,faceRegStatus)";
                    // Numeric columns go into the SQL text as they are. The two text columns read
                    // from the source row are escaped again because they are placed between
                    // quotes.
                    sql += " values(" + nDeviceId + ",'" + sTo + "'," + drow["consumerId"] + ",'" + escapeSql(drow["keyId"].ToString()) + "'," + drow["keyType"] + ",'" + escapeSql(drow["keyDate"].ToString()) + "',";
                    sql += drow["addTime"] + "," + nAddIndex + "," + drow["startDate"] + "," + drow["floorNo"] + "," + drow["periodNo"] + "," + drow["blacklist"] + "," + drow["faceRegStatus"] + ")";
                    cmd.CommandText = sql;
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                      lsFailed.Add(l);
                      // Undoes the increment when nothing was inserted. This keeps the indexes
                      // continuous and keeps the final add1 equal to the last row actually
                      // written.
                      nAddIndex--;
                    }
                  }
                }
                else
                {
                  lsFailed.Add(l);
                }

                // Messages follow the same scheme as keys, using add3 as their counter, and they
                // are checked against the target device independently of the key result.
                cmd.CommandText = "select count(*) from mqtt_device_user_message where serial=BINARY'" + sTo + "' and keyId='" + keyid + "'";
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                  dtKeys = getRows(cmd, "select " + nDeviceId + ",'" + sTo + "',keyId,keyType,content,addTime from mqtt_device_user_message where serial=BINARY'" + sFrom + "' and keyId='" + keyid + "'");
                  for (int i = 0; i < dtKeys.Rows.Count; i++)
                  {
                    nMsgAddIndex++;
                    drow = dtKeys.Rows[i];
                    sql = "insert into mqtt_device_user_message(deviceId,serial,keyId,keyType,content,addTime,addIndex)";
                    sql += " values(" + nDeviceId + ",'" + sTo + "','" + escapeSql(drow["keyId"].ToString()) + "'," + drow["keyType"] + ",'" + escapeSql(drow["content"].ToString()) + "'," + drow["addTime"] + "," + nMsgAddIndex + ")";
                    cmd.CommandText = sql;
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                      lsFailed.Add(l);
                      // Rolls back the message counter for a failed insert, the same way the key
                      // loop does.
                      nMsgAddIndex--;
                    }
                  }
                }
              }
              // Both counters are written once, after every key id has been processed.
              cmd.CommandText = "update mqtt_device set add1=" + nAddIndex + ",add3=" + nMsgAddIndex + " where serial=BINARY'" + sTo + "'";
              cmd.ExecuteNonQuery();
            }
          return lsFailed;
        }

        /// <summary>
        /// Searches mqtt_device_key across all devices for this key id and type. It returns true
        /// and the serial of the first match found, or false and an empty serial when there is no
        /// match.
        /// </summary>
        public override bool isExistsKey(long keyId, KeyType keyType,out string serial)
        {
          using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_key where keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType+" limit 1", conn))
          {
            using (MySqlDataReader drd = cmd.ExecuteReader())
            {
              bool bRet = drd.Read();
              serial = bRet ? drd["serial"].ToString():"";
              return bRet;
            }
          }
        }

        /// <summary>
        /// Reads the t_key row for this key id and type and returns null when none exists. keyDate
        /// is kept as the stored string, not parsed.
        /// </summary>
        public override mqtt_key getKey(long keyId, KeyType keyType = KeyType.IdentityId)
        {
          using (MySqlCommand cmd = new MySqlCommand("select * from t_key where keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType, conn))
          {
            using (MySqlDataReader drd = cmd.ExecuteReader())
            {
              if (drd.Read())
              {
                return new mqtt_key() { id = int.Parse(drd["id"].ToString()), keyId = drd["keyId"].ToString(), keyType = int.Parse(drd["keyType"].ToString()),
                keyDate = drd["keyDate"].ToString(),addTime = int.Parse(drd["addTime"].ToString()),addIndex = int.Parse(drd["addIndex"].ToString())};
              }
            }
          }
          return null;
        }

        /// <summary>
        /// Counts matching t_key rows and returns true only when the count is exactly one.
        /// </summary>
        public override bool isExistsKey(long keyId, KeyType keyType = KeyType.IdentityId)
        {
          using (MySqlCommand cmd = new MySqlCommand("select count(*) from t_key where keyId='" + keyId.ToString("X8") + "'"+" and keyType=" + (int)keyType, conn))
          {
            return 1 == int.Parse(cmd.ExecuteScalar().ToString());
          }
        }

        /// <summary>
        /// Inserts the key into t_key only when keyId is positive and isExistsKey finds no existing
        /// row; otherwise it returns false. In this overload the card number is stored in keyDate,
        /// addIndex starts at 0, and addTime is the value from Util.GetUTCSeconds.
        /// </summary>
        public override bool addKey(long consumerId, long keyId, KeyType keyType, long cardNo)
        {
          String sKeyId = keyId.ToString("X8");
          if (keyId > 0 && !isExistsKey(keyId, keyType))
          {
              using (MySqlCommand cmd = new MySqlCommand("insert into t_key(consumerId,keyId,keyType,keyDate,addTime,addIndex) values(@consumerId,@keyId,@keyType,@keyDate,@addTime,@addIndex)", conn))
              {
                  cmd.Parameters.Add("@consumerId", MySqlDbType.Int32).Value = consumerId;
                  cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = sKeyId;
                  cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)keyType;
                  cmd.Parameters.Add("@keyDate", MySqlDbType.VarChar,20).Value = cardNo;
                  cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
                  cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = 0;
                  cmd.ExecuteNonQuery();
                  return true;
              }
          }
          else return false;
        }

        public override bool addKey(long consumerId, long keyId, KeyType keyType, DateTime keyDate)
        {
          String sKeyId = keyId.ToString("X8");
          if (keyId > 0 && !isExistsKey(keyId, keyType))
          {
            using (MySqlCommand cmd = new MySqlCommand("insert into t_key(consumerId,keyId,keyType,keyDate,addTime,addIndex) values(@consumerId,@keyId,@keyType,@keyDate,@addTime,@addIndex)", conn))
            {
              cmd.Parameters.Add("@consumerId", MySqlDbType.Int32).Value = consumerId;
              cmd.Parameters.Add("@keyId", MySqlDbType.VarChar, 10).Value = sKeyId;
              cmd.Parameters.Add("@keyType", MySqlDbType.Byte).Value = (int)keyType;
              // keyDate is stored as a 14-digit string running from the year down to the second.
              cmd.Parameters.Add("@keyDate", MySqlDbType.VarChar, 20).Value = keyDate.ToString("yyyyMMddHHmmss");
              cmd.Parameters.Add("@addTime", MySqlDbType.Int32).Value = Util.GetUTCSeconds();
              cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = 0;
              cmd.ExecuteNonQuery();
              return true;
            }
          }
          else return false;
        }

        /// <summary>
        /// Deletes every t_key row with this id and type. It returns true whether or not any row
        /// was removed.
        /// </summary>
        public override bool deleteKey(long keyId,KeyType keyType)
        {
          String sKeyId = keyId.ToString("X8");
          int nKeyType = (int)keyType;
          exec("delete from t_key where keyId='" + sKeyId + "' and keyType=" + nKeyType);
          return true;
        }

        /// <summary>
        /// Registers a consumer on one device. If cardNo is positive, the card is added first as a
        /// CardNo key. The consumer id itself is then added as a key of Constants.key_type. Each
        /// key goes to t_key and to the device, and the consumer's name is added as a text message
        /// and an audio message. addKey's false result is ignored and every device step is skipped
        /// when it already exists, so calling this again fills in only the missing rows.
        /// </summary>
        public override void addKey(string serial, long consumerId, string consumerName, long cardNo, long keyId, KeyType keyType, DateTime keyDate,int periodNo=0,bool blacklist=false)
        {
          //未设备存储大卡，则卡存到t_key中
          if (cardNo > 0)
          {
            //先加载大卡
            addKey(consumerId, cardNo, KeyType.CardNo, keyDate);
            if (!isExistsDeviceKey(serial, cardNo, KeyType.CardNo, true))
            {
              addDeviceKey(serial, consumerId, cardNo, KeyType.CardNo, keyDate, periodNo, blacklist);
            }
          }

          //t_key新增uid
          addKey(consumerId, consumerId, Constants.key_type, keyDate);
          // The consumer id is used as the key id here, so the device key and the name messages
          // share the same id.
          if (!isExistsDeviceKey(serial, consumerId, Constants.key_type, true))
          {
            addDeviceKey(serial, consumerId, consumerId, Constants.key_type, keyDate, periodNo, blacklist);
          }

          //增加名字语音播报名字
          if (!isExistsDeviceKeyName(serial,consumerId,MessageType.Text))
          {
            // The same consumerName is stored for both the text message and the audio message.
            addDeviceKeyName(serial,consumerId,MessageType.Text,consumerName);
          }
          if (!isExistsDeviceKeyName(serial, consumerId, MessageType.Audio))
          {
            addDeviceKeyName(serial, consumerId, MessageType.Audio, consumerName);
          }
        }

        /// <summary>
        /// Removes a consumer's device key, its card key when cardNo is positive, and both name
        /// messages from one device. Rows in t_key are left in place. Name rows are looked up by
        /// keyId, which matches the rows the composite addKey created when keyId is the consumer
        /// id.
        /// </summary>
        public override void deleteDeviceKey(string serial,long cardNo,long keyId,KeyType keyType)
        {
          deleteDeviceKey(serial, keyId, keyType, true);
          if (cardNo > 0) { deleteDeviceKey(serial, cardNo, KeyType.CardNo, true); }
          deleteDeviceKeyName(serial, keyId, MessageType.Text);
          deleteDeviceKeyName(serial, keyId, MessageType.Audio);
        }

        public override void clearDeviceKeys(string serial)
        {
          using (MySqlCommand cmd = new MySqlCommand("delete from mqtt_device_key where serial=BINARY @serial", conn))
          {
            cmd.Parameters.AddWithValue("@serial", serial ?? "");
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from mqtt_device_key_del where serial=BINARY @serial";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from mqtt_device_user_message where serial=BINARY @serial";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from mqtt_device_user_message_del where serial=BINARY @serial";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from mqtt_record where serial=BINARY @serial";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from mqtt_pic_record where serial=BINARY @serial";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "delete from mqtt_message where serial=BINARY @serial";
            cmd.ExecuteNonQuery();
            // With the counters back at zero, the next key or message added to this device starts
            // again at addIndex 1.
            cmd.CommandText = "update mqtt_device set add1=0,del1=0,add3=0,del3=0,lastadd1=0,lastdel1=0 where serial=BINARY @serial";
            cmd.ExecuteNonQuery();
          }
        }
        /// <summary>
        /// Passes the newest mqtt_record row (highest id) to getColumn, either for one device or
        /// across all devices when serial is null or empty.
        /// </summary>
        public override long getNewOpenRecordId(string serial)
        {
          if (!string.IsNullOrEmpty(serial))
          {
            return getColumn<long>("select * from mqtt_record where serial=BINARY'" + escapeSql(serial) + "' order by id desc limit 1");
          }
          else
          {
            return getColumn<long>("select * from mqtt_record order by id desc limit 1");
          }
        }

        /// <summary>
        /// Returns at most ten records with id greater than lastId that can be matched to a
        /// consumer. Results are ordered by dateTime, newest first, not by id. The condition
        /// a.id&gt;1 leaves out consumer ids 0 and 1.
        /// </summary>
        public override List<mqtt_record> queryNewRecords(string serial, long lastId)
        {
          string sql = "select a.*,b.f_GroupName,c.id as recordId,c.serial,c.cardNo as keyId,c.doorno as keyType,c.`dateTime`,c.status ";
          sql += "from t_consumer as a,t_group as b,mqtt_record as c,t_key as d ";
          // The record's doorno chooses which key type to join: doorno 6 pairs with
          // Constants.key_type keys and doorno 1 pairs with keyType 3 keys. The query then exposes
          // doorno under the name keyType.
          sql += "where b.id=a.f_GroupID and c.cardno=d.keyId and ((c.doorno=6 and d.keyType=" + (int)Constants.key_type + ") or (c.doorno=1 and d.keyType=3)) and d.consumerId=a.id and a.id>1";
          if (!string.IsNullOrEmpty(serial))
          {
            sql += " and c.serial=BINARY'" + escapeSql(serial) + "'";
          }
          sql += " and c.id>" + lastId.ToString();
          sql += " order by c.`datetime` desc limit 10";
          return getRecords<mqtt_record>(sql, (rs) =>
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

        public override long getNewOpenKeyId(string serial, long lastId,RecordType type = RecordType.CardNo)
        {
          // Takes the newest cardno of the given record type after lastId for this device, and
          // converts the hex text to a number with Util.HexToLong.
          return Util.HexToLong(getColumn<string>("select cardno from mqtt_record where serial=BINARY'" + escapeSql(serial) + "' and doorno=" + (int)type + " and id>" + lastId + " order by id desc limit 1"), true);
        }

        /// <summary>
        /// Returns up to count device records with doorno below 15 and id greater than lastId, in
        /// ascending id order. Because of that order, the last id of one batch can be passed as
        /// lastId to get the next batch.
        /// </summary>
        public override List<mqtt_record> queryRecords(string serial, int lastId, int count = 20)
        {
          string sql = "select * from mqtt_record where doorno<15 and serial=BINARY'" + escapeSql(serial) + "' and id>" + lastId + " order by id limit "+count;
          return getRecords<mqtt_record>(sql, (rs) =>
          {
            return new mqtt_record()
            {
              id = long.Parse(rs["id"].ToString()),
              keyId = rs["cardno"].ToString(),
              keyType = int.Parse(rs["doorno"].ToString()),
              addTime = long.Parse(rs["dateTime"].ToString()),
              status = int.Parse(rs["status"].ToString())
            };
          });
        }

        /// <summary>
        /// Deletes every record of this device with id up to and including lastId. Passing the last
        /// id of a processed queryRecords batch removes that batch and all older rows.
        /// </summary>
        public override void deleteRecords(string serial, int lastId)
        {
          using (MySqlCommand cmd=new MySqlCommand("delete from mqtt_record where serial=BINARY @serial and id<="+lastId,conn))
          {
            cmd.Parameters.AddWithValue("@serial", serial ?? "");
            cmd.ExecuteNonQuery();
          }
        }

        //查询有人脸识别抓拍图的开门记录
        public override int queryPicRecordCount(string serial, string keyword, int pageSize)
        {
          // Counts picture records that match a consumer through a key whose type is
          // Constants.key_type or 3. It applies the same keyword and serial filters as
          // queryPicRecords, so the count agrees with the pages returned.
          string sql = "select  count(*) from t_consumer as a,t_group as b,mqtt_pic_record as c,t_key as d ";
          sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType in(" + (int)Constants.key_type + ",3) and d.keyType in(" + (int)Constants.key_type + ",3) and d.consumerId=a.id and a.id>1";
          // A keyword matches an exact consumer number, part of a consumer name or group name, or
          // a card number when the keyword converts to a positive long. The keyword is escaped
          // once and that escaped value is reused in every clause.
          if (!string.IsNullOrEmpty(keyword))
          {
            keyword = escapeSql(keyword);
            sql += " and (a.f_ConsumerNo='" + keyword + "'";
            sql += " or a.f_ConsumerName like '%" + keyword + "%'";
            long lKeyword = Util.ObjectToLong(keyword);
            if (lKeyword > 0) sql += " or a.f_CardNo=" + lKeyword;
            sql += " or b.f_GroupName like '%" + keyword + "%')";
          }
          if (!string.IsNullOrEmpty(serial))
            sql += " and c.serial=BINARY'" + escapeSql(serial) + "'";
          return getColumn<int>(sql);
        }
        public override List<mqtt_record> queryPicRecords(string serial, string keyword, int pageIndex, int pageSize)
        {
          string sql = "select a.*,b.f_GroupName,c.id as recordId,c.serial,c.keyId,c.keyType,c.recordTime,c.picName ";
          sql += "from t_consumer as a,t_group as b,mqtt_pic_record as c,t_key as d ";
          sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType in(" + (int)Constants.key_type + ",3) and d.keyType in(" + (int)Constants.key_type + ",3) and d.consumerId=a.id and a.id>1";
          if (!string.IsNullOrEmpty(keyword))
          {
            keyword = escapeSql(keyword);
            sql += " and (a.f_ConsumerNo='" + keyword + "'";
            sql += " or a.f_ConsumerName like '%" + keyword + "%'";
            long lKeyword = Util.ObjectToLong(keyword);
            if (lKeyword > 0) sql += " or a.f_CardNo=" + lKeyword;
            sql += " or b.f_GroupName like '%" + keyword + "%')";
          }
          if (!string.IsNullOrEmpty(serial))
            sql += " and c.serial=BINARY'" + escapeSql(serial) + "'";
          // pageIndex starts at 1. For example, pageIndex 3 with pageSize 20 produces LIMIT 40,20,
          // which skips 40 rows and returns the next 20.
          sql += " order by c.recordTime desc limit " + (pageIndex - 1) * pageSize + "," + pageSize;
          return getRecords<mqtt_record>(sql, (rs) =>
          {
            return new mqtt_record()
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

        /// <summary>
        /// normalRecord selects records with doorno below 15; false selects doorno 15 and above.
        /// queryRecords applies the same split, and only Constants.key_type keys are joined.
        /// </summary>
        public override int queryRecordCount(string serial, string keyword, int pageSize, bool normalRecord = true)
        {
          string sql = "select count(*) from t_consumer as a,t_group as b,mqtt_record as c,t_key as d ";
          sql += "where b.id=a.f_GroupID and c.cardno=d.keyId and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
          if (normalRecord) { sql += " and c.doorno<15"; } else { sql += " and c.doorno>=15"; }
          if (!string.IsNullOrEmpty(keyword))
          {
            keyword = escapeSql(keyword);
            sql += " and (a.f_ConsumerNo='" + keyword + "'";
            sql += " or a.f_ConsumerName like '%" + keyword + "%'";
            long lKeyword = Util.ObjectToLong(keyword);
            if (lKeyword > 0) sql += " or a.f_CardNo=" + lKeyword;
            sql += " or b.f_GroupName like '%" + keyword + "%')";
          }
          if (!string.IsNullOrEmpty(serial))
            sql += " and c.serial=BINARY'" + escapeSql(serial) + "'";
          return getColumn<int>(sql);
        }
        public override List<mqtt_record> queryRecords(string serial, string keyword, int pageIndex, int pageSize, bool normalRecord = true)
        {
          string sql = "select a.*,b.f_GroupName,c.id as recordId,c.serial,c.cardNo as keyId,c.doorno as keyType,c.`dateTime`,c.status ";
          sql += "from t_consumer as a,t_group as b,mqtt_record as c,t_key as d ";
          sql += "where b.id=a.f_GroupID and c.cardno=d.keyId and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
          if (normalRecord) { sql += " and c.doorno<15"; } else { sql += " and c.doorno>=15"; }
          if (!string.IsNullOrEmpty(keyword))
          {
            keyword = escapeSql(keyword);
            sql += " and (a.f_ConsumerNo='" + keyword + "'";
            sql += " or a.f_ConsumerName like '%" + keyword + "%'";
            long lKeyword = Util.ObjectToLong(keyword);
            if (lKeyword > 0) sql += " or a.f_CardNo=" + lKeyword;
            sql += " or b.f_GroupName like '%" + keyword + "%')";
          }
          if (!string.IsNullOrEmpty(serial))
            sql += " and c.serial=BINARY'" + escapeSql(serial) + "'";
          // Paging works as in queryPicRecords, ordered by dateTime with the newest first.
          sql += " order by c.`datetime` desc limit " + (pageIndex - 1) * pageSize + "," + pageSize;
          return getRecords<mqtt_record>(sql, (rs) =>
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

        /// <summary>
        /// Counts doorno 1 records without joining consumers, so records for unregistered cards are
        /// included too. A positive cardNo is converted to X8 form to compare with the stored
        /// cardno text.
        /// </summary>
        public override int queryOtherRecordCount(string serial, long cardNo, int pageSize)
        {
          string sql = "select count(*) from mqtt_record where doorno=1 ";
          if (!string.IsNullOrEmpty(serial)) sql += " and serial=BINARY'" + escapeSql(serial) + "'";
          if (cardNo > 0) sql += " and cardno='" + cardNo.ToString("X8") + "'";
          return getColumn<int>(sql);
        }

        public override List<mqtt_record> queryOtherRecords(string serial, long cardNo, int pageIndex, int pageSize)
        {
          // Pages doorno 1 records with the same filters as queryOtherRecordCount.
          string sql = "select * from mqtt_record where doorno=1 ";
          if (!string.IsNullOrEmpty(serial)) sql += " and serial=BINARY'" + escapeSql(serial) + "'";
          if (cardNo > 0) sql += " and cardno='" + cardNo.ToString("X8") + "'";
          sql += " order by `datetime` desc limit " + (pageIndex - 1) * pageSize + "," + pageSize;
          return getRecords<mqtt_record>(sql, (rs) =>
          {
            return new mqtt_record()
            {
              id = long.Parse(rs["id"].ToString()),
              card_no = long.Parse(rs["cardno"].ToString(), System.Globalization.NumberStyles.HexNumber),
              serial = rs["serial"].ToString(),
              addTime = long.Parse(rs["dateTime"].ToString()),
              keyType = int.Parse(rs["doorno"].ToString()),
              status = int.Parse(rs["status"].ToString())
            };
          });
        }

        public override AttConfig getAttConfig()
        {
            // Builds the settings from the row that getRow returns for t_att_config. The two
            // completion-day fields are parsed as floats and the rest as ints.
            DataRow drow = getRow("select * from t_att_config");
            return new AttConfig()
            {
                late_normal = int.Parse(drow["late_normal"].ToString()),
                late_completion = int.Parse(drow["late_completion"].ToString()),
                late_completion_days = float.Parse(drow["late_completion_days"].ToString()),
                leave_normal = int.Parse(drow["leave_normal"].ToString()),
                leave_completion = int.Parse(drow["leave_completion"].ToString()),
                leave_completion_days = float.Parse(drow["leave_completion_days"].ToString()),
                makeup_times = int.Parse(drow["makeup_times"].ToString()),
                overtime = int.Parse(drow["overtime"].ToString()),
                card_valid_time = int.Parse(drow["card_valid_time"].ToString())
            };
        }

        public override void setAttConfig(AttConfig config)
        {
          // The update has no WHERE clause, so every row in t_att_config receives these values.
          // getAttConfig reads them back through getRow.
          string sql = "update t_att_config set \r\nlate_normal = @late_normal,late_completion=@late_completion,late_completion_days=@late_completion_days,\r\nleave_normal = @leave_normal,leave_completion=@leave_completion,leave_completion_days=@leave_completion_days,\r\nmakeup_times = @makeup_times,overtime=@overtime,card_valid_time=@card_valid_time\r\n";
          using (MySqlCommand cmd = new MySqlCommand(sql, conn))
          {
            cmd.Parameters.Add("@late_normal", MySqlDbType.Int32).Value = config.late_normal;
            cmd.Parameters.Add("@late_completion", MySqlDbType.Int32).Value = config.late_completion;
            cmd.Parameters.Add("@late_completion_days", MySqlDbType.Float).Value = config.late_completion_days;
            cmd.Parameters.Add("@leave_normal", MySqlDbType.Int32).Value = config.leave_normal;
            cmd.Parameters.Add("@leave_completion", MySqlDbType.Int32).Value = config.leave_completion;
            cmd.Parameters.Add("@leave_completion_days", MySqlDbType.Float).Value = config.leave_completion_days;
            cmd.Parameters.Add("@makeup_times", MySqlDbType.Int32).Value = config.makeup_times;
            cmd.Parameters.Add("@overtime", MySqlDbType.Int32).Value = config.overtime;
            cmd.Parameters.Add("@card_valid_time", MySqlDbType.Int32).Value = config.card_valid_time;
            cmd.ExecuteNonQuery();
          }
        }

        public override List<AttHoliday> getAttHolidays()
        {
          // Lists every row of t_att_record_day; date_start and date_end are stored as UTC seconds
          // and converted to DateTime with Util.UtcSecondsToDateTime.
          return getRecords<AttHoliday>("select * from t_att_rest_day", rs =>
          {
            return new AttHoliday()
            {
              id = int.Parse(rs["id"].ToString()),
              name = rs["name"].ToString(),
              date_start = Util.UtcSecondsToDateTime(int.Parse(rs["date_start"].ToString())),
              date_end = Util.UtcSecondsToDateTime(int.Parse(rs["date_end"].ToString())),
            };
          });
        }
    };
}
