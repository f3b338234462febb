// Stand-in for the maker's BraroNia.Net and BraroNia.Net.NetData packages (not available here): error codes, rpc ids and a binary buffer.
using System;
using System.IO;
using System.Text;

namespace BraroNia.Net
{
    /// <summary>
    /// 服务器返回码；没有值为 0，失败后的 default 不会被当成成功
    /// </summary>
    public enum Err
    {
        ErrSucc = 1,
        Succ = ErrSucc,
        InvalidParam,
        NotFound,
        NRIC_invalid,
        NRIC_not_match,
        Too_Fast_To_Request,
        ThirdPartyException,
        ChangeRealNameInfoReachLimit,
        RealNameIdCodePendding,
        PersonalIdCountryNotSupport,
    }
}

namespace BraroNia.Net.NetData
{
    public enum RpcEnum
    {
        RpcRequestBindingPersonalIdV1 = 1,
        RpcQueryPersonalIdV1,
        RpcBindPlayerThreeElementV1,
        RpcUpdatePlayerTimesV1,
        RpcQueryPlayerTimesV1,
        RpcHeartBeatReqId,
    }

    public interface INetPack
    {
        void WriteString(string value);
        void WriteBool(bool value);
        void WriteInt32(int value);
        void WriteFloat(float value);
        string ReadString();
        bool ReadBool();
        byte ReadUInt8();
        int ReadInt32();
        uint ReadUInt32();
        long ReadInt64();
        float ReadFloat();
    }

    /// <summary>
    /// 小端二进制缓冲；字符串为 Int32 字节长度加 UTF-8
    /// </summary>
    public class NetPack : INetPack
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        private readonly BinaryReader _reader;

        public NetPack(byte[] data = null)
        {
            _stream = data == null ? new MemoryStream() : new MemoryStream(data);
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
            _reader = new BinaryReader(_stream, Encoding.UTF8);
        }

        public bool HasMore => _stream.Position < _stream.Length;

        public byte[] ToArray() => _stream.ToArray();

        public void WriteString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        public void WriteBool(bool value) => _writer.Write(value);
        public void WriteUInt8(byte value) => _writer.Write(value);
        public void WriteInt32(int value) => _writer.Write(value);
        public void WriteUInt32(uint value) => _writer.Write(value);
        public void WriteInt64(long value) => _writer.Write(value);
        public void WriteFloat(float value) => _writer.Write(value);

        public string ReadString() => Encoding.UTF8.GetString(_reader.ReadBytes(_reader.ReadInt32()));
        public bool ReadBool() => _reader.ReadBoolean();
        public byte ReadUInt8() => _reader.ReadByte();
        public int ReadInt32() => _reader.ReadInt32();
        public uint ReadUInt32() => _reader.ReadUInt32();
        public long ReadInt64() => _reader.ReadInt64();
        public float ReadFloat() => _reader.ReadSingle();

        /// <summary>
        /// 一条消息：4 字节小端长度加内容；对端关闭时返回 null
        /// </summary>
        public static byte[] ReadMessage(Stream stream)
        {
            var head = ReadExactly(stream, 4);
            return head == null ? null : ReadExactly(stream, BitConverter.ToInt32(head, 0)) ?? throw new EndOfStreamException();
        }

        public static void WriteMessage(Stream stream, byte[] payload)
        {
            stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }

                read += n;
            }

            return buffer;
        }
    }
}
