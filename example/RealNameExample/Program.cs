// The example: a console host that plays the game's part for com.braronia.toolbox.realname.
// dotnet run --project example/RealNameExample -- [SERVER host:port] [DATA_FOLDER] [DEVICE_ID]
using System;
using System.IO;
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Data;
using BraroNia.RealName;
using BraroNia.RealName.Config;
using BraroNia.RealName.RealNameVerifyStrategy;
using BraroNia.RealName.UI;
using BraroNia.RealName.Wrapper;

namespace BraroNia.RealName.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs the package from standard input. After setup and Start it handles one command per
        /// line, then calls Update once with the whole seconds since the last Update. It stops at
        /// quit or at end of input, and each of these exits calls Destroy once.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // 在使用实名包之前：持久化目录、游戏配置、设备
            DataHelper.Instance.InternalPersistentPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "realname-example");
            CommonConfig.Config.GameName = "ExampleGame";
            CommonConfig.Config.ChannelName = "Example";
            CommonWrapper.Wrapper.DeviceId = args.Length > 2 ? args[2] : "example-device";

            var config = RealNameConfig.GetDefaultConfig();
            config.IsOpenRealNameTotalFunction = true;
            config.IsOpenPlayTimeAddition = true;
            config.RealNameVerifyType = RealNameVerifyType.ServerCheck;
            config.DefaultRealNameSvr = args.Length > 0 ? args[0] : null;
            RealNameConfig.SetConfig(config);

            // These handlers only print. They are attached before Start is awaited, so any of
            // these events raised during Start already reaches them.
            RealNameUiUtil.ShowRealNameWindowEvent += from => Console.WriteLine($"[实名窗口] 打开 ({from})");
            RealNameUiUtil.HideRealNameWindowEvent += () => Console.WriteLine("[实名窗口] 关闭");
            RealNameUiUtil.ShowPlayAdditionWindowEvent += msg => Console.WriteLine($"[游玩限制窗口] {msg}");
            RealNameUiUtil.ShowPurchaseAdditionWindowEvent += msg => Console.WriteLine($"[充值限制窗口] {msg}");
            EasyRealNameAgent.InitResultEvent += ok => Console.WriteLine($"[事件] 初始化 {ok}");
            EasyRealNameAgent.GetRealNameEvent += ok => Console.WriteLine($"[事件] 获取实名 {ok}");
            EasyRealNameAgent.VerifyRealNameResultEvent += r => Console.WriteLine($"[事件] 实名结果 {r.Item1} {r.Item2}");
            EasyRealNameAgent.EnterPendingEvent += () => Console.WriteLine("[事件] 实名中");
            EasyRealNameAgent.RemindMinuteEvent += minute => Console.WriteLine($"[事件] 剩余 {minute} 分钟");
            EasyRealNameAgent.AdditionEvent += () => Console.WriteLine("[事件] 游玩受限");
            EasyRealNameAgent.FakeTimeEvent += () => Console.WriteLine("[事件] 时间异常");

            await EasyRealNameAgent.Start();
            Console.WriteLine($"玩家类型 {EasyRealNameAgent.PlayerType}；命令：verify NAME ID [IdentifyType] | play | buy AMOUNT | login UID | pause | resume | quit");

            // Taken after Start returns, so the time spent starting is not passed to the first
            // Update.
            var last = DateTime.Now;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries stops repeated spaces from making empty tokens. A blank line
                // gives no parts and is skipped without an Update; last is not moved, so that time
                // is counted in the next Update.
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                switch (parts[0])
                {
                    // Needs at least a name and an id. The optional fourth token is matched to
                    // IdentifyType ignoring case and defaults to IdCard. If it does not parse, the
                    // guard fails and the line falls to default.
                    case "verify" when parts.Length >= 3 && Enum.TryParse(parts.Length > 3 ? parts[3] : nameof(IdentifyType.IdCard), true, out IdentifyType type):
                        var verify = await EasyRealNameAgent.VerifyRealNameInfo(parts[1], parts[2], type);
                        Console.WriteLine($"实名：{verify.Item1} {verify.Item2}；玩家类型 {EasyRealNameAgent.PlayerType}");
                        break;
                    case "play":
                        var play = EasyRealNameAgent.CanPlay();
                        var data = EasyRealNameAgent.GetCurrectData();
                        Console.WriteLine($"可以游玩：{play.Item1} {play.Item2}；玩家类型 {data.Item1}，剩余秒数 {data.Item2}，可充值上限 {data.Item3}");
                        break;
                    // The amount is parsed with the current culture's number format; a missing or
                    // unparsable amount falls to default.
                    case "buy" when parts.Length >= 2 && float.TryParse(parts[1], out var amount):
                        var buy = EasyRealNameAgent.CanPurchase(amount, true);
                        // AddPurchase runs only when CanPurchase allows the same amount, so a
                        // refused purchase is printed but not recorded.
                        if (buy.Item1)
                        {
                            EasyRealNameAgent.AddPurchase(amount);
                        }

                        Console.WriteLine($"充值 {amount}：{buy.Item1} {buy.Item2}");
                        break;
                    case "login" when parts.Length >= 2:
                        // The null-conditional call does nothing when no login handler is set.
                        RealNameWrapper.OnAccountLoginSuccess?.Invoke(parts[1]);
                        break;
                    case "pause":
                        EasyRealNameAgent.OnApplicationPause(true);
                        break;
                    case "resume":
                        EasyRealNameAgent.OnApplicationPause(false);
                        break;
                    case "quit":
                        // Returning here skips both the Update below and the Destroy after the
                        // loop, so Destroy runs once.
                        EasyRealNameAgent.Destroy();
                        return;
                    default:
                        Console.WriteLine("命令：verify NAME ID [IdentifyType] | play | buy AMOUNT | login UID | pause | resume | quit");
                        break;
                }

                // Update runs after the command, so a command typed after an idle wait sees the
                // state before that wait is passed: play after 90 s idle reports first, then
                // Update(90) runs. The cast drops fractions, so 2.7 s passes 2.
                var now = DateTime.Now;
                EasyRealNameAgent.Update((int)(now - last).TotalSeconds);
                last = now;
            }

            // Reached when standard input ends without quit.
            EasyRealNameAgent.Destroy();
        }
    }
}
