/*
 * Provides the shared setup for all tests: the ids, the fixed Friday evening, a temporary
 * persistence root, and Reset. Reset returns the static switches, clocks, handlers and caches of
 * the real-name package to a known state. The module initializer sets the persistence root and the
 * game and channel names once, before any test runs. Parallel runs are disabled for the assembly
 * because every test shares these statics. UiRecorder and WaitFor help with windows and with
 * background calls that are not awaited.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Data;
using BraroNia.RealName;
using BraroNia.RealName.Config;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.PlayTimePurchaseStrategy;
using BraroNia.RealName.Sundry;
using BraroNia.RealName.Wrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroNia.RealName.Tests
{
    /// <summary>
    /// 测试环境：像游戏一样在使用实名包之前设置持久化目录，每个测试前重置配置、数据和时钟
    /// </summary>
    public static class TestEnv
    {
        public const string AdultId = "110101198001010010";
        public const string Child12Id = "110101201406150024";
        public const string Child6Id = "110101202001010036";
        public const string Child17Id = "110101200903010044";

        /// <summary>周五 20:30，未成年人可玩时段</summary>
        public static readonly DateTime Friday2030 = new DateTime(2026, 12, 11, 20, 30, 0);

        /// <summary>
        /// A new folder for each run under the temp path, so records saved by earlier runs are not
        /// read back.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "realname-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// ModuleInitializer runs when the test assembly loads, before any test uses DataHelper.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            DataHelper.Instance.InternalPersistentPath = Root;
            CommonConfig.Config.GameName = "TestGame";
            CommonConfig.Config.ChannelName = "Test";
        }

        public static RealNameConfig Reset(Action<RealNameConfig> edit = null, string input = "")
        {
            // Starting from GetDefaultConfig keeps any OnGetDefaultConfig hooks. The feature is
            // then forced on with client-side checking, and edit runs before the forced SetConfig
            // replaces the current config.
            var config = RealNameConfig.GetDefaultConfig();
            config.IsOpenRealNameTotalFunction = true;
            config.IsOpenPlayTimeAddition = true;
            config.RealNameVerifyType = RealNameVerifyStrategy.RealNameVerifyType.ClientCheck;
            edit?.Invoke(config);
            RealNameConfig.SetConfig(config, true);
            EasyRealNameAgent.ResumeLogic();
            // A fresh device id per test gives each test its own device account, so records under
            // the previous key are not found.
            CommonWrapper.Wrapper.DeviceId = Guid.NewGuid().ToString("N");
            CommonWrapper.Wrapper.IsNetworkReachability = true;
            RealNameWrapper.Wrapper.Uid = null;
            RealNameWrapper.Wrapper.ChannelUid = null;
            RealNameWrapper.Wrapper.IsHasChannelRealNameData = false;
            RealNameWrapper.OnAccountLoginSuccess = null;
            RealNameWrapper.OnDownloadSuccess = null;
            RealNameWrapper.OnChannelLoginSuccess = null;
            RealNameWrapper.OnFetchChannelRealNameDataSuccess = null;
            RealNameWrapper.OnChannelVisitorAddition = null;
            RealNameWrapper.OnChannelPlayedTime = null;
            RealNameWrapper.OnSwitchAccount = null;
            RealNameSundry.Now = DateTime.MaxValue;
            RealNameSundry.NeedConfirmIdCardLocal = true;
            RealNameSundry.LocalCheckChangedCount = 0;
            PlayerBirthNameData.MaxCacheAge = 0;
            PlayerBirthNameData.Clear();
            PlayTimePurchaseData.Clear();
            PlayedTimeData.ThisTimeLaunchUnix = 0;
            Children20210901Strategy.ChildrenLastReportPlayTimeUnix = 0;
            // Last local and heart times far in the past make the first Update due for a
            // heartbeat. They also give the fake-clock check a baseline that the test times pass.
            EasyRealNameAgent.LastLocalTime = new DateTime(2000, 1, 1);
            EasyRealNameAgent.LastHeartTime = new DateTime(2000, 1, 1);
            EasyRealNameAgent.IsInit = false;
            EasyRealNameAgent.NeedCheckFakeTime = true;
            BraroNia.Localize.Localization.Instance.NetTable.Clear();
            // Console.In is replaced with the given lines for the verification flow to read; an
            // empty string gives an immediate end of input.
            Console.SetIn(new StringReader(input));
            return config;
        }

        /// <summary>
        /// 直接写入本地实名数据（本地来源）
        /// </summary>
        public static void SetBirth(string personId)
        {
            // Writes the name and birth directly and saves them, without verification; the player
            // type then follows from the birth time.
            PlayerBirthNameData.Data.Name = "张三";
            PlayerBirthNameData.Data.BirthUnix = RealNameSundry.GetIDCardBirthUnix(personId).unix;
            PlayerBirthNameData.Save();
        }

        /// <summary>
        /// 等待后台（未 await 的）调用完成
        /// </summary>
        public static Task<bool> WaitFor(Func<bool> condition) => WaitFor(() => Task.FromResult(condition()));

        /// <summary>
        /// Polls every 50 ms for up to 5 seconds, then checks once more so a condition met at the
        /// last moment still counts.
        /// </summary>
        public static async Task<bool> WaitFor(Func<Task<bool>> condition)
        {
            for (var waited = 0; waited < 5000; waited += 50)
            {
                if (await condition())
                {
                    return true;
                }

                await Task.Delay(50);
            }

            return await condition();
        }
    }

    /// <summary>
    /// 记录 RealNameUiUtil 的窗口事件
    /// </summary>
    public sealed class UiRecorder : IDisposable
    {
        /// <summary>
        /// Windows keeps events in the order they fire, each tagged with its window kind.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Windows = new System.Collections.Generic.List<string>();

        public UiRecorder()
        {
            UI.RealNameUiUtil.ShowRealNameWindowEvent += OnRealName;
            UI.RealNameUiUtil.ShowPlayAdditionWindowEvent += OnPlay;
            UI.RealNameUiUtil.ShowPurchaseAdditionWindowEvent += OnPurchase;
        }

        private void OnRealName(string from) => Windows.Add("realname:" + from);
        private void OnPlay(string msg) => Windows.Add("play:" + msg);
        private void OnPurchase(string msg) => Windows.Add("purchase:" + msg);

        /// <summary>
        /// Unsubscribing stops this recorder from collecting windows raised in later tests.
        /// </summary>
        public void Dispose()
        {
            UI.RealNameUiUtil.ShowRealNameWindowEvent -= OnRealName;
            UI.RealNameUiUtil.ShowPlayAdditionWindowEvent -= OnPlay;
            UI.RealNameUiUtil.ShowPurchaseAdditionWindowEvent -= OnPurchase;
        }
    }
}
