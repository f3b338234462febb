// Stand-in for the maker's BraroNia.Localize package (not available here): a key found in the loaded net table gives its text, any other key the given text.
using System.Collections.Generic;
using BraroNia.Common;

namespace BraroNia.Localize
{
    public class Localization : Singleton<Localization>
    {
        /// <summary>
        /// 从服务器加载的多语言表，默认为空
        /// </summary>
        public Dictionary<string, string> NetTable { get; } = new Dictionary<string, string>();

        public string GetNetLocalization(string key, string text) => NetTable.TryGetValue(key, out var value) ? value : text;
    }
}
