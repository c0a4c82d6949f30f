/*
 * Runs the HTTP API end to end against the configured database. One Program fixture is shared by
 * every test in the class: it sets the Constants ports, a temp ftp_root and db_string, opens the
 * database, starts the services and waits for the internal server_client to reach the broker. Each
 * test instance deletes both test serials in its constructor and again in Dispose, so each test
 * starts without them. Post sends alternating name and value strings and parses the JSON reply.
 * Code and Data pick parts out of that reply, and the tests expect code 0 from calls that succeed.
 * Results are checked through the API and also by direct SQL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using MQTTnet;
using MQTTnet.Client;
using MySql.Data.MySqlClient;
using Xunit;

namespace ValtaVex.Tests
{
    // The HTTP API as an integrator calls it: API (as MainForm joins it) with the database of
    // db_string and its MQTT, HTTP and FTP servers on test ports, urlencoded POSTs from WebClient
    // with the sys_user login.
    // The "\" joined key file paths are found where the program puts them only with MONO_IOMAP=all.
    public class HttpApiTests : IClassFixture<HttpApiTests.Program>, IDisposable
    {
        const string Serial = "GH101", Serial2 = "GH102";
        /// <summary>
        /// The port must match the http_port that Program sets.
        /// </summary>
        const string Url = "http://127.0.0.1:18085/api/?method=";
        readonly Program program;

        public class Program : IDisposable
        {
            /// <summary>
            /// A unique name per fixture. Dispose deletes every temp folder and file whose name
            /// starts with it, which also catches files created from "\" joined paths.
            /// </summary>
            public readonly string root = Path.Combine(Path.GetTempPath(), "vvhttp_" + Guid.NewGuid().ToString("N"));
            public readonly API api;

            public Program()
            {
                Directory.CreateDirectory(root);
                Constants.ftp_root = root;
                Constants.db_string = ConfigurationManager.AppSettings["db_string"];
                Constants.http_port = 18085;
                Constants.mqtt_port = 18835;
                Constants.ftp_port = 12125;
                api = new API(new Log(), null);
                Assert.True(api.OpenDb());
                api.StartService();
                // Polls up to 100 times, 100 ms apart, for the API's own MQTT client. The loop
                // ends without failing if that client never appears.
                for (int i = 0; i < 100 && !api.GetMqttServer().IsOnline("server_client"); i++) Thread.Sleep(100);
            }

            public void Dispose()
            {
                // The API is disposed before the rows of both serials are removed from
                // mqtt_device_other by SQL.
                api.Dispose();
                Exec("delete from mqtt_device_other where serial in ('" + Serial + "','" + Serial2 + "')");
                foreach (string d in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(root) + "*"))
                    Directory.Delete(d, true);
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(root) + "*"))
                    File.Delete(f);
            }
        }

        /// <summary>
        /// Discards every log entry.
        /// </summary>
        class Log : ILogCallback
        {
            public void OnAddLog(IServer server, string content, string header = "") { }
        }

        public HttpApiTests(Program program)
        {
            this.program = program;
            // Running Dispose first removes devices left by an earlier test or run, so device.add
            // never meets an existing serial.
            Dispose();
        }

        public void Dispose()
        {
            program.api.GetDb().deleteDevice(Serial);
            program.api.GetDb().deleteDevice(Serial2);
        }

        /// <summary>
        /// Opens its own connection and returns the first column of the first row, which the tests
        /// compare to an expected string.
        /// </summary>
        static object Exec(string sql)
        {
            using (var conn = new MySqlConnection(ConfigurationManager.AppSettings["db_string"]))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                    return cmd.ExecuteScalar();
            }
        }

        static Dictionary<string, object> Post(string method, params string[] kv)
        {
            var values = new NameValueCollection();
            // kv holds name, value pairs, so its length must be even.
            for (int i = 0; i < kv.Length; i += 2) values.Add(kv[i], kv[i + 1]);
            // UploadValues sends the collection as an urlencoded POST with the sys_user login.
            // JavaScriptSerializer turns the UTF-8 reply into nested dictionaries, with JSON
            // arrays as ArrayList and small integers as int.
            using (var client = new WebClient { Credentials = new NetworkCredential(Constants.sys_user, Constants.sys_pwd) })
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(client.UploadValues(Url + method, values)));
        }

        static int Code(string method, params string[] kv)
        {
            // The cast works because the serializer returns small JSON integers as int.
            return (int)Post(method, kv)["code"];
        }

        static object Data(Dictionary<string, object> result, string key)
        {
            // Only for replies whose data field is a JSON object.
            return ((Dictionary<string, object>)result["data"])[key];
        }

        static void AddDevice(string serial, string name)
        {
            Assert.Equal(0, Code("device.add", "serial", serial, "name", name, "password", "123456", "device_no", "1", "mac", "AA:BB:CC:00:00:01", "btkey", "k", "btkey_type", "0"));
        }

        [Fact]
        public void DevicesAreAddedReadAndDeleted()
        {
            AddDevice(Serial, "Front door 1");
            Assert.Equal("Front door 1|AA:BB:CC:00:00:01|127.0.0.1", Exec("select concat(b.name,'|',a.mac,'|',a.ipaddress) from mqtt_device a join t_device b on b.id=a.sourceid where a.serial='" + Serial + "'"));
            // Adding the same serial a second time is expected to return code 7.
            Assert.Equal(7, Code("device.add", "serial", Serial, "name", "x", "password", "1", "device_no", "1", "mac", "", "btkey", "", "btkey_type", "0"));
            // No client is subscribed as this device here, and the test expects false.
            // RemoteCommandsReachTheDevice expects true once a client is subscribed.
            Assert.Equal(false, Data(Post("device.state.get", "serial", Serial), "value"));
            Assert.Equal("Front door 1", Data(Post("device.info.get", "serial", Serial), "name"));
            Assert.Equal(0, Code("device.delete", "serial", Serial));
            // After the delete, both reading and deleting the serial are expected to return code
            // 8.
            Assert.Equal(8, Code("device.info.get", "serial", Serial));
            Assert.Equal(8, Code("device.delete", "serial", Serial));
        }

        [Fact]
        public void ConcurrentRequestsAllAnswer()
        {
            AddDevice(Serial, "gate");
            // Lifts the per-host connection limit so all 20 requests can be open at once instead
            // of queuing.
            ServicePointManager.DefaultConnectionLimit = 20;
            int[] codes = new int[20];
            // Own threads, not the pool's: the pool also pings the broker for server_client.
            List<Thread> threads = Enumerable.Range(0, 20).Select(i => new Thread(() => codes[i] = Code("device.info.get", "serial", Serial))).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.All(codes, c => Assert.Equal(0, c));
        }

        [Fact]
        public void KeysNamesAndKeyFilesAreStoredAndCopied()
        {
            AddDevice(Serial, "gate 1");
            AddDevice(Serial2, "gate 2");
            Assert.Equal(true, Data(Post("key.add", "serial", Serial, "keyid", "0000A001", "cardid", "12345678", "periodNo", "0"), "value"));
            Assert.Equal(0, Code("key.add", "serial", Serial, "keyid", "0000A002", "cardid", "777", "periodNo", "1"));
            // Repeating a keyid on the same serial is expected to return code 11.
            Assert.Equal(11, Code("key.add", "serial", Serial, "keyid", "0000A001", "cardid", "1", "periodNo", "0"));
            Assert.Equal(0, Code("keyname.add", "serial", Serial, "keyid", "0000A001", "name", "Alice", "type", "0"));
            // The keyid value lists ids end to end, eight characters each: "0000A0010000A002"
            // names 0000A001 and 0000A002.
            Assert.Equal(0, Code("keys.copy", "serial", Serial, "serial_to", Serial2, "keyid", "0000A0010000A002"));
            // After the copy, Serial2 is expected to hold both keys and the name Alice.
            Assert.Equal("0000A001,0000A002|Alice", Exec("select concat((select group_concat(keyId order by keyId) from mqtt_device_key where serial='" + Serial2 + "'),'|',(select group_concat(content) from mqtt_device_user_message where serial='" + Serial2 + "'))"));

            Assert.Equal(true, Data(Post("key.delete", "serial", Serial2, "keyid", "0000A002"), "value"));
            Assert.Equal(true, Data(Post("keyname.delete", "serial", Serial2, "keyid", "0000A001", "type", "0"), "value"));
            // Only 0000A001 is expected to remain, and no user messages.
            Assert.Equal("0000A001|0", Exec("select concat((select group_concat(keyId) from mqtt_device_key where serial='" + Serial2 + "'),'|',(select count(*) from mqtt_device_user_message where serial='" + Serial2 + "'))"));

            // The target device has no folder yet under ftp_root.
            string from = program.root + "\\device\\" + Serial + "\\", to = program.root + "\\device\\" + Serial2 + "\\";
            Directory.CreateDirectory(from);
            File.WriteAllText(from + "0000A001.bin", "template");
            File.WriteAllText(from + "0000A001.jpg", "photo");
            // Only 0000A001 has files, so 0000A002 is expected in the fail list. The 0000A001
            // files are still copied into the new folder.
            var result = Post("keyfiles.copy", "serial", Serial, "serial_to", Serial2, "keyid", "0000A0010000A002");
            Assert.Equal(0, result["code"]);
            Assert.Equal("0000A002", ((ArrayList)Data(result, "fail")).Cast<string>().Single());
            Assert.Equal("template", File.ReadAllText(to + "0000A001.bin"));
            Assert.Equal("photo", File.ReadAllText(to + "0000A001.jpg"));
        }

        [Fact]
        public async Task BrushRecordsAreReadAndDeleted()
        {
            AddDevice(Serial, "gate");
            var client = new MqttFactory().CreateMqttClient();
            // A separate client publishes on 10/10/RD as a device would. The record stored from
            // this t=7 message is expected to carry keyId 12345678.
            await client.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("pub_t").WithTcpServer("127.0.0.1", Constants.mqtt_port).Build());
            await client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("10/10/RD")
                .WithPayload(Encoding.UTF8.GetBytes("{\"s\":\"" + Serial + "\",\"t\":7,\"d\":\"eFY0EmC7HmsBAQAA\"}")).Build());
            await client.DisconnectAsync();

            ArrayList records = null;
            // The broker handles the publish asynchronously, so records.get is polled up to 50
            // times, 100 ms apart, until a record appears.
            for (int n = 0; n < 50 && (records == null || records.Count == 0); n++, Thread.Sleep(100))
                records = (ArrayList)Post("records.get", "serial", Serial, "lastid", "0")["data"];
            var record = (Dictionary<string, object>)records.Cast<object>().Single();
            Assert.Equal("12345678", record["keyId"]);
            // Convert.ToInt64 accepts the value whether the serializer returned it as int or as
            // long.
            Assert.Equal(0x12345678, Convert.ToInt64(Data(Post("newbrushcard.get", "serial", Serial, "lastid", "0"), "value")));

            // Deleting with lastid set to the record's id removes it, so a records.get from 0 then
            // returns an empty list.
            Assert.Equal(0, Code("records.delete", "serial", Serial, "lastid", record["id"].ToString()));
            Assert.Empty((ArrayList)Post("records.get", "serial", Serial, "lastid", "0")["data"]);
        }

        [Fact]
        public void RemoteCommandsReachTheDevice()
        {
            AddDevice(Serial, "gate 1");
            AddDevice(Serial2, "gate 2");
            using (var device = MqttDevice.Subscribe(Constants.mqtt_port, Serial, "10/10/" + Serial))
            {
                Assert.Equal(true, Data(Post("device.state.get", "serial", Serial), "value"));
                // Six methods, one of which sends two commands, plus the two face.register calls
                // give the nine publishes read below.
                foreach (string method in new[] { "device.opendoor", "device.data.clear", "device.data.update", "device.time.sync", "device.reset", "device.records.upload" })
                    Assert.Equal(0, Code(method, "serial", Serial));
                Assert.Equal(0, Code("face.register", "serial", Serial, "keyid", "0000A001", "type", "device"));
                Assert.Equal(0, Code("face.register", "serial", Serial, "keyid", "0000A001", "type", "file"));
                for (int i = 0; i < 9; i++)  // device.data.clear sends two commands
                    Assert.Equal("10/10/" + Serial, MqttDevice.ReadPublishTopic(device, out _));
                // Serial2 has no subscribed client, and the test expects code 9.
                Assert.Equal(9, Code("device.opendoor", "serial", Serial2));
            }
        }

        [Fact]
        public void CallsWithoutTheLoginAreRefused()
        {
            AddDevice(Serial, "gate");
            // Tries no credentials and then a wrong password. Both must get 401, and the device is
            // checked afterwards to show neither delete took effect.
            foreach (var login in new[] { null, new NetworkCredential(Constants.sys_user, Constants.sys_pwd + "x") })
                using (var client = new WebClient { Credentials = login })
                {
                    var e = Assert.Throws<WebException>(() => client.UploadValues(Url + "device.delete", new NameValueCollection { { "serial", Serial } }));
                    Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
                }
            Assert.Equal(0, Code("device.info.get", "serial", Serial));
        }

        [Fact]
        public void AClientThatLeavesBeforeItsAnswerLeavesTheServerRunning()
        {
            AddDevice(Serial, "gate");
            string login = Convert.ToBase64String(Encoding.UTF8.GetBytes(Constants.sys_user + ":" + Constants.sys_pwd));
            // The request is built by hand on a raw socket so the client can vanish before the
            // answer arrives.
            byte[] request = Encoding.ASCII.GetBytes("POST /api/?method=device.info.get HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Basic " + login
                + "\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + ("serial=" + Serial).Length + "\r\n\r\nserial=" + Serial);
            lock (program.api)  // the request waits for the API until its client has gone
            {
                var tcp = new TcpClient("127.0.0.1", Constants.http_port);
                tcp.GetStream().Write(request, 0, request.Length);
                Thread.Sleep(300);
                // Linger 0 makes Close reset the connection instead of closing it normally, so the
                // server later writes its answer to a dead socket.
                tcp.Client.LingerState = new LingerOption(true, 0);
                tcp.Close();
            }
            // Gives the server time to take the lock and fail its write. The next Post shows the
            // server still answers.
            Thread.Sleep(300);
            Assert.Equal("gate", Data(Post("device.info.get", "serial", Serial), "name"));
        }
    }
}
