/*
 * Holds the process-wide RealNameWrapper, which game code subclasses to supply login state and
 * channel actions, plus static callback slots other code invokes. Reading Wrapper before
 * SetWrapper installs a default instance whose virtual members do nothing and report no login.
 * After that, a SetWrapper call without force is refused with an error log, so SetWrapper must run
 * before the first Wrapper access.
 */
using System;

namespace BraroNia.RealName.Wrapper
{
    

    public class RealNameWrapper
    {
        /// <summary>
        /// These are public static delegate fields, not events, so any code can assign, replace or
        /// invoke them. Each is null until assigned.
        /// </summary>
        public static Action<string> OnAccountLoginSuccess;
        public static Action OnDownloadSuccess;
        public static Action<string> OnChannelLoginSuccess;
        public static Action<bool/*isValid*/, string /*name*/, long /*birthdayTicks*/> OnFetchChannelRealNameDataSuccess;

        public static Action OnChannelVisitorAddition;
        public static Action<int/*playedTime*/> OnChannelPlayedTime;
        public static Action<(PlayerData.AccountFrom fromAccountType, string fromAccountID), (PlayerData.AccountFrom toAccountType, string toAccountID)> OnSwitchAccount;


        static RealNameWrapper _wrapper = null;
        public virtual string Uid { get; set; }
        
        /// <summary>
        /// Login is judged only by a non-empty Uid, so a default wrapper with no Uid set reports
        /// false.
        /// </summary>
        public virtual bool BraroNiaAccountHasLogin => !string.IsNullOrEmpty(Uid);
        public virtual bool ChannelHasLogin => !string.IsNullOrEmpty(ChannelUid);
        public virtual string ChannelUid { get; set; }
        /// <summary>
        /// With ChannelName "abc" and ChannelUid "42" this yields "abc_42"; an unset ChannelUid
        /// gives "abc_".
        /// </summary>
        public virtual string ChannelName_ChannelUid => $@"{Common.CommonConfig.Config.ChannelName}_{ChannelUid}";

	    public bool IsHasChannelRealNameData { get; set; }

        public virtual void RequesetChannelRealName()
        {
        }

        public virtual void CallChannelLogin(Action afterLoginSuccessAction, Action afterLoginFailAction)
        {
        }

        public static RealNameWrapper Wrapper
        {
            get
            {
                if (_wrapper == null)
                {
                    BraroNia.Log.LogHelper.Instance.Log("访问RealNameWrapper的时候没有设置Wrapper，请继承实现RealNameWrapper并重载对应元素后设置Wrapper，不然将会使用默认Wrapper");
                    _wrapper = new RealNameWrapper();
                }
                return _wrapper;
            }
        }

        public static void SetWrapper(RealNameWrapper wrppaer, bool force = false)
        {
            // force replaces an existing wrapper and drops whatever state the old one held.
            if (_wrapper == null || force)
            {
                _wrapper = wrppaer;
            }
            else
                BraroNia.Log.LogHelper.Instance.LogError("当前已经存在RealNameWrapper代理，如果需要重置代理，请将force参数改为true强制设置，重复设置数据代理可能造成当前数据状态丢失");
        }
    }
}
