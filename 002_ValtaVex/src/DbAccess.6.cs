/*
 * Reads and writes period, ID-card, group, consumer, holiday and attendance data through OleDb.
 * Each method builds SQL and either maps rows with a lambda passed to getRecords or getRecord, or
 * reads single values with getColumn, getRow and getRows. Periods live in t_period, where the row
 * with periodNo 0 holds a running addIndex counter. addPeriod and updatePeriod stamp changed rows
 * with the next value of that counter. All three period writers mark numbers taken or free in
 * t_period_nos, and updatePeriod and deletePeriod record released numbers in t_period_del under
 * its own counter. The remaining methods register ID cards, turn comma-separated id lists into
 * names or objects, filter day and month attendance results, and total a user's leave minutes
 * inside a time window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;

using System.Data.OleDb;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace ValtaVex
{
    public partial class DbAccess
    {
        #region 时间段设置
        /// <summary>
        /// 获取所有时间段
        /// </summary>
        /// <returns></returns>
        public override List<Period> getPeriods()
        {
            // periodNo>0 leaves out the row with periodNo 0, which addPeriod and updatePeriod use
            // only to hold the addIndex counter, so the list holds real periods only.
            string sql = "select * from t_period where periodNo>0";
            return getRecords(sql,
                (rs) =>
                {
                    // Each column is read as text and parsed. An empty or malformed value in any
                    // numeric or date column makes int.Parse or DateTime.Parse throw, and the
                    // whole call fails.
                    Period r = new Period();
                    r.id = int.Parse(rs["id"].ToString());
                    r.name = rs["periodName"].ToString();
                    r.periodNo = int.Parse(rs["periodNo"].ToString());
                    r.nextPeriodNo = int.Parse(rs["nextPeriodNo"].ToString());
                    r.dateStart = DateTime.Parse(rs["dateStart"].ToString());
                    r.dateEnd = DateTime.Parse(rs["dateEnd"].ToString());
                    r.time1Start = rs["time1Start"].ToString();
                    r.time1End = rs["time1End"].ToString();
                    r.time2Start = rs["time2Start"].ToString();
                    r.time2End = rs["time2End"].ToString();
                    r.time3Start = rs["time3Start"].ToString();
                    r.time3End = rs["time3End"].ToString();
                    r.weekDays = rs["weekDays"].ToString();
                    r.monthTimes = int.Parse(rs["monthTimes"].ToString());
                    r.dayTimes = int.Parse(rs["dayTimes"].ToString());
                    r.time1Times = int.Parse(rs["time1Times"].ToString());
                    r.time2Times = int.Parse(rs["time2Times"].ToString());
                    r.time3Times = int.Parse(rs["time3Times"].ToString());
                    return r;
                });
        }
        /// <summary>
        /// 获取指定时间段(EC100集成式专用函数)
        /// </summary>
        public override Period getPeriod(int id)
        {
            // This query has no periodNo filter, so an id of any row is returned, the counter row
            // included. The mapping below repeats getPeriods field by field, so a change to one
            // should be mirrored in the other.
            string sql = "select * from t_period where [id]=" + id.ToString();
            return getRecord(sql,
                (rs) =>
                {
                    Period r = new Period();
                    r.id = int.Parse(rs["id"].ToString());
                    r.name = rs["periodName"].ToString();
                    r.periodNo = int.Parse(rs["periodNo"].ToString());
                    r.nextPeriodNo = int.Parse(rs["nextPeriodNo"].ToString());
                    r.dateStart = DateTime.Parse(rs["dateStart"].ToString());
                    r.dateEnd = DateTime.Parse(rs["dateEnd"].ToString());
                    r.time1Start = rs["time1Start"].ToString();
                    r.time1End = rs["time1End"].ToString();
                    r.time2Start = rs["time2Start"].ToString();
                    r.time2End = rs["time2End"].ToString();
                    r.time3Start = rs["time3Start"].ToString();
                    r.time3End = rs["time3End"].ToString();
                    r.weekDays = rs["weekDays"].ToString();
                    r.monthTimes = int.Parse(rs["monthTimes"].ToString());
                    r.dayTimes = int.Parse(rs["dayTimes"].ToString());
                    r.time1Times = int.Parse(rs["time1Times"].ToString());
                    r.time2Times = int.Parse(rs["time2Times"].ToString());
                    r.time3Times = int.Parse(rs["time3Times"].ToString());
                    return r;
                });
        }
        /// <summary>
        /// 新增时间段(EC100集成式专用函数)
        /// </summary>
        public override bool addPeriod(Period period)
        {
            // The counter is read from the t_period row whose periodNo is 0, raised by one, given
            // to the new row and written back below. For example, a stored 41 gives the new period
            // addIndex 42 and leaves 42 in the counter row.
            int addIndex = getColumn<int>("select addIndex from t_period where periodNo=0");
            addIndex = addIndex + 1;

            // OleDb binds parameters by position, not by name. The Add calls below must stay in
            // the same order as the placeholders in the values list, or values land in the wrong
            // columns or fail on a type mismatch.
            using (OleDbCommand cmd = new OleDbCommand("insert into t_period(periodName,periodNo,nextPeriodNo,dateStart,dateEnd,time1Start,time1End,time2Start,time2End,time3Start,time3End,weekDays,monthTimes,dayTimes,time1Times,time2Times,time3Times,addIndex) values(@name,@periodNo,@nextPeriodNo,@dateStart,@dateEnd,@time1Start,@time1End,@time2Start,@time2End,@time3Start,@time3End,@weekDays,@monthTimes,@dayTimes,@time1Times,@time2Times,@time3Times,@addIndex)", conn))
            {
                cmd.Parameters.Add("@name", OleDbType.VarChar, 50).Value = period.name;
                cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = period.periodNo;
                cmd.Parameters.Add("@nextPeriodNo", OleDbType.Integer).Value = period.nextPeriodNo;
                // Dates are stored as yyyy-MM-dd text, the form that getPeriods and getPeriod
                // parse back with DateTime.Parse.
                cmd.Parameters.Add("@dateStart", OleDbType.VarChar, 10).Value = period.dateStart.ToString("yyyy-MM-dd");
                cmd.Parameters.Add("@dateEnd", OleDbType.VarChar, 10).Value = period.dateEnd.ToString("yyyy-MM-dd");
                cmd.Parameters.Add("@time1Start", OleDbType.VarChar, 5).Value = period.time1Start;
                cmd.Parameters.Add("@time1End", OleDbType.VarChar, 5).Value = period.time1End;
                cmd.Parameters.Add("@time2Start", OleDbType.VarChar, 5).Value = period.time2Start;
                cmd.Parameters.Add("@time2End", OleDbType.VarChar, 5).Value = period.time2End;
                cmd.Parameters.Add("@time3Start", OleDbType.VarChar, 5).Value = period.time3Start;
                cmd.Parameters.Add("@time3End", OleDbType.VarChar, 5).Value = period.time3End;
                cmd.Parameters.Add("@weekDays", OleDbType.VarChar, 15).Value = period.weekDays;
                cmd.Parameters.Add("@monthTimes", OleDbType.Integer).Value = period.monthTimes;
                cmd.Parameters.Add("@dayTimes", OleDbType.Integer).Value = period.dayTimes;
                cmd.Parameters.Add("@time1Times", OleDbType.Integer).Value = period.time1Times;
                cmd.Parameters.Add("@time2Times", OleDbType.Integer).Value = period.time2Times;
                cmd.Parameters.Add("@time3Times", OleDbType.Integer).Value = period.time3Times;
                cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex;

                // If the insert throws, the method leaves before the counter row or t_period_nos
                // is touched.
                cmd.ExecuteNonQuery();

                // The insert's parameters are cleared so the following statements, whose values
                // are concatenated into the SQL, run with no parameters attached.
                cmd.Parameters.Clear();
                exec(cmd, "update t_period set addIndex=" + addIndex + " where periodNo=0");
                // t_period_nos is where getUnUsedPeriodNo and getUnUsedPeriodNos look for free
                // numbers. True is the only return value, since failures surface as exceptions.
                exec(cmd, "update t_period_nos set used=1 where periodNo=" + period.periodNo);

                return true;
            }
        }
        /// <summary>
        /// 修改时间段(EC100集成式专用函数)
        /// </summary>
        public override bool updatePeriod(int id, Period period)
        {
            // Two separate counters are advanced. addIndex from the t_period counter row stamps
            // the changed period, and addIndex2 from the t_period_del counter row stamps the old
            // number's entry. For example, stored values 41 and 7 become 42 and 8.
            int addIndex = getColumn<int>("select addIndex from t_period where periodNo=0");
            int addIndex2 = getColumn<int>("select addIndex from t_period_del where periodNo=0");
            addIndex = addIndex + 1;
            addIndex2 = addIndex2 + 1;
            // The number the period had before the change is read first, because the update below
            // overwrites periodNo and the old value is still needed to free it and to record it in
            // t_period_del.
            int oldPeriodNo;
            using (OleDbCommand cmd = new OleDbCommand("select periodNo from t_period where [id]=@id", conn))
            {
                cmd.Parameters.Add("@id", OleDbType.Integer).Value = id;
                oldPeriodNo = getColumn<int>(cmd, cmd.CommandText);
            }

            // As in addPeriod, the parameters must be added in placeholder order. addIndex is the
            // last placeholder, and the id is concatenated into the where clause.
            using (OleDbCommand cmd = new OleDbCommand("update t_period set periodName=@name,periodNo=@periodNo,nextPeriodNo=@nextPeriodNo,dateStart=@dateStart,dateEnd=@dateEnd,time1Start=@time1Start,time1End=@time1End,time2Start=@time2Start,time2End=@time2End,time3Start=@time3Start,time3End=@time3End,weekDays=@weekDays,monthTimes=@monthTimes,dayTimes=@dayTimes,time1Times=@time1Times,time2Times=@time2Times,time3Times=@time3Times,addIndex=@addIndex where [id]=" + id.ToString(), conn))
            {
                cmd.Parameters.Add("@name", OleDbType.VarChar, 50).Value = period.name;
                cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = period.periodNo;
                cmd.Parameters.Add("@nextPeriodNo", OleDbType.Integer).Value = period.nextPeriodNo;
                cmd.Parameters.Add("@dateStart", OleDbType.VarChar, 10).Value = period.dateStart.ToString("yyyy-MM-dd");
                cmd.Parameters.Add("@dateEnd", OleDbType.VarChar, 10).Value = period.dateEnd.ToString("yyyy-MM-dd");
                cmd.Parameters.Add("@time1Start", OleDbType.VarChar, 5).Value = period.time1Start;
                cmd.Parameters.Add("@time1End", OleDbType.VarChar, 5).Value = period.time1End;
                cmd.Parameters.Add("@time2Start", OleDbType.VarChar, 5).Value = period.time2Start;
                cmd.Parameters.Add("@time2End", OleDbType.VarChar, 5).Value = period.time2End;
                cmd.Parameters.Add("@time3Start", OleDbType.VarChar, 5).Value = period.time3Start;
                cmd.Parameters.Add("@time3End", OleDbType.VarChar, 5).Value = period.time3End;
                cmd.Parameters.Add("@weekDays", OleDbType.VarChar, 15).Value = period.weekDays;
                cmd.Parameters.Add("@monthTimes", OleDbType.Integer).Value = period.monthTimes;
                cmd.Parameters.Add("@dayTimes", OleDbType.Integer).Value = period.dayTimes;
                cmd.Parameters.Add("@time1Times", OleDbType.Integer).Value = period.time1Times;
                cmd.Parameters.Add("@time2Times", OleDbType.Integer).Value = period.time2Times;
                cmd.Parameters.Add("@time3Times", OleDbType.Integer).Value = period.time3Times;
                cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex;

                cmd.ExecuteNonQuery();

                cmd.Parameters.Clear();
                // t_period's counter row gets the same addIndex the changed row received, so the
                // next add or update continues from it.
                cmd.CommandText = "update t_period set addIndex=@addIndex where periodNo=0";
                cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex;
                cmd.ExecuteNonQuery();

                cmd.Parameters.Clear();
                // t_period_del has its own counter row with periodNo 0, advanced separately from
                // the t_period counter.
                cmd.CommandText = "update t_period_del set addIndex=@addIndex where periodNo=0";
                cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex2;
                cmd.ExecuteNonQuery();

                // The old number gets a new row in t_period_del only if it has none yet; otherwise
                // its existing row is restamped with addIndex2. This runs even when the number did
                // not change, since oldPeriodNo is recorded without any check.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = oldPeriodNo;
                // getColumn is handed the command with @periodNo already bound, so the count query
                // uses that parameter value.
                int link = getColumn<int>(cmd, "select count(*) from t_period_del where periodNo=@periodNo");
                if (link == 0)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = "insert into t_period_del(periodNo,addIndex) values(@periodNo,@addIndex)";
                    cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = oldPeriodNo;
                    cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex2;
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = "update t_period_del set addIndex=@addIndex where periodNo=@periodNo";
                    cmd.Parameters.Add("@addIndex", OleDbType.Integer).Value = addIndex2;
                    cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = oldPeriodNo;
                    cmd.ExecuteNonQuery();
                }

                // The old number is freed and the new one taken, as deletePeriod and addPeriod do.
                cmd.Parameters.Clear();
                // Freeing before taking matters when the number is unchanged: both statements hit
                // the same row, and the final used=1 leaves it taken. The single parameter is
                // reused by changing its value between the two statements.
                cmd.Parameters.Add("@periodNo", OleDbType.Integer).Value = oldPeriodNo;
                exec(cmd, "update t_period_nos set used=0 where periodNo=@periodNo");
                cmd.Parameters[0].Value = period.periodNo;
                exec(cmd, "update t_period_nos set used=1 where periodNo=@periodNo");

                return true;
            }
        }
        /// <summary>
        /// 删除指定时间段(EC100集成式专用函数)
        /// </summary>
        public override void deletePeriod(int id)
        {
            using (OleDbCommand cmd = new OleDbCommand())
            {
                cmd.Connection = conn;

                // When no period has this id, getRow yields null and the method returns without
                // touching any table.
                DataRow row = getRow(cmd, "select * from t_period where [id]=" + id.ToString());
                if (row == null) return;
                // Both numbers are read before the delete, because the row is gone afterwards and
                // they drive the relinking and bookkeeping below.
                int nextPeriodNo = int.Parse(row["nextPeriodNo"].ToString());
                int periodNo = int.Parse(row["periodNo"].ToString());

                exec(cmd, "delete from t_period where [id]=" + id.ToString());
                // Any period whose nextPeriodNo pointed at the deleted number is redirected to the
                // deleted period's own successor, splicing it out of the chain. For example, with
                // 3 -> 5 -> 7, deleting period 5 makes period 3 point to 7.
                exec(cmd, "update t_period set nextPeriodNo=" + nextPeriodNo + " where nextPeriodNo=" + periodNo);
                // Releasing the number lets getUnUsedPeriodNo hand it out again.
                exec(cmd, "update t_period_nos set used=0 where periodNo=" + periodNo);

                // The t_period_del counter is advanced, and the deleted number is then stamped
                // with the new value. Its row is inserted if it has none yet, or updated if
                // updatePeriod or an earlier delete already recorded it. For example, a counter of
                // 7 becomes 8 and the number's row gets addIndex 8.
                int addIndex = getColumn<int>(cmd, "select addIndex from t_period_del where periodNo=0");
                addIndex++;
                exec(cmd, "update t_period_del set addIndex=" + addIndex + " where periodNo=0");

                int link = getColumn<int>(cmd, "select count(*) from t_period_del where periodNo=" + periodNo);
                if (link == 0)
                {
                    exec(cmd, "insert into t_period_del(periodNo,addIndex) values(" + periodNo + "," + addIndex + ")");
                }
                else
                {
                    exec(cmd, "update t_period_del set addIndex=" + addIndex + " where periodNo=" + periodNo);
                }
            }
        }
        /// <summary>
        /// 获取空闲的时间段编号(EC100集成式专用函数)
        /// </summary>
        public override int getUnUsedPeriodNo()
        {
            // The ascending order puts the lowest free number in the first row of the result.
            return getColumn<int>("select periodNo from t_period_nos where used=0 order by periodNo");
        }
        /// <summary>
        /// 获取所有空闲的时间段编号(EC100集成式专用函数)
        /// </summary>
        public override List<int> getUnUsedPeriodNos()
        {
            // Every free number is returned in ascending order, and an empty list when no row has
            // used 0. Each value is parsed from text, so a NULL periodNo would throw.
            List<int> periodNoList = new List<int>();
            DataTable rows = getRows("select periodNo from t_period_nos where used=0 order by periodNo");
            for(int i=0;i<rows.Rows.Count;i++)
            {
                periodNoList.Add(int.Parse(rows.Rows[i][0].ToString()));
            }
            return periodNoList;
        }
        #endregion

        #region 身份证登记
        /// <summary>
        /// 查询身份证登记
        /// </summary>
        public override List<IDCard> getIDCards()
        {
            // idcardNo and address are written through Util.Ept4Database in addIDCard, so they are
            // passed through Util.Dpt4Database on the way out. The other text columns come back as
            // stored.
            string sql = "select * from t_idcard";
            return getRecords(sql,
                (rs) =>
                {
                    IDCard r = new IDCard();
                    r.id = int.Parse(rs["id"].ToString());
                    // addTime is written by Util.GetUTCSeconds in addIDCard and turned back into a
                    // DateTime with Util.UtcSecondsToDateTime.
                    r.consumerId = long.Parse(rs["consumerId"].ToString());
                    r.name = rs["name"].ToString();
                    r.sex = int.Parse(rs["sex"].ToString());
                    r.nation = int.Parse(rs["nation"].ToString());
                    r.birthday = DateTime.Parse(rs["birthday"].ToString());
                    r.idcardNo = Util.Dpt4Database(rs["idcardNo"].ToString());
                    r.idcardUID = rs["idcardUID"].ToString();
                    r.address = Util.Dpt4Database(rs["address"].ToString());
                    r.issueOffice = rs["issueOffice"].ToString();
                    r.expiresStart = DateTime.Parse(rs["expiresStart"].ToString());
                    r.expiresEnd = DateTime.Parse(rs["expiresEnd"].ToString());
                    r.photo = rs["photo"].ToString();
                    r.idType = int.Parse(rs["idType"].ToString());
                    r.addTime = Util.UtcSecondsToDateTime(long.Parse(rs["addTime"].ToString()));
                    return r;
                });
        }
        /// <summary>
        /// 新增身份证登记(EC100集成式专用函数)
        /// </summary>
        public override bool addIDCard(IDCard idcard)
        {
            // Both values are converted before the duplicate check, so the check compares against
            // the stored form of idcardNo rather than the plain number.
            string address = Util.Ept4Database(idcard.address);
            string idcardNo = Util.Ept4Database(idcard.idcardNo);
            using (OleDbCommand cmd = new OleDbCommand("select count(*) from t_idcard where idcardNo=@idcardNo", conn))
            {
                cmd.Parameters.Add("@idcardNo", OleDbType.VarChar, 50).Value = idcardNo;
                // A row is written only when no row has the same stored idcardNo. A duplicate
                // makes the method return false without writing anything.
                if(int.Parse(cmd.ExecuteScalar().ToString())==0)
                {
                    // The count parameter is cleared and the same command is reused for the
                    // insert. Its parameters must be added in placeholder order because OleDb
                    // binds by position.
                    cmd.Parameters.Clear();

                    cmd.CommandText = "insert into t_idcard(consumerId,name,sex,nation,birthday,address,idcardNo,idcardUID,issueOffice,expiresStart,expiresEnd,idType,photo,addTime) values(@consumerId,@name,@sex,@nation,@birthday,@address,@idcardNo,@idcardUID,@issueOffice,@expiresStart,@expiresEnd,@idType,@photo,@addTime)";
                    cmd.Parameters.Add("@consumerId", OleDbType.Integer).Value = idcard.consumerId;
                    cmd.Parameters.Add("@name", OleDbType.VarChar, 20).Value = idcard.name;
                    cmd.Parameters.Add("@sex", OleDbType.Integer).Value = idcard.sex;
                    cmd.Parameters.Add("@nation", OleDbType.Integer).Value = idcard.nation;
                    // Dates are written as yyyy-MM-dd text, matching the DateTime.Parse calls in
                    // getIDCards.
                    cmd.Parameters.Add("@birthday", OleDbType.VarChar, 10).Value = idcard.birthday.ToString("yyyy-MM-dd");
                    cmd.Parameters.Add("@address", OleDbType.VarChar, 100).Value = address;
                    cmd.Parameters.Add("@idcardNo", OleDbType.VarChar, 50).Value = idcardNo;
                    cmd.Parameters.Add("@idcardUID", OleDbType.VarChar, 20).Value = idcard.idcardUID;
                    cmd.Parameters.Add("@issueOffice", OleDbType.VarChar, 20).Value = idcard.issueOffice;
                    cmd.Parameters.Add("@expiresStart", OleDbType.VarChar, 10).Value = idcard.expiresStart.ToString("yyyy-MM-dd");
                    cmd.Parameters.Add("@expiresEnd", OleDbType.VarChar, 10).Value = idcard.expiresEnd.ToString("yyyy-MM-dd");
                    cmd.Parameters.Add("@idType", OleDbType.Integer).Value = idcard.idType;
                    cmd.Parameters.Add("@photo", OleDbType.VarChar, 50).Value = idcard.photo;
                    // addTime is the moment of registration, taken from Util.GetUTCSeconds rather
                    // than from the IDCard object.
                    cmd.Parameters.Add("@addTime", OleDbType.Integer).Value = Util.GetUTCSeconds();
                    cmd.ExecuteNonQuery();

                    return true;
                }
            }
            return false;
        }
        #endregion

        #region 人员、部门、节假日查询函数
        /// <summary>
        /// 只保留编号列表中的数字和逗号
        /// </summary>
        private static string cleanIdList(string idlist)
        {
            // A null list becomes empty, and every character other than a digit or comma is
            // dropped, so the text placed in the in(...) clauses below holds only digits and
            // commas. For example, "12, 15" becomes "12,15".
            return Regex.Replace(idlist ?? "", "[^0-9,]", "");
        }
        /// <summary>
        /// 获取部门名称
        /// </summary>
        public override string getGroupNames(string idlist)
        {
            // A null or empty list returns an empty string before any query runs.
            if (string.IsNullOrEmpty(idlist)) return "";
            StringBuilder sb = new StringBuilder();
            // getRecords is used only for its callback: each row's name is appended to sb, and the
            // list it returns is discarded. With no order by, names follow the database's row
            // order, not necessarily the order of idlist.
            getRecords("select * from t_group where [id] in(" + cleanIdList(idlist) + ")",
                    (rs) =>
                    {
                        string name = rs["f_GroupName"].ToString();
                        // Only the part after the last backslash is kept, so a stored name such as
                        // Head\Sales contributes Sales. Names without a backslash are used whole.
                        if (name.LastIndexOf('\\') != -1)
                        {
                            sb.Append(",").Append(name.Substring(name.LastIndexOf('\\') + 1));
                        }
                        else
                        {
                            sb.Append(",").Append(name);
                        }
                        return name;
                    });
            // Every name was added with a leading comma, so dropping the first character leaves a
            // comma-separated list. For example, ,Sales,Admin becomes Sales,Admin. With no
            // matching rows the result is empty.
            if (sb.Length > 0) return sb.ToString().Substring(1);
            return "";
        }
        /// <summary>
        /// 获取人员名称
        /// </summary>
        public override string getConsumerNames(string idlist)
        {
            // The joining rule is the same as in getGroupNames, applied to f_ConsumerName in
            // t_consumer.
            if (string.IsNullOrEmpty(idlist)) return "";
            StringBuilder sb = new StringBuilder();
            getRecords("select * from t_consumer where [id] in(" + cleanIdList(idlist) + ")",
                    (rs) =>
                    {
                        string name = rs["f_ConsumerName"].ToString();
                        if (name.LastIndexOf('\\') != -1)
                        {
                            sb.Append(",").Append(name.Substring(name.LastIndexOf('\\') + 1));
                        }
                        else
                        {
                            sb.Append(",").Append(name);
                        }
                        return name;
                    });
            if (sb.Length > 0) return sb.ToString().Substring(1);
            return "";
        }
        /// <summary>
        /// 获取节假日名称
        /// </summary>
        public override string getHolidayNames(string idlist)
        {
            // The joining rule is the same as in getGroupNames, applied to the name column of
            // t_att_rest_day.
            if (string.IsNullOrEmpty(idlist)) return "";
            StringBuilder sb = new StringBuilder();
            getRecords("select * from t_att_rest_day where [id] in(" + cleanIdList(idlist) + ")",
                    (rs) =>
                    {
                        string name = rs["name"].ToString();
                        if (name.LastIndexOf('\\') != -1)
                        {
                            sb.Append(",").Append(name.Substring(name.LastIndexOf('\\') + 1));
                        }
                        else
                        {
                            sb.Append(",").Append(name);
                        }
                        return name;
                    });
            if (sb.Length > 0) return sb.ToString().Substring(1);
            return "";
        }
        /// <summary>
        /// 获取部门
        /// </summary>
        public override List<Group> getGroups(string idlist)
        {
            // Group carries both the row id and the separate f_GroupID column. getConsumers
            // matches a consumer's f_GroupID against the group's id column, not against its
            // f_GroupID.
            string sql = "select * from t_group where [id] in(" + cleanIdList(idlist) + ")";
            return getRecords(sql,
                (rs) =>
                {
                    Group r = new Group();
                    r.id = long.Parse(rs["id"].ToString());
                    r.group_id = long.Parse(rs["f_GroupID"].ToString());
                    r.group_no = rs["f_GroupNO"].ToString();
                    r.group_name = rs["f_GroupName"].ToString();
                    return r;
                });
        }
        /// <summary>
        /// 获取人员
        /// </summary>
        public override List<Consumer> getConsumers(string idlist)
        {
            // The inner join on b.id=a.f_GroupID drops any consumer whose f_GroupID matches no
            // t_group id, so fewer people can come back than were listed. group_name comes from
            // the joined group row.
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and a.[id] in(" + cleanIdList(idlist) + ")";
            return getRecords(sql,
                (rs) =>
                {
                    Consumer r = new Consumer();
                    r.id = long.Parse(rs["id"].ToString());
                    r.consumer_id = int.Parse(rs["f_ConsumerID"].ToString());
                    r.consumer_no = rs["f_ConsumerNO"].ToString();
                    r.consumer_name = rs["f_ConsumerName"].ToString();
                    // f_CardNO is parsed as a double and cast to long, which accepts text with a
                    // decimal part or an exponent that long.Parse would reject. Any fraction is
                    // truncated, so 123.0 gives 123.
                    r.card_no = (long)(double.Parse(rs["f_CardNO"].ToString()));
                    r.group_id = int.Parse(rs["f_GroupID"].ToString());
                    r.group_name = rs["f_GroupName"].ToString();
                    // Begin and end dates are parsed and reformatted, so Consumer carries them as
                    // yyyy-MM-dd text.
                    r.begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                    r.end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                    r.face_pic = rs["f_FacePic"].ToString();
                    r.periodNo = int.Parse(rs["periodNo"].ToString());
                    return r;
                });
        }
        /// <summary>
        /// 获取部门人员
        /// </summary>
        public override List<Consumer> getConsumersByGroup(string idlist)
        {
            // The mapping is the same as in getConsumers, but the id list filters on the group's
            // id, so every joined consumer in the listed groups is returned.
            string sql = "select a.*,b.f_GroupName from t_consumer as a,t_group as b where b.id=a.f_GroupID and b.[id] in(" + cleanIdList(idlist) + ")";
            return getRecords(sql,
                (rs) =>
                {
                    Consumer r = new Consumer();
                    r.id = long.Parse(rs["id"].ToString());
                    r.consumer_id = int.Parse(rs["f_ConsumerID"].ToString());
                    r.consumer_no = rs["f_ConsumerNO"].ToString();
                    r.consumer_name = rs["f_ConsumerName"].ToString();
                    r.card_no = (long)(double.Parse(rs["f_CardNO"].ToString()));
                    r.group_id = int.Parse(rs["f_GroupID"].ToString());
                    r.group_name = rs["f_GroupName"].ToString();
                    r.begin_date = DateTime.Parse(rs["f_BeginYMD"].ToString()).ToString("yyyy-MM-dd");
                    r.end_date = DateTime.Parse(rs["f_EndYMD"].ToString()).ToString("yyyy-MM-dd");
                    r.face_pic = rs["f_FacePic"].ToString();
                    r.periodNo = int.Parse(rs["periodNo"].ToString());
                    return r;
                });
        }
        /// <summary>
        /// 获取节假日
        /// </summary>
        public override List<AttHoliday> getHolidays(string idlist)
        {
            string sql = "select * from t_att_rest_day where [id] in(" + cleanIdList(idlist) + ")";
            return getRecords(sql,
                (rs) =>
                {
                    AttHoliday r = new AttHoliday();
                    r.id = int.Parse(rs["id"].ToString());
                    r.name = rs["name"].ToString();
                    // date_start and date_end are stored as seconds values and converted with
                    // Util.UtcSecondsToDateTime. int.Parse limits them to the int range.
                    r.date_start = Util.UtcSecondsToDateTime(int.Parse(rs["date_start"].ToString()));
                    r.date_end = Util.UtcSecondsToDateTime(int.Parse(rs["date_end"].ToString()));
                    return r;
                });
        }
        #endregion

        #region 日统计函数
        /// <summary>
        /// 根据条件获取人员考勤日统计
        /// </summary>
        public override List<AttResultDay> getAttDayResults(string no, string name, long cardNo, long groupId, DateTime dateStart, DateTime dateEnd)
        {
            // The date range includes both ends and compares a.[date] against yyyy-MM-dd text. The
            // join on b.id=a.user_id keeps only results whose user exists in t_consumer.
            string sql = "select a.*,b.f_ConsumerNo,b.f_ConsumerName,b.f_CardNo from t_att_result_day as a,t_consumer as b where b.id=a.user_id and a.[date]>='" + dateStart.ToString("yyyy-MM-dd") + "' and a.[date]<='" + dateEnd.ToString("yyyy-MM-dd") + "'";
            // The extra clause is added only when at least one of no, name, a positive cardNo or a
            // positive groupId is given. The criteria are OR-ed, so a row matches if it fits any
            // one of them, and the 1=0 seed lets each criterion begin with or. For example, no A01
            // with groupId 3 adds and (1=0 or b.f_ConsumerNo='A01' or b.f_GroupId=3).
            if (!(string.IsNullOrEmpty(no) && string.IsNullOrEmpty(name) && (cardNo <= 0)) || groupId > 0)
            {
                sql = sql + " and (1=0";
                // Single quotes are doubled so they stay literal inside the SQL string. name
                // matches anywhere in the consumer name through like with % on both sides.
                if (!string.IsNullOrEmpty(no)) sql = sql + " or b.f_ConsumerNo='" + no.Replace("'", "''") + "'";
                if (!string.IsNullOrEmpty(name)) sql = sql + " or b.f_ConsumerName like '%" + name.Replace("'", "''") + "%'";
                if (cardNo > 0) sql = sql + " or b.f_CardNo=" + cardNo;
                if (groupId > 0) sql = sql + " or b.f_GroupId=" + groupId;
                sql = sql + ")";
            }
            // Rows come out sorted by date and then by user id.
            sql = sql + " order by a.[date],a.user_id";
            return getRecords(sql,
                (rs) =>
                {
                    // id, user_id, type and date go through int.Parse and DateTime.Parse, which
                    // throw on an empty value. The count, lateness and completion columns go
                    // through Util.ObjectToInt and Util.ObjectToFloat instead.
                    AttResultDay d = new AttResultDay();
                    d.id = int.Parse(rs["id"].ToString());
                    d.user_id = int.Parse(rs["user_id"].ToString());
                    d.user_name = rs["f_ConsumerName"].ToString();
                    d.user_no = rs["f_ConsumerNo"].ToString();
                    d.type = int.Parse(rs["type"].ToString());
                    d.times = Util.ObjectToInt(rs["times"]);
                    d.times_real = Util.ObjectToInt(rs["times_real"].ToString());
                    d.time1_start = rs["time1_start"].ToString();
                    d.time1_start_completion = Util.ObjectToFloat(rs["time1_start_completion"]);
                    d.time1_end = rs["time1_end"].ToString();
                    d.time1_end_completion = Util.ObjectToFloat(rs["time1_end_completion"]);
                    d.time1_late = Util.ObjectToInt(rs["time1_late"].ToString());
                    d.time1_leave = Util.ObjectToInt(rs["time1_leave"].ToString());
                    d.time2_start = rs["time2_start"].ToString();
                    d.time2_start_completion = Util.ObjectToFloat(rs["time2_start_completion"]);
                    d.time2_end = rs["time2_end"].ToString();
                    d.time2_end_completion = Util.ObjectToFloat(rs["time2_end_completion"]);
                    d.time2_late = Util.ObjectToInt(rs["time2_late"].ToString());
                    d.time2_leave = Util.ObjectToInt(rs["time2_leave"].ToString());
                    d.time3_start = rs["time3_start"].ToString();
                    d.time3_start_completion = Util.ObjectToFloat(rs["time3_start_completion"]);
                    d.time3_end = rs["time3_end"].ToString();
                    d.time3_end_completion = Util.ObjectToFloat(rs["time3_end_completion"]);
                    d.time3_late = Util.ObjectToInt(rs["time3_late"].ToString());
                    d.time3_leave = Util.ObjectToInt(rs["time3_leave"].ToString());
                    d.ask_leave = Util.ObjectToInt(rs["ask_leave"].ToString());
                    d.ask_leave_times = Util.ObjectToInt(rs["ask_leave_times"].ToString());
                    d.date = DateTime.Parse(rs["date"].ToString());
                    d.completion = Util.ObjectToFloat(rs["completion"]);
                    d.late = Util.ObjectToInt(rs["late"].ToString());
                    d.leave = Util.ObjectToInt(rs["leave"].ToString());
                    d.overtime = Util.ObjectToInt(rs["overtime"].ToString());
                    d.overtime_start = rs["overtime_start"].ToString();
                    d.overtime_end = rs["overtime_end"].ToString();
                    return d;
                });
        }

        /// <summary>
        /// 根据条件获取人员考勤月统计
        /// </summary>
        public override List<AttResultMonth> getAttMonthResults(string no, string name, long cardNo, long groupId, DateTime month)
        {
            // The month is matched as yyyy-MM text against a.[month]. The optional criteria follow
            // the same OR rule as getAttDayResults, and with no order by, rows come in database
            // order.
            string sql = "select a.*,b.f_ConsumerNo,b.f_ConsumerName,b.f_CardNo from t_att_result_month as a,t_consumer as b where b.id=a.user_id and a.[month]='" + month.ToString("yyyy-MM") + "'";
            if (!(string.IsNullOrEmpty(no) && string.IsNullOrEmpty(name) && (cardNo <= 0)) || groupId > 0)
            {
                sql = sql + " and (1=0";
                if (!string.IsNullOrEmpty(no)) sql = sql + " or b.f_ConsumerNo='" + no.Replace("'", "''") + "'";
                if (!string.IsNullOrEmpty(name)) sql = sql + " or b.f_ConsumerName like '%" + name.Replace("'", "''") + "%'";
                if (cardNo > 0) sql = sql + " or b.f_CardNo=" + cardNo;
                if (groupId > 0) sql = sql + " or b.f_GroupId=" + groupId;
                sql = sql + ")";
            }
            return getRecords(sql,
                (rs) =>
                {
                    AttResultMonth d = new AttResultMonth();
                    d.id = int.Parse(rs["id"].ToString());
                    d.user_id = int.Parse(rs["user_id"].ToString());
                    d.user_name = rs["f_ConsumerName"].ToString();
                    d.user_no = rs["f_ConsumerNo"].ToString();
                    d.work_days = Util.ObjectToInt(rs["work_days"]);
                    d.work_days_real = Util.ObjectToInt(rs["work_days_real"]);
                    d.card_times = Util.ObjectToInt(rs["card_times"]);
                    d.lost_card_times = Util.ObjectToInt(rs["lost_card_times"]);
                    d.ask_leave = Util.ObjectToInt(rs["ask_leave"]);
                    d.completion = Util.ObjectToFloat(rs["completion"]);
                    d.late_times = Util.ObjectToInt(rs["late_times"]);
                    d.leave_times = Util.ObjectToInt(rs["leave_times"]);
                    d.trip = Util.ObjectToInt(rs["trip"].ToString());
                    d.overtime = Util.ObjectToInt(rs["overtime"].ToString());
                    return d;
                });
        }
        #endregion

        #region 请假计算函数
        /// <summary>
        /// Counts a user's leave records that lie strictly inside time_start to time_end and totals
        /// their minutes with Funs.CalMinutesInt. The clock times of the two bounds serve as the
        /// daily window for each day of a multi-day leave.
        /// </summary>
        public override void att_cal_ask_leave(long userId, int orderId, int time_start, int time_end, out int times, out int minutes)
        {
            // Both outputs start at zero, so they stay 0 when the order id has no row or no leave
            // matches.
            times = 0;
            minutes = 0;
            // The order row supplies rest_times and three rest windows, which are passed unchanged
            // to every Funs.CalMinutesInt call below.
            using (OleDbCommand cmd = new OleDbCommand("select rest_times,rest_time1_start,rest_time1_end,rest_time2_start,rest_time2_end,rest_time3_start,rest_time3_end from t_att_order where [id]=" + orderId, conn))
            {
                OleDbDataReader rs = cmd.ExecuteReader();
                if (rs.Read())
                {
                    int rest_times = int.Parse(rs[0].ToString());
                    string rest_time1_start = rs[1].ToString();
                    string rest_time1_end = rs[2].ToString();
                    string rest_time2_start = rs[3].ToString();
                    string rest_time2_end = rs[4].ToString();
                    string rest_time3_start = rs[5].ToString();
                    string rest_time3_end = rs[6].ToString();
                    // start and end keep only the clock times of the query bounds. For example,
                    // bounds at 09:00 and 18:00 give the strings 09:00 and 18:00, applied to every
                    // day of a multi-day leave.
                    string start = Util.UtcSecondsToDateTime(time_start).ToString("HH:mm");
                    string end = Util.UtcSecondsToDateTime(time_end).ToString("HH:mm");

                    // The order reader is closed before the command is given the leave query and
                    // executed again.
                    rs.Close();
                    // Both comparisons are strict, so a leave starting exactly at time_start or
                    // ending exactly at time_end is not counted.
                    cmd.CommandText = "SELECT id,time_start,time_end from t_att_ask_leave where user_id=" + userId + " and " + time_start + "<time_start and " + time_end + ">time_end;";
                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        // times counts every matching record, including one that adds no minutes.
                        times++;
                        int leave_start = int.Parse(rs[1].ToString());
                        int leave_end = int.Parse(rs[2].ToString());
                        string start_ymd = Util.UtcSecondsToDateTime(leave_start).ToString("yyyy-MM-dd");
                        string end_ymd = Util.UtcSecondsToDateTime(leave_end).ToString("yyyy-MM-dd");
                        // days is the number of calendar days from the leave's first day to its
                        // last. For example, 09:00 on the 1st to 17:00 on the 4th gives 3, as does
                        // 17:00 on the 1st to 09:00 on the 4th.
                        int days = (DateTime.Parse(end_ymd) - DateTime.Parse(start_ymd)).Days;
                        // yyyy-MM-dd strings compare in date order, so res is 0 for a same-day
                        // leave and negative when the leave ends on a later day. A positive result
                        // adds no minutes.
                        int res = String.Compare(start_ymd, end_ymd);
                        if (res == 0)
                        {
                            minutes += Funs.CalMinutesInt(leave_start, leave_end, rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                        }
                        else if (res < 0)
                        {
                            // Multi-day leave is split by day. The first day runs from leave_start
                            // to that day's end clock time, each day in between from start to end,
                            // and the last day from start to leave_end. For example, with a
                            // 09:00-18:00 window and leave from 14:00 on the 1st to 11:00 on the
                            // 3rd, days is 2. The 1st gives 14:00-18:00, the loop adds the 2nd at
                            // 09:00-18:00, and the 3rd gives 09:00-11:00.
                            minutes += Funs.CalMinutesInt(leave_start, (int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + end)), rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                            for (int i = 1; i < days; i++)
                            {
                                start_ymd = DateTime.Parse(start_ymd).AddDays(1).ToString("yyyy-MM-dd");
                                minutes += Funs.CalMinutesInt((int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + start)), (int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + end)), rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                            }
                            // After the loop start_ymd is the day before the leave's last day, so
                            // one more step reaches the last day.
                            start_ymd = DateTime.Parse(start_ymd).AddDays(1).ToString("yyyy-MM-dd");
                            minutes += Funs.CalMinutesInt((int)Util.GetUTCSeconds(DateTime.Parse(start_ymd + " " + start)), leave_end, rest_times, rest_time1_start, rest_time1_end, rest_time2_start, rest_time2_end, rest_time3_start, rest_time3_end);
                        }
                    }
                }
                // This closes whichever reader is current: the leave reader after the loop, or the
                // order reader when the order id matched no row.
                rs.Close();
            }
        }
        #endregion
    }
}
