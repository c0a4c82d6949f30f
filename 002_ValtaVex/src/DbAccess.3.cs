/*
 * Reads and writes the access-control tables over the shared OleDb connection `conn`: groups,
 * devices, consumers, QR codes, and several per-device sync queues. The key, user-message and
 * period queues share one pattern. Every row carries an addIndex. The caller passes a cursor
 * `maxIndex` by ref, gets back rows with a larger addIndex in ascending order, and the cursor is
 * moved to the last row returned, so the next call resumes there. Delete tables mirror add tables.
 * The "Max" variants jump the cursor to the current end and return one placeholder entry with id
 * 0. The LostCount methods count what still lies beyond the cursors. Serial matching uses
 * strcomp(...,0)=0, a binary and therefore case-sensitive comparison.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;

namespace ValtaVex
{
    public partial class DbAccess : IDb
    {
        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal; for example
        /// O'Neil becomes O''Neil. A null value becomes an empty string, so a null serial matches
        /// only rows whose serial is empty.
        /// </summary>
        private static string sqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        #region 组管理
        /// <summary>
        /// Returns the new group's identity value, or 0 when a group with the same name already
        /// exists or the insert does not affect exactly one row. f_GroupId and f_AddIndex are
        /// always written as 0.
        /// </summary>
        public override int addGroup(GroupAdd group)
        {
            using (OleDbCommand cmd = new OleDbCommand(
                "select count(*) from t_group where f_GroupName='" + group.group_name.Replace("'", "''") + "'", conn))
            {
                // The count comes back as an object and is parsed through its string form. The
                // insert runs only when no row has this name.
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    // The same command object is reused. OleDb binds parameters by position, not
                    // by name, so the Add calls below must stay in the same order as the
                    // placeholders.
                    cmd.CommandText = "insert into t_group(f_GroupId,f_GroupName,f_GroupNo,f_AddIndex) values(@groupid,@groupname,@groupno,@addindex)";
                    cmd.Parameters.Add("@groupid", OleDbType.Integer).Value = 0;
                    cmd.Parameters.Add("@groupname", OleDbType.VarChar, 50).Value = group.group_name;
                    cmd.Parameters.Add("@groupno", OleDbType.VarChar, 20).Value = group.group_no;
                    cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                    if (1 == cmd.ExecuteNonQuery())
                    {
                        // Reads @@IDENTITY on the same connection right after the insert to get the
                        // new row's id.
                        cmd.CommandText = "select @@IDENTITY";
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                }
            }
            // Reached both for a duplicate name and for an insert that did not report one affected
            // row.
            return 0;
        }
        
        /// <summary>
        /// Loads the stored name and number for group.id and issues the update only if either
        /// differs. Returns true only when the update touched one row, so an unchanged group also
        /// yields false.
        /// </summary>
        public override bool updateGroup(GroupAdd group)
        {
            using (OleDbCommand cmd =
                new OleDbCommand("select * from t_group where id=" + group.id, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    rs.Read();
                    string name = rs["f_GroupName"].ToString();
                    string no = rs["f_GroupNo"].ToString();
                    // The reader is closed before the same command gets new text and is executed
                    // again.
                    rs.Close();
                    if (group.group_name != name || group.group_no != no)
                    {
                        // The update also resets f_AddIndex to 0. Parameters are added in
                        // placeholder order because OleDb binds them by position.
                        cmd.CommandText = "update t_group set f_GroupName=@groupname,f_GroupNo=@groupno,f_AddIndex=@addindex where id=@id";
                        cmd.Parameters.Add("@groupname", OleDbType.VarChar, 50).Value = group.group_name;
                        cmd.Parameters.Add("@groupno", OleDbType.VarChar, 20).Value = group.group_no;
                        cmd.Parameters.Add("@addindex", OleDbType.Integer).Value = 0;
                        cmd.Parameters.Add("@id", OleDbType.Integer).Value = group.id;
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes by row id through the shared exec helper. Nothing here touches consumers or keys
        /// that refer to the group.
        /// </summary>
        public override void deleteGroup(long groupId)
        {
            exec("delete from t_group where id=" + groupId);
        }

        /// <summary>
        /// Returns one page of at most `count` groups after the cursor `groupId`, ordered by id,
        /// skipping row id 1 and any group whose f_GroupID is 0. Passing the last id returned
        /// fetches the next page; for example, groupId 0 with count 50 yields the first 50 groups
        /// with id above 1.
        /// </summary>
        public override List<Group> queryImportedGroups(long groupId, int count)
        {
            string sql = "select top " + count + " * from t_group where id>1 and id>" + groupId + " and f_GroupID>0 order by id";
            return getRecords<Group>(sql, rs => new Group
            {
                id = long.Parse(rs["id"].ToString()),
                group_id = long.Parse(rs["f_GroupID"].ToString()),
                group_name = rs["f_GroupName"].ToString()
            });
        }
        /// <summary>
        /// Returns every group except id 1 and below, including the group number, with no paging or
        /// ordering.
        /// </summary>
        public override List<Group> queryGroups()
        {
            string sql = "select * from t_group where id>1";
            return getRecords<Group>(sql, rs => new Group
            {
                id = long.Parse(rs["id"].ToString()),
                group_id = long.Parse(rs["f_GroupID"].ToString()),
                group_no = rs["f_GroupNO"].ToString(),
                group_name = rs["f_GroupName"].ToString()
            });
        }
        #endregion

        #region 设备多文件下载
        /// <summary>
        /// `file` picks a column pair by suffix; file 3 reads lastadd3 and lastdel3. If no device
        /// has this serial, both ref values keep what the caller passed in. Values are parsed as
        /// int and widened to long.
        /// </summary>
        public override void getFileDownIndex(string serial, int file, ref long addIndex, ref long delIndex)
        {
            DataRow row = getRow("select * from mqtt_device where strcomp(serial,'" + sqlText(serial) + "',0)=0");
            if (row != null)
            {
                addIndex = int.Parse(row["lastadd" + file].ToString());
                delIndex = int.Parse(row["lastdel" + file].ToString());
            }
        }

        /// <summary>
        /// Stores the download cursors for one numbered column pair. The column names are built
        /// from the int `file`, so only a numeric suffix can reach the SQL.
        /// </summary>
        public override void setFileDownIndex(string serial, int file, long addIndex, long delIndex)
        {
            // The addIndex and delIndex values are sent as Integer parameters, so they must fit in
            // 32 bits even though they are passed as long.
            string sql = "update mqtt_device set lastadd" + file + "=@addIndex,lastdel" + file + "=@delIndex where strcomp(serial,'" + sqlText(serial) + "',0)=0";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex;
                cmd.Parameters.Add("@delIndex", OleDbType.Integer).Value = delIndex;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the addN/delN counters rather than the lastaddN/lastdelN cursors. addDeviceKey
        /// advances add1 for each key it inserts, so add1 is the highest addIndex issued for the
        /// key queue.
        /// </summary>
        public override void getFileMaxIndex(string serial, int file, ref long addIndex, ref long delIndex)
        {
            DataRow row = getRow("select * from mqtt_device where strcomp(serial,'" + sqlText(serial) + "',0)=0");
            if (row != null)
            {
                addIndex = int.Parse(row["add" + file].ToString());
                delIndex = int.Parse(row["del" + file].ToString());
            }
        }
        #endregion

        #region 设备管理
        /// <summary>
        /// Lists the serial of every row in mqtt_device, in table order.
        /// </summary>
        public override List<string> queryDevicesSerial()
        {
            string sql = "select * from mqtt_device";
            return getRecords<string>(sql, rs => rs["serial"].ToString());
        }

        /// <summary>
        /// Inner join on mqtt_device.sourceid = t_device.id, so device_id is the t_device id.
        /// Devices without a matching mqtt_device row are left out.
        /// </summary>
        public override List<DeviceAdd> queryDevicesSimple()
        {
            string sql = "select a.*,b.mac from t_device as a,mqtt_device as b where b.sourceid=a.id";
            return getRecords<DeviceAdd>(sql, rs => new DeviceAdd
            {
                device_id = int.Parse(rs["id"].ToString()),
                device_name = rs["name"].ToString(),
                type = int.Parse(rs["type"].ToString()),
                serial = rs["serial"].ToString(),
                mac = rs["mac"].ToString()
            });
        }

        /// <summary>
        /// A non-empty keyword matches a name substring, a MAC substring, or an exact
        /// case-sensitive serial. An empty or null keyword returns every joined device. A device
        /// counts as online only when its state is 1.
        /// </summary>
        public override List<Device> queryDevices(string keyword)
        {
            string sql = "select a.*,b.name,b.type from mqtt_device as a,t_device as b where b.id=a.sourceid";
            if (!string.IsNullOrEmpty(keyword))
            {
                // Quotes are doubled once per place the keyword is spliced in, so all three
                // conditions see the same escaped text.
                sql += " and (b.name like '%" + keyword.Replace("'", "''") + "%' or a.mac like '%" + keyword.Replace("'", "''") + "%' or strcomp(a.serial,'" + keyword.Replace("'", "''") + "',0)=0)";
            }
            return getRecords<Device>(sql, rs => new Device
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
            });
        }
        /// <summary>
        /// Each non-empty filter is ANDed in. Name and MAC use substring matching and serial uses
        /// an exact binary match.
        /// </summary>
        public override List<Device> queryDevices(string name = "", string btname = "", string serial = "", int state = 2)
        {
            string sql = "select a.*,b.name,b.type from mqtt_device as a,t_device as b where b.id=a.sourceid";
            // Only states 0 and 1 add a condition; the default of 2 or any other value leaves
            // state unfiltered.
            if (state == 0 || state == 1) sql += " and a.state=" + state;
            if (!string.IsNullOrEmpty(name)) sql += " and b.name like '%" + name.Replace("'", "''") + "%'";
            if (!string.IsNullOrEmpty(btname)) sql += " and a.mac like '%" + btname.Replace("'", "''") + "%'";
            if (!string.IsNullOrEmpty(serial)) sql += " and strcomp(a.serial,'" + serial.Replace("'", "''") + "',0)=0";
            return getRecords<Device>(sql, rs => new Device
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
            });
        }
        #endregion

        #region 人员管理
        /// <summary>
        /// mqtt_device_key.deviceId holds mqtt_device.id, as addDeviceKey writes it, so the
        /// subquery maps the consumer's key rows back to devices.
        /// </summary>
        public override List<DeviceAdd> queryConsumerDevices(long consumerId)
        {
            string sql = "select a.*,b.mac from t_device as a,mqtt_device as b where b.sourceid=a.id and b.id in(select deviceId from mqtt_device_key where consumerId=" + consumerId + ")";
            return getRecords<DeviceAdd>(sql, rs => new DeviceAdd
            {
                device_id = int.Parse(rs["id"].ToString()),
                device_name = rs["name"].ToString(),
                type = int.Parse(rs["type"].ToString()),
                serial = rs["serial"].ToString(),
                mac = rs["mac"].ToString()
            });
        }

        /// <summary>
        /// Joins consumers to their group and to key rows of the type in Constants.key_type,
        /// skipping consumer ids 1 and below. Without a serial filter, a consumer appears once per
        /// matching key row. Results are ordered by consumer row id.
        /// </summary>
        public override List<Consumer> queryDeviceConsumers(string no, string name, long cardNo = 0, string serial = "")
        {
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b,mqtt_device_key as c where b.id=a.f_GroupID and c.consumerId=a.id and a.id>1 and c.keyType=" + (int)Constants.key_type;
            if (!string.IsNullOrEmpty(no)) sql += " and a.f_ConsumerNo='" + no.Replace("'", "''") + "'";
            if (!string.IsNullOrEmpty(name)) sql += " and a.f_ConsumerName like '%" + name.Replace("'", "''") + "%'";
            if (!string.IsNullOrEmpty(serial)) sql += " and strcomp(c.serial,'" + sqlText(serial) + "',0)=0";
            if (cardNo > 0) sql += " and a.f_CardNo=" + cardNo;
            sql += " order by a.id";
            return getRecords<Consumer>(sql, rs => new Consumer
            {
                id = int.Parse(rs["id"].ToString()),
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
            });
        }
        #endregion

        #region 人员下发/删除
        /// <summary>
        /// Empties the key deletion queue for this serial. The add queue and the del1 counter are
        /// left untouched.
        /// </summary>
        public override void clearDeletedMembers(string serial)
        {           
            exec("delete from mqtt_device_key_del where strcomp(serial,'" + sqlText(serial) + "',0)=0");
        }

        /// <summary>
        /// Returns every key row after the cursor, skipping key types 0 and 1. Because rows come in
        /// addIndex order, maxIndex ends at the largest one. With no rows, maxIndex keeps the
        /// caller's value.
        /// </summary>
        public override List<UserMemberAdd> getMembersAddAll(string serial, ref long maxIndex)
        {
            List<UserMemberAdd> users = new List<UserMemberAdd>();
            string sql = "select * from mqtt_device_key where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyType>1 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new UserMemberAdd
                        {
                            id = Util.HexToLong(rs["keyId"].ToString()),
                            expires = Util.ObjectToInt(rs["keyType"]) == 10 || rs["keyDate"].ToString().Length != 14 ? Util.ObjectToLong(rs["keyDate"]) : Util.GetUTCSecondsFromYmdHis(rs["keyDate"].ToString()),
                            type = Util.ObjectToInt(rs["keyType"]),
                            floorNo = Util.ObjectToInt(rs["floorNo"]),
                            periodNo = Util.ObjectToInt(rs["periodNo"]),
                            blacklist = Util.ObjectToInt(rs["blacklist"]),
                            faceRegStatus = Util.ObjectToInt(rs["faceRegStatus"])
                        });
                        // Advancing the cursor on every row leaves it at the last row read, so an
                        // exception part-way through still leaves the earlier progress in the
                        // local only.
                        maxIndex = Util.ObjectToInt(rs["addIndex"]);
                    }
                }
            }
            return users;
        }
        /// <summary>
        /// Same cursor walk over the key deletion queue, but only the key id and type are returned.
        /// </summary>
        public override List<UserMemberDelete> getMembersDeleteAll(string serial, ref long maxIndex)
        {
            List<UserMemberDelete> users = new List<UserMemberDelete>();
            string sql = "select * from mqtt_device_key_del where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyType>1 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new UserMemberDelete
                        {
                            id = Util.HexToLong(rs["keyId"].ToString()),
                            type = int.Parse(rs["keyType"].ToString())
                        });
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Paged form of getMembersAddAll. With maxIndex 100 and pageSize 20, rows with addIndex
        /// 101 to 120 return 20 entries and leave maxIndex at 120, so the next call starts after
        /// 120.
        /// </summary>
        public override List<UserMemberAdd> getMembersAdd(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMemberAdd> users = new List<UserMemberAdd>();
            string sql = "select top " + pageSize + " * from mqtt_device_key where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyType>1 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new UserMemberAdd
                        {
                            id = Util.HexToLong(rs["keyId"].ToString()),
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
            return users;
        }
        /// <summary>
        /// Skips the deletion backlog instead of paging it. The cursor is set to the device's del1
        /// counter, and one entry with id 0 and type 0 is returned.
        /// </summary>
        public override List<UserMemberDelete> getMembersDeleteMax(string serial, ref long maxIndex)
        {
            List<UserMemberDelete> users = new List<UserMemberDelete>();            
            maxIndex = getColumn<int>("select del1 from mqtt_device where strcomp(serial,'" + sqlText(serial) + "',0)=0");
            users.Add(new UserMemberDelete
            {
                id = 0,
                type = 0
            });
            return users;
        }
        /// <summary>
        /// Paged walk over the key deletion queue, following the same cursor rules as
        /// getMembersAdd.
        /// </summary>
        public override List<UserMemberDelete> getMembersDelete(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMemberDelete> users = new List<UserMemberDelete>();
            string sql = "select top " + pageSize + " * from mqtt_device_key_del where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyType>1 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new UserMemberDelete
                        {
                            id = Util.HexToLong(rs["keyId"].ToString()),
                            type = int.Parse(rs["keyType"].ToString())
                        });
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Counts pending key rows beyond both cursors. When both cursors are 0, any number of
        /// deletions counts as 1, since they will be replaced by the single placeholder from
        /// getMembersDeleteMax. For example, with cursors 0 and 0, 7 deletions and 30 additions
        /// give 31; with maxAdd 10 and maxDel 5, 3 newer deletions and 4 newer additions give 7.
        /// </summary>
        public override int getMembersLostCount(string serial, long maxAdd, long maxDel)
        {
            int lostCount = 0;
            // One command object serves both count queries by swapping its text, and it is
            // disposed explicitly at the end.
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = conn;
            if(maxAdd == 0 && maxDel == 0)
            {
                cmd.CommandText = "select count(*) from mqtt_device_key_del where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyType>1";
                lostCount = int.Parse(cmd.ExecuteScalar().ToString());
                if (lostCount > 0) lostCount = 1;
            }
            else
            {
                cmd.CommandText = "select count(*) from mqtt_device_key_del where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyType>1 and addIndex>" + maxDel;
                lostCount = int.Parse(cmd.ExecuteScalar().ToString());
            }
            cmd.CommandText = "select count(*) from mqtt_device_key where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyType>1 and addIndex>" + maxAdd;
            lostCount += int.Parse(cmd.ExecuteScalar().ToString());
            cmd.Dispose();
            return lostCount;
        }

        #endregion
       
        #region MQTT功能增补-人员姓名/工号下发/删除
        /// <summary>
        /// Empties the name-message deletion queue for this serial.
        /// </summary>
        public override void clearDeletedNames(string serial)
        {
            exec("delete from mqtt_device_user_message_del where strcomp(serial,'" + sqlText(serial) + "',0)=0");
        }

        /// <summary>
        /// Paged walk over user messages by addIndex. Unlike the key queue there is no keyType
        /// filter, and reserve1 is always 0.
        /// </summary>
        public override List<UserMessageAdd> getUserMessagesAdd(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMessageAdd> users = new List<UserMessageAdd>();
            string sql = "select top " + pageSize + " * from mqtt_device_user_message where strcomp(serial,'" + sqlText(serial) + "',0)=0 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new UserMessageAdd
                        {
                            id = Util.HexToLong(rs["keyId"].ToString()),
                            type = Util.ObjectToInt(rs["keyType"]),
                            reserve1 = 0,
                            content = Util.ObjectToString(rs["content"])
                        });
                        maxIndex = Util.ObjectToInt(rs["addIndex"]);
                    }
                }
            }
            return users;
        }
        
        /// <summary>
        /// If deletion rows exist, the cursor jumps to the newest addIndex and that single latest
        /// row is returned. Otherwise the cursor is read from the device's del3 counter and a
        /// placeholder with id 0 is returned.
        /// </summary>
        public override List<UserMessageDelete> getUserMessagesDeleteMax(string serial, ref long maxIndex)
        {
            List<UserMessageDelete> users = new List<UserMessageDelete>();
            using (OleDbCommand cmd = new OleDbCommand("select top 1 * from mqtt_device_user_message_del where strcomp(serial,'" + sqlText(serial) + "',0)=0 order by addIndex desc", conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    if (rs.Read())
                    {
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                        users.Add(new UserMessageDelete
                        {
                            id = Util.HexToLong(rs["keyId"].ToString()),
                            type = int.Parse(rs["keyType"].ToString())
                        });
                    }
                    else
                    {
                        // The reader is closed before the command is reused for the scalar query.
                        rs.Close();
                        cmd.CommandText = "select del3 from mqtt_device where strcomp(serial,'" + sqlText(serial) + "',0)=0";
                        maxIndex = int.Parse(cmd.ExecuteScalar().ToString());
                        users.Add(new UserMessageDelete
                        {
                            id = 0,
                            type = 0
                        });
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Paged walk over the user-message deletion queue, with the same cursor rules as
        /// getUserMessagesAdd.
        /// </summary>
        public override List<UserMessageDelete> getUserMessagesDelete(string serial, ref long maxIndex, int pageSize)
        {
            List<UserMessageDelete> users = new List<UserMessageDelete>();
            string sql = "select top " + pageSize + " * from mqtt_device_user_message_del where strcomp(serial,'" + sqlText(serial) + "',0)=0 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new UserMessageDelete
                        {
                            id = Util.HexToLong(rs["keyId"].ToString()),
                            type = int.Parse(rs["keyType"].ToString())
                        });
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Same counting scheme as getMembersLostCount, applied to the message tables without a
        /// keyType filter. When both cursors are 0, the deletion backlog counts as at most 1.
        /// </summary>
        public override int getUserMessagesLostCount(string serial, long maxAdd, long maxDel)
        {
            int lostCount = 0;
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = conn;
            if (maxAdd == 0 && maxDel == 0)
            {
                cmd.CommandText = "select count(*) from mqtt_device_user_message_del where strcomp(serial,'" + sqlText(serial) + "',0)=0";
                lostCount = int.Parse(cmd.ExecuteScalar().ToString());
                if (lostCount > 0) lostCount = 1;
            }
            else
            {
                cmd.CommandText = "select count(*) from mqtt_device_user_message_del where strcomp(serial,'" + sqlText(serial) + "',0)=0 and addIndex>" + maxDel;
                lostCount = int.Parse(cmd.ExecuteScalar().ToString());
            }
            cmd.CommandText = "select count(*) from mqtt_device_user_message where strcomp(serial,'" + sqlText(serial) + "',0)=0 and addIndex>" + maxAdd;
            lostCount += int.Parse(cmd.ExecuteScalar().ToString());
            cmd.Dispose();
            return lostCount;
        }

        #endregion

        #region 时间段下发/删除
        /// <summary>
        /// Periods are global, so there is no serial. Rows with periodNo 0 are excluded. Time
        /// fields are passed through as stored strings, while dates and counters are parsed.
        /// </summary>
        public override List<PeriodAdd> getPeriodsAdd(ref long maxIndex, int pageSize)
        {
            List<PeriodAdd> users = new List<PeriodAdd>();
            string sql = "select top " + pageSize + " * from t_period where periodNo>0 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new PeriodAdd
                        {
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
                            time3Times = int.Parse(rs["time3Times"].ToString())
                        });
                        maxIndex = Util.ObjectToInt(rs["addIndex"]);
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// The t_period_del row with periodNo 0 acts as the counter of the deletion queue. The
        /// cursor jumps to its addIndex and one placeholder with id 0 is returned.
        /// </summary>
        public override List<PeriodDelete> getPeriodsDeleteMax(ref long maxIndex)
        {
            List<PeriodDelete> users = new List<PeriodDelete>();
            maxIndex = getColumn<int>("select addIndex from t_period_del where periodNo=0");
            users.Add(new PeriodDelete
            {
                id = 0
            });
            return users;
        }

        /// <summary>
        /// periodNo &gt; 0 keeps the counter row out of the page. Each entry's id is the deleted
        /// period number.
        /// </summary>
        public override List<PeriodDelete> getPeriodsDelete(ref long maxIndex, int pageSize)
        {
            List<PeriodDelete> users = new List<PeriodDelete>();
            string sql = "select top " + pageSize + " * from t_period_del where periodNo>0 and addIndex>" + maxIndex + " order by addIndex";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        users.Add(new PeriodDelete
                        {
                            id = int.Parse(rs["periodNo"].ToString())
                        });
                        maxIndex = int.Parse(rs["addIndex"].ToString());
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Counts pending period rows the same way the key and message counts do, leaving out the
        /// periodNo 0 counter row.
        /// </summary>
        public override int getPeriodsLostCount(long maxAdd, long maxDel)
        {
            int lostCount = 0;
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = conn;
            if (maxAdd == 0 && maxDel == 0)
            {
                cmd.CommandText = "select count(*) from t_period_del where periodNo>0";
                lostCount = int.Parse(cmd.ExecuteScalar().ToString());
                if (lostCount > 0) lostCount = 1;
            }
            else
            {
                cmd.CommandText = "select count(*) from t_period_del where periodNo>0 and addIndex>" + maxDel;
                lostCount = int.Parse(cmd.ExecuteScalar().ToString());
            }
            cmd.CommandText = "select count(*) from t_period where periodNo>0 and addIndex>" + maxAdd;
            lostCount += int.Parse(cmd.ExecuteScalar().ToString());
            cmd.Dispose();
            return lostCount;
        }
        #endregion

        #region 二维码
        /// <summary>
        /// Returns true only when the count is exactly 1, so both an absent code and a duplicated
        /// code yield false.
        /// </summary>
        public override bool isExistsQrcode(string qrcode)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from mqtt_qrcode where qrcode=@qrcode", conn))
            {
                cmd.Parameters.Add("@qrcode", OleDbType.VarChar, 50).Value = qrcode;
                return cmd.ExecuteScalar().ToString() == "1";
            }
        }

        /// <summary>
        /// Inserts without checking for an existing row; only qrcode is supplied.
        /// </summary>
        public override void addQrcode(string qrcode)
        {
            using (OleDbCommand cmd = new OleDbCommand("insert into mqtt_qrcode(qrcode) values(@qrcode)", conn))
            {
                cmd.Parameters.Add("@qrcode", OleDbType.VarChar, 50).Value = qrcode;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The increment happens inside the single UPDATE, so no read-then-write happens in this
        /// code. An unknown code changes nothing.
        /// </summary>
        public override void addQrcodeTimes(string qrcode)
        {
            using (OleDbCommand cmd = new OleDbCommand("update mqtt_qrcode set times=times+1 where qrcode=@qrcode", conn))
            {
                cmd.Parameters.Add("@qrcode", OleDbType.VarChar, 50).Value = qrcode;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns -1 when the code is absent, which keeps that case apart from a stored count of
        /// 0.
        /// </summary>
        public override int getQrcodeTimes(string qrcode)
        {
            using (OleDbCommand cmd = new OleDbCommand("select times from mqtt_qrcode where qrcode=@qrcode", conn))
            {
                cmd.Parameters.Add("@qrcode", OleDbType.VarChar, 50).Value = qrcode;
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    if (rs.Read())
                    {
                        return int.Parse(rs["times"].ToString());
                    }
                }
                return -1;
            }
        }
        #endregion
        #region mqtt_device_key
        /// <summary>
        /// keyId is matched as 8-digit uppercase hex, the same form addDeviceKey stores; for
        /// example, 255 becomes 000000FF.
        /// </summary>
        public override mqtt_key getDeviceKey(string serial, long keyId, KeyType keyType = KeyType.IdentityId)
        {
            string sql = "select * from mqtt_device_key where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType;
            return getRecord<mqtt_key>(sql, rs => new mqtt_key
            {
                id = int.Parse(rs["id"].ToString()),
                keyId = rs["keyId"].ToString(),
                keyType = int.Parse(rs["keyType"].ToString()),
                keyDate = rs["keyDate"].ToString(),
                addTime = int.Parse(rs["addTime"].ToString()),
                addIndex = int.Parse(rs["addIndex"].ToString())
            });
        }

        /// <summary>
        /// With serialCaseSensitive false, the serial is compared with a plain = instead of a
        /// binary strcomp match, so matching follows the database's own text comparison.
        /// </summary>
        public override bool isExistsDeviceKey(string serial, long keyId, KeyType keyType = KeyType.IdentityId, bool serialCaseSensitive = true)
        {
            string sql;
            if (serialCaseSensitive)
            {
                sql = "select count(*) from mqtt_device_key where strcomp(serial,'" + sqlText(serial) + "',0)=0 and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType;
            }
            else
            {
                sql = "select count(*) from mqtt_device_key where serial='" + sqlText(serial) + "' and keyId='" + keyId.ToString("X8") + "' and keyType=" + (int)keyType;
            }
            int count = getColumn<int>(sql);
            return count > 0;
        }

        /// <summary>
        /// Assigns the new key the device's next addIndex, which is add1 + 1, then writes that
        /// value back to add1. For example, add1 41 gives a row with addIndex 42 and leaves add1 at
        /// 42. A cursor below 42 in getMembersAdd will then pick the new row up. The method returns
        /// false only for keyId 0 or below; otherwise it returns true.
        /// </summary>
        public override bool addDeviceKey(string serial, long consumerId, long keyId, KeyType keyType, DateTime keyDate, int periodNo, bool blacklist = false)
        {
            // The hex form is computed before the range check, but it is used only after the check
            // passes.
            string key = keyId.ToString("X8");
            if (keyId <= 0) return false;
            using (OleDbCommand cmd = new OleDbCommand("select id,add1 from mqtt_device where strcomp(serial,'" + sqlText(serial) + "',0)=0", conn))
            {
                using (OleDbDataReader rs = cmd.ExecuteReader())
                {
                    // Only the first matching device row supplies deviceId and the current add1
                    // counter.
                    rs.Read();
                    int deviceId = int.Parse(rs["id"].ToString());
                    int addIndex = int.Parse(rs["add1"].ToString()) + 1;
                    rs.Close();
                    cmd.CommandText = "insert into mqtt_device_key(deviceId,serial,consumerId,keyId,keyType,keyDate,floorNo,periodNo,addTime,addIndex,blacklist,faceRegStatus) values(@deviceId,@serial,@consumerId,@keyId,@keyType,@keyDate,0,@periodNo,@addTime,@addIndex,@blacklist,0)";
                    cmd.Parameters.Add("@deviceId", OleDbType.Integer).Value = deviceId;
                    cmd.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                    cmd.Parameters.Add("@consumerId", OleDbType.Integer).Value = consumerId;
                    cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = key;
                    cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)keyType;
                    // Stored as a 14-character yyyyMMddHHmmss string, which getMembersAdd converts
                    // to UTC seconds.
                    cmd.Parameters.Add("@keyDate", OleDbType.VarChar, 20).Value = keyDate.ToString("yyyyMMddHHmmss");
                    cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = periodNo;
                    cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                    cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex;
                    cmd.Parameters.Add("@blacklist", OleDbType.Integer).Value = blacklist ? 1 : 0;
                    cmd.ExecuteNonQuery();
                    // The insert's parameters are cleared because the update below splices its
                    // values into the text and takes no parameters.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "update mqtt_device set add1=" + addIndex + " where strcomp(serial,'" + sqlText(serial) + "',0)=0";
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
        }
        #endregion
    }
}
