/*
 * Coordinates real-name verification and the limits on play time and purchases that follow from a
 * player's age, as one static agent driven by the host's lifecycle calls. Init (or Start, which
 * bounds Init to 15 seconds) sets the server endpoint, pulls account or channel real-name data,
 * and subscribes to wrapper and agent events. Update is then called repeatedly: it sends
 * heartbeats, detects a clock moved backwards, polls pending submissions, and asks the
 * per-player-type strategy whether play may continue. From that answer it shows reminders or limit
 * windows and adds play time. The StartLogic and isPauseLogic flags, the two cached strategies and
 * timestamps persisted through DataHelper are shared by all these paths. Update does nothing past
 * its pending and change-count steps until StartLogic has been set.
 */
using BraroNia.Log;
using BraroNia.Net;
using BraroNia.Utils;
using System;
using BraroNia.Common;
using System.Threading.Tasks;
using BraroNia.Base;
using BraroNia.RealName.Config;
using BraroNia.RealName.Wrapper;
using BraroNia.RealName.PlayerData;
using BraroNia.Data;
using System.Linq;
using BraroNia.RealName;
using System.Text.RegularExpressions;
using BraroNia.RealName.Sundry;
using BraroNia.Localize;
using BraroNia.RealName.RealNameVerifyStrategy;
using BraroNia.RealName.PlayTimePurchaseStrategy;
using BraroNia.RealName.UI;
using BraroNia.UI;

namespace BraroNia.RealName
{
    public static class EasyRealNameAgent
    {
        /// <summary>
        /// When false, Update skips the clock-rollback branch. SolveMaxPendingEvent and
        /// AfterVerifyRealNameResultEvent clear it while their quit dialog is up, and the dialog
        /// button sets it back to true.
        /// </summary>
        public static bool NeedCheckFakeTime = true;
        /// <summary>
        /// Gates IsChild: when false, IsChild returns false, so VerifyRealNameInfo skips the dialog
        /// that lists minor restrictions and verifies straight away.
        /// </summary>
        public static bool NeedWarChild = true;
        /// <summary>
        /// Enables the per-tick state logs in Update and the log lines written by PauseLogic and
        /// ResumeLogic.
        /// </summary>
        public static bool NeedUpdateLog = false;
        /// <summary>
        /// Cleared at the end of the first Init pass that reaches that point. Only that pass may
        /// open the real-name window for an unverified player.
        /// </summary>
        private static bool IsFirstInit = true;

        /// <summary>
        /// Number of blocked pending entries SolveMaxPendingEvent counts before it pauses the logic
        /// and shows the quit dialog. With the default of 1, the first pending entry that finds
        /// play denied triggers it.
        /// </summary>
        public static int MaxPendingCount = 1;

        /// <summary>
        /// Until this is true, Update and OnApplicationPause enforce no limits. It is set by Start
        /// on timeout, by Init when server init fails, by CheckRealName when it finishes, and by
        /// CheckRealName's error callback. It is volatile because async continuations write it.
        /// </summary>
        private static volatile bool StartLogic;
        /// <summary>
        /// Set by PauseLogic and cleared by ResumeLogic. While it is set, Update and
        /// OnApplicationPause stop before the play checks.
        /// </summary>
        private static volatile bool isPauseLogic;

        /// <summary>
        /// Raised on every Update tick while play is denied. Each event in this class is invoked
        /// inside try/catch, so a throwing subscriber is logged and does not stop the flow.
        /// </summary>
        public static event Action AdditionEvent;
        /// <summary>
        /// Raised on every Update tick while IsFakeTime reports that the clock went backwards and
        /// NeedCheckFakeTime is set.
        /// </summary>
        public static event Action FakeTimeEvent;

        /// <summary>
        /// Carries the success flag, the message, name, personId and identify type.
        /// VerifyRealNameInfo raises it once per call on every path, validation failures included.
        /// Init subscribes AfterVerifyRealNameResultEvent to it.
        /// </summary>
        public static event Action<(bool,string,string,string, IdentifyType)> VerifyRealNameResultEvent;
        /// <summary>
        /// Receives the configured minute threshold that the remaining play time has just crossed.
        /// </summary>
        public static event Action<int> RemindMinuteEvent;
        /// <summary>
        /// Receives IsInit after each Init pass that gets past server setup without throwing.
        /// </summary>
        public static event Action<bool> InitResultEvent;
        /// <summary>
        /// Raised only on the BraroNia-server path of GetRealNameInfo, with whether the fetch
        /// succeeded.
        /// </summary>
        public static event Action<bool> GetRealNameEvent;

        /// <summary>
        /// Receives the same date value, played time and purchase amount that SetPlayedTime has
        /// just uploaded.
        /// </summary>
        public static event Action<(int, int, float)> SetPlayTimePurchaseDataEvent;
        /// <summary>
        /// Receives the tuple returned from the server by GetPlayedTime.
        /// </summary>
        public static event Action<(int, int, float)> GetPlayTimePurchaseDataEvent;

        /// <summary>
        /// Raised by SetBraroNiaRealNameInfo when the server reports the submission is under
        /// review. Init subscribes SolveMaxPendingEvent to it.
        /// </summary>
        public static event Action EnterPendingEvent;

        /// <summary>
        /// Passed as the parent for every loading window, message and dialog this class opens.
        /// </summary>
        public static object ShowLoadingTransformParent { get; set; }
        public static object ShowLoadingRealNameParent { get; set; }

        /// <summary>
        /// Stored as whole Unix seconds (int) under "_LastLocalTime", so sub-second parts are
        /// dropped. The setter does not save; callers that need persistence call
        /// DataHelper.Instance.Save themselves, as VerifyRealNameInfo does.
        /// </summary>
        public static DateTime LastLocalTime
        {
            get => TimeUtil.ToDateTime(DataHelper.Instance.GetInt("_LastLocalTime", 0));
            set => DataHelper.Instance.SetInt("_LastLocalTime", (int)TimeUtil.Unix(value));
        }

        /// <summary>
        /// Persisted the same way under its own key. CheckHeartBeat uses it to throttle heartbeats
        /// and saves after each update.
        /// </summary>
        public static DateTime LastHeartTime
        {
            get => TimeUtil.ToDateTime(DataHelper.Instance.GetInt("_LastHeartTime", 0));
            set => DataHelper.Instance.SetInt("_LastHeartTime", (int)TimeUtil.Unix(value));
        }

        #region Operation
        /// <summary>
        /// 启动检查
        /// 优先拉取实名SDK;如无实名SDK和获取，调起强制实名界面
        /// </summary>
        public static async Task Start()
        {

            // Races Init against a 15-second delay. If the delay wins, StartLogic is forced on so
            // local limits apply while Init keeps running in the background. If Init wins,
            // StartLogic stays as Init left it.
            var getTask = Init();
            var finishTask = await Task.WhenAny(getTask, Task.Delay(15000));
            if (finishTask != getTask)
            {
                StartLogic = true;
            }

            // Runs after initialization so a minor with locally sourced data gets their remaining
            // modify count refilled before the first Update.
            RefreshChangeCount();
        }

        /// <summary>
        /// 暂停检查逻辑
        /// SDK暂停或者渠道相关
        /// </summary>
        public static void PauseLogic()
        {
            if(NeedUpdateLog)
            {
                LogHelper.Instance.Log($"实名制暂停逻辑");
            }
            // Play time is cut off before the flag is raised, so the time up to the pause is
            // recorded and no further time accrues.
            PlayTimePurchaseData.CutOffTime();
            isPauseLogic = true;
        }

        /// <summary>
        /// 恢复检查逻辑
        /// 渠道暂停恢复类似SDK
        /// </summary>
        public static void ResumeLogic()
        {
            if (NeedUpdateLog)
            {
                LogHelper.Instance.Log($"实名制继续逻辑");
            }
            isPauseLogic = false;
            // Restarts timing only for non-adults, and only when both the total function and the
            // play-time limit are on. Adults are never timed on this path.
            if (!PlayerBirthNameData.IsAdult && RealNameConfig.Config.IsOpenRealNameTotalFunction && RealNameConfig.Config.IsOpenPlayTimeAddition)
            {
                PlayTimePurchaseData.AddPlayTime();
            }
        }

        public static bool IsPauseLogic => isPauseLogic;

        /// <summary>
        /// 打开强制实名界面
        /// </summary>
        public static void Update(int passSeconds)
        {
            // The heartbeat runs first on every tick, whatever the clock state or pause flags.
            CheckHeartBeat();
            // IsFakeTime is evaluated before NeedCheckFakeTime, so LastLocalTime still advances on
            // normal ticks even while the check is disabled.
            if (IsFakeTime() && NeedCheckFakeTime)
            {
                try
                {
                    FakeTimeEvent?.Invoke();
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogError($"FakeTimeEvent Get Err:{e}");
                }

                // A player who may still change their real name is told to re-enter it or restore
                // the clock, and on the BraroNia source also gets the real-name window. Otherwise
                // only the limit window shows the last recorded time.
                if (PlayerBirthNameData.CanChangeRealName)
                {
                    CommonUiUtil.ShowMsg(ShowLoadingTransformParent, string.Format("检测到时间异常，请输入实名信息或者将系统时间恢复到上个记录时间:{0}", LastLocalTime), 4);
                    if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia)
                    {
                        RealNameUiUtil.ShowRealNameWindow("logic");
                    }
                }
                else
                {
                    RealNameUiUtil.ShowPlayAdditionWindow(string.Format("检测到时间异常，请将系统时间恢复到上个记录时间:{0}", LastLocalTime));
                }
            }
            else
            {
                //买量渠道不走服务器，实名信息和计时都来自渠道
                if (NeedUpdateLog)
                {
                    if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel)
                    {
                        LogHelper.Instance.Log($"Update 当前账户：{RealNameSundry.AccountId};当前实名：{PlayerBirthNameData.Data};设备实名：{PlayerBirthNameData.DeviceRealNameData}\n 是否开启流程{StartLogic}，是否暂停逻辑{isPauseLogic}，是否请求到渠道实名={RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel && RealNameWrapper.Wrapper.IsHasChannelRealNameData},是否使用渠道计时：{RealNameConfig.Config.UseChannelTime}");
                    }
                    else
                    {
                        LogHelper.Instance.Log($"Update 当前账户：{RealNameSundry.AccountId};当前实名：{PlayerBirthNameData.Data};设备实名：{PlayerBirthNameData.DeviceRealNameData}\n 是否开启流程{StartLogic}，是否暂停逻辑{isPauseLogic},是否使用渠道计时：{RealNameConfig.Config.UseChannelTime}");
                    }
                }


                // Started without awaiting, and before the pause and start gate, so pending
                // submissions are still polled while the logic is paused or not yet started.
                SolvePending();

                // Refreshed every tick, so a local-sourced minor whose remaining modify count
                // reaches zero is refilled as soon as the local threshold allows.
                RefreshChangeCount();
                // On the channel source, nothing is enforced until the channel has delivered
                // real-name data through OnFetchChannelRealNameDataSuccess.
                if (isPauseLogic || !StartLogic || (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel && !RealNameWrapper.Wrapper.IsHasChannelRealNameData))
                {
                    return;
                }

                // The tuple is (allowed, message, remaining seconds). With the total function off
                // it is always allowed with 86400 seconds.
                var playTimeAdditonResult = CanPlay();
                if (NeedUpdateLog)
                {
                    LogHelper.Instance.Log($"CanPlay {PlayTimePurchaseStrategy.PlayerType} Result {playTimeAdditonResult}");
                }
                // The denied path repeats on every tick: raise AdditionEvent, open the real-name
                // window for unverified players when the function is on, then show the limit
                // window with the strategy's message.
                if (!playTimeAdditonResult.Item1)
                {
                    LogHelper.Instance.Log($"Check {PlayerBirthNameData.PlayerType} PlayTimeAdditon {playTimeAdditonResult.Item2}");
                    //游玩限制
                    try
                    {
                        AdditionEvent?.Invoke();
                    }
                    catch (Exception e)
                    {
                        LogHelper.Instance.LogError($"AdditionEvent Get Err:{e}");
                    }
                    if (RealNameConfig.Config.IsOpenRealNameTotalFunction && !PlayerBirthNameData.IsVerified)
                    {
                        RealNameUiUtil.ShowRealNameWindow("logic");
                    }
                    RealNameUiUtil.ShowPlayAdditionWindow(playTimeAdditonResult.Item2);
                }
                else
                {
                    //提醒游玩时间
                    foreach (var remindMinute in RealNameConfig.Config.RemindMinutes)
                    {
                        if (remindMinute.Item2)
                        {
                            // The threshold is minutes*60+30 seconds. It fires only on the tick
                            // where the remaining time drops past it from at or above. For
                            // example, with entry 5 the threshold is 330: last tick 335 and now
                            // 329 shows "还剩余5分钟" (329/60 in long division is 5).
                            var remainSeconds = remindMinute.Item1 * 60L + 30L;
                            if (lastRemainSecond >= remainSeconds && playTimeAdditonResult.Item3 <= remainSeconds)
                            {
                                //在30秒之内提醒处理
                                CommonUiUtil.ShowMsg(ShowLoadingTransformParent, $"还剩余{playTimeAdditonResult.Item3 / 60}分钟游戏时间，请合理安排游戏时间", 6);
                                try
                                {
                                    RemindMinuteEvent?.Invoke(remindMinute.Item1);
                                }
                                catch (Exception e)
                                {
                                    LogHelper.Instance.LogError($"RemindMinuteEvent Get Err:{e}");
                                }
                            }
                        }
                    }
                    // Kept for the crossing test on the next tick.
                    lastRemainSecond = playTimeAdditonResult.Item3;
                    // When channel timing is used, time comes from OnChannelPlayedTime instead, so
                    // it is not added here as well.
                    if (!PlayerBirthNameData.IsAdult && RealNameConfig.Config.IsOpenRealNameTotalFunction && RealNameConfig.Config.IsOpenPlayTimeAddition && !RealNameConfig.Config.UseChannelTime)
                    {
                        PlayTimePurchaseData.AddPlayTime();
                    }
                }
            }
        }
        /// <summary>
        /// Remaining seconds from the previous evaluated tick. It starts at 0, and every threshold
        /// is at least 30, so no reminder can fire on the first evaluated tick.
        /// </summary>
        private static long lastRemainSecond = 0;

        /// <summary>
        /// 暂停继续时的判断逻辑，用于只有渠道需要判定的逻辑
        /// </summary>
        public static void OnApplicationPause(bool pauseStatus)
        {

            // The same gate as Update: nothing happens while paused, before StartLogic, or on the
            // channel source without channel data.
            if (isPauseLogic || !StartLogic || (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel && !RealNameWrapper.Wrapper.IsHasChannelRealNameData))
            {
                return;
            }

            // For timed non-adults, going to background cuts off the timer and coming back
            // restarts it, so time in the background is not counted.
            if (!PlayerBirthNameData.IsAdult && RealNameConfig.Config.IsOpenRealNameTotalFunction && RealNameConfig.Config.IsOpenPlayTimeAddition)
            {
                if (pauseStatus)
                {
                    PlayTimePurchaseData.CutOffTime();
                }else{
                    PlayTimePurchaseData.AddPlayTime();
                }
            }
        }

        /// <summary>
        /// 退出游戏执行，保存游玩记录到本地
        /// </summary>
        public static void Destroy()
        {
            // Ends the play record for a timed non-adult, passing whether play is still allowed at
            // exit.
            if (!PlayerBirthNameData.IsAdult && RealNameConfig.Config.IsOpenRealNameTotalFunction && RealNameConfig.Config.IsOpenPlayTimeAddition)
            {
                PlayTimePurchaseData.End(CanPlay().Item1);
            }
        }
        #endregion

        /// <summary>
        /// 游玩限制跳转场景或者退出
        /// </summary>
        public static void AdditionGotoSceneOrQuit()
        {
            // An empty scene name means the application quits instead of changing scene.
            if (!string.IsNullOrEmpty(RealNameConfig.Config.AdditionGotoSceneName))
            {
                CommonUiUtil.OnOpenScene(RealNameConfig.Config.AdditionGotoSceneName);
            }
            else
            {
                CommonUiUtil.OnApplicationQuit();
            }
        }

        /// <summary>
        /// 获取当前数据
        /// </summary>
        public static (PlayerType, long,float) GetCurrectData()
        {
            // Asks CanPurchase for a zero amount only to read the remaining allowance, its third
            // item. The visitor window flag defaults to false, so no window opens.
            var playTimeAdditonResult = CanPlay();
            var canPurchase = CanPurchase(0);
            return (PlayerBirthNameData.PlayerType, playTimeAdditonResult.Item3, canPurchase.Item3);
        }

        /// <summary>
        /// 获取当前用户类型
        /// </summary>
        public static PlayerType PlayerType => PlayTimePurchaseStrategy.PlayerType;

        /// <summary>
        /// 是否可以支付，不可支付时可选展示游客实名弹框
        /// </summary>
        public static (bool, string, float) CanPurchase(float purchaseValue, bool isShowVisitorRealNameWindow = false)
        {
            // With the total function off, every purchase is allowed and the remaining allowance
            // is float.MaxValue.
            if (RealNameConfig.Config.IsOpenRealNameTotalFunction)
            {
                var data = PlayTimePurchaseStrategy.CanPurchase(purchaseValue);
                if (!data.Item1)
                {
                    if (isShowVisitorRealNameWindow)
                    {
                        // The real-name window is offered only to a player who is neither verified
                        // nor pending, on the BraroNia source. The purchase limit window follows
                        // in every case where showing was requested.
                        if (!PlayerBirthNameData.IsVerified && !PlayerBirthNameData.IsPending && RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia)
                        {
                            RealNameUiUtil.ShowRealNameWindow("logic");
                        }

                        RealNameUiUtil.ShowPurchaseAdditionWindow(data.Item2);
                    }
                }

                return data;
            }
            else
            {
                return (true, Localization.Instance.GetNetLocalization("realname/allow_purchase", "可支付"), float.MaxValue);
            }


        }

        /// <summary>
        /// 增加游戏内消费的数额
        /// </summary>
        public static void AddPurchase(float purchaseValue, DateTime now = default)
        {
            // default(DateTime) stands for "now" from RealNameSundry.Now, so callers can omit the
            // time.
            now = now == default ? RealNameSundry.Now : now;
            PlayTimePurchaseData.AddPay(purchaseValue, now);
            // For children, when upload is configured, each purchase starts an upload of the day
            // value, today's play time and this month's pay. The upload is not awaited.
            if (RealNameConfig.Config.ChildrenAdditionUploadData.Item1 && PlayerBirthNameData.PlayerType == PlayerType.Children)
            {
               SetPlayedTime(TimeUtil.Subtract2000_01_01Day(now), PlayTimePurchaseData.GetDailyPlayTime(), PlayTimePurchaseData.GetMonthPay());
            }
        }

        /// <summary>
        /// 是否可以继续游玩，不考虑支出
        /// </summary>
        public static (bool, string, long) CanPlay(DateTime now = default)
        {
            if (RealNameConfig.Config.IsOpenRealNameTotalFunction)
            {
                return PlayTimePurchaseStrategy.CanPlay(now);
            }
            else
            {
                // Unlimited fallback: 24 * 3600 = 86400 seconds of remaining play.
                return (true, Localization.Instance.GetNetLocalization("realname/time_not_use_up", "可继续游玩"), 24 * 3600);
            }
        }

        /// <summary>
        /// 账户实名认证，游客不能实名
        /// 渠道实名和服务器实名都从这个接口进行，渠道实名只跳转渠道界面
        /// 扩展新实名需要继承IRealNameVerifyStrategy 然后修改GetRealNameVerifyStrategy
        /// </summary>
        public static async Task<(bool, string)> VerifyRealNameInfo(string name, string personId, IdentifyType identifyType = IdentifyType.IdCard, Action<Exception> expCallback = null)
        {
            // "\r\n" is removed before "\n", so a Windows line break disappears as a whole. A lone
            // "\r" is left in place.
            name = name.Replace("\r\n", "").Replace("\n", "");
            personId = personId.Replace("\r\n", "").Replace("\n", "");
            // Captured before verification so a Visitor becoming Children can be detected
            // afterwards and trigger an upload.
            var earlyPlayerType = PlayerBirthNameData.PlayerType;
            // The default failure result; each branch below overwrites it.
            var result = ValueTuple.Create(false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail", "设置实名失败"));
            // On the channel source this only opens the channel's window and reports failure. The
            // real data arrives later through OnFetchChannelRealNameDataSuccess.
            if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel)
            {
                //在这里跳转一下渠道实名
                RealNameUiUtil.ShowRealNameWindow("logic");
                result = ValueTuple.Create(false, Localization.Instance.GetNetLocalization("realname/try_open_channel_realname_window", "尝试打开渠道实名界面"));
            }
            else if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia)
            {

                // Server checking needs network, and this is tested before the fields so an
                // offline player sees the network message first.
                if (RealNameConfig.Config.RealNameVerifyType == RealNameVerifyType.ServerCheck && !CommonWrapper.Wrapper.IsNetworkReachability)
                {
                    result = ValueTuple.Create(false, Localization.Instance.GetNetLocalization("realname/open_net", "请先连接互联网再进行操作"));
                }
                else if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(name))
                {
                    result = ValueTuple.Create(false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail1", "设置实名失败:请填写有效的姓名"));
                }
                else if (string.IsNullOrEmpty(personId) || string.IsNullOrWhiteSpace(personId))
                {
                    result = ValueTuple.Create(false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail2", "设置实名失败:请填写有效的证件信息"));
                }
                else
                {
                    // Bridges the dialog buttons to an awaitable result. TrySetResult is used so
                    // only the first button or callback to answer decides the result.
                    var tcs = new TaskCompletionSource<(bool, string)>();
                    Action verifyAction = () =>
                    {
                        // Shows loading, runs the configured verify strategy, hands its result to
                        // the awaiting caller, then hides loading.
                        Action action1 = async () =>
                        {
                            CommonUiUtil.ShowLoadingWindow(ShowLoadingTransformParent, 3, "");
                            result = await IRealNameVerifyStrategy.VerifyRealName(name, personId, identifyType);
                            tcs.TrySetResult(result);
                            CommonUiUtil.HideLoadingWindow(ShowLoadingTransformParent);
                        };
                        // Backs out: resolves with a prompt to re-enter the details, without
                        // verifying.
                        Action action2 = () =>
                        {
                            tcs.TrySetResult(ValueTuple.Create(false, Localization.Instance.GetNetLocalization("realname/set_real_name_agin", "请重新输入实名信息")));
                        };
                        // A minor must confirm a dialog listing the restrictions first. The listed
                        // text depends on whether children may pay at all.
                        if (IsChild(name, personId, identifyType))
                        {
                            var tips = RealNameConfig.Config.CanChildrenPay ? "\n<color=#fecd1a>只能在周五、周六、周日和法定节假日的20时至21时进行游戏\n其他时段不可进行游戏\n未满8周岁的用户不可进行游戏充值\n8-15岁，单次充值限额50元，每月限额200元\n16-17岁，单次充值限额100元，每月限额400元</color>\n"
                                : "\n<color=#fecd1a>只能在周五、周六、周日和法定节假日的20时至21时进行游戏\n其他时段不可进行游戏\n不可进行游戏充值</color>\n";
                            CommonUiUtil.ShowNewDialogWindow(ShowLoadingTransformParent, Localization.Instance.GetNetLocalization("cloudsave/confirm_child_info", "未成年人将受到如下限制"), Localization.Instance.GetNetLocalization("cloudsave/confirm_child_info_content", tips), ("再思考一下", action2), ("继续实名", action1), CommonUiUtil.DialogOption.Center);
                        }
                        else
                        {
                            action1();
                        }
                    };

                    // While a previous submission is still pending, the player chooses between
                    // waiting for it and submitting again.
                    if (PlayerBirthNameData.IsPending)
                    {
                        CommonUiUtil.ShowNewDialogWindow(ShowLoadingTransformParent, Localization.Instance.GetNetLocalization("cloudsave/tishi", "提示"), Localization.Instance.GetNetLocalization("cloudsave/confirm_pending_content", "当前正在实名中，建议耐心等待实名结果，确定要重新实名吗？"), ("等待结果", async () =>
                        {
                            // If the fetch fails, the caller gets the waiting message at once. The
                            // later TrySetResult then has no effect.
                            Action<Exception> action = exp =>
                            {
                                tcs.TrySetResult((false, Localization.Instance.GetNetLocalization("realname/wait_pending_finish", "等待实名结果返回中。")));
                            };
                            await GetRealNameInfo(action);
                            // Closes the real-name window only when the fetch shows the review has
                            // finished. The caller still receives a failure-style waiting message
                            // either way.
                            if (!PlayerBirthNameData.IsPending)
                            {
                                RealNameUiUtil.HideRealNameWindow();
                            }

                            tcs.TrySetResult((false, Localization.Instance.GetNetLocalization("realname/wait_pending_finish", "等待实名结果返回中")));
                        }), ("重新实名", verifyAction), CommonUiUtil.DialogOption.Center);
                    }
                    else
                    {

                        verifyAction();
                    }

                    // Suspends until one of the dialog paths or the strategy sets the result.
                    result = await tcs.Task;
                }
            }

            var nowPlayerType = PlayerBirthNameData.PlayerType;
            // Visitor turned Children: upload today's play time and this month's pay so the server
            // starts from the local totals.
            if (earlyPlayerType == PlayerType.Visitor && nowPlayerType == PlayerType.Children && RealNameConfig.Config.ChildrenAdditionUploadData.Item1)
            {
                var now = RealNameSundry.Now;
                SetPlayedTime(TimeUtil.Subtract2000_01_01Day(now), PlayTimePurchaseData.GetDailyPlayTime(now), PlayTimePurchaseData.GetMonthPay());
            }
            try
            {
                VerifyRealNameResultEvent?.Invoke((result.Item1,result.Item2,name,personId,identifyType));
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError($"VerifyRealNameResultEvent GiveAwardEvent Get Err:{e}");
            }
            // The result message is shown on every path, whether it succeeded or failed.
            CommonUiUtil.ShowMsg(ShowLoadingTransformParent, result.Item2, 4);
            // On success LastLocalTime is reset to now and saved, so the next IsFakeTime compares
            // from here and an earlier backwards clock is no longer flagged. Adults are cut off
            // from timing.
            if (result.Item1)
            {
                //计时和尝试次数处理
                LastLocalTime = RealNameSundry.Now;
                DataHelper.Instance.Save();
                if (PlayerBirthNameData.IsAdult)
                {
                    PlayTimePurchaseData.CutOffTime();
                }
                // Keeps the larger of the two ages: RealAge 17 with MaxCacheAge 16 gives 17, while
                // RealAge 15 with MaxCacheAge 16 leaves 16.
                PlayerBirthNameData.MaxCacheAge = PlayerBirthNameData.RealAge > PlayerBirthNameData.MaxCacheAge ? PlayerBirthNameData.RealAge : PlayerBirthNameData.MaxCacheAge;
            }

            return result;
        }

        /// <summary>
        /// 处理设备实名和账号实名
        /// </summary>
        public static async Task DealDeviceAndAccountRealName()
        {
            // This four-part gate is shared with SolveCopy and TrySolveDeviceRealName2Account:
            // BraroNia source, BraroNia account logged in, total function on, and copying not
            // limited.
            if (RealNameConfig.Config.RealNameInfoFrom == RealName.Config.RealNameInfoFrom.BraroNia
                                && RealNameWrapper.Wrapper.BraroNiaAccountHasLogin
                                && RealNameConfig.Config.IsOpenRealNameTotalFunction
                                && !RealNameConfig.Config.LimitRealNameDataCopy)
            {

                Task<(bool, string)> accountRealNameTask;
                // A verified adult account needs no fetch, so a ready (true, empty) result stands
                // in for the task.
                if (!PlayerBirthNameData.IsVerified || !PlayerBirthNameData.IsAdult)
                {
                    LogHelper.Instance.Log($"获取账号实名 {PlayerBirthNameData.Data},是否验证过{PlayerBirthNameData.IsVerified} 当前是否是成年人{PlayerBirthNameData.IsAdult}");
                    accountRealNameTask = GetRealNameInfo(null, false);
                }
                else
                {
                    accountRealNameTask = Task.FromResult<(bool, string)>((true, string.Empty));
                }


                Task<(bool, string)> deviceRealNameTask;
                // The device record is fetched under the same rule, testing the device's own
                // verification but the player's adult state.
                if (!PlayerBirthNameData.DeviceRealNameData.GetIsVerified() || !PlayerBirthNameData.IsAdult)
                {
                    LogHelper.Instance.Log($"获取设备实名 {PlayerBirthNameData.DeviceRealNameData},是否验证过{PlayerBirthNameData.DeviceRealNameData.GetIsVerified()} 当前是否是成年人{PlayerBirthNameData.IsAdult}");
                    deviceRealNameTask = GetDeviceRealNameInfo(null, false);
                }
                else
                {
                    deviceRealNameTask = Task.FromResult<(bool, string)>((true, string.Empty));
                }
                // Both fetches run at once. The awaits below only read results that are already
                // complete.
                await Task.WhenAll(accountRealNameTask, deviceRealNameTask);
                var accountRealNameInfoResult = await accountRealNameTask;
                var deviceRealNameInfoResult = await deviceRealNameTask;
                LogHelper.Instance.Log($"{RealNameWrapper.Wrapper.Uid}账号实名{PlayerBirthNameData.Data}\n" +
                    $"{CommonWrapper.Wrapper.ChannelName_DeviceId}设备实名{PlayerBirthNameData.DeviceRealNameData}");
                // A successful account fetch closes the window and reconciles the two records.
                // Otherwise the device's data is offered to the account.
                if (accountRealNameInfoResult.Item1)
                {
                    RealNameUiUtil.HideRealNameWindow();
                    SolveCopy();
                }
                else
                {
                    await TrySolveDeviceRealName2Account();
                }

                // For children, when upload is configured, server play and pay history is merged
                // into local data.
                if (RealNameConfig.Config.ChildrenAdditionUploadData.Item1 && PlayerBirthNameData.PlayerType == PlayerType.Children)
                {
                    await GetHistoryPlayTimePurchaseData();
                }
            }
        }

        /// <summary>
        /// 处理实名的复制流程
        /// 用于账户实名的最终处理，和本地未验证年龄的继续处理
        /// </summary>
        internal static void SolveCopy()
        {
            if (RealNameConfig.Config.RealNameInfoFrom == RealName.Config.RealNameInfoFrom.BraroNia
                                && RealNameWrapper.Wrapper.BraroNiaAccountHasLogin
                                && RealNameConfig.Config.IsOpenRealNameTotalFunction
                                && !RealNameConfig.Config.LimitRealNameDataCopy)
            {
                // A larger BirthUnix means a later birth, so a younger person. The device record
                // is overwritten when it is unverified or younger than the account: account 100
                // and device 200 makes the device take the account's name and birth.
                if (!PlayerBirthNameData.DeviceRealNameData.GetIsVerified() ||
                    PlayerBirthNameData.DeviceRealNameData.GetIsVerified() && PlayerBirthNameData.DeviceRealNameData.BirthUnix > PlayerBirthNameData.Data.BirthUnix)
                {
                    LogHelper.Instance.Log("实名年龄：账号比设备大，覆盖设备实名制信息");
                    PlayerBirthNameData.DeviceRealNameData.Name = PlayerBirthNameData.Data.Name;
                    PlayerBirthNameData.DeviceRealNameData.BirthUnix = PlayerBirthNameData.Data.BirthUnix;
                    PlayerBirthNameData.DeviceRealNameData.IsCopy = true;
                    PlayerBirthNameData.Save();
                }

                // The reverse copy needs IsSolveDeviceWithAccountCopy. After the first block has
                // run the two births are equal, so at most one direction applies per call.
                if (PlayerBirthNameData.DeviceRealNameData.GetIsVerified() && PlayerBirthNameData.DeviceRealNameData.BirthUnix < PlayerBirthNameData.Data.BirthUnix && RealNameConfig.Config.IsSolveDeviceWithAccountCopy)
                {
                    LogHelper.Instance.Log("实名年龄：设备比账号大，覆盖账号实名制信息");
                    PlayerBirthNameData.Data.Name = PlayerBirthNameData.DeviceRealNameData.Name;
                    PlayerBirthNameData.Data.BirthUnix = PlayerBirthNameData.DeviceRealNameData.BirthUnix;
                    PlayerBirthNameData.Data.IsCopy = true;
                    PlayerBirthNameData.Save();
                }
            }
        }

        /// <summary>
        /// Gives the account real-name data from the device when the account has none. The device
        /// must be verified, and the route depends on where its data came from.
        /// </summary>
        internal static async Task TrySolveDeviceRealName2Account()
        {

            if (RealNameConfig.Config.RealNameInfoFrom == RealName.Config.RealNameInfoFrom.BraroNia
                                && RealNameWrapper.Wrapper.BraroNiaAccountHasLogin
                                && RealNameConfig.Config.IsOpenRealNameTotalFunction
                                && !RealNameConfig.Config.LimitRealNameDataCopy)
            {
                if (PlayerBirthNameData.DeviceRealNameData.GetIsVerified())
                {
                    // Server-sourced device data that is not under review is bound server-side.
                    // The device key is the source and the current account is the target.
                    if (PlayerBirthNameData.DeviceRealNameData.DataFrom == DataFrom.BraroNiaServer && !PlayerBirthNameData.DeviceRealNameData.PendingData.Item1)
                    {
                        var setHashResult = await SetRealNameInfoByAccountIdOrDeviceId(PlayerBirthNameData.DeviceRealNameDataKey);
                        LogHelper.Instance.Log($"提交设备{CommonWrapper.Wrapper.ChannelName_DeviceId}实名信息{PlayerBirthNameData.DeviceRealNameData}到北星账号{RealNameWrapper.Wrapper.Uid}\n结果{setHashResult}");
                    }
                    else if (PlayerBirthNameData.DeviceRealNameData.DataFrom == DataFrom.Local)
                    {
                        //如果本地验证认为成年那么顺延
                        LogHelper.Instance.Log("实名年龄：没有账号实名，有本地验证的账号实名，覆盖账号实名制信息");
                        PlayerBirthNameData.Data.Name = PlayerBirthNameData.DeviceRealNameData.Name;
                        PlayerBirthNameData.Data.BirthUnix = PlayerBirthNameData.DeviceRealNameData.BirthUnix;
                        PlayerBirthNameData.Data.IsCopy = true;
                        PlayerBirthNameData.Save();
                    }
                }
            }
        }

        /// <summary>
        /// 重置实名更改次数
        /// </summary>
        private static void RefreshChangeCount()
        {
            // Only for the BraroNia source, and only for a non-adult who cannot change their name
            // and has zero modifications left.
            if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia
                && !PlayerBirthNameData.CanChangeRealName && !PlayerBirthNameData.IsAdult && PlayerBirthNameData.Data.RemainModifyTimes == 0)
            {
                // Locally sourced data is refilled to threshold minus changes already used. For
                // example, threshold 3 with 1 change gives 2. The guard and Math.Max keep the
                // value non-negative before the uint cast.
                if (PlayerBirthNameData.Data.DataFrom == DataFrom.Local && RealNameSundry.LocalCheckChangedCount < RealNameConfig.Config.LocalCheckThreshold.Item2)
                {
                    PlayerBirthNameData.Data.RemainModifyTimes = (uint)System.Math.Max(0,RealNameConfig.Config.LocalCheckThreshold.Item2 - RealNameSundry.LocalCheckChangedCount);
                    PlayerBirthNameData.Save();
                }
            }
        }

        /// <summary>
        /// 是否是中国公民未成年，是的情况下才展示游戏内消费的具体规则
        /// </summary>
        private static bool IsChild(string name, string personId, IdentifyType identifyType)
        {
            // Decides only whether the minor warning dialog is shown. Any input that cannot be
            // judged counts as not a child.
            if (!NeedWarChild)
            {
                return false;
            }

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(personId) || string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(personId))
            {
                return false;
            }

            var result = false;
            try
            {
                switch (identifyType)
                {
                    case IdentifyType.IdCard:
                        // ID cards are judged only for names without spaces, Latin letters, digits
                        // or underscores. Age comes from the birth encoded in the ID and is
                        // compared with AgeOfAdult.
                        if (!name.Contains(" ") && !Regex.IsMatch(name, @"[A-Za-z_0-9]+"))
                        {
                            var birthInfo = RealNameSundry.GetIDCardBirthUnix(personId);
                            if(birthInfo.Item1)
                            {
                                result = RealNameSundry.GetAge(TimeUtil.ToDateTime(birthInfo.Item2)) < RealNameConfig.Config.AgeOfAdult;
                            }
                        }
                        
                        break;
                    case IdentifyType.BirthDay:
                        // BirthDay input is expected as year/month/day split on '/'. Age is the
                        // year difference only: born in year Y, now Y+17, with AgeOfAdult 18 gives
                        // 17 < 18, a child.
                        var personIdSplit = personId.Split('/');
                        if (personIdSplit.Length == 3)
                        {
                            var birth = new DateTime(int.Parse(personIdSplit[0]), int.Parse(personIdSplit[1]),
                                int.Parse(personIdSplit[2]));
                            result = (RealNameSundry.Now.Year - birth.Year) >= 0 &&
                                     (RealNameSundry.Now.Year - birth.Year) < RealNameConfig.Config.AgeOfAdult;
                        }

                        break;
                }
            }
            catch
            {
                //不处理
            }

            return result;
        }

        /// <summary>
        /// 获取实名信息
        /// 一个角色一个实名
        /// 游客不需要实名后又当角色
        /// </summary>
        public static Task<(bool, string)> GetRealNameInfo(Action<Exception> expCallback = null, bool isShowMsg = true)
        {
            // The account form: looks up the current account id and fills
            // PlayerBirthNameData.Data.
            return GetRealNameInfo(RealNameSundry.AccountId.Item2, PlayerBirthNameData.Data, expCallback, isShowMsg);
        }

        public static Task<(bool, string)> GetDeviceRealNameInfo(Action<Exception> expCallback = null, bool isShowMsg = true)
        {
            // The device form: looks up the channel device id and fills DeviceRealNameData.
            return GetRealNameInfo(CommonWrapper.Wrapper.ChannelName_DeviceId, PlayerBirthNameData.DeviceRealNameData, expCallback,isShowMsg);
        }

        /// <summary>
        /// Fetches real-name data for the given id into the given record. Both the server and
        /// channel sources return (success, localized message).
        /// </summary>
        public static async Task<(bool, string)> GetRealNameInfo(string accountIdOrDeviceId, PlayerBirthNameData data, Action<Exception> expCallback = null, bool isShowMsg = true)
        {

            var result = new ValueTuple<bool, string>();
            if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia)
            {
                if (isShowMsg)
                {
                    CommonUiUtil.ShowLoadingWindow(ShowLoadingTransformParent, 3, "");
                }
                // Init returns at once when already initialized, so this only ensures the server
                // endpoint is set.
                await Init();
                var getRealNameInfoResult = await RealNameApi.Instance.GetRealNameInfo(accountIdOrDeviceId, expCallback);
                LogHelper.Instance.Log($"GetRealNameInfo {getRealNameInfoResult}");
                if (getRealNameInfoResult.Item1 == Err.Succ)
                {
                    // Server tuple layout as used here: Item2 birth, Item3 remaining
                    // modifications, Item4 hash, Item5 name, Item6 still-pending flag.
                    data.Name = getRealNameInfoResult.Item5;
                    data.BirthUnix = getRealNameInfoResult.Item2;
                    data.RealNameNetHash = getRealNameInfoResult.Item4;
                    data.RemainModifyTimes = getRealNameInfoResult.Item3;
                    data.DataFrom = DataFrom.BraroNiaServer;
                    data.IsCopy = false;
                    // The record was pending and the server no longer says so: the review passed,
                    // so the player is told and logic paused by the pending dialog resumes.
                    if (data.PendingData.Item1)
                    {
                        if (!getRealNameInfoResult.Item6)
                        {
                            CommonUiUtil.ShowMsg(ShowLoadingTransformParent, "实名中信息认证成功", 4);
                            ResumeLogic();
                        }
                    }

                    // PendingData is (still pending, original submit time kept, last check time
                    // set to now). SolvePending throttles its polls on the third item.
                    data.PendingData = (getRealNameInfoResult.Item6, data.PendingData.Item2,TimeUtil.Unix(RealNameSundry.Now));
                    PlayerBirthNameData.Save();
                    result = (true, Localization.Instance.GetNetLocalization("realname/get_real_name_success", "获取实名成功"));
                }
                else if (getRealNameInfoResult.Item1 == Err.NotFound)
                {
                    // NotFound while pending means the review failed or the attempt limit was hit,
                    // so the record is cleared and the player is asked to verify again.
                    if (data.PendingData.Item1)
                    {
                        //实名超过次数或者信息审核未通过，清空实名信息
                        data.ClearData();
                        PlayerBirthNameData.Save();
                        CommonUiUtil.ShowMsg(ShowLoadingTransformParent, "实名中信息认证失败，请重新进行实名认证", 4);
                    }

                    result = (false, Localization.Instance.GetNetLocalization("realname/get_real_name_fail", "获取实名失败"));
                }
                else
                {
                    result = (false, Localization.Instance.GetNetLocalization("realname/get_real_name_fail", "获取实名失败"));
                }

                if (isShowMsg)
                {
                    CommonUiUtil.HideLoadingWindow(ShowLoadingTransformParent);
                }

                try
                {
                    GetRealNameEvent?.Invoke(result.Item1);
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogError($"GetRealNameEvent Get Err:{e}");
                }
            }
            else if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel)
            {
                // Channel source: success if data has already arrived. Otherwise a request is sent
                // and failure returned; the data comes back through
                // OnFetchChannelRealNameDataSuccess.
                if (RealNameWrapper.Wrapper.IsHasChannelRealNameData)
                {
                    //这里可以不回调，触发时，渠道会回调
                    result = (true, Localization.Instance.GetNetLocalization("realname/already_get_channel_realname", "已经获取渠道实名信息"));
                }
                else
                {
                    RealNameWrapper.Wrapper.RequesetChannelRealName();
                    result = (false, Localization.Instance.GetNetLocalization("realname/getting_channel_realname", "正在获取渠道实名信息"));
                }
            }
            // With neither source configured, the result stays default, false with a null message.
            if (isShowMsg)
            {
                CommonUiUtil.ShowMsg(ShowLoadingTransformParent, result.Item2, 4);
            }

            return result;
        }

        /// <summary>
        /// 设置实名信息
        /// </summary>
        internal static async Task<(bool, string)> SetBraroNiaRealNameInfo(string name, string personId, string accountIdOrDeviceId, PlayerBirthNameData data, bool isForce = false, Action<Exception> expCallback = null)
        {
            // Submits name and ID to the server for the given id. On success it fills the given
            // record and reconciles account and device copies.
            var result = new ValueTuple<bool, string>();

            if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel)
            {
                //这只打开实名界面，但返回实名失败
                RealNameUiUtil.ShowRealNameWindow("logic");
                result = (false, Localization.Instance.GetNetLocalization("realname/try_open_channel_realname_window", "尝试打开渠道实名界面"));
            }
            else if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia)
            {
                await Init();
                var setRealNameResult =
                    await RealNameApi.Instance.SetRealNameInfo(name, personId, accountIdOrDeviceId, isForce, expCallback);
                // Success fills the record from the same tuple layout as GetRealNameInfo, then
                // SolveCopy aligns account and device after the save.
                if (setRealNameResult.Item1 == Err.Succ)
                {
                    data.Name = setRealNameResult.Item5;
                    data.BirthUnix = setRealNameResult.Item2;
                    data.RealNameNetHash = setRealNameResult.Item4;
                    data.RemainModifyTimes = setRealNameResult.Item3;
                    data.DataFrom = DataFrom.BraroNiaServer;
                    data.IsCopy = false;
                    PlayerBirthNameData.Save();
                    //修正账户实名信息
                    SolveCopy();
                    result = (true, Localization.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));
                }
                else if (setRealNameResult.Item1 == Err.NRIC_invalid)
                {
                    result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail_invalid", "设置实名失败:请使用有效的身份证信息"));
                }
                else if (setRealNameResult.Item1 == Err.Too_Fast_To_Request)
                {
                    result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_Operate_too_often", "设置实名失败:操作频繁，请稍后重试"));
                }
                else if (setRealNameResult.Item1 == Err.NRIC_not_match)
                {
                    result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_NRIC_not_match", "设置实名失败:请使用有效的身份证信息"));
                }
                else if (setRealNameResult.Item1 == Err.ThirdPartyException)
                {
                    result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail_third_party_err", "设置实名失败:第三方服务异常，请稍后重试"));
                }
                else if (setRealNameResult.Item1 == Err.ChangeRealNameInfoReachLimit)
                {
                    PlayerBirthNameData.Data.RemainModifyTimes = setRealNameResult.Item3;
                    PlayerBirthNameData.Save();
                    result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail_Change_times_max", "设置实名失败:更改次数已达上限"));
                    if (!PlayerBirthNameData.IsVerified)
                    {
                        await GetRealNameInfo(expCallback, false);
                    }

                    RealNameUiUtil.HideRealNameWindow();

                }
                else if (setRealNameResult.Item1 == Err.RealNameIdCodePendding)
                {
                    //已经提交审核
                    var nowUnix = TimeUtil.Unix(RealNameSundry.Now);
                    PlayerBirthNameData.Data.PendingData = (true, nowUnix,nowUnix);
                    PlayerBirthNameData.Save();
                    //延迟4秒，尝索获取实名信息
                    await Task.Delay(4000);
                    await GetRealNameInfo(accountIdOrDeviceId, data, null, false);
                    RealNameUiUtil.HideRealNameWindow();
                    try
                    {
                        EnterPendingEvent?.Invoke();
                    }
                    catch (Exception e)
                    {
                        LogHelper.Instance.LogError($"EnterPendingEvent Err {e}");
                    }
                    result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_pending", "实名认证中"));
                }
                else
                {
                    result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail", "设置实名失败"));
                }
            }

            return result;
        }
        /// <summary>
        /// 当单机模式实名后，关联账户实名或者重装实名，设置账户实名
        /// </summary>
        public static Task<(bool, string)> SetRealNameInfoByAccountIdOrDeviceId(string fromAccountIdOrDeviceId, Action<Exception> expCallback = null)
        {
            // The account form: the copied data lands in PlayerBirthNameData.Data.
            return SetRealNameInfoByAccountIdOrDeviceId(fromAccountIdOrDeviceId, PlayerBirthNameData.Data, expCallback);
        }
        /// <summary>
        /// 当单机模式实名后，关联账户实名或者重装实名，设置账户实名
        /// </summary>
        public static async Task<(bool, string)> SetRealNameInfoByAccountIdOrDeviceId(string fromAccountIdOrDeviceId,PlayerBirthNameData data, Action<Exception> expCallback = null)
        {
            await Init();
            var setRealNameInfoByHashResult = await RealNameApi.Instance.SetRealNameInfoByAccountIdOrDeviceId(fromAccountIdOrDeviceId, RealNameSundry.AccountId.Item2, expCallback);
            ValueTuple<bool,string> result;
            if (setRealNameInfoByHashResult.Item1 == Err.Succ)
            {

                data.Name = setRealNameInfoByHashResult.Item4;
                data.BirthUnix = setRealNameInfoByHashResult.Item2;
                data.IsCopy = false;
                data.RealNameNetHash = 0;
                data.RemainModifyTimes = setRealNameInfoByHashResult.Item3;
                data.DataFrom = DataFrom.BraroNiaServer;
                PlayerBirthNameData.Save();
                result = (true, Localization.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));
            }
            else
            {
                result = (false, Localization.Instance.GetNetLocalization("realname/set_real_name_fail", "设置实名失败"));
            }

            CommonUiUtil.ShowMsg(ShowLoadingTransformParent, result.Item2, 4);
            return result;
        }
        
        /// <summary>
        /// Uploads the day value, played time and purchase amount for the current account, then
        /// raises SetPlayTimePurchaseDataEvent with the same values.
        /// </summary>
        public static async Task SetPlayedTime(int date, int playedTime, float purchaseAmount, Action<Exception> expCallback = null)
        {
            await Init();
            await RealNameApi.Instance.SetPlayedTime(RealNameSundry.AccountId.Item2, date, playedTime, purchaseAmount, expCallback);
            try
            {
                SetPlayTimePurchaseDataEvent?.Invoke((date, playedTime, purchaseAmount));
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError($"SetPlayTimePurchaseDataEvent Get Err:{e}");
            }
        }

        /// <summary>
        /// Returns (day value, played time, purchase amount) from the server.
        /// GetHistoryPlayTimePurchaseData merges it into local data.
        /// </summary>
        public static async Task<(int, int, float)> GetPlayedTime(Action<Exception> expCallback = null)
        {
            await Init();
            var result = await RealNameApi.Instance.GetPlayedTime(RealNameSundry.AccountId.Item2, expCallback);
            try
            {
                GetPlayTimePurchaseDataEvent?.Invoke(result);
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError($"GetPlayTimePurchaseDataEvent Get Err:{e}");
            }
            return result;
        }
        #region Init

        /// <summary>
        /// A public setter, so outside code can mark the agent uninitialized and make the next Init
        /// run again.
        /// </summary>
        public static bool IsInit { get=>isInit; set=>isInit = value; }

        private static volatile bool isInit;
        /// <summary>
        /// 初始化，无端调用
        /// </summary>
        public static async Task Init(params object[] data)
        {
            // Runs the whole body only while not initialized; later calls return straight away.
            if (!IsInit)
            {
                try
                {
                    var initLoginResult = true;
                    LogHelper.Instance.Log("RealNameAgent init  start");
                    var realNameSvr = IPUtil.ParseToIP_Port(RealNameConfig.Config.DefaultRealNameSvr);
                    var (ip, port) = realNameSvr;
                    // A configured real-name server is used directly as the Base server and counts
                    // as initialized, with no network round trip.
                    if (ip != null || port != 0)
                    {
                        BaseApi.Instance.SetSvrData(BaseApi.ServerType.Base, realNameSvr);
                        EasyRealNameAgent.IsInit = true;
                    }
                    else
                    {
                        // Without it, the login server is either picked at random from the default
                        // list or initialized over the network when no login IP is known yet.
                        if (CommonConfig.Config.IsUseDefaultServerIP)
                        {
                            var serverString = CommonConfig.Config.DefaultLoginIPs[
                                new Random().Next(0, CommonConfig.Config.DefaultLoginIPs.Count)];
                            var (defaultIp, defaultPort) = IPUtil.ParseToIP_Port(serverString);
                            LogHelper.Instance.Log($"初始化登录服为 {(defaultIp, defaultPort)}");
                            BaseApi.Instance.SetSvrData(BaseApi.ServerType.Login, (defaultIp, defaultPort));
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(BaseApi.Instance.LoginIP))
                            {
                                initLoginResult = await BaseApi.Instance.Init(BaseApi.ServerType.Login, false);
                            }
                        }

                        // The Base init receives true when login init failed, and is retried once
                        // with true if the first attempt fails.
                        var sdkResult = await BaseApi.Instance.Init(BaseApi.ServerType.Base, !initLoginResult);
                        if (!sdkResult)
                        {
                            LogHelper.Instance.Log($"RealNameAgent init fix initLoginResult {initLoginResult} initSdkResult{sdkResult}");
                            LogHelper.Instance.Log($"cannot get sdk from {BaseApi.Instance.LoginIP}:{BaseApi.Instance.LoginPort}");
                            sdkResult = await BaseApi.Instance.Init(BaseApi.ServerType.Base, true);
                        }

                        LogHelper.Instance.Log($"RealNameAgent init end initLoginResult {initLoginResult} initSdkResult{sdkResult}");
                        EasyRealNameAgent.IsInit = sdkResult;
                    }

                    // On success CheckRealName pulls data and then sets StartLogic. On failure
                    // StartLogic is set here, so local limits still apply.
                    if (isInit)
                    {
                        await CheckRealName();
                    }
                    else
                    {
                        StartLogic = true;
                    }

                    // Only the first pass prompts an unverified player, on the BraroNia source or
                    // once channel data is present.
                    if (IsFirstInit)
                    {
                        if (RealNameConfig.Config.IsOpenRealNameTotalFunction)
                        {
                            //实名开关打开
                            if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia ||
                                (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel && RealNameWrapper.Wrapper.IsHasChannelRealNameData))
                            {
                                if (!PlayerBirthNameData.IsVerified)
                                {
                                    RealNameUiUtil.ShowRealNameWindow("logic");
                                }
                            }
                        }
                    }

                    IsFirstInit = false;
                    try
                    {
                        InitResultEvent?.Invoke(IsInit);
                    }
                    catch (Exception e)
                    {
                        LogHelper.Instance.LogError($"InitResultEvent Get Err:{e}");
                    }
                    //初始化失败后会再次初始化，先移除再添加，避免重复订阅
                    RealNameWrapper.OnAccountLoginSuccess -= OnAccountLoginSuccess;
                    RealNameWrapper.OnAccountLoginSuccess += OnAccountLoginSuccess;
                    RealNameWrapper.OnDownloadSuccess -= OnDownloadSuccess;
                    RealNameWrapper.OnDownloadSuccess += OnDownloadSuccess;

                    RealNameWrapper.OnChannelLoginSuccess -= OnChannelLogin;
                    RealNameWrapper.OnChannelLoginSuccess += OnChannelLogin;
                    RealNameWrapper.OnFetchChannelRealNameDataSuccess -= OnFetchChannelRealNameDataSuccess;
                    RealNameWrapper.OnFetchChannelRealNameDataSuccess += OnFetchChannelRealNameDataSuccess;
                    RealNameWrapper.OnChannelVisitorAddition -= OnChannelVisitorAddition;
                    RealNameWrapper.OnChannelVisitorAddition += OnChannelVisitorAddition;
                    RealNameWrapper.OnChannelPlayedTime -= OnChannelPlayedTime;
                    RealNameWrapper.OnChannelPlayedTime += OnChannelPlayedTime;

                    // The agent's own handlers follow the same remove-then-add pattern, so
                    // repeated Init passes leave each handler subscribed once.
                    EnterPendingEvent -= SolveMaxPendingEvent;
                    EnterPendingEvent += SolveMaxPendingEvent;
                    VerifyRealNameResultEvent -= AfterVerifyRealNameResultEvent;
                    VerifyRealNameResultEvent += AfterVerifyRealNameResultEvent;

                    //删除数据
                    PlayerBirthNameData.RemoveOldData();
                    // Keeps play and purchase records for every stored real-name key, plus either
                    // the shared default key or the current account, depending on
                    // IsSavePlayTimePurchaseSingle.
                    PlayTimePurchaseData.RemoveOldData(PlayerBirthNameData.AllData.Select(x=>x.Key).Append(RealNameConfig.Config.IsSavePlayTimePurchaseSingle ? "DefaultPlayTimePurchaseData" : RealNameSundry.AccountId.Item2).ToArray());
                }
                catch (Exception e)
                {
                    // Exceptions are logged and swallowed, so callers awaiting Init carry on.
                    LogHelper.Instance.LogError($"初始化报错{e}");
                }
            }
        }

        /// <summary>
        /// 用于进行静默式拉取实名(渠道sdk渠道实名，或者服务器获取实名)
        /// 获取当前实名年龄来实名节日节假日超费拦截和体现，然后返回逻辑开关。
        /// 处理不同地方的实名数据重现
        /// </summary>
        private static async Task CheckRealName()
        {
            if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.Channel)
            {
                // Channel source: requests real-name data at start only when configured and none
                // has arrived.
                if (RealNameConfig.Config.NeedRequestRealNameOnInit && !RealNameWrapper.Wrapper.IsHasChannelRealNameData)
                {
                    RealNameWrapper.Wrapper.RequesetChannelRealName();
                }
            }
            else if (RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia)
            {
                if (RealNameConfig.Config.IsOpenRealNameTotalFunction)
                {
                    //实名开关打开
                    if (!PlayerBirthNameData.IsAdult)
                    {
                        //如果非成年才检查和获取实名信息
                        var oldData = PlayerBirthNameData.Data.Clone() as PlayerBirthNameData;
                        await GetRealNameInfo(exp => { StartLogic = true; }, false);
                        // If the record held before the fetch was verified and older (smaller
                        // BirthUnix), it is restored: old 100 against fetched 200 brings 100 back.
                        if(oldData != null && oldData.GetIsVerified() && oldData.BirthUnix < PlayerBirthNameData.Data.BirthUnix)
                        {
                            oldData.CopyTo(PlayerBirthNameData.Data);
                            PlayerBirthNameData.Save();
                        }

                        // A logged-in but unverified account fetches the device record when it is
                        // not adult, then tries to move device data to the account.
                        if (RealNameWrapper.Wrapper.BraroNiaAccountHasLogin && !PlayerBirthNameData.IsVerified)
                        {
                            if (!PlayerBirthNameData.DeviceRealNameData.GetIsAdult())
                            {
                                await GetDeviceRealNameInfo(isShowMsg: true);
                            }
                            await TrySolveDeviceRealName2Account();
                        }

                        if (RealNameConfig.Config.ChildrenAdditionUploadData.Item1 && PlayerBirthNameData.PlayerType == PlayerType.Children)
                        {
                            await GetHistoryPlayTimePurchaseData();
                        }
                    }
                }
            }

            // Reached on every source, so the limit checks start once CheckRealName finishes.
            StartLogic = true;
        }

        /// <summary>
        /// Merges server history into local data. A value is only raised, so local progress is
        /// never lowered.
        /// </summary>
        public static async Task GetHistoryPlayTimePurchaseData()
        {
            if (RealNameConfig.Config.ChildrenAdditionUploadData.Item1 && PlayerBirthNameData.PlayerType == PlayerType.Children)
            {
                var getPlayTimePurchaseData = await GetPlayedTime();
                var now = RealNameSundry.Now;
                //游戏时长
                if (PlayerBirthNameData.PlayerType == PlayerType.Children)
                {
                    var reportDay = TimeUtil.Add2000_01_01Day(getPlayTimePurchaseData.Item1);
                    LogHelper.Instance.Log($"未成年曾经上报的实名数据是否是同一天 {TimeUtil.StartOfDay(reportDay) == TimeUtil.StartOfDay(now)} 本地时长缓存{PlayTimePurchaseData.GetDailyPlayTime(now)}， 是否是同一个月 {reportDay.Year == now.Year && reportDay.Month == now.Month} 本地支付缓存{PlayTimePurchaseData.GetMonthPay()}");
                    // Play time is merged only when the reported day is today. For example, server
                    // 1800 against local 1200 sets local to 1800, while local 2000 is kept.
                    if (TimeUtil.StartOfDay(reportDay) == TimeUtil.StartOfDay(now))
                    {
                        if (PlayTimePurchaseData.GetDailyPlayTime(now) < getPlayTimePurchaseData.Item2)
                        {
                            PlayTimePurchaseData.SetPlayTime(getPlayTimePurchaseData.Item2);
                        }
                    }

                    // Monthly pay is merged only when the report is in the current year and month,
                    // taking the larger amount.
                    if (reportDay.Year == now.Year && reportDay.Month == now.Month)
                    {
                        if (PlayTimePurchaseData.GetMonthPay() < getPlayTimePurchaseData.Item3)
                        {
                            PlayTimePurchaseData.SetMonthPay(getPlayTimePurchaseData.Item3);
                        }
                    }
                }
            }
        }

        #region 计时计算
        /// <summary>
        /// Cached strategy, rebuilt whenever the player's type differs from the cached one, for
        /// example after a Visitor becomes Children.
        /// </summary>
        private static IPlayTimePurchaseStrategy PlayTimePurchaseStrategy
        {
            get
            {
                if (_playTimePurchaseStrategy == null ||
                    _playTimePurchaseStrategy.PlayerType != PlayerBirthNameData.PlayerType)
                {
                    _playTimePurchaseStrategy = GetPlayTimePurchaseStrategy(PlayerBirthNameData.PlayerType);
                }

                return _playTimePurchaseStrategy;
            }
        }

        private static IPlayTimePurchaseStrategy _playTimePurchaseStrategy;

        /// <summary>
        /// 获取玩家对应的计算时
        /// </summary>
        private static IPlayTimePurchaseStrategy GetPlayTimePurchaseStrategy(PlayerType playerType)
        {
            LogHelper.Instance.Log($"GetPlayTimePurchaseStrategy {playerType}");
            switch (playerType)
            {
                case PlayerType.Visitor:
                    return new VisitorStrategy();
                case PlayerType.Children:
                    return new Children20210901Strategy();
                case PlayerType.Adult:
                    return new AdultStrategy();
            }

            return new AdultStrategy();
        }

        /// <summary>
        /// Cached verify strategy, rebuilt when the configured verify type changes at run time.
        /// </summary>
        private static IRealNameVerifyStrategy IRealNameVerifyStrategy
        {
            get
            {
                if (_iRealNameVerifyStrategy == null ||
                    _iRealNameVerifyStrategy.RealNameVerifyType != RealName.Config.RealNameConfig.Config.RealNameVerifyType)
                {
                    _iRealNameVerifyStrategy = GetRealNameVerifyStrategy(RealName.Config.RealNameConfig.Config.RealNameVerifyType);
                }

                return _iRealNameVerifyStrategy;
            }
        }
        /// <summary>
        /// 获取实名策略
        /// </summary>
        private static IRealNameVerifyStrategy GetRealNameVerifyStrategy(RealNameVerifyType realNameVerifyType)
        {
            LogHelper.Instance.Log($"GetRealNameVerifyStrategy {realNameVerifyType}");
            switch (realNameVerifyType)
            {
                case RealNameVerifyType.ClientCheck:
                    return new ClientCheckStrategy();
                case RealNameVerifyType.NotCheck:
                    return new NotCheckStrategy();
                case RealNameVerifyType.ServerCheck:
                    return new ServerCheckStrategy();
            }

            return new NotCheckStrategy();
        }


        private static IRealNameVerifyStrategy _iRealNameVerifyStrategy;
        #endregion 

        /// <summary>
        /// 检查心跳
        /// </summary>
        private static void CheckHeartBeat()
        {

            // HeartBeatData is (enabled, interval in minutes). With an interval of 5, a gap of 6
            // minutes sends a heartbeat. A negative gap, meaning the clock moved back, also sends
            // one.
            if (RealNameConfig.Config.HeartBeatData.Item1)
            {
                var now = RealNameSundry.Now;
                var subTime = now - LastHeartTime;
                //超限或者非法
                if (subTime.TotalMinutes < 0 || subTime.TotalMinutes >= RealNameConfig.Config.HeartBeatData.Item2)
                {
                    LogHelper.Instance.Log($"执行心跳，上次心跳{LastHeartTime.ToString(TimeUtil.EnCultureInfo)}");
                    RealNameApi.Instance.HeartBeat(RealNameSundry.AccountId.Item2);
                    // The time is saved right away, so the throttle holds across restarts.
                    LastHeartTime = now;

                    DataHelper.Instance.Save();
                }
            }
        }

        /// <summary>
        /// 解决实名中状态
        /// </summary>
        private static async Task SolvePending()
        {
            // Polls a pending submission at most once per PendingRequestInterval minutes, for
            // example every 120 seconds when the interval is 2. A negative gap also polls.
            if (PlayerBirthNameData.IsPending)
            {
                //本地实名积极请求
                var between = TimeUtil.Unix(RealNameSundry.Now) - PlayerBirthNameData.Data.PendingData.Item3;
                if (between <0 || between > RealNameConfig.Config.PendingRequestInterval * 60)
                {
                    // The check time is stamped and saved before the request, so ticks that run
                    // while the request is in flight do not start another poll.
                    PlayerBirthNameData.Data.PendingData = (PlayerBirthNameData.Data.PendingData.Item1, PlayerBirthNameData.Data.PendingData.Item2,TimeUtil.Unix(RealNameSundry.Now));
                    PlayerBirthNameData.Save();
                    await GetRealNameInfo(isShowMsg: false);
                }
            }
        }

        /// <summary>
        /// Stores the uid, then starts reconciling account and device data without awaiting it.
        /// </summary>
        private static void OnAccountLoginSuccess(string uid)
        {
            RealNameWrapper.Wrapper.Uid = uid;
            DealDeviceAndAccountRealName();
        }

        /// <summary>
        /// Starts the same reconciliation after a download, without awaiting it.
        /// </summary>
        private static void OnDownloadSuccess()
        {
            DealDeviceAndAccountRealName();
        }
        /// <summary>
        /// 渠道账户登录回调
        /// </summary>
        private static void OnChannelLogin(string channelUid)
        {
            //渠道实名
            RealNameWrapper.Wrapper.ChannelUid = channelUid;
        }

        /// <summary>
        /// Any callback marks channel data as present, which opens Update's channel gate.
        /// Unverified data clears the record.
        /// </summary>
        private static void OnFetchChannelRealNameDataSuccess(bool isVerified, string getRealName, long birthUnix)
        {
            RealNameWrapper.Wrapper.IsHasChannelRealNameData = true;
            if (isVerified)
            {
                PlayerBirthNameData.Data.Name = getRealName;
                PlayerBirthNameData.Data.BirthUnix = birthUnix;
                PlayerBirthNameData.Data.DataFrom = DataFrom.Channel;
            }
            else
            {
                PlayerBirthNameData.Clear();
            }

            PlayerBirthNameData.Save();

            // Children under active limits with upload configured pull server history. The task is
            // not awaited.
            if (PlayerBirthNameData.PlayerType == PlayerType.Children && RealNameConfig.Config.IsOpenRealNameTotalFunction && RealNameConfig.Config.IsOpenPlayTimeAddition && RealNameConfig.Config.ChildrenAdditionUploadData.Item1)
            {
                GetHistoryPlayTimePurchaseData();
            }
        }

        private static void OnChannelVisitorAddition()
        {
            // Sets recorded play time to 3601 seconds, one second over an hour, then shows the
            // visitor limit window.
            PlayTimePurchaseData.SetPlayTime(3601);
            RealNameUiUtil.ShowPlayAdditionWindow("游客游玩时间已到，请实名后继续游玩");
        }

        private static void OnChannelPlayedTime(int playSeconds)
        {
            // Channel-side timing replaces the local play time with the channel's seconds.
            PlayTimePurchaseData.SetPlayTime(playSeconds);
        }

        /// <summary>
        /// 解决实名进入实名中限制游玩检查，只在检测时生效
        /// </summary>
        private static void SolveMaxPendingEvent()
        {
            // Counts pending entries that find play denied for a player who can still change their
            // name. Once the count reaches MaxPendingCount, logic is paused and only a quit dialog
            // is offered.
            LogHelper.Instance.Log($"SolveMaxPendingEvent {PlayerBirthNameData.CanChangeRealName}");
            if (PlayerBirthNameData.CanChangeRealName)
            {
                var playTimeAdditonResult = CanPlay();
                if (!playTimeAdditonResult.Item1)
                {
                    if (++currectPendingCount >= MaxPendingCount)
                    {
                        NeedCheckFakeTime = false;
                        //游玩限制
                        PauseLogic();
                        CommonUiUtil.ShowNewDialogWindow(
                            ShowLoadingTransformParent, "提示",
                            "请等待到实名结果后再进入游戏，" + playTimeAdditonResult.Item2,
                            ("退出游戏", () =>
                            {
                                CommonUiUtil.OnApplicationQuit();
                                EasyRealNameAgent.ResumeLogic();
                                NeedCheckFakeTime = true;
                            }), option: CommonUiUtil.DialogOption.Normal);

                    }
                }
            }

        }
        private static int currectPendingCount = 0;

        /// <summary>
        /// 监听实名结果，进行后续处理
        /// </summary>
        private static void AfterVerifyRealNameResultEvent((bool, string, string, string, IdentifyType) result)
        {
            if (result.Item1)
            {
                if (PlayerBirthNameData.CanChangeRealName)
                {
                    var playTimeAdditonResult = CanPlay();
                    if (!playTimeAdditonResult.Item1)
                    {
                        NeedCheckFakeTime = false;
                        //未成年游玩限制
                        PauseLogic();
                        CommonUiUtil.ShowNewDialogWindow(
                            ShowLoadingTransformParent, "提示",
                            playTimeAdditonResult.Item2,
                            ("退出游戏", () =>
                            {
                                CommonUiUtil.OnApplicationQuit();
                                EasyRealNameAgent.ResumeLogic();
                                NeedCheckFakeTime = true;
                            }), option: CommonUiUtil.DialogOption.Normal);

                    }
                }
            }
        }
        #endregion

        #region fake

        public static bool IsFakeTime()
        {
            // Only non-adults on the BraroNia source with the total function on are checked;
            // everyone else gets false.
            if (RealNameConfig.Config.IsOpenRealNameTotalFunction && !PlayerBirthNameData.IsAdult && RealNameConfig.Config.RealNameInfoFrom == Config.RealNameInfoFrom.BraroNia)
            {
                var now = Sundry.RealNameSundry.Now;
                // A backwards clock returns true without touching LastLocalTime: last 1000 with
                // now 940 gives -60, so the check keeps firing each tick until the clock passes
                // the stored time or a successful verification resets it.
                if ((now - LastLocalTime).TotalSeconds < 0)
                {
                    return true;
                }

                // A normal clock advances the stored time, without saving; a later save elsewhere
                // persists it.
                LastLocalTime = now;
            }

            return false;
        }
        #endregion

    }

}
