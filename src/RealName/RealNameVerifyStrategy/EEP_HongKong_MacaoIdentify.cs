/*
 * Accepts any name and birth input for this identify type without checking them, always reporting
 * success with the localized success message.
 */
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Localize;

namespace BraroNia.RealName.RealNameVerifyStrategy {
    public class EEP_HongKong_MacaoIdentify : IdentifyStrategy {
        public IdentifyType IdentifyType => IdentifyType.EEP_HongKong_Macao;

        public Task<(bool, string)> Identify(string name, string birth) {
            return Task.Run(() => (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功")));
        }

    }
}
