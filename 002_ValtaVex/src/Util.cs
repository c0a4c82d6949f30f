/*
 * Static helpers shared across the program: an opt-in log writer for hex bytes and text,
 * conversions between hex strings, numbers, serials and timestamps, file and config housekeeping,
 * and a string cipher for stored values. Ept4Database and Dpt4Database share one key and IV, which
 * whichever runs first loads once from n3k_comm.dll through getKDB and getIVDB. BuildSessionId and
 * TransSessionId are built on that cipher pair. Logging writes nothing until StartLog has set the
 * shared debug flag. The file also declares the result, key and record enums and the callback
 * interfaces that device and log events are reported through.
 */
using System;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Configuration;
using System.Text;
using System.Web.Script.Serialization;

namespace ValtaVex
{


    /// <summary>
    /// Outcome reported through IMqttCallback.onFaceAction for a register or delete face command.
    /// </summary>
    public enum FaceActionResult
    {
        Success = 0,
        Fail = 1,
        Timeout = 2,
        Repeat = 3
    }

    /// <summary>
    /// Implemented by whatever reacts to device connection, face command, data transfer, record and
    /// verification events; every member receives the serial of the device concerned.
    /// </summary>
    public interface IMqttCallback
    {
        /// <summary>
        /// 设备接入成功
        /// </summary>
        /// <param name="serial">设备序列号，不带前缀</param>
        void onDeviceConnected(string serial);

        /// <summary>
        /// 设备离线
        /// </summary>
        /// <param name="serial">设备序列号</param>
        void onDeviceDisconnected(string serial);

        /// <summary>
        /// 设备注册人脸操作结果
        /// </summary>
        /// <param name="serial">设备序列号，不带前缀</param>
        /// <param name="cmd">
        /// Constants.REGISTER_USER_FACE
        /// Constants.DELETE_USER_FACE
        /// Constants.DELETE_DEVICE_FACE
        /// </param>
        /// <param name="result">操作结果</param>
        void onFaceAction(string serial, int cmd, FaceActionResult result);

        /// <summary>
        /// 拉取数据完成
        /// </summary>
        /// <param name="serial">设备序列号，不带前缀</param>
        void onDataDownloaded(string serial, int traceCount);

        /// <summary>
        /// 上传数据完成
        /// </summary>
        /// <param name="serial">设备序列号，不带前缀</param>
        void onDataUploaded(string serial, int traceCount);

        /// <summary>
        /// 收到验证记录
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="record"></param>
        void onRecordReceived(string serial, RecordData record);

        /// <summary>
        ///  验证失败
        /// </summary>
        /// <param name="member"></param>
        void onVerifyError(string serial, UserMemberAdd member);

        /// <summary>
        ///  设备验证成功，收到加人指令
        /// </summary>
        void onVerifyComplete(string serial);
    }

    public interface ILogCallback
    {
        /// <summary>
        ///  消息输出
        /// </summary>
        /// <param name="content"></param>
        void OnAddLog(IServer server, string content, string header = "");
    }

    /// <summary>
    /// Values are explicit and not contiguous (1 to 4, 8, 10, 13), so casting an integer outside
    /// this set gives an unnamed value rather than an error.
    /// </summary>
    public enum KeyType
    {
        /// <summary>
        /// 身份证号
        /// </summary>
        IdentityId = 1,
        /// <summary>
        /// 密码
        /// </summary>
        Password = 2,
        /// <summary>
        /// 卡号
        /// </summary>
        CardNo = 3,
        /// <summary>
        /// 指纹id
        /// </summary>
        FingerPrintId = 4,
        /// <summary>
        /// 人脸id
        /// </summary>
        FaceId = 8,
        /// <summary>
        /// 读头卡号
        /// </summary>
        ReaderFaceId = 10,
        /// <summary>
        /// 电梯卡号
        /// </summary>
        LiftCardNo = 13
    }

    public enum MessageType
    {
        Text = 0,
        Audio = 1,
        Video = 2
    }

    /// <summary>
    /// Values 1 to 6 and 15 to 18 are fixed explicitly, with a gap between the two groups.
    /// </summary>
    public enum RecordType
    {
        CardNo = 1,
        IdentityId = 2,
        BluetoothCardNo = 3,
        Password = 4,
        FingerPrintId = 5,
        FaceId = 6,
        TempNotExists = 15,
        TempDownError = 16,
        TempFileError = 17,
        TempUpError = 18,
    }

    public delegate void ShowMessageBox(string msg, string caption);

    public partial class Util
    {
        /// <summary>
        /// Writes into the buffer at k; both cipher methods pass a 16-byte buffer and copy 16 bytes
        /// back as the IV.
        /// </summary>
        [DllImportAttribute("n3k_comm.dll", EntryPoint = "getIVDB", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getIVDB(IntPtr k);
        [DllImportAttribute("n3k_comm.dll", EntryPoint = "getKDB", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getKDB(IntPtr k);

        /// <summary>
        /// Shared switch for every SaveLog overload; it starts false, so logging costs only this
        /// check, and only StartLog sets it.
        /// </summary>
        static bool debug = false;
        public static void StartLog()
        {
            // Removes the previous log so the session starts with an empty file; File.Delete
            // ignores a missing file but throws if log_path does not exist, and in that case debug
            // stays false.
            File.Delete(Constants.log_path + "\\ValtaVex.log");
            debug = true;
        }
        public static void SaveLog(byte[] data)
        {
            SaveLog("", data);
        }
        /// <summary>
        /// Appends one line per call: time, header, byte count padded to four digits, then each
        /// byte as two uppercase hex digits and a space, so header "RX" with bytes 01 AB reads
        /// "HH:mm:ss RX 0002 01 AB ". The file is opened and closed on every call, and
        /// FileShare.ReadWrite lets a viewer or another writer hold it open meanwhile.
        /// </summary>
        public static void SaveLog(string header, byte[] data, string logfile = "ValtaVex.log")
        {
            if (!debug) return;
            using (FileStream fs = new FileStream(Constants.log_path + "\\" + logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                StringBuilder code = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    code.AppendFormat("{0:X2} ", data[i]);
                }
                string info = DateTime.Now.ToString("HH:mm:ss") + " " + header + " " + string.Format("{0:0000}", data.Length) + " " + code.ToString() + "\r\n";
                byte[] logData = System.Text.Encoding.UTF8.GetBytes(info);
                fs.Write(logData, 0, logData.Length);
            }
        }

        public static void SaveLog(string data)
        {
            SaveLog("", data);
        }
        /// <summary>
        /// Uses the same line layout as the byte overload, but the count is data.Length in
        /// characters and the text is written as is; a null data throws when debug is on.
        /// </summary>
        public static void SaveLog(string header, string data, string logfile = "ValtaVex.log")
        {
            if (!debug) return;
            using (FileStream fs = new FileStream(Constants.log_path + "\\" + logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                string info = DateTime.Now.ToString("HH:mm:ss") + " " + header + " " + string.Format("{0:0000}", data.Length) + " " + data + "\r\n";
                byte[] logData = System.Text.Encoding.UTF8.GetBytes(info);
                fs.Write(logData, 0, logData.Length);
            }
        }




        #region 弹出消息




        /// <summary>
        /// Shows a modal dialog and blocks the calling thread until the user answers, returning
        /// DialogResult.Yes or DialogResult.No.
        /// </summary>
        public static DialogResult ShowYesNo(string text, string caption = "提示")
        {
            return MessageBox.Show(text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
        #endregion
        /// <summary>
        /// Hashes the whole file and returns 32 lowercase hex characters; any failure, such as a
        /// missing file or one open for writing elsewhere, returns null instead of throwing, so
        /// callers must check for null.
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);
                    file.Close();

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        sb.Append(retVal[i].ToString("x2"));
                    }

                    return sb.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 取设备ID，去掉前缀
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public static string GetDeviceId(string mac)
        {
            // Strips the prefix only once and only at the start; a mac without it comes back
            // unchanged, and a null mac throws.
            if (mac.StartsWith(Constants.device_id_prefix))
            {
                return mac.Substring(Constants.device_id_prefix.Length);
            }
            return mac;
        }
        /// <summary>
        /// 获取给定时间所在月份的月份数
        /// </summary>
        /// <param name="date1"></param>
        /// <param name="date2"></param>
        /// <returns></returns>
        public static Int32 GetMonthSpan(DateTime date1, DateTime date2)
        {
            // Counts calendar month boundaries and ignores days, so the last day of one month to
            // the first day of the next gives 1, and a date2 earlier than date1 gives a negative
            // result.
            return (date2.Year - date1.Year) * 12 + (date2.Month - date1.Month);
        }



        /// <summary>
        /// yyyymmddhhmiss to Timestamp(s) int64
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static long GetUTCSecondsFromYmdHis(string input)
        {
            // Expects at least 14 digits at fixed positions (year 0 to 3, month 4 to 5, day 6 to
            // 7, hour 8 to 9, minute 10 to 11, second 12 to 13); a shorter string throws
            // ArgumentOutOfRangeException, and an impossible date throws from the DateTime
            // constructor.
            int year = int.Parse(input.Substring(0, 4));
            int month = int.Parse(input.Substring(4, 2));
            int day = int.Parse(input.Substring(6, 2));
            int hour = int.Parse(input.Substring(8, 2));
            int minute = int.Parse(input.Substring(10, 2));
            int second = int.Parse(input.Substring(12, 2));

            // The parsed time has unspecified kind, so ToUniversalTime treats it as local; on a
            // machine at UTC+8 a time of 08:00:00 becomes 00:00:00 UTC before the epoch difference
            // is truncated to whole seconds.
            return (long)(new DateTime(year, month, day, hour, minute, second).ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        /// <summary>
        ///  Timestamp(s) int64 to DateTime
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public static DateTime UtcSecondsToDateTime(long timestamp)
        {
            // Reverses GetUTCSecondsFromYmdHis: the epoch is marked UTC so that ToLocalTime shifts
            // the result into the machine's zone, and 0 gives the epoch in local time.
            var dateTimeStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dateTimeStart = dateTimeStart.AddSeconds(timestamp).ToLocalTime();
            return dateTimeStart;
        }

        public static Boolean IsEmpty(String str)
        {
            // Only null and the empty string count as empty; whitespace such as " " returns false.
            if (string.IsNullOrEmpty(str)) return true;
            else if (str == "") return true;
            else return false;
        }

        /// <summary>
        /// 替换掉单引号，防止SQL注入
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GetSqlString(string str)
        {
            // Doubles every single quote so the text can sit inside a quoted SQL literal, e.g.
            // O'Neil becomes O''Neil; a null str throws.
            return str.Replace("'", "''");
        }


        /// <summary>
        /// 序列号转整形数值
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public static long SerialToInt(string serial)
        {
            // Converts only 5-character serials: one leading character followed by four Base64
            // characters that decode to exactly three bytes. Any other length returns 0.
            if (serial.Length != 5) return 0;

            // $ and @ stand in for / and + in the serial, so they are mapped back before decoding;
            // invalid Base64 throws FormatException.
            serial = serial.Replace('$', '/').Replace('@', '+');
            byte[] hex = Convert.FromBase64String(serial.Substring(1));

            if (serial.StartsWith("G") || serial.StartsWith("W"))
            {
                // For G or W serials the three bytes form a little-endian 24-bit value, e.g. bytes
                // 01 02 03 give 0x030201 = 197121.
                return hex[0] + (hex[1] << 8) + (hex[2] << 16);
            }
            else
            {
                // Otherwise the first character must be a hex digit and fills bits 24 and up, so
                // "1AAAA" (bytes 00 00 00) gives 1 << 24 = 16777216; a non-hex first character
                // throws FormatException.
                long mac = HexToLong(serial.Substring(0, 1));
                return hex[0] + (hex[1] << 8) + (hex[2] << 16) + (mac << 24);
            }
        }




        /// <summary>
        /// object转float
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static float ObjectToFloat(object obj)
        {
            // Null and DBNull map to 0; otherwise the text form is parsed as a float with the
            // current culture, then as a boolean, so "True" gives 1, "False" gives 0 and anything
            // else gives 0.
            if (obj == null || Convert.IsDBNull(obj)) return 0F;
            float result;
            if (!float.TryParse(obj.ToString(), out result))
            {
                bool ret;
                if (!bool.TryParse(obj.ToString(), out ret))
                {
                    return 0F;
                }
                else return ret ? 1 : 0;
            }
            else return result;
        }

        /// <summary>
        /// object转string
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ObjectToString(object obj)
        {
            // Null and DBNull both become the empty string; other values use their own ToString.
            if (!Convert.IsDBNull(obj) && obj != null)
            {
                return obj.ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// 16进制字符串转long,useTry为true时转换错误返回0
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static long HexToLong(string input, bool useTry = false)
        {
            // With useTry, a failed parse is written to debug output and 0 is returned, which
            // callers cannot tell apart from input "0". Without it, FormatException or
            // OverflowException reaches the caller. HexNumber rejects a 0x prefix and signs; "FF"
            // gives 255, and "FFFFFFFFFFFFFFFF" gives -1.
            if (useTry)
            {
                long result;
                if (Int64.TryParse(input, NumberStyles.HexNumber, null, out result))
                {
                    return result;
                }
                else
                {
                    Debug.WriteLine("Hex转换失败，值为0");
                    return 0;
                }
            }
            else
            {
                return Int64.Parse(input, NumberStyles.HexNumber);
            }
        }

        /// <summary>
        /// 16进制字符串转int,直接转换，用户需处理转换错误异常
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static int HexToInt(string input)
        {
            // Accepts up to eight hex digits with no 0x prefix; "7FFFFFFF" gives 2147483647 and
            // "FFFFFFFF" gives -1.
            return Int32.Parse(input, NumberStyles.HexNumber);
        }

        /// <summary>
        /// 16进制字符串转long,若转换错误则返回false
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool TryHexToLong(string input, out long result)
        {
            // Parses like HexToLong but reports failure through the return value; result is 0 when
            // it returns false.
            return Int64.TryParse(input, NumberStyles.HexNumber, null, out result);
        }

        /// <summary>
        /// 16进制字符串转int,若转换错误则返回false
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool TryHexToInt(string input, out int result)
        {
            return Int32.TryParse(input, NumberStyles.HexNumber, null, out result);
        }
        public static string BuildSessionId(long userId)
        {
            //取当前UTC时间
            long timestamp = GetUTCSeconds();
            // X8 pads to eight uppercase hex digits, e.g. userId 255 gives 000000FF.
            // TransSessionId splits the decrypted text at fixed offsets 0 to 7 and 8 to 15, so
            // userId and timestamp must each be non-negative and fit in 32 bits, or the split
            // lands in the wrong place.
            string _userid = userId.ToString("X8");
            string _time = timestamp.ToString("X8");
            // The 16-character plain text is encrypted and then Base64-encoded, so the session id
            // does not show the user number in readable form.
            return Ept4Database(_userid + _time);
        }

        public static void TransSessionId(string sessionId, ref long userId, ref long timestamp)
        {
            // Decrypts with the shared key and IV and reads the two 8-digit hex fields back; a
            // string that BuildSessionId did not produce throws from Base64 decoding, the
            // decryptor or Substring.
            string code = Dpt4Database(sessionId);
            userId = Util.HexToLong(code.Substring(0, 8));
            timestamp = Util.HexToLong(code.Substring(8, 8));
        }






        public static void SetSelfSettings(string key, string value)
        {
            //设置配置文件
            Configuration config = ConfigurationManager.OpenExeConfiguration(Application.ExecutablePath);
            // Settings[key] returns null for a key absent from appSettings, so the key must
            // already exist or this line throws NullReferenceException.
            config.AppSettings.Settings[key].Value = value;
            // Modified writes only changed settings back to the executable's .config file;
            // RefreshSection then drops the cached section so that
            // ConfigurationManager.AppSettings returns the new value.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
        public static void DeleteDirectory(string path)
        {
            // Deletes recursively; any failure, such as a file in use, is swallowed, so the
            // directory may still exist afterwards.
            if (Directory.Exists(path))
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch (Exception)
                {
                }
            }
        }
        public static void DeleteFile(string path)
        {
            // A failed delete is swallowed, so the file may still exist afterwards.
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
        }
        public static void DeleteFaceFile(string serial, long faceId)
        {
            // Face files are named by the face id as eight uppercase hex digits under
            // device\serial, e.g. faceId 26 gives 0000001A.jpg. The .jpg and .bin files are
            // removed independently, and a missing one is skipped.
            string path = Constants.ftp_root + Constants.path_spliter_str + string.Format(@"device\{0}\{1:X8}.jpg", serial, faceId);
            DeleteFile(path);

            path = Constants.ftp_root + Constants.path_spliter_str + string.Format(@"device\{0}\{1:X8}.bin", serial, faceId);
            DeleteFile(path);
        }

        /// <summary>
        /// Key and IV shared by both cipher methods; they stay null until the first call of either
        /// loads them, and are then reused for the life of the process.
        /// </summary>
        private static byte[] Key4Database = null;
        private static byte[] IV4Database = null;
        /// <summary>
        /// 数据库解密
        /// </summary>
        /// <param name="StrInput"></param>
        /// <returns></returns>
        public static string Dpt4Database(string StrInput)
        {
            string str = "";
            try
            {
                if (Key4Database == null)
                {
                    // Each native call writes into a 16-byte unmanaged buffer; the bytes are
                    // copied into managed arrays and the buffers are freed before any data is
                    // processed, giving a 128-bit key and a 128-bit IV.
                    IntPtr kMemStr = Marshal.AllocHGlobal(16);   //非托管内存申请具体字节组成的字符串
                    IntPtr kivMemStr = Marshal.AllocHGlobal(16);
                    int a = getKDB(kMemStr);
                    int b = getIVDB(kivMemStr);
                    Key4Database = new byte[16];
                    Marshal.Copy(kMemStr, Key4Database, 0, 16);  //把Dll返回的非托管字符串 转为 托管字符串
                    IV4Database = new byte[16];
                    Marshal.Copy(kivMemStr, IV4Database, 0, 16);
                    Marshal.FreeHGlobal(kMemStr);  //释放非托管申请的内存
                    Marshal.FreeHGlobal(kivMemStr);
                }
                byte[] byteArray;

                // The input passes through SetObjToStr and must then be Base64; an empty decode
                // returns the empty string without using the cipher.
                byteArray = Convert.FromBase64String(SetObjToStr(StrInput));
                if (byteArray.Length == 0)
                {
                    return str;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    // RijndaelManaged keeps its defaults here (128-bit block, CBC mode, PKCS7
                    // padding), so text round-trips only with the same key, IV and settings that
                    // Ept4Database uses.
                    using (RijndaelManaged des = new RijndaelManaged())
                    {
                        CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(Key4Database, IV4Database), CryptoStreamMode.Write);
                        cs.Write(byteArray, 0, byteArray.Length);
                        // FlushFinalBlock checks and strips the padding; ciphertext of the wrong
                        // length, or made with another key, usually throws CryptographicException,
                        // which the catch rethrows unchanged.
                        cs.FlushFinalBlock();
                        // Bytes are read back with the system's default ANSI code page, matching
                        // Ept4Database, so text encrypted on a machine with another code page can
                        // decode to different characters.
                        return Encoding.Default.GetString(ms.ToArray());
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 数据库加密
        /// </summary>
        /// <param name="StrInput"></param>
        /// <returns></returns>
        public static string Ept4Database(string StrInput)
        {
            try
            {
                // Same lazy load as in Dpt4Database; whichever method runs first fills the shared
                // key and IV.
                if (Key4Database == null)
                {
                    IntPtr kMemStr = Marshal.AllocHGlobal(16);
                    IntPtr kivMemStr = Marshal.AllocHGlobal(16);
                    int a = getKDB(kMemStr);
                    int b = getIVDB(kivMemStr);
                    Key4Database = new byte[16];
                    Marshal.Copy(kMemStr, Key4Database, 0, 16);
                    IV4Database = new byte[16];
                    Marshal.Copy(kivMemStr, IV4Database, 0, 16);
                    Marshal.FreeHGlobal(kMemStr);
                    Marshal.FreeHGlobal(kivMemStr);
                }
                byte[] byteArray;

                // Plain text becomes bytes with Encoding.Default, the same code page that
                // Dpt4Database reads with; characters outside that code page are replaced before
                // encryption.
                byteArray = Encoding.Default.GetBytes(SetObjToStr(StrInput));

                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged des = new RijndaelManaged())
                    {
                        CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(Key4Database, IV4Database), CryptoStreamMode.Write);
                        cs.Write(byteArray, 0, byteArray.Length);
                        cs.FlushFinalBlock();
                        // The ciphertext is Base64-encoded so it can be stored as text. With PKCS7
                        // padding it is a whole number of 16-byte blocks, e.g. a 16-byte session
                        // plain text gives 32 cipher bytes and 44 Base64 characters.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
