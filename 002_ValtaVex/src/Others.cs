/*
 * Defines the JSON result envelopes and plain data classes passed through the API. JsonBean
 * carries code and message, which default to 0 and an empty string, and serializes itself with
 * Util.BeanToJson. DataBean and DataListBean add a data member that is created at construction, so
 * callers fill it rather than assign it. The person, group and device classes come in add, full
 * and delete forms, and their Equals methods compare a chosen subset of fields. DeviceAdd.ToString
 * builds a display name from the device name and the MAC.
 */
namespace ValtaVex
{
    public class DeviceBean : DataBean<DeviceInfo>
    {

    }

    public class JsonBean
    {
        /// <summary>
        /// The API methods leave this at 0 on success and set 1, 7, 8, 9 or 11 for the failures
        /// they detect.
        /// </summary>
        public int code = 0;
        public string message = "";
        public override string ToString()
        {
            return Util.BeanToJson(this);
        }

    }


    public class DataObject { }

    public class DataListObject : System.Collections.Generic.List<DataObject> { }

    /// <summary>
    /// The new() constraint lets data be created at once, so a fresh result never has null data.
    /// </summary>
    public class DataBean<T> : JsonBean where T : DataObject, new()
    {
        public T data = new T();

        public override string ToString()
        {
            return Util.BeanToJson(this);
        }
    }

    public class DataListBean<T> : JsonBean where T : DataObject, new()
    {
        /// <summary>
        /// Starts as an empty list; GetRecords only appends to it.
        /// </summary>
        public System.Collections.Generic.List<T> data = new System.Collections.Generic.List<T>();

        public override string ToString()
        {
            return Util.BeanToJson(this);
        }
    }
    public class ListBean : DataBean<ListDataBean>
    {
    }
    public class ListDataBean : DataObject
    {
        public long add_index = 0;
        public long del_index = 0;
        public int record_type = 0;
        /// <summary>
        /// Typed as object, so any record collection can be attached; it stays null until a caller
        /// sets it.
        /// </summary>
        public object records = null;
    }
    /// <summary>
    /// 访客。
    /// </summary>
    public class Visitor : Consumer
    {
        /// <summary>
        /// 来访者手机号
        /// </summary>
        public string mobile;

        /// <summary>
        /// A visitor starts with empty group and order names and is_visitor set to true; the other
        /// fields keep the ConsumerAdd defaults.
        /// </summary>
        public Visitor()
        {
            group_name = "";
            order_name = "";
            is_visitor = true;
        }

    }
    /// <summary>
    /// 重点人员。
    /// </summary>
    public class Consumer : ConsumerAdd
    {
        /// <summary>
        /// 员工组名。
        /// </summary>
        public string group_name;

        /// <summary>
        /// 预约单名称。
        /// </summary>
        public string order_name;

    }
    /// <summary>
    /// 重点人员新增或修改。
    /// </summary>
    public class ConsumerAdd
    {
        public long id = 0;   //允许为空或者0，变更时需要，不能超过54亿
        /// <summary>
        /// 员工号，允许为空。
        /// </summary>
        public string consumer_no;
        /// <summary>
        /// 员工姓名，允许为空或者填充空格。
        /// </summary>
        public string consumer_name;
        public long consumer_id = 0;  //必填，不能超过54亿
        public long card_no = 0;
        public long group_id = 0;
        /// <summary>
        /// 照片名称。
        /// </summary>
        public string face_pic = "";
        public long order_id = 0;  //允许为空或者0，不能超过54亿
        public int periodNo = 0;
        public int blacklist = 0;//是否黑名单，0表示非黑名单，1表示黑名单
        /// <summary>
        /// 访客单卡或者人脸时间段有效期起始时间，一般是年月日 格式：yyyy-MM-dd  (2020-02-20)
        /// </summary>
        public string begin_date;
        /// <summary>
        /// 访客单卡或者人脸时间段有效期结束时间，一般是年月日 格式：yyyy-MM-dd  (2020-02-28)
        /// </summary>
        public string end_date;
        /// <summary>
        /// 是否访客标志位
        /// </summary>
        public bool is_visitor = false;

        /// <summary>
        /// Compares id, name, number, card_no, group_id and both dates. It does not compare
        /// consumer_id, face_pic, order_id, periodNo, blacklist or is_visitor. Because of the as
        /// cast, a Visitor or Consumer can equal a plain ConsumerAdd that has the same compared
        /// fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            ConsumerAdd c = obj as ConsumerAdd;
            if (c != null)
            {
                if (c.id == id && c.consumer_name == consumer_name
                    && c.consumer_no == consumer_no
                    && c.card_no == card_no
                    && c.group_id == group_id
                    && c.begin_date == begin_date
                    && c.end_date == end_date)
                {
                    return true;
                }
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Keeps the default object hash rather than one built from the fields that Equals
            // compares.
            return base.GetHashCode();
        }
        public override string ToString()
        {
            // Returns consumer_name exactly as stored, so this is null when no name was set.
            return consumer_name;
        }
    }

    /// <summary>
    /// 重点人员删除。
    /// </summary>
    public class ConsumerDel
    {
        public long id = 0;   //允许为空或者0，变更时需要，不能超过54亿
        public long consumer_id = 0;  //必填，不能超过54亿
    }

    /// <summary>
    /// 员工组。
    /// </summary>
    public class Group : GroupAdd { }
    /// <summary>
    /// 员工组新增或修改。
    /// </summary>
    public class GroupAdd
    {
        public long id = 0;   //允许为空或者0，变更时需要，不能超过54亿
        /// <summary>
        /// 员工组编号，允许为空。
        /// </summary>
        public string group_no;
        /// <summary>
        /// 员工组名，允许为空或者填充空格。
        /// </summary>
        public string group_name;
        public long group_id = 0;   //必填，不能超过54亿
        /// <summary>
        /// Compares id, group_name and group_no, but not group_id.
        /// </summary>
        public override bool Equals(object obj)
        {
            GroupAdd c = obj as GroupAdd;
            if (c != null)
            {
                if (c.id == id && c.group_name == group_name && c.group_no == group_no)
                {
                    return true;
                }
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Keeps the default object hash, as ConsumerAdd does.
            return base.GetHashCode();
        }
        public override string ToString()
        {
            return group_name;
        }
    }

    /// <summary>
    /// 员工组删除。
    /// </summary>
    public class GroupDel
    {
        public long id = 0;   //允许为空或者0，变更时需要，不能超过54亿
        public long group_id = 0;   //必填，不能超过54亿
    }
    /// <summary>
    /// 设备。
    /// </summary>
    public class Device : DeviceAdd
    {
        /// <summary>
        /// 设备密码。
        /// </summary>
        public string password = "";
        /// <summary>
        /// 设备编号。
        /// </summary>
        public int device_no = 0;
        /// <summary>
        /// MQTT密钥。
        /// </summary>
        public string btkey = "";
        /// <summary>
        /// 当前在线状态
        /// </summary>
        public bool online = false;
    }
    /// <summary>
    /// 设备新增或修改。
    /// </summary>
    public class DeviceAdd
    {
        //设备ID，不允许为空。
        public long device_id = 0;
        /// <summary>
        /// 机型，0=DC500, 1=DH810, 4=DC800, 5=DH210, 16=DH958B, 17=DH818B, 18=DH710B, 19=DH710-F
        /// </summary>
        public int type = 1;
        // 设备序列号。不传
        //type = 0, mac字段内容如：A1:3C:20:20:03:00
        //type = 1, mac字段内容如：2017061200007
        //type = 4, mac字段内容如：2018121200002
        //type = 5, mac字段内容如：2018121200002
        //type = 16, mac字段内容如：A1:3C:20:20:03:01
        //type = 17, mac字段内容如：2019031300010
        //type = 18, mac字段内容如：2018010200016
        //type = 19, mac字段内容如：72:1b:0a:dd:64:6e
        public string mac = "";
        /// <summary>
        /// 设备名称，方便查看，可以包含空格等符号，不允许为空。
        /// </summary>
        public string device_name = "";
        //不传
        public string serial = "";
        //不传
        public string ipaddress = "";

        /// <summary>
        /// When a MAC is set, Util.GetDeviceId derives an id from it. If that id differs from
        /// device_name, it is appended in parentheses, so a name of Gate with id X shows as
        /// Gate(X). With no MAC, or an id equal to the name, only the name is returned.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(mac))
            {
                string s = Util.GetDeviceId(mac);
                if (device_name != s)
                    return device_name + "(" + s + ")";
            }
            return device_name;
        }

    }

    /// <summary>
    /// 设备删除。
    /// </summary>
    public class DeviceDel
    {
        //设备ID，不允许为空。
        public long device_id = 0;
    }


    public class LoginBean : DataBean<LoginDataBean>
    {
    }

    /// <summary>
    /// sessionid starts empty so the JSON always has the field.
    /// </summary>
    public class LoginDataBean : DataObject
    {
        public string sessionid = "";
    }
}
