/*
 * Keeps two kinds of per-key player records, each as a JSON dictionary on disk: birth and name
 * data that decide visitor, child or adult status and whether real-name info may be changed, and
 * play sessions plus purchases. Both classes load their dictionary lazily into a static cache on
 * first access. They pick the current entry by a key built from config and the account or device,
 * create and save a missing entry on the spot, and write the whole dictionary back on every Save.
 * Static properties such as PlayerType, Age and CanChangeRealName all read through Data, so their
 * results follow whichever key is current at the moment of the call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using BraroNia.Common;
using BraroNia.Log;
using BraroNia.Data;
using BraroNia.Utils;
using BraroNia.Net;
using BraroNia.RealName.Sundry;
using BraroNia.RealName.Config;

namespace BraroNia.RealName.PlayerData {
    [Serializable]
    public class PlayerBirthNameData : System.ICloneable {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Sentinel meaning no birth date has been set; GetIsVerified compares against it and
        /// ClearData restores it.
        /// </summary>
        private const long DefaultBirthUnix = long.MaxValue;

        /// <summary>
        /// Returned by GetBirthday while unverified, so an unverified entry never yields a real
        /// date.
        /// </summary>
        private static readonly DateTime DefaultBirthDay = DateTime.MaxValue;

        public long BirthUnix { get; set; } = DefaultBirthUnix;

        public uint RealNameNetHash { get; set; }

        public uint RemainModifyTimes { get; set; }

        /// <summary>
        /// 数据来源
        /// </summary>
        public DataFrom DataFrom { get; set; }

        /// <summary>
        /// 在服务器模式下，如果没有本地缓存，是否是从备份获取的
        /// </summary>
         public bool IsCopy {get; set;}

        /// <summary>
        /// 需要依靠下一次指定活动 才能知道实名数据情况
        /// (0)Pending,(1)IsVerified,(2)duetime
        /// </summary>
        public (bool, long, long) PendingData { get; set; }
        
        /// <summary>
        /// 用户数据激活时间
        /// </summary>
        public long ActiveUnix { get; set; }

        /// <summary>
        /// Visitor when no birth date is stored for the current key, otherwise Adult or Children by
        /// IsAdult, which may use the cached maximum age rather than the real one.
        /// </summary>
        public static PlayerType PlayerType {
            get {
                if (!IsVerified) {
                    return PlayerType.Visitor;
                }

                if (IsAdult) {
                    return PlayerType.Adult;
                }

                return PlayerType.Children;
            }
        }

        public static DateTime BirthDay {
            get {
                return Data.GetBirthday();
            }
        }

        public static bool IsVerified {
            get {
                return Data.GetIsVerified();
            }
        }

        public static bool IsAdult {
            get {
                return Age >= RealNameConfig.Config.AgeOfAdult;
            }
        }

        public static int Age {
            get {
                // With UseMaxCacheAge on, the persisted MaxCacheAge only ever rises: if it holds
                // 18 and RealAge computes 16, 18 is returned; if RealAge is 19, 19 is stored and
                // returned. Every read in this branch also writes the value back through
                // DataHelper.
                if (RealNameConfig.Config.UseMaxCacheAge) {
                    MaxCacheAge = MaxCacheAge > RealAge ? MaxCacheAge: RealAge;
                    return MaxCacheAge;
                } else {
                    return RealAge;
                }
            }
        }

        public static int RealAge {
            get {
                return Data.GetRealAge();
            }
        }

        public static bool CanChangeRealName {
            get {
                // For the platform's own real-name flow, pending data or no stored birth date
                // allow a change. Local data allows it while the remaining-modify counter is
                // non-zero. Other sources also require the player not to count as an adult, e.g.
                // remote data with 2 changes left and age 20 gives false.
                if (RealNameConfig.Config.RealNameInfoFrom == RealNameInfoFrom.BraroNia) {
                    if (IsPending) {
                        return true;
                    }

                    if (Data.DataFrom == DataFrom.Local) {
                        if (!IsVerified) {
                            return true;
                        }

                        return Data.RemainModifyTimes != 0;    
                    }

                    if (!IsVerified) {
                        return true;
                    }
                    
                    return (Data.RemainModifyTimes > 0) && !IsAdult;   
                }
                else {
                    // For channel-provided info, opening the window is the gate; an already
                    // verified player also needs the channel to allow changes.
                    if (IsVerified) {
                        return RealNameConfig.Config.CanChannelPullRealNameWindow && RealNameConfig.Config.CanChannelChangeRealName;
                    }

                    return RealNameConfig.Config.CanChannelPullRealNameWindow;
                }
            }
        }

        /// <summary>
        /// Stored in DataHelper under one fixed key rather than per entry, so it is shared by every
        /// account and device key in AllData.
        /// </summary>
        public static int MaxCacheAge {
            get {
                return Singleton<DataHelper>.Instance.GetInt("MaxCacheAge", 0);
            }
            set {
                 Singleton<DataHelper>.Instance.SetInt("MaxCacheAge", value);
            }
        }

        public static bool IsPending {
            get {
                // Item1 of PendingData; ClearData resets it to false through default.
                return Data.PendingData.Item1;
            }
        }

        public override string ToString() {
            return string.Format("{0},{1},{2},{3},{4}", Name, BirthUnix, RealNameNetHash, RemainModifyTimes, DataFrom);
        }

        public object Clone() {
            // Copies every persisted field except ActiveUnix, which the copy leaves at 0.
            return new PlayerBirthNameData() { Name = Name, BirthUnix = BirthUnix, RealNameNetHash = RealNameNetHash, RemainModifyTimes = RemainModifyTimes, DataFrom = DataFrom, IsCopy = IsCopy, PendingData = PendingData};
        }

        /// <summary>
        /// Overwrites the target's fields with these values; the target's ActiveUnix keeps its own
        /// value.
        /// </summary>
        public void CopyTo(PlayerBirthNameData playerBirthNameData) {
            playerBirthNameData.Name = Name;
            playerBirthNameData.BirthUnix = BirthUnix;
            playerBirthNameData.RealNameNetHash = RealNameNetHash;
            playerBirthNameData.RemainModifyTimes = RemainModifyTimes;
            playerBirthNameData.DataFrom = DataFrom;
            playerBirthNameData.IsCopy = IsCopy;
            playerBirthNameData.PendingData = PendingData;
        }

        public bool GetIsVerified() {
            // Any BirthUnix other than the sentinel counts as verified, including 0.
            return !(BirthUnix == DefaultBirthUnix);
        }

        /// <summary>
        /// Unlike the static IsAdult, this uses this instance's real age and ignores MaxCacheAge.
        /// </summary>
        public bool GetIsAdult() {
            return GetRealAge() >= RealNameConfig.Config.AgeOfAdult;
        }

        public DateTime GetBirthday() {
            if (!GetIsVerified()) {
                return DefaultBirthDay;
            }
            
            return TimeUtil.ToDateTime(BirthUnix);
        }

        public int GetRealAge() {
            return RealNameSundry.GetAge(GetBirthday());
        }

        /// <summary>
        /// Returns the entry to its unverified defaults without saving and without touching
        /// ActiveUnix; call Save to persist.
        /// </summary>
        public void ClearData() {
            Name = string.Empty;
            BirthUnix = DefaultBirthUnix;
            RealNameNetHash = 0;
            RemainModifyTimes = 0;
            DataFrom = DataFrom.Local;
            IsCopy = false;
            PendingData = default;
        }

// Singleton

        public static string AllDataPath {
            get {
                return Path.Combine(SaveFolder, "PlayerBirthNameDatas.json");
            }
        }

        /// <summary>
        /// One shared entry per channel and device when IsSavePlayerBirthSingle is set, otherwise
        /// one entry per account id (Item2 of AccountId).
        /// </summary>
        public static string DataKey {
            get {
                return RealNameConfig.Config.IsSavePlayerBirthSingle ? "DefaultPlayerBirthNameData_" + CommonWrapper.Wrapper.ChannelName_DeviceId : RealNameSundry.AccountId.Item2;
            }
        }

        public static PlayerBirthNameData Data {
            get {
                string key = DataKey;
                PlayerBirthNameData data;
                // A missing entry is created and written to disk at once, so merely reading Data
                // can write the file.
                if (!AllData.TryGetValue(key, out data)) {
                    data = AllData[key] = new PlayerBirthNameData();
                    Save();
                }

                // Every read stamps the access time that RemoveOldData ranks entries by; the stamp
                // reaches disk only with the next Save.
                data.ActiveUnix = RealNameSundry.Now.Unix();
                
                return data;
            }
            set {
                AllData[DataKey] = value;
                Save();
            }
        }

        /// <summary>
        /// With IsSavePlayerBirthSingle on this yields the same key as DataKey, so Data and
        /// DeviceRealNameData are one entry; otherwise it is keyed by channel and device instead of
        /// account.
        /// </summary>
        public static string DeviceRealNameDataKey {
            get {
                return RealNameConfig.Config.IsSavePlayerBirthSingle ? "DefaultPlayerBirthNameData_" + CommonWrapper.Wrapper.ChannelName_DeviceId : CommonWrapper.Wrapper.ChannelName_DeviceId;
            }
        }

        public static PlayerBirthNameData DeviceRealNameData {
            get {
                string key = DeviceRealNameDataKey;
                PlayerBirthNameData data;
                if (!AllData.TryGetValue(key, out data)) {
                    data = AllData[key] = new PlayerBirthNameData();
                    Save();
                }

                data.ActiveUnix = RealNameSundry.Now.Unix();

                return data;
            }
            set {
                AllData[DeviceRealNameDataKey] = value;
                Save();
            }
        }

        public static Dictionary<string, PlayerBirthNameData> AllData {
            get {
                if (_alldata == null) {
                    try {
                        // A read failure is logged and handled like a missing file, so unreadable
                        // data is replaced by a fresh dictionary and written back at once.
                        _alldata = Singleton<DataHelper>.Instance.ReadObject<Dictionary<string, PlayerBirthNameData>>(AllDataPath); 
                    } catch (Exception ex) {
                        Singleton<LogHelper>.Instance.LogError(ex);
                        _alldata = null;
                    }
                    if (_alldata == null)
                    {
                        _alldata = new Dictionary<string, PlayerBirthNameData>();
                        // Seeds one empty entry; in single mode its key lacks the channel and
                        // device suffix that DataKey adds, so Data still creates its own entry on
                        // first use.
                        string key = RealNameConfig.Config.IsSavePlayerBirthSingle ? "DefaultPlayerBirthNameData" : RealNameSundry.AccountId.Item2;
                        _alldata[key] = new PlayerBirthNameData();
                        // _alldata is assigned first, so the AllData read inside Save returns this
                        // dictionary instead of loading again.
                        Save();
                    }
                }
                return _alldata;
            }
            set {
                _alldata = value;
                Save();
            }
        }

        public static void Save() {
            // Writes every entry, not only the current one.
            Singleton<DataHelper>.Instance.WriteObject(AllData, AllDataPath);
        }

        public static void Clear() {
            // Dropping the cache makes the next AllData access read the file again.
            Singleton<DataHelper>.Instance.DeleteFile(AllDataPath);
            _alldata = null;
        }

        public static void RemoveOldData() {
           if(AllData == null) {return;}
           // Keeps the MaxSaveDataCount most recently active entries by ActiveUnix; with 18
           // entries and the default 15, the three with the oldest stamps are removed.
           // OrderByDescending is stable, so ties keep insertion order.
           if(AllData.Count > MaxSaveDataCount) {
                IEnumerable<string> oldKeys = AllData.Select(x => (x.Key, x.Value)).OrderByDescending(x => x.Value.ActiveUnix).Skip(MaxSaveDataCount).Select(x => x.Key);
                foreach(string key in oldKeys) {
                    AllData.Remove(key);
                }
           }
           // Every remaining entry's Name is then overwritten with a fixed mask, so stored names
           // do not survive this call.
           foreach(KeyValuePair<string,PlayerBirthNameData> item in AllData) {
                string name = "***";
                if(item.Value.Name != name) {
                    item.Value.Name = name;
                }
           }
           Save();
        }

        /// <summary>
        /// Mutable limit read by RemoveOldData; 0 would remove every entry.
        /// </summary>
        public static ushort MaxSaveDataCount = 15;

        /// <summary>
        /// Captured once when the type initializes, so a later RealNameDataSavePath.SetSavePath
        /// does not move this file; assign SaveFolder directly instead.
        /// </summary>
        public static string SaveFolder {get; set;} = RealNameDataSavePath.PlayerBirthNameDataPath;

        private static Dictionary<string, PlayerBirthNameData> _alldata;
    }

    /// <summary>
    /// Per-key play sessions and purchases, trimmed to the last 31 days whenever the dictionary is
    /// loaded.
    /// </summary>
    [Serializable]
    public class PlayTimePurchaseData {
        /// <summary>
        /// The session being extended; it is the same object as the last one added to PlayedTime,
        /// so updating its EndUnix updates the stored record. Null means the next AddPlayTime opens
        /// a new session.
        /// </summary>
        public PlayedTimeData CurrectPlayTime { get; set; }

        public List<PlayedTimeData> PlayedTime = new List<PlayedTimeData>();

        public List<PurchaseData> PurchaseDatas = new List<PurchaseData>();

        public static void AddPayWithExtra(float PayTotalMount, string extraData = "",System.DateTime now = default)
        {
            // A default DateTime selects the current time from RealNameSundry.Now.
            long unix = now == default ? RealNameSundry.Now.Unix() : now.Unix();
            Singleton<LogHelper>.Instance.Log($"PlayTimePurchaseData AddPay {unix},{PayTotalMount}");
            PurchaseData purchaseData = new PurchaseData(PayTotalMount, unix);
            purchaseData.ExtraData = extraData;
            Data.PurchaseDatas.Add(purchaseData);
            Save();
        }

        public static void AddPay(float PayTotalMount, System.DateTime now = default) {
            AddPayWithExtra(PayTotalMount, string.Empty, now);
        }

        public static void AddPlayTime(System.DateTime now = default) {
            long unix = now == default ? RealNameSundry.Now.Unix() : now.Unix();
            // The first call in a run fixes ThisTimeLaunchUnix, which GetLastGameTime uses to skip
            // the running launch.
            if(PlayedTimeData.ThisTimeLaunchUnix == 0) {
                PlayedTimeData.ThisTimeLaunchUnix = unix;
            }
            // Opens a zero-length session starting and ending now; later calls only move its end.
            // A session still zero-length at the next load is discarded by FixRemoveOldData.
            if (Data.CurrectPlayTime == null) { 
                var p = new PlayedTimeData(unix, unix);
                Data.CurrectPlayTime = p;
                Data.PlayedTime.Add(p);
            } else {
                Data.CurrectPlayTime.EndUnix = unix;
            }
            Save();
        }

        /// <summary>
        /// Closes the current session; with updateTime false its end stays at the last AddPlayTime
        /// tick, as CutOffTime uses it. Saves even when no session is open.
        /// </summary>
        public static void End(bool updateTime) {
            if (Data.CurrectPlayTime != null) {
                Data.CurrectPlayTime.Alive = false;
                if(updateTime) {
                    Data.CurrectPlayTime.EndUnix = RealNameSundry.Now.Unix();
                }
                Data.CurrectPlayTime = null;
            }
            Singleton<LogHelper>.Instance.Log($"PlayTimePurchaseData End");
            Save();
        }

        public static void CutOffTime() {
            Singleton<LogHelper>.Instance.Log($"CutOffTime");
            End(false);
        }

        public static float GetMonthPay(ushort month = 0) {
            int monthNumber = month == 0 ? RealNameSundry.Now.Month : month;
            // Matches on the month number alone, not the year, e.g. month 3 sums every stored
            // purchase made in any March; load-time pruning keeps only the last 31 days of
            // purchases.
            return Data.PurchaseDatas.Where((x) => x.PayUnix.ToDateTime().Month == monthNumber).Sum((x) => x.PayTotalMount);
        }

        public static int GetDailyPlayTime(System.DateTime date = default) {
            date = date == default ? RealNameSundry.Now : date;
            // Compares day indices from Subtract2000_01_01Day, so a record counts toward the day
            // its EndUnix falls on, and its LastdayPlaySeconds is what gets summed.
            return (int) Data.PlayedTime.Where((x) => x.EndUnix.Subtract2000_01_01Day() == date.Subtract2000_01_01Day()).Sum((x) => x.LastdayPlaySeconds);
        }

        /// <summary>
        /// 上一次游戏的时长
        /// </summary>
        public static long GetLastGameTime()
        {
            // GroupBy keeps groups in the order each LaunchUnix first appears, so Reverse puts the
            // latest launch first, and each group's TotalPlaySeconds are summed. When this run's
            // launch time is set, the newest group is skipped as the running game; with no earlier
            // group the result is 0.
            return Data.PlayedTime.GroupBy((x) => x.LaunchUnix).Reverse().Select((y) => y.Sum((x) => x.TotalPlaySeconds)).Skip(PlayedTimeData.ThisTimeLaunchUnix == 0 ? 0 : 1).FirstOrDefault();
        }

        public static void SetMonthPay(float pay, ushort month = 0) {
            int monthNumber = month == 0 ? RealNameSundry.Now.Month : month;
            // Wraps the month into 1..12: 13 gives 1, 14 gives 2, 12 stays 12.
            monthNumber = (monthNumber - 1) % 12 + 1;
            // The year comes from DateTime.Now, not RealNameSundry.Now.
            DateTime targetDate = new DateTime(DateTime.Now.Year, monthNumber, 1);
            // Replaces all purchase history with one purchase of pay on the 1st of that month;
            // AddPay already saves, so the following Save writes again.
            Data.PurchaseDatas.Clear();
            AddPay(pay, targetDate);
            Save();
        }

         public static void SetPlayTime(long playSeconds, DateTime startDate = default) {
            startDate = startDate == default ? RealNameSundry.Now : startDate;
            if(PlayedTimeData.ThisTimeLaunchUnix == 0) {
                PlayedTimeData.ThisTimeLaunchUnix = startDate.Unix();
            }
            Data.PlayedTime.Clear();
            long endUnix = startDate.Unix();
            // Builds one session ending at startDate and lasting playSeconds, e.g. 3600 gives a
            // session from one hour before startDate up to it. It becomes the current session, so
            // AddPlayTime keeps extending it.
            long start = endUnix - playSeconds;
            PlayedTimeData p = new PlayedTimeData(start, startDate.Unix());
            Data.PlayedTime.Add(p);
            Data.CurrectPlayTime = p;
            Save();
        }

        public static string AllDataPath {
            get {
                return Path.Combine(SaveFolder, "PlayTimePurchaseDatas.json");
            }
        }

        public static PlayTimePurchaseData Data
        {
            get
            {
                // Keyed by a fixed name when IsSavePlayTimePurchaseSingle is set, else by account
                // id; a missing entry is created and saved at once.
                string key = RealNameConfig.Config.IsSavePlayTimePurchaseSingle ? "DefaultPlayTimePurchaseData" :RealNameSundry.AccountId.Item2;
                PlayTimePurchaseData data;
                if (!AllData.TryGetValue(key, out data)){
                    data = AllData[key] = new PlayTimePurchaseData();
                    Save();
                }
                return data;
            }
            set
            {
                AllData[RealNameConfig.Config.IsSavePlayTimePurchaseSingle ? "DefaultPlayTimePurchaseData" : RealNameSundry.AccountId.Item2] = value;
                Save();
            }
        }

        public static Dictionary<string, PlayTimePurchaseData> AllData
        {
            get
            {
                if (_alldata == null)
                {
                    try {
                        _alldata = Singleton<DataHelper>.Instance.ReadObject<Dictionary<string, PlayTimePurchaseData>>(AllDataPath); 
                        if (_alldata != null) {
                            foreach(KeyValuePair<string, PlayTimePurchaseData> item in _alldata) {
                                // Each loaded entry is normalised before use: sessions closed,
                                // zero-length ones dropped, and anything older than 31 days
                                // removed. These changes reach disk only with a later Save.
                                FixRemoveOldData(item.Value, RealNameSundry.Now);
                            }
                        }
                    }catch(Exception ex) {
                        // A read or fix-up failure is logged and the data is rebuilt as a fresh
                        // dictionary, which is saved immediately.
                        Singleton<LogHelper>.Instance.LogError(ex);
                        _alldata = null;
                    }
                    if (_alldata == null)
                    {
                        _alldata = new Dictionary<string, PlayTimePurchaseData>();
                        string key = RealNameConfig.Config.IsSavePlayTimePurchaseSingle ? "DefaultPlayTimePurchaseData" : RealNameSundry.AccountId.Item2;
                        _alldata[key] = new PlayTimePurchaseData();
                        Save();
                    }
                }
                return _alldata;
            }
            set
            {
                _alldata = value;
                Save();
            }

        }

        public static void Save()
        {
            Singleton<DataHelper>.Instance.WriteObject(AllData, AllDataPath);
        }

        public static void Clear() {
            // The next AllData access reloads and re-runs the load-time fix-ups.
            Singleton<DataHelper>.Instance.DeleteFile(AllDataPath);
            _alldata = null;
        }

        #region 修正数据

        // 修正数据
        private static void FixRemoveOldData(PlayTimePurchaseData data, DateTime now = default) {
            if (data != null) {
                foreach(PlayedTimeData item in data.PlayedTime) {
                    // Sessions from an earlier run cannot still be running, so all are marked not
                    // alive.
                    item.Alive = false;
                }
                // Iterates backwards so RemoveAt does not shift elements that are yet to be
                // checked.
                for(int i = data.PlayedTime.Count - 1; i >= 0; i--) {
                    // 修正之前缓存的历史残留，如果一条数据没有时间持续变动则应该移除掉
                    if(data.PlayedTime[i].StartUnix == data.PlayedTime[i].EndUnix) {
                        data.PlayedTime.RemoveAt(i);
                    }
                }
                data.CurrectPlayTime = null;
                RemoveMaxSaveDayData(data, now);
            }
        }

        // 修正数据
        private static void RemoveMaxSaveDayData(PlayTimePurchaseData data, DateTime now = default) {
            int maxSaveDay = 31;
            // Cut-off is now minus 31 days, with a default now falling back to RealNameSundry.Now.
            // Sessions are judged by their start and purchases by their pay time, so a session
            // that began 32 days ago is dropped even if it ended yesterday.
            long deadline = now == default ? RealNameSundry.Now.AddDays(-maxSaveDay).Unix() : now.AddDays(-maxSaveDay).Unix();

            for (int q = data.PlayedTime.Count - 1; q >= 0; q--) {
                if (data.PlayedTime[q].StartUnix < deadline) {
                    data.PlayedTime.RemoveAt(q);
                }
            }

            for (int k = data.PurchaseDatas.Count - 1; k >= 0; k--) {
                if (data.PurchaseDatas[k].PayUnix < deadline) {
                    data.PurchaseDatas.RemoveAt(k);
                }
            }
        }

        /// <summary>
        /// 移除不被使用的 key 数据，且直接调用 Save 方法保存
        /// </summary>
        /// <param name="keys">需要的 key ，类型为数组</param>
        public static void RemoveOldData(string[] keys)
        {
            if (AllData == null) { return; }

            // Keeps only the listed keys; every other entry, including the current one if not
            // listed, is deleted and the file saved. keys must not be null, since Except throws on
            // null.
            string[] removeKeys = AllData.Keys.Except(keys).ToArray();

            foreach (string key in removeKeys)
            {
                AllData.Remove(key);
            }

            Save();
        }

        #endregion

        /// <summary>
        /// Like PlayerBirthNameData.SaveFolder, fixed at type initialization.
        /// </summary>
        public static string SaveFolder {get; set;} = RealNameDataSavePath.PlayTimePurchaseDataPath;

        private static Dictionary<string, PlayTimePurchaseData> _alldata;
    }

    [Serializable]
    public class PurchaseData
    {
        /// <summary>
        /// 充值总金额
        /// </summary>
        public float PayTotalMount {get;set;}

        /// <summary>
        /// 充值时间
        /// </summary>
        public long PayUnix {get;set;}

        /// <summary>
        /// 额外的附属信息，比如订单号
        /// </summary>
        public string ExtraData {get;set;}

        /// <summary>
        /// ExtraData is not set here; AddPayWithExtra assigns it afterwards.
        /// </summary>
        public PurchaseData(float payTotalMount, long payUnix)
        {
            this.PayTotalMount = payTotalMount;
            this.PayUnix = payUnix;
        }
    }
}
