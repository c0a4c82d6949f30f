/*
 * Builds binary command packets for devices and sends them over UDP, logging each outgoing
 * packet's bytes to ValtaVex.log through Util.SaveLog. One family wraps a command id and an
 * optional payload in MsgSendCmd_t. Requests without a payload carry the fixed checksum 0xFF; set
 * commands fill cmdData, then cmdDataLength, then a checksum computed over the payload. Discovery,
 * online checks and MAC writes go to the broadcast address on UDP_BROAD_PORT through udp_broad,
 * the socket StartBroad binds, while get requests go as one datagram to a single device on
 * UDP_CMD_PORT through udp_cmd. A second family builds short door-protocol frames by hand, ends
 * each with an XOR checksum and hands it to pridalor_send. StartBroad, StopCmd and StopPridalor
 * each check a flag first, so a repeated call returns without touching a socket.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace ValtaVex
{

    /// <summary>
    /// Three UDP sockets, each bound to Constants.sys_ip: one for broadcast discovery and
    /// addressing, one for per-device commands, and one for the door protocol on PRIDALOR_PORT.
    /// </summary>
    public partial class Broadcast
    {

        /// <summary>
        /// Set only after the UdpClient constructor succeeds, so a failed bind leaves it false and
        /// a later StartBroad call can try again.
        /// </summary>
        bool b_broad = false;

        /*=================广播线程==================*/

        // 启动接收广播指令
        public void StartBroad()
        {
            if (b_broad) return;

            // IPAddress.Parse throws FormatException if Constants.sys_ip is not a valid address,
            // and the constructor throws SocketException if the port is already bound on that
            // address.
            udp_broad = new UdpClient(new IPEndPoint(IPAddress.Parse(Constants.sys_ip), UDP_BROAD_PORT));
            b_broad = true;
            // Without EnableBroadcast, the Send calls to IPAddress.Broadcast below are refused by
            // the socket with a SocketException.
            udp_broad.EnableBroadcast = true;

            // The Thread is created with IsBackground left false, so this receive thread keeps the
            // process alive until threadBroad returns.
            new Thread(new ThreadStart(threadBroad)).Start();
        }




        // 停止接收UDP指令
        public void StopCmd()
        {
            if (!b_cmd) return;
            // The flag is cleared before Close, so a second StopCmd returns at the guard instead
            // of closing the socket again.
            b_cmd = false;
            udp_cmd.Close();
        }



        // 停止接收UDP指令
        public void StopPridalor()
        {
            if (!b_pridalor) return;
            // Same order as StopCmd: the flag drops first, so a repeated call is a no-op.
            b_pridalor = false;
            udp_pridalor.Close();
        }

        // ================发出的广播指令===============
        // 发现设备
        public void DiscoveryDevices()
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x2;
            // 0xFF is the checksum every payload-less command here uses, because there is no
            // cmdData to sum.
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }
        // 检查在线
        public void CheckOnline()
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            // Same empty-payload broadcast as DiscoveryDevices, differing only in the command id.
            msg.cmdId = 0x4;
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }
        // 写入Mac地址
        public void WriteMacAddress(string mqttName, string mqttPassword, string macAddress)
        {
            // The name, password and MAC are packed into one payload by WriteMacAddr_T.ToBytes
            // before the message is framed.
            WriteMacAddr_T obj = new WriteMacAddr_T();
            obj.setMqttName(mqttName);
            obj.setMqttPassword(mqttPassword);
            obj.setMacAddress(macAddress);
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x6;
            msg.cmdData = obj.ToBytes();
            // The length must be set before the checksum, which reads cmdDataLength.
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            // The whole framed message goes out as a single broadcast datagram, unlike the private
            // sendMsg below, which splits header and payload.
            udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
        }

        // 设置读卡器参数
        public void SetSendCardParam(string ipaddress, SendCardParam_T obj)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x48;
            // The payload comes from obj.ToBytes, and the length and checksum are then derived
            // from it in that order.
            msg.cmdData = obj.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            // The finished message goes to the sendMsg overload that takes the target address.
            sendMsg(ipaddress, msg);
        }
        // 获取上下班参数
        public void GetPostRecordParam(string ipaddress)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = 0x4A;
            // This is a request without a payload, so it carries the fixed 0xFF checksum.
            msg.cmdData_checksum = 0xFF;
            byte[] data = msg.ToBytes();
            Util.SaveLog("send", data, "ValtaVex.log");
            // A unicast to one device on UDP_CMD_PORT; IPAddress.Parse throws FormatException on a
            // malformed address before anything is logged or sent.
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
            // Command id zero is a real command here, not a default left unset.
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
            // The remaining getters differ only in cmdId and share the same single-datagram
            // unicast path.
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
            // Encoding.Default depends on the platform, so non-ASCII license text can yield
            // different bytes, and a different checksum, on different machines.
            msg.cmdData = Encoding.Default.GetBytes(license);
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }
        // 获取门禁设备Id
        public void PridalorGetDeviceName(string ipaddress)
        {
            // Frame layout: byte 0 is 0x01, byte 1 selects the command, the middle bytes carry
            // arguments and the last byte is the XOR checksum.
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x3A;
            data[2] = 0xA5;
            data[3] = 0xAA;
            byte cs = data[0];
            // The checksum is seeded with byte 0 and the loop starts at 1, stopping before the
            // last slot, which receives the result.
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
            // The checksum is computed the same way as in PridalorGetDeviceName.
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
        // 门禁查询分区密码
        public void PridalorGetSectionPassword(string ipaddress, int section)
        {
            byte[] data = new byte[5];
            data[0] = 0x01;
            data[1] = 0x69;
            data[2] = 0x01;
            // Only the low 8 bits of section are kept, so section 300 is sent as 44.
            data[3] = (byte)section;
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
            // Worked checksum: 0x01 ^ 0x64 = 0x65, ^ 0x01 = 0x64, ^ 0x01 = 0x65, giving the frame
            // 01 64 01 01 65.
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
            // The door number is split high byte first, so 258 becomes 0x01, 0x02; values above
            // 65535 lose their upper bits, and -1 becomes FF FF.
            data[3] = (byte)((doorNo >> 8) & 0xFF);
            data[4] = (byte)(doorNo & 0xFF);
            byte cs = data[0];
            // The array is six long here, so the loop bound from data.Length makes the XOR cover
            // five bytes instead of four.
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
            // The mask keeps the low byte only, so mode 257 is sent as 0x01.
            data[3] = (byte)(mode & 0xFF);
            byte cs = data[0];
            for (int i = 1; i < data.Length - 1; i++) cs ^= data[i];
            data[data.Length - 1] = cs;
            pridalor_send(ipaddress, data);
        }
        // 发送广播
        private void sendMsg(MsgSendCmd_t msg)
        {
            // Sends the message as two broadcast datagrams: the first 17 bytes of ToBytes, then
            // cmdDataLength bytes from offset 17. For a 40-byte payload, ToBytes must return 57
            // bytes, split as 0–16 and 17–56; a shorter array makes Array.Copy throw
            // ArgumentException.
            byte[] data = msg.ToBytes();
            IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT);
            byte[] data1 = new byte[17];
            Array.Copy(data, 0, data1, 0, data1.Length);
            udp_broad.Send(data1, data1.Length, ep);
            // This path logs after each send, so a failed Send leaves no log entry for that part.
            Util.SaveLog("send", data1, "ValtaVex.log");
            // With cmdDataLength zero, this sends an empty datagram after the header.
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
            // The network settings are serialized by RK_NETPARAM_T.ToBytes, and the length and
            // checksum are then taken from that array.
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
            // This follows the same length-then-checksum order as the other set commands; only the
            // id and the payload type change.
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
            // The checksum covers only the punch-day payload bytes, from 0 to cmdDataLength.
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
            // The other-parameter payload goes through the same addressed sendMsg path as the
            // other set commands.
            msg.cmdData = op.ToBytes();
            msg.cmdDataLength = msg.cmdData.Length;
            msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);
            sendMsg(ipaddress, msg);
        }

    }
}
