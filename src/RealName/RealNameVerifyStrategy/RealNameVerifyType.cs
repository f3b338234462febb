/*
 * IdentifyType values are single bits from 1 to 16, so they can be OR-ed; RealNameVerifyType
 * starts at NotCheck, which is 0.
 */
using System;

namespace BraroNia.RealName.RealNameVerifyStrategy
{
    [Flags]
    public enum IdentifyType
    {
        IdCard = 0x1,
        Passport = 0x2,
        EEP_HongKong_Macao = 0x1 << 2,
        BirthDay = 0x1 << 3,
        Outseas = 0x1 << 4,
    }
    
    [Serializable]
    public enum RealNameVerifyType
    {
        NotCheck = 0,
        ClientCheck,
        ServerCheck,
    }
    
}
