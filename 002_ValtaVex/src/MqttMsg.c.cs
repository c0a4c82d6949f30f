/*
 * Defines the command ids and the fixed-layout binary structures exchanged with devices. Each
 * structure is a Bytes subclass whose Parse, Size and ToBytes read and write its fields at fixed
 * offsets. MsgSendCmd_t is the envelope: a 17-byte header holding sync code, path id, command id,
 * payload length and checksum, followed by the payload. Its Parse rejects any buffer whose sync
 * code, length or checksum does not match. The payload structures nest smaller Bytes fields such
 * as IPAddrDef_T and copy their bytes into place. Text fields are byte arrays that are read back
 * through the base ToString helper.
 */
using System;
using System.Text;

namespace ValtaVex
{
    /// <summary>
    /// A reply id is always its request id plus one, as in 46/47 through 76/77. Ids 4 to 7 have no
    /// reply constant.
    /// </summary>
    public sealed class MspCmdId
    {
        public const int MSP_CMD_GETPLATFORM_INFO = 0;              /* 客户端广播获取平台信息，无数据 device-->client-->app */
        public const int MSP_CMD_GETPLATFORM_INFO_ACK = 1;      /* 返回平台信息，参见 MSP_CMD_DISCOVERD_DEV* app-->client-->device */

        public const int MSP_CMD_DISCOVERD_DEV = 2;                 /* 发现设备 */
        public const int MSP_CMD_DISCOVERD_DEV_ACK =	3;             /* 返回设备的信息，格式参考 DISCONVER_DEV_T */

        public const int MSP_CMD_CHECK_ONLINE = 4;                  /* 检测设备是否在线 */
        public const int MSP_CMD_CLEAR_DATA= 5;                     /* 数据清除 */

        public const int MSP_CMD_WRITE_MAC_ADDR= 6;                /* 写MAC地址 */
        public const int MSP_CMD_CHANGE_IP_ADDR = 7;               /* 修改设备IP地址 */

        public const int MSG_CMD_SET_FACE_NETWORK = 46;             /* 设置设备网络参数 */
        public const int MSG_CMD_SET_FACE_NETWORK_ACK = 47;         /* 返回设备网络参数设置结果 */
        public const int MSG_CMD_SET_FACE_RBOOTTIME = 48;           /* 设置设备定时重启时间 */
        public const int MSG_CMD_SET_FACE_RBOOTTIME_ACK = 49;       /* 返回设备定时重启时间设置结果 */
        public const int MSG_CMD_SET_FACE_PUNCHDAY = 50;            /* 设置设备免费打卡时间段参数 */
        public const int MSG_CMD_SET_FACE_PUNCHDAY_ACK = 51;        /* 返回设备免费打卡时间段参数设置结果 */
        public const int MSG_CMD_SET_FACE_OTHERPARAM = 52;          /* 设置设备其他参数 */
        public const int MSG_CMD_SET_FACE_OTHERPARAM_ACK = 53;      /* 返回设备其他参数设置结果 */
        public const int MSG_CMD_GET_FACE_NETWORK = 54;             /* 读取设备网络参数 */
        public const int MSG_CMD_GET_FACE_NETWORK_ACK = 55;         /* 返回设备网络参数读取结果 */
        public const int MSG_CMD_GET_FACE_RBOOTTIME = 56;           /* 读取设备定时重启时间 */
        public const int MSG_CMD_GET_FACE_RBOOTTIME_ACK = 57;       /* 返回设备定时重启时间读取结果 */
        public const int MSG_CMD_GET_FACE_PUNCHDAY = 58;            /* 读取设备免费打卡时间段参数 */
        public const int MSG_CMD_GET_FACE_PUNCHDAY_ACK = 59;        /* 返回设备免费打卡时间段参数读取结果 */
        public const int MSG_CMD_GET_FACE_OTHERPARAM = 60;          /* 读取设备其他参数 */
        public const int MSG_CMD_GET_FACE_OTHERPARAM_ACK = 61;      /* 返回设备其他参数读取结果 */
        public const int MSG_CMD_GET_DEVINFO = 62;             /* 获取设备信息 */
        public const int MSG_CMD_GET_DEVINFO_ACK = 63;         /* 返回设备信息 */

        /* 由客户端发送，平台收到此命令后会广播通知连上设备的平台本身重启连接MQTT服务器,常用来解决掉线 */
        public const int MSP_CMD_BROADCAST_ReLinkMqtt = 64;         /* 通知平台重连MQTT服务器 */
        public const int MSP_CMD_BROADCAST_ReLinkMqtt_ACK = 65;     /* 返回通知平台重连MQTT服务器的结果 */

        /* 操作LICESNE文件 */
        public const int MSP_CMD_GET_LIC = 66;                      /* 读取LICENSE文件 */
        public const int MSP_CMD_GET_LIC_ACK = 67;                  /* 返回LICENSE文件 */
        public const int MSP_CMD_WRITE_LIC = 68;                    /* 写LICENSE文件 */
        public const int MSP_CMD_WRITE_LIC_ACK = 69;                /* 返回LICENSE文件写结果 */

        /* 操作发卡信息 */
        public const int MSP_CMD_GET_SEND_CARD = 70;                /* 获取发卡记录 */
        public const int MSP_CMD_GET_SEND_CARD_ACK = 71;            /* 返回发卡记录（发卡记录上传左到右） */
        public const int MSP_CMD_WRITE_SEND_CARD = 72;              /* 下发卡号 */
        public const int MSP_CMD_WRITE_SEND_CARD_ACK = 73;          /* 返回下发卡号结果 */

        public const int MSP_CMD_GET_POST_RECORD = 74;              /* 获取通行记录 */
        public const int MSP_CMD_GET_POST_RECORD_ACK = 75;          /* 返回通行记录 */
        public const int MSP_CMD_WRITE_POST_RECORD = 76;            /* 删除通行记录 */
        public const int MSP_CMD_WRITE_POST_RECORD_ACK = 77;        /* 返回删除通行记录结果 */
    }

    /// <summary>
    /// The status values carried in set-command replies: 0 for success and 1 for failure.
    /// </summary>
    public sealed class RECV_CMD_STATE     /* 设置结果 */
    {
        public const int SUCCESS = 0;
        public const int FAIL = 1;
    };

    /**
     *@brief 命令包结构
    */
    public class MsgSendCmd_t : Bytes
    {
        ///<summary>包头长度</summary>
        public const int HEADER_LENGTH = 17;
        ///<summary>同步码</summary>
        public readonly  uint sync_code = 0x58585858;
        ///<summary>路径ID</summary>
        public int pathId;
        ///<summary>命令ID</summary>
        public int cmdId;
        ///<summary>数据部分长度，不发送时置为0，数据格式描述 </summary><remarks>自动计算，无需赋值</remarks>
        public int cmdDataLength;
        ///<summary>数据部分校验和 ： cmdData部分每字节相加，如果溢出，则溢出的按照255对256取余之后在累加，得到的结果取反加之后，作为最终的校验和结果，填写在该参数处。</summary>
        ///<remarks>自动计算，无需赋值</remarks>
        public byte cmdData_checksum;
        /**<summary>报文内容，长度由的cmdDataLength决定，当无需发送cmdData时（cmdDataLength为0），该部分不再传送 </summary>*/
        public byte[] cmdData = new byte[0];

        /// <summary>
        /// Adds the bytes modulo 256 and returns 0xFF minus the sum, which is its bitwise
        /// complement. For example, bytes 0x10 and 0x20 sum to 0x30 and give 0xCF. If offset plus
        /// length runs past the array, the sum stays 0 and 0xFF is returned; a length of 0 also
        /// gives 0xFF.
        /// </summary>
        public static byte CheckSum(byte[] data, int offset, int length)
        {
            byte sum = 0;
            if (data.Length >= offset + length)
            {
                for (int i = 0; i < length; i++)
                {
                    sum += data[offset + i];
                }
            }
            return (byte)(0xFF - sum);
        }

        public override bool Parse(byte[] data, int offset)
        {
            if (data.Length - offset >= HEADER_LENGTH)
            {
                // The header is copied to its own buffer so the fixed offsets 0 to 16 below can be
                // read without adding offset.
                byte[] header = new byte[HEADER_LENGTH];
                Array.Copy(data, offset, header, 0, header.Length);

                // The sync code is checked before any field is touched, so a mismatch returns
                // false and leaves the object unchanged.
                uint code = (uint)BytesToLong(header, 0, true);
                if (code == sync_code)
                {
                    // The header holds three ints at offsets 4, 8 and 12, then the checksum byte
                    // at 16.
                    pathId = BytesToInt(header, 4);
                    cmdId = BytesToInt(header, 8);
                    cmdDataLength = BytesToInt(header, 12);
                    cmdData_checksum = header[16];

                    // A negative length is a bad packet like any other mismatch.
                    if (cmdDataLength >= 0 && data.Length - offset - HEADER_LENGTH >= cmdDataLength)
                    {
                        // The payload is copied only when its checksum matches. If Parse fails
                        // after the sync code matched, the header fields have already been
                        // overwritten but cmdData keeps its earlier contents.
                        if (cmdData_checksum == CheckSum(data, offset + HEADER_LENGTH, cmdDataLength))
                        {
                            cmdData = new byte[cmdDataLength];
                            Array.Copy(data, offset + HEADER_LENGTH, cmdData, 0, cmdDataLength);
                            return true;
                        }
                    }
                }

            }
            return false;
        }

        public override int Size()
        {
            // The size comes from cmdData.Length, not cmdDataLength, so it is always right for the
            // payload that ToBytes will write.
            return HEADER_LENGTH+cmdData.Length;
        }
        /// <summary>
        /// cmdDataLength is set from cmdData.Length here, so callers need not assign it.
        /// </summary>
        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            LongToBytes(sync_code, data, 0, true);
            IntToBytes(pathId, data, 4);
            IntToBytes(cmdId, data, 8);
            // The length field is written from the payload itself. A 3-byte payload gives a
            // 20-byte frame with 3 stored at offset 12.
            IntToBytes(cmdDataLength = cmdData.Length, data, 12);
            // An empty payload still gets a checksum byte, and its value is 0xFF.
            data[16] = CheckSum(cmdData, 0, cmdData.Length);
            if (cmdData.Length > 0)
            {
                Array.Copy(cmdData, 0, data, HEADER_LENGTH, cmdData.Length);
            }
            return data;
        }
    }

    /**
   *@brief 网络参数配置结构--MSP_CMD_GETPLATFORM_INFO_ACK/MSP_CMD_DISCOVERD_DEV_ACK使用，这两个命令用于广播查询注册设备
    */
    public class NetworkParam_t : Bytes
    {
        /// <summary>
        /// Stored as a 4-byte int at offset 0 of the structure.
        /// </summary>
        public int NetIsDhcp = 0;           /* 网络是否DHCP 0：不开启 1：开启(修改后即时重启生效)*/
        public readonly IPAddrDef_T NetIPAddr = new IPAddrDef_T();      /* IP地址 */
        public readonly IPAddrDef_T NetMask = new IPAddrDef_T();        /* 子网掩码 */
        public readonly IPAddrDef_T NetGateway = new IPAddrDef_T(); /* 网关*/
        public readonly IPAddrDef_T NetIPriDNSIP = new IPAddrDef_T();       /* 优先域名*/
        public readonly IPAddrDef_T NetISecondDNSIP = new IPAddrDef_T();        /* 备用域名*/

        /// <summary>
        /// A fixed 48-byte text field that is zero-padded after the address.
        /// </summary>
        public readonly byte[] NetHttpIp = new byte[48];         /* http服务器地址 */
        public int port = 0;                /* http服务器端口 */
        public int serverLang = 0;              /* http服务器语言 */
        /// <summary>
        /// Clears the field, then copies up to 48 UTF-8 bytes. A longer address is cut to 48 bytes,
        /// and an address of exactly 48 bytes leaves no terminating zero.
        /// </summary>
        public void setNetHttpIp(string httpIp)
        {
            byte[] bIp = Encoding.UTF8.GetBytes(httpIp);
            Array.Clear(NetHttpIp, 0, NetHttpIp.Length);
            Array.Copy(bIp, 0, NetHttpIp, 0, Math.Min(bIp.Length, NetHttpIp.Length));
        }

        public override bool Parse(byte[] data, int offset)
        {
            if (data.Length - offset >= Size())
            {
                // Parse works on a private copy of Size() bytes, so the nested Parse calls use
                // offsets local to this structure.
                byte[] tmp = new byte[Size()];
                Array.Copy(data, offset, tmp, 0, tmp.Length);

                // The layout is NetIsDhcp at 0, five addresses from 4, then the 48-byte http
                // address, port and serverLang.
                int offset2 = 4;
                NetIsDhcp = BytesToInt(tmp, 0);
                NetIPAddr.Parse(tmp, offset2);
                offset2 += NetIPAddr.Size();
                NetMask.Parse(tmp, offset2);
                offset2 += NetMask.Size();
                NetGateway.Parse(tmp, offset2);
                offset2 += NetGateway.Size();
                NetIPriDNSIP.Parse(tmp, offset2);
                offset2 += NetIPriDNSIP.Size();
                NetISecondDNSIP.Parse(tmp, offset2);
                offset2 += NetISecondDNSIP.Size();
                Array.Copy(tmp, offset2, NetHttpIp, 0, NetHttpIp.Length);
                offset2 += NetHttpIp.Length;
                port = BytesToInt(tmp, offset2);
                serverLang = BytesToInt(tmp, offset2 + 4);
                return true;
            }
            return false;
        }

        public override int Size()
        {
            // The total is 4 + 20 + 48 + 8 = 80. The 4 * 5 term counts five addresses of four
            // bytes each, while Parse and ToBytes step by each field's own Size(), so the two
            // agree only while IPAddrDef_T.Size() is 4.
            return 4 + 4 * 5 + 48 + 8;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            int offset = 4;
            IntToBytes(NetIsDhcp, data, 0);
            Array.Copy(NetIPAddr.ToBytes(), 0, data, offset, NetIPAddr.Size());
            offset += NetIPAddr.Size();
            Array.Copy(NetMask.ToBytes(), 0, data, offset, NetMask.Size());
            offset += NetMask.Size();
            Array.Copy(NetGateway.ToBytes(), 0, data, offset, NetGateway.Size());
            offset += NetGateway.Size();
            Array.Copy(NetIPriDNSIP.ToBytes(), 0, data, offset, NetIPriDNSIP.Size());
            offset += NetIPriDNSIP.Size();
            Array.Copy(NetISecondDNSIP.ToBytes(), 0, data, offset, NetISecondDNSIP.Size());
            offset += NetISecondDNSIP.Size();
            Array.Copy(NetHttpIp, 0, data, offset, NetHttpIp.Length);
            offset += NetHttpIp.Length;
            IntToBytes(port, data, offset);
            IntToBytes(serverLang, data, offset + 4);
            return data;
        }
    }

    /**
 *@brief 设备信息报文MSP_CMD_DISCOVERD_DEV_ACK回复
 */
    public class DISCONVER_DEV_T : Bytes
    {
        /// <summary>
        /// A 16-byte field at the start of the reply, with the network block following it.
        /// </summary>
        public readonly byte[] devId = new byte[16];  /* 设备ID,长度为16字节 */
        public readonly NetworkParam_t net = new NetworkParam_t();       /* 网络参数 */
        public int ipType = 0;            /* ip的类型，0 标识ipv4,1 标识ipv6 */

        public string getDevId()
        {
            return ToString(devId);
        }

        public override bool Parse(byte[] data, int offset)
        {
            if (data.Length - offset >= Size())
            {
                Array.Copy(data, offset, devId, 0, devId.Length);
                net.Parse(data, offset + devId.Length);
                // ipType is read from the last byte of devId rather than from a separate field.
                // ToBytes writes no ipType, so the value travels only inside devId.
                ipType = devId[15];
                return true;
            }
            return false;
        }


        public override int Size()
        {
            // 16 plus the fixed 80 bytes of NetworkParam_t gives 96.
            return devId.Length + net.Size();
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            Array.Copy(devId, data, devId.Length);
            Array.Copy(net.ToBytes(), 0, data, devId.Length, net.Size());
            return data;
        }

        public override string ToString()
        {
            // Shows the device id text followed by the IP address in parentheses.
            return getDevId()+"("+net.NetIPAddr.ToString()+")";
        }
    }

    /**
*@brief 数据清除
*/
    public class ClearData_T : Bytes
    {
        /// <summary>
        /// The name occupies bytes 0 to 31 of the structure and the password bytes 32 to 63.
        /// </summary>
        public readonly byte[] mqttName = new byte[32];          //MQTT服务器内的名称
        public readonly byte[] mqttPassword = new byte[32];         //MQTT服务器内的密码

        public string getMqttName()
        {
            return ToString(mqttName);
        }

        public string getMqttPassword()
        {
            return ToString(mqttPassword);
        }
        /// <summary>
        /// A name of more than 32 bytes is ignored and leaves the old contents. Otherwise the field
        /// is cleared first, so a shorter replacement keeps no trailing bytes from the previous
        /// value; a 32-byte name fills it with no terminator, which ToString reads in full.
        /// </summary>
        public void setMqttName(string name)
        {
            // A null or empty name also leaves the field as it was.
            if (!string.IsNullOrEmpty(name))
            {
                byte[] n = Encoding.Default.GetBytes(name);
                if (n.Length <= mqttName.Length)
                {
                    Array.Clear(mqttName, 0, mqttName.Length);
                    Array.Copy(n, mqttName, n.Length);
                }
            }
        }
        /// <summary>
        /// Same rule as the name: more than 32 bytes is dropped, and earlier bytes are cleared.
        /// </summary>
        public void setMqttPassword(string password)
        {
            if (!string.IsNullOrEmpty(password))
            {
                byte[] n = Encoding.Default.GetBytes(password);
                if (n.Length <= mqttPassword.Length)
                {
                    Array.Clear(mqttPassword, 0, mqttPassword.Length);
                    Array.Copy(n, mqttPassword, n.Length);
                }
            }
        }

        public override bool Parse(byte[] data, int offset)
        {
            if (data.Length - offset >= Size())
            {
                Array.Copy(data, offset, mqttName, 0, mqttName.Length);
                Array.Copy(data, offset + mqttName.Length, mqttPassword, 0, mqttPassword.Length);
                return true;
            }
            return false;
        }

        public override int Size()
        {
            // Always 64, the two 32-byte fields placed back to back.
            return mqttName.Length + mqttPassword.Length;
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            Array.Copy(mqttName, data, mqttName.Length);
            Array.Copy(mqttPassword, 0, data, mqttName.Length, mqttPassword.Length);
            return data;
        }

    }

    /**
*@brief 修改设备IP地址
*/
    public class ChangeDeviceAddr_T : Bytes
    {
        /// <summary>
        /// The id occupies bytes 0 to 11, and the gateway starts at 12.
        /// </summary>
        public readonly byte[] devId = new byte[12];  /* 设备ID,长度为12字符，不足12字符以\0填充 */
        public readonly IPAddrDef_T gateway = new IPAddrDef_T();          /* 网关地址 */
        public int ipType = 0;           /* ip地址类型 */
        public readonly IPAddrDef_T ipAddress = new IPAddrDef_T();          /* 修改后的IP地址 */

        public string getDevId()
        {
            return ToString(devId);
        }

        /// <summary>
        /// Ids of up to 12 bytes are taken; the field is cleared first, so a shorter id is padded
        /// with zeros and a 12-byte id fills it.
        /// </summary>
        public void seDevId(string devId)
        {
            // A null or empty id, or one longer than 12 bytes, leaves the previous contents in
            // place.
            if (!string.IsNullOrEmpty(devId))
            {
                byte[] n = Encoding.Default.GetBytes(devId);
                if (n.Length <= this.devId.Length)
                {
                    Array.Clear(this.devId, 0, this.devId.Length);
                    Array.Copy(n, this.devId, n.Length);
                }
            }
        }

        public override bool Parse(byte[] data, int offset)
        {
            if (data.Length - offset >= Size())
            {
                Array.Copy(data, offset, devId, 0, devId.Length);
                gateway.Parse(data, offset + devId.Length);
                // ipType sits at 16 and ipAddress at 20. The fixed +4 and +8 assume a 4-byte
                // gateway, while Size adds gateway.Size(), which gives a total of 24 when
                // addresses take four bytes.
                ipType = BytesToInt(data, offset + devId.Length + 4);
                ipAddress.Parse(data, offset + devId.Length + 8);
                return true;
            }
            return false;
        }


        public override int Size()
        {
            return devId.Length + gateway.Size() + 4 + ipAddress.Size();
        }

        public override byte[] ToBytes()
        {
            byte[] data = new byte[Size()];
            Array.Copy(devId, data, devId.Length);
            gateway.ToBytes().CopyTo(data, devId.Length);
            IntToBytes(ipType, data, devId.Length + 4);
            ipAddress.ToBytes().CopyTo(data, devId.Length + 8);
            return data;
        }
    }

}
