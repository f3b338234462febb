/*
 * Holds every tunable setting of the real-name and play-time rules in one serializable object, and
 * exposes one process-wide instance through the static Config property. A config has to reach
 * SetConfig before anything reads Config, because the first read without one logs an error,
 * installs GetDefaultConfig's result and from then on blocks any SetConfig call that lacks force.
 * GetDefaultConfig fills the lists with built-in tables and sets several switches, then lets
 * OnGetDefaultConfig handlers change the object before it is returned. Fields that neither the
 * initializers nor GetDefaultConfig touch keep their type defaults, so the two enum fields come
 * out as BraroNia and NotCheck.
 */
using System;
using System.Collections.Generic;
using BraroNia.Common;
using BraroNia.Log;
using BraroNia.RealName.PlayTimePurchaseStrategy;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.Sundry;

namespace BraroNia.RealName.Config
{
    /// <summary>
    /// Every field is public and mutable, so the instance returned by Config can be changed in
    /// place by any caller after it has been installed.
    /// </summary>
    [Serializable]
    public class RealNameConfig
    {
        /// <summary>
        /// 实名信息读取来源，影响System.Core.PlayerData.PlayerBirthNameData.Init
        /// </summary>
        public RealNameInfoFrom RealNameInfoFrom;

        /// <summary>
        /// GetDefaultConfig never assigns this, so a default config has this switch off.
        /// </summary>
        public bool IsOpenRealNameTotalFunction;

        public bool IsOpenPlayTimeAddition;
        
        public RealNameVerifyStrategy.RealNameVerifyType RealNameVerifyType;
        
        public bool IsAdditionForceQuit;

        /// <summary>
        /// 到达健康游戏限制时间后跳转的场景名字，需要提前添加到AddressableManager的尴尬尬场景列表中
        /// </summary>
        public string AdditionGotoSceneName;

        /// <summary>
        /// SetBraroNiaRealNameInfo 通过与中心服交互获取实名信息，这指中心服的地址
        /// </summary>
        public string DefaultRealNameSvr;

        public bool OpenDebugWindow;

        /// <summary>
        /// 是否显示剩余游戏时间倒计时
        /// </summary>
        public bool IsShowCountDown;


        /// <summary>
        /// 影响comm页面显示，true的时候start界面直接请求了实名；之后启动界面就唤起实名封装页面
        /// </summary>
        public bool CanChannelPullRealNameWindow;

        public bool CanChannelChangeRealName;

        /// <summary>
        /// 影响System.Core.PlayerData.PlayerBirthNameData.Init的行为
        /// </summary>
        public bool IsSavePlayerBirthSingle;        
        
        /// <summary>
        /// 影响System.Core.PlayerData.PlayerBirthNameData.Init的行为
        /// </summary>
        public bool IsSavePlayTimePurchaseSingle;

        /// <summary>
        /// 影响CommonHandle的SetRealNameInfo行为
        /// </summary>
        public RealNameVerifyStrategy.IdentifyType SupportIdentifyType;

        /// <summary>
        /// 影响CommonHandler实名成功后数据上传，服务器还是本地的时限
        /// </summary>
        public (string, int) LocalCheckThreshold;

        /// <summary>
        /// 影响CommonHandler实名成功后数据上传，服务器还是本地的次数限制
        /// </summary>
        public int ServerCheckMaxChangeCount;

        /// <summary>
        /// 影响CommonHandler Init的时候从本地加载the PlayerBirth name的时候是否需要判定过期
        /// </summary>
        public bool NeedRequestRealNameOnInit;

        public ushort AgeOfAdult = 18;

        public bool CanChildrenPay = true;

        public bool LimitChildrenPlay = true;

        /// <summary>
        /// (start,end,day of week, start second, end second, canrun )
        /// </summary>
        public List<(ushort, ushort, DayOfWeek, ushort, ushort, bool)> ChildrenPlayDayLimit =
            new List<(ushort, ushort, DayOfWeek, ushort, ushort, bool)>();

        /// <summary>
        /// (age start，age end),默认：(0,8],(8,16],(16,18],每天最多充值限额,每月充值限额
        /// 不能使用age < 0的undefine
        /// </summary>
        public List<(ushort ageStart, ushort ageEnd, ushort month, int totalPurchase, bool includeHistory)>
            ChildrenPurchaseLimit
            = new List<(ushort, ushort, ushort, int, bool)>();

        /// <summary>
        ///  (IsOpen,interval)
        /// </summary>
        public (bool, int) ChildrenAdditionUploadData = (false, 5);

        public bool IsWeekendDayAsVocation = false;

        /// <summary>
        /// (day, is vocation)
        /// </summary>
        public List<(DateTime, ushort)> VocationDays =
            new List<(DateTime day, ushort isVocation)>();

        /// <summary>
        /// 中国名义上是周六日放假，一但遇到需要调休的一周，周末会上班，要排除这些天
        /// </summary>
        public List<DateTime> WorkingDays = new List<DateTime>();

        /// <summary>
        /// (remindMinute, foreground)
        /// </summary>
        public List<(int, bool)> RemindMinutes = new List<(int, bool)>();

        public string PolicyUrl =
            "http://www.nppa.gov.cn/nppa/contents/279/74483.shtml";
        
        public string PolicyUrlExtra =
            "http://www.nppa.gov.cn/nppa/contents/279/98792.shtml"; 

        /// <summary>
        /// GetDefaultConfig assigns 16 again, so both construction paths end with the same value.
        /// </summary>
        public int ChannelChildDefaultAge = 16;

        /// <summary>
        /// 上传心跳
        /// </summary>
        public (bool, int) HeartBeatData = (true, 5);

        /// <summary>
        /// 间隔多少秒检测请求结果
        /// </summary>
        public int PendingRequestInterval = 5;

        /// <summary>
        /// 是否允许游客在pending状态下充值
        /// </summary>
        public bool CanPendingPay = false;

        /// <summary>
        /// 是否允许游客在pending状态下游戏
        /// </summary>
        public bool CanPendingPlay = true;

        /// <summary>
        /// 使用渠道时长，算时长时把日期替换为渠道下发的时长
        /// </summary>
        public bool UseChannelTime = false;

        /// <summary>
        /// 是否每个用户只能拷贝一次
        /// </summary>
        public bool LimitRealNameDataCopy = true;

        /// <summary>
        /// 缓存数据的有效期，超过一天且联网状态下重连服务器
        /// </summary>
        public bool UseMaxCacheAge;

        /// <summary>
        /// 是否在账号实名没有记录的时候从设备id中拷贝
        /// </summary>
        public bool IsSolveDeviceWithAccountCopy;

        #region singleton                          

        /// <summary>
        /// Backing store for Config. It is null until SetConfig stores a value or the first Config
        /// read installs the defaults; SetConfig(null, true) sets it back to null, so the next read
        /// logs and falls back to defaults again.
        /// </summary>
        private static RealNameConfig _config;

        /// <summary>
        /// 当获取默认Config时，将调用该事件；外部可重载添加对应的设置
        /// </summary>
        public static event Action<RealNameConfig> OnGetDefaultConfig;
        
        
        /// <summary>
        /// Builds a new instance on every call, so each caller gets its own lists, and
        /// OnGetDefaultConfig fires on every call.
        /// </summary>
        public static RealNameConfig GetDefaultConfig()
        {
            // A fresh instance starts with every list empty and the other fields at their
            // initializer values; the lines below fill the lists and set the remaining switches.
            RealNameConfig realNameConfig = new RealNameConfig();
            // Three age bands that share their edge ages 8 and 16. The third and fourth fields are
            // 0 and 0 for 0–8, 50 and 200 for 8–16, and 100 and 400 for 16–18, with includeHistory
            // true in all three.
            realNameConfig.ChildrenPurchaseLimit.Add((0, 8, 0, 0, true));
            realNameConfig.ChildrenPurchaseLimit.Add((8, 16, 50, 200, true));
            realNameConfig.ChildrenPurchaseLimit.Add((16, 18, 100, 400, true));
            // Three entries, each for ages 0 to 18 with 20 and 21 in the two second fields and the
            // flag true, one each for Friday, Saturday and Sunday; no other weekday has an entry.
            realNameConfig.ChildrenPlayDayLimit.Add((0, 18, DayOfWeek.Friday, 20, 21, true));
            realNameConfig.ChildrenPlayDayLimit.Add((0, 18, DayOfWeek.Saturday, 20, 21, true));
            realNameConfig.ChildrenPlayDayLimit.Add((0, 18, DayOfWeek.Sunday, 20, 21, true));
            // Replaces the empty list with a fixed table of (date, count) pairs whose counts run
            // from 1 to 10. Any further entries have to come from an OnGetDefaultConfig handler or
            // from a custom config.
            realNameConfig.VocationDays = new List<(DateTime, ushort)>()
            {
                (new DateTime(2020, 1, 1), 1),
                (new DateTime(2020, 1, 24), 10),
                (new DateTime(2020, 4, 4), 3),
                (new DateTime(2020, 5, 1), 5),
                (new DateTime(2020, 6, 25), 3),
                (new DateTime(2020, 10, 1), 8),
                (new DateTime(2021, 1, 1), 3),
                (new DateTime(2021, 2, 11), 7),
                (new DateTime(2021, 4, 3), 3),
                (new DateTime(2021, 5, 1), 5),
                (new DateTime(2021, 6, 12), 3),
                (new DateTime(2021, 9, 19), 3),
                (new DateTime(2021, 10, 1), 7),
                (new DateTime(2022, 1, 1), 3),
                (new DateTime(2022, 1, 31), 7),
                (new DateTime(2022, 4, 3), 3),
                (new DateTime(2022, 4, 30), 5),
                (new DateTime(2022, 6, 3), 3),
                (new DateTime(2022, 9, 10), 3),
                (new DateTime(2022, 10, 1), 7)
            };
            // A fixed table like VocationDays, so extending it also needs a handler or a custom
            // config.
            realNameConfig.WorkingDays = new List<DateTime>()
            {
                new DateTime(2020, 1, 19),
                new DateTime(2020, 4, 26),
                new DateTime(2020, 5, 9),
                new DateTime(2020, 6, 28),
                new DateTime(2020, 9, 27),
                new DateTime(2020, 10, 10),
                new DateTime(2021, 2, 7),
                new DateTime(2021, 2, 20),
                new DateTime(2021, 4, 25),
                new DateTime(2021, 5, 8),
                new DateTime(2021, 9, 18),
                new DateTime(2021, 9, 26),
                new DateTime(2021, 10, 9),
                new DateTime(2022, 1, 29),
                new DateTime(2022, 1, 30),
                new DateTime(2022, 4, 2),
                new DateTime(2022, 4, 24),
                new DateTime(2022, 5, 7),
                new DateTime(2022, 10, 8),
                new DateTime(2022, 10, 9),
            };
            // Two default reminders, at 5 and 10, both with the flag true.
            realNameConfig.RemindMinutes = new List<(int, bool)>()
            {
                ( 5, true),
                (10, true),
            };
            // These switches are false, zero or an empty tuple in a plain new instance; only the
            // default config sets them.
            realNameConfig.IsSavePlayTimePurchaseSingle = true;
            realNameConfig.SupportIdentifyType = RealNameVerifyStrategy.IdentifyType.IdCard;
            realNameConfig.LocalCheckThreshold = ("LocalCheckThresholdTag", 5);
            realNameConfig.ServerCheckMaxChangeCount = 1;
            realNameConfig.NeedRequestRealNameOnInit = true;
            realNameConfig.UseMaxCacheAge = true;
            realNameConfig.IsSolveDeviceWithAccountCopy = true;
            realNameConfig.ChannelChildDefaultAge = 16;
            
            // Handlers run after every built-in value is set, so anything they assign overrides
            // the defaults. With several handlers they run in subscription order and the last one
            // to write a field wins; with none, the null-conditional call does nothing.
            OnGetDefaultConfig?.Invoke(realNameConfig);
            
            return realNameConfig;
        }
        
        /// <summary>
        /// Lazy getter. A read that finds no stored config caches GetDefaultConfig's result, so
        /// OnGetDefaultConfig handlers must be subscribed before that first read to have any
        /// effect.
        /// </summary>
        public static RealNameConfig Config
        {
            get
            {
                if (_config == null)
                {
                    Singleton<LogHelper>.Instance.LogError("访问RealNameConfig的时候没有设置Config，请继承实现RealNameConfig并重载对应元素后设置Config，不然将会使用默认Config");
                    _config = GetDefaultConfig();
                }

                return _config;
            }
        }

        /// <summary>
        /// Stores config only when none is set yet or force is true; otherwise it logs an error and
        /// keeps the current instance. For example, SetConfig(a) then SetConfig(b) keeps a, while
        /// SetConfig(b, true) switches to b. Because the Config getter also fills _config, any call
        /// made after a read needs force.
        /// </summary>
        public static void SetConfig(RealNameConfig config, bool force = false)
        {
            if (_config == null || force)
            {
                _config = config;
            }
            else
            {
                Singleton<LogHelper>.Instance.LogError("请勿重复设置RealNameConfig，如果需要重置配置，请将force参数改为true强制设置");
            }
        }

        #endregion
        
    }

    /// <summary>
    /// Zero is BraroNia, so an unset RealNameInfoFrom field holds that value.
    /// </summary>
    [Serializable]
    public enum RealNameInfoFrom
    {
        BraroNia = 0,
        Channel = 1,
    }
}
