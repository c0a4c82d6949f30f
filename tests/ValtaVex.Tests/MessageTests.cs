/*
 * Feeds device messages to MessageThread and checks what it produces: files under ftp_root, rows
 * in the database, or MQTT publishes. Each test instance points ftp_root at a new temp folder and
 * recreates the GMSG1 device. Dispose deletes that device, its check members and every temp entry
 * named after root. Tests that need a broker start an MqttServer on port 18836, wait for
 * server_client, listen as the device or the app, publish from a separate client, read the reply
 * and stop the server in finally. Message builds the JSON envelope with serial s, type t and
 * payload d.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Client;
using MySql.Data.MySqlClient;
using Xunit;

namespace ValtaVex.Tests
{
    // Device messages through MessageThread with the configured database (db_string). Without a
    // broker the MqttClient is null, so a publish fails and is logged, after the work is done; the
    // t=54 case runs the program's MqttServer and a device subscribed to its own topic.
    // The files are found where the program puts them only with MONO_IOMAP=all (as it is run).
    public class MessageTests : IDisposable
    {
        const string Serial = "GMSG1";
        readonly string root = Path.Combine(Path.GetTempPath(), "vvmsg_" + Guid.NewGuid().ToString("N"));
        readonly MqttServer server = new MqttServer(null);

        public MessageTests()
        {
            Directory.CreateDirectory(root);
            Constants.ftp_root = root;
            Constants.db_string = ConfigurationManager.AppSettings["db_string"];
            using (IDb db = IDb.CreateInstance())
            {
                Assert.True(db.Open());
                // Deleting before adding clears a device left by an earlier run.
                db.deleteDevice(Serial);
                db.addDevice("msg test", Serial, "123456", 1, "", "", 0, "127.0.0.1");
            }
        }

        public void Dispose()
        {
            using (IDb db = IDb.CreateInstance())
            {
                if (db.Open())
                {
                    db.deleteDevice(Serial);
                    // Also clears mqtt_device_key_check rows, which
                    // CheckErrorStoresTheMembersTheDeviceReports writes.
                    db.clearDeviceCheckMembers(Serial);
                }
            }
            // Without MONO_IOMAP the "\" joined paths are single names beside root.
            foreach (string d in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(root) + "*"))
                Directory.Delete(d, true);
            foreach (string f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(root) + "*"))
                File.Delete(f);
        }

        string Message(int t, string d)
        {
            // d is inserted without escaping, so it must not contain quotes or backslashes.
            return "{\"s\":\"" + Serial + "\",\"t\":" + t + ",\"d\":\"" + d + "\"}";
        }

        void AddKeys(params long[] ids)
        {
            using (IDb db = IDb.CreateInstance())
            {
                Assert.True(db.Open());
                foreach (long id in ids)
                    Assert.True(db.addDeviceKey(Serial, id, id, Constants.key_type, DateTime.Now.AddDays(1), 0));
            }
        }

        [Fact]
        public void MembersRequestAllWritesTheDownloadFiles()
        {
            string folder = root + "\\device\\" + Serial;
            Directory.CreateDirectory(folder);
            // 516 bytes counting upward and wrapping at 256, so the template read back can be
            // compared byte for byte.
            byte[] bin = Enumerable.Range(0, 512 + 4).Select(i => (byte)i).ToArray();
            byte[] jpgB = new byte[] { 0xFF, 0xD8, 1, 2, 3 }, jpgC = new byte[] { 0xFF, 0xD8, 9 };
            File.WriteAllBytes(folder + "\\0000000B.bin", bin);
            File.WriteAllBytes(folder + "\\0000000B.jpg", jpgB);
            File.WriteAllBytes(folder + "\\0000000C.jpg", jpgC);
            // Keys 0xA, 0xB and 0xC are added and 0xA is then deleted. The asserts below expect
            // this to give addIndex 3, delIndex 1, one deletion, two keys, one template and two
            // photos.
            AddKeys(0xA, 0xB, 0xC);
            using (IDb db = IDb.CreateInstance())
            {
                Assert.True(db.Open());
                db.deleteDeviceKey(Serial, 0xA, Constants.key_type, false);
            }

            // device has key index 1, no deletions
            new MessageThread("10/10/RD", Message(MqttMessage.members_request_all, new IndexData { add = 1, del = 0 }.ToString()), null, server, null).Start();
            string down = folder + "\\down";
            // Waits up to ten seconds for a .pho file. If none appears, the Single calls below
            // fail.
            for (int n = 0; n < 100 && !(Directory.Exists(down) && Directory.GetFiles(down, "*.pho").Any()); n++)
                Thread.Sleep(100);

            byte[] del = File.ReadAllBytes(Directory.GetFiles(down, "*.del").Single());
            var delDb = new MembersDownDb.delDb();
            Assert.True(delDb.Parse(del));
            Assert.Equal(new long[] { 1, 3, 1, 1 }, new long[] { delDb.fileno, delDb.addIndex, delDb.delIndex, delDb.count });
            // The .del file is its header plus 8 bytes for its single entry.
            Assert.Equal(delDb.Size() + 8, del.Length);

            byte[] key = File.ReadAllBytes(Directory.GetFiles(down, "*.key").Single());
            var keyDb = new MembersDownDb.keyDb();
            Assert.True(keyDb.Parse(key));
            Assert.Equal(2, keyDb.count);
            // Each of the two key entries takes UserMemberAdd.BASE64_SIZE bytes after the header.
            Assert.Equal(keyDb.Size() + 2 * UserMemberAdd.BASE64_SIZE, key.Length);

            byte[] tem = File.ReadAllBytes(Directory.GetFiles(down, "*.tem").Single());
            var tempDb = new MembersDownDb.tempDb();
            var tempItem = new MembersDownDb.tempItem();
            Assert.True(tempDb.Parse(tem));
            // tempsize 516 is the length of 0000000B.bin. 0000000C has no .bin file, so count is
            // 1.
            Assert.Equal(new long[] { 516, 3, 1, 1 }, new long[] { tempDb.tempsize, tempDb.addIndex, tempDb.delIndex, tempDb.count });
            // Gives the item a buffer of tempsize bytes before Parse reads the entry.
            tempItem.SetFile("", new byte[tempDb.tempsize]);
            Assert.True(tempItem.Parse(tem, tempDb.Size()));
            Assert.Equal(tem.Length, tempDb.Size() + tempItem.Size());
            Assert.Equal("0000000B.bin", Bytes.ToString(tempItem.name));
            Assert.Equal(bin, tempItem.data);

            byte[] pho = File.ReadAllBytes(Directory.GetFiles(down, "*.pho").Single());
            var photoDb = new MembersDownDb.photoDb();
            var photoItem = new MembersDownDb.photoItem();
            Assert.True(photoDb.Parse(pho));
            // filesize equals the whole .pho length. The two photos follow the header in key
            // order, and the second starts where the first item's Size ends.
            Assert.Equal(new long[] { pho.Length, 3, 1, 2 }, new long[] { photoDb.filesize, photoDb.addIndex, photoDb.delIndex, photoDb.count });
            Assert.True(photoItem.Parse(pho, photoDb.Size()));
            Assert.Equal("0000000B.jpg", Bytes.ToString(photoItem.name));
            Assert.Equal(jpgB, photoItem.data);
            Assert.True(photoItem.Parse(pho, photoDb.Size() + photoItem.Size()));
            Assert.Equal("0000000C.jpg", Bytes.ToString(photoItem.name));
            Assert.Equal(jpgC, photoItem.data);
        }

        [Fact]
        public async Task CheckPurviewAckWithNothingToSendReportsTheCheckDone()
        {
            AddKeys(0xA);
            Constants.mqtt_port = 18836;
            var mqtt = new MqttServer(null);
            mqtt.Start();
            try
            {
                for (int i = 0; i < 100 && !mqtt.IsOnline("server_client"); i++) Thread.Sleep(100);
                using (var app = MqttDevice.Subscribe(Constants.mqtt_port, "app_t", MqttMessage.TOPIC_APP_ROOT + Serial))
                {
                    var client = new MqttFactory().CreateMqttClient();
                    await client.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("pub_t").WithTcpServer("127.0.0.1", Constants.mqtt_port).Build());
                    // the device already holds key index 1 (0xA), the only one
                    await client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("10/10/RD")
                        .WithPayload(Encoding.UTF8.GetBytes(Message(MqttMessage.check_purview_ack, new IndexData { add = 1, del = 0 }.ToString()))).Build());
                    await client.DisconnectAsync();

                    string payload;
                    Assert.Equal(MqttMessage.TOPIC_APP_ROOT + Serial, MqttDevice.ReadPublishTopic(app, out payload));
                    // Index 1 is already the last key, so the app topic is expected to receive
                    // check_process with d "0".
                    Assert.Equal(Message(MqttMessage.check_process, "0"), payload);
                }
            }
            finally
            {
                mqtt.Stop();
            }
        }

        [Fact]
        public void CommandFrameSetsItsLengthAndRefusesANegativeOne()
        {
            // ToBytes writes the data length into the frame, and Parse reads the three data bytes
            // back.
            byte[] frame = new MsgSendCmd_t { cmdId = 5, cmdData = new byte[] { 1, 2, 3 } }.ToBytes();
            var msg = new MsgSendCmd_t();
            Assert.True(msg.Parse(frame));
            Assert.Equal(new byte[] { 1, 2, 3 }, msg.cmdData);

            frame = new MsgSendCmd_t { cmdId = 5 }.ToBytes();
            // Offset 12 is where this test places the length field. A length of -1 there must make
            // Parse return false.
            Bytes.IntToBytes(-1, frame, 12);
            Assert.False(msg.Parse(frame));
        }

        [Fact]
        public async Task CheckPurviewAckSendsTheMembersAfterTheDeviceIndex()
        {
            AddKeys(0xA, 0xB);
            Constants.mqtt_port = 18836;
            var mqtt = new MqttServer(null);
            mqtt.Start();
            try
            {
                for (int i = 0; i < 100 && !mqtt.IsOnline("server_client"); i++) Thread.Sleep(100);
                using (var device = MqttDevice.Subscribe(Constants.mqtt_port, Serial, "10/10/" + Serial))
                {
                    var client = new MqttFactory().CreateMqttClient();
                    await client.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("pub_t").WithTcpServer("127.0.0.1", Constants.mqtt_port).Build());
                    // the device holds key index 1 (0xA) and no deletions
                    await client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic("10/10/RD")
                        .WithPayload(Encoding.UTF8.GetBytes(Message(MqttMessage.check_purview_ack, new IndexData { add = 1, del = 0 }.ToString()))).Build());
                    await client.DisconnectAsync();

                    string payload;
                    Assert.Equal("10/10/" + Serial, MqttDevice.ReadPublishTopic(device, out payload));
                    string[] lines = payload.TrimEnd('\0').Split('\n');
                    Assert.Equal("t=" + MqttMessage.check_add_member, lines[1]);
                    // The device reported index 1, so the next index, 2, is expected, and it
                    // carries key 0xB.
                    Assert.Equal("i=2", lines[2]);
                    var member = new UserMemberAdd();
                    Assert.True(member.Parse(lines[3].Substring(2)));
                    Assert.Equal(0xB, member.id);
                }
            }
            finally
            {
                mqtt.Stop();
            }
        }

        [Fact]
        public void CheckErrorStoresTheMembersTheDeviceReports()
        {
            // Two encoded members are joined into one d value. Each is expected to be stored with
            // its own periodNo.
            string d = new UserMemberAdd { id = 0xB, type = (int)Constants.key_type, expires = 1700000000, periodNo = 2 }.ToString()
                + new UserMemberAdd { id = 0xC, type = (int)Constants.key_type, expires = 1700000000, periodNo = 0 }.ToString();
            new MessageThread("10/10/RD", Message(MqttMessage.check_error, d), null, server, null).Start();
            using (var conn = new MySqlConnection(Constants.db_string))
            using (var cmd = new MySqlCommand("select group_concat(concat(keyId,':',periodNo) order by keyId) from mqtt_device_key_check where serial='" + Serial + "'", conn))
            {
                conn.Open();
                object rows = null;
                // Polls for up to five seconds. Before any rows exist, group_concat returns NULL,
                // which never equals the expected string.
                for (int n = 0; n < 50 && !"0000000B:2,0000000C:0".Equals(rows = cmd.ExecuteScalar()); n++)
                    Thread.Sleep(100);
                Assert.Equal("0000000B:2,0000000C:0", rows);
            }
        }

        [Fact]
        public async Task InternalClientIdWithAWrongPasswordIsRefused()
        {
            Constants.mqtt_port = 18836;
            // With auth on, connecting as the internal id server_client with a wrong password must
            // fail while the server's own client stays online.
            Constants.mqtt_auth_enabled = true;
            var mqtt = new MqttServer(null);
            mqtt.Start();
            try
            {
                for (int i = 0; i < 100 && !mqtt.IsOnline("server_client"); i++) Thread.Sleep(100);
                Assert.True(mqtt.IsOnline("server_client"));
                var client = new MqttFactory().CreateMqttClient();
                await Assert.ThrowsAsync<IOException>(() => client.ConnectAsync(new MqttClientOptionsBuilder().WithClientId("server_client")
                    .WithTcpServer("127.0.0.1", Constants.mqtt_port).WithCredentials("pubsub", "wrong").Build()));
            }
            finally
            {
                // Constants are static and shared with later tests, so auth is switched back off
                // even when the test fails.
                Constants.mqtt_auth_enabled = false;
                mqtt.Stop();
            }
        }
    }
}
