/*
 * Declares the abstract data operations of IDb, grouped by region. They cover devices and the
 * members loaded on them, consumers and visitors, groups, a username and password check, scanned
 * QR codes, access and picture records, and download indexes. They also cover keys on single
 * devices and globally, access periods, ID cards, and attendance settings, holidays, shifts,
 * schedules, leave and results. DbMysql and DbAccess, the back ends IDb.CreateInstance can return,
 * must implement them all. Several overloads differ only in filter shape: a single keyword versus
 * separate fields.
 */
using System;
using System.Collections.Generic;

namespace ValtaVex
{
    public abstract partial class IDb : IDisposable
    {
        #region 设备

        public abstract void clearDeviceMembers(string serial);
        public abstract void addDeviceMember(string serial, UserMemberAdd member);
        public abstract void clearDeviceCheckMembers(string serial);
        public abstract void addDeviceCheckMember(string serial, UserMemberAdd member);
        /// <summary>
        /// This is the keyword form of the member lookup. The next overload takes number, name,
        /// card and department separately, with cardNo and departId defaulting to 0.
        /// </summary>
        public abstract List<mqtt_record> getDeviceMembers(string serial, string keyword);
        public abstract List<mqtt_record> getDeviceMembers(string serial, string no, string name, long cardNo = 0, long departId = 0);
        public abstract void updateDeviceState(string serial, int state);
        public abstract void offlineAllDevices();
        public abstract DeviceInfo getDevice(string serial);
        /// <summary>
        /// Default values are compiled into each call from the declaration the caller sees, so
        /// callers through IDb get online = false from here whatever an override declares.
        /// </summary>
        public abstract int addDevice(string name, string serial, string password, int deviceNo, string mac, string btkey, int btkey_type, string ipaddress, bool online = false);
        /// <summary>
        /// serialCaseSensitive defaults to true, as on isExistsDeviceKey.
        /// </summary>
        public abstract bool isExistsDevice(string serial, bool serialCaseSensitive = true);
        public abstract void deleteDevice(string serial);
        /// <summary>
        /// The three updateDevice overloads take name and ipaddress, ipaddress only, or every field
        /// keyed by id instead of serial.
        /// </summary>
        public abstract void updateDevice(string serial, string name, string ipaddress);
        public abstract void updateDevice(string serial, string ipaddress);
        public abstract void updateDevice(int id, string name, int type, string serial, string password, int deviceNo, string mac, string btkey, int btkey_type, string ipaddress);
        public abstract List<string> queryDevicesSerial();
        public abstract List<DeviceAdd> queryDevicesSimple();
        public abstract List<Device> queryDevices(string keyword);
        /// <summary>
        /// With no arguments, this overload filters on empty strings and state 2. A single string
        /// argument binds to the keyword overload above instead, because a match needing no
        /// defaults beats one that does.
        /// </summary>
        public abstract List<Device> queryDevices(string name = "", string btname = "", string serial = "", int state = 2);

        #endregion

        #region 用户 & 录入

        public abstract void deleteAllConsumers();
        public abstract long getMaxCardNo();
        public abstract Consumer getConsumer(long consumerId);
        public abstract long getImportConsumerID(long consumerId);
        public abstract long getConsumerID(long cardNo);
        /// <summary>
        /// importConsumer and addConsumer both return int; addConsumer also takes a groupName that
        /// defaults to empty.
        /// </summary>
        public abstract int importConsumer(ConsumerAdd consumer);
        public abstract int addConsumer(ConsumerAdd consumer, string groupName = "");
        public abstract int addVisitor(Visitor consumer);
        /// <summary>
        /// Of the three updateConsumer overloads, only this one returns bool; the others take a
        /// facePic string or a blacklist flag and return nothing.
        /// </summary>
        public abstract bool updateConsumer(ConsumerAdd consumer);
        public abstract void updateConsumer(long consumerId, string facePic);
        public abstract void updateConsumer(ConsumerAdd consumer, bool blacklist);
        public abstract void deleteConsumer(long consumerId);

        public abstract int getImportedRecordCount();
        public abstract List<Consumer> queryImportedConsumers(long consumerId, int count);
        /// <summary>
        /// Takes the same keyword and selectOrder as the paged queryConsumers below, so calling
        /// both with matching filters keeps the count in line with the pages.
        /// </summary>
        public abstract int queryConsumersCount(string keyword, bool selectOrder = false);
        public abstract List<Consumer> queryConsumers(string keyword, int pageIndex, int pageSize, bool selectOrder = false);
        public abstract List<Consumer> queryConsumers(string keyword, long groupId = 0);
        public abstract List<Consumer> queryConsumers(string no, string name, long cardNo = 0, long groupId = 0, bool selectOrder = false);
        public abstract List<Consumer> queryBlacklist();
        public abstract List<DeviceAdd> queryConsumerDevices(long consumerId);
        public abstract List<Consumer> queryDeviceConsumers(string no, string name, long cardNo = 0, string serial = "");
        public abstract List<Visitor> queryVisitors(string keyword);

        #endregion

        #region 用户组

        public abstract int importGroup(GroupAdd group);
        public abstract int addGroup(GroupAdd group);
        public abstract bool updateGroup(GroupAdd group);
        public abstract void deleteGroup(long groupId);
        public abstract List<Group> queryImportedGroups(long groupId, int count);
        public abstract List<Group> queryGroups();
        /// <summary>
        /// Each of these takes its ids as one idlist string rather than a collection.
        /// </summary>
        public abstract string getGroupNames(string idlist);
        public abstract string getConsumerNames(string idlist);
        public abstract List<Group> getGroups(string idlist);
        public abstract List<Consumer> getConsumers(string idlist);
        public abstract List<Consumer> getConsumersByGroup(string idlist);

        #endregion

        #region 管理员

        public abstract bool isExistsUser(string username, string password);

        #endregion

        #region 扫描二维码

        public abstract bool isExistsQrcode(string qrcode);
        public abstract void addQrcode(string qrcode);
        public abstract int getQrcodeTimes(string qrcode);
        public abstract void addQrcodeTimes(string qrcode);

        #endregion

        #region 记录(全部设备)

        /// <summary>
        /// addPicRecord and addBrushRecord take the record and add times as long values, and the
        /// key id as a string with its RecordType.
        /// </summary>
        public abstract void addPicRecord(int deviceId, string serial, string keyId, RecordType keyType, long recordTime, long addTime, string picName);
        public abstract void addBrushRecord(int deviceId, string serial, string keyId, RecordType keyType, long recordTime, int status);
        /// <summary>
        /// queryNewRecords takes a long lastId, while queryRecords and deleteRecords below take
        /// int, so only this one accepts ids beyond int range.
        /// </summary>
        public abstract List<mqtt_record> queryNewRecords(string serial, long lastId);
        public abstract long getNewOpenRecordId(string serial);
        public abstract long getNewOpenKeyId(string serial, long lastId, RecordType type = RecordType.CardNo);
        /// <summary>
        /// count defaults to 20.
        /// </summary>
        public abstract List<mqtt_record> queryRecords(string serial, int lastId, int count = 20);
        public abstract void deleteRecords(string serial, int lastId);

        #endregion

        #region 记录(单设备)

        /// <summary>
        /// Like every count method in this region, it takes pageSize as well as the filters of the
        /// paged query beside it; normalRecord defaults to true on both.
        /// </summary>
        public abstract int queryRecordCount(string serial, string keyword, int pageSize, bool normalRecord = true);
        public abstract List<mqtt_record> queryRecords(string serial, string keyword, int pageIndex, int pageSize, bool normalRecord = true);
        public abstract int queryPicRecordCount(string serial, string keyword, int pageSize);
        public abstract List<mqtt_record> queryPicRecords(string serial, string keyword, int pageIndex, int pageSize);
        public abstract int queryOtherRecordCount(string serial, long cardNo, int pageSize);
        public abstract List<mqtt_record> queryOtherRecords(string serial, long cardNo, int pageIndex, int pageSize);

        #endregion

        #region 上传下载记录

        /// <summary>
        /// The get methods return both indexes through ref parameters, so callers must assign
        /// addIndex and delIndex before the call. setFileDownIndex stores a pair for the same
        /// serial and file.
        /// </summary>
        public abstract void getFileDownIndex(string serial, int file, ref long addIndex, ref long delIndex);
        public abstract void setFileDownIndex(string serial, int file, long addIndex, long delIndex);
        public abstract void getFileMaxIndex(string serial, int file, ref long addIndex, ref long delIndex);
        public abstract void updateFaceRegisterStatus(string serial, long faceId, bool success);
        public abstract void clearDeletedMembers(string serial);
        /// <summary>
        /// maxIndex is passed by ref throughout this region, so each call can move it on for the
        /// caller's next call; the paged variants also take pageSize.
        /// </summary>
        public abstract List<UserMemberAdd> getMembersAddAll(string serial, ref long maxIndex);
        public abstract List<UserMemberDelete> getMembersDeleteAll(string serial, ref long maxIndex);
        public abstract List<UserMemberAdd> getMembersAdd(string serial, ref long maxIndex, int pageSize);
        public abstract List<UserMemberDelete> getMembersDeleteMax(string serial, ref long maxIndex);
        public abstract List<UserMemberDelete> getMembersDelete(string serial, ref long maxIndex, int pageSize);
        /// <summary>
        /// The lost-count methods take both maximum indexes as plain values, not by ref.
        /// </summary>
        public abstract int getMembersLostCount(string serial, long maxAdd, long maxDel);

        public abstract void clearDeletedNames(string serial);
        public abstract List<UserMessageAdd> getUserMessagesAdd(string serial, ref long maxIndex, int pageSize);
        public abstract List<UserMessageDelete> getUserMessagesDeleteMax(string serial, ref long maxIndex);
        public abstract List<UserMessageDelete> getUserMessagesDelete(string serial, ref long maxIndex, int pageSize);
        public abstract int getUserMessagesLostCount(string serial, long maxAdd, long maxDel);

        /// <summary>
        /// Period methods follow the same ref maxIndex and pageSize pattern as the member methods,
        /// without a serial.
        /// </summary>
        public abstract List<PeriodAdd> getPeriodsAdd(ref long maxIndex, int pageSize);
        public abstract List<PeriodDelete> getPeriodsDeleteMax(ref long maxIndex);
        public abstract List<PeriodDelete> getPeriodsDelete(ref long maxIndex, int pageSize);
        public abstract int getPeriodsLostCount(long maxAdd, long maxDel);

        #endregion

        #region 控制器钥匙

        /// <summary>
        /// Key lookups default keyType to KeyType.IdentityId.
        /// </summary>
        public abstract mqtt_key getDeviceKey(string serial, long keyId, KeyType keyType = KeyType.IdentityId);
        public abstract bool isExistsDeviceKey(string serial, long keyId, KeyType keyType = KeyType.IdentityId, bool serialCaseSensitive = true);
        /// <summary>
        /// One addDeviceKey overload takes a DateTime keyDate and the other a long cardNo; both
        /// take a periodNo and default blacklist to false.
        /// </summary>
        public abstract bool addDeviceKey(string serial, long consumerId, long keyId, KeyType keyType, DateTime keyDate, int periodNo, bool blacklist = false);
        public abstract bool addDeviceKey(string serial, long consumerId, long keyId, KeyType keyType, long cardNo, int periodNo, bool blacklist = false);
        /// <summary>
        /// deleteDeviceKey(serial, keyId, keyType) binds here with needDeleteKey true; the overload
        /// that takes a cardNo before keyId is a separate method.
        /// </summary>
        public abstract bool deleteDeviceKey(string serial, long keyId, KeyType keyType, bool needDeleteKey = true);

        /// <summary>
        /// messageType defaults to MessageType.Text.
        /// </summary>
        public abstract bool isExistsDeviceKeyName(string serial, long keyId, MessageType messageType = MessageType.Text);
        public abstract bool addDeviceKeyName(string serial, long keyId, MessageType messageType, string keyName);
        public abstract bool deleteDeviceKeyName(string serial, long keyId, MessageType messageType);

        public abstract int getDeviceKeyCount(string serial);
        public abstract void copyDeviceKeys(string serialFrom, string serialTo);
        /// <summary>
        /// The keyIds overload copies only the listed keys and returns a List&lt;long&gt;; the
        /// other overload takes no list and returns nothing.
        /// </summary>
        public abstract List<long> copyDeviceKeys(string serialFrom, string serialTo, long[] keyIds);
        /// <summary>
        /// serial is an out parameter, so every implementation must assign it before returning,
        /// even when the result is false.
        /// </summary>
        public abstract bool isExistsKey(long keyId, KeyType keyType, out string serial);

        #endregion

        #region 钥匙

        public abstract mqtt_key getKey(long keyId, KeyType keyType = KeyType.IdentityId);
        /// <summary>
        /// isExistsKey(keyId) and isExistsKey(keyId, keyType) bind here, because the other
        /// overload's out serial can't be omitted.
        /// </summary>
        public abstract bool isExistsKey(long keyId, KeyType keyType = KeyType.IdentityId);
        public abstract bool addKey(long consumerId, long keyId, KeyType keyType, DateTime keyDate);
        public abstract bool addKey(long consumerId, long keyId, KeyType keyType, long cardNo);
        public abstract bool deleteKey(long keyId, KeyType keyType);

        #endregion

        #region 钥匙业务

        /// <summary>
        /// periodNo defaults to 0 and blacklist to false; consumerName and cardNo come in alongside
        /// the key.
        /// </summary>
        public abstract void addKey(string serial, long consumerId, string consumerName, long cardNo, long keyId, KeyType keyType, DateTime keyDate, int periodNo = 0, bool blacklist = false);
        public abstract void deleteDeviceKey(string serial, long cardNo, long keyId, KeyType keyType);
        public abstract void clearDeviceKeys(string serial);

        #endregion

        #region 通行时段

        public abstract List<Period> getPeriods();
        public abstract Period getPeriod(int id);
        public abstract bool addPeriod(Period period);
        public abstract bool updatePeriod(int id, Period period);
        public abstract void deletePeriod(int id);
        public abstract int getUnUsedPeriodNo();
        public abstract List<int> getUnUsedPeriodNos();

        #endregion

        #region 身份证

        public abstract List<IDCard> getIDCards();
        public abstract bool addIDCard(IDCard idcard);

        #endregion

        #region 考勤：基本设置

        /// <summary>
        /// getAttConfig and setAttConfig exchange one whole AttConfig; there is no access to single
        /// fields.
        /// </summary>
        public abstract AttConfig getAttConfig();
        public abstract void setAttConfig(AttConfig config);

        #endregion

        #region 考勤：节假日

        public abstract string getHolidayNames(string idlist);
        public abstract List<AttHoliday> getHolidays(string idlist);
        public abstract List<AttHoliday> getAttHolidays();
        public abstract bool addAttHoliday(AttHoliday holiday);
        public abstract void deleteAttHoliday(int id);

        #endregion

        #region 考勤：考勤设置

        public abstract List<AttOrder> getAttOrders();
        public abstract AttOrder getAttOrder(int id);
        /// <summary>
        /// addAttOrder and updateAttOrder take a whole AttOrder; updateAttOrder is keyed by id and
        /// returns bool.
        /// </summary>
        public abstract bool addAttOrder(AttOrder order);
        public abstract bool updateAttOrder(int id, AttOrder order);
        public abstract void deleteAttOrder(int id);

        #endregion

        #region 考勤：安排考勤

        public abstract List<AttArrange> getAttArranges();
        public abstract AttArrange getAttArrange(int id);
        public abstract bool addAttArrange(AttArrange order);
        /// <summary>
        /// Besides the new AttArrange, updateAttArrange takes deletedDeparts and deletedEmployees
        /// as strings.
        /// </summary>
        public abstract bool updateAttArrange(int id, AttArrange order, string deletedDeparts, string deletedEmployees);
        public abstract void deleteAttArrange(int id);

        #endregion

        #region 考勤：请假

        public abstract List<AttAskLeave> getAttAskLeaves();
        public abstract AttAskLeave getAttAskLeave(int id);
        public abstract bool addAttAskLeave(AttAskLeave askLeave);
        public abstract bool updateAttAskLeave(int id, AttAskLeave askLeave);
        public abstract void deleteAttAskLeave(int id);

        #endregion

        #region 考勤：考勤结果

        /// <summary>
        /// Day results take a date range and month results a single DateTime for the month, both
        /// with the same no, name, cardNo and groupId filters.
        /// </summary>
        public abstract List<AttResultDay> getAttDayResults(string no, string name, long cardNo, long groupId, DateTime dateStart, DateTime dateEnd);
        public abstract List<AttResultMonth> getAttMonthResults(string no, string name, long cardNo, long groupId, DateTime month);

        /// <summary>
        /// times and minutes are out parameters, so each implementation must assign both before
        /// returning.
        /// </summary>
        public abstract void att_cal_ask_leave(long userId, int orderId, int time_start, int time_end, out int times, out int minutes);
        /// <summary>
        /// The overtime start, end and minutes are ref parameters, so callers must assign them
        /// first and read the results back afterwards.
        /// </summary>
        public abstract void att_cal_overtime(long userId, long time1_start_add_days1, long overtime, ref string overtime_start_time, ref string overtime_end_time, ref int overtime_minutes);
        public abstract void att_deal_month(long userId, string month);
        public abstract void att_deal_date(long userId, string date);
        /// <summary>
        /// The suffixes 1, 2, 4 and 6 are the punch counts that AttOrder.CalTimeLength and
        /// Funs.CalDays branch on through times. Each of these methods takes the AttOrder alongside
        /// the user and the date string.
        /// </summary>
        public abstract void att_deal_date_1(long userId, string date, AttOrder order);
        public abstract void att_deal_date_2(long userId, string date, AttOrder order);
        public abstract void att_deal_date_4(long userId, string date, AttOrder order);
        public abstract void att_deal_date_6(long userId, string date, AttOrder order);

        #endregion
    }
}
