/*
 * An identify step that always succeeds: its task yields true with the localized success text, and
 * it neither reads, checks nor stores name or id.
 */
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Localize;
using BraroNia.RealName.PlayerData;

namespace BraroNia.RealName.RealNameVerifyStrategy
{
    public class OutseasIdentify : IdentifyStrategy
    {
        public IdentifyType IdentifyType => IdentifyType.Outseas;
        public Task<(bool, string)> Identify(string name, string id)
        {
            return Task.Run(() =>
            {
                return (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success","设置实名成功"));
            });
        }
    }
}
