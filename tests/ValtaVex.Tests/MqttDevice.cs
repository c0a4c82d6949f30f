/*
 * Speaks raw MQTT 3.1.1 to the broker: Subscribe connects and subscribes while checking both
 * acknowledgements, then ReadPublishTopic decodes messages from the returned stream, all through
 * Read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ValtaVex.Tests
{
    static class MqttDevice
    {
        // A device as the broker sees it: raw MQTT 3.1.1 CONNECT + SUBSCRIBE on a socket.
        internal static NetworkStream Subscribe(int port, string clientId, string filter)
        {
            var tcp = new TcpClient("127.0.0.1", port);
            var stream = tcp.GetStream();
            stream.ReadTimeout = 5000;
            byte[] id = Encoding.UTF8.GetBytes(clientId), f = Encoding.UTF8.GetBytes(filter);
            var connect = new MemoryStream();
            // Remaining length is a single byte: 10 header bytes, 2 for the id length, then the
            // id, so 16 for a 4-byte id; flags 2 mean clean session.
            connect.Write(new byte[] { 0x10, (byte)(12 + id.Length), 0, 4, (byte)'M', (byte)'Q', (byte)'T', (byte)'T', 4, 2, 0, 0, 0, (byte)id.Length }, 0, 14);
            connect.Write(id, 0, id.Length);
            // Packet id 1, requesting QoS 0, matching the SUBACK checked below.
            connect.Write(new byte[] { 0x82, (byte)(5 + f.Length), 0, 1, 0, (byte)f.Length }, 0, 6);
            connect.Write(f, 0, f.Length);
            connect.WriteByte(0);
            stream.Write(connect.ToArray(), 0, (int)connect.Length);
            Assert.Equal(new byte[] { 0x20, 2, 0, 0 }, Read(stream, 4));
            Assert.Equal(new byte[] { 0x90, 3, 0, 1, 0 }, Read(stream, 5));
            return stream;
        }

        static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            // Loops because one Read may return fewer bytes than asked; 0 means the socket closed.
            for (int n = 0, r; n < count; n += r)
                if ((r = stream.Read(data, n, count - n)) <= 0) throw new EndOfStreamException();
            return data;
        }

        internal static string ReadPublishTopic(Stream stream, out string payload)
        {
            Assert.Equal(0x30, Read(stream, 1)[0]);
            int length = 0, shift = 0, b;
            // Remaining length takes 7 bits per byte and the high bit means more follow, so 0xC1
            // 0x02 gives 65 + 2×128 = 321.
            do { b = Read(stream, 1)[0]; length |= (b & 0x7F) << shift; shift += 7; } while ((b & 0x80) != 0);
            byte[] body = Read(stream, length);
            int topicLength = body[0] << 8 | body[1];
            // A QoS 0 PUBLISH has no packet id, so the payload starts right after the topic.
            payload = Encoding.UTF8.GetString(body, 2 + topicLength, body.Length - 2 - topicLength);
            return Encoding.UTF8.GetString(body, 2, topicLength);
        }
    }
}
