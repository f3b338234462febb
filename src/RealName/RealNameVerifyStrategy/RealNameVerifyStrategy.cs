/*
 * Two contracts: a verify strategy takes name, id and identify type, while an identify strategy
 * handles one IdentifyType; both return (success, message).
 */
using System.Threading.Tasks;

namespace BraroNia.RealName.RealNameVerifyStrategy
{
    public interface IRealNameVerifyStrategy
    {
        RealNameVerifyType RealNameVerifyType { get; }
        
        Task<(bool, string)> VerifyRealName(string name, string id, IdentifyType identifyType);
    }
    
    public interface IdentifyStrategy
    {
        IdentifyType IdentifyType { get; }
        Task<(bool, string)> Identify(string name,string id);
    }
}
