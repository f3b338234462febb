/*
 * Verifies a name and id by handing them to an IdentifyStrategy picked by identify type. A
 * successful identify result is replaced by a generic localized success text, while a failure
 * message passes through unchanged. Strategy instances are created on first request and cached in
 * a static dictionary that all ServerCheckStrategy objects share.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Localize;
using BraroNia.Log;

namespace BraroNia.RealName.RealNameVerifyStrategy
{
    public class ServerCheckStrategy : IRealNameVerifyStrategy
    {
        public RealNameVerifyType RealNameVerifyType => RealNameVerifyType.ServerCheck;

        /// <summary>
        /// Keyed by the exact IdentifyType value requested, so each value gets one instance for the
        /// life of the process.
        /// </summary>
        private static Dictionary<IdentifyType, IdentifyStrategy> _identifyDic = new Dictionary<IdentifyType, IdentifyStrategy>();

        public async Task<(bool, string)> VerifyRealName(string name, string id, IdentifyType identifyType)
        {
            Singleton<LogHelper>.Instance.Log($"ServerCheckStrategy VerifyRealName {name} {id} {identifyType}");
            (bool, string) identifyResult = await GetIdentifyTypStrategy(identifyType).Identify(name, id);
            (bool, string) result;
            if (identifyResult.Item1)
            {
                result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/verify_success", "验证成功"));
            }
            else
            {
                // The identify step's own message, such as a name or card format error or the
                // server error text from IdCardIdentify, reaches the caller as is.
                result = (false, identifyResult.Item2);
            }

            return result;
        }

        private static IdentifyStrategy GetIdentifyTypStrategy(IdentifyType identifyType)
        {
            Singleton<LogHelper>.Instance.Log($"GetIdentifyTypStrategy {identifyType}");
            if (!_identifyDic.TryGetValue(identifyType, out var identifyStrategy))
            {
                switch (identifyType)
                {
                    case IdentifyType.IdCard:
                        identifyStrategy = new IdCardIdentify();
                        break;
                    case IdentifyType.Passport:
                        identifyStrategy = new PassportIdentify();
                        break;
                    case IdentifyType.EEP_HongKong_Macao:
                        identifyStrategy = new EEP_HongKong_MacaoIdentify();
                        break;
                    case IdentifyType.BirthDay:
                        identifyStrategy = new BirthDayIdentify();
                        break;
                    // Any value without its own case, such as Outseas or a combined flag like
                    // IdCard|Passport, falls back to OutseasIdentify, which always succeeds, and
                    // is then cached under that value.
                    default:
                        identifyStrategy = new OutseasIdentify();
                        break;
                }

                _identifyDic[identifyType] = identifyStrategy;
            }

            return identifyStrategy;
        }
    }
}
