/*
 * Accepts real-name input with little validation and writes it into the shared PlayerBirthNameData
 * record, saving it and running EasyRealNameAgent.SolveCopy on every success. An identity card
 * only needs a name free of spaces and ASCII letters, digits or underscores, and its number is
 * ignored. A birthday string is used when it parses, and every other success gets a birth date 25
 * years before today. No branch here assigns IsCopy. The result is computed before returning and
 * then wrapped by Task.Run.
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
    public class NotCheckStrategy : IRealNameVerifyStrategy
    {
        public RealNameVerifyType RealNameVerifyType => RealNameVerifyType.NotCheck;

        public Task<(bool, string)> VerifyRealName(string name, string id, IdentifyType identifyType)
        {
            (bool, string) result;

            switch (identifyType)
            {
                case IdentifyType.IdCard:
                    // A single space or ASCII letter, digit or underscore anywhere rejects the
                    // name; "ab" fails.
                    if (name.Contains(" ") || Regex.IsMatch(name, @"[A-Za-z_0-9]+"))
                    {
                        result = (false, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_fail_account_invalid", "设置实名失败:姓名格式错误"));
                        break;
                    }
                    //设置实名信息
                    PlayerBirthNameData.Data.Name = name;
                    // id is never read in this branch, so any card number, valid or not, gives a
                    // birth date 25 years before today, older than the default AgeOfAdult of 18.
                    PlayerBirthNameData.Data.BirthUnix = DateTime.Now.Date.AddYears(-25).Unix();
                    PlayerBirthNameData.Data.RealNameNetHash = 0;
                    RealNameSundry.AddLocalChangeCount();
                    PlayerBirthNameData.Save();
                    EasyRealNameAgent.SolveCopy();
                    result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));
                    break;
                case IdentifyType.BirthDay:
                    var array = id.Split('/');
                    // Only the number of slash-separated parts is checked before parsing; "1-2-3"
                    // has one part and fails below.
                    if (array.Length == 3)
                    {
                        try
                        {
                            var dateTime = new DateTime(int.Parse(array[0]), int.Parse(array[1]), int.Parse(array[2]));

                            //设置实名信息
                            PlayerBirthNameData.Data.Name = name;
                            PlayerBirthNameData.Data.BirthUnix = dateTime.Unix();
                            PlayerBirthNameData.Data.RealNameNetHash = 0;
                            RealNameSundry.AddLocalChangeCount();
                            PlayerBirthNameData.Save();
                            EasyRealNameAgent.SolveCopy();

                            result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));
                        }
                        catch
                        {
                            //设置实名信息
                            PlayerBirthNameData.Data.Name = name;
                            // A part that fails int.Parse, or an out-of-range month or day, still
                            // succeeds. For example, a month of 13 throws, and the record gets the
                            // 25-years-back date instead of the typed one.
                            PlayerBirthNameData.Data.BirthUnix = DateTime.Now.Date.AddYears(-25).Unix();
                            PlayerBirthNameData.Data.RealNameNetHash = 0;
                            RealNameSundry.AddLocalChangeCount();
                            PlayerBirthNameData.Save();
                            EasyRealNameAgent.SolveCopy();

                            result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));
                        }
                    }
                    else
                    {
                        // This is the only failure path of the birthday branch; the name is not
                        // checked here.
                        result = (false, Singleton<Localization>.Instance.GetNetLocalization("realname/verify_fail_birth", "设置实名失败:请输入有效的出生日期"));
                    }

                    break;
                default:
                    //设置实名信息
                    PlayerBirthNameData.Data.Name = name;
                    // Passport, other types and combined flag values all succeed here without any
                    // check of name or id.
                    PlayerBirthNameData.Data.BirthUnix = DateTime.Now.Date.AddYears(-25).Unix();
                    PlayerBirthNameData.Data.RealNameNetHash = 0;
                    RealNameSundry.AddLocalChangeCount();
                    PlayerBirthNameData.Save();
                    EasyRealNameAgent.SolveCopy();

                    result = (true, Singleton<Localization>.Instance.GetNetLocalization("realname/set_real_name_success", "设置实名成功"));

                    break;
            }

            // An exception from Save or SolveCopy above is thrown from this call itself, not
            // carried by the returned task.
            return Task.Run(() => { return result; });
        }
    }
}
