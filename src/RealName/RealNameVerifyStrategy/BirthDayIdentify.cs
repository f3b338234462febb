/*
 * Verifies a player from a date of birth alone: the id is read as year/month/day, and if it is a
 * real date not in the future, it is stored as the current player's birth data and saved.
 */
using System;
using System.Threading.Tasks;
using BraroNia.Localize;
using BraroNia.Common;
using BraroNia.Utils;
using BraroNia.Log;
using BraroNia.RealName.Sundry;
using BraroNia.RealName.PlayerData;

namespace BraroNia.RealName.RealNameVerifyStrategy {
    public class BirthDayIdentify : IdentifyStrategy {
        public IdentifyType IdentifyType
        {
            get;
        } = IdentifyType.BirthDay;

        public Task<(bool, string)> Identify(string name, string id)
        {
            var failResult = (false, Singleton<Localization>.Instance.GetNetLocalization("realname/verify_fail_birth", "设置实名失败:请输入有效的出生日期"));
            // E.g. "2005/3/14" gives three parts; anything without exactly three parts fails
            // without parsing.
            var ids = id.Split('/');
            DateTime time;
            if (ids.Length == 3)
            {
                try
                {
                    // Non-numeric parts or an impossible date such as 2005/2/30 throw, which the
                    // catch logs and turns into the failure result.
                    time = new DateTime(int.Parse(ids[0]), int.Parse(ids[1]), int.Parse(ids[2]));
                    Singleton<LogHelper>.Instance.Log(
                        $"{nameof(BirthDayIdentify)} {name} {id} result: {time.ToString(TimeUtil.EnCultureInfo)} ");
                    var bornInFuture = ( RealNameSundry.Now - time).TotalSeconds<0;
                    if (bornInFuture)
                    {
                        return Task.Run(() => failResult);
                    }

                    // Overwrites the current entry's name and birth time, clears RealNameNetHash
                    // and IsCopy, and saves before SolveCopy runs; each Data access also stamps
                    // ActiveUnix.
                    PlayerBirthNameData.Data.Name = name;
                    PlayerBirthNameData.Data.BirthUnix = time.Unix();
                    PlayerBirthNameData.Data.RealNameNetHash = 0;
                    PlayerBirthNameData.Data.IsCopy = false;
                    RealNameSundry.AddLocalChangeCount();
                    PlayerBirthNameData.Save();
                    EasyRealNameAgent.SolveCopy();
                    
                    return Task.Run(() => (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功")));
                }
                catch (Exception e)
                {
                    Singleton<LogHelper>.Instance.Log(string.Format("BirthDayIdentify ex {0}", e));
                }
            }

            return Task.Run(() => failResult);
        }
    }
}
