// Stand-in for the maker's BraroNia.Localize package (not available here): no table is loaded, the given text is returned.
using BraroNia.Common;

namespace BraroNia.Localize
{
    public class Localization : Singleton<Localization>
    {
        public string GetNetLocalization(string key, string text) => text;
    }
}
