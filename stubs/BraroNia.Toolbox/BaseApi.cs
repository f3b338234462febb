// Stand-in for the maker's BraroNia.Base package (not available here): the client side of the real-name server over TCP.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Log;
using BraroNia.Net;
using BraroNia.Net.NetData;

namespace BraroNia.Base
{
    public class BaseApi : Singleton<BaseApi>
    {
        public enum ServerType
        {
            Base,
            Login,
        }

        private const int TimeoutMilliseconds = 5000;

        public string LoginIP { get; private set; }

        public int LoginPort { get; private set; }

        private string BaseIP { get; set; }

        private int BasePort { get; set; }

        public void SetSvrData(ServerType type, (string ip, int port) address)
        {
            if (type == ServerType.Login)
            {
                (LoginIP, LoginPort) = address;
            }
            else
            {
                (BaseIP, BasePort) = address;
            }
        }

        /// <summary>
        /// 检查该服务器是否在其地址上应答；Base 没有地址或 useLoginAddress 时使用登录服地址
        /// </summary>
        public async Task<bool> Init(ServerType type, bool useLoginAddress)
        {
            if (type == ServerType.Base && (useLoginAddress || string.IsNullOrEmpty(BaseIP)))
            {
                SetSvrData(ServerType.Base, (LoginIP, LoginPort));
            }

            var (ip, port) = type == ServerType.Login ? (LoginIP, LoginPort) : (BaseIP, BasePort);
            if (string.IsNullOrEmpty(ip))
            {
                return false;
            }

            try
            {
                using (var client = await Connect(ip, port))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                LogHelper.Instance.Log($"BaseApi Init {type} {ip}:{port} failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// 一次调用一个连接：请求为 Int32 rpc 加调用方字段，应答为 Int32 Err 加其字段
        /// </summary>
        public async Task<INetPack> SdkSvrRpc(RpcEnum rpc, Action<INetPack> write)
        {
            if (string.IsNullOrEmpty(BaseIP))
            {
                throw new InvalidOperationException("BaseApi: no server address");
            }

            var request = new NetPack();
            request.WriteInt32((int)rpc);
            write?.Invoke(request);
            using (var client = await Connect(BaseIP, BasePort))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = TimeoutMilliseconds;
                NetPack.WriteMessage(stream, request.ToArray());
                var reply = NetPack.ReadMessage(stream) ?? throw new System.IO.EndOfStreamException($"BaseApi: {rpc} got no reply");
                return new NetPack(reply);
            }
        }

        public Err GetErrCode(INetPack pack) => (Err)pack.ReadInt32();

        public async Task<T> ReCallRpc<T>(Func<Task<INetPack>> send, Func<INetPack, T> recv, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            Exception last = null;
            for (var i = 0; i < Math.Max(1, trySendCount); i++)
            {
                try
                {
                    return recv(await send());
                }
                catch (Exception e)
                {
                    last = e;
                    LogHelper.Instance.Log($"BaseApi ReCallRpc try {i + 1} failed: {e.Message}");
                }
            }

            expCallback?.Invoke(last);
            return default;
        }

        public Task ReCallRpc(Func<Task<INetPack>> send, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            return ReCallRpc(send, pack => true, expCallback, trySendCount);
        }

        private async Task<TcpClient> Connect(string ip, int port)
        {
            var client = new TcpClient();
            var connect = client.ConnectAsync(ip, port);
            if (await Task.WhenAny(connect, Task.Delay(TimeoutMilliseconds)) != connect)
            {
                client.Dispose();
                throw new TimeoutException($"BaseApi: connect {ip}:{port} timed out");
            }

            try
            {
                await connect;
            }
            catch
            {
                client.Dispose();
                throw;
            }

            return client;
        }
    }
}
