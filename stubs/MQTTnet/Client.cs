// Stand-in for MQTTnet 2.8, written for this project: the MQTT 3.1 / 3.1.1 client
// (MQTTnet.Client) with the members ValtaVex calls.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Serializer;

namespace MQTTnet.Client
{
    public class MqttClientOptions
    {
        internal string ClientId = Guid.NewGuid().ToString("N");
        internal string Server;
        internal int Port = 1883;
        internal string Username;
        internal string Password;
        internal bool CleanSession = true;
        internal MqttProtocolVersion ProtocolVersion = MqttProtocolVersion.V311;
        internal TimeSpan KeepAlivePeriod = TimeSpan.FromSeconds(15);
    }

    public class MqttClientOptionsBuilder
    {
        readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithCleanSession(bool cleanSession)
        {
            options.CleanSession = cleanSession;
            return this;
        }

        public MqttClientOptionsBuilder WithProtocolVersion(MqttProtocolVersion protocolVersion)
        {
            options.ProtocolVersion = protocolVersion;
            return this;
        }

        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan keepAlivePeriod)
        {
            options.KeepAlivePeriod = keepAlivePeriod;
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            options.ClientId = clientId;
            return this;
        }

        public MqttClientOptionsBuilder WithTcpServer(string server, int port)
        {
            options.Server = server;
            options.Port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            options.Username = username;
            options.Password = password;
            return this;
        }

        public MqttClientOptions Build()
        {
            return options;
        }
    }

    public class MqttClient
    {
        // The client subscribes to nothing, so no message ever arrives to be raised.
        public event EventHandler<MqttApplicationMessageReceivedEventArgs> ApplicationMessageReceived { add { } remove { } }
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        readonly object sync = new object();
        MqttChannel channel;
        int lastPacketId;

        public bool IsConnected
        {
            get { return channel != null; }
        }

        /// Connects and waits (up to 10 s) for the CONNACK; a refused connection faults the task.
        public Task ConnectAsync(MqttClientOptions options)
        {
            return MqttTask.Run(() =>
            {
                if (channel != null) throw new InvalidOperationException("The MQTT client is already connected.");
                var tcp = new TcpClient();
                tcp.Connect(options.Server, options.Port);
                var c = new MqttChannel(tcp);
                // keep-alive goes on the wire in whole seconds; a period under a second (600 ms) asks for 1 s
                int keepAlive = (int)Math.Ceiling(options.KeepAlivePeriod.TotalSeconds);
                int flags = (options.CleanSession ? 0x02 : 0) | (options.Username != null ? 0x80 : 0) | (options.Password != null ? 0x40 : 0);
                bool v310 = options.ProtocolVersion == MqttProtocolVersion.V310;
                try
                {
                    c.ReceiveTimeout = 10000;
                    c.Send(MqttPackets.Build(0x10,
                        MqttPackets.String(v310 ? "MQIsdp" : "MQTT"),
                        new byte[] { (byte)options.ProtocolVersion, (byte)flags, (byte)(keepAlive >> 8), (byte)keepAlive },
                        MqttPackets.String(options.ClientId),
                        options.Username != null ? MqttPackets.String(options.Username) : new byte[0],
                        options.Password != null ? MqttPackets.String(options.Password) : new byte[0]));
                    byte header;
                    byte[] body = c.Read(out header);
                    if (body == null || header != 0x20 || body.Length != 2) throw new IOException("The MQTT server did not answer with CONNACK.");
                    // A refused CONNACK surfaces here as an IOException naming the return code,
                    // where MQTTnet raises its own MqttConnectingFailedException carrying the
                    // code.
                    if (body[1] != 0) throw new IOException("Connecting with the MQTT server failed (" + (MqttConnectReturnCode)body[1] + ").");
                    c.ReceiveTimeout = 0;
                }
                catch (Exception)
                {
                    c.Close();
                    throw;
                }
                lock (sync)
                {
                    channel = c;
                }
                // ping at half the keep-alive, so the server hears from us well within its limit; a thread of
                // its own, so a busy thread pool cannot hold the pings back
                if (keepAlive > 0) new Thread(() => PingLoop(c, keepAlive * 500)) { IsBackground = true }.Start();
                new Thread(() => ReadLoop(c)) { IsBackground = true }.Start();
                if (Connected != null) Connected(this, EventArgs.Empty);
            });
        }

        public Task PublishAsync(params MqttApplicationMessage[] applicationMessages)
        {
            return MqttTask.Run(() =>
            {
                var c = channel;
                if (c == null) throw new InvalidOperationException("The MQTT client is not connected.");
                foreach (var message in applicationMessages)
                {
                    int qos = (int)message.QualityOfServiceLevel;
                    int packetId = qos > 0 ? (int)((uint)Interlocked.Increment(ref lastPacketId) % 65535) + 1 : 0;
                    // Each message is only written to the socket, and the task completes without
                    // waiting for a PUBACK or PUBREC for QoS 1 or 2, whereas MQTTnet's
                    // PublishAsync completes only after the broker acknowledges.
                    c.Send(MqttPackets.Publish(message, qos, packetId, message.Retain));
                }
            });
        }

        public Task DisconnectAsync()
        {
            return MqttTask.Run(() =>
            {
                var c = channel;
                if (c == null) return;
                try
                {
                    c.Send(MqttPackets.Build(0xE0));
                }
                catch (Exception)
                {
                }
                Lost(c);
            });
        }

        void PingLoop(MqttChannel c, int interval)
        {
            while (channel == c)
            {
                Thread.Sleep(interval);
                if (channel != c) return;
                try
                {
                    c.Send(MqttPackets.Build(0xC0));
                }
                catch (Exception)
                {
                    Lost(c);
                }
            }
        }

        /// Reads until the connection ends. The server only answers (PUBACK, PINGRESP): the
        /// client subscribes to nothing, so no PUBLISH comes to it.
        void ReadLoop(MqttChannel c)
        {
            try
            {
                byte header;
                while (c.Read(out header) != null)
                {
                }
            }
            catch (Exception)
            {
            }
            Lost(c);
        }

        void Lost(MqttChannel c)
        {
            lock (sync)
            {
                if (channel != c) return;
                channel = null;
            }
            c.Close();
            if (Disconnected != null) Disconnected(this, EventArgs.Empty);
        }
    }
}
