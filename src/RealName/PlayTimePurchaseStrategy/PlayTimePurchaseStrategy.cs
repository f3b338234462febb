using System;
using BraroNia.RealName.PlayerData;

namespace BraroNia.RealName.PlayTimePurchaseStrategy
{
    
    /// <summary>
    /// 主体逻辑
    /// </summary>
    public interface IPlayTimePurchaseStrategy
    {
        //这个由合规小组维护接口和游戏端分工完成
        PlayerType PlayerType { get; }


        /// <summary>
        /// 在SDKPurchaseHandler侧，当调用正常流程充值的时候，会调用该方法判定数值上限；
        /// 但是当调用UnSafePurchase的时候该方法不会被调用，这个时候调用者需要自行判定充值上限
        /// </summary>
        /// <param name="purchaseValue"></param>
        /// <returns></returns>
        (bool canPurchase, string cannotPurchasReason, float max_price) CanPurchase(float purchaseValue);
        
      /// <summary>
      /// 在SDKPurchaseHandler侧，FinishOrder的时候，会调用消耗时长
      /// </summary>
      /// <param name="now"></param>
      /// <returns></returns>
        (bool yesOrNo, string reason, long remainedSeconds) CanPlay(DateTime now = default);
        
    }
}
