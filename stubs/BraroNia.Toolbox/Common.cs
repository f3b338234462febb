// Stand-in for the maker's BraroNia.Common package (not available here): only the members the real-name package calls.
using System;
using System.Collections.Generic;

namespace BraroNia.Common
{
    /// <summary>
    /// 单例基类：T.Instance 与 Singleton&lt;T&gt;.Instance 是同一个对象
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance => _instance.Value;
    }

    /// <summary>
    /// 游戏的公共配置，由游戏在启动时填写
    /// </summary>
    public class CommonConfig
    {
        public static CommonConfig Config { get; set; } = new CommonConfig();

        public string GameName = "Game";

        public string ChannelName = "Default";

        public bool IsUseDefaultServerIP;

        /// <summary>
        /// "host:port" 形式的登录服地址
        /// </summary>
        public List<string> DefaultLoginIPs = new List<string>();
    }

    /// <summary>
    /// 设备相关的代理，由游戏提供设备信息
    /// </summary>
    public class CommonWrapper
    {
        public static CommonWrapper Wrapper { get; set; } = new CommonWrapper();

        public virtual string DeviceId { get; set; } = Environment.MachineName;

        public virtual string ChannelName_DeviceId => $@"{CommonConfig.Config.ChannelName}_{DeviceId}";

        /// <summary>
        /// 设备当前是否联网，游戏可设置
        /// </summary>
        public virtual bool IsNetworkReachability { get; set; } = true;
    }
}
