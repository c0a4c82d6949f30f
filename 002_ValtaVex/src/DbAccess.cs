/*
 * Stores and reads the device, member, record and attendance data of an Access-style database
 * through one OleDb connection. The constructor only keeps the connection string; Open must
 * succeed before any other method, because every query builds its command on the shared conn
 * field, and Close drops that field again. update brings an older schema up to the current layout
 * by reading the number stored in t_version and running each later migration step in order. The
 * remaining methods add, update and delete devices, rebuild the per-device member lists, and write
 * card and picture records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;

namespace ValtaVex
{
    public partial class DbAccess : IDb
    {
        /// <summary>
        /// The only live connection for every query in the class; null until Open runs and null
        /// again after Close, so getConnection can hand back null.
        /// </summary>
        private OleDbConnection conn = null;
        /// <summary>
        /// Kept so that each Open call can build a new OleDbConnection from it.
        /// </summary>
        private String connectionStrings = "";
        /// <summary>
        /// Only stores the string; no connection is made until Open.
        /// </summary>
        public DbAccess(String connectionStrings) {
            this.connectionStrings = connectionStrings;
        }
        public override bool IsOpen() {
            return conn != null && ConnectionState.Open == conn.State;
        }
        /// <summary>
        /// Returns true at once when the current connection is already open; otherwise it replaces
        /// conn with a new connection and tries to open it.
        /// </summary>
        public override bool Open() {
            if (conn != null && ConnectionState.Open == conn.State) {
                return true;
            }
            // A new object every time, so a connection left in a non-open state by an earlier
            // failed attempt is simply replaced.
            conn = new OleDbConnection(connectionStrings);
            try {
                conn.Open();
                return true;
            }
            catch (Exception e) {
                // The failure is logged with the full connection string, and conn stays set to the
                // unopened object, so IsOpen keeps returning false.
                Util.SaveLog("db:" + e.Message + "," + conn.ConnectionString);
                return false;
            }
        }
        /// <summary>
        /// Acts only on a connection that is not already closed; a connection whose open failed
        /// stays assigned until the next Open replaces it.
        /// </summary>
        public override void Close() {
            if (conn != null && conn.State != ConnectionState.Closed) {
                conn.Close();
                conn = null;
            }
        }
        public override IDbConnection getConnection() {
            return conn;
        }
        /// <summary>
        /// Migrates the schema one step at a time: each block runs only while the stored version is
        /// below its threshold and ends by writing its own number, so a block that completes is
        /// skipped on later runs. For example, a stored "6.2" parses to 6.2f, and because 6.2f &lt;
        /// 6.2f is false, only the 6.3 block and those after it run.
        /// </summary>
        public override void update()
        {
            // One command object is shared by all migration steps; its connection is set once
            // here.
            OleDbCommand oleDbCommand = new OleDbCommand();
            oleDbCommand.Connection = conn;
            // Created outside the version chain, so the table exists before the 6.4 step adds
            // periodNo to it.
            if (!isTableExists("mqtt_device_key_up")) {
                exec(oleDbCommand, "create table mqtt_device_key_up([id] counter primary key,serial varchar(20),keyId varchar(20),keyType integer,keyDate varchar(20),floorNo integer)");
            }
            // Stays 0 when t_version is created fresh below, so a brand-new database runs every
            // block, including the ones for version 2, even though "1.0" is written as its
            // starting value.
            float currVersion = 0.0f;
            if (!isTableExists("t_version")) {
                exec(oleDbCommand, "create table t_version(version varchar(20) primary key)");
                exec(oleDbCommand, "insert into t_version(version) values('1.0')");
            }
            else {
                oleDbCommand.CommandText = "select [version] from t_version";
                // ExecuteScalar returns the first column of the first row; the invariant culture
                // keeps "6.2" parsing as 6.2 on systems whose decimal separator is a comma.
                currVersion = float.Parse(oleDbCommand.ExecuteScalar().ToString(), System.Globalization.CultureInfo.InvariantCulture);
            }
            if (currVersion < 2) {
                if (!isTableExists("t_att_arrange")) {
                    exec(oleDbCommand, "create table t_att_arrange([id] counter primary key,order_id integer,name varchar(50),workingday varchar(20),holiday text,depart text,employee text,add_time integer)");
                }
                if (!isTableExists("t_att_config")) {
                    exec(oleDbCommand, "create table t_att_config([id] counter primary key,late_normal integer,late_completion integer,late_completion_days float,leave_normal integer,leave_completion integer,leave_completion_days float,makeup_times integer,overtime integer)");
                    // Seeds the single configuration row with its default values as soon as the
                    // table is created.
                    exec(oleDbCommand, "insert into t_att_config(late_normal,late_completion,late_completion_days,leave_normal,leave_completion,leave_completion_days,makeup_times,overtime) values(5,60,0.5,5,60,0.5,2,30)");
                }
                if (!isTableExists("t_att_order")) {
                    exec(oleDbCommand, "create table t_att_order([id] counter primary key,name varchar(50),times integer,time1_start varchar(5),time1_earliest varchar(5),time1_end varchar(5),time1_latest varchar(5),time2_start varchar(5),time2_earliest varchar(5),time2_end varchar(5),time2_latest varchar(5),time3_start varchar(5),time3_earliest varchar(5),time3_end varchar(5),time3_latest varchar(5),work_hours float,rest_times float,rest_time1_start varchar(5),rest_time1_end varchar(5),rest_time2_start varchar(5),rest_time2_end varchar(5),rest_time3_start varchar(5),rest_time3_end varchar(5))");
                }
                if (!isTableExists("t_att_rest_day")) {
                    exec(oleDbCommand, "create table t_att_rest_day([id] counter primary key,name varchar(50),date_start integer,date_end integer)");
                }
                // The new column is set to 0 on every existing consumer row so later filters on
                // order_id see a number instead of null.
                exec(oleDbCommand, "alter table t_consumer add column order_id integer");
                exec(oleDbCommand, "update t_consumer set order_id=0");
                exec(oleDbCommand, "update t_version set [version]='2.0'");
            }
            if (currVersion < 3) {
                if (!isTableExists("t_att_result_day")) {
                    exec(oleDbCommand, "create table t_att_result_day([id] counter primary key,user_id integer,[date] varchar(10),order_id integer,type integer,times integer,times_real integer,time1_start varchar(5),time1_end varchar(5),time1_late integer,time1_leave integer,time1_start_completion float,time1_start_approval_id integer,time1_end_completion float,time1_end_approval_id integer,time2_start varchar(5),time2_end varchar(5),time2_late integer,time2_leave integer,time2_start_completion float,time2_start_approval_id integer,time2_end_completion float,time2_end_approval_id integer,time3_start varchar(5),time3_end varchar(5),time3_late integer,time3_leave integer,time3_start_completion float,time3_start_approval_id integer,time3_end_completion float,time3_end_approval_id integer,holiday_id integer,late integer,leave integer,completion float,overtime integer,overtime_start varchar(5),overtime_end varchar(5),makeup integer,ask_leave integer,ask_leave_times integer,leave_in_lieu integer)");
                }
                if (!isTableExists("t_att_result_month")) {
                    exec(oleDbCommand, "create table t_att_result_month([id] counter primary key,user_id integer,[month] varchar(7),work_days integer,work_days_real integer,late_times integer,leave_times integer,card_times integer,lost_card_times integer,ask_leave integer,leave_in_lieu_times integer,trip integer,completion float,overtime integer)");
                }
                exec(oleDbCommand, "update t_version set [version]='3.0'");
            }
            if (currVersion < 4) {
                if (!isTableExists("t_att_ask_leave")) {
                    exec(oleDbCommand, "create table t_att_ask_leave([id] counter primary key,user_id integer,[type] integer,time_start integer,time_end integer,remark varchar(100))");
                }
                exec(oleDbCommand, "update t_version set [version]='4.0'");
            }
            if (currVersion < 5) {
                exec(oleDbCommand, "alter table t_consumer add column arrange_id integer");
                // Redeclares both date columns of t_att_rest_day as integer.
                exec(oleDbCommand, "alter table t_att_rest_day alter column date_start integer");
                exec(oleDbCommand, "alter table t_att_rest_day alter column date_end integer");
                exec(oleDbCommand, "update t_consumer set arrange_id=0");
                exec(oleDbCommand, "update t_version set [version]='5.0'");
            }
            if (currVersion < 6) {
                exec(oleDbCommand, "alter table mqtt_record add column user_id integer");
                exec(oleDbCommand, "update mqtt_record set user_id=0");
                exec(oleDbCommand, "update t_version set [version]='6.0'");
            }
            // From here the thresholds carry the f suffix, so the comparison is float to float and
            // an exact stored value such as 6.1 does not run its own block again.
            if (currVersion < 6.1f) {
                exec(oleDbCommand, "alter table mqtt_record add column is_deal integer");
                exec(oleDbCommand, "update mqtt_record set is_deal=0");
                exec(oleDbCommand, "update t_version set [version]='6.1'");
            }
            if (currVersion < 6.2f) {
                exec(oleDbCommand, "alter table t_att_config add column card_valid_time integer");
                exec(oleDbCommand, "update t_att_config set card_valid_time=30");
                exec(oleDbCommand, "update t_version set [version]='6.2'");
            }
            if (currVersion < 6.3f) {
                exec(oleDbCommand, "alter table mqtt_pic_record add column deviceId integer");
                exec(oleDbCommand, "update mqtt_pic_record set deviceId=0");
                exec(oleDbCommand, "update t_version set [version]='6.3'");
            }
            if (currVersion < 6.4f) {
                exec(oleDbCommand, "alter table t_consumer add column periodNo integer");
                exec(oleDbCommand, "update t_consumer set periodNo=0");
                exec(oleDbCommand, "alter table mqtt_device_key add column periodNo integer");
                exec(oleDbCommand, "alter table mqtt_device_key_up add column periodNo integer");
                exec(oleDbCommand, "update mqtt_device_key set periodNo=0");
                exec(oleDbCommand, "update mqtt_device_key_up set periodNo=0");
                // Unlike the tables in the earlier blocks, these are created without an existence
                // check.
                exec(oleDbCommand, "create table mqtt_device_key_check([id] counter primary key,serial varchar(20),keyId varchar(20),keyType integer,keyDate varchar(20),floorNo integer,periodNo integer)");
                exec(oleDbCommand, "create table t_period([id] counter primary key,periodNo integer,periodName varchar(50),nextPeriodNo integer,dateStart varchar(10),dateEnd varchar(10),time1Start varchar(5),time1End varchar(5),time2Start varchar(5),time2End varchar(5),time3Start varchar(5),time3End varchar(5),weekDays varchar(15),monthTimes integer,dayTimes integer,time1Times integer,time2Times integer,time3Times integer,addIndex integer)");
                exec(oleDbCommand, "create table t_period_del([id] counter primary key,periodNo integer,addIndex integer)");
                // Both period tables start with one row for period number 0.
                exec(oleDbCommand, "insert into t_period(periodNo,addIndex) values(0,0)");
                exec(oleDbCommand, "insert into t_period_del(periodNo,addIndex) values(0,0)");
                exec(oleDbCommand, "create table t_period_nos([id] counter primary key,periodNo integer,used integer)");
                // Inserts period numbers 1 through 254, so 254 rows, each with used set to 0.
                for (int i = 1; i < 255; ++i) {
                    exec(oleDbCommand, "insert into t_period_nos(periodNo,used) values("+i+",0)");
                }
                exec(oleDbCommand, "update t_version set [version]='6.4'");
            }
            if (currVersion < 6.5f) {
                exec(oleDbCommand, "alter table t_consumer add column blacklist integer");
                exec(oleDbCommand, "update t_consumer set blacklist=0");
                exec(oleDbCommand, "alter table mqtt_device_key add column blacklist integer");
                exec(oleDbCommand, "update mqtt_device_key set blacklist=0");
                exec(oleDbCommand, "alter table mqtt_device_key add column faceRegStatus integer");
                exec(oleDbCommand, "update mqtt_device_key set faceRegStatus=0");
                exec(oleDbCommand, "update t_version set [version]='6.5'");
            }
            if (currVersion < 6.6f) {
                // The 6.6 step adds the ID-card table and the visitor and mobile columns; only
                // is_visitor is zeroed on existing consumers, and mobile is left null.
                exec(oleDbCommand, "create table t_idcard([id] counter primary key,consumerId integer,name varchar(50),sex integer,nation integer,birthday varchar(10),address varchar(100),idcardNo varchar(50), idcardUID varchar(16),issueOffice varchar(20),expiresStart varchar(10),expiresEnd varchar(10),photo varchar(50),idType integer,addTime integer)");
                exec(oleDbCommand, "alter table t_consumer add column is_visitor integer");
                exec(oleDbCommand, "alter table t_consumer add column mobile varchar(20)");
                exec(oleDbCommand, "update t_consumer set is_visitor=0");
                exec(oleDbCommand, "update t_version set [version]='6.6'");
            }
            if (currVersion < 6.7f) {
                // These two counters are also written as 0 by addDevice and reset by
                // deleteAllConsumers.
                exec(oleDbCommand, "alter table mqtt_device add column lastadd1 integer");
                exec(oleDbCommand, "alter table mqtt_device add column lastdel1 integer");
                exec(oleDbCommand, "update mqtt_device set lastadd1=0,lastdel1=0");
                exec(oleDbCommand, "update t_version set [version]='6.7'");
            }
        }
        /// <summary>
        /// The GetSchema restrictions are catalog, schema, table name and table type; "TABLE" keeps
        /// only user tables, so a view with the same name does not count.
        /// </summary>
        public override bool isTableExists(string tableName) {
            return conn.GetSchema("Tables", new string[] { null, null, tableName, "TABLE" }).Rows.Count > 0;
        }
        /// <summary>
        /// Empties the staged key list of one device; addDeviceMember then refills it row by row.
        /// </summary>
        public override void clearDeviceMembers(string serial) {
            using (OleDbCommand c = new OleDbCommand("delete from mqtt_device_key_up where serial=@serial", conn)) {
                c.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                c.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// OleDb passes parameters by position, not by name, so the Add calls must stay in the same
        /// order as the placeholders in the insert.
        /// </summary>
        public override void addDeviceMember(string serial, UserMemberAdd member) {
            using (OleDbCommand c = new OleDbCommand("insert into mqtt_device_key_up(serial,keyId,keyType,keyDate,floorNo,periodNo) values(@serial,@keyId,@keyType,@keyDate,@floorNo,@periodNo)", conn)) {
                c.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                // The member id is stored as eight upper-case hex digits, for example 255 becomes
                // "000000FF".
                c.Parameters.Add("@keyId", OleDbType.VarChar, 20).Value = member.id.ToString("X8");
                c.Parameters.Add("@keyType", OleDbType.Integer).Value = member.type;
                c.Parameters.Add("@keyDate", OleDbType.VarChar, 20).Value = member.expires;
                c.Parameters.Add("@floorNo", OleDbType.Integer).Value = member.floorNo;
                c.Parameters.Add("@periodNo", OleDbType.Integer).Value = member.periodNo;
                c.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Same pair of operations as clearDeviceMembers and addDeviceMember, but on the
        /// mqtt_device_key_check table.
        /// </summary>
        public override void clearDeviceCheckMembers(string serial) {
            using (OleDbCommand c = new OleDbCommand("delete from mqtt_device_key_check where serial=@serial", conn)) {
                c.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                c.ExecuteNonQuery();
            }
        }
        public override void addDeviceCheckMember(string serial, UserMemberAdd member) {
            using (OleDbCommand c = new OleDbCommand("insert into mqtt_device_key_check(serial,keyId,keyType,keyDate,floorNo,periodNo) values(@serial,@keyId,@keyType,@keyDate,@floorNo,@periodNo)", conn)) {
                c.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                c.Parameters.Add("@keyId", OleDbType.VarChar, 20).Value = member.id.ToString("X8");
                c.Parameters.Add("@keyType", OleDbType.Integer).Value = member.type;
                c.Parameters.Add("@keyDate", OleDbType.VarChar, 20).Value = member.expires;
                c.Parameters.Add("@floorNo", OleDbType.Integer).Value = member.floorNo;
                c.Parameters.Add("@periodNo", OleDbType.Integer).Value = member.periodNo;
                c.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Lists the staged keys of one device or of all devices, joined to their consumer and
        /// group; a single keyword is matched against several consumer fields at once.
        /// </summary>
        public override List<mqtt_record> getDeviceMembers(string serial, string keyword) {
            // The number of rows is capped by Constants.show_record_count.
            string sql = "select top " + Constants.show_record_count + " a.*,b.f_GroupName,c.serial,c.keyId,c.keyType,c.keyDate ";
            sql += "from t_consumer as a,t_group as b,mqtt_device_key_up as c,t_key as d ";
            // The comma joins act as inner joins: a staged key only appears when t_key has a
            // matching key of the configured key type owned by a consumer, and consumers with id 0
            // or 1 are left out.
            sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType=" + (int)Constants.key_type + " and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
            if (!String.IsNullOrEmpty(keyword))
            {
                // Doubling single quotes lets the keyword sit inside the quoted literals built
                // below.
                keyword = keyword.Replace("'", "''");
                sql += " and (a.f_ConsumerNo='" + keyword + "'";
                sql += " or a.f_ConsumerName like '%" + keyword + "%'";
                // The keyword also matches a card number only when it converts to a number above
                // 0; for example "1234" adds "or a.f_CardNo=1234", while "Ann" adds no card
                // condition.
                long no = Util.ObjectToLong(keyword);
                if (no > 0) sql += " or a.f_CardNo=" + no;
                sql += " or b.f_GroupName like '%" + keyword + "%')";
            }
            // strcomp with compare mode 0 is a binary comparison in Access, so the serial must
            // match exactly, including letter case.
            if (!String.IsNullOrEmpty(serial)) sql += " and strcomp(c.serial,'" + escape(serial) + "',0)=0";
            // Each row becomes an mqtt_record; the card number is parsed through double and then
            // truncated to long, and the keyDate column is placed in face_pic.
            return getRecords(sql, delegate (OleDbDataReader rs) { return new mqtt_record() {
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
            }; });
        }
        /// <summary>
        /// Same query as the keyword overload, but each filter given here is ANDed separately, and
        /// departId is matched against the consumer's group id.
        /// </summary>
        public override List<mqtt_record> getDeviceMembers(string serial, string no, string name, long cardNo = 0, long departId = 0) {
            string sql = "select top " + Constants.show_record_count + " a.*,b.f_GroupName,c.serial,c.keyId,c.keyType,c.keyDate ";
            sql += "from t_consumer as a,t_group as b,mqtt_device_key_up as c,t_key as d ";
            sql += "where b.id=a.f_GroupID and c.keyId=d.keyId and c.keyType=" + (int)Constants.key_type + " and d.keyType=" + (int)Constants.key_type + " and d.consumerId=a.id and a.id>1";
            if (departId > 0) sql += " and a.f_GroupID=" + departId;
            if (!String.IsNullOrEmpty(no)) sql += " and a.f_ConsumerNo='" + no.Replace("'", "''") + "'";
            if (!String.IsNullOrEmpty(name)) sql += " and a.f_ConsumerName like '%" + name.Replace("'", "''") + "%'";
            if (!String.IsNullOrEmpty(serial)) sql += " and strcomp(c.serial,'" + escape(serial) + "',0)=0";
            if (cardNo > 0) sql += " and a.f_CardNo=" + cardNo;
            return getRecords(sql, delegate (OleDbDataReader rs) { return new mqtt_record() {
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
            }; });
        }
        /// <summary>
        /// Removes every group, consumer and key with id above 1, resets the AddIndex values of the
        /// rows that remain, and then empties all per-device key, message, record and attendance
        /// result tables.
        /// </summary>
        public override void deleteAllConsumers()
        {
            using (OleDbCommand cmd = new OleDbCommand("delete from t_group where id>1", conn))
            {
                cmd.ExecuteNonQuery();
                // The exec helper reuses the same command for each following statement.
                exec(cmd, "update t_group set f_AddIndex=0");
                exec(cmd, "delete from t_consumer where id>1");
                exec(cmd, "update t_consumer set f_AddIndex=0");
                exec(cmd, "delete from t_key where id>1");
                exec(cmd, "update t_key set addIndex=0");
                exec(cmd, "delete from mqtt_device_key");
                exec(cmd, "delete from mqtt_device_key_up");
                exec(cmd, "delete from mqtt_device_key_check");
                exec(cmd, "delete from mqtt_device_key_del");
                exec(cmd, "delete from mqtt_device_user_message");
                exec(cmd, "delete from mqtt_device_user_message_del");
                exec(cmd, "delete from mqtt_record");
                exec(cmd, "delete from mqtt_pic_record");
                exec(cmd, "delete from t_att_ask_leave");
                exec(cmd, "delete from t_att_result_day");
                exec(cmd, "delete from t_att_result_month");
                // The per-device counters, including the lastadd1 and lastdel1 pair added in step
                // 6.7, go back to 0 so they match the emptied key tables.
                exec(cmd, "update mqtt_device set add1=0,del1=0,add3=0,del3=0,lastadd1=0,lastdel1=0");
            }
        }
        /// <summary>
        /// Updates the state and time of a known device; serials that are not in mqtt_device are
        /// tracked in mqtt_device_other instead.
        /// </summary>
        public override void updateDeviceState(string serial, int state)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from mqtt_device where strcomp(serial,'" + escape(serial) + "',0)=0", conn))
            {
                // Exactly one matching row counts as found; any other count falls through to the
                // mqtt_device_other check.
                if (cmd.ExecuteScalar().ToString() == "1") {
                    cmd.CommandText = "update mqtt_device set state=" + state + ",lasttime="+ Util.GetUTCSeconds() +" where strcomp(serial,'" + escape(serial) + "',0)=0";
                }
                else {
                    cmd.CommandText = "select count(*) from mqtt_device_other where strcomp(serial,'" + escape(serial) + "',0)=0";
                    if (cmd.ExecuteScalar().ToString() == "1") {
                        cmd.CommandText = "update mqtt_device_other set state=" + state + ",lasttime=" + Util.GetUTCSeconds() + " where strcomp(serial,'" + escape(serial) + "',0)=0";
                    }
                    else {
                        // A serial that is in neither table gets a new row in mqtt_device_other;
                        // the single ExecuteNonQuery below runs whichever statement was chosen.
                        cmd.CommandText = "insert into mqtt_device_other(serial,state,lasttime) values('" + escape(serial) + "'," + state + "," + Util.GetUTCSeconds() + ")";
                    }
                }
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Only mqtt_device rows are touched; rows in mqtt_device_other keep their state.
        /// </summary>
        public override void offlineAllDevices()
        {
            exec("update mqtt_device set state=0,lasttime=" + Util.GetUTCSeconds());
        }
        /// <summary>
        /// Joins the device row to its t_device entry through sourceid to get the display name;
        /// serial is taken from the argument, not from the row.
        /// </summary>
        public override DeviceInfo getDevice(string serial) {
            return getRecord("select a.*,b.name from mqtt_device as a,t_device as b where b.id=a.sourceid and strcomp(a.serial,'" + escape(serial) + "',0)=0", delegate (OleDbDataReader rs) {
                return new DeviceInfo() {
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
        /// Adds a device only when t_device has no row with exactly this serial. It first inserts
        /// the t_device row, reads back its id, and links the new mqtt_device row to it through
        /// sourceid. It returns the new mqtt_device id, or 0 when the serial already exists or the
        /// second insert adds no row.
        /// </summary>
        public override int addDevice(string name, string serial, string password, int deviceNo, string mac, string btkey, int btkeyType, string ipaddress, bool online = false)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_device where strcomp(serial,'" + escape(serial) + "',0)=0", conn))
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0) {
                    cmd.CommandText = "insert into t_device(name,serial,type,addIndex) values('" + escape(name) + "','" + escape(serial) + "',0,0)";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "select id from t_device where strcomp(serial,'" + escape(serial) + "',0)=0";
                    int sourceId = int.Parse(cmd.ExecuteScalar().ToString());
                    // source is fixed at 1, and both counters start at 0; the Add calls below
                    // follow the placeholder order serial, password, sourceid, mac, btkey,
                    // btkey_type, deviceNo, ipaddress, state.
                    cmd.CommandText = "insert into mqtt_device(serial,[password],source,sourceid,mac,btkey,btkey_type,device_no,ipaddress,state,lastadd1,lastdel1) values(@serial,@password,1,@sourceid,@mac,@btkey,@btkey_type,@deviceNo,@ipaddress,@state,0,0)";
                    cmd.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                    cmd.Parameters.Add("@password", OleDbType.VarChar, 10).Value = password;
                    cmd.Parameters.Add("@sourceid", OleDbType.Integer).Value = sourceId;
                    cmd.Parameters.Add("@mac", OleDbType.VarChar, 20).Value = mac;
                    cmd.Parameters.Add("@btkey", OleDbType.VarChar, 50).Value = btkey;
                    cmd.Parameters.Add("@btkey_type", OleDbType.TinyInt).Value = btkeyType;
                    cmd.Parameters.Add("@deviceNo", OleDbType.Integer).Value = deviceNo;
                    cmd.Parameters.Add("@ipaddress", OleDbType.VarChar, 20).Value = ipaddress;
                    cmd.Parameters.Add("@state", OleDbType.TinyInt).Value = online ? 1 : 0;
                    if (1 == cmd.ExecuteNonQuery()) {
                        // The parameters are cleared so that the follow-up select, which has no
                        // placeholders, runs without the insert's values.
                        cmd.Parameters.Clear();
                        cmd.CommandText = "select id from mqtt_device where strcomp(serial,'" + escape(serial) + "',0)=0";
                        return int.Parse(cmd.ExecuteScalar().ToString());
                    }
                }
                return 0;
            }
        }
        /// <summary>
        /// Renames and retypes the t_device row with this id, then updates its linked mqtt_device
        /// row through sourceid. When another device already uses the serial, nothing changes and
        /// the caller gets no signal.
        /// </summary>
        public override void updateDevice(int id, string name, int type, string serial, string password, int deviceNo, string mac, string btkey, int btkey_type, string ipaddress)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_device where id<>" + id + " and strcomp(serial,'" + escape(serial) + "',0)=0", conn))
            {
                if (int.Parse(cmd.ExecuteScalar().ToString()) == 0)
                {
                    // addIndex is reset to 0 whenever the device row changes.
                    cmd.CommandText = "update t_device set name='" + escape(name) + "',type=" + type + ",serial='" + escape(serial) + "',addIndex=0 where id=" + id;
                    cmd.ExecuteNonQuery();
                    // The parameters are added in the same order as the placeholders, ending with
                    // sourceid for the where clause.
                    cmd.CommandText = "update mqtt_device set serial=@serial,[password]=@password,mac=@mac,btkey=@btkey,btkey_type=@btkey_type,ipaddress=@ipaddress,device_no=@deviceNo where sourceid=@sourceid";
                    cmd.Parameters.Add("@serial", OleDbType.VarChar).Value = serial;
                    cmd.Parameters.Add("@password", OleDbType.VarChar).Value = password;
                    cmd.Parameters.Add("@mac", OleDbType.VarChar).Value = mac;
                    cmd.Parameters.Add("@btkey", OleDbType.VarChar).Value = btkey;
                    cmd.Parameters.Add("@btkey_type", OleDbType.TinyInt).Value = btkey_type;
                    cmd.Parameters.Add("@ipaddress", OleDbType.VarChar).Value = ipaddress;
                    cmd.Parameters.Add("@deviceNo", OleDbType.Integer).Value = deviceNo;
                    cmd.Parameters.Add("@sourceid", OleDbType.Integer).Value = id;
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// With the default true, the serial must match exactly through a binary strcomp; with
        /// false, a plain = comparison is used, so the database's own text comparison rules apply.
        /// </summary>
        public override bool isExistsDevice(string serial, bool serialCaseSensitive = true)
        {
            string sql;
            if (serialCaseSensitive) {
                sql = "select count(*) from mqtt_device where strcomp(serial,'" + escape(serial) + "',0)=0";
            } else {
                sql = "select count(*) from mqtt_device where serial='" + escape(serial) + "'";
            }
            return 0 < getColumn<int>(sql);
        }
        /// <summary>
        /// Deletes every row tied to the serial across the device, key, message and record tables,
        /// and last of all the t_device row; every match is exact, including letter case.
        /// </summary>
        public override void deleteDevice(string serial)
        {
            using (OleDbCommand cmd = new OleDbCommand("delete from mqtt_device where strcomp(serial,'" + escape(serial) + "',0)=0", conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_key where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_key_del where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_user_message where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_user_message_del where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_record where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_pic_record where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_message where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from t_device where strcomp(serial,'" + escape(serial) + "',0)=0";
                cmd.ExecuteNonQuery();
                // From here on the serial is passed as a parameter; each of the two remaining
                // deletes has exactly one placeholder, so the one parameter serves both.
                cmd.Parameters.Add("@serial", OleDbType.VarChar).Value = serial;
                cmd.CommandText = "delete from mqtt_device_key_up where strcomp(serial,@serial,0)=0";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete from mqtt_device_key_check where strcomp(serial,@serial,0)=0";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Sets the address on mqtt_device, then renames the t_device row with the same serial and
        /// resets its addIndex.
        /// </summary>
        public override void updateDevice(string serial, string name, string ipaddress)
        {
            using (OleDbCommand cmd = new OleDbCommand("update mqtt_device set ipaddress='" + escape(ipaddress) + "' where strcomp(serial,'" + escape(serial) + "',0)=0", conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "select id from t_device where strcomp(serial,'" + escape(serial) + "',0)=0";
                // The id lookup result is parsed directly, so a t_device row with this serial must
                // exist; if it does not, ExecuteScalar returns null and the call throws.
                int id = int.Parse(cmd.ExecuteScalar().ToString());
                cmd.CommandText = "update t_device set name='" + escape(name) + "',addIndex=0 where id=" + id;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Same as the overload above, but only the address changes; addIndex is still reset to 0.
        /// </summary>
        public override void updateDevice(string serial, string ipaddress)
        {
            using (OleDbCommand cmd = new OleDbCommand("update mqtt_device set ipaddress='" + escape(ipaddress) + "' where strcomp(serial,'" + escape(serial) + "',0)=0", conn))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = "select id from t_device where strcomp(serial,'" + escape(serial) + "',0)=0";
                int id = int.Parse(cmd.ExecuteScalar().ToString());
                cmd.CommandText = "update t_device set addIndex=0 where id=" + id;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Both the user name and the password must match exactly, including letter case, through
        /// binary strcomp.
        /// </summary>
        public override bool isExistsUser(string username, string password)
        {
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from mqtt_user where strcomp(username,@username,0)=0 and strcomp(password,@password,0)=0", conn))
            {
                cmd.Parameters.Add("@username", OleDbType.VarChar).Value = username;
                cmd.Parameters.Add("@password", OleDbType.VarChar).Value = password;
                // This overload of getColumn runs the given command, so the two parameters added
                // above are sent with it.
                return 0 < getColumn<int>(cmd, cmd.CommandText);
            }
        }
        /// <summary>
        /// Stores the picture file name of one device event; both times are narrowed to 32-bit
        /// integers, so the values must fit in the int range.
        /// </summary>
        public override void addPicRecord(int deviceId, string serial, string keyId, RecordType keyType, long recordTime, long addTime, string picName)
        {
            using (OleDbCommand cmd = new OleDbCommand("insert into mqtt_pic_record(deviceId,serial,keyId,keyType,recordTime,addTime,picName) values(@deviceId,@serial,@keyId,@keyType,@recordTime,@addTime,@picName)", conn))
            {
                cmd.Parameters.Add("@deviceId", OleDbType.Integer).Value = deviceId;
                cmd.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = keyId;
                cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)keyType;
                // The casts to int match the Integer parameter type.
                cmd.Parameters.Add("@recordTime", OleDbType.Integer).Value = (int)recordTime;
                cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = (int)addTime;
                cmd.Parameters.Add("@picName", OleDbType.VarChar, 30).Value = picName;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Works out which user a card or face event belongs to before writing the record; key
        /// types other than FaceId and CardNo keep user_id 0.
        /// </summary>
        public override void addBrushRecord(int deviceId, string serial, string keyId, RecordType keyType, long recordTime, int status)
        {
            long userId = 0;
            if (keyType == RecordType.FaceId)
            {
                // For a face event the key id is the user id in hex, for example "0000002A"
                // becomes 42.
                userId = long.Parse(keyId, System.Globalization.NumberStyles.HexNumber);
            }
            else if (keyType == RecordType.CardNo)
            {
                // For a card event the hex key id is the card number, for example "00BC614E"
                // becomes 12345678, which is then looked up in t_consumer to get the owning
                // consumer's id.
                userId = long.Parse(keyId, System.Globalization.NumberStyles.HexNumber);
                userId = getColumn<long>("select id from t_consumer where f_CardNo=" + userId);
            }
            // The raw key id goes into cardno and the key type into doorno; is_deal is written as
            // 0, the same value the 6.1 migration gave to existing rows.
            using (OleDbCommand cmd = new OleDbCommand("insert into mqtt_record(deviceId,serial,user_id,cardno,doorno,[datetime],status,is_deal) values(@deviceId,@serial,@user_id,@keyId,@keyType,@recordTime,@status,0)", conn))
            {
                cmd.Parameters.Add("@deviceId", OleDbType.Integer).Value = deviceId;
                cmd.Parameters.Add("@serial", OleDbType.VarChar, 20).Value = serial;
                cmd.Parameters.Add("@user_id", OleDbType.Integer).Value = (int)userId;
                cmd.Parameters.Add("@keyId", OleDbType.VarChar, 10).Value = keyId;
                cmd.Parameters.Add("@keyType", OleDbType.TinyInt).Value = (int)keyType;
                cmd.Parameters.Add("@recordTime", OleDbType.Integer).Value = (int)recordTime;
                cmd.Parameters.Add("@status", OleDbType.TinyInt).Value = (int)status;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Returns the largest card number stored in t_consumer.
        /// </summary>
        public override long getMaxCardNo()
        {
            return getColumn<long>("select max(f_CardNO) from t_consumer");
        }
        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL literal, for example O'Neil
        /// becomes O''Neil; null stays null, and joining null into a string adds nothing, so the
        /// literal becomes ''.
        /// </summary>
        private static string escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
