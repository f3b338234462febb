// Stand-in for the maker's BraroNia.Data package (not available here): a key/value store saved as JSON, and JSON files.
using System;
using System.Collections.Generic;
using System.IO;
using BraroNia.Common;
using Newtonsoft.Json;

namespace BraroNia.Data
{
    public class DataHelper : Singleton<DataHelper>
    {
        /// <summary>
        /// 持久化目录，游戏需要在使用实名包之前设置
        /// </summary>
        public string InternalPersistentPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroNia");

        private Dictionary<string, string> _values;

        private string ValuesPath => Path.Combine(InternalPersistentPath, "DataHelper.json");

        private Dictionary<string, string> Values => _values ??= ReadObject<Dictionary<string, string>>(ValuesPath) ?? new Dictionary<string, string>();

        public int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var value) && int.TryParse(value, out var result) ? result : defaultValue;

        public void SetInt(string key, int value) => Values[key] = value.ToString();

        public string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var value) ? value : defaultValue;

        public void SetString(string key, string value) => Values[key] = value;

        /// <summary>
        /// 把键值写入持久化目录，下次启动读回
        /// </summary>
        public void Save() => WriteObject(Values, ValuesPath);

        public T ReadObject<T>(string path)
        {
            if (!File.Exists(path))
            {
                return default;
            }

            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public void WriteObject(object obj, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }

        public void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
