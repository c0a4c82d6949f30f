/*
 * Wraps a database handle and three servers (MQTT, HTTP, FTP) behind one object whose public
 * methods return result beans that serialize to JSON. The constructor only creates these objects.
 * OpenDb must succeed before any data method can report something other than code 1, and
 * StartService starts the servers as a separate step. Each data method checks conditions in the
 * same order: database open, then device exists, then, for the Remote commands, device online
 * through the MQTT server. It sets code 1, 8 or 9 at the first check that fails and leaves code 0
 * otherwise. Dispose stops the servers, closes the database and disposes the HTTP server.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValtaVex
{
    public class API : IDisposable
    {
        private MqttServer mqttServer;
        private HttpServer httpServer;
        private FtpServer ftpServer;
        private IDb db;
        /// <summary>
        /// Written only while dbLock is held. Every data method reads it first and answers code 1
        /// when it is false.
        /// </summary>
        private bool dbOpen = false;
        /// <summary>
        /// This empty array serves only as the monitor for OpenDb and CloseDb, so an open and a
        /// close cannot interleave. The data methods read dbOpen without taking this lock.
        /// </summary>
        private byte[] dbLock = new byte[0];
        /// <summary>
        /// The log callback is registered on all three servers. The MQTT listener goes only to the
        /// MQTT server, and the HTTP server receives this API instance itself.
        /// </summary>
        public API(ILogCallback logCallback,IMqttCallback mqttListener)
        {
            // The database object is created here but not opened; OpenDb opens it.
            db = IDb.CreateInstance();

            mqttServer = new MqttServer(mqttListener);
            mqttServer.AddLogCallback(logCallback);

            httpServer = new HttpServer(this);
            httpServer.AddLogCallback(logCallback);

            ftpServer = new FtpServer();
            ftpServer.AddLogCallback(logCallback);
        }

        /// <summary>
        /// Returns true at once if the database is already open. Otherwise the flag takes the
        /// result of db.Open(), so a failed open leaves it false and a later call tries again.
        /// </summary>
        public bool OpenDb()
        {
            lock (dbLock)
            {
                if (dbOpen) return true;
                return dbOpen = db.Open();
            }
        }
        public void CloseDb()
        {
            lock (dbLock)
            {
                if (!dbOpen) return;
                // The flag is cleared before db.Close() runs, so it reads false even if Close
                // throws.
                dbOpen = false;
                db.Close();
            }

        }


        /// <summary>
        /// Starts the MQTT, HTTP and FTP servers in that order. A server that is already running is
        /// skipped, so a second call leaves running servers alone.
        /// </summary>
        public void StartService()
        {
            if (!mqttServer.IsStarted)
            {
                mqttServer.Start();
            }
            if (!httpServer.IsStarted)
            {
                httpServer.Start();
            }
            if (!ftpServer.IsStarted)
            {
                ftpServer.Start();
            }
        }

        /// <summary>
        /// Stops the servers in the same order as StartService and skips any that are not running,
        /// so a repeated call does nothing.
        /// </summary>
        public void StopService()
        {
            if (mqttServer.IsStarted)
            {
                mqttServer.Stop();
            }
            if (httpServer.IsStarted)
            {
                httpServer.Stop();
            }
            if (ftpServer.IsStarted)
            {
                ftpServer.Stop();
            }
        }


        public MqttServer GetMqttServer()
        {
            return mqttServer;
        }

        public HttpServer GetHttpServer()
        {
            return httpServer;
        }

        public FtpServer GetFtpServer()
        {
            return ftpServer;
        }


        /// <summary>
        /// Hands out the raw database object; calls made through it skip the dbOpen check that the
        /// methods below perform.
        /// </summary>
        public IDb GetDb()
        {
            return db;
        }

        /// <summary>
        /// 获取设备在线状态
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public ValueResult<bool> IsOnline(string serial)
        {
            // On success code stays 0. Whenever code is set, data.value keeps its default of
            // false.
            ValueResult<bool> result = new ValueResult<bool>();
            if (dbOpen)
            {
                // The existence check comes first, so an unknown serial is reported as code 8
                // instead of an offline value of false.
                if (db.isExistsDevice(serial, true))
                {
                    result.data.value = mqttServer.IsOnline(serial);
                }
                else
                {
                    // Code 8 means the serial was not found in the database, and it carries that
                    // meaning in every method below.
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 判断设备是否存在
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public ValueResult<bool> IsExists(string serial)
        {
            ValueResult<bool> result = new ValueResult<bool>();
            if (dbOpen)
            {
                // This method has no code 8: a missing device returns code 0 with value false.
                result.data.value = db.isExistsDevice(serial, true);
            }
            else
            {
                result.code = 1;
            }
            return result;
        }


        /// <summary>
        /// 增加设备
        /// </summary>
        /// <param name="name">设备名称。</param>
        /// <param name="serial">设备序列号。</param>
        /// <param name="password">设备密码。</param>
        /// <param name="deviceNo">设备编号。</param>
        /// <param name="mac">设备MAC，MAC和设备序列号必须提供一种。</param>
        /// <param name="btkey">MQTT密钥。</param>
        /// <param name="btkey_type">BT密钥类型，0=默认，1=不变化。</param>
        /// <param name="ipaddress">设备IP。</param>
        /// <param name="online">当前在线状态。</param>
        /// <returns>设备ID。</returns>
        public ValueResult<int> AddDevice(string name, string serial, string password, int deviceNo,
            string mac, string btkey, int btkey_type, string ipaddress, bool online = false)
        {
            ValueResult<int> result = new ValueResult<int>();
            if (dbOpen)
            {
                // A positive return from addDevice is taken as the new device id. Zero or a
                // negative value is reported as code 7, with value left at 0.
                int n = db.addDevice(name,serial,password,deviceNo,mac,btkey, btkey_type, ipaddress, online);
                if (n > 0)
                {
                    result.data.value = n;
                }
                else
                {
                    result.code = 7;
                }
            }
            else
            {
                result.code = 1;
            }

            return result;

        }


        /// <summary>
        /// 删除设备。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns>0=成功，8=设备序列号不存在。</returns>
        public VoidResult DeleteDevice(string serial)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                // The delete happens only after the existence check, so an unknown serial gives
                // code 8 and deleteDevice is not called.
                if (db.isExistsDevice(serial, true))
                {
                    db.deleteDevice(serial);
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }

            return result;

        }


        /// <summary>
        /// Follows the same checks as the public overload, but passes a DateTime keyDate where the
        /// public overload passes cardNo. Both overloads pass keyId for two of the arguments.
        /// </summary>
        private ValueResult<bool> AddKey(string serial, long keyId, DateTime keyDate, int periodNo)
        {
            ValueResult<bool> result = new ValueResult<bool>();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    // Code 11 means a key of Constants.key_type with this id already exists for
                    // the device, so no add is attempted.
                    if (!db.isExistsDeviceKey(serial, keyId, Constants.key_type, true))
                    {
                        result.data.value = db.addDeviceKey(serial, keyId, keyId, Constants.key_type, keyDate, periodNo, false);
                    }
                    else
                    {
                        // When code is 11, value stays false even though the key is present.
                        result.code = 11;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }

            return result;
        }

        /// <summary>
        /// 添加开锁卡号或人脸ID
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="keyId">开锁卡号或人脸ID。</param>
        /// <param name="cardNo"></param>
        /// <param name="periodNo"></param>
        /// <returns></returns>
        public ValueResult<bool> AddKey(string serial, long keyId, long cardNo, int periodNo)
        {
            ValueResult<bool> result = new ValueResult<bool>();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (!db.isExistsDeviceKey(serial, keyId, Constants.key_type, true))
                    {
                        // The key type is always Constants.key_type, and the last argument is
                        // false. data.value carries whatever addDeviceKey returns.
                        result.data.value = db.addDeviceKey(serial, keyId, keyId, Constants.key_type, cardNo, periodNo, false);
                    }
                    else
                    {
                        result.code = 11;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }

            return result;
        }
        /// <summary>
        /// 删除开锁卡号或人脸ID。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="keyId">开锁卡号或人脸ID。</param>
        /// <returns>是否删除成功。</returns>
        public ValueResult<bool> DeleteKey(string serial, long keyId)
        {
            ValueResult<bool> result = new ValueResult<bool>();
            if (dbOpen)
            {
                // There is no device check here, so an unknown serial or key still gives code 0;
                // the success of the delete shows only in value.
                result.data.value = db.deleteDeviceKey(serial, keyId,Constants.key_type, true);
            }
            else
            {
                result.code = 1;
            }

            return result;
        }

        /// <summary>
        /// 添加姓名或照片名称。
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="keyId"></param>
        /// <param name="messageType">RecordName或者RecordPic</param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public ValueResult<bool> AddKeyName(string serial, long keyId, MessageType messageType, string keyName)
        {
            ValueResult<bool> result = new ValueResult<bool>();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    // Duplicates are checked per serial, keyId and messageType, so one key can
                    // hold one entry of each message type.
                    if (!db.isExistsDeviceKeyName(serial, keyId, messageType))
                    {
                        result.data.value = db.addDeviceKeyName(serial, keyId, messageType, keyName);
                    }
                    else
                    {
                        // Same duplicate code 11 as AddKey; the existing name is kept unchanged.
                        result.code= 11;
                    }
                }
                else
                {
                    result.code= 8;
                }
            }
            else
            {
                result.code = 1;
            }

            return result;
        }

        /// <summary>
        /// 删除姓名或照片名称。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="keyId">开锁卡号或人脸ID。</param>
        /// <param name="messageType">RecordName或者RecordPic</param>
        /// <returns>是否删除成功。</returns>
        public ValueResult<bool> DeleteKeyName(string serial, long keyId, MessageType messageType)
        {
            ValueResult<bool> result = new ValueResult<bool>();
            if (dbOpen)
            {
                // Like DeleteKey, this skips the device existence check.
                result.data.value = db.deleteDeviceKeyName(serial, keyId, messageType);

            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 获取通行记录。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="lastId">上次通行记录ID，首次指定为0。</param>
        /// <returns>通行记录列表，不超过20笔。</returns>
        public GetRecordsResult GetRecords(string serial, int lastId)
        {
            GetRecordsResult result = new GetRecordsResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    // lastId and the limit of 20 go straight to queryRecords; this method adds no
                    // ordering or filtering of its own.
                    List<mqtt_record> list = db.queryRecords(serial, lastId, 20);
                    foreach (mqtt_record data in list)
                    {
                        // Each mqtt_record is copied field by field. status becomes state, and
                        // addTime is read as UTC seconds through Util and becomes a string in the
                        // form yyyy-MM-dd HH:mm:ss.
                        var record = new Record
                        {
                            id = data.id,
                            keyId = data.keyId,
                            keyType = data.keyType,
                            state = data.status,
                            time = Util.UtcSecondsToDateTime(data.addTime).ToString("yyyy-MM-dd HH:mm:ss"),
                        };

                        result.data.Add(record);
                    }

                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }


        /// <summary>
        /// 删除通行记录。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="lastId">最后通行记录ID，小于等于此ID的记录都会被删除。</param>
        /// <returns>0=成功，8=设备序列号不存在。</returns>
        public VoidResult DeleteRecords(string serial, int lastId)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    // Removal depends entirely on deleteRecords; this method reports only a closed
                    // database or an unknown serial.
                    db.deleteRecords(serial, lastId);
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 获取最新刷卡信息。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="lastId">上次获取的ID，0表示首次获取。</param>
        /// <returns>最新刷卡信息，为0表示没有新信息。</returns>
        public ValueResult<long> GetNewBrushCard(string serial, int lastId)
        {
            ValueResult<long> result = new ValueResult<long>();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    // Only records of type RecordType.CardNo are searched. A value of 0 with code
                    // 0 means no new card was found.
                    result.data.value = db.getNewOpenKeyId(serial, lastId, RecordType.CardNo);
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        public CopyResult CopyKeys(string serialFrom, string serialTo, params long[] keyIds)
        {
            CopyResult result = new CopyResult();
            if (dbOpen)
            {
                // Both devices must exist. If either is missing the result is code 8, and it does
                // not say which serial failed.
                if (db.isExistsDevice(serialFrom, true) && db.isExistsDevice(serialTo, true))
                {
                    // copyDeviceKeys returns the ids it could not copy. Each one is reported as
                    // eight uppercase hex digits, so 255 becomes 000000FF. An empty keyIds array
                    // is passed through unchanged.
                    List<long> list = db.copyDeviceKeys(serialFrom, serialTo, keyIds);
                    foreach (long id in list)
                    {
                        result.data.fail.Add(id.ToString("X8"));
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        public CopyResult CopyKeyFiles(string serialFrom, string serialTo, long[] keyIds)
        {
            CopyResult result = new CopyResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serialFrom, true) && db.isExistsDevice(serialTo, true))
                {
                    string keyId;
                    string file;
                    string file2;
                    foreach (long id in keyIds)
                    {
                        // File names use the same eight-digit hex form as CopyKeys. For example,
                        // id 4660 becomes 00001234, and its files are 00001234.bin and
                        // 00001234.jpg.
                        keyId = id.ToString("X8");
                        // Each device's files sit under Constants.ftp_root\device\<serial>\ and
                        // the path is joined with backslashes.
                        file = Constants.ftp_root + @"\device\" + serialFrom + @"\" + keyId + ".bin";
                        // A key counts as copied only when its .bin file exists. The .jpg is
                        // optional and is looked for only after the .bin has been copied.
                        if (File.Exists(file))
                        {
                            file2 = Constants.ftp_root + @"\device\" + serialTo + @"\" + keyId + ".bin";
                            // The target folder is created when needed; Directory.CreateDirectory
                            // does nothing if it already exists.
                            Directory.CreateDirectory(Constants.ftp_root + @"\device\" + serialTo);
                            // The overwrite flag is true, so an existing file of the same name on
                            // the target device is replaced.
                            File.Copy(file, file2, true);
                            file = Constants.ftp_root + @"\device\" + serialFrom + @"\" + keyId + ".jpg";
                            if (File.Exists(file))
                            {
                                file2 = Constants.ftp_root + @"\device\" + serialTo + @"\" + keyId + ".jpg";
                                File.Copy(file, file2, true);
                            }
                        }
                        else
                        {
                            // Only a missing .bin is recorded as a failure; a missing .jpg is
                            // never reported.
                            result.data.fail.Add(keyId);
                        }
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }


        /// <summary>
        /// 获取设备信息。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns>设备信息，为空表示出错。</returns>
        public GetDeviceInfoResult GetDeviceInfo(string serial)
        {
            GetDeviceInfoResult result = new GetDeviceInfoResult();
            if (dbOpen)
            {
                // There is no separate existence call here. A null from getDevice is what produces
                // code 8.
                result.data = db.getDevice(serial);
                if (result.data == null)
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 远程开锁。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="type">0/1/2=继电器开关1/2/3。</param>
        /// <returns></returns>
        public VoidResult RemoteOpenDoor(string serial, int type)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    // The online state comes from the MQTT server. An offline device gives code 9,
                    // and every Remote method below checks in this same order.
                    if (mqttServer.IsOnline(serial))
                    {
                        // A type of 0, 1 or 2 is sent as its decimal digit. Any other value, such
                        // as -1 or 3, sends the fixed string "12345678" instead.
                        mqttServer.OpenDoor(serial, type >= 0 && type < 3 ? type.ToString() : "12345678");
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }

            return result;
        }
        /// <summary>
        /// 远程清空数据。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns>0=成功，8=设备序列号不存在，9=设备不在线。</returns>
        public VoidResult RemoteClearData(string serial)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // code 0 means only that the clear command was handed to the MQTT server
                        // while the device was online.
                        mqttServer.ClearData(serial);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }
        /// <summary>
        /// 远程更新数据。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns></returns>
        public VoidResult RemoteUpdateData(string serial)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // Same checks as RemoteClearData; only the MQTT call is different.
                        mqttServer.UpdateData(serial);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 远程上传人员数据。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns></returns>
        public VoidResult RemoteUploadMember(string serial)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // As with the other Remote commands, a result of code 0 does not include
                        // any member data; the device is only asked to upload.
                        mqttServer.UploadMember(serial);

                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 同步设备时间到本机时间。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns></returns>
        public VoidResult RemoteSyncTime(string serial)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // This overload lets the MQTT server choose the time; the overload below
                        // passes a caller-given timestamp.
                        mqttServer.SyncTime(serial);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }
        /// <summary>
        /// 同步设备时间到指定时间，精确到秒。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="timestamp">时间。</param>
        /// <returns></returns>
        public VoidResult RemoteSyncTime(string serial, long timestamp)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // The timestamp is passed on unchanged, and no range check is made here.
                        mqttServer.SyncTime(serial, timestamp);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 远程重启。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns></returns>
        public VoidResult RemoteReset(string serial)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // The reset is sent only to a device that exists and is online; otherwise
                        // the code is 8 or 9.
                        mqttServer.Reset(serial);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }
        /// <summary>
        /// 上传通行记录。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <returns></returns>
        public VoidResult RemoteUploadRecord(string serial)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // This asks the device to upload its records; GetRecords reads the copies
                        // already stored in the database.
                        mqttServer.UploadRecord(serial);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// 登记人脸（服务器已经存有人脸图片）。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="faceId">人脸ID。</param>
        /// <returns></returns>
        public VoidResult RemoteRegisterFace(string serial, long faceId)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        // Uses RegisterFace, while RemoteRegisterFaceFromFile uses
                        // RegisterFaceFromFile; both methods run the same checks first.
                        mqttServer.RegisterFace(serial, faceId, 0);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }
        /// <summary>
        /// 登记人脸（由客户端提供图片）。
        /// </summary>
        /// <param name="serial">设备序列号。</param>
        /// <param name="faceId">人脸ID。</param>
        /// <returns></returns>
        public VoidResult RemoteRegisterFaceFromFile(string serial, long faceId)
        {
            VoidResult result = new VoidResult();
            if (dbOpen)
            {
                if (db.isExistsDevice(serial, true))
                {
                    if (mqttServer.IsOnline(serial))
                    {
                        mqttServer.RegisterFaceFromFile(serial, faceId);
                    }
                    else
                    {
                        result.code = 9;
                    }
                }
                else
                {
                    result.code = 8;
                }
            }
            else
            {
                result.code = 1;
            }
            return result;
        }

        /// <summary>
        /// Stops the servers before closing the database.
        /// </summary>
        public void Dispose()
        {
            StopService();
            CloseDb();
            // Only the HTTP server is disposed; the MQTT and FTP servers are just stopped.
            httpServer.Dispose();
        }
    }


    /// <summary>
    /// Carries only the inherited code and message, for methods that return no data.
    /// </summary>
    public class VoidResult : JsonBean
    {

    }

    public class GetRecordsResult : DataListBean<Record>
    {

    }

    public class GetDeviceInfoResult : DataBean<DeviceInfo>
    {

    }

    public class CopyResult : DataBean<CopyInfo>
    {

    }

    /// <summary>
    /// The value is wrapped in a Result object, so the JSON has the form data.value.
    /// </summary>
    public class ValueResult<T> : DataBean<Result<T>>
    {

    }

    public class Result<T> : DataObject
    {
        /// <summary>
        /// Starts at default(T), which is false for bool and 0 for int or long; this is the value
        /// returned whenever code is non-zero.
        /// </summary>
        public T value = default(T);
    }

    public class CopyInfo : DataObject
    {
        /// <summary>
        /// Starts empty, so an empty list with code 0 means every requested key was copied.
        /// </summary>
        public List<string> fail = new List<string>();
    }

    /// <summary>
    /// The flat shape that GetRecords returns; time holds the formatted string and state holds the
    /// device status.
    /// </summary>
    public class Record : DataObject
    {
        public long id;
        public int keyType;
        public string keyId;
        public int state;
        public string time;
    }

}
