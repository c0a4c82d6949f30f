/*
 * Exercises FtpServer over loopback with FtpWebRequest. Each test calls NewRoot before Start,
 * because NewRoot sets Constants.ftp_root to a fresh temp folder and Constants.ftp_port to a free
 * port, and the server reads both. The first test starts and stops the server on an STA thread
 * with a WinForms synchronization context. It downloads one file and uploads another, then binds
 * the same port after Stop to show the port was freed. The second test logs in with a wrong
 * password and expects NotLoggedIn.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValtaVex.Tests
{
    public class FtpTests
    {
        private static FtpWebRequest Request(string path, string method, string password)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(string.Format("ftp://127.0.0.1:{0}/{1}", Constants.ftp_port, path));
            request.Method = method;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.Credentials = new NetworkCredential(Constants.sys_user, password);
            return request;
        }

        // MainForm starts and stops the servers on the UI thread, under a WinForms synchronization context
        private static void OnUiThread(Action action)
        {
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                action();
            });
            // A background thread cannot keep the test process alive if Start or Stop hangs.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The wait is capped at 10 seconds, so a Start or Stop that never returns fails the
            // test instead of blocking it.
            Assert.True(thread.Join(10000));
        }

        private static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "ftptest_" + Guid.NewGuid().ToString("N"));
            // Creates device/G0001/down for the download, which also creates device/G0001, the
            // folder the upload writes into.
            Directory.CreateDirectory(Path.Combine(root, "device", "G0001", "down"));
            Constants.ftp_root = root;
            // Binding port 0 lets the OS pick a free port. The listener is stopped straight away
            // so FtpServer can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Constants.ftp_port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return root;
        }

        [Fact]
        public void DeviceDownloadsAndUploadsFilesAndStopFreesThePort()
        {
            FtpServer server = new FtpServer();
            string root = NewRoot();
            try
            {
                OnUiThread(server.Start);
                Assert.True(server.IsStarted);
                File.WriteAllText(Path.Combine(root, "device", "G0001", "down", "G0001.key"), "keys");
                using (WebResponse response = Request("device/G0001/down/G0001.key", WebRequestMethods.Ftp.DownloadFile, Constants.sys_pwd).GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    Assert.Equal("keys", reader.ReadToEnd());
                }

                FtpWebRequest upload = Request("device/G0001/0000ABCD.jpg", WebRequestMethods.Ftp.UploadFile, Constants.sys_pwd);
                byte[] data = Encoding.ASCII.GetBytes("jpeg");
                using (Stream stream = upload.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // The upload is only finished once the response is read, so the file is checked
                // after GetResponse.
                upload.GetResponse().Close();
                Assert.Equal("jpeg", File.ReadAllText(Path.Combine(root, "device", "G0001", "0000ABCD.jpg")));
            }
            finally
            {
                OnUiThread(server.Stop);
                Directory.Delete(root, true);
            }
            Assert.False(server.IsStarted);
            // Binding the port on all interfaces succeeds only if Stop released the server's
            // listener; otherwise Start throws and the test fails.
            TcpListener listener = new TcpListener(IPAddress.Any, Constants.ftp_port);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            FtpServer server = new FtpServer();
            string root = NewRoot();
            try
            {
                // Started directly on the test thread, unlike the first test.
                server.Start();
                Assert.True(server.IsStarted);
                WebException e = Assert.Throws<WebException>(() => Request("", WebRequestMethods.Ftp.ListDirectory, Constants.sys_pwd + "x").GetResponse().Close());
                // The FTP reply carried by the exception holds the login status.
                Assert.Equal(FtpStatusCode.NotLoggedIn, ((FtpWebResponse)e.Response).StatusCode);
            }
            finally
            {
                server.Stop();
                Directory.Delete(root, true);
            }
        }
    }
}
