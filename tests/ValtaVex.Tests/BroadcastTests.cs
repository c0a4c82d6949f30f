/*
 * Exercises Broadcast's UDP exchanges with the test standing in for a device. The test binds
 * sockets on a loopback device address, calls a Broadcast request, checks the datagram that
 * arrives, and answers with a framed reply. It then waits for the matching listener callback.
 * Recorder turns callbacks from the receiving thread into items that the test thread waits on
 * through Next. Each test starts the receiver it needs and stops it in finally, so the ports are
 * free for the next test. The last tests cover recovery after a failed bind and a few parameter
 * setters, and they use no network.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ValtaVex.Tests
{
    /// <summary>
    /// Broadcast against a fake device on 127.0.0.2 (cmd port 24680, door port 4567); the
    /// receivers bind on Constants.sys_ip (127.0.0.1 in App.config).
    /// </summary>
    public class BroadcastTests
    {
        const string DEV = "127.0.0.2";

        /// <summary>
        /// A listener that records each result in order of arrival. Only the callbacks these tests
        /// trigger are overridden.
        /// </summary>
        class Recorder : BroadcastForm
        {
            public readonly BlockingCollection<object> Got = new BlockingCollection<object>();
            public override void OnGetSendCardParam(SendCardParam_T result) { Got.Add(result); }
            public override void onSetPostRecordParam(bool result) { Got.Add(result); }
            public override void OnDeviceFound(DISCONVER_DEV_T dd) { Got.Add(dd); }
            public override void OnPridalorGetDoorNo(int doorNo) { Got.Add(doorNo); }
        }

        /// <summary>
        /// Waits up to three seconds for the next recorded callback and fails the test if none
        /// arrives.
        /// </summary>
        static object Next(Recorder r)
        {
            object o;
            Assert.True(r.Got.TryTake(out o, 3000), "no listener call");
            return o;
        }

        /// <summary>
        /// A socket on the fake device address at the given port. The three-second receive timeout
        /// makes a missing request throw instead of hanging the test.
        /// </summary>
        static UdpClient Device(int port)
        {
            UdpClient dev = new UdpClient(new IPEndPoint(IPAddress.Parse(DEV), port));
            dev.Client.ReceiveTimeout = 3000;
            return dev;
        }

        /// <summary>
        /// Builds a datagram in the same frame format that Broadcast sends, so Broadcast's receiver
        /// can parse the replies.
        /// </summary>
        internal static byte[] Frame(int cmdId, byte[] data)
        {
            MsgSendCmd_t msg = new MsgSendCmd_t();
            msg.cmdId = cmdId;
            msg.cmdData = data;
            msg.cmdDataLength = data.Length;
            return msg.ToBytes();
        }

        [Fact]
        public void GetSendCardParamDeliversTheDeviceBytes()
        {
            Recorder r = new Recorder();
            Broadcast b = new Broadcast(r);
            b.StartCmd();
            try
            {
                using (UdpClient dev = Device(Broadcast.UDP_CMD_PORT))
                {
                    // The request is sent only after the device socket is bound, so the datagram
                    // has a receiver.
                    b.GetSendCardParam(DEV);
                    // Receive fills host with the sender's endpoint, and the reply goes back to
                    // that endpoint.
                    IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                    MsgSendCmd_t req = new MsgSendCmd_t();
                    Assert.True(req.Parse(dev.Receive(ref host)));
                    Assert.Equal(70, req.cmdId);
                    byte[] reply = Frame(71, new byte[] { 1, 2, 3, 4, 5 });
                    dev.Send(reply, reply.Length, host);
                    // The five reply bytes must come back unchanged in the SendCardParam_T passed
                    // to the listener.
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, ((SendCardParam_T)Next(r)).ToBytes());
                }
            }
            finally { b.StopCmd(); }
        }

        [Fact]
        public void SetPostRecordParamSendsItAndReportsTheAnswer()
        {
            Recorder r = new Recorder();
            Broadcast b = new Broadcast(r);
            b.StartCmd();
            try
            {
                using (UdpClient dev = Device(Broadcast.UDP_CMD_PORT))
                {
                    // Three distinct bytes make the payload easy to recognise in the request.
                    PostRecordParam_T p = new PostRecordParam_T();
                    p.Parse(new byte[] { 0xA0, 0xB1, 0xC2 });
                    b.SetPostRecordParam(DEV, p);
                    IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                    // The request arrives as two datagrams, header first and then data, so the
                    // test joins them before parsing.
                    byte[] head = dev.Receive(ref host);
                    byte[] body = dev.Receive(ref host);
                    byte[] whole = new byte[head.Length + body.Length];
                    head.CopyTo(whole, 0);
                    body.CopyTo(whole, head.Length);
                    MsgSendCmd_t req = new MsgSendCmd_t();
                    Assert.True(req.Parse(whole));
                    Assert.Equal(76, req.cmdId);
                    Assert.Equal(new byte[] { 0xA0, 0xB1, 0xC2 }, req.cmdData);
                    byte[] reply = Frame(77, new byte[] { 0 });
                    dev.Send(reply, reply.Length, host);
                    // A reply carrying a single 0 byte is expected to reach the listener as true.
                    Assert.Equal(true, Next(r));
                }
            }
            finally { b.StopCmd(); }
        }

        [Fact]
        public void DiscoveryReplyReachesOnDeviceFound()
        {
            Recorder r = new Recorder();
            Broadcast b = new Broadcast(r);
            b.StartBroad();
            try
            {
                DISCONVER_DEV_T d = new DISCONVER_DEV_T();
                Bytes.ToBytes("DEV0001", d.devId);
                // This address inside the payload differs from the sender's address.
                d.net.NetIPAddr.Parse("192.168.1.50");
                byte[] reply = Frame(3, d.ToBytes());
                // Port 0 lets the system choose the sending port, since only the source address
                // matters here.
                using (UdpClient dev = new UdpClient(new IPEndPoint(IPAddress.Parse(DEV), 0)))
                {
                    dev.Send(reply, reply.Length, new IPEndPoint(IPAddress.Parse(Constants.sys_ip), Broadcast.UDP_BROAD_PORT));
                }
                DISCONVER_DEV_T found = (DISCONVER_DEV_T)Next(r);
                Assert.Equal("DEV0001", found.getDevId());
                // The reported address is the datagram's source, not the one written in the
                // payload.
                Assert.Equal(DEV, found.net.NetIPAddr.ToString());
            }
            finally { b.StopBroad(); }
        }

        [Fact]
        public void PridalorGetDoorNoDeliversTheNumber()
        {
            Recorder r = new Recorder();
            Broadcast b = new Broadcast(r);
            b.StartPridalor();
            try
            {
                using (UdpClient dev = Device(Broadcast.PRIDALOR_PORT))
                {
                    b.PridalorGetDoorNo(DEV);
                    IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                    // The last byte of the request is the XOR of the four bytes before it, the
                    // same rule the reply below is built with.
                    Assert.Equal(new byte[] { 0x01, 0x64, 0x01, 0x01, 0x65 }, dev.Receive(ref host));
                    byte[] reply = { 0x01, 0x64, 0x02, 0x01, 0x2C, 0x01 ^ 0x64 ^ 0x02 ^ 0x01 ^ 0x2C };
                    dev.Send(reply, reply.Length, host);
                    // 300 is 0x012C, matching the two bytes just before the reply's check byte.
                    Assert.Equal(300, Next(r));
                }
            }
            finally { b.StopPridalor(); }
        }

        [Fact]
        public void StartAfterAFailedBindWorks()
        {
            Recorder r = new Recorder();
            Broadcast b = new Broadcast(r);
            // Both ports are held by sockets that refuse sharing, so each Start must fail to bind.
            using (Hold(Broadcast.UDP_CMD_PORT))
            using (Hold(Broadcast.PRIDALOR_PORT))
            {
                Assert.Throws<SocketException>(() => b.StartCmd());
                Assert.Throws<SocketException>(() => b.StartPridalor());
            }
            // Once the ports are free, the same Broadcast must start again. A failed Start must
            // leave nothing behind that blocks this.
            b.StartCmd();
            b.StartPridalor();
            try
            {
                using (UdpClient dev = Device(Broadcast.UDP_CMD_PORT))
                using (UdpClient door = Device(Broadcast.PRIDALOR_PORT))
                {
                    // Both channels work after the retry, so each device socket must receive its
                    // own request.
                    b.GetSendCardParam(DEV);
                    b.PridalorGetDoorNo(DEV);
                    IPEndPoint host = new IPEndPoint(IPAddress.Any, 0);
                    MsgSendCmd_t req = new MsgSendCmd_t();
                    Assert.True(req.Parse(dev.Receive(ref host)));
                    Assert.Equal(70, req.cmdId);
                    Assert.Equal(new byte[] { 0x01, 0x64, 0x01, 0x01, 0x65 }, door.Receive(ref host));
                }
            }
            finally { b.StopCmd(); b.StopPridalor(); }
        }

        [Fact]
        public void ShorterNameClearsTheOldOne()
        {
            // Each setter gets a long value and then a short one. The getter must not show the
            // tail of the longer value.
            WriteMacAddr_T w = new WriteMacAddr_T();
            w.setMqttName("longer-name");
            w.setMqttName("ab");
            w.setMqttPassword("longer-password");
            w.setMqttPassword("cd");
            OtherParam_T op = new OtherParam_T();
            op.setBluetoothName("BT-LONG-NAME");
            op.setBluetoothName("BT1");
            Assert.Equal("ab", w.getMqttName());
            Assert.Equal("cd", w.getMqttPassword());
            Assert.Equal("BT1", op.getBluetoothName());
        }

        [Fact]
        public void IpPartAbove255IsRefused()
        {
            IPAddrDef_T ip = new IPAddrDef_T();
            // 256 is outside 0–255, so Parse must return false.
            Assert.False(ip.Parse("192.168.1.256"));
        }

        // Mono binds UDP with SO_REUSEADDR, so only a socket without it keeps the port from Start.
        static UdpClient Hold(int port)
        {
            UdpClient u = new UdpClient(AddressFamily.InterNetwork);
            // Set before Bind, because exclusive use can only be chosen while the socket is still
            // unbound.
            u.ExclusiveAddressUse = true;
            u.Client.Bind(new IPEndPoint(IPAddress.Parse(Constants.sys_ip), port));
            return u;
        }
    }
}
