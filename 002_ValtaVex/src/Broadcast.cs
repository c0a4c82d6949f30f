using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace ValtaVex
{
    // Listener
    public interface BroadcastListener
    {
        /// <summary>
        /// Callbacks are raised on the receiving worker threads, not on the thread that started
        /// them, so UI handlers must marshal back themselves.
        /// </summary>
        void OnGetPlatformInfo(PLATFORM_INFO_T info);
        void OnGetFaceNetwork(RK_NETPARAM_T netparam);
        void OnGetFaceRebootTime(REBOOT_TIME_T rebootime);
        void OnGetFacePunchDay(Punch_DAY_T punchday);
        void OnGetFaceOtherParam(OtherParam_T otherparam);
        void OnGetDevInfo(DEVINFO_T devinfo);
        void OnSetFaceNetwork(bool success);
        void OnSetFaceRebootTime(bool success);
        void OnSetFacePunchDay(bool success);
        void OnSetFaceOtherParam(bool success);
        void OnGetLicense(string license);
        /// <summary>
        /// Set callbacks report true only when the device answered with a single byte of 0.
        /// </summary>
        void onSetLicense(bool success);
        void OnGetSendCardParam(SendCardParam_T cardParam);
        void onSetSendCardParam(bool success);
        void OnGetPostRecordParam(PostRecordParam_T recordParam);
        void onSetPostRecordParam(bool success);
        /// <summary>
        /// Raised once per reply to DiscoveryDevices; the same device may be reported more than
        /// once.
        /// </summary>
        void OnDeviceFound(DISCONVER_DEV_T device);
        void OnPridalorGetDeviceName(string devName);
        void OnPridalorSetDeviceName();
        void OnPridalorGetDeviceSecret(string secret);
        void OnPridalorSetDeviceSecret();
        void OnPridalorGetProductKey(string pk);
        void OnPridalorSetProductKey();
        void OnPridalorGetSectionPassword(string pwd);
        void OnPridalorSetSectionPassword();
        void OnPridalorGetDoorNo(int doorNo);
        void OnPridalorSetDoorNo();
        void OnPridalorSetCardMode();
    }

    /// <summary>
    /// Three UDP sockets, each bound to Constants.sys_ip: one for broadcast discovery and
    /// addressing, one for per-device commands, and one for the door protocol on PRIDALOR_PORT.
    /// </summary>
    public class Broadcast
    {
        /// <summary>
        /// Sync marker for the message framing; its use is inside MsgSendCmd_t.
        /// </summary>
        public const uint SYNC_CODE = 0x58585858;
        public const int UDP_BROAD_PORT = 24582;
        public const int UDP_CMD_PORT = 24680;
        public const int PRIDALOR_PORT = 4567;

        UdpClient udp_broad;
        UdpClient udp_cmd;
        UdpClient udp_pridalor;
        /// <summary>
        /// Each flag both guards its Start method against a second bind of the same port and keeps
        /// its receive loop running.
        /// </summary>
        bool b_broad = false;
        bool b_cmd = false;
        bool b_pridalor = false;
        BroadcastListener listener;

        public Broadcast(BroadcastListener listener)
        {
            this.listener = listener;
        }
        /*=================广播线程==================*/

        // 启动接收广播指令
        public void StartBroad()
        {
            if (b_broad) return;
            b_broad = true;

            // Binding to a fixed local address picks the network adapter the broadcast leaves
            // from; this throws if another socket already holds the port.
            udp_broad = new UdpClient(new IPEndPoint(IPAddress.Parse(Constants.sys_ip), UDP_BROAD_PORT));
            udp_broad.EnableBroadcast = true;

            new Thread(new ThreadStart(threadBroad)).Start();
        }

        // 停止接收广播指令
        public void StopBroad()
        {
            if (!b_broad) return;
            b_broad = false;
            // Closing the socket is what ends the receive thread, because Receive throws once the
            // socket is disposed.
            udp_broad.Close();
        }

        /*=================UDP指令线程==================*/
        // 启动接收UDP指令
        public void StartCmd()
        {
            if (b_cmd) return;
            b_cmd = true;
            udp_cmd = new UdpClient(new IPEndPoint(IPAddress.Parse(Constants.sys_ip), UDP_CMD_PORT));

            new Thread(new ThreadStart(threadCmd)).Start();
        }


        // 停止接收UDP指令
        public void StopCmd()
        {
            if (!b_cmd) return;
            b_cmd = false;
            udp_cmd.Close();
        }

        /*=================门禁UDP指令线程==================*/
        // 启动接收门禁UDP指令
        public void StartPridalor()
        {
            if (b_pridalor) return;
            b_pridalor = true;
            udp_pridalor = new UdpClient(new IPEndPoint(IPAddress.Parse(Constants.sys_ip), PRIDALOR_PORT));

            new Thread(new ThreadStart(threadPridalor)).Start();
        }


        // 停止接收UDP指令
        public void StopPridalor()
        {
            if (!b_pridalor) return;
            b_pridalor = false;
            udp_pridalor.Close();
        }

        // ================发出的广播指令===============
        // 发现设备
        public void DiscoveryDevices()
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x2;
            // Messages without data still carry a checksum byte; 0xFF is the value used for an
            // empty payload throughout this class.
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            // Send throws if StartBroad has not been called, since udp_broad is still null.
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }
        // 修改IP地址
        public void ChangeIPAddress(string devId, bool isStatic, string gateway, string ipAddress)
        {
            ChangeDeviceAddr_T obj = new ChangeDeviceAddr_T();
            obj.seDevId(devId);
            // 1 asks for a static address, 0 for an automatic one.
            obj.ipType = isStatic ? (byte)1 : (byte)0;
            obj.gateway.Parse(gateway);
            obj.ipAddress.Parse(ipAddress);
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x7;
            msg.cmdData = obj.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }
        // 检查在线
        public void CheckOnline()
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x4;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }
        // 写入Mac地址
        public void WriteMacAddress(string mqttName, string mqttPassword, string macAddress)
        {
            WriteMacAddr_T obj = new WriteMacAddr_T();
            obj.setMqttName(mqttName);
            obj.setMqttPassword(mqttPassword);
            obj.setMacAddress(macAddress);
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x6;
            msg.cmdData = obj.ToBytes();
            // The length must be set before the checksum and ToBytes, which both read
            // cmdDataLength.
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }
        // 清除数据
        public void ClearData(string mqttName, string mqttPassword)
        {
            ClearData_T obj = new ClearData_T();
            obj.setMqttName(mqttName);
            obj.setMqttPassword(mqttPassword);
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x5;
            msg.cmdData = obj.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }

        //====================发出的UDP指令=====================
        // 获取读卡器参数
        public void GetSendCardParam(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x46;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            // Data-less requests are sent whole in one datagram; only sendMsg splits header and
            // payload.
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 设置读卡器参数
        public void SetSendCardParam(string ipaddress, SendCardParam_T obj)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x48;
            msg.cmdData = obj.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }
        // 获取上下班参数
        public void GetPostRecordParam(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x4A;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 设置上下班参数
        public void SetPostRecordParam(string ipaddress, PostRecordParam_T obj)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x4c;
            msg.cmdData = obj.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }
        // 获取平台信息
        public void GetPlatformInfo(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x0;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 获取网络参数
        public void GetFaceNetwork(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x36;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 获取重启和茶杯时间
        public void GetFaceRebootTime(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x38;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 获取白天打卡参数
        public void GetFacePunchDay(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x3A;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 获取其他参数
        public void GetFaceOtherParam(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x3C;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 获取设备信息
        public void GetDevInfo(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x3E;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 获取授权文件
        public void GetLicense(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x42;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
        }
        // 设置授权文件
        public void SetLicense(string ipaddress, string license)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x44;
            // Encoding.Default is the system ANSI code page, so the licence text must survive that
            // encoding on both ends.
            msg.cmdData = Encoding.Default.GetBytes(license);
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }
        // 获取门禁设备Id
        public void PridalorGetDeviceName(string ipaddress)
        {
            // Door protocol frame: 0x01, command byte, two more bytes, then a one-byte XOR of
            // every earlier byte.
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x3A;
            data[2] = 0xA5;
            data[3] = 0xAA;
            byte cs = data[0];
            // XOR checksum over all bytes before the last; for 01 3A A5 AA the result goes into
            // data[4].
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 设置门禁设备Id
        public void PridalorSetDeviceName(string ipaddress, string oldName, string newName)
        {
            // The zero bytes are overwritten by the old name and the placeholder bytes by the new
            // name; only the leading 0x01 0x3B and the trailing byte, which is replaced by the
            // checksum, keep their values.
            byte[] data = new byte[15] { 0x01, 0x3B, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xAB, 0xCD, 0xEF, 0x12, 0x34, 0x56, 0xC3 };
            // oldName and newName must each hold at least 12 hex digits, such as "0A1B2C3D4E5F"; a
            // shorter or non-hex string throws.
            for (int i = 0; i < 6; i++)
                data[2 + i] = (byte)int.Parse(oldName.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            for (int i = 0; i < 6; i++)
                data[8 + i] = (byte)int.Parse(newName.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 查询门禁序列号
        public void PridalorGetDeviceSecret(string ipaddress)
        {
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x81;
            data[2] = 0x01;
            data[3] = 0x01;
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 设置门禁序列号
        public void PridalorSetDeviceSecret(string ipaddress, string deviceSecret)
        {
            byte[] bs = Encoding.Default.GetBytes(deviceSecret);
            // Layout: 0x01, command, length, payload, checksum, so the array is four bytes longer
            // than the payload.
            byte[] data = new byte[4 + bs.Length];
            data[0] = 0x01;
            data[1] = 0x82;
            // The length byte wraps above 255, while the array still holds the whole payload.
            data[2] = (byte)bs.Length;
            Array.Copy(bs, 0, data, 3, bs.Length);
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 查询门禁产品码
        public void PridalorGetProductKey(string ipaddress)
        {
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x83;
            data[2] = 0x01;
            data[3] = 0x01;
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 设置门禁产品码
        public void PridalorSetProductKey(string ipaddress, string productKey)
        {
            byte[] bs = Encoding.Default.GetBytes(productKey);
            byte[] data = new byte[4 + bs.Length];
            data[0] = 0x01;
            data[1] = 0x84;
            data[2] = (byte)bs.Length;
            Array.Copy(bs, 0, data, 3, bs.Length);
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 门禁查询分区密码
        public void PridalorGetSectionPassword(string ipaddress, int section)
        {
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x69;
            data[2] = 0x01;
            data[3] = (byte)section;
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 门禁设置分区密码
        public void PridalorSetSectionPassword(string ipaddress, int section, string password)
        {
            byte[] data = new byte[11];
            data[0] = 0x01;
            data[1] = 0x88;
            // Length 7 covers the section byte and six password bytes.
            data[2] = 0x07;
            data[3] = (byte)section;
            // The password is hex text, two characters per byte; twelve characters fill
            // data[4..9], and an odd length or more than twelve characters throws.
            for (int i = 0; i < password.Length; i += 2)
                data[4 + i / 2] = byte.Parse(password.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 门禁获取门编号
        public void PridalorGetDoorNo(string ipaddress)
        {
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x64;
            data[2] = 0x01;
            data[3] = 0x01;
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 门禁设置门编号
        public void PridalorSetDoorNo(string ipaddress, int doorNo)
        {
            byte[] data = new byte[6];
            data[0] = 0x01;
            data[1] = 0x65;
            data[2] = 0x02;
            // The door number goes out big-endian in two bytes, so only values 0–65535 survive;
            // for example, 300 is sent as 01 2C.
            data[3] = (byte)((doorNo >> 8) & 0xFF);
            data[4] = (byte)(doorNo & 0xFF);
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 门禁设置刷卡模式
        public void PridalorSetCardMode(string ipaddress, int mode)
        {
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x57;
            data[2] = 0x01;
            // Only the low byte of mode is sent.
            data[3] = (byte)(mode & 0xFF);
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 发送Qinlin指令
        private void pridalor_send(string ipaddress, byte[] data)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ipaddress), PRIDALOR_PORT);
            udp_pridalor.Send(data, data.Length, ep);
            Util.SaveLog("send", data, "ValtaVex.log");
        }
        // 发送IDO指令
        private void sendMsg(string ipaddress, MsgSendCmd_t msg)
        {
            byte[] data = msg.ToBytes();
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT);
            byte[] data1 = new byte[17];
            // This assumes ToBytes produces a 17-byte header followed by the payload.
            Array.Copy(data, 0, data1, 0, data1.Length);
            udp_cmd.Send(data1, data1.Length, ep);
            Util.SaveLog("send", data1, "ValtaVex.log");
            byte[] data2 = new byte[msg.cmdDataLength];
            Array.Copy(data, 17, data2, 0, data2.Length);
            udp_cmd.Send(data2, data2.Length, ep);
            Util.SaveLog("send", data2, "ValtaVex.log");
        }
        // 发送广播
        private void sendMsg(MsgSendCmd_t msg)
        {
            byte[] data = msg.ToBytes();
            IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT);
            byte[] data1 = new byte[17];
            Array.Copy(data, 0, data1, 0, data1.Length);
            udp_broad.Send(data1, data1.Length, ep);
            Util.SaveLog("send", data1, "ValtaVex.log");
            byte[] data2 = new byte[msg.cmdDataLength];
            Array.Copy(data, 17, data2, 0, data2.Length);
            udp_broad.Send(data2, data2.Length, ep);
            Util.SaveLog("send", data2, "ValtaVex.log");
        }


        // 设置网络参数
        public void SetFaceNetwork(string ipaddress, RK_NETPARAM_T np)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x2E;
            msg.cmdData = np.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }

        // 设置重启和茶杯时间
        public void SetFaceRebootTime(string ipaddress, REBOOT_TIME_T rt)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x30;
            msg.cmdData = rt.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }
        // 设置白天打卡参数
        public void SetFacePunchDay(string ipaddress, Punch_DAY_T pd)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x32;
            msg.cmdData = pd.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }
        // 设置其他参数
        public void SetFaceOtherParam(string ipaddress, OtherParam_T op)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x34;
            msg.cmdData = op.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }
        /// <summary>
        /// Polls Available every 5 ms instead of blocking, so a cleared b_broad is noticed even
        /// when no packet arrives; any exception ends the thread.
        /// </summary>
        private void threadBroad()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

            MsgSendCmd_t rcmd = new MsgSendCmd_t();
            while (b_broad)
            {
                try
                {
                    System.Threading.Thread.Sleep(5);
                    if (udp_broad == null) return;
                    if (udp_broad.Available <= 0) continue;
                    byte[] data = udp_broad.Receive(ref remote);
                    Util.SaveLog("recv", data, "ValtaVex.log");
                    if (rcmd.Parse(data))
                    {
                        if (rcmd.cmdId == 0x3)
                        {
                            DISCONVER_DEV_T obj = new DISCONVER_DEV_T();
                            if (obj.Parse(rcmd.cmdData))
                            {
                                // The reported address is replaced by the sender's source address,
                                // because a device can answer before its own address settings are
                                // correct.
                                obj.net.NetIPAddr.Parse(remote.Address.ToString());
                                if (listener!=null) listener.OnDeviceFound(obj);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void threadCmd()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

            MsgSendCmd_t rcmd = new MsgSendCmd_t();
            while (b_cmd)
            {
                try
                {
                    // Receive blocks here, so the loop only stops once StopCmd closes the socket
                    // and Receive throws.
                    System.Threading.Thread.Sleep(3);
                    if (udp_cmd == null) return;
                    byte[] data = udp_cmd.Receive(ref remote);
                    Util.SaveLog("recv", data, "ValtaVex.log");
                    if (listener == null)
                    {
                        continue;
                    }
                    // One rcmd is reused for every packet, so its fields hold only the latest
                    // parse.
                    if (rcmd.Parse(data))
                    {
                        PLATFORM_INFO_T info = new PLATFORM_INFO_T();
                        RK_NETPARAM_T netparam = new RK_NETPARAM_T();
                        REBOOT_TIME_T rebootime = new REBOOT_TIME_T();
                        Punch_DAY_T punchday = new Punch_DAY_T();
                        OtherParam_T otherparam = new OtherParam_T();
                        DEVINFO_T devinfo = new DEVINFO_T();
                        SendCardParam_T cardParam = new SendCardParam_T();
                        PostRecordParam_T recordParam = new PostRecordParam_T();
                        switch (rcmd.cmdId)
                        {
                            case 0x1:
                                if (info.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetPlatformInfo(info);
                                }
                                break;
                            case 0x37:
                                if (netparam.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetFaceNetwork(netparam);
                                }
                                break;
                            case 0x39:
                                if (rebootime.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetFaceRebootTime(rebootime);
                                }
                                break;
                            case 0x3B:
                                if (punchday.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetFacePunchDay(punchday);
                                }
                                break;
                            case 0x3D:
                                if (otherparam.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetFaceOtherParam(otherparam);
                                }
                                break;
                            case 0x3F:
                                if (devinfo.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetDevInfo(devinfo);
                                }
                                break;
                            case 0x2F:
                                // Replies to set commands carry one status byte, and 0 means
                                // success; replies of any other length are dropped.
                                if (rcmd.cmdDataLength == 1)
                                {
                                    listener.OnSetFaceNetwork(rcmd.cmdData[0] == 0x0);
                                }
                                break;
                            case 0x31:
                                if (rcmd.cmdDataLength == 1)
                                {
                                    listener.OnSetFaceRebootTime(rcmd.cmdData[0] == 0x0);
                                }
                                break;
                            case 0x33:
                                if (rcmd.cmdDataLength == 1)
                                {
                                    listener.OnSetFacePunchDay(rcmd.cmdData[0] == 0x0);
                                }
                                break;
                            case 0x35:
                                if (rcmd.cmdDataLength == 1)
                                {
                                    listener.OnSetFaceOtherParam(rcmd.cmdData[0] == 0x0);
                                }
                                break;
                            case 0x43:
                                // The licence reply is passed on without a length check.
                                listener.OnGetLicense(Encoding.Default.GetString(rcmd.cmdData, 0, rcmd.cmdDataLength));
                                break;
                            case 0x45:
                                if (rcmd.cmdDataLength == 1)
                                {
                                    listener.onSetLicense(rcmd.cmdData[0] == 0x0);
                                }
                                break;
                            case 0x47:
                                if (cardParam.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetSendCardParam(cardParam);
                                }
                                break;
                            case 0x49:
                                if (rcmd.cmdDataLength == 1)
                                {
                                    listener.onSetSendCardParam(rcmd.cmdData[0] == 0x0);
                                }
                                break;
                            case 0x4B:
                                if (recordParam.Parse(rcmd.cmdData))
                                {
                                    listener.OnGetPostRecordParam(recordParam);
                                }
                                break;
                            case 0x4D:
                                if (rcmd.cmdDataLength == 1)
                                {
                                    listener.onSetPostRecordParam(rcmd.cmdData[0] == 0x0);
                                }
                                break;
                        }
                    }
                }
                catch(ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                { return; }
                catch (Exception)
                {
                }
            }
        }
        // 监听qinlin响应，IP地址不做验证
        private void threadPridalor()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (b_pridalor)
            {
                try
                {
                    System.Threading.Thread.Sleep(3);
                    if (udp_pridalor == null) return;
                    byte[] data = udp_pridalor.Receive(ref remote);
                    Util.SaveLog("recv", data, "ValtaVex.log");
                    if (listener == null) {
                        continue;
                    }
                    // Five bytes is the shortest frame; the checksum byte is not verified.
                    if (data.Length >= 5)
                    {
                        switch (data[1])
                        {
                            case 0x3A:
                                // A name reply has nine bytes: header, command, six name bytes,
                                // checksum; the name is returned as 12 uppercase hex digits.
                                if (data.Length == 9)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < 6; i++)
                                        sb.AppendFormat("{0:X2}", data[i + 2]);
                                    listener.OnPridalorGetDeviceName(sb.ToString());
                                }
                                break;
                            case 0x3B:
                                listener.OnPridalorSetDeviceName();
                                break;
                            case 0x81:
                                // Length comes from data[2]; a value past the end of the packet
                                // throws and the packet is skipped.
                                listener.OnPridalorGetDeviceSecret(Encoding.Default.GetString(data, 3, data[2]));
                                break;
                            case 0x82:
                                listener.OnPridalorSetDeviceSecret();
                                break;
                            case 0x83:
                                listener.OnPridalorGetProductKey(Encoding.Default.GetString(data, 3, data[2]));
                                break;
                            case 0x84:
                                listener.OnPridalorSetProductKey();
                                break;
                            case 0x69:
                                // The password reply has a length byte of 6 after the section
                                // byte, so the six password bytes start at data[3].
                                if (data.Length == 10 && data[2] == 6)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < 6; i++)
                                        sb.AppendFormat("{0:X2}", data[i + 3]);
                                    listener.OnPridalorGetSectionPassword(sb.ToString());
                                }
                                break;
                            case 0x88:
                                listener.OnPridalorSetSectionPassword();
                                break;
                            case 0x64:
                                // The two bytes are read big-endian, the same order
                                // PridalorSetDoorNo uses.
                                listener.OnPridalorGetDoorNo((data[3] << 8) | data[4]);
                                break;
                            case 0x65:
                                listener.OnPridalorSetDoorNo();
                                break;
                            case 0x57:
                                listener.OnPridalorSetCardMode();
                                break;
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                { return; }
                catch (Exception)
                {
                }
            }
        }
    }
}
