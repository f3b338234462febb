/*
 * Handles players not yet verified by real name: purchases are always refused, while play is
 * refused or unlimited according to one configuration switch. A static property keeps a long value
 * in the shared data store.
 */
using BraroNia.Common;
using BraroNia.Data;
using BraroNia.Localize;
using BraroNia.RealName.Config;
using BraroNia.Utils;
using System;

namespace BraroNia.RealName.PlayTimePurchaseStrategy
{
    /// <summary>
    /// 待实名的玩家:(待实名的玩家要进入防沉迷系统)
    /// 0    不符合判定条件的待实名玩家不可以充值
    /// 1    不符合判定条件的待实名玩家受到限时
    /// </summary>
    public class VisitorStrategy : IPlayTimePurchaseStrategy
    {
        /// <summary>
        /// Kept as a decimal string under a key equal to the property name; reads as 0 until first
        /// set.
        /// </summary>
        public static long LastReportPlayTimeUnix
        {
            get => long.Parse(Singleton<DataHelper>.Instance.GetString(nameof(LastReportPlayTimeUnix), "0"));
            set => Singleton<DataHelper>.Instance.SetString(nameof(LastReportPlayTimeUnix), value.ToString());
        }

        public PlayerData.PlayerType PlayerType => PlayerData.PlayerType.Visitor;

        public (bool canPurchase, string cannotPurchasReason, float max_price) CanPurchase(float purchaseValue) => (false, "请先实名再进行充值", 0);

        public (bool yesOrNo, string reason, long remainedSeconds) CanPlay(DateTime now = default)
        {
            (bool, string, long) result = default;

            // With the switch on, play is refused with zero seconds left; with it off, play is
            // allowed with long.MaxValue seconds, as for adults.
            if (RealNameConfig.Config.IsOpenPlayTimeAddition)
            {
                result = (false, "请先实名再进行游戏", 0);
            }
            else
            {
                result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/time_not_use_up", "可继续游玩"), long.MaxValue);
            }
            return result;
        }
    }
}
