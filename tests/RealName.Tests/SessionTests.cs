/*
 * Covers the running session: play time counted by Update, application pause and logic pause, the
 * fake-clock check, the exit scene, reloading saved records, and channel mode. Time is driven by
 * setting RealNameSundry.Now through At, which keeps the day fixed and moves only the hour and
 * minute. Update is given the seconds that passed. Events are subscribed before the actions and
 * removed in finally, because they are static and shared with later tests. UiRecorder collects the
 * windows opened in the meantime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BraroNia.RealName.Config;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.Sundry;
using BraroNia.RealName.Wrapper;
using BraroNia.Utils;
using Xunit;

namespace BraroNia.RealName.Tests
{
    public class SessionTests
    {
        private static void At(int hour, int minute) => RealNameSundry.Now = new DateTime(2026, 12, 11, hour, minute, 0);

        [Fact]
        public async Task GameLoop_CountsPlayTime_Reminds_AndStopsAtTheLimit()
        {
            TestEnv.Reset();
            TestEnv.SetBirth(TestEnv.Child12Id);
            At(20, 20);
            await EasyRealNameAgent.Start();
            var reminds = new List<int>();
            var additions = 0;
            Action<int> onRemind = reminds.Add;
            Action onAddition = () => additions++;
            EasyRealNameAgent.RemindMinuteEvent += onRemind;
            EasyRealNameAgent.AdditionEvent += onAddition;
            try
            {
                using (var ui = new UiRecorder())
                {
                    // The first Update after Start at 20:20 sets the baseline, so the 1200 seconds
                    // passed by 20:40 count in full.
                    EasyRealNameAgent.Update(1);
                    At(20, 40);
                    EasyRealNameAgent.Update(1200);
                    Assert.Equal(1200, PlayTimePurchaseData.GetDailyPlayTime());
                    At(20, 50);
                    EasyRealNameAgent.Update(600);
                    // Pausing at 20:50 and resuming at 20:52 leaves those 120 seconds uncounted.
                    // The day total becomes 1800 from the earlier Updates plus only 180 of the 300
                    // passed by 20:55, which is 1980.
                    EasyRealNameAgent.OnApplicationPause(true);
                    At(20, 52);
                    EasyRealNameAgent.OnApplicationPause(false);
                    At(20, 55);
                    EasyRealNameAgent.Update(300);
                    Assert.Equal(1800 + 180, PlayTimePurchaseData.GetDailyPlayTime());

                    // PauseLogic stops counting entirely, so the 120 seconds to 20:57 leave the
                    // total at 1980. ResumeLogic restarts counting, and Reset also calls it.
                    EasyRealNameAgent.PauseLogic();
                    At(20, 57);
                    EasyRealNameAgent.Update(120);
                    Assert.Equal(1980, PlayTimePurchaseData.GetDailyPlayTime());
                    EasyRealNameAgent.ResumeLogic();

                    // At 21:00 the minor's window ends. Reminders have fired at 10 and 5 minutes
                    // left, once each, and the addition event and the play window fire once.
                    At(21, 0);
                    EasyRealNameAgent.Update(180);
                    Assert.Equal(new[] { 10, 5 }, reminds);
                    Assert.Equal(1, additions);
                    Assert.Contains(ui.Windows, w => w.StartsWith("play:根据国家新闻出版署规定"));
                }
            }
            finally
            {
                EasyRealNameAgent.RemindMinuteEvent -= onRemind;
                EasyRealNameAgent.AdditionEvent -= onAddition;
            }

            // Destroy closes and saves the current session. After the cache is dropped, the day
            // total read back from disk is unchanged.
            EasyRealNameAgent.Destroy();
            Assert.Null(PlayTimePurchaseData.Data.CurrectPlayTime);
            PlayTimePurchaseData.AllData = null;
            Assert.Equal(1980, PlayTimePurchaseData.GetDailyPlayTime());
        }

        [Fact]
        public void Update_DetectsAFakeClock()
        {
            TestEnv.Reset();
            TestEnv.SetBirth(TestEnv.Child12Id);
            var fakes = 0;
            Action onFake = () => fakes++;
            EasyRealNameAgent.FakeTimeEvent += onFake;
            try
            {
                using (var ui = new UiRecorder())
                {
                    // The first Update stores 20:40 as the last local time. Moving the clock back
                    // to 20:30 makes the next Update treat the clock as faked, because Reset
                    // turned NeedCheckFakeTime on.
                    At(20, 40);
                    EasyRealNameAgent.Update(1);
                    Assert.Equal(0, fakes);
                    At(20, 30);
                    EasyRealNameAgent.Update(1);
                    Assert.Equal(1, fakes);
                    Assert.True(EasyRealNameAgent.IsFakeTime());
                    Assert.Equal(new[] { "realname:logic" }, ui.Windows); // 本地实名还能修改：请重新实名
                }
            }
            finally
            {
                EasyRealNameAgent.FakeTimeEvent -= onFake;
            }
        }

        [Fact]
        public void AdditionGotoSceneOrQuit_OpensTheConfiguredScene()
        {
            // The scene switch is observed through console output, so Console.Out is swapped and
            // then restored in finally.
            TestEnv.Reset(c => c.AdditionGotoSceneName = "Lobby");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                EasyRealNameAgent.AdditionGotoSceneOrQuit();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Lobby", output.ToString());
        }

        [Fact]
        public async Task SavedRecords_AreReadBackOnTheNextStart()
        {
            // Queues one answer line on Console.In for the verification flow.
            TestEnv.Reset(input: "2\n");
            RealNameSundry.Now = TestEnv.Friday2030;
            Assert.True((await EasyRealNameAgent.VerifyRealNameInfo("李四", TestEnv.Child12Id)).Item1);
            EasyRealNameAgent.AddPurchase(30);
            // With the launch time at 20:30, adding play time at 20:30 and again at 20:40 stores a
            // 600-second session.
            PlayedTimeData.ThisTimeLaunchUnix = TestEnv.Friday2030.Unix();
            PlayTimePurchaseData.AddPlayTime();
            At(20, 40);
            PlayTimePurchaseData.AddPlayTime();
            EasyRealNameAgent.Destroy();

            // 下次启动：缓存清空，从磁盘读回
            PlayerBirthNameData.AllData = null;
            PlayTimePurchaseData.AllData = null;
            // The launch time is cleared as well, as on a fresh process.
            PlayedTimeData.ThisTimeLaunchUnix = 0;
            await EasyRealNameAgent.Start();

            Assert.Equal(PlayerType.Children, EasyRealNameAgent.PlayerType);
            // The name is not read back as entered; the saved record holds a masked value.
            Assert.Equal("***", PlayerBirthNameData.Data.Name);
            Assert.Equal(30f, PlayTimePurchaseData.GetMonthPay());
            Assert.Equal(600, PlayTimePurchaseData.GetLastGameTime());
            At(20, 45);
            // An Update after the restart leaves the last game time at the 600 read from disk.
            EasyRealNameAgent.Update(1);
            Assert.Equal(600, PlayTimePurchaseData.GetLastGameTime());

            // With the cap at one record, RemoveOldData keeps only the record of the current
            // account. The static cap is restored in finally.
            PlayerBirthNameData.MaxSaveDataCount = 1;
            try
            {
                At(20, 50);
                RealNameWrapper.Wrapper.Uid = "another";
                PlayerBirthNameData.Data.Name = "王五";
                PlayerBirthNameData.RemoveOldData();
                Assert.Equal(new[] { "another" }, PlayerBirthNameData.AllData.Keys);
            }
            finally
            {
                PlayerBirthNameData.MaxSaveDataCount = 15;
            }
        }

        [Fact]
        public async Task ChannelMode_TakesLoginRealNameAndPlayTimeFromTheChannel()
        {
            // In channel mode, verification does not bind locally; it opens the real-name window
            // and leaves the result to the channel callbacks.
            TestEnv.Reset(c => c.RealNameInfoFrom = RealNameInfoFrom.Channel);
            RealNameSundry.Now = TestEnv.Friday2030;
            await EasyRealNameAgent.Start();
            using (var ui = new UiRecorder())
            {
                Assert.Equal((false, "尝试打开渠道实名界面"), await EasyRealNameAgent.VerifyRealNameInfo("李四", TestEnv.Child12Id));
                Assert.Equal(new[] { "realname:logic" }, ui.Windows);

                // The channel uid is prefixed with the channel name set in TestEnv.Init.
                RealNameWrapper.OnChannelLoginSuccess("c1");
                Assert.Equal((AccountFrom.ChannelUid, "Test_c1"), RealNameSundry.AccountId);
                RealNameWrapper.OnFetchChannelRealNameDataSuccess(true, "李四", RealNameSundry.GetIDCardBirthUnix(TestEnv.Child12Id).unix);
                Assert.Equal(PlayerType.Children, EasyRealNameAgent.PlayerType);
                Assert.Equal(DataFrom.Channel, PlayerBirthNameData.Data.DataFrom);

                // Play time reported by the channel is taken as the day total.
                RealNameWrapper.OnChannelPlayedTime(1200);
                Assert.Equal(1200, PlayTimePurchaseData.GetDailyPlayTime());
                RealNameWrapper.OnChannelVisitorAddition();
                Assert.Contains("play:游客游玩时间已到，请实名后继续游玩", ui.Windows);

                // A callback with false turns the player back into a visitor.
                RealNameWrapper.OnFetchChannelRealNameDataSuccess(false, null, 0);
                Assert.Equal(PlayerType.Visitor, EasyRealNameAgent.PlayerType);
            }
        }
    }
}
