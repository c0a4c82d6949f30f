/*
 * Holds a device's network configuration as a fixed 924-byte binary block and converts it both
 * ways. Parse reads the block into the fields, ToBytes writes the fields back in the same order,
 * and the get/set helpers convert the fixed-size byte fields to and from strings. A caller
 * typically parses a received block, changes fields through the setters or directly, and calls
 * ToBytes to send it back. The layout is positional, so Parse, ToBytes and Size must change
 * together whenever a field is added or resized.
 */
using System;
using System.Linq;
using System.Text;

namespace ValtaVex
{
    /// <summary>
    /// The Bytes base supplies the Size, Parse and ToBytes contract and the ToString, BytesToInt
    /// and IntToBytes helpers used below.
    /// </summary>
    public class RK_NETPARAM_T:Bytes
    {
        /// <summary>
        /// The four address blocks are created once and never replaced; Parse fills them in place,
        /// and ToBytes serialises them into four consecutive slots right after the first four
        /// bytes.
        /// </summary>
        public readonly IPAddrDef_T NetIPAddr = new IPAddrDef_T();	//IP
        public readonly IPAddrDef_T NetMask = new IPAddrDef_T();		//掩码
        public readonly IPAddrDef_T NetGateway = new IPAddrDef_T();	//网关IP
        public readonly IPAddrDef_T NetPriDNSIP = new IPAddrDef_T();	//DNSIP

		public byte wifi_mode; //0:STA    1:AP   2:OFF 3:STA+AP 

        public byte netDhcp; //1 : TRUE  0 : FALSE

        //enthernet & Wifi 配置
        public byte enthernet_Or_Wifi; //以太网/无线选择=>0:以太网1:无线
        public byte lan_or_wan; //局域网与外网选择=>1:局域网模式(公司内部)	2:外网模式	

        //mqtt 配置
        public readonly byte[] serverIp1 = new byte[64]; //主服务器	mqtt://**.**.***.**
        public string getMqttServerIp1()
        {
            // The whole 64-byte array goes to the inherited ToString, so that helper decides how
            // trailing zero bytes are handled.
            return ToString(serverIp1);
        }

        public readonly byte[] serverIp2 = new byte[64]; //备服务器	mqtt://**.**.***.**
        public byte enable_mqtt;
        /// <summary>
        /// Parse stores these three bytes and ToBytes writes them back unchanged, so a
        /// parse-then-send round trip keeps whatever the device put there.
        /// </summary>
        public readonly byte[] reserver = new byte[3];

        //wifi 配置
        public readonly byte[] wifi_sta_ssid1 = new byte[64];
        public readonly byte[] wifi_sta_pw1 = new byte[64];
        public readonly byte[] wifi_sta_ssid2 = new byte[64];
        public readonly byte[] wifi_sta_pw2 = new byte[64];
        public readonly byte[] wifi_ap_ssid = new byte[64];
        public readonly byte[] wifi_ap_pw = new byte[64];
        public readonly byte[] ntpServerIP = new byte[64];

        /// <summary>
        /// This field takes 4 bytes in the block. It is read with BytesToInt and written with
        /// IntToBytes, so its byte order is set by those helpers.
        /// </summary>
        public int fileSendPro; //1:敬业版方式 2:工控版方式 其他:修复版方式

        public readonly byte[] ftpName = new byte[64];  //FTP
        public readonly byte[] ftpPw = new byte[32];  //FTP
        public readonly byte[] ftp_serverIp1 = new byte[64];  //FTP

        //智查 配置
        public readonly byte[] CloudName = new byte[48];
        public readonly byte[] CloudPw = new byte[48];
        public readonly byte[] serverIP = new byte[64]; 

        public string getMqttServerIp2()
        {
            return ToString(serverIp2);
        }

        public string getWifiStaSSID1()
        {
            return ToString (wifi_sta_ssid1);
        }

        public string getWifiStaPass1()
        {
            return ToString(wifi_sta_pw1);
        }

        public string getWifiStaSSID2()
        {
            return ToString(wifi_sta_ssid2);
        }
        public string getWifiStaPass2()
        {
            return ToString(wifi_sta_pw2);
        }

        public string getWifiApSSID()
        {
            return ToString(wifi_ap_ssid);
        }
        public string getWifiApPass()
        {
            return ToString(wifi_ap_pw);
        }
        public string getNTPServerIp()
        {
            return ToString(ntpServerIP);
        }

        public string getFTPUserName()
        {
            return ToString(ftpName);
        }
        public string getFTPPassword()
        {
            return ToString(ftpPw);
        }
        public string getFTPServerIp()
        {
            return ToString(ftp_serverIp1);
        }

        public string getCloudUserName()
        {
            return ToString(CloudName);
        }
        public string getCloudPassword()
        {
            return ToString(CloudPw);
        }
        public string getCloudServerIp()
        {
            return ToString(serverIP);
        }

        /// <summary>
        /// Every setter follows the same steps: encode the string as UTF-8, zero the whole field,
        /// then copy at most the field's length. Zeroing first matters, because otherwise a shorter
        /// new value would leave the tail of the old one behind. Input longer than the field is cut
        /// to the field's length in bytes; for example, a 70-byte value keeps only its first 64
        /// bytes. A value exactly as long as the field leaves no zero byte after it. A null string
        /// throws from GetBytes.
        /// </summary>
        public void setMqttServerIp1(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(serverIp1, 0, serverIp1.Length);
            Array.Copy(bytes, serverIp1, Math.Min(bytes.Length, serverIp1.Length));
        }

        public void setMqttServerIp2(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(serverIp2, 0, serverIp2.Length);
            Array.Copy(bytes, serverIp2, Math.Min(bytes.Length, serverIp2.Length));
        }

        public void setWifiStaSSID1(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(wifi_sta_ssid1, 0, wifi_sta_ssid1.Length);
            Array.Copy(bytes, wifi_sta_ssid1, Math.Min(bytes.Length, wifi_sta_ssid1.Length));
        }

        public void setWifiStaPass1(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(wifi_sta_pw1, 0, wifi_sta_pw1.Length);
            Array.Copy(bytes, wifi_sta_pw1, Math.Min(bytes.Length, wifi_sta_pw1.Length));
        }

        public void setWifiStaSSID2(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(wifi_sta_ssid2, 0, wifi_sta_ssid2.Length);
            Array.Copy(bytes, wifi_sta_ssid2, Math.Min(bytes.Length, wifi_sta_ssid2.Length));
        }

        public void setWifiStaPass2(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(wifi_sta_pw2, 0, wifi_sta_pw2.Length);
            Array.Copy(bytes, wifi_sta_pw2, Math.Min(bytes.Length, wifi_sta_pw2.Length));
        }

        public void setWifiApSSID(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(wifi_ap_ssid, 0, wifi_ap_ssid.Length);
            Array.Copy(bytes, wifi_ap_ssid, Math.Min(bytes.Length, wifi_ap_ssid.Length));
        }

        public void setWifiApPass(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(wifi_ap_pw, 0, wifi_ap_pw.Length);
            Array.Copy(bytes, wifi_ap_pw, Math.Min(bytes.Length, wifi_ap_pw.Length));
        }

        public void setNTPServerIp(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(ntpServerIP, 0, ntpServerIP.Length);
            Array.Copy(bytes, ntpServerIP, Math.Min(bytes.Length, ntpServerIP.Length));
        }

        public void setFTPServerIp(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(ftp_serverIp1, 0, ftp_serverIp1.Length);
            Array.Copy(bytes, ftp_serverIp1, Math.Min(bytes.Length, ftp_serverIp1.Length));
        }

        public void setFTPUserName(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(ftpName, 0, ftpName.Length);
            Array.Copy(bytes, ftpName, Math.Min(bytes.Length, ftpName.Length));
        }

        /// <summary>
        /// ftpPw holds only 32 bytes, so an FTP password is cut at 32 UTF-8 bytes, half the limit
        /// of the other two FTP fields.
        /// </summary>
        public void setFTPPassword(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(ftpPw, 0, ftpPw.Length);
            Array.Copy(bytes, ftpPw, Math.Min(bytes.Length, ftpPw.Length));
        }

        public void setCloudServerIp(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(serverIP, 0, serverIP.Length);
            Array.Copy(bytes, serverIP, Math.Min(bytes.Length, serverIP.Length));
        }

        public void setCloudUserName(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(CloudName, 0, CloudName.Length);
            Array.Copy(bytes, CloudName, Math.Min(bytes.Length, CloudName.Length));
        }

        public void setCloudPassword(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            Array.Clear(CloudPw, 0, CloudPw.Length);
            Array.Copy(bytes, CloudPw, Math.Min(bytes.Length, CloudPw.Length));
        }


        /// <summary>
        /// Reads one block starting at offset. It returns false, leaving every field untouched,
        /// when fewer than Size() bytes remain; for example, a 1000-byte array parses at offset 76
        /// but not at 77. Any bytes after the block are ignored.
        /// </summary>
        public override bool Parse(byte[] data, int offset)
        {
            if (data.Length - offset < Size())
            {
                return false;
            }

            // Copying the block into its own buffer lets every read below use offsets counted from
            // zero, wherever the block sat in data.
            byte[] tempBuffer = new byte[Size()];
			Array.Copy(data, offset, tempBuffer, 0, tempBuffer.Length);

			wifi_mode = (tempBuffer[0]);
			netDhcp = (tempBuffer[1]);

            enthernet_Or_Wifi = (tempBuffer[2]);
            lan_or_wan = (tempBuffer[3]);

            // tempOffset walks the block in the exact order ToBytes writes it, and each step
            // advances by that field's size. Reordering a step here without the same change in
            // ToBytes would misread every later field.
            int tempOffset = 4;

            // Each address block parses itself from tempOffset and reports its own Size, so this
            // method does not depend on the address format.
            NetIPAddr.Parse(tempBuffer, tempOffset);
            tempOffset += NetIPAddr.Size();
            NetMask.Parse(tempBuffer, tempOffset);
            tempOffset += NetMask.Size();
            NetGateway.Parse(tempBuffer, tempOffset);
            tempOffset += NetGateway.Size();
            NetPriDNSIP.Parse(tempBuffer, tempOffset);
            tempOffset += NetPriDNSIP.Size();

            Array.Copy(tempBuffer, tempOffset, serverIp1, 0, serverIp1.Length);
            tempOffset += serverIp1.Length;
            Array.Copy(tempBuffer, tempOffset, serverIp2, 0, serverIp2.Length);
            tempOffset += serverIp2.Length;

            enable_mqtt = (tempBuffer[tempOffset]);
            tempOffset += 1;

            Array.Copy(tempBuffer, tempOffset, reserver, 0, reserver.Length);
            tempOffset += reserver.Length;

            Array.Copy(tempBuffer, tempOffset, wifi_sta_ssid1, 0, wifi_sta_ssid1.Length);
            tempOffset += wifi_sta_ssid1.Length;
            Array.Copy(tempBuffer, tempOffset, wifi_sta_pw1, 0, wifi_sta_pw1.Length);
            tempOffset += wifi_sta_pw1.Length;
            Array.Copy(tempBuffer, tempOffset, wifi_sta_ssid2, 0, wifi_sta_ssid2.Length);
            tempOffset += wifi_sta_ssid2.Length;
            Array.Copy(tempBuffer, tempOffset, wifi_sta_pw2, 0, wifi_sta_pw2.Length);
            tempOffset += wifi_sta_pw2.Length;

            Array.Copy(tempBuffer, tempOffset, wifi_ap_ssid, 0, wifi_ap_ssid.Length);
            tempOffset += wifi_ap_ssid.Length;
            Array.Copy(tempBuffer, tempOffset, wifi_ap_pw, 0, wifi_ap_pw.Length);
            tempOffset += wifi_ap_pw.Length;

            Array.Copy(tempBuffer, tempOffset, ntpServerIP, 0, ntpServerIP.Length);
            tempOffset += ntpServerIP.Length;

            // fileSendPro comes from the 4 bytes after the NTP field, and IntToBytes writes it
            // back in the matching position in ToBytes.
            fileSendPro = BytesToInt(tempBuffer, tempOffset);
            tempOffset += 4;

            Array.Copy(tempBuffer, tempOffset, ftpName, 0, ftpName.Length);
            tempOffset += ftpName.Length;
            Array.Copy(tempBuffer, tempOffset, ftpPw, 0, ftpPw.Length);
            tempOffset += ftpPw.Length;
            Array.Copy(tempBuffer, tempOffset, ftp_serverIp1, 0, ftp_serverIp1.Length);
            tempOffset += ftp_serverIp1.Length;

            Array.Copy(tempBuffer, tempOffset, CloudName, 0, CloudName.Length);
            tempOffset += CloudName.Length;
            Array.Copy(tempBuffer, tempOffset, CloudPw, 0, CloudPw.Length);
            tempOffset += CloudPw.Length;
            Array.Copy(tempBuffer, tempOffset, serverIP, 0, serverIP.Length);
            tempOffset += serverIP.Length;

            // Returns true once every field has been filled; the caller's data array itself is not
            // modified.
            return true;
        }

        /// <summary>
        /// Apart from the four address blocks, the fields total 908 bytes: 4 header, 128 MQTT
        /// servers, 1 flag, 3 reserved, 448 Wi-Fi and NTP, 4 fileSendPro, 160 FTP and 160 cloud.
        /// That leaves 16 of the 924 bytes for the address blocks, and resizing any field requires
        /// updating this constant.
        /// </summary>
        public override int Size()
        {
            return 924;
        }

        public override byte[] ToBytes()
        {
            // A fresh, zero-filled buffer of Size() bytes is built on each call, so any byte not
            // written below stays zero.
            byte[] buffer = new byte[Size()];
            buffer[0] = wifi_mode;
            buffer[1] = netDhcp;

            buffer[2] = enthernet_Or_Wifi;
            buffer[3] = lan_or_wan;

            int offset = 4;
            // Each address block's ToBytes output is copied for exactly its Size() bytes, placing
            // the four blocks back to back from offset 4 as Parse expects.
            Array.Copy(NetIPAddr.ToBytes(), 0, buffer, offset, NetIPAddr.Size());
            offset += NetIPAddr.Size();
            Array.Copy(NetMask.ToBytes(), 0, buffer, offset, NetMask.Size());
            offset += NetMask.Size();
            Array.Copy(NetGateway.ToBytes(), 0, buffer, offset, NetGateway.Size());
            offset += NetGateway.Size();
            Array.Copy(NetPriDNSIP.ToBytes(), 0, buffer, offset, NetPriDNSIP.Size());
            offset += NetPriDNSIP.Size();

            Array.Copy(serverIp1, 0, buffer, offset, serverIp1.Length);
            offset += serverIp1.Length;
            Array.Copy(serverIp2, 0, buffer, offset, serverIp2.Length);
            offset += serverIp2.Length;

            // The post-increment writes enable_mqtt at the current offset and then advances by
            // one, the same one-byte step Parse takes.
            buffer[offset++] = enable_mqtt;

            Array.Copy(reserver, 0, buffer, offset, reserver.Length);
            offset += reserver.Length;

            Array.Copy(wifi_sta_ssid1, 0, buffer, offset, wifi_sta_ssid1.Length);
            offset += wifi_sta_ssid1.Length;
            Array.Copy(wifi_sta_pw1, 0, buffer, offset, wifi_sta_pw1.Length);
            offset += wifi_sta_pw1.Length;

            Array.Copy(wifi_sta_ssid2, 0, buffer, offset, wifi_sta_ssid2.Length);
            offset += wifi_sta_ssid2.Length;
            Array.Copy(wifi_sta_pw2, 0, buffer, offset, wifi_sta_pw2.Length);
            offset += wifi_sta_pw2.Length;

            Array.Copy(wifi_ap_ssid, 0, buffer, offset, wifi_ap_ssid.Length);
            offset += wifi_ap_ssid.Length;
            Array.Copy(wifi_ap_pw, 0, buffer, offset, wifi_ap_pw.Length);
            offset += wifi_ap_pw.Length;

            Array.Copy(ntpServerIP, 0, buffer, offset, ntpServerIP.Length);
            offset += ntpServerIP.Length;

            // IntToBytes writes the 4-byte integer straight into buffer at offset, so offset is
            // advanced here by hand.
            IntToBytes(fileSendPro, buffer, offset);
            offset += 4;

            Array.Copy(ftpName, 0, buffer, offset, ftpName.Length);
            offset += ftpName.Length;
            Array.Copy(ftpPw, 0, buffer, offset, ftpPw.Length);
            offset += ftpPw.Length;
            Array.Copy(ftp_serverIp1, 0, buffer, offset, ftp_serverIp1.Length);
            offset += ftp_serverIp1.Length;

            Array.Copy(CloudName, 0, buffer, offset, CloudName.Length);
            offset += CloudName.Length;
            Array.Copy(CloudPw, 0, buffer, offset, CloudPw.Length);
            offset += CloudPw.Length;
            Array.Copy(serverIP, 0, buffer, offset, serverIP.Length);
            offset += serverIP.Length;

			// A new array is returned on every call, so changing it does not affect this object's
			// fields.
			return buffer;
        }
    }
}
