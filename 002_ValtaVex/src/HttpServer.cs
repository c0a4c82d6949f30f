/*
 * Exposes an HTTP JSON API under /api/ that checks Basic credentials, runs one POSTed command
 * against the shared API object and writes its result back. Start arms one asynchronous accept.
 * GetContent hands each accepted context to a new thread running threadClient, then re-arms the
 * accept while bContinue is set. threadClient reads the command name from the query string's
 * method value and its arguments from the form-encoded body parsed by GetPostValues, then calls
 * the matching API method under a lock on the API object. It then fills in the message for the
 * result code and sends the bean as UTF-8 text with permissive CORS headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using System.Text.RegularExpressions;

namespace ValtaVex
{
    public class HttpServer : IServer, IDisposable
    {
        /// <summary>
        /// API object shared by every request thread; threadClient locks on it, so only one command
        /// runs against it at a time.
        /// </summary>
        private API api;
        /// <summary>
        /// Gate that GetContent reads before and after each accept; while it is false no further
        /// BeginGetContext is issued. Start sets it to true.
        /// </summary>
        private bool bContinue = false;
        private HttpListener listener = new HttpListener();
        private byte[] buffer = new byte[10240];
        /// <summary>
        /// Becomes true only after listener.Start and the first BeginGetContext both succeed.
        /// IsStarted reports it, Start returns early while it is set, and Stop acts only when it is
        /// set.
        /// </summary>
        private bool bListen = false;
        public HttpServer(API api)
        {
            this.api = api;

            // With Basic set, context.User carries an HttpListenerBasicIdentity, whose name and
            // password threadClient compares with Constants.sys_user and Constants.sys_pwd.
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Prefixes.Add(string.Format("http://*:{0}/api/", Constants.http_port));
        }

        public override bool IsStarted
        {
            get
            {
                return bListen;
            }
        }

        /// <summary>
        /// If starting throws, the exception is logged and bListen stays false, so a later Start
        /// call tries again.
        /// </summary>
        public override void Start()
        {
            if (bListen) return;
            bContinue = true;
            try
            {
                listener.Start();
                // Only one accept is pending at a time; GetContent issues the next one after each
                // request arrives.
                listener.BeginGetContext(GetContent, listener);
                bListen = true;
                AddLog("server started");
            }
            catch (Exception e)
            {
                AddLog("server start error : " + e.Message);
            }
        }

        /// <summary>
        /// Stops the listener and clears bListen; nothing happens when it was not listening.
        /// </summary>
        public override void Stop()
        {
            if (bListen)
            {
                AddLog("server stopped");
                try
                {
                    // Any exception from listener.Stop is swallowed, so bListen is still reset to
                    // false.
                    listener.Stop();
                }
                catch (Exception)
                {
                }
                bListen = false;
            }
        }

        /// <summary>
        /// Callback for BeginGetContext: finishes the accept, starts a thread for the request and
        /// arms the next accept, so the listener keeps serving one request after another.
        /// </summary>
        private void GetContent(IAsyncResult result)
        {
            if (!bContinue) return;
            try
            {
                HttpListenerContext context = listener.EndGetContext(result);
                // The request runs on its own thread, so the next accept is armed without waiting
                // for the command and the reply to finish.
                new Thread(this.threadClient).Start(context);
                // bContinue is read again after the thread starts, so no new accept is armed once
                // it has been cleared.
                if (!bContinue) return;
                listener.BeginGetContext(GetContent, listener);
            }
            catch
            {
                Console.WriteLine("error");
                // After a failed accept the loop is re-armed only while bContinue is set and the
                // listener still reports IsListening; once the listener has stopped, the accept
                // loop ends here.
                if (bContinue && listener.IsListening) listener.BeginGetContext(GetContent, listener);
            }
        }

        /// <summary>
        /// Handles one request from start to end: authenticates, dispatches the command, sets the
        /// reply message and writes the JSON reply. Every path, including a failed login, reaches
        /// the block that writes a response.
        /// </summary>
        private void threadClient(object obj)
        {
            HttpListenerContext context = (HttpListenerContext)obj;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;


            // Every request is logged with its full URL before authentication.
            AddLog(string.Format("req:{0}", request.Url.AbsoluteUri));

            JsonBean jsonBean = new JsonBean();
            // Code 2 stays in the reply when the request is not a POST with a query string, when
            // method or serial is missing, or when a case finds a required body field absent.
            jsonBean.code = 2;
            HttpListenerBasicIdentity identity = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
            // A request with no Basic identity, another user name or another password gets status
            // 401 with code 4 and never reaches the API.
            if (identity == null || identity.Name != Constants.sys_user || identity.Password != Constants.sys_pwd)
            {
                jsonBean.code = 4;
                response.StatusCode = 401;
                // The WWW-Authenticate header asks the client to resend the request with Basic
                // credentials.
                response.AddHeader("WWW-Authenticate", "Basic realm=\"\"");
            }
            else if (request.HttpMethod == "POST" && request.QueryString.HasKeys())
            {
                // Arguments come from the form-encoded body, while the command name comes from the
                // query string, e.g. POST /api/?method=device.add with serial, name and the other
                // fields in the body.
                Dictionary<string, string> requestParams = GetPostValues(request);
                string method = request.QueryString["method"];
                // Every method needs serial, and it is read from the body, not from the query
                // string.
                string serial = requestParams.ContainsKey("serial") ? requestParams["serial"] : null;
                if (method != null && serial != null)
                {
                    // Lowercasing makes the match case-insensitive, so Device.Add selects the
                    // device.add case.
                    method = method.ToLower();
                    lock (api) // 请求各自一个线程，但共用API的一个数据库连接
                    try
                    {
                        jsonBean.message = "";
                        // Each case checks its own body fields: a field that is present but does
                        // not parse sets code 3, while an absent field leaves code 2, unless the
                        // case below handles absence itself.
                        switch (method)
                        {
                            case "device.state.get":
                                {
                                    jsonBean = api.IsOnline(serial);
                                    break;
                                }
                            case "device.info.get":
                                {
                                    jsonBean = api.GetDeviceInfo(serial);
                                    break;
                                }
                            case "device.add":
                                {
                                    // All six fields must be present; otherwise the case does
                                    // nothing and the reply keeps code 2.
                                    if (requestParams.ContainsKey("name")
                                        && requestParams.ContainsKey("password")
                                        && requestParams.ContainsKey("device_no")
                                        && requestParams.ContainsKey("mac")
                                        && requestParams.ContainsKey("btkey")
                                        && requestParams.ContainsKey("btkey_type"))
                                    {
                                        int device_no;
                                        int btkey_type;
                                        // device_no and btkey_type must parse as decimal ints, or
                                        // the reply gets code 3.
                                        if (int.TryParse(requestParams["device_no"], out device_no)
                                            && int.TryParse(requestParams["btkey_type"], out btkey_type))
                                        {
                                            bool isOnline = false;
                                            if (requestParams.ContainsKey("online"))
                                            {
                                                // online is optional. bool.TryParse accepts true or
                                                // false in any letter case, and a missing field or
                                                // any other value leaves the device added as
                                                // offline.
                                                bool.TryParse(requestParams["online"], out isOnline);
                                            }

                                            // The caller's IP address, taken from the connection,
                                            // is passed along with the body fields.
                                            jsonBean = api.AddDevice(
                                                requestParams["name"],
                                                serial,
                                                requestParams["password"],
                                                device_no,
                                                requestParams["mac"],
                                                requestParams["btkey"],
                                                btkey_type,
                                                request.RemoteEndPoint.Address.ToString(),
                                                isOnline);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "device.delete":
                                {
                                    jsonBean = api.DeleteDevice(serial);
                                    break;
                                }
                            case "key.add":
                                {
                                    if (requestParams.ContainsKey("keyid")
                                        && requestParams.ContainsKey("cardid")
                                        && requestParams.ContainsKey("periodNo"))
                                    {
                                        long keyid, cardid, periodNo;
                                        // keyid goes through Util.TryHexToLong, while cardid and
                                        // periodNo are parsed as decimal; any failure gives code
                                        // 3.
                                        if (Util.TryHexToLong(requestParams["keyid"], out keyid)
                                            && long.TryParse(requestParams["cardid"], out cardid)
                                            && long.TryParse(requestParams["periodNo"], out periodNo))
                                        {
                                            jsonBean = api.AddKey(serial, keyid, cardid, (int)periodNo);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "key.delete":
                                {
                                    if (requestParams.ContainsKey("keyid"))
                                    {
                                        long keyid;
                                        if (Util.TryHexToLong(requestParams["keyid"], out keyid))
                                        {
                                            jsonBean = api.DeleteKey(serial, keyid);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "keyname.add":
                                {
                                    if (requestParams.ContainsKey("keyid")
                                        && requestParams.ContainsKey("name")
                                        && requestParams.ContainsKey("type"))
                                    {
                                        long keyid;
                                        int type;
                                        // type must parse and lie in 0 to 2 before it is cast to
                                        // MessageType; type=3 or type=x gives code 3.
                                        if (Util.TryHexToLong(requestParams["keyid"], out keyid)
                                            && int.TryParse(requestParams["type"], out type)
                                            && type >= 0 && type <= 2)
                                        {
                                            jsonBean = api.AddKeyName(serial, keyid, (MessageType)type, requestParams["name"]);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "keyname.delete":
                                {
                                    if (requestParams.ContainsKey("keyid")
                                        && requestParams.ContainsKey("type"))
                                    {
                                        long keyid;
                                        int type;
                                        // Same keyid and type checks as keyname.add.
                                        if (Util.TryHexToLong(requestParams["keyid"], out keyid)
                                            && int.TryParse(requestParams["type"], out type)
                                            && type >= 0 && type <= 2)
                                        {
                                            jsonBean = api.DeleteKeyName(serial, keyid, (MessageType)type);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "records.get":
                                {
                                    if (requestParams.ContainsKey("lastid"))
                                    {
                                        int lastid;
                                        // lastid must parse as a decimal int or the reply gets
                                        // code 3; records.delete and newbrushcard.get apply the
                                        // same check.
                                        if (int.TryParse(requestParams["lastid"], out lastid))
                                        {
                                            jsonBean = api.GetRecords(serial, lastid);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "records.delete":
                                {
                                    if (requestParams.ContainsKey("lastid"))
                                    {
                                        int lastid;
                                        if (int.TryParse(requestParams["lastid"], out lastid))
                                        {
                                            jsonBean = api.DeleteRecords(serial, lastid);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "newbrushcard.get":
                                {
                                    if (requestParams.ContainsKey("lastid"))
                                    {
                                        int lastid;
                                        if (int.TryParse(requestParams["lastid"], out lastid))
                                        {
                                            jsonBean = api.GetNewBrushCard(serial, lastid);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            case "keys.copy":
                                {
                                    if (requestParams.ContainsKey("keyid")
                                        && requestParams.ContainsKey("serial_to"))
                                    {
                                        string serialTo = requestParams["serial_to"];
                                        // Copying keys onto the same serial they come from is
                                        // rejected with code 10.
                                        if (serial != serialTo)
                                        {
                                            string keyids = requestParams["keyid"];
                                            // keyid holds several ids joined without separators,
                                            // each exactly 8 characters. A 16-character value
                                            // yields two chunks, while a 12-character value is not
                                            // a multiple of 8 and gives code 3.
                                            if (keyids.Length % 8 == 0)
                                            {
                                                List<long> li = new List<long>();
                                                List<string> lif = new List<string>();
                                                for (int i = 0, len = keyids.Length; i < len; i += 8)
                                                {
                                                    long keyid;
                                                    // A chunk that Util.TryHexToLong rejects does not
                                                    // stop the copy: it is kept as text in lif and
                                                    // reported as failed alongside the API's own
                                                    // failures.
                                                    if (Util.TryHexToLong(keyids.Substring(i, 8), out keyid))
                                                        li.Add(keyid);
                                                    else
                                                        lif.Add(keyids.Substring(i, 8));
                                                }
                                                // When no chunk converts, the API is not called and
                                                // the reply gets code 3.
                                                if (li.Count > 0)
                                                {
                                                    CopyResult result = api.CopyKeys(serial, serialTo, li.ToArray());
                                                    // The rejected chunks are appended to the fail list
                                                    // of the result the API returned, and that result
                                                    // becomes the reply.
                                                    result.data.fail.AddRange(lif);
                                                    jsonBean = result;
                                                }
                                                else
                                                    jsonBean.code = 3;
                                            }
                                            else
                                                jsonBean.code = 3;
                                        }
                                        else
                                            jsonBean.code = 10;
                                    }
                                    break;
                                }
                            case "keyfiles.copy":
                                {
                                    if (requestParams.ContainsKey("keyid")
                                        && requestParams.ContainsKey("serial_to"))
                                    {
                                        string serialTo = requestParams["serial_to"];
                                        // Same serial check and id splitting as keys.copy, but the
                                        // ids go to CopyKeyFiles.
                                        if (serial != serialTo)
                                        {
                                            string keyids = requestParams["keyid"];
                                            if (keyids.Length % 8 == 0)
                                            {
                                                List<long> li = new List<long>();
                                                List<string> lif = new List<string>();
                                                for (int i = 0, len = keyids.Length; i < len; i += 8)
                                                {
                                                    long keyid;
                                                    if (Util.TryHexToLong(keyids.Substring(i, 8), out keyid))
                                                        li.Add(keyid);
                                                    else
                                                        lif.Add(keyids.Substring(i, 8));
                                                }
                                                if (li.Count > 0)
                                                {
                                                    CopyResult result = api.CopyKeyFiles(serial, serialTo, li.ToArray());
                                                    result.data.fail.AddRange(lif);
                                                    jsonBean = result;
                                                }
                                                else
                                                    jsonBean.code = 3;
                                            }
                                            else
                                                jsonBean.code = 3;
                                        }
                                        else
                                            jsonBean.code = 10;
                                    }
                                    break; ;
                                }
                            case "device.opendoor":
                                {
                                    // Without a type field the door is opened with type 100; a
                                    // type that does not parse gives code 3.
                                    if (requestParams.ContainsKey("type"))
                                    {
                                        int type = 0;
                                        if (int.TryParse(requestParams["type"], out type))
                                        {
                                            jsonBean = api.RemoteOpenDoor(serial, type);
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    else
                                        jsonBean = api.RemoteOpenDoor(serial, 100);
                                    break;
                                }
                            case "device.data.clear":
                                {
                                    jsonBean = api.RemoteClearData(serial);
                                    break;
                                }
                            case "device.data.update":
                                {
                                    jsonBean = api.RemoteUpdateData(serial);
                                    break;
                                }
                            case "device.time.sync":
                                {
                                    jsonBean = api.RemoteSyncTime(serial);
                                    break;
                                }
                            case "device.reset":
                                {
                                    jsonBean = api.RemoteReset(serial);
                                    break;
                                }
                            case "device.records.upload":
                                {
                                    jsonBean = api.RemoteUploadRecord(serial);
                                    break;
                                }
                            case "face.register":
                                {
                                    if (requestParams.ContainsKey("keyid")
                                        && requestParams.ContainsKey("type"))
                                    {
                                        long keyid;
                                        if (Util.TryHexToLong(requestParams["keyid"], out keyid))
                                        {
                                            // Only the exact, case-sensitive value device
                                            // registers the face on the device itself; any other
                                            // type value goes to RemoteRegisterFaceFromFile.
                                            if (requestParams["type"] == "device")
                                            {
                                                jsonBean = api.RemoteRegisterFace(serial, keyid);
                                            }
                                            else
                                            {
                                                jsonBean = api.RemoteRegisterFaceFromFile(serial, keyid);
                                            }
                                        }
                                        else
                                            jsonBean.code = 3;
                                    }
                                    break;
                                }
                            default:
                                {
                                    // An unknown method name gives code 3.
                                    jsonBean.code = 3;
                                    break;
                                }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from the API becomes code 13. The exception's message is
                        // kept as the reply message, and its stack trace goes to the log.
                        jsonBean.code = 13;
                        jsonBean.message = e.Message;
                        AddLog(string.Format("    err:{0}", e.StackTrace));
                    }
                }
            }
            // For every code except 13 the message is looked up by code, replacing any message the
            // API result carried.
            if (jsonBean.code != 13)
                jsonBean.message = ErrorMessage.Get(jsonBean.code);

            try
            {
                // The CORS headers go out on every reply, including 401 replies.
                response.AppendHeader("Access-Control-Allow-Methods", "OPTIONS,POST,GET");
                response.AppendHeader("Access-Control-Allow-Headers", "x-requested-with,content-type");
                response.AppendHeader("Access-Control-Allow-Origin", "*");
                // The length is the UTF-8 byte count, not the character count: a reply containing
                // é is one byte longer than its character count.
                byte[] buffer = Encoding.UTF8.GetBytes(jsonBean.ToString());
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
            catch (Exception e)
            {
                // If writing fails, the connection is aborted instead of closed, and only the
                // exception message is logged.
                response.Abort();
                AddLog(string.Format("    err:{0}", e.Message));
            }

            // The reply is logged after it has been sent or aborted.
            AddLog(string.Format("res:{0}", jsonBean));
        }

        /// <summary>
        /// Parses a form-encoded body into URL-decoded names and values. It does not throw: any
        /// exception ends parsing and returns the pairs collected so far, which is empty when
        /// nothing was parsed.
        /// </summary>
        public Dictionary<string, string> GetPostValues(HttpListenerRequest request)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            try
            {
                // Bodies of any other content type are not read and yield an empty dictionary; a
                // missing content type also ends in the catch with an empty dictionary.
                if (request.ContentType.StartsWith("application/x-www-form-urlencoded"))
                {
                    using (StreamReader sr = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        string str = sr.ReadToEnd();
                        // Only the logged copy has its password values masked, e.g.
                        // name=a&password=xyz becomes name=a&password=***; the parsed pairs keep
                        // the real value.
                        string logStr = Regex.Replace(str, "(^|&)(password=)[^&]*", "$1$2***");
                        AddLog(string.Format("    {0}", logStr));
                        string[] strs = str.Split('&');
                        for (int i = 0; i < strs.Length; ++i)
                        {
                            // A piece that does not split into exactly two parts maps its name to
                            // an empty string: flag gives flag with an empty value, and a=b=c
                            // gives a with an empty value.
                            string[] kv = strs[i].Split('=');
                            if (kv.Length == 2)
                            {
                                // A name that appears twice after decoding makes Add throw, so
                                // parsing stops and the earlier pairs are returned.
                                pairs.Add(WebUtility.UrlDecode(kv[0]), WebUtility.UrlDecode(kv[1]));
                            }
                            else
                                pairs.Add(WebUtility.UrlDecode(kv[0]), "");
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return pairs;
        }

        /// <summary>
        /// Closes the listener; unlike Stop, it leaves bListen as it was.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
        }
    }
}
