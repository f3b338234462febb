using System.IO;
using System.Collections.Generic;
using System.Linq;

using BraroNia.Common;
using BraroNia.Data;

namespace BraroNia.RealName.PlayerData {
    public static class RealNameConst {
        public const string JSONSUFFIX = ".json";
        public const string REALNAME = "RealName";
        public const string PLAYERBIRTHNAMEDATA = "PlayerBirthNameData";
        public const string PLAYTIMEPURCHASEDATA = "PlayTimePurchaseData";


        /// <summary>
        /// 按 day 天的间隔将游玩记录分组
        /// </summary>
        public static List<List<PlayedTimeData>> Throttle(this List<PlayedTimeData> dateTimes, int day) {
            List<List<PlayedTimeData>> MutableChannel = new List<List<PlayedTimeData>>();
            List<PlayedTimeData> channel = new List<PlayedTimeData>();
            foreach(PlayedTimeData date in dateTimes) {
                if(channel.Count == 0) {
                    channel.Add(date);
                    continue;
                }

                // 时间是否在 day 天之内，在则添加到 channel 否则另存入 MutableChannel
                if (date.StartUnix - channel.First().StartUnix > day * 24 * 60 * 60) {
                    MutableChannel.Add(new List<PlayedTimeData>(channel));
                    channel.Clear();
                    channel.Add(date);
                } else {
                    channel.Add(date);
                }
            }
            if (channel.Count > 0) {
                MutableChannel.Add(new List<PlayedTimeData>(channel));
            }
            return MutableChannel;
        }
    }

    public static class RealNameDataSavePath {
        private static string _rootPath = Path.Combine(Singleton<DataHelper>.Instance.InternalPersistentPath, RealNameConst.REALNAME);

        public static string RootPath {
            get {
                return _rootPath;
            }
            private set {
                 _rootPath = value;
            }
        }

        public static void SetSavePath(string path) {
             RootPath = path;
        }

        public static string PlayerBirthNameDataPath {
            get {
                return Path.Combine(RootPath, RealNameConst.PLAYERBIRTHNAMEDATA);
            }
        }

        public static string PlayTimePurchaseDataPath {
            get {
                return Path.Combine(RootPath, RealNameConst.PLAYTIMEPURCHASEDATA);
            }
        }
    }
}
