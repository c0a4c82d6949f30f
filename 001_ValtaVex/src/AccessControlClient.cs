/*
 * Defines fixed-layout binary records for device settings and status, each built on Bytes and
 * implementing Size, Parse(data, offset) and ToBytes. Parse on the fixed-size records first checks
 * that at least Size() bytes remain after offset, returning false with the fields unchanged if
 * not. It then copies each field from a fixed position, and ToBytes writes the same positions into
 * a new array, so a record read from the device can be edited and sent back. Nested records such
 * as REBOOT_TIME_T and Punch_DAY_T hand each child the slice starting at a multiple of the child's
 * Size(). Text fields are zero-padded byte arrays, and card, MAC and password fields are shown as
 * hex strings. SendCardParam_T and PostRecordParam_T instead keep whatever bytes follow the
 * offset.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Text;
using System;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace ValtaVex
{
    /// <summary>
    /// 写MAC地址消息类
    /// </summary>
    public class WriteMacAddr_T : Bytes
    { 
        /// <summary>
        /// MQTT名称
        /// </summary>
        public readonly byte[] mqttName = new byte[32];
        /// <summary>
        /// MQTT密码
        /// </summary>
        public readonly byte[] mqttPassword = new byte[32];
        /// <summary>
        /// MAC地址
        /// </summary>
        public readonly byte[] mac = new byte[6];
    
        /// <summary>
        /// Reads the zero-padded field back through Bytes.ToString, while setMqttName encodes with
        /// Encoding.Default, so non-ASCII names round-trip only if those two encodings agree.
        /// </summary>
        public string getMqttName()
        {
            return Bytes.ToString(mqttName);
        }

        public string getMqttPassword()
        {
            return Bytes.ToString(mqttPassword);
        }

        /// <summary>
        /// Gives twelve uppercase hex digits with no separators, e.g.
        /// {0xAA,0xBB,0x0C,0x01,0x02,0x03} becomes "AABB0C010203"; setMacAddress accepts this form
        /// back as well as the colon form.
        /// </summary>
        public string getMacAddress()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < mac.Length; i++)
            {
                builder.Append(mac[i].ToString("X2"));
            }
            return builder.ToString();
        }

        public void setMqttName(string name)
        {
            // A null or empty name leaves the stored name as it was, so the field cannot be
            // blanked through this setter.
            if (false == string.IsNullOrEmpty(name))
            {
                byte[] buffer = Encoding.Default.GetBytes(name);
                // Only names shorter than 32 bytes are copied, into a cleared field, so at least one
                // trailing zero ends the name. A name of 32 or more bytes is dropped without notice.
                if (buffer.Length < mqttName.Length)
                {
                    Array.Clear(mqttName, 0, mqttName.Length);
                    Array.Copy(buffer, mqttName, buffer.Length);
                }
            }
        }

        public void setMqttPassword(string password)
        {
            // Same length rule as setMqttName: the password is stored only when it encodes to
            // fewer than 32 bytes, and null or empty input changes nothing.
            if (false == string.IsNullOrEmpty(password))
            {
                byte[] buffer = Encoding.Default.GetBytes(password);
                if (buffer.Length < mqttPassword.Length)
                {
                    Array.Clear(mqttPassword, 0, mqttPassword.Length);
                    Array.Copy(buffer, mqttPassword, buffer.Length);
                }
            }
        }

        public void setMacAddress(string address)
        {
            // A null or empty address, or one of the wrong length, leaves the stored MAC
            // untouched.
            if (!string.IsNullOrEmpty(address))
            {
                // Only colons are removed; "AA-BB-CC-DD-EE-FF" stays 17 characters long, fails the
                // length test and is ignored.
                string strAddr = address.Replace(":","");
                // Twelve hex digits are needed, e.g. "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF"
                // and fills mac with 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF.
                if (strAddr.Length == mac.Length * 2)
                {
                    // Digits are decoded into a temporary buffer first, so a bad pair such as "GG"
                    // throws before any byte of mac changes. The catch discards the exception, and
                    // the caller gets no signal.
                    byte[] buffer = new byte[mac.Length];
                    try
                    {
                        for (int i = 0; i < strAddr.Length; i += 2)
                        {
                            buffer[i / 2] = byte.Parse(strAddr.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                        }
                        Array.Copy(buffer, mac, mac.Length);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// The wire layout is the name at bytes 0..31, the password at 32..63 and the MAC at
        /// 64..69, 70 bytes in all, matching Size().
        /// </summary>
        public override bool Parse(byte[] data, int offset)
        {
            if ((data.Length - offset) < Size())
            {
                return false;
            }
            Array.Copy(data, offset, mqttName, 0, mqttName.Length);
            Array.Copy(data, offset + mqttName.Length, mqttPassword, 0, mqttPassword.Length);
            Array.Copy(data, offset + mqttName.Length + mqttPassword.Length, mac, 0, mac.Length);
            return true;
        }

        public override int Size()
        {
            return mqttName.Length + mqttPassword.Length + mac.Length;
        }

        public override byte[] ToBytes()
        {
            // Writes fields in the same order and at the same offsets that Parse reads, so parsing
            // this output restores identical fields.
            byte[] Data = new byte[Size()];
            Array.Copy(mqttName, Data, mqttName.Length);
            Array.Copy(mqttPassword, 0, Data, mqttName.Length, mqttPassword.Length);
            Array.Copy(mac, 0, Data, mqttName.Length + mqttPassword.Length, mac.Length);
            return Data;
        }
    }

    /// <summary>
    /// A 128-byte record of four 32-byte fields: MQTT name, MQTT password, Bluetooth name and
    /// Bluetooth password, in that order. It has getters only; its fields change through Parse.
    /// </summary>
    public class DEVINFO_T : Bytes
    {
        public readonly byte[] mqttName = new byte[32];
        public readonly byte[] mqttPassword = new byte[32];
        public readonly byte[] btName = new byte[32];
        public readonly byte[] btPassword = new byte[32];

        public string getMqttName()
        {
            return Bytes.ToString(mqttName);
        }

        public string getMqttPassword()
        {
            return Bytes.ToString(mqttPassword);
        }

        public string getBtName()
        {
            return Bytes.ToString(btName);
        }

        /// <summary>
        /// Formats only the first 16 of the 32 password bytes, as 32 hex digits; bytes 16..31 are
        /// still kept by Parse and ToBytes.
        /// </summary>
        public string getBtPassword()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                builder.Append(btPassword[i].ToString("X2"));
            }
            return builder.ToString();
        }

        public override bool Parse(byte[] data, int offset)
        {
            // Needs the full 128 bytes from offset; with fewer the record is left unchanged.
            if (true == (data.Length - offset) < Size())
            {
                return false;
            }
            // of advances by each field's length, so the fields sit at 0, 32, 64 and 96 relative
            // to offset.
            int of = offset;
            System.Array.Copy(data, of, mqttName, 0, mqttName.Length);
            of += mqttName.Length;
            System.Array.Copy(data, of, mqttPassword, 0, mqttPassword.Length);
            of += mqttPassword.Length;
            System.Array.Copy(data, of, btName, 0, btName.Length);
            of += btName.Length;
            System.Array.Copy(data, of, btPassword, 0, btPassword.Length);
            of += btPassword.Length;
            return true;
        }

        public override int Size()
        {
            return this.mqttName.Length + this.mqttPassword.Length + this.btName.Length + this.btPassword.Length;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            int of = 0;
            System.Array.Copy(mqttName, 0, data, of, mqttName.Length);
            of += mqttName.Length;
            System.Array.Copy(mqttPassword, 0, data, of, mqttPassword.Length);
            of += mqttPassword.Length;
            System.Array.Copy(btName, 0, data, of, btName.Length);
            of += btName.Length;
            System.Array.Copy(btPassword, 0, data, of, btPassword.Length);
            of += btPassword.Length;
            return data;
        }
    }

    /// <summary>
    /// The 64-byte layout is header at 0..15, version at 16..31, platform at 32..39, sensor at
    /// 40..47 and device id at 48..63.
    /// </summary>
    public class PLATFORM_INFO_T:Bytes
    {
        public readonly byte[] msgHeader = new byte[16];
        public readonly byte[] version = new byte[16];
        public readonly byte[] platform = new byte[8];
        public readonly byte[] sensor = new byte[8];
        public readonly byte[] devId = new byte[16];

        public string getDevId()
        {
            return Bytes.ToString(devId);
        }

        public string getVersion()
        {
            return Bytes.ToString(version);
        }
        public override bool Parse(byte[] data, int offset)
        {
            if ((data.Length - offset) < Size())
            {
                return false;
            }
            Array.Copy(data, offset, msgHeader, 0, 16);
            Array.Copy(data, offset+16, version, 0, 16);
            Array.Copy(data, offset + 32, platform, 0, 8);
            Array.Copy(data, offset+40, sensor, 0, 8);
            Array.Copy(data, offset + 48, devId, 0, 16);
            return true;
        }
        public override int Size()
        {
            // 4 * 16 = 64 equals 16 + 16 + 8 + 8 + 16, the end of devId.
            return 4 * 16;
        }
        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            Array.Copy(msgHeader, 0, data, 0, msgHeader.Length);
            Array.Copy(version, 0, data, 16, version.Length);
            Array.Copy(platform, 0, data, 32, platform.Length);
            Array.Copy(sensor, 0, data, 40, sensor.Length);
            Array.Copy(devId, 0, data, 48, devId.Length);
            return data;
        }

        /// <summary>
        /// Returns the device id text, so wherever the object is turned into a string the id is
        /// what appears.
        /// </summary>
        public override string ToString()
        {
            return getDevId();
        }
    }

    /// <summary>
    /// A 4-byte time of day: hour as a 16-bit value low byte first at 0..1, then minute at 2 and
    /// second at 3.
    /// </summary>
    public class TimeDef_t:Bytes
    {
        public UInt16 hour = 0;
        public byte minute = 0;
        public byte second = 0;
        public override bool Parse(byte[] data, int offset)
        {
            if ((data.Length - offset) < Size())
                return false;

            // Low byte first: bytes 0x0D, 0x00 give hour 13, and bytes 0x00, 0x01 give 256.
            hour = (UInt16)(data[offset]+(data[offset+1]<<8));
            minute = data[offset + 2];
            second = data[offset + 3];
            return true;
        }
        public override int Size()
        {
            return 4;
        }
        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            // Splits hour back into low then high byte, the order Parse reads.
            data[0] = (byte)(hour&0xff);
            data[1] = (byte)((hour>>8) & 0xff);
            data[2] = minute;
            data[3] = second;
            return data;
        }

        public override string ToString()
        {
            // Pads each part to two digits, e.g. hour 8, minute 5, second 0 gives "08:05:00"; an
            // hour above 99 prints all its digits.
            return string.Format("{0:00}:{1:00}:{2:00}",hour,minute,second);
        }

        public DateTime ToDateTime()
        {
            // The date comes from the current local date and only the time from this record; an
            // hour above 23 or a minute or second above 59 makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            return new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day,hour,minute,second);
        }
    }

    /// <summary>
    /// Seven 4-byte time slots followed by seven 32-bit enable values, 56 bytes in all.
    /// </summary>
    public class REBOOT_TIME_T : Bytes
    {
        public readonly TimeDef_t[] time = new TimeDef_t[7];
        public readonly int[] enable = new int[7];
        public REBOOT_TIME_T()
        {
            // Size, Parse and ToBytes all use time[0], so every slot must hold an instance before
            // they are called.
            for (int i = 0; i < time.Length; ++i)
                time[i] = new TimeDef_t();
        }

        public override bool Parse(byte[] data, int offset)
        {
            if ((data.Length - offset) < Size())
                return false;

            // Copying exactly Size() bytes lets each child parse from offset 0 of buf; each child
            // then has its 4 bytes, so their return values are not checked.
            byte[] buf = new byte[Size()];
            System.Array.Copy(data, offset, buf, 0, buf.Length);
            for (int i = 0; i < time.Length; ++i)
            {
                time[i].Parse(buf, i * time[i].Size());
            }
            // Enable values start after the 28 time bytes, so enable[i] sits at 28 + 4i, e.g.
            // enable[6] at 52..55; Bytes.BytesToInt sets the byte order.
            int enableOffset = time[0].Size() * 7;
            for (int i = 0; i < enable.Length; ++i)
            {
                enable[i] = Bytes.BytesToInt(buf, enableOffset + i*4);
            }

            return true;
        }



        public override int Size()
        {
            // 4 * 7 time bytes plus 4 * 7 enable bytes gives 56.
            return time[0].Size() * 7 + 4 * 7;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            for(int i=0;i<time.Length;++i)
            {
                System.Array.Copy(time[i].ToBytes(), 0, data, i * time[i].Size(), time[i].Size());
            }

            int enableOffset = time[0].Size() * 7;

            for (int i = 0; i < enable.Length; ++i)
            {
                Bytes.IntToBytes(enable[i], data, enableOffset+i*4);
            }

            return data;
        }
    }

    /// <summary>
    /// Same layout as REBOOT_TIME_T but with six slots: 24 time bytes, then six 32-bit enable
    /// values, 48 bytes in all.
    /// </summary>
    public class Punch_TIME_T:Bytes
    {
        public readonly TimeDef_t[] time = new TimeDef_t[6];
        public readonly int[] enable = new int[6];
        public Punch_TIME_T()
        {
            for (int i = 0; i < time.Length; ++i)
                time[i] = new TimeDef_t();
        }

        public override bool Parse(byte[] data, int offset)
        {
            if ((data.Length - offset) < Size())
                return false;

            byte[] buf = new byte[Size()];
            System.Array.Copy(data, offset, buf, 0, buf.Length);
            for (int i = 0; i < time.Length; ++i)
            {
                time[i].Parse(buf, i * time[i].Size());
            }
            // Enable values begin at byte 24, so enable[5] occupies 44..47.
            int enableOffset = time[0].Size() * 6;
            for (int i = 0; i < enable.Length; ++i)
            {
                enable[i] = Bytes.BytesToInt(buf, enableOffset + i * 4);
            }

            return true;
        }



        public override int Size()
        {
            // 24 is six enable values of 4 bytes each, giving 4 * 6 + 24 = 48.
            return time[0].Size() * 6 + 24;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            for (int i = 0; i < time.Length; ++i)
            {
                System.Array.Copy(time[i].ToBytes(), 0, data, i * time[i].Size(), time[i].Size());
            }

            int enableOffset = time[0].Size() * 6;

            for (int i = 0; i < enable.Length; ++i)
            {
                Bytes.IntToBytes(enable[i], data, enableOffset + i * 4);
            }

            return data;
        }
    }

    /// <summary>
    /// Seven Punch_TIME_T blocks back to back, 7 * 48 = 336 bytes.
    /// </summary>
    public class Punch_DAY_T : Bytes
    {
        public readonly Punch_TIME_T[] time = new Punch_TIME_T[7];

        public Punch_DAY_T()
        {
            for (int i = 0; i < time.Length; ++i)
                time[i] = new Punch_TIME_T();
        }

        public override bool Parse(byte[] data, int offset)
        {
            if ((data.Length - offset) < Size())
                return false;
            // Blocks are parsed straight from the caller's array; block i starts at offset + 48i,
            // e.g. block 2 at offset + 96. The single length check above guarantees each block its
            // 48 bytes.
            for (int i = 0; i < time.Length; ++i)
            {
                time[i].Parse(data, offset+i * time[i].Size());
            }

            return true;
        }

        public override int Size()
        {
            return time[0].Size() * 7;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            for (int i = 0; i < time.Length; ++i)
            {
                // Each block's 48 bytes land at 48i, mirroring Parse.
                System.Array.Copy(time[i].ToBytes(), 0, data, i * time[i].Size(), time[i].Size());
            }

            return data;
        }
    }

    /// <summary>
    /// A flat 116-byte settings record; every public field maps to a fixed offset set out in Parse
    /// and ToBytes.
    /// </summary>
    public class OtherParam_T : Bytes
    {
        public byte Relay_Delay;
        public byte keyVol;
        public byte audioTipVol;
        public byte protectionAlarm;
        public byte doorbell;
        public byte vaildInput;
        public byte invaildInput;
        public byte workMode;
        public byte jpegSize;

        public byte FaceRecognitionMode = 0;
        public byte AttendanceTimeInterval = 0;
        public byte Sensitivity = 0; // 活体检测级别
        public byte enable_SnapJpeg = 0; // 打卡保存抓拍图片

        public byte enableUploadJpeg = 0; //打卡上传抓拍图片  
        public byte recordTimeUpload = 0;
        public byte FaceSimilarity = 0;
        public byte offWorkMode = 0;

        public byte enableAudioTips = 0;
        public byte enableTextTips = 0;
        public byte enableDispQrcode = 0;
        public byte enableQrcodeRecognition = 0;

        public byte enableKeyboard = 0;
        public byte enableTouch = 0;
        public byte res = 0;

        /// <summary>
        /// Stored as 4-byte integers at offsets 24 and 28, between the first 24 single-byte
        /// settings and the next group at 32.
        /// </summary>
        public int cameraOffset_x = 0;
        public int cameraOffset_y = 0;
        public byte CardOrder = 0;
        public byte wgFormat = 0;
        public byte _3G_4G_enable = 0;
        public byte advertEnable = 0;
        public byte mesageDisplay = 0;
        public byte cardNumDisplay = 0;
        public byte cardFormatDisplay = 0;
        public byte res2 = 0;

        /// <summary>
        /// Raw 4-byte values at offsets 40 and 44, read and written as eight hex digits by the get
        /// and set helpers below.
        /// </summary>
        public readonly byte[] addCard = new byte[4];
        public readonly byte[] delCard = new byte[4];
        public int Human_machine_distance = 0; // 人机距离 
        public int autoUpdateTime = 0; // 设备自动更新在线时间
        public int rotate_angle = 0;
        public int ManyPeople = 0; // 一脸通行人数


        public int wgOutOrder = 0;
        public int wgHightTime = 0;
        public int wgLowTime = 0;

        /// <summary>
        /// Bytes 76..79 are read into these fields and written back as they are, so a
        /// read-modify-write cycle preserves them.
        /// </summary>
        public byte res3 = 0;
        public byte res4 = 0;
        public byte res5 = 0;
        public byte res6 = 0;

        public int liveDetectFace = 0; // 在线活体检测



        //蓝牙的设备名称
        public readonly byte[] bluetoothName = new byte[16];
        //蓝牙的设备密码
        public readonly byte[] bluetoothPwd = new byte[16];


        public string getAddCard()
        {
            // Gives eight uppercase hex digits, e.g. {0x0A,0x1B,0x2C,0x3D} becomes "0A1B2C3D", the
            // form setAddCard takes back.
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", addCard[0], addCard[1], addCard[2], addCard[3]);
        }

        public void setAddCard(string card)
        {
            // Strings that are not exactly eight characters are ignored. A null card throws
            // NullReferenceException, and a non-hex pair makes int.Parse throw FormatException,
            // which is not caught here; pairs already stored before that keep their new values.
            if (card.Length == 8)
            {
                for (int i = 0; i < card.Length; i += 2)
                {
                    addCard[i / 2] = (byte)int.Parse(card.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                }
            }
        }

        public string getDelCard()
        {
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", delCard[0], delCard[1], delCard[2], delCard[3]);
        }

        public void setDelCard(string card)
        {
            // Same rules as setAddCard, applied to delCard.
            if (card.Length == 8)
            {
                for (int i = 0; i < card.Length; i += 2)
                {
                    delCard[i / 2] = (byte)int.Parse(card.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                }
            }
        }

        public string getBluetoothName()
        {
            return Bytes.ToString(bluetoothName);
        }

        public void setBluetoothName(string name)
        {
            // Encodes as UTF-8, clears the field, then copies at most 16 bytes. A longer name is
            // cut rather than refused, e.g. a 20-byte name keeps its first 16 bytes with no
            // trailing zero.
            if (!string.IsNullOrEmpty(name))
            {
                byte[] buffer = UTF8Encoding.UTF8.GetBytes(name);
                Array.Clear(bluetoothName, 0, bluetoothName.Length);
                Array.Copy(buffer, bluetoothName, Math.Min(buffer.Length, bluetoothName.Length));
            }
        }

        public string getBluetoothPwd()
        {
            // Formats all 16 bytes as 32 hex digits. There is no setter, so the field changes only
            // through Parse.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bluetoothPwd.Length; i++)
            {
                builder.Append(bluetoothPwd[i].ToString("X2"));
            }
            return builder.ToString();
        }

        public override bool Parse(byte[] data, int offset)
        {
            if (true == (data.Length - offset) < Size())
            {
                return false;
            }
            // Copying exactly 116 bytes into buf lets the offsets below be positions within the
            // record itself.
            byte[] buf = new byte[Size()];
            System.Array.Copy(data, offset, buf, 0, buf.Length);
            Relay_Delay = buf[0];
            keyVol = buf[1];
            audioTipVol = buf[2];
            protectionAlarm = buf[3];
            doorbell = buf[4];
            vaildInput = buf[5];
            invaildInput = buf[6];
            workMode = buf[7];
            jpegSize = buf[8];
            FaceRecognitionMode = buf[9];
            AttendanceTimeInterval = buf[10];
            Sensitivity = buf[11];
            enable_SnapJpeg = buf[12];
            enableUploadJpeg = buf[13];
            recordTimeUpload = buf[14];
            FaceSimilarity = buf[15];
            offWorkMode = buf[16];
            enableAudioTips = buf[17];
            enableTextTips = buf[18];
            enableDispQrcode = buf[19];
            enableQrcodeRecognition = buf[20];
            enableKeyboard = buf[21];
            enableTouch = buf[22];
            res = buf[23];
            // The two 4-byte integers occupy 24..27 and 28..31 and are decoded by
            // Bytes.BytesToInt, whose byte order applies to every integer in this record.
            cameraOffset_x = Bytes.BytesToInt(buf,0 + 24);
            cameraOffset_y = Bytes.BytesToInt(buf,0 + 28);
            CardOrder = buf[32];
            wgFormat = buf[33];
            _3G_4G_enable = buf[34];
            advertEnable = buf[35];
            mesageDisplay = buf[36];
            cardNumDisplay = buf[37];
            cardFormatDisplay = buf[38];
            res2 = buf[39];
            System.Array.Copy(buf, 40, addCard, 0, 4);
            System.Array.Copy(buf, 40 + 4, delCard, 0, 4);
            // Seven 4-byte integers fill 48..75, ending where the reserved bytes res3..res6 begin.
            Human_machine_distance = Bytes.BytesToInt(buf,48);
            autoUpdateTime = Bytes.BytesToInt(buf,52);
            rotate_angle = Bytes.BytesToInt(buf,56);
            ManyPeople = Bytes.BytesToInt(buf,60);

            wgOutOrder = Bytes.BytesToInt(buf,64);
            wgHightTime = Bytes.BytesToInt(buf,68);
            wgLowTime = Bytes.BytesToInt(buf,72);

            res3 = buf[76];
            res4 = buf[77];
            res5 = buf[78];
            res6 = buf[79];

            liveDetectFace = Bytes.BytesToInt(buf,80);
            // The Bluetooth name takes 84..99 and the password 100..115, ending exactly at Size().
            System.Array.Copy(buf,84,bluetoothName,0,16);
            System.Array.Copy(buf,100,bluetoothPwd,0,16);
            return true;
        }

        public override int Size()
        {
            // 116 is the end of bluetoothPwd: 84 + 16 + 16.
            return 116;
        }

        public override byte[] ToBytes()
        {
            // Writes every offset Parse reads, using the matching IntToBytes helper, so
            // Parse(ToBytes()) restores every field.
            byte[] buf = new byte[Size()];
            buf[0] = Relay_Delay;
            buf[1] = keyVol;
            buf[2] = audioTipVol;
            buf[3] = protectionAlarm;
            buf[4] = doorbell;
            buf[5] = vaildInput;
            buf[6] = invaildInput;
            buf[7] = workMode;
            buf[8] = jpegSize;
            buf[9] = FaceRecognitionMode;
            buf[10] = AttendanceTimeInterval;
            buf[11] = Sensitivity;
            buf[12] = enable_SnapJpeg;
            buf[13] = enableUploadJpeg;
            buf[14] = recordTimeUpload;
            buf[15] = FaceSimilarity;
            buf[16] = offWorkMode;
            buf[17] = enableAudioTips;
            buf[18] = enableTextTips;
            buf[19] = enableDispQrcode;
            buf[20] = enableQrcodeRecognition;
            buf[21] = enableKeyboard;
            buf[22] = enableTouch;
            buf[23] = res;
            Bytes.IntToBytes(cameraOffset_x,buf,24);
            Bytes.IntToBytes(cameraOffset_y,buf, 28);
            buf[32] = CardOrder;
            buf[33] = wgFormat;
            buf[34] = _3G_4G_enable;
            buf[35] = advertEnable;
            buf[36] = mesageDisplay;
            buf[37] = cardNumDisplay;
            buf[38] = cardFormatDisplay;
            buf[39] = res2;
            System.Array.Copy(addCard, 0, buf,40, 4);
            System.Array.Copy(delCard, 0, buf, 44,4);
            Bytes.IntToBytes(Human_machine_distance,buf,48);
            Bytes.IntToBytes(autoUpdateTime,buf,52);
            Bytes.IntToBytes(rotate_angle,buf,56);
            Bytes.IntToBytes(ManyPeople,buf,60);

            Bytes.IntToBytes(wgOutOrder, buf, 64);
            Bytes.IntToBytes(wgHightTime, buf, 68);
            Bytes.IntToBytes(wgLowTime, buf, 72);

            buf[76] = res3;
            buf[77] = res4;
            buf[78] = res5;
            buf[79] = res6;
            Bytes.IntToBytes(liveDetectFace, buf, 80);
            System.Array.Copy(bluetoothName,0,buf,84,16);
            System.Array.Copy(bluetoothPwd,0,buf,100,16);

            return buf;
        }
    }

    /// <summary>
    /// Four IPv4 octets kept in dotted order in ucData1..ucData4, but stored on the wire in reverse
    /// order.
    /// </summary>
    public class IPAddrDef_T:Bytes
    {
        public byte ucData1 = 0;
        public byte ucData2 = 0;
        public byte ucData3 = 0;
        public byte ucData4 = 0;

        public override bool Parse(byte[] data, int offset)
        {
            if ((data.Length - offset) < Size())
                return false;
            ucData1 = data[offset+3];
            ucData2 = data[offset+2];
            ucData3 = data[offset+1];
            ucData4 = data[offset];
            return true;
        }

        /// <summary>
        /// Needs exactly four dot-separated parts. A non-numeric part, or one outside 0..255, makes
        /// byte.Parse throw, and the method then returns false. Parts already assigned before the
        /// failing one keep their new values.
        /// </summary>
        public bool Parse(string ipaddress)
        {
            // A null argument throws here, before the try. A string without exactly four parts,
            // e.g. "192.168.1", returns false with no field changed.
            string[] values = ipaddress.Split('.');
            if (values.Length == 4)
            {
                try
                {
                    ucData1 = byte.Parse(values[0]);
                    ucData2 = byte.Parse(values[1]);
                    ucData3 = byte.Parse(values[2]);
                    ucData4 = byte.Parse(values[3]);
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }
        public override int Size()
        {
            return 4;
        }
        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            data[3] = ucData1;
            data[2] = ucData2;
            data[1] = ucData3;
            data[0] = ucData4;

            return data;
        }
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}",ucData1,ucData2,ucData3,ucData4);
        }
    }

    /// <summary>
    /// 读卡器参数(发卡记录/下发卡号)：用 MSP_CMD_GET_SEND_CARD (70，应答71) 读取，
    /// 用 MSP_CMD_WRITE_SEND_CARD (72，应答73) 写入。格式由设备定义，按收到的数据整体保存并原样写回。
    /// </summary>
    public class SendCardParam_T : Bytes
    {
        /// <summary>
        /// Starts empty, so before any Parse, Size() is 0 and ToBytes returns an empty array.
        /// </summary>
        public byte[] param = new byte[0];

        public override bool Parse(byte[] data, int offset)
        {
            // Keeps every byte from offset to the end, with no minimum length. An offset equal to
            // data.Length stores an empty payload and returns true; an offset past the end returns
            // false and leaves param as it was.
            if (data.Length < offset)
                return false;
            param = new byte[data.Length - offset];
            Array.Copy(data, offset, param, 0, param.Length);
            return true;
        }

        public override int Size()
        {
            return param.Length;
        }

        public override byte[] ToBytes()
        {
            // Returns a copy, so changes to the result do not alter param.
            return (byte[])param.Clone();
        }
    }

    /// <summary>
    /// 上下班参数(通行记录)：用 MSP_CMD_GET_POST_RECORD (74，应答75) 读取，
    /// 用 MSP_CMD_WRITE_POST_RECORD (76，应答77) 写入。与 SendCardParam_T 一样按设备发来的数据整体保存。
    /// </summary>
    public class PostRecordParam_T : Bytes
    {
        public byte[] param = new byte[0];

        public override bool Parse(byte[] data, int offset)
        {
            // Same rule as SendCardParam_T.Parse: everything after offset is kept, an empty
            // remainder is accepted, and only an offset past the end fails.
            if (data.Length < offset)
                return false;
            param = new byte[data.Length - offset];
            Array.Copy(data, offset, param, 0, param.Length);
            return true;
        }

        public override int Size()
        {
            return param.Length;
        }

        public override byte[] ToBytes()
        {
            // A copy, as in SendCardParam_T, so the stored payload stays separate from the
            // caller's array.
            return (byte[])param.Clone();
        }
    }

    /// <summary>
    /// 重启设备(广播命令8)：只有设备ID，格式同 ChangeDeviceAddr_T，12字节，不足以\0填充。
    /// </summary>
    public class Reboot_T : Bytes
    {
        public readonly byte[] devId = new byte[12];  /* 设备ID,长度为12字符，不足12字符以\0填充 */

        public void seDevId(string devId)
        {
            // Null or empty ids change nothing. An id that encodes to 12 or more bytes under
            // Encoding.Default is dropped, which leaves at least one trailing zero in any stored
            // id.
            if (!string.IsNullOrEmpty(devId))
            {
                byte[] n = Encoding.Default.GetBytes(devId);
                if (n.Length < this.devId.Length)
                {
                    Array.Clear(this.devId, 0, this.devId.Length);
                    Array.Copy(n, this.devId, n.Length);
                }
            }
        }

        public override bool Parse(byte[] data, int offset)
        {
            // Needs 12 bytes after offset; with fewer, devId is left unchanged and false is
            // returned.
            if ((data.Length - offset) < Size())
                return false;
            Array.Copy(data, offset, devId, 0, devId.Length);
            return true;
        }

        public override int Size()
        {
            return devId.Length;
        }

        public override byte[] ToBytes()
        {
            // Returns a fresh 12-byte copy, so later changes through seDevId do not affect arrays
            // already produced.
            byte[] data = new byte[Size()];
            Array.Copy(devId, data, devId.Length);
            return data;
        }
    }

}
