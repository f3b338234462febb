/*
 * Validates real-name input on the client and, on success, writes the name and a birth date into
 * the shared PlayerBirthNameData record, saves it, and runs EasyRealNameAgent.SolveCopy. An
 * identity card must pass a name check and RealNameSundry.CheckIdCardForm, and a birthday must
 * parse as year/month/day. Every other identify type is accepted with a birth date 25 years before
 * today. All work happens before the method returns; the task only hands back the finished result.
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
    public class ClientCheckStrategy : IRealNameVerifyStrategy
    {
        public RealNameVerifyType RealNameVerifyType => RealNameVerifyType.ClientCheck;

        public Task<(bool, string)> VerifyRealName(string name, string id, IdentifyType identifyType)
        {
            (bool, string) result;
            switch (identifyType)
            {
                case IdentifyType.IdCard:
                    // The regex matches one ASCII letter, digit or underscore anywhere in the
                    // name, so a name such as "x1" or one containing a space is rejected.
                    if (name.Contains(" ") || Regex.IsMatch(name, @"[A-Za-z_0-9]+"))
                    {
                        result = (false, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_fail_account_invalid", "设置实名失败:姓名格式错误"));
                        break;
                    }

                    // On failure, the failInfo from the form check is joined to the localized
                    // prefix as "prefix:reason".
                    if (RealNameSundry.CheckIdCardForm(id, out string failInfo))
                    {
                        PlayerBirthNameData.Data.Name = name;
                        // Only Item2 of the returned tuple is used, as the birth Unix time.
                        PlayerBirthNameData.Data.BirthUnix = RealNameSundry.GetIDCardBirthUnix(id).Item2;
                        // All fields are assigned before Save, so the stored record and the later
                        // SolveCopy call both see the new values. AddLocalChangeCount runs once
                        // for each successful verification.
                        PlayerBirthNameData.Data.IsCopy = false;
                        PlayerBirthNameData.Data.RealNameNetHash = 0;
                        RealNameSundry.AddLocalChangeCount();
                        PlayerBirthNameData.Save();
                        EasyRealNameAgent.SolveCopy();
                        result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/verify_success", "验证成功"));
                    }
                    else
                    {
                        string prefix = Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_fail", "设置实名失败");
                        result = (false, prefix + ":" + failInfo);
                    }

                    break;
                case IdentifyType.BirthDay:
                    // Failure is the starting value, so an id without exactly two slashes, such as
                    // one written with dashes, ends with this result.
                    result = (false, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_fail", "设置实名失败"));
                    var array = id.Split('/');
                    if (array.Length == 3)
                    {
                        try
                        {
                            // The parts are read as year, month and day. A month of 13 or a day of
                            // 32 throws from the DateTime constructor and a non-numeric part
                            // throws from int.Parse; both land in the catch below, so nothing is
                            // saved.
                            var dateTime = new DateTime(int.Parse(array[0]), int.Parse(array[1]), int.Parse(array[2]));

                            //设置实名信息
                            PlayerBirthNameData.Data.Name = name;
                            PlayerBirthNameData.Data.BirthUnix = dateTime.Unix();
                            PlayerBirthNameData.Data.RealNameNetHash = 0;
                            PlayerBirthNameData.Data.IsCopy = false;
                            RealNameSundry.AddLocalChangeCount();
                            PlayerBirthNameData.Save();
                            EasyRealNameAgent.SolveCopy();

                            result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));
                        }
                        catch (Exception)
                        {
                            result = (false, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_fail", "设置实名失败:请输入正确的出生日期"));
                        }
                    }

                    break;
                default:
                    PlayerBirthNameData.Data.Name = name;
                    // Passport, any other type and any combined flag value reach this branch and
                    // succeed without id being read. Setting the birth date 25 years back puts it
                    // above the default AgeOfAdult of 18.
                    PlayerBirthNameData.Data.BirthUnix = DateTime.Now.Date.AddYears(-25).Unix();
                    PlayerBirthNameData.Data.IsCopy = false;
                    PlayerBirthNameData.Data.RealNameNetHash = 0;
                    RealNameSundry.AddLocalChangeCount();
                    PlayerBirthNameData.Save();
                    EasyRealNameAgent.SolveCopy();
                    result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));
                    break;
            }

            // Because the method is not async, an exception from Save or SolveCopy above is thrown
            // from the call itself rather than stored in the task.
            return Task.Run(() => { return result; });
        }
    }
}
