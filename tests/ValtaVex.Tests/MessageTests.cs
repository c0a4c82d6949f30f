using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ValtaVex.Tests
{
    // Device messages through MessageThread with the configured database (db_string) and no
    // broker: the MqttClient is null, so a publish fails and is logged, after the work is done.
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
                db.deleteDevice(Serial);
                db.addDevice("msg test", Serial, "123456", 1, "", "", 0, "127.0.0.1");
            }
        }

        public void Dispose()
        {
            using (IDb db = IDb.CreateInstance())
            {
                if (db.Open()) db.deleteDevice(Serial);
            }
            // Without MONO_IOMAP the "\" joined paths are single names beside root.
            foreach (string d in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(root) + "*"))
                Directory.Delete(d, true);
            foreach (string f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(root) + "*"))
                File.Delete(f);
        }

        void Send(int t, long add, long del)
        {
            string d = new IndexData { add = add, del = del }.ToString();
            new MessageThread("10/10/RD", "{\"s\":\"" + Serial + "\",\"t\":" + t + ",\"d\":\"" + d + "\"}", null, server, null).Start();
        }

        [Fact]
        public void MembersRequestAllWritesTheDownloadFiles()
        {
            string folder = root + "\\device\\" + Serial;
            Directory.CreateDirectory(folder);
            byte[] bin = Enumerable.Range(0, 512 + 4).Select(i => (byte)i).ToArray();
            byte[] jpgB = new byte[] { 0xFF, 0xD8, 1, 2, 3 }, jpgC = new byte[] { 0xFF, 0xD8, 9 };
            File.WriteAllBytes(folder + "\\0000000B.bin", bin);
            File.WriteAllBytes(folder + "\\0000000B.jpg", jpgB);
            File.WriteAllBytes(folder + "\\0000000C.jpg", jpgC);
            using (IDb db = IDb.CreateInstance())
            {
                Assert.True(db.Open());
                foreach (long id in new long[] { 0xA, 0xB, 0xC })
                    Assert.True(db.addDeviceKey(Serial, id, id, Constants.key_type, DateTime.Now.AddDays(1), 0));
                db.deleteDeviceKey(Serial, 0xA, Constants.key_type, false);
            }

            Send(MqttMessage.members_request_all, 1, 0);  // device has key index 1, no deletions
            string down = folder + "\\down";
            for (int n = 0; n < 100 && !(Directory.Exists(down) && Directory.GetFiles(down, "*.pho").Any()); n++)
                Thread.Sleep(100);

            byte[] del = File.ReadAllBytes(Directory.GetFiles(down, "*.del").Single());
            var delDb = new MembersDownDb.delDb();
            Assert.True(delDb.Parse(del));
            Assert.Equal(new long[] { 1, 3, 1, 1 }, new long[] { delDb.fileno, delDb.addIndex, delDb.delIndex, delDb.count });
            Assert.Equal(delDb.Size() + 8, del.Length);

            byte[] key = File.ReadAllBytes(Directory.GetFiles(down, "*.key").Single());
            var keyDb = new MembersDownDb.keyDb();
            Assert.True(keyDb.Parse(key));
            Assert.Equal(2, keyDb.count);
            Assert.Equal(keyDb.Size() + 2 * UserMemberAdd.BASE64_SIZE, key.Length);

            byte[] tem = File.ReadAllBytes(Directory.GetFiles(down, "*.tem").Single());
            var tempDb = new MembersDownDb.tempDb();
            var tempItem = new MembersDownDb.tempItem();
            Assert.True(tempDb.Parse(tem));
            Assert.Equal(new long[] { 516, 3, 1, 1 }, new long[] { tempDb.tempsize, tempDb.addIndex, tempDb.delIndex, tempDb.count });
            tempItem.SetFile("", new byte[tempDb.tempsize]);
            Assert.True(tempItem.Parse(tem, tempDb.Size()));
            Assert.Equal(tem.Length, tempDb.Size() + tempItem.Size());
            Assert.Equal("0000000B.bin", Bytes.ToString(tempItem.name));
            Assert.Equal(bin, tempItem.data);

            byte[] pho = File.ReadAllBytes(Directory.GetFiles(down, "*.pho").Single());
            var photoDb = new MembersDownDb.photoDb();
            var photoItem = new MembersDownDb.photoItem();
            Assert.True(photoDb.Parse(pho));
            Assert.Equal(new long[] { pho.Length, 3, 1, 2 }, new long[] { photoDb.filesize, photoDb.addIndex, photoDb.delIndex, photoDb.count });
            Assert.True(photoItem.Parse(pho, photoDb.Size()));
            Assert.Equal("0000000B.jpg", Bytes.ToString(photoItem.name));
            Assert.Equal(jpgB, photoItem.data);
            Assert.True(photoItem.Parse(pho, photoDb.Size() + photoItem.Size()));
            Assert.Equal("0000000C.jpg", Bytes.ToString(photoItem.name));
            Assert.Equal(jpgC, photoItem.data);
        }

        class Log : ILogCallback
        {
            public readonly ManualResetEvent checkMembers = new ManualResetEvent(false);
            public void OnAddLog(IServer server, string content, string header = "")
            {
                if (content == "proc_check_members") checkMembers.Set();
            }
        }

        [Fact]
        public void CheckPurviewAckRunsTheIndexedMemberCheck()
        {
            var log = new Log();
            server.AddLogCallback(log);
            Send(MqttMessage.check_purview_ack, 1, 1);
            Assert.True(log.checkMembers.WaitOne(10000));
        }
    }
}
