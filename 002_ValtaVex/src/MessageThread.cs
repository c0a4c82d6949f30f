/*
 * Handles one MQTT message from an access-control device on a thread of its own. MessageThread
 * filters by topic, rewrites the loose payload into JSON, deserializes it into MqttMessage and
 * dispatches on the topic and the numeric type t. Handlers read and write the database through
 * IDb, report events to the optional IMqttCallback listener, log through MqttServer and answer the
 * device by publishing MqttMessage commands through the shared MqttClient. The member, name,
 * period and check downloads are paged by the add and delete indexes the device sends back. The
 * bulk download path instead writes hash-named files under the FTP root and publishes their names.
 * Each instance handles a single message: construct it, then call Start.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using MQTTnet;
using System.IO;
using MQTTnet.Client;

namespace ValtaVex
{
    /// <summary>
    /// Carries one received message plus the server, client and listener it needs. Because Start
    /// runs each instance on a new thread, several instances can be processing messages at the same
    /// time.
    /// </summary>
    public class MessageThread
    {
        private string topic;
        /// <summary>
        /// Raw payload as received; dealMessage overwrites it with the rewritten JSON text before
        /// deserializing.
        /// </summary>
        private string content;
        /// <summary>
        /// Optional callback; every use below checks it for null, so its events are simply dropped
        /// when it is absent.
        /// </summary>
        private IMqttCallback listener;
        /// <summary>
        /// Used for logging, for ConfirmRegister during registration, and through its static
        /// userTopic to recognise the registration topic.
        /// </summary>
        private MqttServer mqttServer;

        /// <summary>
        /// Client through which every reply is published, one blocking publish at a time in
        /// publish.
        /// </summary>
        private MqttClient mqttClient;

        public MessageThread(string topic, string content, IMqttCallback listener, MqttServer mqttServer, MqttClient mqttClient)
        {
            this.topic = topic;
            this.content = content;
            this.listener = listener;
            this.mqttServer = mqttServer;
           
            this.mqttClient = mqttClient;

        }

        /// <summary>
        /// Runs dealMessage on a new thread, so the caller returns at once and any failure is
        /// logged by dealMessage rather than thrown back to the caller.
        /// </summary>
        public void Start()
        {
            new Thread(dealMessage).Start();
        }

        /// <summary>
        /// Validates the topic, normalises and parses the payload, opens the database, marks the
        /// device as seen and routes by topic and type t. Any exception not caught inside a loop
        /// lands in the outer catch and is logged, so a bad message never escapes the thread.
        /// </summary>
        private void dealMessage()
        {
            // Only the three fixed device topics, the registration topic and topics under the app
            // prefix are processed; any other topic is ignored without logging.
            if (topic != "10/10/RD" && topic != "10/10/RC" && topic != "10/10/RE" && topic != MqttServer.userTopic && topic.StartsWith("10/10/app/") != true) return;
            JavaScriptSerializer Serializer = new JavaScriptSerializer();
            var reqExp = new Regex(@"(\w)+:", RegexOptions.IgnoreCase);
            int deviceId;
            string mac;
            string[] dd;

            // URLs are shortened first because the key-quoting regex below would otherwise treat
            // the "http:" or "https:" scheme as a key and wrap it in quotes.
            content = content.Replace("https://", "//").Replace("http://", "//");
            // Wraps bare keys in double quotes so JavaScriptSerializer accepts them. For the
            // single-letter keys used here, {t:7,s:'A1',d:'..'} becomes {"t":7,"s":'A1',"d":'..'}.
            content = reqExp.Replace(content, "\"$1\":");
            try
            {
                // A malformed payload throws into the outer catch, while a payload lacking s or d
                // takes the "json decode fail." branch.
                var jsonBack = Serializer.Deserialize<MqttMessage>(content);
                if (jsonBack != null && jsonBack.s != null && jsonBack.d != null)
                {

                    // Single quotes are stripped from the serial so that database lookups and
                    // reply topics get the bare value.
                    String deviceSerial = jsonBack.s.Replace("'", "");
                    using (var db = IDb.CreateInstance())
                    {
                        // When the database cannot be opened, nothing is processed and only "db
                        // error" is logged; the using block still disposes the instance.
                        if (db.Open())
                        {
                            // Every accepted message with a serial and data updates the device
                            // state, even when its type has no handler below.
                            db.updateDeviceState(deviceSerial, 1);
                            IndexData indexData = new IndexData();
                            DeviceInfo device = db.getDevice(deviceSerial);
                            RecordData record = new RecordData();
                            UserMemberAdd member = new UserMemberAdd();
                            // An unknown device still gets processed with an empty mac and id 0.
                            // Handlers that need a real device row check for id 0 and stop.
                            if (device != null)
                            {
                                mac = device.mac;
                                deviceId = device.id;
                            }
                            else
                            {
                                mac = "";
                                deviceId = 0;
                            }

                            // Both of these topics share one dispatch table keyed on jsonBack.t.
                            if (topic == "10/10/RD" || topic == "10/10/RC")
                            {
                                if (jsonBack.t == 9)
                                {
                                    // Type 9 carries a semicolon-separated status string handled
                                    // by proc_default_qrcode.
                                    proc_default_qrcode(db, deviceSerial, mac, jsonBack.d);
                                }
                                else if (jsonBack.t == 40)
                                {
                                    proc_pic_record(db, deviceId, deviceSerial, jsonBack.d);
                                }
                                else if (jsonBack.t == 62)
                                {
                                    FaceRegisterAck ack = new FaceRegisterAck();
                                    // Type 62 packs acknowledgements in 8-character chunks. A
                                    // length that is not a multiple of 8 makes the last Substring
                                    // throw, and the outer catch then abandons the rest of the
                                    // message.
                                    for (int i = 0; i < jsonBack.d.Length; i += 8)
                                    {
                                        if (ack.Parse(jsonBack.d.Substring(i, 8)) == true)
                                        {
                                            // A chunk that parses updates one face registration,
                                            // marking it successful only when reserve1 is 0.
                                            db.updateFaceRegisterStatus(deviceSerial, ack.id, ack.reserve1 == 0);
                                        }
                                    }
                                }
                                else if (jsonBack.t == 63)
                                {
                                    // Returning here also leaves the using block, so the database
                                    // is disposed before the thread ends.
                                    if (deviceId == 0) return;
                                    // Only the first 16 characters are read, giving the add and
                                    // delete indexes the device has reached.
                                    indexData.Parse(jsonBack.d.Substring(0, 16));
                                    // The shared lock makes sure only one thread at a time builds
                                    // the download files, since proc_down_db clears and rewrites a
                                    // per-device folder.
                                    lock (Constants.members_down_lock)
                                    {
                                        proc_down_db(db, deviceSerial, indexData.add, indexData.del);
                                    }
                                }
                                else if (jsonBack.t == 65 || jsonBack.t == 68)
                                {

                                }
                                else if (jsonBack.t == 67)
                                {
                                    // Type 67 expects exactly "cardno,flag"; any other field count
                                    // is ignored. A flag of "0" marks the registration as
                                    // successful.
                                    dd = jsonBack.d.Split(',');
                                    if (dd.Length == 2)
                                    {
                                        long cardno = Util.ObjectToLong(dd[0]);
                                        db.updateFaceRegisterStatus(deviceSerial, cardno, dd[1] == "0");
                                    }
                                }
                                else if (jsonBack.t == 70)
                                {
                                    // Only whole 16-character records are reported, so a trailing
                                    // partial record is dropped. For example, a 40-character d
                                    // yields 2 records.
                                    for (int i = 0; i < (int)Math.Floor(jsonBack.d.Length / 16f); i++)
                                    {
                                        member = new UserMemberAdd();
                                        member.Parse(jsonBack.d.Substring(i * 16, 16));
                                        if (listener != null) listener.onVerifyError(deviceSerial, member);
                                    }
                                }
                                else if (jsonBack.t == 71)
                                {
                                    if (listener != null) listener.onVerifyComplete(deviceSerial);
                                }
                                else if (jsonBack.t == 7 || jsonBack.t == 8 || jsonBack.t == 54 || jsonBack.t == 59 || jsonBack.t == 30 || jsonBack.t == 36 || jsonBack.t == 45)
                                {
                                    // These types share 16-character fixed records. The whole
                                    // message is skipped when d is not an exact multiple of 16.
                                    int size = 16;
                                    if (jsonBack.d.Length % size == 0)
                                    {
                                        long downCount = 0;
                                        // A positive c from the device overrides the default page
                                        // size the download handlers pick. Zero or negative leaves
                                        // downCount at 0.
                                        if (jsonBack.c > 0)
                                        {
                                            downCount = jsonBack.c;
                                        }
                                        if (jsonBack.t == 45)
                                        {
                                            // The upload callback fires once per message, before
                                            // the records are stored, and i is narrowed to int.
                                            if (listener != null) listener.onDataUploaded(deviceSerial, (int)jsonBack.i);
                                        }
                                        // Each record is handled in its own try, so one bad record
                                        // is logged and the loop moves on to the next.
                                        for (int i = 0; i < jsonBack.d.Length; i += size)
                                        {
                                            try
                                            {
                                                if (jsonBack.t == 7)
                                                {
                                                    record.Parse(jsonBack.d.Substring(i, size));
                                                    // needReply is true only when the message holds
                                                    // exactly one record, so batched card records are
                                                    // stored without a real-time reply.
                                                    proc_brush_record(db, deviceId, deviceSerial, record, jsonBack.d.Length == size);
                                                }
                                                else if (jsonBack.t == 45)
                                                {
                                                    // The same member object is reused for every record,
                                                    // so proc_up_members receives its state right after
                                                    // each Parse.
                                                    member.Parse(jsonBack.d.Substring(i, size));
                                                    proc_up_members(db, deviceSerial, member);
                                                }
                                                else if (jsonBack.t == 59)
                                                {
                                                    member.Parse(jsonBack.d.Substring(i, size));
                                                    proc_check_members(db, deviceSerial, member);
                                                }
                                                else
                                                {
                                                    // Index-based types need a known device. With id 0
                                                    // the return ends the whole message, not just this
                                                    // record.
                                                    if (deviceId == 0) return;
                                                    indexData.Parse(jsonBack.d.Substring(i, size));
                                                    if (jsonBack.t == 8)
                                                    {
                                                        // Index records whose file value is neither 1 nor 2
                                                        // are parsed but produce no action; type 30 also
                                                        // reaches this branch and has no handler.
                                                        if (indexData.file == 1)// members
                                                        {
                                                            proc_down_members(db, deviceSerial, indexData.add, indexData.del, downCount);
                                                        }
                                                        else if (indexData.file == 2)// periods
                                                        {
                                                            proc_down_periods(db, deviceSerial, indexData.add, indexData.del);
                                                        }
                                                    }
                                                    else if (jsonBack.t == 54)
                                                    {
                                                        proc_check_members(db, deviceSerial, indexData.add, indexData.del, downCount);
                                                    }
                                                    else if (jsonBack.t == 36)
                                                    {
                                                        proc_down_names(db, deviceSerial, indexData.add, indexData.del, downCount);
                                                    }
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                // Per-record failures are logged with their stack
                                                // trace and the loop continues.
                                                mqttServer.AddLog("error:" + ex.Message + "\r\n" + ex.StackTrace, "", true);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (topic == "10/10/RE")
                            {
                                if (jsonBack.t == 14)
                                {
                                    // Only type 14 is acted on for this topic; other types are
                                    // accepted and ignored.
                                    proc_open_door(db, deviceSerial, jsonBack.d);
                                }
                            }
                            else if (topic == MqttServer.userTopic)
                            {
                                // Registration replies pass the raw type and data to
                                // proc_register, which needs no database.
                                proc_register(deviceSerial, jsonBack.t, jsonBack.d);
                            }
                            else if (topic.StartsWith("10/10/app/"))
                            {
                                if (jsonBack.t == 16)
                                {
                                    // d must be a plain integer here, otherwise int.Parse throws
                                    // into the outer catch.
                                    if (listener != null) listener.onDataDownloaded(deviceSerial, int.Parse(jsonBack.d));
                                }

                            }
                        }
                        else
                        {
                            mqttServer.AddLog("db error", "", true);
                        }
                    }

                }
                else
                {
                    // Reached when deserialization returned null or the payload lacked s or d.
                    mqttServer.AddLog("json decode fail.", "", true);
                }
            }
            catch (Exception ex)
            {
                // Catches everything not handled per record, including parse failures, database
                // errors and publish failures.
                mqttServer.AddLog("error:" + ex.Message + "\r\n" + ex.StackTrace, "", true);
            }
        }

        private static byte[] lockObj = new byte[0];
        /// <summary>
        /// Builds a full member package on disk for one device and publishes its description.
        /// Deletions go into a .del file, up to 10000 additions into a .key file, template .bin
        /// files into one .tem file and photos into one or more .pho files. Each file is written
        /// under a temporary name, then renamed to its MD5 hash, and the hashes travel in
        /// MembersDownInfo.
        /// </summary>
        private void proc_down_db(IDb db, string serial, long addIndex, long delIndex)
        {




            long startAddIndex = addIndex;
            long startDelIndex = delIndex;
            List<UserMemberDelete> listDelete;
            // Both indexes at 0 means the device starts from scratch, so pending deletions are
            // cleared and none are sent.
            if (addIndex == 0 && delIndex == 0)
            {
                db.clearDeletedMembers(serial);
                listDelete = new List<UserMemberDelete>();
            }
            else
            {
                // The indexes are passed by ref, so the queries can move them. The headers and
                // info below record the values as they stand after the calls.
                listDelete = db.getMembersDeleteAll(serial, ref startDelIndex);
            }
            List<UserMemberAdd> listAdd = db.getMembersAdd(serial, ref startAddIndex, 10000);
            string folder;
            string fileFolder;

            // With nothing to send, the device just gets updateUserMessage, and no files are
            // touched.
            if (listDelete.Count == 0 && listAdd.Count == 0)
            {
                publish(serial, MqttMessage.updateUserMessage(serial));
            }
            else
            {
                folder = Constants.ftp_root + "\\device\\" + serial;
                fileFolder = Constants.ftp_root + "\\device\\" + serial + "\\down";
                // Old package files must be removed and the folder created before any FileStream
                // opens, because FileMode.Create does not create missing directories.
                proc_clear_db(serial);

                // MembersDownInfo collects the relative download path, both indexes, the counts
                // and the hash names of every file written below.
                MembersDownInfo v1 = new MembersDownInfo();
                v1.path = "device/" + serial + "/down";
                v1.addIndex = startAddIndex;
                v1.delIndex = startDelIndex;
                v1.keyCount = listAdd.Count;
                v1.delCount = listDelete.Count;
                byte[] temp;
                int i = 0;
                if (listDelete.Count > 0)
                {
                    MembersDownDb.delDb v2 = new MembersDownDb.delDb();
                    v2.fileno = 1;
                    v2.addIndex = startAddIndex;
                    v2.delIndex = startDelIndex;
                    v2.count = listDelete.Count;
                    // FileShare.None keeps the file exclusive while the header and the records are
                    // being written.
                    using (FileStream stream = new FileStream(fileFolder + "\\temp.del", FileMode.Create, FileAccess.Write, FileShare.None))
                    {


                        stream.Write(v2.ToBytes(), 0, v2.Size());
                        for (i = 0; i < listDelete.Count; i++)
                        {
                            temp = System.Text.Encoding.Default.GetBytes(listDelete[i].ToString());
                            stream.Write(temp, 0, temp.Length);
                        }
                    }
                    // The hash is taken after the stream is closed, so it covers the complete
                    // file. The hash then becomes the published file name.
                    string md5Hash = Util.GetMD5HashFromFile(fileFolder + "\\temp.del");
                    File.Move(fileFolder + "\\temp.del", fileFolder + "\\" + md5Hash + ".del");
                    v1.delDb = md5Hash;
                }
                else
                {
                    v1.delDb = "";
                }


                if (listAdd.Count > 0)
                {
                    MembersDownDb.keyDb v3 = new MembersDownDb.keyDb();
                    v3.fileno = 1;
                    v3.addIndex = startAddIndex;
                    v3.delIndex = startDelIndex;
                    v3.count = listAdd.Count;
                    using (FileStream stream = new FileStream(fileFolder + "\\temp.key", FileMode.Create, FileAccess.Write, FileShare.None))
                    {


                        stream.Write(v3.ToBytes(), 0, v3.Size());
                        for (i = 0; i < listAdd.Count; i++)
                        {
                            temp = System.Text.Encoding.Default.GetBytes(listAdd[i].ToString());
                            stream.Write(temp, 0, temp.Length);
                        }
                    }
                    string md5Hash = Util.GetMD5HashFromFile(fileFolder + "\\temp.key");
                    File.Move(fileFolder + "\\temp.key", fileFolder + "\\" + md5Hash + ".key");
                    v1.keyDb = md5Hash;
                }
                else
                {
                    v1.keyDb = "";
                }


                if (listAdd.Count > 0)
                {
                    MembersDownDb.tempDb v4 = new MembersDownDb.tempDb();
                    // Initial tempsize is 516. It is overwritten with the length of each template
                    // read, so it ends as the last template's length, or 516 when none were found.
                    v4.tempsize = 512 + 4;
                    v4.addIndex = startAddIndex;
                    v4.delIndex = startDelIndex;
                    v4.count = 0;
                    MembersDownDb.tempItem v5 = new MembersDownDb.tempItem();
                    // Only members of Constants.key_type with an existing <id as 8 hex digits>.bin
                    // file in the device folder contribute. For example, id 26 looks for
                    // 0000001A.bin.
                    using (FileStream stream = new FileStream(fileFolder + "\\temp.tem", FileMode.Create, FileAccess.Write, FileShare.None))
                    {


                        stream.Write(v4.ToBytes(), 0, v4.Size());

                        for (i = 0; i < listAdd.Count; i++)
                        {
                            if (listAdd[i].type == (int)Constants.key_type)
                            {
                                string fileName = listAdd[i].id.ToString("X8") + ".bin";
                                string filePath = folder + "\\" + fileName;
                                if (File.Exists(filePath))
                                {
                                    temp = File.ReadAllBytes(filePath);
                                    v5.SetFile(fileName, temp);
                                    stream.Write(v5.ToBytes(), 0, v5.Size());
                                    v4.tempsize = temp.Length;
                                    v4.count++;
                                }
                            }

                        }
                        // The header is written first as a placeholder, then rewritten here so its
                        // count matches the items actually written.
                        stream.Position = 0L;
                        stream.Write(v4.ToBytes(), 0, v4.Size());
                    }


                    // An empty template file is deleted instead of published, so tempDb stays
                    // empty.
                    if (v4.count > 0)
                    {
                        string md5Hash = Util.GetMD5HashFromFile(fileFolder + "\\temp.tem");
                        File.Move(fileFolder + "\\temp.tem", fileFolder + "\\" + md5Hash + ".tem");
                        v1.tempDb.Add(md5Hash);
                    }
                    else
                    {
                        File.Delete(fileFolder + "\\temp.tem");
                    }
                }

                // Photos are split across several .pho files. The outer loop starts a new file and
                // the inner loop fills it, with i shared between them so no member is visited
                // twice.
                i = 0;
                MembersDownDb.photoDb v6 = new MembersDownDb.photoDb();
                MembersDownDb.photoItem v7 = new MembersDownDb.photoItem();
                while (i < listAdd.Count)
                {
                    // filesize starts at the header size and grows by each item written, and it
                    // drives the split point below.
                    v6.filesize = v6.Size();
                    v6.addIndex = startAddIndex;
                    v6.delIndex = startDelIndex;
                    v6.count = 0L;
                    using (FileStream stream = new FileStream(fileFolder + "\\temp.pho", FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(v6.ToBytes(), 0, v6.Size());

                        // For each key_type member whose <id as 8 hex digits>.jpg exists, the
                        // photo is appended and counted. Members without a photo only advance i.
                        while (i < listAdd.Count)
                        {
                            if (listAdd[i].type == (int)Constants.key_type)
                            {

                                string fileName = listAdd[i].id.ToString("X8") + ".jpg";
                                string filePath = folder + "\\" + fileName;

                                if (File.Exists(filePath))
                                {
                                    temp = File.ReadAllBytes(filePath);
                                    v7.SetFile(fileName, temp);
                                    stream.Write(v7.ToBytes(), 0, v7.Size());
                                    v6.filesize += v7.Size();
                                    v6.count++;
                                }

                            }
                            i++;

                            // The check runs after the item is added and i advanced, so a file can
                            // pass 10,000,000 bytes by one photo. For example, three
                            // 4,000,000-byte photos all land in one file before it closes.
                            if (v6.filesize > 10000000)
                            {
                                break;
                            }
                        }


                        stream.Position = 0L;
                        stream.Write(v6.ToBytes(), 0, v6.Size());
                    }
                    // Each non-empty chunk is hashed and renamed, which frees temp.pho for the
                    // next chunk. An empty chunk is deleted.
                    if (v6.count > 0)
                    {
                        string md5Hash = Util.GetMD5HashFromFile(fileFolder + "\\temp.pho");
                        File.Move(fileFolder + "\\temp.pho", fileFolder + "\\" + md5Hash + ".pho");
                        v1.photoDb.Add(md5Hash);
                    }
                    else
                    {
                        File.Delete(fileFolder + "\\temp.pho");
                    }
                }



                // The package description is sent only after every file has been renamed to its
                // final hash name.
                publish(serial, MqttMessage.downMembersInfo(serial, v1));

            }


        }

        /// <summary>
        /// Ensures the device's down folder exists and deletes any .del, .key, .tem and .pho files
        /// left from an earlier package. Other files in the folder are kept.
        /// </summary>
        private void proc_clear_db(string serial)
        {
            string fileFolder = Constants.ftp_root + "\\device\\" + serial + "\\down";

            if (!Directory.Exists(fileFolder))
            {
                Directory.CreateDirectory(fileFolder);
            }
            DirectoryInfo dir = new DirectoryInfo(fileFolder);
            foreach (FileInfo file in dir.GetFiles("*.del")) file.Delete();
            foreach (FileInfo file in dir.GetFiles("*.key")) file.Delete();
            foreach (FileInfo file in dir.GetFiles("*.tem")) file.Delete();
            foreach (FileInfo file in dir.GetFiles("*.pho")) file.Delete();
        }

        /// <summary>
        /// Maps registration replies to FaceActionResult values. With no listener nothing happens,
        /// and ConfirmRegister is skipped too.
        /// </summary>
        private void proc_register(String serial, int cmd, string content)
        {
            if (listener != null)
            {
                // For cmd 25 a "1" both confirms the registration on the server and reports
                // Success; any other content reports Fail.
                if (cmd == 25)
                {
                    if (content == "1")
                        mqttServer.ConfirmRegister(serial);
                    listener.onFaceAction(serial, cmd, content == "1" ? FaceActionResult.Success : FaceActionResult.Fail);
                }
                else if (cmd == 23)
                    listener.onFaceAction(serial, cmd, content == "1" ? FaceActionResult.Success : FaceActionResult.Fail);
                else if (cmd == 24)
                    listener.onFaceAction(serial, cmd, content == "1" ? FaceActionResult.Success : FaceActionResult.Fail);
                else if (cmd == 22)
                {
                    // cmd 22 distinguishes three failure codes. Any other content, including an
                    // empty one, counts as success and confirms the registration.
                    if (content == "0")
                    {
                        listener.onFaceAction(serial, cmd, FaceActionResult.Fail);
                    }
                    else if (content == "1")
                    {
                        listener.onFaceAction(serial, cmd, FaceActionResult.Repeat);
                    }
                    else if (content == "2")
                    {
                        listener.onFaceAction(serial, cmd, FaceActionResult.Timeout);
                    }
                    else
                    {
                        mqttServer.ConfirmRegister(serial);
                        listener.onFaceAction(serial, cmd, FaceActionResult.Success);
                    }
                }
            }
        }

        /// <summary>
        /// Stores one member record uploaded by the device, from type 45.
        /// </summary>
        private void proc_up_members(IDb db, String serial, UserMemberAdd member)
        {
            mqttServer.AddLog("proc_up_members", "", true);
            db.addDeviceMember(serial, member);
        }


        /// <summary>
        /// Stores one member record from a check listing, from type 59. The overload below with
        /// indexes instead drives check paging.
        /// </summary>
        private void proc_check_members(IDb db, String serial, UserMemberAdd member)
        {
            mqttServer.AddLog("proc_check_members", "", true);
            db.addDeviceCheckMember(serial, member);
        }

        /// <summary>
        /// Parses the type 9 status string. If field 1 or field 4 is 0, it publishes a time sync,
        /// an open-door command or both. With gen.exe present and a known 12-character mac, a
        /// "COPS=" field 3 leads to a license build.
        /// </summary>
        private void proc_default_qrcode(IDb db, String serial, string mac, string data)
        {
            mqttServer.AddLog("proc_default_qrcode", "", true);

            string[] d = data.Split(';');
            if (d.Length >= 5)
            {
                // Both fields must be integers; a non-numeric value throws, and the outer catch
                // logs it.
                int cops = int.Parse(d[1]);
                int direction = int.Parse(d[4]);
                // The checks are ordered so that both commands go out together in one publish call
                // when both fields are 0.
                if (cops == 0 || direction == 0)
                {
                    MqttApplicationMessage cmdSync = MqttMessage.syncTime(serial);
                    MqttApplicationMessage cmdOpen = MqttMessage.openDoor(serial, "2", "1");
                    if (cops == 0 && direction == 0)
                    {
                        publish(serial, cmdSync, cmdOpen);
                    }
                    else if (cops == 0)
                    {
                        publish(serial, cmdSync);
                    }
                    else if (direction == 0)
                    {
                        publish(serial, cmdOpen);
                    }
                }

                // Without gen.exe in the FTP root, license generation is skipped entirely.
                if (!File.Exists(Constants.ftp_root + "\\gen.exe")) return;
                if (d[3].StartsWith("COPS=") && !String.IsNullOrEmpty(mac))
                {
                    // Takes the text after "COPS=", drops commas and trims it. For example,
                    // "COPS=ab,c " becomes "abc".
                    string cop = d[3].Substring(5);
                    cop = cop.Replace(",", "").Trim();
                    if (cop.Length > 0 && mac.Length == 12)
                    {
                        buildLicense(serial, mac, cop);

                    }
                }

            }
        }

        /// <summary>
        /// Produces a license file for one device by running gen.exe, keeping the first line of its
        /// output file and publishing the relative path. The license name is the last 8 characters
        /// of the mac, and an existing license is never regenerated.
        /// </summary>
        private void buildLicense(string serial, string mac, string cops)
        {
            // cops is used both as part of a file path and as the process argument, so anything
            // that is not a single plain file name is rejected.
            if (!IsPlainFileName(cops)) return;
            // With the required 12-character mac, this keeps the last 8 characters. For example,
            // "001122334455" gives "22334455".
            string uniqueId = mac.Substring(4);
            string filePath = Constants.ftp_root + "\\" + cops + ".txt";
            string publishPath = Constants.ftp_root + "\\license\\" + uniqueId + ".txt";
            // An existing license for this device ends the call, so gen.exe runs at most until one
            // license has been written.
            if (File.Exists(publishPath)) return;
            System.Diagnostics.Process cmd = new System.Diagnostics.Process();
            cmd.StartInfo.FileName = Constants.ftp_root + "\\gen.exe";
            cmd.StartInfo.Arguments = cops;
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.Start();
            // Standard output is read to the end before waiting, so the child process cannot block
            // on a full output pipe.
            cmd.StandardOutput.ReadToEnd();
            // The wait is capped at 2 seconds. The result file is only checked afterwards, so a
            // slower run produces no license this time.
            cmd.WaitForExit(2000);
            if (File.Exists(filePath))
            {
                // gen.exe is expected to leave <cops>.txt in the FTP root. The file is read and
                // deleted, so it is consumed once.
                string content = File.ReadAllText(filePath);
                File.Delete(filePath);
                if (!String.IsNullOrEmpty(content))
                {
                    // Only the first line is kept when the output has several CRLF-separated
                    // lines.
                    int index = content.IndexOf("\r\n");
                    if (index != -1)
                    {
                        content = content.Substring(0, index);
                    }
                    // Every occurrence of "0 " is replaced, not just the first.
                    content = content.Replace("0 ", "arm ");
                    File.WriteAllText(publishPath, content);
                    // The published path uses forward slashes and is relative to the FTP root.
                    publish(serial, MqttMessage.downLicense(serial, "license/" + uniqueId + ".txt"));
                }
            }
        }

        /// <summary>
        /// Returns true only for a non-empty name that is not "." or "..", has no invalid file-name
        /// characters and has no directory part.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            if (String.IsNullOrEmpty(name) || name == "." || name == "..") return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // Catches anything still carrying a path component. For example, "a/b" gives "b" and
            // is rejected.
            return name == Path.GetFileName(name);
        }

        ////抓拍记录-----------------
        private void proc_pic_record(IDb db, int deviceId, string serial, string data)
        {
            // Decodes a capture-record file name. The name part before the first dot is
            // little-endian hex: card bytes at characters 0-7, time at 8-15 and the record type at
            // 16-17. The original data, with its extension, is stored as the picture name. Names
            // shorter than 20 characters are ignored.
            mqttServer.AddLog("proc_pic_record", "", true);
            string full = data;
            string withName = data;
            // Everything from the first dot on is cut, so only the encoded part is decoded.
            int index = full.IndexOf(".");
            if (index != -1)
            {
                full = full.Substring(0, index);
            }
            if (full.Length >= 20)
            {
                // Reverses the byte order of the first 8 hex characters. For example, "78563412"
                // becomes "12345678".
                string cardNo = full.Substring(6, 2) +
                                 full.Substring(4, 2) +
                                   full.Substring(2, 2) +
                                    full.Substring(0, 2);
                RecordType recordType = (RecordType)Util.HexToInt(full.Substring(16, 2));
                // The time bytes are reversed the same way before HexToLong turns them into the
                // device timestamp.
                long dateTime = Util.HexToLong(full.Substring(14, 2) +
                                                  full.Substring(12, 2) +
                                                    full.Substring(10, 2) +
                                                      full.Substring(8, 2), false);
                // Server receive time is stored alongside the device time.
                long serverTime = Util.GetUTCSeconds();
                db.addPicRecord(deviceId, serial, cardNo, recordType, dateTime, serverTime, withName);
            }
        }



        //下载数据
        private void proc_down_members(IDb db, String serial, long add, long del, long downCount)
        {
            // Pages member changes to a device from the indexes it reported. It sends one batch of
            // deletions, or failing that one batch of additions, together with a progress count.
            // When nothing is left, it clears pending deletions and sends updateUserMessage with a
            // zero progress.
            mqttServer.AddLog("proc_down_members", "", true);


            int size;
            // The page size is the device-requested count when present, otherwise 4 for serials
            // starting with "G" and 8 for others.
            if (downCount == 0L)
            {
                if (serial.StartsWith("G"))
                {
                    size = 4;
                }
                else
                {
                    size = 8;
                }
            }
            else
            {
                size = (int)downCount;
            }
            int c = 0;
            long newDelIndex = del;
            bool hasDelDb = false;
            MqttApplicationMessage cmdDown = null;
            MqttApplicationMessage cmdUpdateDownProgress = null;

            // On a fresh start, pending deletions are cleared and a single entry covering up to
            // the highest delete index is sent.
            if (add == 0 && del == 0)
            {
                db.clearDeletedMembers(serial);
                List<UserMemberDelete> list = db.getMembersDeleteMax(serial, ref newDelIndex);
                if (list.Count > 0 && newDelIndex > 0)
                {
                    c = 1;
                    hasDelDb = true;
                    // The single entry's id is forced to 0 before the message is built.
                    list[0].id = 0;
                    cmdDown = MqttMessage.deleteMembers(serial, list, newDelIndex);
                }
            }
            else
            {
                // Otherwise up to size deletions after del are fetched, and newDelIndex moves to
                // where the batch ends.
                List<UserMemberDelete> list = db.getMembersDelete(serial, ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    hasDelDb = true;
                    cmdDown = MqttMessage.deleteMembers(serial, list, newDelIndex);
                }

            }


            // Additions are sent only when no deletions went out in this round, so all deletions
            // reach the device before any addition.
            if (c == 0)
            {
                // newDelIndex is reused here as the add-side index, starting from add.
                newDelIndex = add;
                List<UserMemberAdd> list = db.getMembersAdd(serial, ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    cmdDown = MqttMessage.addMembers(serial, list, newDelIndex);
                }

            }
            if (c == 0)
            {
                db.clearDeletedMembers(serial);
                cmdUpdateDownProgress = MqttMessage.updateDownProgress(serial, 0);
            }
            else
            {
                // c switches meaning here, from batch size to the number of changes the device
                // still lacks. For example, with size 8, 20 outstanding reports 20, while 5
                // outstanding reports 0 unless this round sent deletions.
                c = db.getMembersLostCount(serial, add, del);
                if (c >= size)
                {
                    cmdUpdateDownProgress = MqttMessage.updateDownProgress(serial, c);
                }
                else if (!hasDelDb)
                {
                    cmdUpdateDownProgress = MqttMessage.updateDownProgress(serial, 0);
                }
            }



            // When no batch was built, c was 0 and progress is already set, so the last branch
            // always sends updateUserMessage followed by that zero progress.
            if (cmdDown != null && cmdUpdateDownProgress != null)
            {
                publish(serial, cmdDown, cmdUpdateDownProgress);
            }
            else if (cmdDown != null)
            {
                publish(serial, cmdDown);
            }
            else
            {
                cmdDown = MqttMessage.updateUserMessage(serial);
                publish(serial, cmdDown, cmdUpdateDownProgress);
            }



        }

        //下载用户姓名
        private void proc_down_names(IDb db, String serial, long add, long del, long downCount)
        {
            // Pages user-name changes the same way as proc_down_members, with default sizes of 2
            // for "G" serials and 4 otherwise. When finished, it sends updatePeriod so the device
            // moves on to periods.
            mqttServer.AddLog("proc_down_names", "", true);

            int size;
            if (downCount == 0L)
            {
                if (serial.StartsWith("G"))
                {
                    size = 2;
                }
                else
                {
                    size = 4;
                }
            }
            else
            {
                size = (int)downCount;
            }
            int c = 0;
            long newDelIndex = del;
            bool hasDelDb = false;
            MqttApplicationMessage cmdDown = null;
            MqttApplicationMessage cmdUpdateDownProgress = null;

            if (add == 0 && del == 0)
            {
                db.clearDeletedNames(serial);
                List<UserMessageDelete> list = db.getUserMessagesDeleteMax(serial, ref newDelIndex);
                if (list.Count > 0 && newDelIndex > 0)
                {
                    c = 1;
                    hasDelDb = true;
                    list[0].id = 0;
                    cmdDown = MqttMessage.deleteUserMessages(serial, list, newDelIndex);
                }
            }
            else
            {
                List<UserMessageDelete> list = db.getUserMessagesDelete(serial, ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    hasDelDb = true;
                    cmdDown = MqttMessage.deleteUserMessages(serial, list, newDelIndex);
                }

            }


            if (c == 0)
            {
                newDelIndex = add;
                List<UserMessageAdd> list = db.getUserMessagesAdd(serial, ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    cmdDown = MqttMessage.addUserMessages(serial, list, newDelIndex);
                }

            }
            // With nothing left, pending name deletions are cleared and both the period update and
            // a zero progress are queued.
            if (c == 0)
            {
                db.clearDeletedNames(serial);
                cmdDown = MqttMessage.updatePeriod(serial);
                cmdUpdateDownProgress = MqttMessage.updateUserMessageProgress(serial, 0);
            }
            else
            {
                // The remaining count replaces the batch size in c for the progress decision, as
                // in the member download.
                c = db.getUserMessagesLostCount(serial, add, del);
                if (c >= size)
                {
                    cmdUpdateDownProgress = MqttMessage.updateUserMessageProgress(serial, c);
                }
                else if (!hasDelDb)
                {
                    cmdUpdateDownProgress = MqttMessage.updateUserMessageProgress(serial, 0);
                }
            }

            // cmdDown is set on every path above, so one of the first two branches always runs.
            if (cmdDown != null && cmdUpdateDownProgress != null)
            {
                publish(serial, cmdDown, cmdUpdateDownProgress);
            }
            else if (cmdDown != null)
            {
                publish(serial, cmdDown);
            }
            else
            {
                publish(serial, cmdUpdateDownProgress);
            }

        }
        //下载时段
        private void proc_down_periods(IDb db, String serial, long add, long del)
        {
            // Pages time periods, which are global rather than per device. It sends up to 10
            // deletions or, when there are none, up to 2 additions. No progress message is sent,
            // and nothing is published when both lists are empty.
            mqttServer.AddLog("proc_down_periods", "", true);
            int size = 10;
            int c = 0;
            long newDelIndex = del;
            MqttApplicationMessage cmdDown = null;
            if (add == 0 && del == 0)
            {
                // On a fresh start, only one delete entry with id 0 is sent, up to the highest
                // delete index.
                List<PeriodDelete> list = db.getPeriodsDeleteMax(ref newDelIndex);
                if (list.Count > 0 && newDelIndex > 0)
                {
                    c = 1;
                    list[0].id = 0;
                    cmdDown = MqttMessage.deletePeriods(serial, list, newDelIndex);
                }
            }
            else
            {
                List<PeriodDelete> list = db.getPeriodsDelete(ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    cmdDown = MqttMessage.deletePeriods(serial, list, newDelIndex);
                }

            }


            if (c == 0)
            {
                // The size drops to 2 for additions.
                size = 2;
                newDelIndex = add;
                List<PeriodAdd> list = db.getPeriodsAdd(ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    cmdDown = MqttMessage.addPeriods(serial, list, newDelIndex);
                }
            }

            if (cmdDown != null)
                publish(serial, cmdDown);

        }

        /// <summary>
        /// Pages a check listing with check messages. It follows the member download, but never
        /// clears pending deletions, and when nothing remains it sends only a zero check progress.
        /// </summary>
        private void proc_check_members(IDb db, String serial, long add, long del, long downCount)
        {
            mqttServer.AddLog("proc_check_members", "", true);
            int size;
            if (downCount == 0L)
            {
                if (serial.StartsWith("G"))
                {
                    size = 4;
                }
                else
                {
                    size = 8;
                }
            }
            else
            {
                size = (int)downCount;
            }
            int c = 0;
            long newDelIndex = del;
            bool hasDelDb = false;
            MqttApplicationMessage cmdDown = null;
            MqttApplicationMessage cmdUpdateDownProgress = null;

            // A fresh start sends a single id-0 delete entry up to the highest delete index
            // without clearing anything first.
            if (add == 0 && del == 0)
            {
                List<UserMemberDelete> list = db.getMembersDeleteMax(serial, ref newDelIndex);
                if (list.Count > 0 && newDelIndex > 0)
                {
                    c = 1;
                    hasDelDb = true;
                    list[0].id = 0;
                    cmdDown = MqttMessage.checkDeleteMembers(serial, list, newDelIndex);
                }
            }
            else
            {
                List<UserMemberDelete> list = db.getMembersDelete(serial, ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    hasDelDb = true;
                    cmdDown = MqttMessage.checkDeleteMembers(serial, list, newDelIndex);
                }

            }


            if (c == 0)
            {
                newDelIndex = add;
                List<UserMemberAdd> list = db.getMembersAdd(serial, ref newDelIndex, size);
                if (list.Count > 0)
                {
                    c = list.Count;
                    cmdDown = MqttMessage.checkAddMembers(serial, list, newDelIndex);
                }

            }
            // With no batch, only the zero progress is queued, which the final else branch
            // publishes.
            if (c == 0)
            {
                cmdUpdateDownProgress = MqttMessage.updateCheckProgress(serial, 0);
            }
            else
            {
                c = db.getMembersLostCount(serial, add, del);
                if (c >= size)
                {
                    cmdUpdateDownProgress = MqttMessage.updateCheckProgress(serial, c);
                }
                else if (!hasDelDb)
                {
                    cmdUpdateDownProgress = MqttMessage.updateCheckProgress(serial, 0);
                }
            }

            // cmdDown is null only when c was 0, and progress is set in that case, so every call
            // publishes something.
            if (cmdDown != null && cmdUpdateDownProgress != null)
            {
                publish(serial, cmdDown, cmdUpdateDownProgress);
            }
            else if (cmdDown != null)
            {
                publish(serial, cmdDown);
            }
            else
            {
                publish(serial, cmdUpdateDownProgress);
            }

        }

        ////刷卡记录----------
        private void proc_brush_record(IDb db, int deviceId, String serial, RecordData record, bool needReply)
        {
            // Stores a card or face record and, for a single recent record with newtest.config
            // present, replies at once with an access decision and the configured text and media.
            mqttServer.AddLog("proc_brush_record:" + record.cardNo, "", true);
            // Card numbers up to 1 and the all-ones 32-bit value are dropped entirely: no
            // callback, no reply and no stored record.
            if (record.cardNo > 1 && record.cardNo < 4294967295)
            {
                if (listener != null) listener.onRecordReceived(serial, record);
                // The card number is stored as 8 uppercase hex digits. For example, 255 becomes
                // "000000FF".
                string cardNo = record.cardNo.ToString("X8");
                int status = record.status;
                string path = Constants.ftp_root + "\\newtest.config";
                // Only single-record messages get a reply, and only when newtest.config exists.
                if (needReply)
                {
                    if (File.Exists(path))
                    {
                        long now = Util.GetUTCSeconds();
                        // Records 30 seconds old or more by server clock are stored without a
                        // reply.
                        if (now - record.dateTime < 30)
                        {
                            bool canopen = false;
                            // The decision looks up card keys for card records. Face records try
                            // key_type first, then FaceId. Other record types leave canopen false,
                            // so status becomes 0.
                            if (record.type == RecordType.CardNo)
                            {
                                canopen = db.isExistsDeviceKey(serial, record.cardNo, KeyType.CardNo, true);
                            }
                            else if (record.type == RecordType.FaceId)
                            {
                                canopen = db.isExistsDeviceKey(serial, record.cardNo, Constants.key_type, true);
                                if (!canopen)
                                {
                                    canopen = db.isExistsDeviceKey(serial, record.cardNo, KeyType.FaceId, true);
                                }
                            }
                            status = canopen ? 1 : 0;
                            string txt;

                            string bin;
                            string jpg;
                            // The config holds up to three lines: reply text, bin file name, jpg
                            // file name. Missing lines read as null and are treated like empty
                            // ones.
                            using (StreamReader reader = new StreamReader(path, System.Text.Encoding.UTF8))
                            {
                                txt = reader.ReadLine();
                                bin = reader.ReadLine();
                                jpg = reader.ReadLine();
                            }
                            string fileBin = "";
                            string fileJpg = "";
                            // A file is offered only when it exists under the device folder, as a
                            // forward-slash relative path.
                            if (!String.IsNullOrEmpty(bin) && File.Exists(Constants.ftp_root + "\\device\\" + bin))
                            {
                                fileBin = @"device/" + bin;
                            }
                            if (!String.IsNullOrEmpty(jpg) && File.Exists(Constants.ftp_root + "\\device\\" + jpg))
                            {
                                fileJpg = @"device/" + jpg;
                            }
                            // The text reply is sent whenever text is configured, with the jpg
                            // path possibly empty.
                            if (!String.IsNullOrEmpty(txt))
                            {
                                BrushReplayType1 brushReplayType1 = new BrushReplayType1();
                                brushReplayType1.status = status;
                                brushReplayType1.txt = txt;
                                brushReplayType1.jpg = fileJpg;
                                publish(serial, MqttMessage.replyBrushCard(serial, brushReplayType1.ToString()));
                            }
                            // A second reply carries the files when at least one of them exists.
                            if (fileBin != "" || fileJpg != "")
                            {
                                BrushReplayType2 brushReplayType2 = new BrushReplayType2();
                                brushReplayType2.status = status;
                                brushReplayType2.bin = fileBin;
                                brushReplayType2.jpg = fileJpg;
                                publish(serial, MqttMessage.replyBrushCard(serial, brushReplayType2.ToString()));
                            }
                        }
                    }
                }
                // The record is always stored, with the device-reported status unless the reply
                // path recomputed it.
                db.addBrushRecord(deviceId, serial, cardNo, record.type, record.dateTime, status);
            }
        }

        ////开门数据记录-----------
        private void proc_open_door(IDb db, String serial, String qrcode)
        {
            // Validates a QR code scanned at a device and publishes open-door commands. Three
            // formats are accepted: "M" member codes, "F1/"/"F2/" slash-separated codes and
            // 18-character "N" codes. Anything unrecognised or unparsable falls through to the
            // final reply.
            mqttServer.AddLog("proc_open_door:" + qrcode, "", true);
            // Only 5-character serials are handled; others get no reply at all.
            if (serial.Length != 5) return;
            QRCode code = new QRCode();
            code.sourceid = Util.SerialToInt(serial);
            // index and timestamp both take the current UTC seconds. Code is built but not
            // published.
            code.index = code.timestamp = Util.GetUTCSeconds();
            if (qrcode.StartsWith("M"))
            {
                //会员二维码
                QRCode tag = new QRCode();
                // A payload that fails to parse falls through to the final reply after the format
                // checks.
                if (tag.Parse(qrcode.Substring(1)) == true)
                {
                    String s = Util.IntToSerial(tag.sourceid, "0");
                    //判断时间
                    if (code.timestamp - tag.timestamp < 60)
                    {
                        //判断重复码
                        if (!db.isExistsQrcode(qrcode))
                        {
                            // A code counts as valid when it is under 60 seconds old, has not been
                            // seen before, and belongs to a consumer whose end_date lies after the
                            // code's timestamp.
                            Consumer v = db.getConsumer(tag.sourceid);
                            if (v != null)
                            {
                                if (tag.timestamp < Util.GetUTCSeconds(DateTime.Parse(v.end_date)))
                                {
                                    // The code is stored before the door opens, so a second scan
                                    // of it takes the repeat branch.
                                    db.addQrcode(qrcode);
                                    publish(serial, MqttMessage.openDoor(serial, "12345678", "1"), MqttMessage.qrOpenDoor(serial, s, 0));
                                    return;
                                }
                            }
                            // Reached when the consumer is missing or expired; it pairs the
                            // refusal with qrOpenDoor status 3.
                            publish(serial, MqttMessage.openDoor(serial, "1", "1"), MqttMessage.qrOpenDoor(serial, s, 3));
                        }
                        else
                        {
                            // Repeated codes and codes 60 seconds old or more both get the refusal
                            // with qrOpenDoor status 2.
                            publish(serial, MqttMessage.openDoor(serial, "1", "1"), MqttMessage.qrOpenDoor(serial, s, 2));
                        }

                    }
                    else
                    {
                        publish(serial, MqttMessage.openDoor(serial, "1", "1"), MqttMessage.qrOpenDoor(serial, s, 2));
                    }
                    // Every parsed "M" code ends here, so the final catch-all reply is never sent
                    // for it.
                    return;
                }
            }
            else if ((qrcode.StartsWith("F2/")) | (qrcode.StartsWith("F1/")))
            {
                // Needs exactly 6 slash-separated parts. Parts 1 to 4 are parsed as integers and
                // throw into the outer catch when non-numeric.
                string[] qrlist = qrcode.Split('/');
                if (qrlist.Length == 6)
                {
                    int version = int.Parse(qrlist[1]);

                    int faceid = int.Parse(qrlist[2]);

                    // An unknown face key or an expired end time sends nothing back, because the
                    // return below still runs.
                    if (db.isExistsDeviceKey(serial, faceid, Constants.key_type, true))
                    {
                        int recordtype = int.Parse(qrlist[3]);
                        int end = int.Parse(qrlist[4]);
                        if (end >= Util.GetUTCSeconds())
                        {
                            if ((recordtype == 3) || (recordtype == 5))
                            {
                                // Types 3 and 5 are limited-use. A code never seen (-1) is stored
                                // and opens. Type 5 opens once more when it has been used exactly
                                // once, and any further scan is silently ignored.
                                int times = db.getQrcodeTimes(qrcode);
                                if (times == -1)
                                {
                                    db.addQrcode(qrcode);
                                    publish(serial, MqttMessage.openDoor(serial, "12345678", "1"));
                                }
                                else if (recordtype == 5 && times == 1)
                                {
                                    db.addQrcodeTimes(qrcode);
                                    publish(serial, MqttMessage.openDoor(serial, "12345678", "1"));
                                }
                            }
                            else if (recordtype == 0)
                            {
                                // Type 0 opens without any use counting, and any other type gets
                                // the "1","1" command.
                                publish(serial, MqttMessage.openDoor(serial, "12345678", "1"));
                            }
                            else
                            {
                                publish(serial, MqttMessage.openDoor(serial, "1", "1"));
                            }
                        }

                    }


                    // A 6-part code always ends here, whether or not anything was published.
                    return;
                }
            }
            else if (qrcode.StartsWith("N") && qrcode.Length == 18)
            {
                QRCode tag = new QRCode();
                // The payload after the prefix and version digit is parsed as QRCode: index
                // carries the face id and timestamp the end time.
                if (tag.Parse(qrcode.Substring(2)) == true)
                {

                    // The version digit plays the same role that the record type plays in the
                    // slash format, with the same limited-use rules.
                    int version = int.Parse(qrcode.Substring(1, 1));

                    int sourceid = (int)tag.sourceid;

                    int faceid = (int)tag.index;

                    if (db.isExistsDeviceKey(serial, faceid, Constants.key_type, true))
                    {
                        int end = (int)tag.timestamp;
                        if (end >= Util.GetUTCSeconds())
                        {
                            if ((version == 3) || (version == 5))
                            {
                                int times = db.getQrcodeTimes(qrcode);
                                if (times == -1)
                                {
                                    db.addQrcode(qrcode);
                                    publish(serial, MqttMessage.openDoor(serial, "12345678", "1"));
                                }
                                else if (version == 5 && times == 1)
                                {
                                    db.addQrcodeTimes(qrcode);
                                    publish(serial, MqttMessage.openDoor(serial, "12345678", "1"));
                                }
                            }
                            else if (version == 0)
                            {
                                publish(serial, MqttMessage.openDoor(serial, "12345678", "1"));
                            }
                            else
                            {
                                publish(serial, MqttMessage.openDoor(serial, "1", "1"));
                            }
                        }

                    }


                    // Every parsed "N" code ends here without the catch-all reply.
                    return;
                }

            }




            // Catch-all reply for unknown formats and for "M" or "N" codes that failed to parse.
            publish(serial, MqttMessage.openDoor(serial, "1", "100"));

        }

        /// <summary>
        /// Publishes the given messages in order, waiting for each to finish before sending the
        /// next. A failed publish throws to the caller, and the remaining messages are not sent.
        /// </summary>
        private void publish(string serial, params MqttApplicationMessage[] messages)
        {
            foreach (var v in messages)
            {
                mqttClient.PublishAsync(v).GetAwaiter().GetResult();
            }



        }
    }
}
