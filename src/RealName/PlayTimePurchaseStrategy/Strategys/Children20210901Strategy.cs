/*
 * Decides whether a minor may pay or play right now. It reads age-bracketed limits from
 * RealNameConfig.Config, and the player's age and pending state from PlayerBirthNameData.
 * CanPurchase checks, in order, the switch for child payment, pending verification, and then the
 * bracket's single and monthly caps against PlayTimePurchaseData's month total. CanPlay asks
 * CanPlayInLimitDayAndHour for the allowed window. While the addition switch is on, CanPlay may
 * also report the day's play time through EasyRealNameAgent, throttled by a persisted last-report
 * timestamp.
 */
using BraroNia.Common;
using BraroNia.Data;
using BraroNia.Localize;
using BraroNia.RealName.Config;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.Sundry;
using BraroNia.Utils;
using System;

namespace BraroNia.RealName.PlayTimePurchaseStrategy
{
    /// <summary>
    /// 未成年人的充值与游玩时长策略，按年龄段读取配置的限制
    /// </summary>
    public class Children20210901Strategy : IPlayTimePurchaseStrategy
    {
        public PlayerData.PlayerType PlayerType => PlayerData.PlayerType.Children;

        /// <summary>
        /// Persisted as a string under its own property name; an absent value reads as 0, and a
        /// non-numeric stored value makes long.Parse throw.
        /// </summary>
        public static long ChildrenLastReportPlayTimeUnix
        {
            get => long.Parse(Singleton<DataHelper>.Instance.GetString(nameof(ChildrenLastReportPlayTimeUnix), "0"));
            set => Singleton<DataHelper>.Instance.SetString(nameof(ChildrenLastReportPlayTimeUnix), value.ToString());
        }

        /// <summary>
        /// Returns (allowed, reason, max_price). max_price is float.MaxValue for a global refusal
        /// or an uncapped bracket, 0 on a cap refusal, and the remaining monthly allowance on
        /// success. If no age bracket matches, the default tuple (false, null, 0) is returned.
        /// </summary>
        public (bool canPurchase, string cannotPurchasReason, float max_price) CanPurchase(float purchaseValue)
        {
            (bool canPurchase, string cannotPurchasReason, float max_price) result = default;
            if (!RealNameConfig.Config.CanChildrenPay)
            {
                return (false,
                    Singleton<Localization>.Instance.GetNetLocalization("realname/children_cannot_purchase", "未成年人不可进行充值"),
                    float.MaxValue);
            }
            else//等待人工验证
            if (PlayerBirthNameData.IsPending && !RealNameConfig.Config.CanPendingPay)
            {
                return (false,
                    Singleton<Localization>.Instance.GetNetLocalization("realname/pending_cannot_purchase", "当前实名中，请耐心等待实名结果后再进行充值"),
                    float.MaxValue);
            }
            else
            {
                // The loop does not stop on a match, so with overlapping ranges the last matching
                // entry decides; Item1 is inclusive and Item2 exclusive.
                foreach (var strategy in RealNameConfig.Config.ChildrenPurchaseLimit)
                {
                    if (PlayerBirthNameData.Age >= strategy.Item1 &&
                        PlayerBirthNameData.Age < strategy.Item2)
                    {
                        // Item5 switches the caps on; without it the bracket allows any amount.
                        if (strategy.Item5)
                        {
                            // Single-payment cap: with Item3 at 50, a payment of 60 is refused; an
                            // Item3 of 0 or less refuses every positive payment with the age
                            // message instead.
                            if (purchaseValue > strategy.Item3)
                            {
                                if (strategy.Item3 <= 0)
                                {
                                    result = (false,

                                        string.Format(string.Format(Singleton<Localization>.Instance.GetNetLocalization("realname/age_not_enough_not_allow_purchase",
                                            "根据国家新闻出版署《关于防止未成年人沉迷网络游戏的通知》，年龄小于{0}岁不可进行充值。"), strategy.Item2), strategy.Item3),

                                        0);
                                }
                                else
                                {
                                    result = (false,

                                        string.Format(Singleton<Localization>.Instance.GetNetLocalization("realname/once_purchase_no_more_than", "单次充值不得超过{0}元"), strategy.Item3),

                                        0);
                                }
                            }
                            else
                            {
                                // Monthly cap minus this month's total minus this payment: with a
                                // cap of 200 and 180 already paid, paying 30 gives -10 and a
                                // refusal, while paying 10 leaves 10.
                                var remain = strategy.Item4 - PlayTimePurchaseData.GetMonthPay() - purchaseValue;
                                if (remain < 0)
                                {
                                    if (strategy.Item4 <= 0)
                                    {
                                        result = (false,

                                           string.Format(string.Format(Singleton<Localization>.Instance.GetNetLocalization("realname/age_not_enough_not_allow_purchase",
                                               "根据国家新闻出版署《关于防止未成年人沉迷网络游戏的通知》，年龄小于{0}岁不可进行充值。"), strategy.Item2), strategy.Item3),

                                           0);
                                    }
                                    else
                                    {
                                        result = (false,

                                            string.Format(Singleton<Localization>.Instance.GetNetLocalization("realname/month_purchase_no_more_than", "每月累计充值不得超过{0}元"), strategy.Item4),

                                            0);
                                    }
                                }
                                else
                                {
                                    // The remaining allowance is truncated to a whole number
                                    // through uint before being reported as max_price.
                                    result = (true,

                                        Singleton<Localization>.Instance.GetNetLocalization("realname/allow_purchase", "可支付"),

                                        (float)(uint)remain);
                                }
                            }
                        }
                        else
                        {
                            result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/allow_purchase", "可支付"), float.MaxValue);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Passing no time uses RealNameSundry.Now. With IsOpenPlayTimeAddition off, play is always
        /// allowed with long.MaxValue seconds left. Otherwise pending verification can refuse, then
        /// the window check decides, and a refusal reports 0 seconds.
        /// </summary>
        public (bool yesOrNo, string reason, long remainedSeconds) CanPlay(DateTime now = default)
        {
            (bool yesOrNo, string reason, long remainedSeconds) result = default;
            now = now == default ? RealNameSundry.Now : now;

            // Computed before the branches so that the pending refusal can still carry the
            // window's remaining seconds.
            var remain = CanPlayInLimitDayAndHour(now);
            if (RealNameConfig.Config.IsOpenPlayTimeAddition)
            {
                if(PlayerBirthNameData.IsPending && !RealNameConfig.Config.CanPendingPlay)
                {
                    result = (false,

                        Singleton<Localization>.Instance.GetNetLocalization("realname/pending_cannot_play", "当前实名中，请耐心等待实名结果后再进入游戏"),

                        remain.remainedSeconds);
                }
                else
                {
                    //是否要上传实名数据
                    var totalTimeInDay = PlayTimePurchaseData.GetDailyPlayTime(default);
                    var subTime = now - ChildrenLastReportPlayTimeUnix.ToDateTime();
                    // Reporting needs the upload switch (Item1), some play time today, and at
                    // least Item2 minutes since the last report.
                    if (RealNameConfig.Config.ChildrenAdditionUploadData.Item1 &&
                        totalTimeInDay > 0 &&
                        subTime.TotalMinutes >= RealNameConfig.Config.ChildrenAdditionUploadData.Item2)
                    {
                        // The timestamp is saved before the agent call, so another CanPlay within
                        // the interval does not report again.
                        ChildrenLastReportPlayTimeUnix = now.Unix();
                        EasyRealNameAgent.SetPlayedTime(now.Subtract2000_01_01Day(), totalTimeInDay, PlayTimePurchaseData.GetMonthPay());
                    }

                    if (remain.yesOrNo)
                    {
                        result = (true,

                            Singleton<Localization>.Instance.GetNetLocalization("realname/time_not_use_up", "可继续游玩"),

                            remain.remainedSeconds);
                    }
                    else
                    {
                        result = (false,

                            Singleton<Localization>.Instance.GetNetLocalization("realname/new_limit", "根据国家新闻出版署规定，未成年人只能在周五、周六、周日和法定节假日的20时至21时进行游戏，其他时间不可进行游戏"),

                             0);
                    }
                }
            }
            else
            {
                result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/time_not_use_up", "可继续游玩"), long.MaxValue);
            }
            return result;
        }

        (bool yesOrNo, long remainedSeconds) CanPlayInLimitDayAndHour(DateTime now = default)
        {
            (bool yesOrNo, long remainedSeconds) result = default;

            // Each ChildrenPlayDayLimit entry holds an age range (Item1 inclusive, Item2
            // exclusive), a weekday (Item3), an hour window (Item4 inclusive, Item5 exclusive) and
            // an enable flag (Item6). With no matching entry the result stays (false, 0), and the
            // last matching entry wins.
            if (RealNameConfig.Config.LimitChildrenPlay)
            {
                foreach (var day in RealNameConfig.Config.ChildrenPlayDayLimit)
                {
                    // A holiday from IsVacation admits any entry regardless of its weekday or
                    // flag, while an enabled weekday entry is skipped on a configured make-up
                    // workday.
                    if ((day.Item6 && now.DayOfWeek == day.Item3 && !RealNameSundry.IsWorkdaySpecial(now)) || RealNameSundry.IsVacation)
                    {
                        if (PlayerBirthNameData.Age >= day.Item1 &&
                            PlayerBirthNameData.Age < day.Item2)
                        {
                            if (now.Hour >= day.Item4 && now.Hour < day.Item5)
                            {
                                // Seconds left until hour Item5 today; at 20:15 with Item5 set to
                                // 21, this gives 2700.
                                var RemainedSeconds = (long)(now.Date.AddHours(day.Item5) - now).TotalSeconds;
                                result = (true, RemainedSeconds);
                            }
                        }
                    }
                }
            }
            else
            {
                result = (true, long.MaxValue);
            }

            return result;
        }
    }
}
