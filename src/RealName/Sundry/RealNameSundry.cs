/*
 * Shared real-name helpers: an overridable clock, a persisted local name-change counter, account
 * identity resolution with switch notification, age and holiday calculation, and ID card format
 * checks. Now feeds GetAge and IsVacation, so setting it changes every date decision that reads
 * it. CheckIdCardForm dispatches by length to the 15- and 18-digit validators, and
 * GetIDCardBirthUnix calls it before extracting the birth date. With NeedConfirmIdCardLocal false,
 * all format checks are skipped.
 */
using BraroNia.Common;
using BraroNia.Data;
using BraroNia.Log;
using BraroNia.RealName.Config;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.Wrapper;
using BraroNia.Utils;
using System;

namespace BraroNia.RealName.Sundry
{
    public static class RealNameSundry
    {
        /// <summary>
        /// DateTime.MaxValue marks "no override"; assigning any other value pins Now, and assigning
        /// MaxValue returns to TimeFixer time.
        /// </summary>
        static DateTime now
           = DateTime.MaxValue;

        public static DateTime Now
        {
            get => now == DateTime.MaxValue ? Singleton<TimeFixer>.Instance.Time : now;
            set => now = value;
        }

        //当前本地修改名字次数
        public static int LocalCheckChangedCount
        {
            // Stored under the key held in LocalCheckThreshold.Item1.
            get => Singleton<DataHelper>.Instance.GetInt(RealNameConfig.Config.LocalCheckThreshold.Item1, 0);
            set => Singleton<DataHelper>.Instance.SetInt(RealNameConfig.Config.LocalCheckThreshold.Item1, value);
        }

        internal static void AddLocalChangeCount()
        {
            LocalCheckChangedCount += 1;
            // Remaining changes are Item2 minus the count, floored at 0; with a threshold of 3,
            // the second change leaves 1.
            PlayerBirthNameData.Data.RemainModifyTimes = (uint)Math.Max(0, RealNameConfig.Config.LocalCheckThreshold.Item2 - LocalCheckChangedCount);
            PlayerBirthNameData.Data.DataFrom = DataFrom.Local;
        }

        /// <summary>
        /// Last identity returned by AccountId, kept to detect account switches.
        /// </summary>
        static (AccountFrom, string) _lastAccountId;

        //获取当前的账户ID(此账户是第三方系统提供)
        public static (AccountFrom accountFrom, string accountId) AccountId
        {
            get
            {
                // Reading has a side effect. The source is the channel uid when configured, else
                // the logged-in account uid, else the device id. A result that differs from the
                // previously read non-default identity raises OnSwitchAccount; the first read only
                // records the identity.
                var result = default((AccountFrom accountFrom, string accountId));
                if (RealNameConfig.Config.RealNameInfoFrom == RealNameInfoFrom.Channel)
                {
                    result.accountFrom = AccountFrom.ChannelUid;
                    result.accountId = RealNameWrapper.Wrapper.ChannelName_ChannelUid;
                }
                else
                {
                    if (RealNameWrapper.Wrapper.BraroNiaAccountHasLogin)
                    {
                        result.accountFrom = AccountFrom.BraroNiaUid;
                        result.accountId = RealNameWrapper.Wrapper.Uid;
                    }
                    else
                    {
                        result.accountFrom = AccountFrom.DeviceId;
                        result.accountId = CommonWrapper.Wrapper.ChannelName_DeviceId;
                    }
                }

                //账户切换
                if (_lastAccountId != default((AccountFrom, string)) &&
                    _lastAccountId != result)
                {
                    try
                    {
                        // Handler exceptions are logged and not rethrown, so the new identity is
                        // still recorded and returned.
                        RealNameWrapper.OnSwitchAccount?.Invoke(_lastAccountId, result);
                    }
                    catch (Exception e)
                    {
                        Singleton<LogHelper>.Instance.LogError(e);
                    }
                }
                _lastAccountId = result;
                return result;
            }
        }

        public static int GetAge(DateTime birth)
        {
            var now = Now;

            // One year is subtracted until the month and day are reached: a birthday on the 15th
            // of this month, read on the 14th, still counts the previous year. Negative results
            // become 0.
            bool birthdayPassed = now.Month > birth.Month || now.Month == birth.Month && now.Day >= birth.Day;

            return Math.Max(0, now.Year - birth.Year - (birthdayPassed ? 0 : 1));
        }

        //当前是否节假日
        public static bool IsVacation
        {
            get
            {
                // Configured holidays take precedence, then configured make-up workdays force
                // false, and only after that are weekends counted, when IsWeekendDayAsVocation is
                // set.
                var now = Now;
                //优先查询特殊日期
                if (IsVacationSpecial(now))
                {
                    return true;
                }
                else if (IsWorkdaySpecial(now))
                {
                    return false;
                }
                else if (RealNameConfig.Config.IsWeekendDayAsVocation)
                {
                    return now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;
                }
                return false;
            }
        }

        //是否在配置的假期内
        public static bool IsVacationSpecial(DateTime time)
        {
            foreach (var (start, days) in RealNameConfig.Config.VocationDays)
            {
                // The span from the start is inclusive: with days set to 3, a time up to exactly
                // 72 hours after the start still counts, so time of day matters.
                var day = time - start;
                if (day.TotalDays <= days && day.TotalDays >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        //是否在工作日调休
        public static bool IsWorkdaySpecial(DateTime time)
        {
            foreach (var day in RealNameConfig.Config.WorkingDays)
            {
                // Matches any time from the configured value up to 24 hours after it, both ends
                // included.
                var span = time - day;
                if (span.TotalDays <= 1 && span.TotalDays >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool NeedConfirmIdCardLocal = false;

        public static bool CheckIdCardForm(string id, out string failReason)
        {
            // With checks off, any string passes with an empty reason, even one of the wrong
            // length.
            if (!NeedConfirmIdCardLocal)
            {
                failReason = "";
                return true;
            }
            switch (id.Length)
            {
                case 15: return CheckIDCard15(id, out failReason);
                case 18: return CheckIDCard18(id, out failReason);
                default:
                    Singleton<LogHelper>.Instance.Log("[实名认证]身份证长度错误");
                    failReason = "身份证长度错误";
                    return false;
            }
        }

        //17位加权因子: 7,9,10,5,8,4,2,1,6,3,7,9,10,5,8,4,2 对应 1-17位
        //验证码对应列表：1,0,X,9,8,7,6,5,4,3,2
        public static bool CheckIDCard18(string Id, out string failReason)
        {
            // The first test requires the first 17 characters to parse to at least 10^16, so a
            // leading zero fails. The whole id, with x or X replaced by 0, must also parse.
            failReason = "";
            //判断前17位
            if (!long.TryParse(Id.Remove(17), out long n) || n < Math.Pow(10, 16) || !long.TryParse(Id.Replace('x', '0').Replace('X', '0'), out n))
            {
                Singleton<LogHelper>.Instance.Log("[实名认证][18位身份证格式校验]不足17位或者含有非数字符号");
                failReason = "身份证格式错误";
                return false;
            }
            //判断省份
            var address_code = "11x22x35x44x53x12x23x36x45x54x13x31x37x46x61x14x32x41x50x62x15x33x42x51x63x21x34x43x52x64x65x71x81x82x91";
            // The first two characters must occur in address_code.
            if (address_code.IndexOf(Id.Remove(2)) == -1)
            {
                Singleton<LogHelper>.Instance.Log("[实名认证][18位身份证格式校验]省份代码校验失败");
                failReason = "身份证格式错误";
                return false;
            }
            //判断出生日期
            var birth = Id.Substring(6, 8).Insert(6, "-").Insert(4, "-");
            // Characters 6 to 13, read as YYYYMMDD, become YYYY-MM-DD by inserting at 6 and then
            // at 4, so an impossible month or day fails TryParse.
            if (!DateTime.TryParse(birth, out var birthDate))
            {
                Singleton<LogHelper>.Instance.Log("[实名认证][18位身份证格式校验]出生日期格式错误");
                failReason = "身份证格式错误";
                return false;
            }
            //判断最后一位数字
            var arrVerifyCode = "1,0,x,9,8,7,6,5,4,3,2".Split(',');
            var wi = "7,9,10,5,8,4,2,1,6,3,7,9,10,5,8,4,2".Split(',');
            var TIdCard = Id.Remove(17).ToCharArray();
            // Checksum: each of the first 17 digits is multiplied by its weight and summed, and
            // the sum modulo 11 indexes arrVerifyCode. The result is compared with the lower-cased
            // last character, so x and X both pass.
            var sum = 0;
            for (var i = 0; i < 17; i++)
            {
                sum += int.Parse(wi[i]) * int.Parse(TIdCard[i].ToString());
            }
            int mod = 0;
            Math.DivRem(sum, 11, out mod);
            var crcode = arrVerifyCode[mod];
            if (crcode != Id.Substring(17, 1).ToLower())
            {
                Singleton<LogHelper>.Instance.Log("[实名认证][18位身份证格式校验]校验码校验错误");
                failReason = "身份证格式错误";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that the id is all digits with a nonzero first digit, has a prefix listed in
        /// address_code, and has a parsable date; there is no check character here.
        /// </summary>
        public static bool CheckIDCard15(string Id, out string failReason)
        {
            failReason = "";
            if (!long.TryParse(Id, out long n) || n < Math.Pow(10, 14))
            {

                Singleton<LogHelper>.Instance.Log("[实名认证][15位身份证格式校验]非全数字或者位数不足");
                failReason = "身份证格式错误";
                return false;
            }
            var address_code = "11x22x35x44x53x12x23x36x45x54x13x31x37x46x61x14x32x41x50x62x15x33x42x51x63x21x34x43x52x64x65x71x81x82x91";
            if (address_code.IndexOf(Id.Remove(2)) == -1)
            {
                Singleton<LogHelper>.Instance.Log("[实名认证][15位身份证格式校验]省份代码校验失败");
                failReason = "身份证格式错误";
                return false;
            }
            // Characters 6 to 11, read as YYMMDD, become YY-MM-DD, leaving a two-digit year for
            // DateTime.TryParse.
            var birth = Id.Substring(6, 6).Insert(4, "-").Insert(2, "-");
            if (!DateTime.TryParse(birth, out var birthDate))
            {
                Singleton<LogHelper>.Instance.Log("[实名认证][15位身份证格式校验]出生日期格式错误");
                failReason = "身份证格式错误";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the birth date as Unix seconds when the form check passes and the date parses.
        /// With checks off, a 15- or 18-character id whose date fails yields (false,
        /// long.MinValue), and any other length yields (true, long.MinValue).
        /// </summary>
        public static (bool success, long unix) GetIDCardBirthUnix(string id)
        {
            if (CheckIdCardForm(id, out string _))
            {
                if (id.Length == 15)
                {
                    var birth = id.Substring(6, 6).Insert(4, "-").Insert(2, "-");
                    if (DateTime.TryParse(birth, out var birthDate))
                    {
                        return (true, birthDate.Unix());
                    }
                    return (false, long.MinValue);
                }
                else if (id.Length == 18)
                {
                    var birth = id.Substring(6, 8).Insert(6, "-").Insert(4, "-");
                    if (DateTime.TryParse(birth, out var birthDate))
                    {
                        return (true, birthDate.Unix());
                    }
                    return (false, long.MinValue);
                }
                return (true, long.MinValue);
            }
            return (false, long.MinValue);
        }
    }
}
