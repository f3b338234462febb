// Stand-in for the maker's real-name and login server: keeps its records in memory, per account id, and answers
// the six calls of RealNameApi in the framing of BaseApi (4-byte little-endian length, then the payload).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BraroNia.Net;
using BraroNia.Net.NetData;
using BraroNia.RealName.Sundry;
using BraroNia.Utils;

namespace BraroNia.RealName.Server
{
    public class RealNameStubServer : IDisposable
    {
        /// <summary>
        /// 绑定后可更改实名的次数
        /// </summary>
        public const byte ChangeAllowance = 1;

        private class Record
        {
            public long Birth;
            public byte ChangesLeft;
            public uint Hash;
            public string HashString;
            public DateTime PendingUntil;
        }

        private readonly TcpListener _listener;
        private readonly int _pendingSeconds;
        private readonly Dictionary<string, Record> _records = new Dictionary<string, Record>();
        private readonly Dictionary<string, (int date, int seconds, float purchase)> _playTimes = new Dictionary<string, (int, int, float)>();
        private readonly Dictionary<string, int> _heartBeats = new Dictionary<string, int>();

        private RealNameStubServer(int port, int pendingSeconds)
        {
            _pendingSeconds = pendingSeconds;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static RealNameStubServer Start(int port, int pendingSeconds = 0)
        {
            var server = new RealNameStubServer(port, pendingSeconds);
            server._listener.Start();
            Task.Run(server.AcceptLoop);
            return server;
        }

        public int HeartBeatCount(string account)
        {
            lock (_records)
            {
                return _heartBeats.TryGetValue(account, out var count) ? count : 0;
            }
        }

        public void Dispose() => _listener.Stop();

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    byte[] request;
                    while ((request = NetPack.ReadMessage(stream)) != null)
                    {
                        NetPack.WriteMessage(stream, Handle(request));
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"connection error: {e.Message}");
                }
            }
        }

        private byte[] Handle(byte[] data)
        {
            var request = new NetPack(data);
            var reply = new NetPack();
            var rpc = (RpcEnum)request.ReadInt32();
            var account = request.ReadString();
            Err err;
            lock (_records)
            {
                switch (rpc)
                {
                    case RpcEnum.RpcRequestBindingPersonalIdV1:
                        err = Bind(request, reply, account);
                        break;
                    case RpcEnum.RpcQueryPersonalIdV1:
                        err = Query(reply, account);
                        break;
                    case RpcEnum.RpcBindPlayerThreeElementV1:
                        err = Copy(reply, account, request.ReadString());
                        break;
                    case RpcEnum.RpcUpdatePlayerTimesV1:
                        var date = request.ReadInt32();
                        var seconds = request.ReadInt32();
                        request.ReadString();
                        _playTimes[account] = (date, seconds, request.HasMore ? request.ReadFloat() : 0f);
                        err = Reply(reply, Err.Succ);
                        break;
                    case RpcEnum.RpcQueryPlayerTimesV1:
                        if (_playTimes.TryGetValue(account, out var times))
                        {
                            err = Reply(reply, Err.Succ);
                            reply.WriteInt32(times.date);
                            reply.WriteInt32(times.seconds);
                            reply.WriteFloat(times.purchase);
                        }
                        else
                        {
                            err = Reply(reply, Err.NotFound);
                        }

                        break;
                    case RpcEnum.RpcHeartBeatReqId:
                        _heartBeats[account] = HeartBeatCount(account) + 1;
                        err = Reply(reply, Err.Succ);
                        break;
                    default:
                        err = Reply(reply, Err.InvalidParam);
                        break;
                }
            }

            Console.WriteLine($"{rpc} {(rpc == RpcEnum.RpcRequestBindingPersonalIdV1 ? "***" : account)} -> {err}");
            return reply.ToArray();
        }

        // 请求字段：身份证号（已读作 account 位置），姓名，账号，isForce，游戏名
        private Err Bind(NetPack request, NetPack reply, string personId)
        {
            request.ReadString();
            var account = request.ReadString();
            request.ReadBool();
            var form = personId.Length == 18 ? RealNameSundry.CheckIDCard18(personId, out _)
                : personId.Length == 15 && RealNameSundry.CheckIDCard15(personId, out _);
            var birth = RealNameSundry.GetIDCardBirthUnix(personId);
            if (!form || !birth.success)
            {
                return Reply(reply, Err.NRIC_invalid);
            }

            var hash = StringHash.Hash(personId);
            if (_records.TryGetValue(account, out var record))
            {
                if (record.Hash != hash)
                {
                    if (record.ChangesLeft == 0)
                    {
                        return Reply(reply, Err.ChangeRealNameInfoReachLimit);
                    }

                    record.ChangesLeft--;
                }
            }
            else
            {
                record = _records[account] = new Record { ChangesLeft = ChangeAllowance };
            }

            record.Birth = birth.unix;
            record.Hash = hash;
            record.HashString = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(personId)));
            if (_pendingSeconds > 0)
            {
                record.PendingUntil = DateTime.Now.AddSeconds(_pendingSeconds);
                return Reply(reply, Err.RealNameIdCodePendding);
            }

            return WriteRecord(reply, record);
        }

        private Err Query(NetPack reply, string account)
        {
            if (!_records.TryGetValue(account, out var record))
            {
                return Reply(reply, Err.NotFound);
            }

            WriteRecord(reply, record);
            reply.WriteBool(DateTime.Now < record.PendingUntil);
            return Err.Succ;
        }

        // 应答：Int64 出生，UInt8 剩余修改次数，UInt32 哈希，String 哈希
        private static Err WriteRecord(NetPack reply, Record record)
        {
            Reply(reply, Err.Succ);
            reply.WriteInt64(record.Birth);
            reply.WriteUInt8(record.ChangesLeft);
            reply.WriteUInt32(record.Hash);
            reply.WriteString(record.HashString);
            return Err.Succ;
        }

        private Err Copy(NetPack reply, string from, string to)
        {
            if (!_records.TryGetValue(from, out var record))
            {
                return Reply(reply, Err.NotFound);
            }

            _records[to] = new Record { Birth = record.Birth, ChangesLeft = record.ChangesLeft, Hash = record.Hash, HashString = record.HashString, PendingUntil = record.PendingUntil };
            Reply(reply, Err.Succ);
            reply.WriteInt64(record.Birth);
            reply.WriteUInt8(record.ChangesLeft);
            reply.WriteString(record.HashString);
            return Err.Succ;
        }

        private static Err Reply(NetPack reply, Err err)
        {
            reply.WriteInt32((int)err);
            return err;
        }
    }
}
