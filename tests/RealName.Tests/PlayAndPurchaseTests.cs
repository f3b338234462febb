/*
 * Checks the play and purchase gates of EasyRealNameAgent for visitors, minors and adults. Each
 * test calls TestEnv.Reset first, which installs a fresh config, clears saved data and resets the
 * clock. Then TestEnv.SetBirth writes a local birth record and RealNameSundry.Now pins the time.
 * That order matters because Reset would undo the other two steps. Results are compared as tuples
 * of the allowed flag, the message, and the remaining seconds or remaining amount.
 */
using System;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.Sundry;
using Xunit;

namespace BraroNia.RealName.Tests
{
    public class PlayAndPurchaseTests
    {
        [Fact]
        public void Visitor_CannotPlayOrPay_AndIsShownTheWindows()
        {
            TestEnv.Reset();
            // With no birth record the player is a visitor, so CanPlay must refuse with zero
            // seconds left.
            Assert.Equal((false, "请先实名再进行游戏", 0L), EasyRealNameAgent.CanPlay());
            using (var ui = new UiRecorder())
            {
                // The second argument makes the refusal also open windows. UiRecorder captures the
                // real-name window opened from logic, then the purchase window carrying the same
                // message.
                Assert.Equal((false, "请先实名再进行充值", 0f), EasyRealNameAgent.CanPurchase(6, true));
                Assert.Equal(new[] { "realname:logic", "purchase:请先实名再进行充值" }, ui.Windows);
            }

            // Turning off the play-time addition, or the whole feature, lets a visitor through.
            // Each switch is checked on its own after a fresh Reset.
            TestEnv.Reset(c => c.IsOpenPlayTimeAddition = false);
            Assert.True(EasyRealNameAgent.CanPlay().Item1);
            TestEnv.Reset(c => c.IsOpenRealNameTotalFunction = false);
            Assert.True(EasyRealNameAgent.CanPurchase(1000).Item1);
        }

        /// <summary>
        /// The cases cover a Friday, a Sunday and a Monday evening, a holiday weekday, and a
        /// make-up workday Saturday from the configured holiday lists. Remaining seconds count down
        /// to 21:00: 20:30 leaves 1800 and 20:59 leaves 60, while 21:00 itself and 19:59 fall
        /// outside the window.
        /// </summary>
        [Theory]
        [InlineData("2026-12-11 20:30", true, 1800)] // 周五
        [InlineData("2026-12-13 20:59", true, 60)] // 周日
        [InlineData("2026-12-11 21:00", false, 0)]
        [InlineData("2026-12-11 19:59", false, 0)]
        [InlineData("2026-12-14 20:30", false, 0)] // 周一
        [InlineData("2022-10-05 20:30", true, 1800)] // 国庆假期的周三
        [InlineData("2022-10-08 20:30", false, 0)] // 调休上班的周六
        public void Minor_PlaysOnlyFridayToSundayAndHolidays_From20To21(string now, bool canPlay, long remained)
        {
            TestEnv.Reset();
            TestEnv.SetBirth(TestEnv.Child12Id);
            RealNameSundry.Now = DateTime.Parse(now);
            var result = EasyRealNameAgent.CanPlay();
            Assert.Equal((canPlay, remained), (result.Item1, result.Item3));
            // Only refusals carry the regulator notice; the text of an allowed result is not
            // checked.
            if (!canPlay)
            {
                Assert.StartsWith("根据国家新闻出版署规定", result.Item2);
            }
        }

        [Fact]
        public void Minor_PendingOrWithoutTheAddition_AndAdult_Rules()
        {
            // With CanPendingPlay off, a pending verification blocks play and payment instead of
            // letting the player continue.
            TestEnv.Reset(c => c.CanPendingPlay = false);
            TestEnv.SetBirth(TestEnv.Child12Id);
            RealNameSundry.Now = TestEnv.Friday2030;
            // Marks the saved record as pending verification before the gates are asked.
            PlayerBirthNameData.Data.PendingData = (true, 0, 0);
            // 已加载的多语言表不能把实名中的原因换成其他提示
            BraroNia.Localize.Localization.Instance.NetTable["realname/time_not_use_up"] = "可继续游玩";
            BraroNia.Localize.Localization.Instance.NetTable["realname/children_cannot_purchase"] = "未成年人不可进行充值";
            var pendingPlay = EasyRealNameAgent.CanPlay();
            Assert.Equal((false, "当前实名中，请耐心等待实名结果后再进入游戏"), (pendingPlay.Item1, pendingPlay.Item2));
            var pendingPay = EasyRealNameAgent.CanPurchase(1);
            Assert.Equal((false, "当前实名中，请耐心等待实名结果后再进行充值"), (pendingPay.Item1, pendingPay.Item2));

            // With the addition off, a minor may play on a weekday morning that is otherwise
            // outside the window.
            TestEnv.Reset(c => c.IsOpenPlayTimeAddition = false);
            TestEnv.SetBirth(TestEnv.Child12Id);
            RealNameSundry.Now = new DateTime(2026, 12, 14, 10, 0, 0);
            Assert.True(EasyRealNameAgent.CanPlay().Item1);

            TestEnv.Reset();
            TestEnv.SetBirth(TestEnv.AdultId);
            RealNameSundry.Now = new DateTime(2026, 12, 14, 10, 0, 0);
            var adultPlay = EasyRealNameAgent.CanPlay();
            // Adults get unlimited time and amount, reported as the MaxValue of each type.
            Assert.Equal((true, long.MaxValue), (adultPlay.Item1, adultPlay.Item3));
            Assert.Equal((true, "可支付", float.MaxValue), EasyRealNameAgent.CanPurchase(100000));
        }

        /// <summary>
        /// Under 8 cannot pay at all. The 12-year-old is capped at 50 per payment and the
        /// 17-year-old at 100, and both caps are inclusive, so exactly 50 and 100 pass.
        /// </summary>
        [Theory]
        [InlineData(TestEnv.Child6Id, 1f, false, "根据国家新闻出版署《关于防止未成年人沉迷网络游戏的通知》，年龄小于8岁不可进行充值。")]
        [InlineData(TestEnv.Child12Id, 51f, false, "单次充值不得超过50元")]
        [InlineData(TestEnv.Child12Id, 50f, true, "可支付")]
        [InlineData(TestEnv.Child17Id, 100f, true, "可支付")]
        [InlineData(TestEnv.Child17Id, 101f, false, "单次充值不得超过100元")]
        public void Minor_PurchaseIsCappedByAgeBand(string id, float value, bool allowed, string message)
        {
            TestEnv.Reset();
            TestEnv.SetBirth(id);
            RealNameSundry.Now = TestEnv.Friday2030;
            var result = EasyRealNameAgent.CanPurchase(value);
            Assert.Equal((allowed, message), (result.Item1, result.Item2));
        }

        [Fact]
        public void Minor_MonthCap_CountsRecordedPurchases_ReadBackFromDisk()
        {
            TestEnv.Reset();
            TestEnv.SetBirth(TestEnv.Child12Id);
            RealNameSundry.Now = TestEnv.Friday2030;
            // Three payments of 50 each pass the single-payment cap and are recorded, 150 in
            // total.
            for (var i = 0; i < 3; i++)
            {
                Assert.True(EasyRealNameAgent.CanPurchase(50).Item1);
                EasyRealNameAgent.AddPurchase(50);
            }

            PlayTimePurchaseData.AllData = null; // 丢弃缓存，从磁盘读回
            Assert.Equal(150f, PlayTimePurchaseData.GetMonthPay());
            // 150 plus 50 reaches the monthly cap of 200 exactly, so this payment passes with 0
            // left after it. GetCurrectData reports the minor type, 1800 seconds left at 20:30,
            // and 50 still payable.
            Assert.Equal((true, "可支付", 0f), EasyRealNameAgent.CanPurchase(50));
            Assert.Equal((PlayerType.Children, 1800L, 50f), EasyRealNameAgent.GetCurrectData());
            EasyRealNameAgent.AddPurchase(50);
            // After the fourth payment the month total is 200, so even 1 is refused.
            var capped = EasyRealNameAgent.CanPurchase(1);
            Assert.Equal((false, "每月累计充值不得超过200元"), (capped.Item1, capped.Item2));

            // With CanChildrenPay off, any minor payment is refused whatever the amount.
            TestEnv.Reset(c => c.CanChildrenPay = false);
            TestEnv.SetBirth(TestEnv.Child17Id);
            var noPay = EasyRealNameAgent.CanPurchase(1);
            Assert.Equal((false, "未成年人不可进行充值"), (noPay.Item1, noPay.Item2));
        }
    }
}
