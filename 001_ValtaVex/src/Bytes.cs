/*
 * Base for fixed-layout wire structures: subclasses serialize with ToBytes, fill themselves from a
 * buffer with Parse(data, offset) and report their length with Size, while Parse(data) reads from
 * offset 0. Static helpers convert strings to and from zero-padded UTF-8 fields and pack 32-bit
 * integers, low byte first by default.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace ValtaVex
{
    public abstract class Bytes
    {
		public abstract byte[] ToBytes();
		public abstract bool Parse(byte[] data, int offset);
		public bool Parse(byte[] data)
		{
			return Parse(data, 0);
		}
		public abstract int Size();

		/// <summary>
		/// Decodes up to the first zero byte; an array with no zero is decoded whole.
		/// </summary>
		public static string ToString(byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i++)
			{
				if (bytes[i] == 0)
				{
					return Encoding.UTF8.GetString(bytes, 0, i);
				}
			}
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Zero-fills the whole buffer, then copies as much of the UTF-8 text as fits; returns
		/// false only for a null buffer.
		/// </summary>
		public static bool ToBytes(string str, byte[] bytes)
		{
			if (bytes != null)
			{
				byte[] tempBytes = Encoding.UTF8.GetBytes(str);
				Array.Clear(bytes, 0, bytes.Length);
				Array.Copy(tempBytes, bytes, Math.Min(tempBytes.Length, bytes.Length));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes only four bytes, so bits above 31 are dropped: 0x12345678 becomes 78 56 34 12, or
		/// 12 34 56 78 when lowByteFirst is false.
		/// </summary>
		public static void LongToBytes(long value, byte[] bytes, int offset, bool lowByteFirst = true)
		{
			if (lowByteFirst)
			{
				bytes[offset] = (byte)(value & 0xFF);
				bytes[offset + 1] = (byte)((value >> 8) & 0xFF);
				bytes[offset + 2] = (byte)((value >> 16) & 0xFF);
				bytes[offset + 3] = (byte)((value >> 24) & 0xFF);
			}
			else
			{
				bytes[offset + 3] = (byte)(value & 0xFF);
				bytes[offset + 2] = (byte)((value >> 8) & 0xFF);
				bytes[offset + 1] = (byte)((value >> 16) & 0xFF);
				bytes[offset + 0] = (byte)((value >> 24) & 0xFF);
			}
		}

		/// <summary>
		/// The masks keep the result in 0 to 4294967295, so it is never negative.
		/// </summary>
		public static long BytesToLong(byte[] bytes, int offset, bool lowByteFirst = true)
		{
			if (lowByteFirst)
			{
				return (bytes[offset]) +
					   ((bytes[offset + 1] & 0xFFL) << 8) +
					   ((bytes[offset + 2] & 0xFFL) << 16) +
					   ((bytes[offset + 3] & 0xFFL) << 24);
			}
			else
			{
				return (bytes[offset + 3]) +
					   ((bytes[offset + 2] & 0xFFL) << 8) +
					   ((bytes[offset + 1] & 0xFFL) << 16) +
					   ((bytes[offset + 0] & 0xFFL) << 24);
			}
		}

		public static void IntToBytes(int value, byte[] bytes, int offset)
		{
			bytes[offset] = (byte)(value & 0xFF);
			bytes[offset + 1] = (byte)((value >> 8) & 0xFF);
			bytes[offset + 2] = (byte)((value >> 16) & 0xFF);
			bytes[offset + 3] = (byte)((value >> 24) & 0xFF);
		}

		/// <summary>
		/// A top byte of 0x80 or more gives a negative result: FF FF FF FF reads as -1.
		/// </summary>
		public static int BytesToInt(byte[] bytes, int offset)
		{
			return (bytes[offset]) +
				   (bytes[offset + 1] << 8) +
				   (bytes[offset + 2] << 16) +
				   (bytes[offset + 3] << 24);
		}
    }
}
