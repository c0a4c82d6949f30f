/*
 * Builds and reads the binary member files: every file starts with a 16-byte header written by
 * Header, and each class below is a Bytes record that reads itself with Parse, reports its length
 * with Size and writes itself with ToBytes. The header classes differ only in what their first
 * value holds and in their field widths. tempItem and photoItem are the records that follow a
 * template or photo header. A tempItem must have its data array sized to the header's tempsize
 * before Parse, because the record does not store its own length, while photoItem carries a 4-byte
 * length of its own.
 */
using System;

namespace ValtaVex
{
    /// <summary>
    /// 成员下载文件：MessageThread 在 ftp_root/device/&lt;serial&gt;/down 下写 .del/.key/.tem/.pho 文件，
    /// 设备按 members_down_info (t=64) 给出的文件名下载。
    /// 每个文件以16字节文件头开始(4个4字节数值，低字节在前)，其后：
    /// .del 为 UserMemberDelete 记录，.key 为 UserMemberAdd 记录，均为其base64文本；
    /// .tem 为 tempItem(文件名，再接 tempsize 字节的 .bin 模板)；
    /// .pho 为 photoItem(文件名、4字节长度，再接 .jpg 数据)。
    /// </summary>
    public class MembersDownDb
    {
        /// <summary>文件名字段长度，不足以\0填充</summary>
        public const int NAME_SIZE = 32;
        /// <summary>
        /// Four 4-byte values; every header class returns this from Size, so their Parse methods
        /// refuse fewer remaining bytes.
        /// </summary>
        public const int HEADER_SIZE = 16;

        /// <summary>
        /// Shared writer for all three header types; int fields widen to long on the call, and the
        /// values are written in order at offsets 0, 4, 8 and 12.
        /// </summary>
        private static byte[] Header(long v0, long addIndex, long delIndex, long count)
        {
            byte[] data = new byte[HEADER_SIZE];
            Bytes.LongToBytes(v0, data, 0, true);
            Bytes.LongToBytes(addIndex, data, 4, true);
            Bytes.LongToBytes(delIndex, data, 8, true);
            Bytes.LongToBytes(count, data, 12, true);
            return data;
        }

        /// <summary>删除文件头：fileno, addIndex, delIndex, count</summary>
        public class delDb : Bytes
        {
            public int fileno;
            public long addIndex;
            public long delIndex;
            public int count;

            public override bool Parse(byte[] data, int offset)
            {
                // Returns false with every field untouched when fewer than 16 bytes remain, e.g. a
                // 20-byte array at offset 8 leaves only 12.
                if (data.Length - offset < Size()) return false;
                fileno = BytesToInt(data, offset);
                addIndex = BytesToLong(data, offset + 4, true);
                delIndex = BytesToLong(data, offset + 8, true);
                count = BytesToInt(data, offset + 12);
                return true;
            }

            public override int Size()
            {
                return HEADER_SIZE;
            }

            public override byte[] ToBytes()
            {
                return Header(fileno, addIndex, delIndex, count);
            }
        }

        /// <summary>添加文件头，与删除文件头相同</summary>
        public class keyDb : delDb
        {
        }

        /// <summary>模板文件头：tempsize (每个模板的字节数), addIndex, delIndex, count</summary>
        public class tempDb : Bytes
        {
            public int tempsize;
            public long addIndex;
            public long delIndex;
            public int count;

            public override bool Parse(byte[] data, int offset)
            {
                if (data.Length - offset < Size()) return false;
                // Each tempItem after this header needs a data array of exactly this many bytes
                // before its Parse.
                tempsize = BytesToInt(data, offset);
                addIndex = BytesToLong(data, offset + 4, true);
                delIndex = BytesToLong(data, offset + 8, true);
                count = BytesToInt(data, offset + 12);
                return true;
            }

            public override int Size()
            {
                return HEADER_SIZE;
            }

            public override byte[] ToBytes()
            {
                return Header(tempsize, addIndex, delIndex, count);
            }
        }

        /// <summary>
        /// 模板：name (NAME_SIZE), data (tempsize)。每个模板都是 tempDb 文件头的 tempsize 字节，
        /// Parse 按本项 data 的长度读取(先用 SetFile 设置长度)。
        /// </summary>
        public class tempItem : Bytes
        {
            public readonly byte[] name = new byte[NAME_SIZE];
            public byte[] data = new byte[0];

            public void SetFile(string fileName, byte[] fileData)
            {
                ToBytes(fileName, name);
                // Stores the caller's array itself, not a copy, so later changes to fileData reach
                // ToBytes.
                data = fileData;
            }

            public override bool Parse(byte[] bytes, int offset)
            {
                // Size() counts the current data length, so this needs 32 + data.Length bytes,
                // e.g. 544 for 512-byte templates; with the default empty data only the name is
                // read.
                if (bytes.Length - offset < Size()) return false;
                Array.Copy(bytes, offset, name, 0, name.Length);
                Array.Copy(bytes, offset + name.Length, data, 0, data.Length);
                return true;
            }

            public override int Size()
            {
                return name.Length + data.Length;
            }

            public override byte[] ToBytes()
            {
                byte[] bytes = new byte[Size()];
                Array.Copy(name, bytes, name.Length);
                Array.Copy(data, 0, bytes, name.Length, data.Length);
                return bytes;
            }
        }

        /// <summary>照片文件头：filesize (整个文件的字节数), addIndex, delIndex, count</summary>
        public class photoDb : Bytes
        {
            /// <summary>
            /// All four fields are long here, yet each still takes only 4 bytes in the file.
            /// </summary>
            public long filesize;
            public long addIndex;
            public long delIndex;
            public long count;

            public override bool Parse(byte[] data, int offset)
            {
                if (data.Length - offset < Size()) return false;
                filesize = BytesToLong(data, offset, true);
                addIndex = BytesToLong(data, offset + 4, true);
                delIndex = BytesToLong(data, offset + 8, true);
                count = BytesToLong(data, offset + 12, true);
                return true;
            }

            public override int Size()
            {
                return HEADER_SIZE;
            }

            public override byte[] ToBytes()
            {
                return Header(filesize, addIndex, delIndex, count);
            }
        }

        /// <summary>照片：name (NAME_SIZE), size (4), data (size)</summary>
        public class photoItem : Bytes
        {
            public readonly byte[] name = new byte[NAME_SIZE];
            public byte[] data = new byte[0];

            public void SetFile(string fileName, byte[] fileData)
            {
                ToBytes(fileName, name);
                data = fileData;
            }

            public override bool Parse(byte[] bytes, int offset)
            {
                if (bytes.Length - offset < name.Length + 4) return false;
                long size = BytesToLong(bytes, offset + name.Length, true);
                // The stated length must fit in what remains, e.g. a size of 1000 needs 1036 bytes
                // from offset; on either failure name and data keep their old values.
                if (bytes.Length - offset - name.Length - 4 < size) return false;
                Array.Copy(bytes, offset, name, 0, name.Length);
                // A fresh array of the stated length replaces data, so unlike tempItem no SetFile
                // is needed before Parse.
                data = new byte[size];
                Array.Copy(bytes, offset + name.Length + 4, data, 0, data.Length);
                return true;
            }

            public override int Size()
            {
                return name.Length + 4 + data.Length;
            }

            public override byte[] ToBytes()
            {
                byte[] bytes = new byte[Size()];
                Array.Copy(name, bytes, name.Length);
                // The length prefix is taken from data.Length at write time, so it always matches
                // the bytes that follow.
                LongToBytes(data.Length, bytes, name.Length, true);
                Array.Copy(data, 0, bytes, name.Length + 4, data.Length);
                return bytes;
            }
        }
    }
}
