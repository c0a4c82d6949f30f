/*
 * Builds the payloads exchanged with devices over MQTT. Small record classes pack fields into
 * fixed-size byte arrays and Base64-encode them in ToString, and most of them can read the same
 * layout back with Parse. The static helpers on MqttMessage concatenate such records into the d
 * field, pick a type code t, and render the message in one of three text formats. buildMessage
 * then wraps the text as a UTF-8 MQTT application message on a topic formed from TOPIC_ROOT or
 * TOPIC_APP_ROOT plus a serial.
 */
using MQTTnet;
using MQTTnet.Protocol;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace ValtaVex
{
    /// <summary>
    /// Unlike the byte-packed records, this and BrushReplayType2 serialize themselves to JSON
    /// through Util.ObjectToJson, with type fixed at 1 or 2 to tell the shapes apart.
    /// </summary>
    public class BrushReplayType1
    {
        public int type = 1;
        public int status = 1;
        public String txt = "";
        public String wav = "";
        public String mp4 = "";
        public String jpg = "";
        public override String ToString()
        {
            return Util.ObjectToJson(this);
        }
    }

    public class BrushReplayType2
    {
        public int type = 2;
        public int status = 1;
        public String bin = "";
        public String jpg = "";
        public override String ToString()
        {
            return Util.ObjectToJson(this);
        }
    }

    public class FaceRegisterAck
    {
        public const int SIZE = 6;
        public const int BASE64_SIZE = 8;
        public long id = 0;
        public int reserve1 = 0;
        public int reserve2 = 0;

        /// <summary>
        /// Returns true only for a valid Base64 string decoding to exactly 6 bytes. Bad Base64 is
        /// caught and any other length falls through, and both give false. Fields may be left
        /// unchanged in that case.
        /// </summary>
        public bool Parse(String input)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(input);
                if (bytes.Length == SIZE)
                {
                    // id comes from the first four bytes and the two reserve values from bytes 4
                    // and 5; for example Base64 of 00 00 00 05 01 02 yields reserve1 1 and
                    // reserve2 2.
                    id = Bytes.BytesToLong(bytes, 0, true);
                    reserve1 = bytes[4];
                    reserve2 = bytes[5];
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
    public class PeriodAdd
    {
        public int periodNo;
        public int nextPeriodNo;
        public DateTime dateStart;
        public DateTime dateEnd;
        public String time1Start;
        public String time1End;
        public String time2Start;
        public String time2End;
        public String time3Start;
        public String time3End;
        public String weekDays;
        public int monthTimes;
        public int dayTimes;
        public int time1Times;
        public int time2Times;
        public int time3Times;
        /// <summary>
        /// Packs a period into 36 bytes, which Base64-encode to 48 characters with no padding.
        /// Bytes 34 and 35 are left zero.
        /// </summary>
        public override string ToString()
        {
            byte[] bytes = new byte[36];
            bytes[0] = (byte)periodNo;
            bytes[1] = (byte)nextPeriodNo;
            // Each date takes four bytes: a fixed 20, then year minus 2000, month and day, so
            // 2024-03-15 becomes 20, 24, 3, 15.
            bytes[2] = 20;
            bytes[3] = (byte)(dateStart.Year - 2000);
            bytes[4] = (byte)dateStart.Month;
            bytes[5] = (byte)dateStart.Day;
            bytes[6] = 20;
            bytes[7] = (byte)(dateEnd.Year - 2000);
            bytes[8] = (byte)dateEnd.Month;
            bytes[9] = (byte)dateEnd.Day;
            // Times are expected as "HH:mm": characters 0-1 give the hour and 3-4 the minute, so
            // "08:30" becomes 8 and 30. A shorter string throws on Substring and a non-digit part
            // throws on int.Parse.
            bytes[10] = (byte)int.Parse(time1Start.Substring(0, 2));
            bytes[11] = (byte)int.Parse(time1Start.Substring(3, 2));
            bytes[12] = (byte)int.Parse(time1End.Substring(0, 2));
            bytes[13] = (byte)int.Parse(time1End.Substring(3, 2));
            bytes[14] = (byte)int.Parse(time2Start.Substring(0, 2));
            bytes[15] = (byte)int.Parse(time2Start.Substring(3, 2));
            bytes[16] = (byte)int.Parse(time2End.Substring(0, 2));
            bytes[17] = (byte)int.Parse(time2End.Substring(3, 2));
            bytes[18] = (byte)int.Parse(time3Start.Substring(0, 2));
            bytes[19] = (byte)int.Parse(time3Start.Substring(3, 2));
            bytes[20] = (byte)int.Parse(time3End.Substring(0, 2));
            bytes[21] = (byte)int.Parse(time3End.Substring(3, 2));
            // Bytes 22 to 28 are flags for days 1 to 7, set when that digit occurs anywhere in
            // weekDays; "135" sets bytes 22, 24 and 26.
            for (int i = 1; i <= 7; i++)
            {
                bytes[21 + i] = (byte)(weekDays.IndexOf(i.ToString()) == -1 ? 0 : 1);
            }
            bytes[29] = (byte)monthTimes;
            bytes[30] = (byte)dayTimes;
            bytes[31] = (byte)time1Times;
            bytes[32] = (byte)time2Times;
            bytes[33] = (byte)time3Times;
            // 36 is a multiple of 3, so every encoded period is 48 characters, which lets
            // addPeriods join them without separators.
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
    }
    public class PeriodDelete
    {
        public int id;
        public override string ToString()
        {
            // Only the first byte carries the id; the other two stay zero, and three bytes encode
            // to exactly four Base64 characters, so deletePeriods can concatenate entries.
            byte[] bytes = new byte[3];
            bytes[0] = (byte)id;
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
    }
    /// <summary>
    /// A member entry is 12 bytes, or 16 Base64 characters. Its fixed length is what lets
    /// addMembers and checkAddMembers join entries with no delimiter.
    /// </summary>
    public class UserMemberAdd
    {
        public const int SIZE = 12;
        public const int BASE64_SIZE = 16;
        public long id { get; set; }
        public long expires { get; set; }
        public int type { get; set; }
        public int floorNo { get; set; }
        public int periodNo { get; set; }
        public int blacklist = 0;
        public int faceRegStatus = 0;
        public UserMemberAdd()
        {
            floorNo = 0;
            periodNo = 0;
        }
        public override string ToString()
        {
            byte[] bytes = new byte[SIZE];
            // id fills four bytes at offset 0 and expires four bytes at offset 4, since type
            // starts at byte 8. The flag passed for expires differs for type 10, so that type's
            // expiry is encoded differently from all others.
            Bytes.LongToBytes(id, bytes, 0, true);
            Bytes.LongToBytes(expires, bytes, 4, type != 10);
            bytes[8] = (byte)(type & 0xff);
            bytes[9] = (byte)(floorNo & 0xff);
            bytes[10] = (byte)(periodNo & 0xff);
            // Byte 11 packs two 4-bit values: blacklist in the high nibble and faceRegStatus in
            // the low nibble, so blacklist 1 with status 2 gives 0x12. Values above 15 lose their
            // upper bits.
            bytes[11] = (byte)(((blacklist << 4) & 0xf0) | ((faceRegStatus) & 0x0f));
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
        /// <summary>
        /// Returns false for bad Base64 or a length other than 12 bytes. Properties set before an
        /// exception could remain changed.
        /// </summary>
        public Boolean Parse(String input)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(input);
                if (bytes.Length == SIZE)
                {
                    id = Bytes.BytesToLong(bytes, 0, true);
                    // type is read before expires because the expiry decoding depends on whether
                    // type is 10; swapping these lines would decode expires with the previous
                    // type.
                    type = bytes[8];
                    expires = Bytes.BytesToLong(bytes, 4, type != 10);
                    floorNo = bytes[9];
                    periodNo = bytes[10];
                    // Reverses the nibble packing in ToString: 0x12 gives blacklist 1 and
                    // faceRegStatus 2.
                    blacklist = ((bytes[11] >> 4) & 0x0f);
                    faceRegStatus = ((bytes[11] & 0x0f));
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
    public class UserMemberDelete
    {
        public long id { get; set; }
        public int type { get; set; }
        public override string ToString()
        {
            // Six bytes: id in bytes 0-3, type in byte 4, byte 5 zero. That is 8 Base64 characters
            // per entry, so deletion lists can be concatenated.
            byte[] bytes = new byte[6];
            Bytes.LongToBytes(id, bytes, 0, true);
            bytes[4] = (byte)(type & 0xff);
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
    }
    public class UserMessageAdd
    {
        public const int SIZE = 6;
        public const int BASE64_SIZE = 8;
        public const int CONTENT_SIZE = 20;
        public long id { get; set; }
        public int type { get; set; }
        public int reserve1 { get; set; }
        public String content { get; set; }

        /// <summary>
        /// Output is an 8-character Base64 header followed by the raw content text. Because content
        /// varies in length, addUserMessages separates entries with "|".
        /// </summary>
        public override string ToString()
        {
            byte[] bytes = new byte[SIZE];
            Bytes.LongToBytes(id, bytes, 0, true);
            bytes[4] = (byte)(type & 0xff);
            bytes[5] = (byte)(reserve1 & 0xff);
            String ret = Convert.ToBase64String(bytes, Base64FormattingOptions.None);
            if (content != null)
            {
                // Content longer than CONTENT_SIZE, as measured by Util.GetLength, is cut by
                // Util.GetString to that size; a null content adds nothing after the header.
                if (Util.GetLength(content) <= CONTENT_SIZE)
                {
                    ret += content;
                }
                else
                {
                    ret += Util.GetString(content, CONTENT_SIZE);
                }
            }
            return ret;
        }
    }
    public class UserMessageDelete
    {
        public long id { get; set; }
        public int type { get; set; }
        public int reserve1 { get; set; }
        public override string ToString()
        {
            // Uses the same 6-byte header layout as UserMessageAdd but never appends content.
            byte[] bytes = new byte[UserMessageAdd.SIZE];
            Bytes.LongToBytes(id, bytes, 0, true);
            bytes[4] = (byte)(type & 0xff);
            bytes[5] = (byte)(reserve1 & 0xff);
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
    }
    public class QRCode
    {
        public long sourceid { get; set; }
        public long index { get; set; }
        public long timestamp { get; set; }
        public override string ToString()
        {
            // Three four-byte fields at offsets 0, 4 and 8 fill the 12 bytes, which encode to 16
            // Base64 characters.
            byte[] bytes = new byte[12];
            Bytes.LongToBytes(sourceid, bytes, 0, true);
            Bytes.LongToBytes(index, bytes, 4, true);
            Bytes.LongToBytes(timestamp, bytes, 8, true);
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
        /// <summary>
        /// Succeeds only for exactly 12 decoded bytes; anything else, including invalid Base64,
        /// returns false.
        /// </summary>
        public bool Parse(String input)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(input);
                if (bytes.Length == 12)
                {
                    sourceid = Bytes.BytesToLong(bytes, 0, true);
                    index = Bytes.BytesToLong(bytes, 4, true);
                    timestamp = Bytes.BytesToLong(bytes, 8, true);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
    public class IndexData
    {
        public long file { get; set; }
        public long add { get; set; }
        public long del { get; set; }

        /// <summary>
        /// file starts at 1 while add and del start at 0, so a fresh instance encodes as file 1
        /// with both counters zero.
        /// </summary>
        public IndexData()
        {
            file = 1;
            add = 0;
            del = 0;
        }

        /// <summary>
        /// Same 12-byte, three-field layout as QRCode.
        /// </summary>
        public override string ToString()
        {
            byte[] bytes = new byte[12];
            Bytes.LongToBytes(file, bytes, 0, true);
            Bytes.LongToBytes(add, bytes, 4, true);
            Bytes.LongToBytes(del, bytes, 8, true);
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }

        public Boolean Parse(String input)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(input);
                if (bytes.Length == 12)
                {
                    file = Bytes.BytesToLong(bytes, 0, true);
                    add = Bytes.BytesToLong(bytes, 4, true);
                    del = Bytes.BytesToLong(bytes, 8, true);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
    /// <summary>
    /// Sent as JSON via Util.ObjectToJson in the d field of downMembersInfo, registerFaces and
    /// verifyKeys; the public fields, including the list contents, are what gets serialized.
    /// </summary>
    public class MembersDownInfo
    {
        public String path;

        public override string ToString()
        {
            return Util.ObjectToJson(this);
        }

        public long addIndex = 0;
        public long delIndex = 0;
        public int keyCount = 0;
        public String keyDb = "";
        public int delCount = 0;
        public String delDb = "";
        /// <summary>
        /// readonly fixes the list instances, but callers can still add to or clear their contents.
        /// </summary>
        public readonly List<String> tempDb = new List<String>();
        public readonly List<String> photoDb = new List<String>();
    }

    public class RecordData
    {
        public long cardNo { get; set; }
        public long dateTime { get; set; }
        public RecordType type { get; set; }
        public int status { get; set; }
        /// <summary>
        /// Bytes 0-3 carry cardNo, 4-7 dateTime, 8 the type and 9 the status; bytes 10 and 11 stay
        /// zero.
        /// </summary>
        public override String ToString()
        {
            byte[] bytes = new byte[12];
            Bytes.LongToBytes(cardNo, bytes, 0, true);
            Bytes.LongToBytes(dateTime, bytes, 4, true);
            bytes[8] = (byte)(((int)type) & 0xff);
            bytes[9] = (byte)(status & 0xff);
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
        public Boolean Parse(String input)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(input);
                if (bytes.Length == 12)
                {
                    cardNo = Bytes.BytesToLong(bytes, 0, true);
                    dateTime = Bytes.BytesToLong(bytes, 4, true);
                    // Any byte value is cast to RecordType without checking that the enum defines
                    // it.
                    type = (RecordType)(bytes[8]);
                    status = bytes[9];
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }

    /// <summary>
    /// One message to or from a device. t is a type code from the constants below, d is the
    /// payload, i is an index used by the batch types, and s is a serial used by the JSON form.
    /// </summary>
    public class MqttMessage
    {
        public String u { get; set; }
        public String s { get; set; }
        public int t { get; set; }
        public String d { get; set; }
        public long i { get; set; }
        public long c { get; set; }

        /// <summary>
        /// Defaults give user "1", type 0 and an empty payload, so helpers that only set t still
        /// render a complete message.
        /// </summary>
        public MqttMessage()
        {
            u = "1";
            t = 0;
            i = 0;
            c = 0;
            d = "";
        }
        public MqttMessage(String userId)
        {
            u = userId;
        }

        /// <summary>
        /// Picks one of three text formats by t. Batch add and delete types use
        /// "u=...\nt=...\ni=...\nd=...", the app-facing types below use a small JSON object with s,
        /// t and d, and every other type drops the i line. The two key=value forms end with a NUL
        /// character.
        /// </summary>
        public override string ToString()
        {
            String content;
            switch (t)
            {
                case MqttMessage.add_member:
                case MqttMessage.delete_member:
                case MqttMessage.device_msg_add:
                case MqttMessage.device_msg_delete:
                case MqttMessage.user_msg_add:
                case MqttMessage.user_msg_delete:
                case MqttMessage.check_delete_member:
                case MqttMessage.check_add_member:
                case MqttMessage.period_add:
                case MqttMessage.period_delete:
                    content = String.Format("u={0}\nt={1}\ni={2}\nd={3}\0", u, t, i, d);
                    break;
                case MqttMessage.online_state:
                case MqttMessage.down_process:
                case MqttMessage.system_notice:
                case MqttMessage.qr_open_door:
                case MqttMessage.user_msg_process:
                case MqttMessage.check_process:
                    // The JSON is built by concatenation, so s and d go in as they are; u and i do
                    // not appear in this form.
                    content = "{\"s\":\"" + s + "\",\"t\":" + t + ",\"d\":\"" + d + "\"}";
                    break;
                default:
                    content = String.Format("u={0}\nt={1}\nd={2}\0", u, t, d);
                    break;
            }
            return content;
        }
        /// <summary>
        /// Every outgoing message goes through here: the text is UTF-8 encoded and sent at QoS 0
        /// (at most once) without the retain flag, so a device that is offline when it is published
        /// does not receive it later.
        /// </summary>
        public static MqttApplicationMessage buildMessage(String topic, String content)
        {
            return new MqttApplicationMessageBuilder()
                        .WithTopic(topic)
                        .WithPayload(UTF8Encoding.UTF8.GetBytes(content))
                        .WithAtMostOnceQoS()
                        .WithRetainFlag(false)
                        .Build();
        }

        /* 校时 */
        public static MqttApplicationMessage syncTime(String serial)
        {
            //数据长度为6
            byte[] bytes = new byte[6];
            // DateTime.UtcNow is read once, so all fields come from the same moment. The time is
            // sent in UTC.
            DateTime now = DateTime.UtcNow;
            // Year is sent as an offset from 2000, so 2024 goes out as 24; each part takes one
            // byte.
            bytes[0] = (Byte)(now.Year - 2000);//年
            bytes[1] = (Byte)(now.Month);//月
            bytes[2] = (Byte)(now.Day);//日
            bytes[3] = (Byte)(now.Hour);//时
            bytes[4] = (Byte)(now.Minute);//分
            bytes[5] = (Byte)(now.Second);//秒
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = sync_time, d = Convert.ToBase64String(bytes, Base64FormattingOptions.None) }.ToString());
        }
        /* 校时 */
        public static MqttApplicationMessage syncTime(String serial, long timestamp)
        {
            // The incoming value is divided by 1000 with integer division before
            // Util.UtcSecondsToDateTime, then converted to UTC so the bytes use the same time base
            // as the other overload.
            DateTime datetime = Util.UtcSecondsToDateTime(timestamp / 1000).ToUniversalTime();
            //数据长度为6
            byte[] bytes = new byte[6];
            bytes[0] = (Byte)(datetime.Year - 2000);//年
            bytes[1] = (Byte)(datetime.Month);//月
            bytes[2] = (Byte)(datetime.Day);//日
            bytes[3] = (Byte)(datetime.Hour);//时
            bytes[4] = (Byte)(datetime.Minute);//分
            bytes[5] = (Byte)(datetime.Second);//秒
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = sync_time, d = Convert.ToBase64String(bytes, Base64FormattingOptions.None) }.ToString());
        }

        /* 清空数据 */
        public static MqttApplicationMessage clearData(String serial)
        {
            // Commands without a payload set only t; d stays the empty default and u stays "1".
            // Like every device command here, it goes to TOPIC_ROOT plus the serial, so serial
            // "ABC" gives topic "10/10/ABC".
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = clear }.ToString());
        }

        /* 更新数据 */
        public static MqttApplicationMessage updateData(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = update }.ToString());
        }

        /* 下位机重启 */
        public static MqttApplicationMessage reset(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = device_reset }.ToString());
        }

        /* 更新电子屏数据 */
        public static MqttApplicationMessage updateUserMessage(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = user_msg_update }.ToString());
        }

        /* 清空电子屏数据 */
        public static MqttApplicationMessage clearUserMessage(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = user_msg_clear }.ToString());
        }

        /* 记录请求 */
        public static MqttApplicationMessage uploadRecord(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = record_upload }.ToString());
        }

        /* 用户请求 */
        public static MqttApplicationMessage uploadMember(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = member_query }.ToString());
        }

        /* 下发license */
        public static MqttApplicationMessage downLicense(String serial, String filepath)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = license_down, d = filepath }.ToString());
        }

        /* 下发hardware */
        public static MqttApplicationMessage downHardware(String serial, String filepath)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = hardware_down, d = filepath }.ToString());
        }

        /* 远程开门 */
        public static MqttApplicationMessage openDoor(String serial, String key, String userId = "1")
        {
            // The payload is the key, then ",D", then 12 Base64-encoded bytes: the number
            // Util.SerialToInt derives from the serial, followed by the same current UTC seconds
            // value written twice.
            long type = Util.SerialToInt(serial);
            long utcSeconds = Util.GetUTCSeconds();
            byte[] bytes = new byte[12];
            Bytes.LongToBytes(type, bytes, 0, true);
            Bytes.LongToBytes(utcSeconds, bytes, 4, true);
            Bytes.LongToBytes(utcSeconds, bytes, 8, true);
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { u = userId, t = open_door, d = key + ",D" + Convert.ToBase64String(bytes, Base64FormattingOptions.None) }.ToString());
        }
        /* 二维码开门 */
        public static MqttApplicationMessage qrOpenDoor(String serial, String userSerial, int status)
        {
            // The topic is built from userSerial, while the device serial travels in s. Because
            // qr_open_door uses the JSON format, the status number is sent as a string in d.
            return buildMessage(TOPIC_ROOT + userSerial, new MqttMessage() { s = serial, t = qr_open_door, d = status.ToString() }.ToString());
        }

        /* 添加用户 */
        public static MqttApplicationMessage addMembers(String serial, List<UserMemberAdd> users, long maxIndex)
        {
            // Each member encodes to 16 characters, so the entries are simply concatenated. An
            // empty list sends an empty d with maxIndex still in i.
            String content = "";
            foreach (UserMemberAdd um in users)
            {
                content += um.ToString();
            }
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = add_member, i = maxIndex, d = content }.ToString());
        }
        /* 删除用户 */
        public static MqttApplicationMessage deleteMembers(String serial, List<UserMemberDelete> users, long maxIndex)
        {
            String content = "";
            foreach (UserMemberDelete um in users)
            {
                content += um.ToString();
            }
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = delete_member, i = maxIndex, d = content }.ToString());
        }
        /* 添加用户结果 */
        public static MqttApplicationMessage downMembersInfo(String serial, MembersDownInfo info)
        {
            // d carries the JSON form of info. members_down_info is not a batch type, so the
            // message uses the key=value form without an i line.
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = members_down_info, d = info.ToString() }.ToString());
        }
        /* 批量注册照片 */
        public static MqttApplicationMessage registerFaces(String serial, MembersDownInfo info)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = batch_register, d = info.ToString() }.ToString());
        }
        /* 批量验证密钥 */
        public static MqttApplicationMessage verifyKeys(String serial, MembersDownInfo info)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = batch_verify, d = info.ToString() }.ToString());
        }

        /* 更新时间周期 */
        public static MqttApplicationMessage updatePeriod(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = period_update }.ToString());
        }
        /* 批量添加时间周期 */
        public static MqttApplicationMessage addPeriods(String serial, List<PeriodAdd> items, long maxIndex)
        {
            // Each period is 48 characters; concatenation in list order gives d a length of 48
            // times the item count.
            String content = "";
            foreach (PeriodAdd info in items)
            {
                content += info.ToString();
            }
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = period_add, i = maxIndex, d = content }.ToString());
        }
        /* 批量删除时间周期 */
        public static MqttApplicationMessage deletePeriods(String serial, List<PeriodDelete> items, long maxIndex)
        {
            String content = "";
            foreach (PeriodDelete info in items)
            {
                content += info.ToString();
            }
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = period_delete, i = maxIndex, d = content }.ToString());
        }

        /* 下发结果 */
        public static MqttApplicationMessage updateDownProgress(String serial, int progress)
        {
            // Progress reports go to TOPIC_APP_ROOT plus the serial (for example "10/10/app/ABC")
            // instead of the device topic, and use the JSON format with the serial in s.
            return buildMessage(TOPIC_APP_ROOT + serial, new MqttMessage() { s = serial, t = down_process, d = progress.ToString() }.ToString());
        }

        /* 核对权限 */
        public static MqttApplicationMessage checkPurview(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = check_purview }.ToString());
        }
        /* 核对权限继续 */
        public static MqttApplicationMessage checkPurviewContinue(String serial)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = check_purview_continue }.ToString());
        }
        /* 核对添加用户 */
        public static MqttApplicationMessage checkAddMembers(String serial, List<UserMemberAdd> users, long maxIndex)
        {
            String content = "";
            foreach (UserMemberAdd um in users)
            {
                content += um.ToString();
            }
            // Same encoding as addMembers; only the type code differs, so the receiver can tell a
            // check pass from a normal add.
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = check_add_member, i = maxIndex, d = content }.ToString());
        }
        /* 核对删除用户 */
        public static MqttApplicationMessage checkDeleteMembers(String serial, List<UserMemberDelete> users, long maxIndex)
        {
            String content = "";
            foreach (UserMemberDelete um in users)
            {
                content += um.ToString();
            }
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = check_delete_member, i = maxIndex, d = content }.ToString());
        }
        /* 核对结果 */
        public static MqttApplicationMessage updateCheckProgress(String serial, int progress)
        {
            return buildMessage(TOPIC_APP_ROOT + serial, new MqttMessage() { s = serial, t = check_process, d = progress.ToString() }.ToString());
        }

        /* 添加电子屏 */
        public static MqttApplicationMessage addUserMessages(String serial, List<UserMessageAdd> users, long maxIndex)
        {
            // Message entries vary in length, so each is prefixed with "|" and the leading one is
            // removed: two entries A and B give "A|B". An empty list leaves d empty.
            String content = "";
            foreach (UserMessageAdd info in users)
            {
                content += "|" + info.ToString();
            }
            if (content != "")
                content = content.Substring(1);
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = user_msg_add, i = maxIndex, d = content }.ToString());
        }
        /* 删除电子屏 */
        public static MqttApplicationMessage deleteUserMessages(String serial, List<UserMessageDelete> users, long maxIndex)
        {
            String content = "";
            foreach (UserMessageDelete info in users)
            {
                content += "|" + info.ToString();
            }
            // The guard matters because Substring(1) on an empty string would throw.
            if (content != "")
                content = content.Substring(1);
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = user_msg_delete, i = maxIndex, d = content }.ToString());
        }
        /* 电子屏下发结果 */
        public static MqttApplicationMessage updateUserMessageProgress(String serial, int progress)
        {
            return buildMessage(TOPIC_APP_ROOT + serial, new MqttMessage() { s = serial, t = user_msg_process, d = progress.ToString() }.ToString());
        }

        /* 下发人脸图片 */
        public static MqttApplicationMessage downFacePic(String serial, long faceId, String filename, int userId)
        {
            // d is the face id and file name joined by a comma, and u is overridden with the given
            // user id.
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { u = userId.ToString(), t = face_pic_down, d = faceId + "," + filename }.ToString());
        }

        /* 上传人脸模板 */
        public static MqttApplicationMessage upFaceTemp(String serial, long faceId, int timestamp, int userId)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { u = userId.ToString(), t = face_temp_up, d = faceId + "," + timestamp }.ToString());
        }

        /* 下发人脸模板 */
        public static MqttApplicationMessage downFaceTemp(String serial, long faceId, int timestamp, int userId)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { u = userId.ToString(), t = face_temp_down, d = faceId + "," + timestamp }.ToString());
        }

        /* 人脸注册 */
        public static MqttApplicationMessage registerFace(String serial, long faceId, int userId, long cardId = 0)
        {
            // A non-positive cardId sends just the face id; otherwise d becomes "faceId,cardId",
            // for example "42,1001".
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { u = userId.ToString(), t = face_register, d = cardId <= 0 ? faceId.ToString() : faceId + "," + cardId }.ToString());
        }
        /* 人脸注册确认 */
        public static MqttApplicationMessage confirmRegister(String serial, long faceId)
        {
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = face_register_confirm, d = faceId.ToString() }.ToString());
        }

        /* 回复读卡 */
        public static MqttApplicationMessage replyBrushCard(String serial, String content)
        {
            // content is passed through as d unchanged; callers supply the already formatted
            // reply.
            return buildMessage(TOPIC_ROOT + serial, new MqttMessage() { t = brush_record_ack, d = content }.ToString());
        }

        /// <summary>
        /// Type codes carried in t. The sequence skips 42, 46 and 49 to 52. ToString's switch
        /// depends on these values, so renumbering changes which text format a type uses.
        /// </summary>
        public const int update = 0;
        public const int clear = 1;
        public const int open_door = 2;
        public const int add_member = 3;
        public const int delete_member = 4;
        public const int record_state = 5;
        public const int alarm_state = 6;
        public const int brush_record = 7;
        public const int update_data = 8;
        public const int gprs_data = 9;
        public const int sync_time = 10;
        public const int device_reset = 11;
        public const int read_brush_data = 12;
        public const int set_alarm_params = 13;
        public const int request_open_door = 14;
        public const int online_state = 15;
        public const int down_process = 16;
        public const int system_notice = 17;
        public const int qr_open_door = 18;
        public const int fp_register = 19;
        public const int fp_temp_up = 20;
        public const int fp_temp_down = 21;
        public const int face_register = 22;
        public const int face_temp_up = 23;
        public const int face_temp_down = 24;
        public const int face_pic_down = 25;
        public const int device_msg_update = 26;
        public const int device_msg_clear = 27;
        public const int device_msg_add = 28;
        public const int device_msg_delete = 29;
        public const int device_msg_request = 30;
        public const int device_msg_process = 31;
        public const int user_msg_update = 32;
        public const int user_msg_clear = 33;
        public const int user_msg_add = 34;
        public const int user_msg_delete = 35;
        public const int user_msg_request = 36;
        public const int user_msg_process = 37;
        public const int license_down = 38;
        public const int hardware_down = 39;
        public const int pict_record = 40;
        public const int record_upload = 41;
        public const int lift_open = 43;
        public const int member_query = 44;
        public const int member_upload = 45;
        public const int face_register_confirm = 47;
        public const int record_clear = 48;
        public const int check_purview = 53;
        public const int check_purview_ack = 54;
        public const int check_delete_member = 55;
        public const int check_add_member = 56;
        public const int check_process = 57;
        public const int check_purview_continue = 58;
        public const int check_error = 59;
        public const int period_add = 60;
        public const int period_delete = 61;
        public const int member_add_ack = 62;
        public const int members_request_all = 63;
        public const int members_down_info = 64;
        public const int members_down_complete = 65;
        public const int batch_register = 66;
        public const int batch_register_one = 67;
        public const int batch_register_complete = 68;
        public const int batch_verify = 69;
        public const int batch_verify_error = 70;
        public const int batch_verify_complete = 71;
        public const int brush_record_ack = 72;
        public const int screen_save_set = 73;
        public const int period_update = 74;

        /// <summary>
        /// Base topic prefix; a serial appended to it addresses one device, and the app/ branch
        /// below carries progress updates.
        /// </summary>
        public const String TOPIC_ROOT = "10/10/";
        public const String TOPIC_RD = TOPIC_ROOT + "RD";
        public const String TOPIC_RE = TOPIC_ROOT + "RE";
        public const String TOPIC_RC = TOPIC_ROOT + "RC";
        public const String TOPIC_APP_ROOT = TOPIC_ROOT + "app/";
    }
}
