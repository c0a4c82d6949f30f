// Stand-in for MQTTnet 2.8, written for this project: the embedded MQTT 3.1 / 3.1.1 broker
// (MQTTnet.Server) with the members ValtaVex calls. QoS 0 and 1 are delivered; retained messages,
// wills and persistent sessions are not kept.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Serializer;

namespace MQTTnet.Server
{
    public class MqttConnectionValidatorContext
    {
        public MqttConnectionValidatorContext(string clientId, string username, string password)
        {
            ClientId = clientId;
            Username = username;
            Password = password;
        }

        public string ClientId { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public MqttConnectReturnCode ReturnCode { get; set; }
    }

    public class MqttServerOptions
    {
        internal int Port = 1883;
        internal int Backlog = 10;
        internal Action<MqttConnectionValidatorContext> ConnectionValidator;
    }

    public class MqttServerOptionsBuilder
    {
        readonly MqttServerOptions options = new MqttServerOptions();

        public MqttServerOptionsBuilder WithConnectionBacklog(int backlog)
        {
            options.Backlog = backlog;
            return this;
        }

        public MqttServerOptionsBuilder WithDefaultEndpointPort(int port)
        {
            options.Port = port;
            return this;
        }

        public MqttServerOptionsBuilder WithConnectionValidator(Action<MqttConnectionValidatorContext> validator)
        {
            options.ConnectionValidator = validator;
            return this;
        }

        public MqttServerOptions Build()
        {
            return options;
        }
    }

    public class ConnectedMqttClient
    {
        public ConnectedMqttClient(string clientId, MqttProtocolVersion protocolVersion)
        {
            ClientId = clientId;
            ProtocolVersion = protocolVersion;
        }

        public string ClientId { get; private set; }
        public MqttProtocolVersion ProtocolVersion { get; private set; }
    }

    public class MqttClientConnectedEventArgs : EventArgs
    {
        public MqttClientConnectedEventArgs(ConnectedMqttClient client)
        {
            Client = client;
        }

        public ConnectedMqttClient Client { get; private set; }
    }

    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectedEventArgs(ConnectedMqttClient client)
        {
            Client = client;
        }

        public ConnectedMqttClient Client { get; private set; }
    }

    public class MqttServerStartedEventArgs : EventArgs
    {
    }

    public class MqttServer
    {
        public event EventHandler<MqttApplicationMessageReceivedEventArgs> ApplicationMessageReceived;
        public event EventHandler<MqttClientConnectedEventArgs> ClientConnected;
        public event EventHandler<MqttClientDisconnectedEventArgs> ClientDisconnected;
        public event EventHandler<MqttServerStartedEventArgs> Started;

        TcpListener listener;
        MqttServerOptions options;
        readonly List<Session> sessions = new List<Session>();

        /// Listens on every address at the options' port, then raises Started.
        public Task StartAsync(MqttServerOptions options)
        {
            return MqttTask.Run(() =>
            {
                if (listener != null) throw new InvalidOperationException("The MQTT server is already started.");
                var l = new TcpListener(IPAddress.Any, options.Port);
                l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.Start(options.Backlog);
                this.options = options;
                listener = l;
                new Thread(() => AcceptLoop(l)) { IsBackground = true }.Start();
                Raise(Started, new MqttServerStartedEventArgs());
            });
        }

        /// Stops listening (the port is free again) and closes every client.
        public Task StopAsync()
        {
            return MqttTask.Run(() =>
            {
                var l = listener;
                listener = null;
                if (l != null) l.Stop();
                Session[] all;
                lock (sessions) all = sessions.ToArray();
                foreach (var session in all) session.Close();
            });
        }

        void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var session = new Session(this, new MqttChannel(tcp));
                lock (sessions) sessions.Add(session);
                if (listener != l)
                {
                    session.Close();
                    return;
                }
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        void Raise<T>(EventHandler<T> handler, T e)
        {
            if (handler == null) return;
            try
            {
                handler(this, e);
            }
            catch (Exception)
            {
            }
        }

        MqttConnectReturnCode Validate(MqttConnectionValidatorContext context)
        {
            var validator = options.ConnectionValidator;
            if (validator == null) return MqttConnectReturnCode.ConnectionAccepted;
            try
            {
                validator(context);
                return context.ReturnCode;
            }
            catch (Exception)
            {
                return MqttConnectReturnCode.ConnectionRefusedServerUnavailable;
            }
        }

        /// An accepted client takes over the session of an older connection with its client id.
        void OnConnected(Session session, ConnectedMqttClient client)
        {
            Session old;
            lock (sessions)
            {
                old = sessions.Find(s => s.Client != null && s.Client.ClientId == client.ClientId);
                session.Client = client;
            }
            if (old != null) old.Close();
            Raise(ClientConnected, new MqttClientConnectedEventArgs(client));
        }

        void OnClosed(Session session)
        {
            lock (sessions) sessions.Remove(session);
            if (session.Client != null) Raise(ClientDisconnected, new MqttClientDisconnectedEventArgs(session.Client));
        }

        void OnPublish(Session from, MqttApplicationMessage message)
        {
            Raise(ApplicationMessageReceived, new MqttApplicationMessageReceivedEventArgs(from.Client.ClientId, message));
            Session[] all;
            lock (sessions) all = sessions.ToArray();
            foreach (var session in all) session.Deliver(message);
        }

        class Session
        {
            readonly MqttServer server;
            readonly MqttChannel channel;
            readonly Dictionary<string, int> subscriptions = new Dictionary<string, int>();
            int closed;
            int lastPacketId;
            internal ConnectedMqttClient Client;

            internal Session(MqttServer server, MqttChannel channel)
            {
                this.server = server;
                this.channel = channel;
            }

            internal void Run()
            {
                try
                {
                    byte header;
                    byte[] body = channel.Read(out header);
                    if (body == null || header != 0x10 || !Connect(body)) return;
                    while ((body = channel.Read(out header)) != null)
                    {
                        switch (header >> 4)
                        {
                            case 3: // PUBLISH
                                int packetId;
                                var message = MqttPackets.ParsePublish(header, body, out packetId);
                                if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.AtLeastOnce)
                                    channel.Send(MqttPackets.Build(0x40, MqttPackets.Id(packetId)));
                                else if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.ExactlyOnce)
                                    channel.Send(MqttPackets.Build(0x50, MqttPackets.Id(packetId)));
                                server.OnPublish(this, message);
                                break;
                            case 4: // PUBACK of a QoS 1 delivery
                                break;
                            case 6: // PUBREL -> PUBCOMP
                                channel.Send(MqttPackets.Build(0x70, new byte[] { body[0], body[1] }));
                                break;
                            case 8: // SUBSCRIBE -> SUBACK
                                var granted = new List<byte>();
                                for (int pos = 2; pos < body.Length; )
                                {
                                    string filter = MqttPackets.ReadString(body, ref pos);
                                    // Granted QoS is capped at 1 here, so a QoS 2 request is
                                    // answered with 1 in the SUBACK and matching messages go out
                                    // at QoS 1 at most, whereas MQTTnet's broker grants and
                                    // delivers QoS 2.
                                    int qos = Math.Min(body[pos++] & 3, 1);
                                    lock (subscriptions) subscriptions[filter] = qos;
                                    granted.Add((byte)qos);
                                }
                                channel.Send(MqttPackets.Build(0x90, new byte[] { body[0], body[1] }, granted.ToArray()));
                                break;
                            case 10: // UNSUBSCRIBE -> UNSUBACK
                                for (int pos = 2; pos < body.Length; )
                                {
                                    string filter = MqttPackets.ReadString(body, ref pos);
                                    lock (subscriptions) subscriptions.Remove(filter);
                                }
                                channel.Send(MqttPackets.Build(0xB0, new byte[] { body[0], body[1] }));
                                break;
                            case 12: // PINGREQ -> PINGRESP
                                channel.Send(MqttPackets.Build(0xD0));
                                break;
                            default: // DISCONNECT, or a packet a client may not send
                                return;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    Close();
                }
            }

            bool Connect(byte[] body)
            {
                int pos = 0;
                string protocol = MqttPackets.ReadString(body, ref pos);
                int level = body[pos];
                int flags = body[pos + 1];
                int keepAlive = body[pos + 2] << 8 | body[pos + 3];
                pos += 4;
                string clientId = MqttPackets.ReadString(body, ref pos);
                if ((flags & 0x04) != 0)
                {
                    MqttPackets.ReadString(body, ref pos); // will topic
                    MqttPackets.ReadString(body, ref pos); // will message
                }
                string username = (flags & 0x80) != 0 ? MqttPackets.ReadString(body, ref pos) : null;
                string password = (flags & 0x40) != 0 ? MqttPackets.ReadString(body, ref pos) : null;

                // MQTT 3.1.1 lets a clean-session client leave its id empty; the server then makes one up
                if (clientId.Length == 0 && level == 4 && (flags & 0x02) != 0) clientId = Guid.NewGuid().ToString("N");
                MqttConnectReturnCode code;
                if (!(protocol == "MQIsdp" && level == 3) && !(protocol == "MQTT" && level == 4))
                    code = MqttConnectReturnCode.ConnectionRefusedUnacceptableProtocolVersion;
                else if (clientId.Length == 0)
                    code = MqttConnectReturnCode.ConnectionRefusedIdentifierRejected;
                else
                    code = server.Validate(new MqttConnectionValidatorContext(clientId, username, password));
                channel.Send(MqttPackets.Build(0x20, new byte[] { 0, (byte)code }));
                if (code != MqttConnectReturnCode.ConnectionAccepted) return false;

                // a client silent for one and a half keep-alive periods is gone (MQTT 3.1.1, 3.1.2.10)
                if (keepAlive > 0) channel.ReceiveTimeout = keepAlive * 1500;
                server.OnConnected(this, new ConnectedMqttClient(clientId, (MqttProtocolVersion)level));
                return true;
            }

            internal void Deliver(MqttApplicationMessage message)
            {
                int qos = -1;
                lock (subscriptions)
                {
                    foreach (var subscription in subscriptions)
                    {
                        if (MqttPackets.TopicMatches(subscription.Key, message.Topic)) qos = Math.Max(qos, subscription.Value);
                    }
                }
                if (qos < 0) return;
                qos = Math.Min(qos, (int)message.QualityOfServiceLevel);
                int packetId = qos > 0 ? (int)((uint)Interlocked.Increment(ref lastPacketId) % 65535) + 1 : 0;
                try
                {
                    channel.Send(MqttPackets.Publish(message, qos, packetId, false));
                }
                catch (Exception)
                {
                    Close();
                }
            }

            internal void Close()
            {
                if (Interlocked.Exchange(ref closed, 1) != 0) return;
                channel.Close();
                server.OnClosed(this);
            }
        }
    }
}
