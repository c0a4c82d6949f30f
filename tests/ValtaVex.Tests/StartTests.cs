/*
 * Builds MainForm, waits for its MQTT, HTTP and FTP listeners, sends a framed DISCONVER_DEV_T over
 * UDP as a device would, waits for the log to record it, then checks that closing the form frees
 * the MQTT and FTP ports.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ValtaVex.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainFormStartsTheServicesAndStopsThemOnClose()
        {
            var form = new MainForm();
            // Polls up to 5 s (50 × 100 ms); the HTTP and FTP checks after it assume those
            // services are up by then.
            for (int i = 0; i < 50 && !Listening(Constants.mqtt_port); i++) Thread.Sleep(100);
            Assert.True(Listening(Constants.mqtt_port));
            Assert.True(Listening(Constants.http_port));
            Assert.True(Listening(Constants.ftp_port));
            using (UdpClient dev = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] reply = BroadcastTests.Frame(3, new DISCONVER_DEV_T().ToBytes());
                dev.Send(reply, reply.Length, new IPEndPoint(IPAddress.Parse(Constants.sys_ip), Broadcast.UDP_BROAD_PORT));
            }
            string log = Constants.log_path + "\\ValtaVex.log";
            // Logging can lag the UDP send, so the log is polled for up to 3 s.
            for (int i = 0; i < 30 && !File.ReadAllText(log).Contains("device found"); i++) Thread.Sleep(100);
            Assert.Contains("device found", File.ReadAllText(log));
            form.Close();
            Assert.False(Listening(Constants.mqtt_port));
            Assert.False(Listening(Constants.ftp_port));
        }

        static bool Listening(int port)
        {
            try
            {
                // A refused connection throws SocketException, which counts as not listening.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
