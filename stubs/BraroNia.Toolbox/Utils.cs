// Stand-in for the maker's BraroNia.Utils package (not available here): time conversion, address parsing, string hash.
using System;
using System.Globalization;
using System.Text;
using BraroNia.Common;

namespace BraroNia.Utils
{
    public static class TimeUtil
    {
        public static readonly CultureInfo EnCultureInfo = new CultureInfo("en-US");

        private static readonly DateTime UnixStart = new DateTime(1970, 1, 1);

        private static readonly DateTime Day2000 = new DateTime(2000, 1, 1);

        /// <summary>
        /// DateTime 按其钟面时间换成秒，ToDateTime 是其逆运算
        /// </summary>
        public static long Unix(this DateTime time) => (long)Math.Floor((time - UnixStart).TotalSeconds);

        public static DateTime ToDateTime(this long unix) => UnixStart.AddSeconds(unix);

        public static int Subtract2000_01_01Day(this DateTime time) => (int)(time.Date - Day2000).TotalDays;

        public static int Subtract2000_01_01Day(this long unix) => unix.ToDateTime().Subtract2000_01_01Day();

        public static DateTime Add2000_01_01Day(int day) => Day2000.AddDays(day);

        public static DateTime StartOfDay(this DateTime time) => time.Date;
    }

    /// <summary>
    /// 当前时间；这里没有服务器时间校正
    /// </summary>
    public class TimeFixer : Singleton<TimeFixer>
    {
        public DateTime Time => DateTime.Now;
    }

    public static class IPUtil
    {
        /// <summary>
        /// "host:port" 解析为 (host, port)，空或格式错误时为 (null, 0)
        /// </summary>
        public static (string ip, int port) ParseToIP_Port(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return (null, 0);
            }

            var index = address.LastIndexOf(':');
            if (index <= 0 || !int.TryParse(address.Substring(index + 1), out var port) || port <= 0 || port > 65535)
            {
                return (null, 0);
            }

            return (address.Substring(0, index).Trim(), port);
        }
    }

    public static class StringHash
    {
        /// <summary>
        /// FNV-1a 32 位哈希（UTF-8）
        /// </summary>
        public static uint Hash(string text)
        {
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                hash = (hash ^ b) * 16777619;
            }

            return hash;
        }
    }
}
