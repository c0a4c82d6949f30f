/*
 * Static helpers with no shared state: message boxes (including one that runs on a form's thread),
 * listing local IPv4 addresses and matching them to an address, Unix-epoch seconds, byte-limited
 * truncation, a compact serial encoding, lenient object-to-number and object-to-string conversion,
 * JSON through JavaScriptSerializer, and opening Explorer. GetLocalIpList produces the list that
 * GetValidIp searches for the local address sharing the first three octets of a given IP.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValtaVex
{
    public partial class Util
    {

        public static void ShowTip(Form frm, string msg, string caption)
        {
            // Control.Invoke runs the two-string ShowTip overload on the form's UI thread and
            // blocks the caller until the box is closed, so it can be called from a worker thread.
            frm.Invoke(new ShowMessageBox(ShowTip), new object[] { msg, caption });
        }

        

        /// <summary>
        /// 获取本机所有IP
        /// </summary>
        public static List<string> GetLocalIpList()
        {
            List<string> iplist = new List<string>();
            // An empty host name resolves to this machine's own addresses; IPv6 entries are then
            // dropped by the family check.
            IPAddress[] addrs = Dns.GetHostAddresses("");
            foreach (IPAddress ip in addrs)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    string strIp = ip.ToString();
                    if (strIp.IndexOf('.') == -1)
                        continue;

                    if (strIp.Split('.').Length == 4)
                    {
                        iplist.Add(strIp);
                    }
                }
            }
            return iplist;
        }
        /// <summary>
        /// Returns ip itself if it is in the list, otherwise the first list entry whose first three
        /// octets prefix it, otherwise null.
        /// </summary>
        public static string GetValidIp(List<string> iplist, string ip)
        {
            //判断配置里面能否匹配,完全匹配
            for (int i = 0; i < iplist.Count; i++)
            {
                if (iplist[i] == ip)
                    return ip;
            }

            for (int i = 0; i < iplist.Count; i++)
            {
                string[] arr = iplist[i].Split('.');
                string localIp = String.Join(".", new string[] { arr[0], arr[1], arr[2], "" });
                if (ip.StartsWith(localIp))
                    return iplist[i];
            }

            return null;
        }

        /// <summary>
        /// 显示错误提示
        /// </summary>
        public static void ShowError(string text, string caption = "提示")
        {
          MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// 显示提示
        /// </summary>
        public static void ShowTip(string text, string caption = "提示")
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK);
        }

        public static void ShowTip(string text, MessageBoxIcon icon, string caption = "提示")
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK,icon);
        }


        /// <summary>
        /// 显示询问
        /// </summary>
        public static DialogResult ShowQuestion(string text, string caption = "提示")
        {
            return MessageBox.Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }

        /// <summary>
        /// 判断是否再同一个局域网内
        /// </summary>
        public static bool IsLocalIp(string ip1, string ip2)
        {
            // Compares everything before the last dot; an argument with no dot makes LastIndexOf
            // return -1 and Substring throw.
            string ip1_prefix = ip1.Substring(0, ip1.LastIndexOf('.'));
            string ip2_prefix = ip2.Substring(0, ip2.LastIndexOf('.'));

            return ip1_prefix == ip2_prefix;
        }


        /// <summary>
        /// 获取1970年1月1日到指定时间的秒
        /// </summary>
        /// <param name="time"></param>
        public static long GetUTCSeconds(DateTime time)
        {
            // The cast drops fractional seconds; the epoch DateTime has unspecified kind, and
            // subtraction ignores kind.
            long timestamp = (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            return timestamp;
        }

        /// <summary>
        /// 获取1970年1月1日到现在的秒
        /// </summary>
        public static long GetUTCSeconds()
        {
            long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            return timestamp;
        }

        /// <summary>
        /// 检查EasyFTP是否启动
        /// </summary>
        public static bool IsFtpStarted()
        {
            // Matches running processes by exact process name, without the ".exe" extension.
            System.Diagnostics.Process[] myProcesses = System.Diagnostics.Process.GetProcessesByName("EasyFTP");
            if (myProcesses.Length == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }




        /// <summary>
        /// 获取字符串长度
        /// </summary>
        public static int GetLength(string str)
        {
            return System.Text.Encoding.UTF8.GetByteCount(str);
        }

        /// <summary>
        /// Copies characters while a byte budget allows, counting a one-byte UTF-8 character as 1
        /// and any other as 2.
        /// </summary>
        public static string GetString(string str, int length)
        {
            if (string.IsNullOrEmpty(str))
                return "";

            string retString = "";  //最终返回的字符
            int strlen = 0; //字节数
            int t = 0;
            while (t < str.Length && strlen < length)
            {
                string strTemp = str.Substring(t, 1);
                if (System.Text.Encoding.UTF8.GetByteCount(strTemp) == 1)
                {
                    retString += strTemp;
                    strlen++;
                }
                else if (strlen + 2 < length)
                {
                    retString += strTemp;
                    strlen += 2;
                }
                t++;
            }

            return retString;
        }


        /// <summary>
        /// int转序列号
        /// </summary>
        public static string IntToSerial(long value, string prefix = "0")
        {
            // Only the low 28 bits are kept: three full bytes plus the low nibble of the fourth;
            // higher bits are discarded.
            byte[] bs = new byte[4];
            bs[0] = (byte)(value & 0xFF);
            bs[1] = (byte)(value >> 8 & 0xFF);
            bs[2] = (byte)(value >> 16 & 0xFF);
            bs[3] = (byte)(value >> 24 & 0xF);
            // Three bytes always encode to four Base64 characters with no padding; "/" and "+" are
            // swapped for "$" and "@".
            string str = Convert.ToBase64String(bs, 0, 3);
            str = str.Replace("/", "$").Replace("+", "@");
            // A "W" or "G" prefix replaces the nibble character. Any other prefix, including the
            // default "0", is ignored and the nibble is written as one hex digit, e.g. 0x1ABCDEF
            // becomes "1" followed by the encoding of EF CD AB.
            if (prefix == "W" ||
                prefix == "G")
            {
                return prefix + str;
            }
            else
            {
                return bs[3].ToString("X") + str;
            }
        }

        /// <summary>
        /// 将object转换为int
        /// </summary>
        public static int ObjectToInt(object obj)
        {
            // Casting keeps only the low 32 bits of the long.
            return (int)ObjectToLong(obj);
        }

        /// <summary>
        /// Null, DBNull and unparsable text give 0; integer text parses directly, "True"/"False"
        /// give 1/0, and "3.5" gives 0.
        /// </summary>
        public static long ObjectToLong(object obj)
        {
            if (obj == null || Convert.IsDBNull(obj))
                return 0;

            long value;
            if (!Int64.TryParse(obj.ToString(), out value))
            {
                bool b;
                if(!bool.TryParse(obj.ToString(),out b))
                {
                    return 0;
                }

                return b ? 1 : 0;
            }

            return value;
        }



        public static string ObjectToJson(object obj)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }

        public static Object JsonToObject(string input, System.Type type)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize(input, type);
        }

        /// <summary>
        /// Same serialization as ObjectToJson, but restricted at compile time to JsonBean types.
        /// </summary>
        public static string BeanToJson<T>(T obj)
            where T : JsonBean
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(obj);
        }

        public static T JsonToBean<T>(string input)
            where T : JsonBean
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(input);
        }

        /// <summary>
        /// 对DataRow类型的值进行转化
        /// </summary>
        /// <param name="valA">原始指</param>
        /// <returns>转化后的串</returns>
        public static string SetObjToStr(object valA)
        {
            string strValA = "";
            try
            {
                // DBNull is compared by reference to its singleton Value; both null and DBNull
                // yield an empty string.
                if (null != valA && System.DBNull.Value != valA)
                {
                    strValA = valA.ToString().Trim();
                }
            }
            catch (Exception) { ;}
            return strValA;
        }

        /// <summary>
        /// 打开文件对应文件夹
        /// </summary>
        public static void OpenFolder(string fullpath)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo("Explorer.exe");
            // /e opens the folder itself; the quotes keep paths with spaces intact.
            startInfo.Arguments = "/e,\"" + fullpath + "\"";
            System.Diagnostics.Process.Start(startInfo);
        }


        public static void OpenFolderAndSelectFile(string fullpath)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo("Explorer.exe");
            // /select opens the parent folder with the named file highlighted.
            startInfo.Arguments = "/e,/select,\"" + fullpath + "\"";
            System.Diagnostics.Process.Start(startInfo);
        }
    }
}
