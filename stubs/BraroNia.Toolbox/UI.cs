// Stand-in for the maker's BraroNia.UI package, the game's UI (not available here): a console that prints messages and reads dialog choices.
using System;

namespace BraroNia.UI
{
    public static class CommonUiUtil
    {
        public enum DialogOption
        {
            Normal,
            Center,
        }

        public static void ShowMsg(object parent, string msg, float seconds)
        {
            Console.WriteLine($"[消息] {msg}");
        }

        public static void ShowLoadingWindow(object parent, float seconds, string msg)
        {
            Console.WriteLine($"[加载中] {msg}");
        }

        public static void HideLoadingWindow(object parent)
        {
            Console.WriteLine("[加载结束]");
        }

        public static void OnOpenScene(string sceneName)
        {
            Console.WriteLine($"[打开场景] {sceneName}");
        }

        /// <summary>
        /// 打印对话框和编号按钮，从标准输入读取选择的编号并执行该按钮；输入结束时不选择
        /// </summary>
        public static void ShowNewDialogWindow(object parent, string title, string content, (string, Action) first, (string, Action) second = default, DialogOption option = DialogOption.Normal)
        {
            var buttons = second.Item1 == null ? new[] { first } : new[] { first, second };
            Console.WriteLine($"[对话框] {title}\n{content}");
            for (var i = 0; i < buttons.Length; i++)
            {
                Console.WriteLine($"  {i + 1}. {buttons[i].Item1}");
            }

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (int.TryParse(line.Trim(), out var choice) && choice >= 1 && choice <= buttons.Length)
                {
                    buttons[choice - 1].Item2?.Invoke();
                    return;
                }

                Console.WriteLine($"请输入 1 到 {buttons.Length}");
            }
        }

        public static void OnApplicationQuit()
        {
            Console.WriteLine("[退出游戏]");
            Environment.Exit(0);
        }
    }
}
