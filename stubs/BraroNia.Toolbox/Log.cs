// Stand-in for the maker's BraroNia.Log package (not available here): writes to standard error.
using System;
using BraroNia.Common;

namespace BraroNia.Log
{
    public class LogHelper : Singleton<LogHelper>
    {
        public void Log(string msg)
        {
            Console.Error.WriteLine($"[Log] {msg}");
        }

        public void LogError(string msg)
        {
            Console.Error.WriteLine($"[Error] {msg}");
        }

        public void LogError(Exception e)
        {
            Console.Error.WriteLine($"[Error] {e}");
        }
    }
}
