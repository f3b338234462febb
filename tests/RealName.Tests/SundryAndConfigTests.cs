/*
 * Tests the helpers in RealNameSundry, the config hooks, RealNameUiUtil, and the Throttle
 * extension on play records. Most tests call TestEnv.Reset first so the config, clock and handlers
 * start from defaults. Several of these members are static, so tests that change them restore them
 * in finally or with another Reset. No server is involved; results are read straight from the
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BraroNia.RealName.Config;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.Sundry;
using BraroNia.RealName.UI;
using BraroNia.RealName.Wrapper;
using BraroNia.Utils;
using Xunit;

namespace BraroNia.RealName.Tests
{
    public class SundryAndConfigTests
    {
        /// <summary>
        /// Each bad id differs from the valid one in the single respect its comment names. All
        /// failures give the same reason, and success gives an empty one.
        /// </summary>
        [Theory]
        [InlineData(TestEnv.AdultId, true)]
        [InlineData("110101198001010011", false)] // 校验码错误
        [InlineData("990101198001010017", false)] // 省份错误
        [InlineData("11010119800101001A", false)] // 非数字
        [InlineData("110101198013010012", false)] // 出生日期错误
        public void CheckIDCard18_ChecksDigitsProvinceDateAndCheckCode(string id, bool valid)
        {
            TestEnv.Reset();
            Assert.Equal(valid, RealNameSundry.CheckIDCard18(id, out var reason));
            Assert.Equal(valid ? "" : "身份证格式错误", reason);
        }

        /// <summary>
        /// The cases vary the province, the date and the length of 15-digit ids.
        /// </summary>
        [Theory]
        [InlineData("110101800101001", true)]
        [InlineData("990101800101001", false)]
        [InlineData("110101801301001", false)]
        [InlineData("11010180010100", false)]
        public void CheckIdCardForm_Checks15DigitIdsAndLength(string id, bool valid)
        {
            TestEnv.Reset();
            CultureInfo.CurrentCulture = new CultureInfo("zh-CN"); // 15 位日期 yy-MM-dd 按中文区域解析
            Assert.Equal(valid, RealNameSundry.CheckIdCardForm(id, out _));
        }

        [Fact]
        public void GetIDCardBirthUnix_AndGetAge_CountFromTheBirthday()
        {
            TestEnv.Reset();
            CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
            // Birth times come back as Unix seconds. An id that fails the check code yields
            // success false.
            Assert.Equal(new DateTime(2014, 6, 15), RealNameSundry.GetIDCardBirthUnix(TestEnv.Child12Id).unix.ToDateTime());
            Assert.Equal(new DateTime(1980, 1, 1), RealNameSundry.GetIDCardBirthUnix("110101800101001").unix.ToDateTime());
            Assert.False(RealNameSundry.GetIDCardBirthUnix("110101198001010011").success);

            // Age rises only on the birthday itself: one day before it the count is 11, and on it
            // the count is 12. A birth of DateTime.MaxValue gives 0 rather than a negative age.
            RealNameSundry.Now = new DateTime(2026, 6, 14);
            Assert.Equal(11, RealNameSundry.GetAge(new DateTime(2014, 6, 15)));
            RealNameSundry.Now = new DateTime(2026, 6, 15);
            Assert.Equal(12, RealNameSundry.GetAge(new DateTime(2014, 6, 15)));
            Assert.Equal(0, RealNameSundry.GetAge(DateTime.MaxValue));
        }

        [Fact]
        public void Holidays_IncludeConfiguredDays_AndMakeUpWorkdaysAreNotVacation()
        {
            TestEnv.Reset();
            // The configured lists mark a holiday day as vacation and a make-up Saturday as a
            // workday. A normal Monday is not a special workday.
            Assert.True(RealNameSundry.IsVacationSpecial(new DateTime(2022, 10, 7, 20, 30, 0)));
            Assert.False(RealNameSundry.IsVacationSpecial(new DateTime(2022, 10, 8, 20, 30, 0)));
            Assert.True(RealNameSundry.IsWorkdaySpecial(new DateTime(2022, 10, 8, 20, 30, 0)));
            Assert.False(RealNameSundry.IsWorkdaySpecial(new DateTime(2022, 10, 10, 20, 30, 0)));

            // A plain Saturday counts as vacation only when IsWeekendDayAsVocation is on. A
            // make-up workday Sunday stays non-vacation even then.
            RealNameSundry.Now = new DateTime(2026, 12, 12, 10, 0, 0);
            Assert.False(RealNameSundry.IsVacation);
            RealNameConfig.Config.IsWeekendDayAsVocation = true;
            Assert.True(RealNameSundry.IsVacation);
            RealNameSundry.Now = new DateTime(2022, 10, 9, 10, 0, 0); // 调休的周日
            Assert.False(RealNameSundry.IsVacation);
        }

        [Fact]
        public void AccountId_FollowsLogin_AndRaisesOnSwitchAccount()
        {
            TestEnv.Reset();
            var switches = new List<(AccountFrom, string)>();
            // With no uid logged in, the account is the device id prefixed with the channel name.
            Assert.Equal((AccountFrom.DeviceId, "Test_" + BraroNia.Common.CommonWrapper.Wrapper.DeviceId), RealNameSundry.AccountId);
            // Only the new account is recorded from each switch.
            RealNameWrapper.OnSwitchAccount = (from, to) => switches.Add(to);

            RealNameWrapper.Wrapper.Uid = "u42";
            Assert.Equal((AccountFrom.BraroNiaUid, "u42"), RealNameSundry.AccountId);
            // Reading AccountId twice raises OnSwitchAccount only once, so a switch is reported
            // only when the account differs from the last one read.
            Assert.Equal((AccountFrom.BraroNiaUid, "u42"), RealNameSundry.AccountId);
            Assert.Equal(new[] { (AccountFrom.BraroNiaUid, "u42") }, switches);
        }

        [Fact]
        public void Config_DefaultHooks_AndSetConfigNeedsForce()
        {
            // OnGetDefaultConfig lets a hook edit each new default config. It is removed in
            // finally so later Reset calls get the plain default.
            Action<RealNameConfig> hook = c => c.AgeOfAdult = 20;
            RealNameConfig.OnGetDefaultConfig += hook;
            try
            {
                Assert.Equal(20, RealNameConfig.GetDefaultConfig().AgeOfAdult);
            }
            finally
            {
                RealNameConfig.OnGetDefaultConfig -= hook;
            }

            var config = TestEnv.Reset();
            // SetConfig without force keeps the current config, while passing true replaces it.
            // The final Reset restores the test config.
            Assert.Equal(3, config.ChildrenPlayDayLimit.Count);
            RealNameConfig.SetConfig(new RealNameConfig());
            Assert.Same(config, RealNameConfig.Config);
            var other = new RealNameConfig();
            RealNameConfig.SetConfig(other, true);
            Assert.Same(other, RealNameConfig.Config);
            TestEnv.Reset();
        }

        [Fact]
        public void UiUtil_FixesTextBeforeTheWindow_AndSwallowsHandlerErrors()
        {
            TestEnv.Reset();
            // The Fix events rewrite the text before the window events fire, so the recorder sees
            // the prefixed text. The broken handler throws inside ShowRealNameWindow, yet the call
            // returns and the hide handler still runs.
            Func<string, string> fixPlay = msg => "[play]" + msg;
            Func<string, string> fixPurchase = msg => "[buy]" + msg;
            Action<string> broken = _ => throw new InvalidOperationException();
            RealNameUiUtil.FixPlayAdditionTextEvent += fixPlay;
            RealNameUiUtil.FixPurchaseAdditionTextEvent += fixPurchase;
            RealNameUiUtil.ShowRealNameWindowEvent += broken;
            var hidden = 0;
            Action onHide = () => hidden++;
            RealNameUiUtil.HideRealNameWindowEvent += onHide;
            try
            {
                using (var ui = new UiRecorder())
                {
                    RealNameUiUtil.ShowPlayAdditionWindow("a");
                    RealNameUiUtil.ShowPurchaseAdditionWindow("b");
                    RealNameUiUtil.ShowRealNameWindow("menu");
                    RealNameUiUtil.HideRealNameWindow();
                    Assert.Contains("play:[play]a", ui.Windows);
                    Assert.Contains("purchase:[buy]b", ui.Windows);
                    Assert.Equal(1, hidden);
                }
            }
            finally
            {
                RealNameUiUtil.FixPlayAdditionTextEvent -= fixPlay;
                RealNameUiUtil.FixPurchaseAdditionTextEvent -= fixPurchase;
                RealNameUiUtil.ShowRealNameWindowEvent -= broken;
                RealNameUiUtil.HideRealNameWindowEvent -= onHide;
            }
        }

        [Fact]
        public void Throttle_GroupsRecordsWithinTheDayInterval()
        {
            // Records join a group while their start is within the given number of days of the
            // group's first start. Days 0 and 2 share a group, day 3 starts a new one, and day 10
            // starts another. An empty list gives no groups.
            const long day = 24 * 3600;
            var records = new List<PlayedTimeData>
            {
                new PlayedTimeData(0, 10), new PlayedTimeData(2 * day, 2 * day + 10),
                new PlayedTimeData(3 * day, 3 * day + 10), new PlayedTimeData(10 * day, 10 * day + 10),
            };
            var groups = records.Throttle(2);
            Assert.Equal(new[] { 2, 1, 1 }, groups.ConvertAll(g => g.Count));
            Assert.Equal(3 * day, groups[1][0].StartUnix);
            Assert.Empty(new List<PlayedTimeData>().Throttle(2));
        }
    }
}
