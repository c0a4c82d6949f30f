/*
 * Holds process-wide settings and error codes. Most static fields are read from appSettings when
 * Constants is first used. Init must then be called with a root folder: it sets ftp_root, creates
 * the pic, logs and license folders, fills db_string and adds any missing preference keys to the
 * exe config. ChangeLanguage later rewrites one of those keys. ErrorCode numbers double as indexes
 * into ErrorMessage's text table, so the two must stay in step.
 */
using MQTTnet;
using System;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValtaVex
{
    public sealed partial class Constants
    {
        public static String device_id_prefix = "8C41";
        /// <summary>
        /// int.Parse and Boolean.Parse throw on a missing or malformed setting, so a bad config
        /// entry fails the static initializer and makes Constants unusable.
        /// </summary>
        public static int http_port = int.Parse(ConfigurationManager.AppSettings["http_port"]);
        public static int mqtt_port = int.Parse(ConfigurationManager.AppSettings["mqtt_port"]);
        public static Boolean mqtt_auth_enabled = Boolean.Parse(ConfigurationManager.AppSettings["mqtt_auth_enabled"]);
        public static Boolean delete_original_pic = Boolean.Parse(ConfigurationManager.AppSettings["delete_original_pic"]);
        public static int ftp_port = int.Parse(ConfigurationManager.AppSettings["ftp_port"]);
        public static String db_type = ConfigurationManager.AppSettings["db_type"];
        public static String ftp_root;
        public static String db_string;
        public static String db_string_wg = ConfigurationManager.AppSettings["db_string_wg"];
        public static char path_spliter = '\\';
        /// <summary>
        /// Static initializers run in textual order, so path_spliter must stay declared above this
        /// line or the string would be built from the default char.
        /// </summary>
        public static String path_spliter_str = path_spliter.ToString();
        public static char ftp_path_spliter = '/';
        public static String ftp_path_spliter_str = ftp_path_spliter.ToString();
        public static KeyType key_type = KeyType.FaceId; // 当前默认值为人脸类型
        public static String pic_path = ConfigurationManager.AppSettings["pic_path"];
        public static String sys_user = ConfigurationManager.AppSettings["sys_user"];
        public static String sys_pwd = ConfigurationManager.AppSettings["sys_pwd"];
        public static int show_record_count = 1000;
        public static int page_size = 30;
        /// <summary>
        /// A zero-length array is enough to serve as a lock object; readonly keeps every locker on
        /// the same instance.
        /// </summary>
        public static readonly byte[] members_down_lock = new byte[0];

        /// <summary>
        /// Must run before ChangeLanguage, because that method indexes the "language" key, which
        /// this method adds when absent.
        /// </summary>
        public static void Init(String rootPath)
        {
            ftp_root = rootPath;

            // 确保指定路径已存在
            icon_path = rootPath + path_spliter + "pic";
            if (!System.IO.Directory.Exists(icon_path))
                System.IO.Directory.CreateDirectory(icon_path);
            log_path = rootPath + path_spliter + "logs";
            if (!System.IO.Directory.Exists(log_path))
                System.IO.Directory.CreateDirectory(log_path);
            String license_path = rootPath + path_spliter + "license";
            if (!System.IO.Directory.Exists(license_path))
                System.IO.Directory.CreateDirectory(license_path);

            // The configured connection string may contain the placeholder @root, replaced here by
            // the folder given to Init; db_string stays null until Init runs.
            db_string = ConfigurationManager.AppSettings["db_string"].Replace("@root", rootPath);

            // Set when any key is added, so the config file is written at most once per call and
            // not at all when every key is already present.
            Boolean flag = false;
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None); // 程序默认加载了 ValtaVex.exe.config

            /* 增加appSettings字段 */
            if (!config.AppSettings.Settings.AllKeys.Contains("is_first_run"))
            {
                // When the key is new, is_first_run keeps its field initializer value of true.
                config.AppSettings.Settings.Add("is_first_run", "true");
                flag = true;
            }
            else
                is_first_run = Boolean.Parse(ConfigurationManager.AppSettings["is_first_run"]);

            if (!config.AppSettings.Settings.AllKeys.Contains("auto_login"))
            {
                config.AppSettings.Settings.Add("auto_login", "false");
                flag = true;
                auto_login = false;
            }
            else
                auto_login = Boolean.Parse(ConfigurationManager.AppSettings["auto_login"]);

            if (!config.AppSettings.Settings.AllKeys.Contains("form_maximized"))
            {
                config.AppSettings.Settings.Add("form_maximized", "true");
                flag = true;
                form_maximized = true;
            }
            else
                form_maximized = Boolean.Parse(ConfigurationManager.AppSettings["form_maximized"]);

            if (!config.AppSettings.Settings.AllKeys.Contains("language"))
            {
                config.AppSettings.Settings.Add("language", "");
                flag = true;
                language = "";
            }
            else
                language = ConfigurationManager.AppSettings["language"];

            if (flag)
            {
                config.Save(ConfigurationSaveMode.Modified);
                // Without the refresh, later ConfigurationManager.AppSettings reads would keep the
                // cached section and miss the keys just saved.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        public static Boolean is_first_run = true;
        public static Boolean auto_login;
        public static Boolean form_maximized;
        public static String language;
        public static String log_path;
        public static String icon_path;

        public static void ChangeLanguage(String language)
        {
            // Only the calling thread's UI culture changes; an unknown culture name throws here,
            // before anything is persisted.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
            Constants.language = language;
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["language"].Value = language;
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }

    public class ErrorCode
    {
        public const int NO_ERROR = 0;
        public const int DB_OPEN = 1;
        public const int PARAM_LOST = 2;
        public const int PARAM_INVALID = 3;
        public const int PASSWORD_INVALID = 4;
        public const int USER_EXISTS = 5;
        public const int USER_NOT_EXISTS = 6;
        public const int DEVICE_EXISTS = 7;
        public const int DEVICE_NOT_EXISTS = 8;
        public const int DEVICE_OFFLINE = 9;
        public const int DEVICE_EQUALS_TARGET = 10;
        public const int KEYID_EXISTS = 11;
        public const int KEYID_NOT_EXISTS = 12;
        public const int SERVER_ERROR = 13;
    }

    public class ErrorMessage
    {
        public static String Get(int errorCode)
        {
            // Codes index directly into messages, so a negative or too-large code (for example 14
            // with 14 entries, 0 to 13) returns an empty string instead of throwing.
            if (errorCode >= ErrorCode.NO_ERROR && errorCode < messages.Length)
            {
                return messages[errorCode];
            }
            return "";
        }
        /// <summary>
        /// Order must match the ErrorCode constants: entry n is the text for code n.
        /// </summary>
        private static String[] messages = { "ok", "database open fail", "param lost", "param invalid", "password invalid", "user exists", "user not exists", "device exists", "device not exists", "device offline", "device equals target", "keyid exists", "keyid not exists", "server error" };
    }
}
