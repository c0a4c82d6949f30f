/*
 * Hosts an MQTT broker on Constants.mqtt_port and keeps an in-process client, connected to that
 * broker as server_client, for publishing commands to devices. Start runs StartMqttServer on a new
 * thread; once the broker raises Started, isStarted is set and StartMqttClient connects the client
 * that the publishing methods use. Connection events keep the devices list, the device state in
 * the database and the IMqttCallback in step. Messages on topics under 10/10/ are handed, with the
 * client, to a new MessageThread.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace ValtaVex
{
    public class MqttServer : IServer
    {
        /// <summary>
        /// Set by the constructor, so every new instance overwrites this shared value; it is 10/10/
        /// followed by the serial built from userId.
        /// </summary>
        public static string userTopic = "";

        IMqttCallback listener;

        MQTTnet.Server.MqttServer mqttServer = null;
        MqttServerOptionsBuilder optionsBuilder = null;

        MqttClient mqttClient = null;

        string serial = "";
        /// <summary>
        /// Sent with face messages and used to build userSerial.
        /// </summary>
        int userId = 1;
        string userSerial = "";
        /// <summary>
        /// Last face id passed to RegisterFace or to either RegisterFaceFromFile. ConfirmRegister
        /// sends it, so a confirmation always goes with the most recent registration, whatever
        /// device that was for.
        /// </summary>
        long faceId = 0;

        public MqttServer(IMqttCallback listener)
        {
            userSerial = Util.IntToSerial(userId, "0");
            userTopic = "10/10/" + userSerial;

            this.listener = listener;
        }

        bool isStarted = false;
        public override bool IsStarted
        {
            get
            {
                return isStarted;
            }
        }

        /// <summary>
        /// Client ids currently connected, guarded by lockObj. Being a list rather than a set, an
        /// id that connects twice is added twice, and each disconnect removes one copy.
        /// </summary>
        List<string> devices = new List<string>();
        private byte[] lockObj = new byte[0];

        /// <summary>
        /// True while at least one copy of the id is in devices.
        /// </summary>
        public bool IsOnline(string serial)
        {
            lock (lockObj)
            {
                return devices.Contains(serial);
            }
        }



        public void UpdateData(string serial)
        {
            // Each publishing method waits for its publish to finish and needs mqttClient, which
            // exists only after the broker's Started event has run StartMqttClient; calling one
            // earlier throws NullReferenceException.
            mqttClient.PublishAsync(MqttMessage.updateData(serial)).GetAwaiter().GetResult();
        }

        public void UpdatePeriod(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.updatePeriod(serial)).GetAwaiter().GetResult();
        }

        public void CheckPurview(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.checkPurview(serial)).GetAwaiter().GetResult();
        }

        public void CheckPurviewContinue(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.checkPurviewContinue(serial)).GetAwaiter().GetResult();
        }

        public void ClearData(string serial)
        {
            // Two messages go out in one publish call.
            mqttClient.PublishAsync(MqttMessage.clearData(serial), MqttMessage.clearUserMessage(serial)).GetAwaiter().GetResult();
        }

        public void UploadRecord(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.uploadRecord(serial)).GetAwaiter().GetResult();
        }

        public void UploadMember(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.uploadMember(serial)).GetAwaiter().GetResult();
        }

        public void DownLicense(string serial, string devid)
        {
            // The message carries the relative path license/ plus devid plus .txt.
            mqttClient.PublishAsync(MqttMessage.downLicense(serial, "license/" + devid + ".txt")).GetAwaiter().GetResult();
        }

        public void DownHardware(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.downHardware(serial, "upgrade/" + serial + "/app.raw")).GetAwaiter().GetResult();
        }

        public void OpenDoor(string serial, string key = "12345678")
        {
            mqttClient.PublishAsync(MqttMessage.openDoor(serial, key, "1")).GetAwaiter().GetResult();
        }

        public void SyncTime(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.syncTime(serial)).GetAwaiter().GetResult();
        }

        public void SyncTime(string serial, long timestamp)
        {
            mqttClient.PublishAsync(MqttMessage.syncTime(serial, timestamp)).GetAwaiter().GetResult();
        }

        public void Reset(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.reset(serial)).GetAwaiter().GetResult();
        }

        public void RegisterFace(string serial, long faceId, long cardId = 0)
        {
            this.faceId = faceId;
            mqttClient.PublishAsync(MqttMessage.registerFace(serial, faceId, userId, cardId)).GetAwaiter().GetResult();
        }

        public string RegisterFaceFromFile(string serial, long faceId, string filePath)
        {
            this.faceId = faceId;
            // faceId is written as 8 uppercase hex digits: serial G0001 and faceId 26 give
            // device/G0001/0000001A.jpg.
            string url = "device/" + serial + "/" + faceId.ToString("X8") + ".jpg";

            // The image is copied under Constants.ftp_root at the same relative path with
            // backslashes, overwriting any earlier file, before the device is told to fetch it.
            System.IO.Directory.CreateDirectory(Constants.ftp_root + "\\device\\" + serial);
            string ftpPath = Constants.ftp_root + "\\" + url.Replace('/', '\\');
            System.IO.File.Copy(filePath, ftpPath, true);

            mqttClient.PublishAsync(MqttMessage.downFacePic(serial, faceId, url, userId)).GetAwaiter().GetResult();
            return url;
        }

        /// <summary>
        /// Copies no file and only publishes the url, built the same way as in the other overload.
        /// </summary>
        public string RegisterFaceFromFile(string serial, long faceId)
        {
            this.faceId = faceId;
            string url = "device/" + serial + "/" + faceId.ToString("X8") + ".jpg";

            mqttClient.PublishAsync(MqttMessage.downFacePic(serial, faceId, url, userId)).GetAwaiter().GetResult();
            return url;
        }

        public void RegisterFaces(string serial, MembersDownInfo info)
        {
            mqttClient.PublishAsync(MqttMessage.registerFaces(serial, info)).GetAwaiter().GetResult();
        }

        public void VerifyKeys(string serial, MembersDownInfo info)
        {
            mqttClient.PublishAsync(MqttMessage.verifyKeys(serial, info)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends whichever faceId was stored last, so it belongs after the matching RegisterFace or
        /// RegisterFaceFromFile call.
        /// </summary>
        public void ConfirmRegister(string serial)
        {
            mqttClient.PublishAsync(MqttMessage.confirmRegister(serial, faceId)).GetAwaiter().GetResult();
        }

        public void UpFaceTemp(string serial, long faceId, int timestamp)
        {
            mqttClient.PublishAsync(MqttMessage.upFaceTemp(serial, faceId, timestamp, userId)).GetAwaiter().GetResult();
        }

        public void DownFaceTemp(string serial, long faceId, int timestamp)
        {
            mqttClient.PublishAsync(MqttMessage.downFaceTemp(serial, faceId, timestamp, userId)).GetAwaiter().GetResult();
        }

        public override void Start()
        {
            // Returns at once; the broker starts on its own thread.
            new Thread(this.StartMqttServer).Start();
        }

        void StartMqttServer()
        {
            if (isStarted) return;
            // The broker and its options are built only once, so a Start after Stop reuses them
            // and the handlers are not attached twice.
            if (mqttServer == null)
            {
                optionsBuilder = new MqttServerOptionsBuilder()
                                .WithConnectionBacklog(10000)
                                .WithDefaultEndpointPort(Constants.mqtt_port)
                                .WithConnectionValidator(p =>
                                {
                                    // The internal client is accepted by its fixed id and
                                    // credentials before any other rule applies.
                                    if (p.ClientId == "server_client" && p.Username == "pubsub" && p.Password == "pubsub")
                                        p.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionAccepted;
                                    else if (Constants.mqtt_auth_enabled)
                                    {
                                        // Single quotes are stripped from the client id and the
                                        // user name before the database lookups, and a missing
                                        // user name becomes an empty string.
                                        string devid = p.ClientId.Replace("'", ""); ;
                                        string username = (p.Username ?? "").Replace("'", "");
                                        // With authentication on, the client id must be a known
                                        // device, and the user name and password must belong to a
                                        // known user; a database that fails to open refuses the
                                        // client as server unavailable. With authentication off,
                                        // every client is accepted.
                                        using (IDb db = IDb.CreateInstance())
                                        {
                                            if (db.Open())
                                            {
                                                if (db.isExistsDevice(devid, true))
                                                {
                                                    if (db.isExistsUser(username, p.Password))
                                                    {
                                                        p.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionAccepted;
                                                    }
                                                    else
                                                        p.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionRefusedBadUserNameOrPassword;
                                                }
                                                else
                                                    p.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionRefusedIdentifierRejected;
                                                db.Close();
                                            }
                                            else
                                                p.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionRefusedServerUnavailable;
                                        }
                                    }
                                    else
                                        p.ReturnCode = MQTTnet.Protocol.MqttConnectReturnCode.ConnectionAccepted;
                                });

                mqttServer = new MqttFactory().CreateMqttServer() as MQTTnet.Server.MqttServer;
                mqttServer.ApplicationMessageReceived += MqttServer_ApplicationMessageReceived;
                mqttServer.ClientConnected += MqttServer_ClientConnected;
                mqttServer.ClientDisconnected += MqttServer_ClientDisconnected;
                mqttServer.Started += MqttServer_Started;
            }
            try
            {
                // StartAsync is awaited, then the thread waits two seconds for the Started handler
                // to set isStarted; if it has not, a timeout is logged and nothing else happens.
                mqttServer.StartAsync(optionsBuilder.Build()).GetAwaiter().GetResult();
                Thread.Sleep(2000);
                if (!isStarted)
                {
                    AddLog("server start error : Timeout");
                }
            }
            catch (Exception e)
            {
                AddLog("server start error : " + e.Message);
            }
        }

        public override void Stop()
        {
            // Acts only while running. The tracked devices are cleared first, and the client
            // disconnect and the broker stop are started without waiting for them to finish.
            if (mqttServer != null && isStarted)
            {
                lock (lockObj)
                {
                    devices.Clear();
                }

                AddLog("server stopped");
                if (mqttClient != null && mqttClient.IsConnected) mqttClient.DisconnectAsync();
                mqttServer.StopAsync();
                isStarted = false;
            }
        }

        void MqttServer_Started(object sender, MqttServerStartedEventArgs e)
        {
            AddLog("server started");
            // The internal client connects only after the broker reports that it has started.
            isStarted = true;
            StartMqttClient();
        }

        private void MqttServer_ClientConnected(object sender, MQTTnet.Server.MqttClientConnectedEventArgs e)
        {
            AddLog(string.Format("{0} connected, ver:{1}"
                , e.Client.ClientId
                , e.Client.ProtocolVersion));
            string clientId = e.Client.ClientId;
            // Ids starting with pub_ or sub_ are only logged. Every other id, server_client
            // included, is tracked as a device and marked online in the database.
            if (clientId.StartsWith("pub_") || clientId.StartsWith("sub_"))
                return;

            lock (lockObj)
            {
                devices.Add(clientId);
            }

            // The callback hears only about 5-character ids starting with G or W, such as G1234.
            if (clientId.Length == 5 && (clientId.StartsWith("G") || clientId.StartsWith("W")))
            {
                if (listener != null)
                    listener.onDeviceConnected(clientId);
            }

            using (IDb db = IDb.CreateInstance())
            {
                if (db.Open())
                {
                    // State 1 is written on connect and 0 on disconnect; nothing is written when
                    // the database does not open.
                    db.updateDeviceState(clientId, 1);
                    db.Close();
                }
            }
        }

        void MqttServer_ClientDisconnected(object sender, MQTTnet.Server.MqttClientDisconnectedEventArgs e)
        {
            string clientId = e.Client.ClientId;
            AddLog(string.Format("{0} disconnected"
                , clientId));
            if (clientId.StartsWith("pub_") || clientId.StartsWith("sub_"))
                return;

            lock (lockObj)
            {
                // Removes one copy of the id.
                devices.Remove(clientId);
            }

            if (clientId.Length == 5 && (clientId.StartsWith("G") || clientId.StartsWith("W")))
            {
                if (listener != null)
                    listener.onDeviceDisconnected(clientId);
            }

            using (IDb db = IDb.CreateInstance())
            {
                if (db.Open())
                {
                    db.updateDeviceState(clientId, 0);
                    db.Close();
                }
            }

        }

        private void MqttServer_ApplicationMessageReceived(object sender, MqttApplicationMessageReceivedEventArgs e)
        {
            string topic = e.ApplicationMessage.Topic;
            string payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
            // Newlines are escaped so the payload logs on one line, and the escaped text is also
            // what MessageThread receives.
            payload = payload.Replace("\n", "\\n");
            AddLog(string.Format("{0} {1} {2}"
                , e.ClientId
                , topic
                , payload));

            // Only topics starting with 10/10/ are acted on, each on a new MessageThread given the
            // callback, this server and the client.
            if (topic.StartsWith("10/10/"))
            {
                new MessageThread(topic, payload, listener, this, mqttClient).Start();
            }
        }

        void StartMqttClient()
        {
            // The client and its handlers are created once and reused on later connects.
            if (mqttClient == null)
            {
                mqttClient = new MqttFactory().CreateMqttClient() as MqttClient;

                mqttClient.ApplicationMessageReceived += MqttClient_ApplicationMessageReceived;
                mqttClient.Connected += MqttClient_Connected;
                mqttClient.Disconnected += MqttClient_Disconnected;
            }
            try
            {
                var options = new MqttClientOptionsBuilder()
                                .WithCleanSession(true)
                                .WithProtocolVersion(MQTTnet.Serializer.MqttProtocolVersion.V310)
                                .WithKeepAlivePeriod(new TimeSpan(TimeSpan.TicksPerMillisecond * 600))
                                .WithClientId("server_client")
                                .WithTcpServer("127.0.0.1", Constants.mqtt_port)
                                .WithCredentials("pubsub", "pubsub")
                                .Build();
                // A failed connect is only logged and is not retried here.
                mqttClient.ConnectAsync(options).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                AddLog("client connect error : " + e.Message);
            }
        }

        /// <summary>
        /// Sends any number of prebuilt messages in one call, with the same need for mqttClient as
        /// the other publishing methods.
        /// </summary>
        public void Publish(params MqttApplicationMessage[] messages)
        {
            mqttClient.PublishAsync(messages).GetAwaiter().GetResult();
        }

        void MqttClient_Connected(object sender, EventArgs e)
        {
        }

        void MqttClient_Disconnected(object sender, EventArgs e)
        {
        }

        private void MqttClient_ApplicationMessageReceived(object sender, MqttApplicationMessageReceivedEventArgs e)
        {
        }
    }
}
