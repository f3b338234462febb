/*
 * Serializable enums that tag a player's age class, where a record's data came from, and which
 * kind of id an account uses; Visitor, Local and UnKnown are their zero values.
 */
using System;

namespace BraroNia.RealName.PlayerData
{
    [Serializable]
    public enum PlayerType
    {
        Visitor = 0,
        Children, //未成年
        Adult, //成年
    }
    
    
     [Serializable]
    public enum DataFrom
    {
        Local = 0,
        Channel,
        BraroNiaServer
    }
    
    [Serializable]
    public enum AccountFrom
    {
        UnKnown,
        /// <summary>
        /// HSDK登录后获取到的唯一id
        /// </summary>
        ChannelUid,
        /// <summary>
        /// 设备硬件的唯一标识符
        /// </summary>
        DeviceId,
        /// <summary>
        /// braronia中心服的ID
        /// </summary>
        BraroNiaUid
    }
}
