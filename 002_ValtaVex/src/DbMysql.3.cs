/*
 * Reads and writes MySQL data on the shared connection conn: groups, visitors, devices, the
 * consumers and devices linked by mqtt_device_key, and the key and message records a device syncs.
 * Most queries are built as text, with string inputs passed through escapeSql. List results come
 * from getRecords with a lambda that maps one row to one object. mqtt_device holds, per serial and
 * file number, the add/del counters and the lastadd/lastdel download cursors. The member and
 * message readers return rows whose addIndex lies past a caller-held cursor and advance that
 * cursor through a ref parameter, and the lost-count methods count what remains past it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MySql.Data;
using MySql.Data.MySqlClient;

namespace ValtaVex
{
    public partial class DbMysql : IDb
    {
        public override List<Visitor> queryVisitors(string keyword)
        {
            // Rows with id 0 and 1 are left out, as in the group and consumer queries below;
            // is_visitor=1 limits the result to visitors.
            string sql = "select * from t_consumer where id>1 and is_visitor=1";
            if (!string.IsNullOrEmpty(keyword))
            {
                // The keyword is escaped once, and the escaped text feeds both the LIKE pattern
                // and the card-number conversion.
                keyword = escapeSql(keyword);
                long cardno = Util.ObjectToLong(keyword);

                sql += " and (f_ConsumerName like '%" + keyword + "%'";
                // When the conversion gives a positive number, say 12345, the filter becomes
                // (f_ConsumerName like '%12345%' or f_CardNo=12345); otherwise only the name
                // pattern applies.
                if (cardno > 0)
                    sql += " or f_CardNo=" + cardno;
                // The closing parenthesis groups the OR, so a card-number match is still limited
                // by id>1 and is_visitor=1.
                sql += ")";
            }
            sql += " order by id";
            return getRecords<Visitor>(sql,
             (rs) =>
             {
                 // Fields that this query does not supply get fixed defaults: zero ids, empty
                 // numbers and names, blacklist 0 and is_visitor true. The card number is parsed
                 // as a double and truncated, so a stored 12345.0 still yields 12345. The dates
                 // are parsed and re-emitted as yyyy-MM-dd text.
                 return
                 new Visitor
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
                     is_visitor = true,
                 };
             });
        }

        /// <summary>
        /// Inserts or refreshes a group keyed by its external f_GroupId rather than the row id. It
        /// returns the new row id after an insert and -1 when an existing group differs but the
        /// update changes no row. It returns 0 otherwise: for an unchanged group, a successful
        /// update, or an insert that does not report exactly one row.
        /// </summary>
        public override int importGroup(GroupAdd group)
        {
            // f_GroupId is appended as a number, and the count chooses between the insert branch
            // and the compare-and-update branch.
            using (MySqlCommand cmdcount = new MySqlCommand("select count(*) from t_group where f_GroupId=" + group.group_id, conn))
            {
                if (int.Parse(cmdcount.ExecuteScalar().ToString()) == 0)
                {
                    // cmdinsert is the same command object as cmdcount, reused with new text; the
                    // count query bound no parameters, so only the four added below are present.
                    using (MySqlCommand cmdinsert = cmdcount)
                    {
                        cmdinsert.CommandText = "insert into t_group(f_GroupId,f_GroupName,f_GroupNo,f_AddIndex) values(@groupid,@groupname,@groupno,@addindex)";
                        cmdinsert.Parameters.Add("@groupid", MySqlDbType.Int32).Value = group.group_id;
                        cmdinsert.Parameters.Add("@groupname", MySqlDbType.VarChar, 50).Value = group.group_name;
                        cmdinsert.Parameters.Add("@groupno", MySqlDbType.VarChar, 20).Value = group.group_no;
                        cmdinsert.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                        if (cmdinsert.ExecuteNonQuery() == 1)
                        {
                            // Reads back the row id of the group just inserted, found by its
                            // external id.
                            cmdinsert.CommandText = "select id from t_group where f_GroupId=" + group.group_id;
                            return int.Parse(cmdinsert.ExecuteScalar().ToString());
                        }
                    }
                }
                else
                {
                    using (MySqlCommand cmdinsert = cmdcount)
                    {
                        cmdinsert.CommandText = "select * from t_group where f_GroupId=" + group.group_id;
                        using (MySqlDataReader rs = cmdinsert.ExecuteReader())
                        {
                            // The count was non-zero, so a row exists to read. The reader is
                            // closed before the same command runs again, because the MySQL
                            // connector allows one open reader per connection.
                            rs.Read();
                            var name = rs["f_GroupName"].ToString();
                            var no = rs["f_GroupNo"].ToString();
                            rs.Close();
                            // Plain string comparison, so a change in letter case alone counts as
                            // a difference and triggers the update.
                            if (group.group_name != name || group.group_no != no)
                            {
                                // The parameters go onto the command that ran the count and the
                                // select, neither of which bound any, so only these three are
                                // used; f_AddIndex is set back to 0 on each update.
                                cmdinsert.CommandText = "update t_group set f_GroupName=@groupname,f_GroupNo=@groupno,f_AddIndex=@addindex where f_GroupId = " + group.group_id;
                                cmdinsert.Parameters.Add("@groupname", MySqlDbType.VarChar, 50).Value = group.group_name;
                                cmdinsert.Parameters.Add("@groupno", MySqlDbType.VarChar, 20).Value = group.group_no;
                                cmdinsert.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                                // Zero affected rows means no row with this f_GroupId took the new
                                // values, which is reported as -1.
                                if (cmdinsert.ExecuteNonQuery() == 0)
                                {
                                    //update failed
                                    return -1;
                                }
                            }
                        }
                    }
                }
            }

            //success
            return 0;
        }

        /// <summary>
        /// Creates a local group, deduplicated by name only; the group number is not checked.
        /// f_GroupId is stored as 0, which keeps the group out of queryImportedGroups because that
        /// query requires f_GroupID&gt;0. Returns the new row id, or 0 when the name already exists
        /// or the insert does not report one row.
        /// </summary>
        public override int addGroup(GroupAdd group)
        {
            using (MySqlCommand cmdcount = new MySqlCommand("select count(*) from t_group where f_GroupName='" + escapeSql(group.group_name) + "'", conn))
            {
                if (int.Parse(cmdcount.ExecuteScalar().ToString()) == 0)
                {
                    using (MySqlCommand cmdinsert = cmdcount)
                    {
                        cmdinsert.CommandText = "insert into t_group(f_GroupId,f_GroupName,f_GroupNo,f_AddIndex) values(@groupid,@groupname,@groupno,@addindex)";
                        cmdinsert.Parameters.Add("@groupid", MySqlDbType.Int32).Value = 0;
                        cmdinsert.Parameters.Add("@groupname", MySqlDbType.VarChar, 50).Value = group.group_name;
                        cmdinsert.Parameters.Add("@groupno", MySqlDbType.VarChar, 20).Value = group.group_no;
                        cmdinsert.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                        if (cmdinsert.ExecuteNonQuery() == 1)
                        {
                            // LAST_INSERT_ID() on this connection is the id of the row just inserted.
                            cmdinsert.CommandText = "select LAST_INSERT_ID()";
                            return int.Parse(cmdinsert.ExecuteScalar().ToString());
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Loads and updates the group by row id. It returns true only when the values differed and
        /// exactly one row changed. An unchanged group returns false.
        /// </summary>
        public override bool updateGroup(GroupAdd group)
        {
            // group.id is the t_group row id, unlike importGroup, which matches on f_GroupId.
            using (MySqlCommand cmdcount = new MySqlCommand("select * from t_group where id=" + group.id, conn))
            {
                using (MySqlDataReader rs = cmdcount.ExecuteReader())
                {
                    // The reader is closed before the command is reused for the update, since the
                    // connection carries one open reader at a time.
                    rs.Read();
                    var name = rs["f_GroupName"].ToString();
                    var no = rs["f_GroupNo"].ToString();
                    rs.Close();
                    // The update runs only when the name or number differs by exact string
                    // comparison, and f_AddIndex is reset to 0 along with them.
                    if (group.group_name != name || group.group_no != no)
                    {
                        cmdcount.CommandText = "update t_group set f_GroupName=@groupname,f_GroupNo=@groupno,f_AddIndex=@addindex where id=@id";
                        cmdcount.Parameters.Add("@groupname", MySqlDbType.VarChar, 50).Value = group.group_name;
                        cmdcount.Parameters.Add("@groupno", MySqlDbType.VarChar, 20).Value = group.group_no;
                        cmdcount.Parameters.Add("@addindex", MySqlDbType.Int32).Value = 0;
                        cmdcount.Parameters.Add("@id", MySqlDbType.Int64).Value = group.id;
                        if (cmdcount.ExecuteNonQuery() == 1)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes by t_group row id, the id returned by the inserts in addGroup and importGroup,
        /// not by the external f_GroupId.
        /// </summary>
        public override void deleteGroup(long groupId)
        {
            exec("delete from t_group where id=" + groupId);
        }

        /// <summary>
        /// Pages through imported groups by row id: pass the last id already received as groupId
        /// and the page size as count. For groupId 40 and count 100, the query returns up to 100
        /// rows with id above 40 in id order, and the next call passes the last id returned. Groups
        /// whose f_GroupID is 0, as addGroup creates them, are excluded.
        /// </summary>
        public override List<Group> queryImportedGroups(long groupId, int count)
        {
            string sql = "select * from t_group where id>1 and id>" + groupId + " and f_GroupID>0 order by id limit " + count;
            List<Group> list = getRecords<Group>(sql,
                   (rs) =>
                   {
                       return new Group
                       {
                           id = long.Parse(rs["id"].ToString()),
                           group_id = long.Parse(rs["f_GroupID"].ToString()),
                           group_name = rs["f_GroupName"].ToString(),
                       };
                   });
            return list;
        }

        public override List<Group> queryGroups()
        {
            // With no ORDER BY, row order is whatever MySQL returns; rows with id 0 and 1 are
            // excluded, as in the other group queries.
            List<Group> list = getRecords<Group>("select * from t_group where id>1",
                   (rs) =>
                   {
                       return new Group
                       {
                           id = long.Parse(rs["id"].ToString()),
                           group_id = long.Parse(rs["f_GroupID"].ToString()),
                           group_no = rs["f_GroupNO"].ToString(),
                           group_name = rs["f_GroupName"].ToString()
                       };
                   });
            return list;
        }

        /// <summary>
        /// Reads the download cursors stored for one file number of a device; file 2, for example,
        /// reads the columns lastadd2 and lastdel2. When no device row has this serial, both ref
        /// arguments keep the values the caller passed in.
        /// </summary>
        public override void getFileDownIndex(string serial, int file, ref long addIndex, ref long delIndex)
        {
            // BINARY makes the serial comparison byte-exact and therefore case-sensitive, and each
            // serial lookup in this class uses the same form.
            var row = getRow("select * from mqtt_device where serial=BINARY'" + escapeSql(serial) + "'");
            if (row != null)
            {
                // The stored values are parsed as int and widened to long, so a column value
                // outside the int range throws here.
                addIndex = int.Parse(row["lastadd" + file].ToString());
                delIndex = int.Parse(row["lastdel" + file].ToString());
            }
        }

        public override void setFileDownIndex(string serial, int file, long addIndex, long delIndex)
        {
            // Column names are built from the file number in the same way as in getFileDownIndex,
            // so the two methods read and write the same pair; the values are bound as Int32
            // parameters.
            using (MySqlCommand cmd = new MySqlCommand("update mqtt_device set " + "lastadd" + file + "=@addIndex," + "lastdel" + file + "=@delIndex" + " where serial=BINARY'" + escapeSql(serial) + "'", conn))
            {
                cmd.Parameters.Add("@addIndex", MySqlDbType.Int32).Value = addIndex;
                cmd.Parameters.Add("@delIndex", MySqlDbType.Int32).Value = delIndex;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the add and del counters for one file number, such as add1 and del1 for file 1.
        /// getMembersDeleteMax and getUserMessagesDeleteMax read del1 and del3 from this same row.
        /// As in getFileDownIndex, the ref values stay unchanged when the serial has no row.
        /// </summary>
        public override void getFileMaxIndex(string serial, int file, ref long addIndex, ref long delIndex)
        {
            var row = getRow("select * from mqtt_device where serial=BINARY'" + escapeSql(serial) + "'");
            if (row != null)
            {
                addIndex = int.Parse(row["add" + file].ToString());
                delIndex = int.Parse(row["del" + file].ToString());
            }
        }

        public override List<string> queryDevicesSerial()
        {
            // Returns the serial of every mqtt_device row, in no set order.
            List<string> list = getRecords<string>("select * from mqtt_device",
                  (rs) =>
                  {
                      return rs["serial"].ToString();
                  });
            return list;
        }

        public override List<DeviceAdd> queryDevicesSimple()
        {
            // Inner join on mqtt_device.sourceid = t_device.id, so only devices present in both
            // tables appear; device_id is the t_device id.
            List<DeviceAdd> list = getRecords<DeviceAdd>("select a.*,b.mac from t_device as a,mqtt_device as b where b.sourceid=a.id",
                  (rs) =>
                  {
                      return new DeviceAdd
                      {
                          device_id = int.Parse(rs["id"].ToString()),
                          device_name = rs["name"].ToString(),
                          type = int.Parse(rs["type"].ToString()),
                          serial = rs["serial"].ToString(),
                          mac = rs["mac"].ToString()
                      };
                  });
            return list;
        }

        /// <summary>
        /// Keyword search: the name and MAC match anywhere in the text, the serial matches only
        /// exactly, and any one of the three is enough. Without a keyword, all joined devices are
        /// returned.
        /// </summary>
        public override List<Device> queryDevices(string keyword)
        {
            string sql = "select a.*,b.name,b.type from mqtt_device as a,t_device as b where b.id=a.sourceid";
            if (!string.IsNullOrEmpty(keyword))
                sql += " and (" +
                    "b.name like '%" + escapeSql(keyword) + "%' or " +
                    "a.mac like '%" + escapeSql(keyword) + "%' or " +
                    "a.serial=BINARY'" + escapeSql(keyword) + "')";
            // device_id comes from sourceid, the t_device id, and online is true only when state
            // is 1.
            List<Device> list = getRecords<Device>(sql, (rs) => {
                return new Device
                {
                    device_id = int.Parse(rs["sourceid"].ToString()),
                    device_name = rs["name"].ToString(),
                    type = int.Parse(rs["type"].ToString()),
                    serial = rs["serial"].ToString(),
                    password = rs["password"].ToString(),
                    online = Util.ObjectToInt(rs["state"]) == 1,
                    ipaddress = rs["ipaddress"].ToString(),
                    mac = rs["mac"].ToString(),
                    btkey = rs["btkey"].ToString(),
                    device_no = int.Parse(rs["device_no"].ToString())
                };
            });
            return list;
        }

        /// <summary>
        /// Filter search in which every given filter must hold. A state of 0 or 1 filters on
        /// a.state; any other value, including the default 2, leaves state unfiltered. Empty
        /// strings skip their filter, so a call with no arguments returns all joined devices.
        /// </summary>
        public override List<Device> queryDevices(string name = "", string btname = "", string serial = "", int state = 2)
        {
            string sql = "select a.*,b.name,b.type from mqtt_device as a,t_device as b where b.id=a.sourceid";
            if(state == 0 || state == 1)
                sql += " and a.state=" + state;
            if (!string.IsNullOrEmpty(name))
                sql += " and b.name like '%" + escapeSql(name) + "%'";
            if (!string.IsNullOrEmpty(btname))
                sql += " and a.mac like '%" + escapeSql(btname) + "%'";
            if (!string.IsNullOrEmpty(serial))
                sql += " and a.serial=BINARY'" + escapeSql(serial) + "'";
            List<Device> list = getRecords<Device>(sql, (rs) => {
                return new Device
                {
                    device_id = int.Parse(rs["sourceid"].ToString()),
                    device_name = rs["name"].ToString(),
                    type = int.Parse(rs["type"].ToString()),
                    serial = rs["serial"].ToString(),
                    password = rs["password"].ToString(),
                    online = Util.ObjectToInt(rs["state"]) == 1,
                    ipaddress = rs["ipaddress"].ToString(),
                    mac = rs["mac"].ToString(),
                    btkey = rs["btkey"].ToString(),
                    device_no = int.Parse(rs["device_no"].ToString())
                };
            });
            return list;
        }

        public override List<DeviceAdd> queryConsumerDevices(long consumerId)
        {
            // Returns the devices for which mqtt_device_key holds a row with this consumerId. The
            // subquery matches mqtt_device ids (b.id), while device_id in the result is the
            // t_device id. A device with several keys for the consumer appears once, because IN
            // filters rather than joins.
            string sql = "select a.*,b.mac from t_device as a,mqtt_device as b where b.sourceid=a.id and b.id in";
            sql += "(select deviceId from mqtt_device_key where consumerId=" + consumerId + ")";
            List<DeviceAdd> list = getRecords<DeviceAdd>(sql, (rs) => {
                return new DeviceAdd
                {
                    device_id = int.Parse(rs["id"].ToString()),
                    device_name = rs["name"].ToString(),
                    type = int.Parse(rs["type"].ToString()),
                    serial = rs["serial"].ToString(),
                    mac = rs["mac"].ToString()
                };
            });
            return list;
        }

        public override List<Consumer> queryDeviceConsumers(string no, string name, long cardNo = 0, string serial = "")
        {
            // Consumers holding a key of type Constants.key_type, joined to their group name.
            // Because mqtt_device_key is joined, a consumer appears once per matching key row, for
            // example once per device unless serial narrows the result.
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b,mqtt_device_key as c where b.id=a.f_GroupID and c.consumerId=a.id and a.id>1 and c.keyType=" + (int)Constants.key_type;
            // Each filter is optional and all given filters are combined with AND: the consumer
            // number matches exactly, the name anywhere, the serial byte-exactly, and the card
            // number only when it is above 0.
            if (!string.IsNullOrEmpty(no))
                sql += " and a.f_ConsumerNo='" + escapeSql(no) + "'";
            if (!string.IsNullOrEmpty(name))
                sql += " and a.f_ConsumerName like '%" + escapeSql(name) + "%'";
            if (!string.IsNullOrEmpty(serial))
                sql += " and c.serial=BINARY'" + escapeSql(serial) + "'";
            if (cardNo > 0)
                sql += " and a.f_CardNo=" + cardNo;
            sql += " order by a.id";

            List<Consumer> list = getRecords<Consumer>(sql, (rs) =>
            {
                return new Consumer
                {
                    id = int.Parse(rs["id"].ToString()),
                    consumer_id = int.Parse(rs["f_ConsumerID"].ToString()),
                    consumer_no = (string)rs["f_ConsumerNO"].ToString(),
                    consumer_name = (string)rs["f_ConsumerName"].ToString(),
                    card_no = (long)double.Parse(rs["f_CardNO"].ToString()),
                    group_id = int.Parse(rs["f_GroupID"].ToString()),
                    group_name = (string)rs["f_GroupName"].ToString(),
                    begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd"),
                    end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd"),
                    face_pic = (string)rs["f_FacePic"].ToString(),
                    periodNo = int.Parse(rs["periodNo"].ToString())
                };
            }
                );
            return list;
        }

        /// <summary>
        /// Empties the member deletion log for one device, so later getMembersDelete and
        /// getMembersLostCount calls see no deletions for it.
        /// </summary>
        public override void clearDeletedMembers(string serial)
        {
            exec("delete from mqtt_device_key_del where serial=BINARY'" + escapeSql(serial) + "'");
        }
        /// <summary>
        /// Returns every member key record for the device past the caller's cursor, in addIndex
        /// order, and leaves maxIndex at the last addIndex returned so the next call continues from
        /// there. With no new rows, maxIndex is unchanged. keyType&gt;1 leaves out key types 0 and
        /// 1.
        /// </summary>
        public override List<UserMemberAdd> getMembersAddAll(string serial, ref long maxIndex)
        {
            List<UserMemberAdd> list = new List<UserMemberAdd>();
            using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_key where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxIndex + " and keyType>1 order by addIndex", conn))
            {
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read() == true)
                    {
                        list.Add(new UserMemberAdd
                        {
                            id = Util.HexToLong(rs["keyId"].ToString(), false),
                            expires = Util.ObjectToInt(rs["keyType"]) == 10 || rs["keyDate"].ToString().Length != 14 ? Util.ObjectToLong(rs["keyDate"]) : Util.GetUTCSecondsFromYmdHis(rs["keyDate"].ToString()),
                            type = Util.ObjectToInt(rs["keyType"]),
                            floorNo = Util.ObjectToInt(rs["floorNo"]),
                            periodNo = Util.ObjectToInt(rs["periodNo"]),
                            blacklist = Util.ObjectToInt(rs["blacklist"]),
                            faceRegStatus = Util.ObjectToInt(rs["faceRegStatus"])
                        });
                        // Assigned on every row, so after the loop it holds the addIndex of the
                        // last row read.
                        maxIndex = Util.ObjectToInt(rs["addIndex"]);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Applies the same cursor scheme as getMembersAddAll to the deletion log
        /// mqtt_device_key_del, returning only the key id and type of each deleted record.
        /// </summary>
        public override List<UserMemberDelete> getMembersDeleteAll(string serial, ref long maxIndex)
        {
            List<UserMemberDelete> list = new List<UserMemberDelete>();
            using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_key_del where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxIndex + " and keyType>1 order by addIndex", conn))
            {
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read() == true)
                    {
                        list.Add(new UserMemberDelete
                        {
                            id = Util.HexToLong(rs["keyId"].ToString(), false),
                            type = int.Parse(rs["keyType"].ToString())
                        });
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Paged form of getMembersAddAll. For maxIndex 100 and pageSize 50, it returns up to 50
        /// rows with addIndex above 100, and maxIndex becomes the last of those, such as 157 when
        /// the indexes have gaps. A page shorter than pageSize means no further rows are pending at
        /// the moment.
        /// </summary>
        public override List<UserMemberAdd> getMembersAdd(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMemberAdd> list = new List<UserMemberAdd>();
            using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_key where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxIndex + " and keyType>1 order by addIndex limit " + pageSize, conn))
            {
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read() == true)
                    {
                        list.Add(new UserMemberAdd
                        {
                            id = Util.HexToLong(rs["keyId"].ToString(), false),
                            expires = Util.ObjectToInt(rs["keyType"]) == 10 || rs["keyDate"].ToString().Length != 14 ? Util.ObjectToLong(rs["keyDate"]) : Util.GetUTCSecondsFromYmdHis(rs["keyDate"].ToString()),
                            type = Util.ObjectToInt(rs["keyType"]),
                            floorNo = Util.ObjectToInt(rs["floorNo"]),
                            periodNo = Util.ObjectToInt(rs["periodNo"]),
                            blacklist = Util.ObjectToInt(rs["blacklist"]),
                            faceRegStatus = Util.ObjectToInt(rs["faceRegStatus"])
                        });
                        maxIndex = Util.ObjectToInt(rs["addIndex"]);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Does not read the deletion log. Instead it sets maxIndex to the device's del1 counter
        /// and returns a single entry with id and type 0, so the caller's deletion cursor jumps
        /// straight to that counter.
        /// </summary>
        public override List<UserMemberDelete> getMembersDeleteMax(string serial, ref long maxIndex)
        {
            List<UserMemberDelete> list = new List<UserMemberDelete>();
            // getColumn<int> reads del1 as an int, which is then widened into the long cursor.
            maxIndex = getColumn<int>("select del1 from mqtt_device where serial=BINARY'" + escapeSql(serial) + "'");
            list.Add(new UserMemberDelete
            {
                id = 0,
                type = 0
            });
            return list;
        }

        /// <summary>
        /// Paged form of getMembersDeleteAll, with the same cursor handling as getMembersAdd.
        /// </summary>
        public override List<UserMemberDelete> getMembersDelete(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMemberDelete> list = new List<UserMemberDelete>();
            using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_key_del where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxIndex + " and keyType>1 order by addIndex limit " + pageSize, conn))
            {
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read() == true)
                    {
                        list.Add(new UserMemberDelete
                        {
                            id = Util.HexToLong(rs["keyId"].ToString(), false),
                            type = int.Parse(rs["keyType"].ToString())
                        });
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Counts pending member changes for a device from its two cursors. With both cursors at 0,
        /// the deletion log adds at most 1, however many rows it holds; otherwise it adds its rows
        /// past maxDel. Added records past maxAdd are counted in full. Example: cursors 0 and 0
        /// with 7 deletions and 30 additions give 1 + 30 = 31. With maxDel 5 and deletion indexes 3
        /// to 9, the deletions add 4.
        /// </summary>
        public override int getMembersLostCount(string serial, long maxAdd, long maxDel)
        {
            int count = 0;
            // A single command is reused for the counts, with its text replaced before each query.
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            if (maxAdd == 0 && maxDel == 0)
            {
                cmd.CommandText = "select count(*) from mqtt_device_key_del where serial=BINARY'" + escapeSql(serial) + "' and keyType>1";
                count = int.Parse(cmd.ExecuteScalar().ToString());
                if (count > 0)
                    count = 1;
            }
            else
            {
                cmd.CommandText = "select count(*) from mqtt_device_key_del where serial=BINARY'" + escapeSql(serial) + "' and keyType>1 and addIndex>" + maxDel;
                count = int.Parse(cmd.ExecuteScalar().ToString());
            }
            cmd.CommandText = "select count(*) from mqtt_device_key where serial=BINARY'" + escapeSql(serial) + "' and keyType>1 and addIndex>" + maxAdd;
            count = count + int.Parse(cmd.ExecuteScalar().ToString());
            cmd.Dispose();
            return count;
        }

        /// <summary>
        /// Empties the user message deletion log for one device, which getUserMessagesDelete and
        /// getUserMessagesLostCount then find empty.
        /// </summary>
        public override void clearDeletedNames(string serial)
        {
            exec("delete from mqtt_device_user_message_del where serial=BINARY'" + escapeSql(serial) + "'");
        }

        /// <summary>
        /// Reads user message records past the cursor in pages, advancing maxIndex to the last
        /// addIndex read. Unlike the member readers, it applies no keyType filter, and reserve1 is
        /// set to 0 on each record.
        /// </summary>
        public override List<UserMessageAdd> getUserMessagesAdd(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMessageAdd> list = new List<UserMessageAdd>();
            using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_user_message where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxIndex + " order by addIndex limit " + pageSize, conn))
            {
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read() == true)
                    {
                        list.Add(new UserMessageAdd
                        {
                            id = Util.HexToLong(rs["keyId"].ToString(), false),
                            type = Util.ObjectToInt(rs["keyType"]),
                            reserve1 = 0,
                            content = Util.ObjectToString(rs["content"])
                        });
                        maxIndex = Util.ObjectToInt(rs["addIndex"]);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Counterpart of getMembersDeleteMax for messages: returns one entry with id and type 0
        /// and moves maxIndex to the device's del3 counter, read as a long.
        /// </summary>
        public override List<UserMessageDelete> getUserMessagesDeleteMax(string serial, ref long maxIndex)
        {
            List<UserMessageDelete> list = new List<UserMessageDelete>();
            list.Add(new UserMessageDelete
            {
                id = 0,
                type = 0
            });
            maxIndex = getColumn<long>("select del3 from mqtt_device where serial=BINARY'" + escapeSql(serial) + "'");
            return list;
        }

        /// <summary>
        /// Paged read of the message deletion log, with the same cursor advance as
        /// getUserMessagesAdd.
        /// </summary>
        public override List<UserMessageDelete> getUserMessagesDelete(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMessageDelete> list = new List<UserMessageDelete>();
            using (MySqlCommand cmd = new MySqlCommand("select * from mqtt_device_user_message_del where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxIndex + " order by addIndex limit " + pageSize, conn))
            {
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read() == true)
                    {
                        list.Add(new UserMessageDelete
                        {
                            id = Util.HexToLong(rs["keyId"].ToString(), false),
                            type = int.Parse(rs["keyType"].ToString())
                        });
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Applies the counting rule of getMembersLostCount to the message tables, without the
        /// keyType filter. With both cursors at 0, the deletion log counts as at most 1; otherwise
        /// its rows past maxDel count. Added messages past maxAdd are counted in full.
        /// </summary>
        public override int getUserMessagesLostCount(string serial, long maxAdd, long maxDel)
        {
            int count = 0;
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            if (maxAdd == 0 && maxDel == 0)
            {
                cmd.CommandText = "select count(*) from mqtt_device_user_message_del where serial=BINARY'" + escapeSql(serial) + "'";
                count = int.Parse(cmd.ExecuteScalar().ToString());
                if (count > 0)
                    count = 1;
            }
            else
            {
                cmd.CommandText = "select count(*) from mqtt_device_user_message_del where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxDel;
                count = int.Parse(cmd.ExecuteScalar().ToString());
            }
            cmd.CommandText = "select count(*) from mqtt_device_user_message where serial=BINARY'" + escapeSql(serial) + "' and addIndex>" + maxAdd;
            count = count + int.Parse(cmd.ExecuteScalar().ToString());
            cmd.Dispose();
            return count;
        }
    }
}
