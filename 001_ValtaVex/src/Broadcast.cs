/*
 * Drives a device-configuration protocol over three UDP sockets: a broadcast socket for discovery
 * and for address, reboot and clear commands; a command socket for unicast queries and their
 * replies; and a socket for a separate byte protocol that ends each frame with an XOR checksum.
 * Each Start method binds its socket, sets its running flag, then starts a background thread. That
 * thread logs every datagram through Util.SaveLog and hands parsed replies to the
 * BroadcastListener, so listener callbacks run on those threads. Senders need the matching socket
 * opened first. StopBroad clears b_broad and closes udp_broad, which ends threadBroad.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ValtaVex
{
    public partial class Broadcast
    {
		public const uint SYNC_CODE = 0x58585858;
		public const int UDP_BROAD_PORT = 0x6006;
		/// <summary>
		/// Used both as the local bind port in StartCmd and as the destination port of unicast
		/// commands, so device replies sent back to this port reach threadCmd.
		/// </summary>
		public const int UDP_CMD_PORT = 0x6068;
        public const int PRIDALOR_PORT = 0x11d7;

		private UdpClient udp_broad;
		private UdpClient udp_cmd;
        private UdpClient udp_pridalor;

		/// <summary>
		/// Running flags for the receive loops: a Start method returns at once while its flag is
		/// true, and each loop runs only while its flag stays true.
		/// </summary>
		private bool b_cmd = false;
        private bool b_pridalor = false;
        /// <summary>
        /// May be null; threadBroad checks it before reporting, and the other two loops skip
        /// dispatch without it.
        /// </summary>
        private BroadcastListener listener;

        /// <summary>
        /// Only stores the listener; no socket exists until a Start method runs.
        /// </summary>
        public Broadcast(BroadcastListener listener)
        {
            this.listener = listener;
        }
    }
    public partial class Broadcast
    {
		public void StopBroad()
		{
			// Clearing b_broad before Close makes threadBroad's loop condition fail, and any
			// exception from the closed socket makes that thread return.
			if (!b_broad) return;
			b_broad = false;
			udp_broad.Close();
		}
		public void StartCmd()
		{
			if (b_cmd) return;
			// If binding throws, for example because the port is in use, b_cmd stays false and a
			// later call can try again.
			udp_cmd = new UdpClient(new IPEndPoint(IPAddress.Parse(Constants.sys_ip), UDP_CMD_PORT));
			// The flag goes up before the thread starts because threadCmd loops only while b_cmd
			// is true and would otherwise end on its first check.
			b_cmd = true;
			new Thread(threadCmd).Start();
		}

        /// <summary>
        /// Socket for the separate XOR-checksummed protocol used by the Pridalor methods.
        /// </summary>
        public void StartPridalor()
        {
            if (b_pridalor) return;
            // IPAddress.Parse throws if the sys_ip setting is absent or malformed, and then no
            // thread starts.
            udp_pridalor = new UdpClient(new IPEndPoint(IPAddress.Parse(Constants.sys_ip), PRIDALOR_PORT));
            b_pridalor = true;
            new Thread(threadPridalor).Start();
        }


		/// <summary>
		/// Sends command 7 to the broadcast address, so the device id packed into the payload is
		/// the only target named in the frame.
		/// </summary>
		public void ChangeIPAddress(String devId, bool isStatic, String gateway, String ipAddress)
		{
			ChangeDeviceAddr_T r = new ChangeDeviceAddr_T();
			r.seDevId(devId);
			// Static addressing is sent as 1 and anything else as 0.
			r.ipType = (isStatic ? 1 : 0);
			r.gateway.Parse(gateway);
			r.ipAddress.Parse(ipAddress);

			MsgSendCmd_t msg = new MsgSendCmd_t();
			msg.cmdId = 7;
			msg.cmdData = r.ToBytes();
			// Length and checksum are derived from the serialized payload, so they must be set
			// after cmdData; the checksum covers bytes 0 to cmdDataLength.
			msg.cmdDataLength = msg.cmdData.Length;
			msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);

			byte[] data = msg.ToBytes();
			Util.SaveLog("send", data);
			// Needs udp_broad to be open; once StopBroad has closed it, Send throws.
			udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
		}

		/// <summary>
		/// Same framing as ChangeIPAddress with command 8, and the device id as the whole payload.
		/// </summary>
		public void Reboot(String devId)
		{
			Reboot_T r = new Reboot_T();
			r.seDevId(devId);

			MsgSendCmd_t msg = new MsgSendCmd_t();
			msg.cmdId = 8;
			msg.cmdData = r.ToBytes();
			msg.cmdDataLength = msg.cmdData.Length;
			msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);

			byte[] data = msg.ToBytes();
			Util.SaveLog("send", data);
			udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
		}



		/// <summary>
		/// Command 5; unlike the other broadcasts, the payload carries only the two MQTT strings
		/// and no device id.
		/// </summary>
		public void ClearData(String mqttName, String mqttPassword)
		{
			ClearData_T r = new ClearData_T();
			r.setMqttName(mqttName);
			r.setMqttPassword(mqttPassword);

			MsgSendCmd_t msg = new MsgSendCmd_t();
			msg.cmdId = 5;
			msg.cmdData = r.ToBytes();
			msg.cmdDataLength = msg.cmdData.Length;
			msg.cmdData_checksum = MsgSendCmd_t.CheckSum(msg.cmdData, 0, msg.cmdDataLength);

			byte[] data = msg.ToBytes();
			Util.SaveLog("send", data);
			udp_broad.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, UDP_BROAD_PORT));
		}

		/// <summary>
		/// Unicasts command 70 with no payload over udp_cmd, so StartCmd must run first; threadCmd
		/// passes the reply, command 71, to OnGetSendCardParam.
		/// </summary>
		public void GetSendCardParam(String ipaddress)
		{
			MsgSendCmd_t request = new MsgSendCmd_t();
			request.cmdId = 70;
			// The checksum field gets a fixed 0xFF rather than a value from CheckSum.
			request.cmdData_checksum = 0xFF;
			byte[] data = request.ToBytes();
			Util.SaveLog("send", data);
			udp_cmd.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT));
		}












        public void PridalorSetDeviceName(String ipaddress, String oldName, String newName)
        {
            // Frame layout: byte 0 is 1, byte 1 is opcode 0x3B, bytes 2-7 the old name, bytes 8-13
            // the new name and byte 14 the checksum; the second loop always overwrites the preset
            // bytes 8-13.
            byte[] data = { 1, 0x3B, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xAB, 0xCD, 0xEF, 0x12, 0x34, 0x56, 0 };
            for (int i = 0; i < 6; i++)
            {
                // Each name needs at least 12 hex digits, read in pairs: "0A1B2C3D4E5F" gives
                // 0x0A, 0x1B up to 0x5F. Shorter or non-hex input throws before anything is sent.
                data[i + 2] = (byte)int.Parse(oldName.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            for (int i = 0; i < 6; i++)
            {
                data[i + 8] = (byte)int.Parse(newName.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            // XOR of every byte except the last, stored in the last byte; a reply carrying the
            // same opcode 0x3B makes threadPridalor call OnPridalorSetDeviceName.
            byte sum = data[0];
            for (int i = 1; i < data.Length - 1; i++)
            {
                sum ^= data[i];
            }
            data[data.Length - 1] = sum;
            pridalor_send(ipaddress, data);
        }
        public void PridalorSetDeviceSecret(String ipaddress, String deviceSecret)
        {
            byte[] data = Encoding.Default.GetBytes(deviceSecret);
            // Adds four bytes to the text: 1, opcode, length, then the text, then the checksum.
            // For "ab" this gives 1, 0x82, 2, 0x61, 0x62, 0x82, where the last byte is
            // 1^0x82^2^0x61^0x62.
            byte[] buffer = new byte[4 + data.Length];
            buffer[0] = 1;
            buffer[1] = 0x82;
            // The cast keeps only the low 8 bits, so a 300-byte string records a length of 44.
            buffer[2] = (byte)data.Length;
            Array.Copy(data, 0, buffer, 3, data.Length);
            byte sum = buffer[0];
            for (int i = 1; i < buffer.Length - 1; i++)
            {
                sum ^= buffer[i];
            }
            buffer[buffer.Length - 1] = sum;
            pridalor_send(ipaddress, buffer);
        }
        /// <summary>
        /// Same layout as PridalorSetDeviceSecret with opcode 0x84; a reply with that opcode calls
        /// OnPridalorSetProductKey.
        /// </summary>
        public void PridalorSetProductKey(String ipaddress, String productKey)
        {
            byte[] data = Encoding.Default.GetBytes(productKey);
            byte[] buffer = new byte[4 + data.Length];
            buffer[0] = 1;
            buffer[1] = 0x84;
            buffer[2] = (byte)data.Length;
            Array.Copy(data, 0, buffer, 3, data.Length);
            byte sum = buffer[0];
            for (int i = 1; i < buffer.Length - 1; i++)
            {
                sum ^= buffer[i];
            }
            buffer[buffer.Length - 1] = sum;
            pridalor_send(ipaddress, buffer);
        }
        public void PridalorSetSectionPassword(String ipaddress, int section, String password)
        {
            // Eleven bytes: 1, opcode 0x88, 0x07, the section (low 8 bits of the int), six
            // password bytes at 4-9, and the checksum at 10.
            byte[] data = { 1, 0x88, 0x07, (byte)section, 0, 0, 0, 0, 0, 0, 0
            };
            // Hex pairs fill from index 4, so "A1B2C3D4E5F6" fills 4-9; fewer pairs leave the rest
            // zero, and an odd-length string throws on its last Substring.
            for (int i = 0; i < password.Length; i += 2)
            {
                data[4 + i / 2] = byte.Parse(password.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            byte sum = data[0];
            for (int i = 1; i < data.Length - 1; i++)
            {
                sum ^= data[i];
            }
            data[data.Length - 1] = sum;
            pridalor_send(ipaddress, data);
        }

        /// <summary>
        /// Needs StartPridalor to have created udp_pridalor; the log entry is written only after
        /// Send returns.
        /// </summary>
        private void pridalor_send(String ipaddress, byte[] data)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ipaddress), PRIDALOR_PORT);
            udp_pridalor.Send(data, data.Length, ep);
            Util.SaveLog("send", data);
        }

		/// <summary>
		/// Splits the serialized message into two datagrams, a 17-byte head and then cmdDataLength
		/// bytes from offset 17; with cmdDataLength 4 the 21 bytes go out as 17 and 4.
		/// </summary>
		private void sendMsg(String ipaddress, MsgSendCmd_t msg)
		{
			byte[] data = msg.ToBytes();
			IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ipaddress), UDP_CMD_PORT);
			byte[] head = new byte[17];
			Array.Copy(data, 0, head, 0, head.Length);
			udp_cmd.Send(head, head.Length, ep);
			Util.SaveLog("send", head);
			byte[] body = new byte[msg.cmdDataLength];
			Array.Copy(data, 17, body, 0, body.Length);
			udp_cmd.Send(body, body.Length, ep);
			Util.SaveLog("send", body);
		}





    }
    public partial class Broadcast
    {
		private void threadBroad()
		{
			MsgSendCmd_t msg = new MsgSendCmd_t();
			byte[] data;
			IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
			while (b_broad)
			{
				try
				{
					// Checks Available instead of blocking in Receive, so b_broad is rechecked
					// about every 5 ms even when no packet arrives.
					Thread.Sleep(5);
					if (udp_broad == null) return;
					if (udp_broad.Available <= 0) continue;
					data = udp_broad.Receive(ref remote);
					Util.SaveLog("recv", data);
					// One msg object is reused; each Parse refills it from the new datagram.
					if (msg.Parse(data))
					{
						if (msg.cmdId == 3)
						{
							DISCONVER_DEV_T dev = new DISCONVER_DEV_T();
							if (dev.Parse(msg.cmdData))
							{
                                // Replaces the address reported inside the payload with the sender
                                // address that Receive filled into remote.
                                dev.net.NetIPAddr.Parse(remote.Address.ToString());
                                if (listener != null) listener.OnDeviceFound( dev);
                            }
						}
					}
				}
				catch (Exception) { return; }
			}
		}

		private void threadCmd()
		{
			MsgSendCmd_t msg = new MsgSendCmd_t();
			byte[] data;
			IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
			while (b_cmd)
			{
				try
				{
					Thread.Sleep(3);
					if (udp_cmd == null) return;
					// Blocks until a datagram arrives; closing udp_cmd ends the wait with
					// ObjectDisposedException or SocketException, which end the thread.
					data = udp_cmd.Receive(ref remote);
					Util.SaveLog("recv", data);
					// Packets are still logged when there is no listener; only dispatch is
					// skipped.
					if (listener == null) continue;
					if (msg.Parse(data))
					{
						// Fresh reply objects for each packet, so a listener may keep the object
						// it receives.
						PLATFORM_INFO_T pf = new PLATFORM_INFO_T();
						RK_NETPARAM_T np = new RK_NETPARAM_T();
						REBOOT_TIME_T rt = new REBOOT_TIME_T();
						Punch_DAY_T pd = new Punch_DAY_T();
						OtherParam_T op = new OtherParam_T();
						DEVINFO_T devInfo = new DEVINFO_T();
                        SendCardParam_T sendCardParam = new SendCardParam_T();
                        PostRecordParam_T postRecordParam = new PostRecordParam_T();
                        switch (msg.cmdId)
						{
							case 1:
								if (pf.Parse(msg.cmdData))
								{
									listener.OnGetPlatformInfo( pf);
								}
								break;

							case 55:
								if (np.Parse(msg.cmdData))
								{
									listener.OnGetFaceNetwork( np);
								}
								break;

							case 57:
								if (rt.Parse(msg.cmdData))
								{
									listener.OnGetFaceRebootTime( rt);
								}
								break;

							case 59:
								if (pd.Parse(msg.cmdData))
								{
									listener.OnGetFacePunchDay( pd);
								}
								break;

							case 61:
								if (op.Parse(msg.cmdData))
								{
									listener.OnGetFaceOtherParam( op);
								}
								break;

							case 63:
								if (devInfo.Parse(msg.cmdData))
								{
									listener.OnGetDevInfo( devInfo);
								}
								break;

							case 47:
								// Set acknowledgements carry one byte, and the callback gets true
								// only when that byte is 0; any other payload length is dropped
								// without a callback.
								if (msg.cmdDataLength == 1)
								{
									listener.OnSetFaceNetwork( (msg.cmdData[0] == 0));
								}
								break;

							case 49:
								if (msg.cmdDataLength == 1)
								{
									listener.OnSetFaceRebootTime( (msg.cmdData[0] == 0));
								}
								break;

							case 51:
								if (msg.cmdDataLength == 1)
								{
									listener.OnSetFacePunchDay( (msg.cmdData[0] == 0));
								}
								break;

							case 53:
								if (msg.cmdDataLength == 1)
								{
									listener.OnSetFaceOtherParam( (msg.cmdData[0] == 0));
								}
								break;

							case 67:
								// The whole payload is decoded as text with the platform default
								// encoding.
								listener.OnGetLicense( Encoding.Default.GetString(msg.cmdData, 0, msg.cmdDataLength));
								break;

							case 69:
								if (msg.cmdDataLength == 1)
								{
									listener.onSetLicense( (msg.cmdData[0] == 0));
								}
								break;
                            case 71:
                                if(sendCardParam.Parse(msg.cmdData))
                                    listener.OnGetSendCardParam(sendCardParam);
                                break;
                            case 73:
                                if (msg.cmdDataLength == 1)
                                {
                                    listener.onSetSendCardParam( (msg.cmdData[0] == 0));
                                }
                                break;
							case 75:
                                if (postRecordParam.Parse(msg.cmdData))
                                    listener.OnGetPostRecordParam(postRecordParam);
								break;
							case 77:
								if (msg.cmdDataLength == 1)
								{
									listener.onSetPostRecordParam( (msg.cmdData[0] == 0));
								}
								break;
						}
						
					}
				}
				catch (ObjectDisposedException) { return; }
				catch (SocketException) { return; }
                catch (Exception) { }
			}
		}

        private void threadPridalor()
        {
            byte[] data;
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (b_pridalor)
            {
                try
                {
                    Thread.Sleep(3);
                    if (udp_pridalor == null) return;
                    data = udp_pridalor.Receive(ref remote);
                    Util.SaveLog("recv", data);
                    if (listener == null) continue;
                    // Frames shorter than 5 bytes are dropped; this guarantees that indexes 2-4
                    // exist for the reads below.
                    if (data.Length >= 5)
                    {
                        // Dispatches on the opcode at byte 1, the position the send methods write
                        // it to; the replies 0x3B, 0x82, 0x84 and 0x88 carry the same opcodes as
                        // the matching requests.
                        switch (data[1])
                        {
                            case 0x3A:
                                // Expected 9 bytes: the header, a 6-byte name, and the checksum.
                                // The name comes back as 12 uppercase hex digits, the same form
                                // PridalorSetDeviceName takes.
                                if (data.Length == 9)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < 6; i++)
                                    {
                                        sb.AppendFormat("{0:X2}", data[i + 2]);
                                    }
                                    listener.OnPridalorGetDeviceName( sb.ToString());
                                }
                                break;
                            case 0x3B:
                                listener.OnPridalorSetDeviceName();
                                break;
                            case 0x81:
                                // Length at byte 2 and text from byte 3, mirroring
                                // PridalorSetDeviceSecret: 1, 0x81, 3, 'a', 'b', 'c', checksum
                                // yields "abc". A length past the frame end throws, and the
                                // general catch skips that frame.
                                listener.OnPridalorGetDeviceSecret( Encoding.Default.GetString(data, 3, data[2]));
                                break;
                            case 0x82:
                                listener.OnPridalorSetDeviceSecret();
                                break;
                            case 0x83:
                                listener.OnPridalorGetProductKey( Encoding.Default.GetString(data, 3, data[2]));
                                break;
                            case 0x84:
                                listener.OnPridalorSetProductKey();
                                break;
                            case 0x69:
                                // Three header bytes, six password bytes and a checksum make the
                                // 10 bytes; the password is returned as 12 uppercase hex digits.
                                if (data.Length == 10 && data[2] == 6)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < 6; i++)
                                    {
                                        sb.AppendFormat("{0:X2}", data[i + 3]);
                                    }
                                    listener.OnPridalorGetSectionPassword( sb.ToString());
                                }
                                break;
                            case 0x88:
                                listener.OnPridalorSetSectionPassword();
                                break;
                            case 0x64:
                                // Big-endian from bytes 3 and 4: 0x01, 0x2C gives 300.
                                listener.OnPridalorGetDoorNo( (data[3] << 8) | data[4]);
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
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                catch (Exception) { }
            }
        }
	}
}
