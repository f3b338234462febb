/*
 * Checks an identity-card name and number locally, then sends them, the account id and the current
 * PlayerBirthNameData record to EasyRealNameAgent.SetBraroNiaRealNameInfo and returns that result,
 * unless the call reported an exception through its callback.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Localize;
using BraroNia.Log;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.Sundry;
using BraroNia.Utils;

namespace BraroNia.RealName.RealNameVerifyStrategy
{
    public class IdCardIdentify : IdentifyStrategy
    {
        public IdentifyType IdentifyType => IdentifyType.IdCard;

        /// <summary>
        /// Logs the exception, or a fixed note when it is null, and returns the localized server
        /// error text.
        /// </summary>
        private static Func<Exception, string> expFunc = (expection) =>
        {
            if (expection != null)
            {
                Singleton<LogHelper>.Instance.LogError(expection);
            }
            else
            {
                Singleton<LogHelper>.Instance.LogError("异常没有捕捉到");
            }
            return Singleton<Localization>.Instance.GetNetLocalization("cloudsave/server_error", "无法连接到服务器，请稍后重试");
        };

        public async Task<(bool, string)> Identify(string name, string id)
        {
            (bool, string) expResult = (false, null);

            if (name.Contains(" ") || Regex.IsMatch(name, @"[A-Za-z_0-9]+"))
            {
                return (false, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_fail_account_invalid", "设置实名失败:姓名格式错误"));
            }


            if (!RealNameSundry.CheckIdCardForm(id, out var failInfo))
            {
                return (false, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_fail_invalid", "设置实名失败:身份证格式错误"));
            }

            (bool, string) result = (false, null);
            // If the callback fires, it overwrites expResult with (false, server error text).
            result = await EasyRealNameAgent.SetBraroNiaRealNameInfo(name, id, RealNameSundry.AccountId.Item2, PlayerBirthNameData.Data, expCallback: e => expResult = (false, expFunc(e)));

            // expResult starts as (false, null), so it wins only when the callback has fired; in
            // that case the server error text is returned even if result holds something else.
            return expResult.Item1 || expResult.Item2 != null ? expResult : result;
        }
    }
}
