/*
 * Grants adult players purchase and play without limit, returning float.MaxValue as the price cap
 * and long.MaxValue as the remaining seconds.
 */
using BraroNia.Common;
using BraroNia.Localize;
using System;

namespace BraroNia.RealName.PlayTimePurchaseStrategy
{
    public class AdultStrategy : IPlayTimePurchaseStrategy
    {
        public PlayerData.PlayerType PlayerType => PlayerData.PlayerType.Adult;

        public (bool canPurchase, string cannotPurchasReason, float max_price)
            CanPurchase(float purchaseValue) => (true, Singleton<Localization>.Instance.GetNetLocalization("realname/allow_purchase", "可支付"), float.MaxValue);

        /// <summary>
        /// The now argument is ignored, so the answer never depends on the time.
        /// </summary>
        public (bool yesOrNo, string reason, long remainedSeconds)
            CanPlay(DateTime now = default) => (true, Singleton<Localization>.Instance.GetNetLocalization("realname/time_not_use_up", "可继续游玩"), long.MaxValue);
    }
}
