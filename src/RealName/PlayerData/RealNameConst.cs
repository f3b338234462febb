/*
 * Supplies the folder and file-name pieces used to place the real-name data files, plus a grouping
 * helper for play records. RealNameDataSavePath builds both data folders from a root under the
 * app's internal persistent path, recomputing them on each read so they follow SetSavePath.
 */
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
            // Walks the records in the given order without sorting. A record starts a new group
            // when its StartUnix is more than day*86400 seconds after the first record of the
            // current group, e.g. day 1 with starts 0, 50000 and 90000 gives groups [0, 50000] and
            // [90000].
            List<List<PlayedTimeData>> groups = new List<List<PlayedTimeData>>();
            List<PlayedTimeData> group = new List<PlayedTimeData>();
            foreach(PlayedTimeData date in dateTimes) {
                if(group.Count == 0) {
                    group.Add(date);
                    continue;
                }

                // 时间是否在 day 天之内，在则添加到 group 否则另存入 groups
                if (date.StartUnix - group.First().StartUnix > day * 24 * 60 * 60) {
                    // The group is copied before Clear, since the same list is reused for the next
                    // group.
                    groups.Add(new List<PlayedTimeData>(group));
                    group.Clear();
                    group.Add(date);
                } else {
                    group.Add(date);
                }
            }
            if (group.Count > 0) {
                groups.Add(new List<PlayedTimeData>(group));
            }
            return groups;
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

        /// <summary>
        /// Only affects paths read afterwards; SaveFolder values already captured by the data
        /// classes keep the old root.
        /// </summary>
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
