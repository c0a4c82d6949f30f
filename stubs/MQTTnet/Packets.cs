// Stand-in for MQTTnet 2.8, written for this project: the MQTT 3.1 / 3.1.1 wire format shared by
// the broker (Broker.cs) and the client (Client.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MQTTnet.Protocol;

namespace MQTTnet
{
    /// One TCP connection carrying MQTT packets. Send writes a whole packet under a lock, so packets
    /// from many threads never interleave on the socket.
    internal class MqttChannel
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        readonly object writeLock = new object();

        internal MqttChannel(TcpClient tcp)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
        }

        /// Milliseconds a read may wait; 0 waits forever.
        internal int ReceiveTimeout
        {
            set { tcp.ReceiveTimeout = value; }
        }

        internal void Send(byte[] packet)
        {
            lock (writeLock)
            {
                stream.Write(packet, 0, packet.Length);
            }
        }

        /// Returns the packet body, or null when the peer closed the connection between packets.
        internal byte[] Read(out byte header)
        {
            header = 0;
            int b = stream.ReadByte();
            if (b < 0) return null;
            header = (byte)b;
            int length = 0, shift = 0;
            do
            {
                b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                length |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0 && shift < 28);
            byte[] body = new byte[length];
            for (int n = 0, r; n < length; n += r)
            {
                r = stream.Read(body, n, length - n);
                if (r <= 0) throw new EndOfStreamException();
            }
            return body;
        }

        internal void Close()
        {
            try { tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            tcp.Close();
        }
    }

    internal static class MqttPackets
    {
        internal static byte[] Build(int header, params byte[][] parts)
        {
            var packet = new List<byte>();
            packet.Add((byte)header);
            int length = 0;
            foreach (var part in parts) length += part.Length;
            do
            {
                byte b = (byte)(length & 0x7F);
                length >>= 7;
                packet.Add(length > 0 ? (byte)(b | 0x80) : b);
            } while (length > 0);
            foreach (var part in parts) packet.AddRange(part);
            return packet.ToArray();
        }

        internal static byte[] Id(int packetId)
        {
            return new byte[] { (byte)(packetId >> 8), (byte)packetId };
        }

        internal static byte[] String(string value)
        {
            byte[] text = Encoding.UTF8.GetBytes(value);
            var result = new byte[text.Length + 2];
            result[0] = (byte)(text.Length >> 8);
            result[1] = (byte)text.Length;
            Array.Copy(text, 0, result, 2, text.Length);
            return result;
        }

        internal static string ReadString(byte[] body, ref int pos)
        {
            int length = body[pos] << 8 | body[pos + 1];
            string value = Encoding.UTF8.GetString(body, pos + 2, length);
            pos += length + 2;
            return value;
        }

        internal static byte[] Publish(MqttApplicationMessage message, int qos, int packetId, bool retain)
        {
            return Build(0x30 | qos << 1 | (retain ? 1 : 0),
                String(message.Topic),
                qos > 0 ? Id(packetId) : new byte[0],
                message.Payload ?? new byte[0]);
        }

        internal static MqttApplicationMessage ParsePublish(byte header, byte[] body, out int packetId)
        {
            int pos = 0;
            var message = new MqttApplicationMessage
            {
                Topic = ReadString(body, ref pos),
                QualityOfServiceLevel = (MqttQualityOfServiceLevel)(header >> 1 & 3),
                Retain = (header & 1) != 0
            };
            packetId = 0;
            if (message.QualityOfServiceLevel != MqttQualityOfServiceLevel.AtMostOnce)
            {
                packetId = body[pos] << 8 | body[pos + 1];
                pos += 2;
            }
            message.Payload = new byte[body.Length - pos];
            Array.Copy(body, pos, message.Payload, 0, message.Payload.Length);
            return message;
        }

        /// MQTT topic filter match: '+' is one level, '#' (last) is this level and all below.
        internal static bool TopicMatches(string filter, string topic)
        {
            string[] f = filter.Split('/'), t = topic.Split('/');
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] == "#") return true;
                if (i >= t.Length || (f[i] != "+" && f[i] != t[i])) return false;
            }
            return f.Length == t.Length;
        }
    }

    internal static class MqttTask
    {
        /// Runs the work now, on the caller's thread (so messages published one after another keep
        /// their order), and hands back its end as a task, faulted on error as an async call would.
        internal static Task Run(Action action)
        {
            var done = new TaskCompletionSource<object>();
            try
            {
                action();
                done.SetResult(null);
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
            return done.Task;
        }
    }
}
