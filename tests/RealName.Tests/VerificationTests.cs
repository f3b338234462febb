/*
 * Tests EasyRealNameAgent.VerifyRealNameInfo under the client-check, server-check and not-check
 * verification modes, and under the console example program. The agent's state is read through
 * static members, so each test first calls TestEnv.Reset. Settings changes are passed to Reset as
 * a lambda, and answers to console prompts are passed in as scripted input text. The assertions
 * check the returned (success, message) pair and then the resulting PlayerType.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.RealNameVerifyStrategy;
using BraroNia.RealName.Sundry;
using Xunit;

namespace BraroNia.RealName.Tests
{
    public class VerificationTests
    {
        [Fact]
        public async Task ClientCheck_AdultIdCard_VerifiesFromTheIdsBirthDate()
        {
            TestEnv.Reset();
            (bool, string, string, string, IdentifyType) raised = default;
            Action<(bool, string, string, string, IdentifyType)> onResult = r => raised = r;
            EasyRealNameAgent.VerifyRealNameResultEvent += onResult;
            try
            {
                var result = await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId + "\n");
                Assert.Equal((true, "验证成功"), result);
                Assert.Equal((true, "验证成功", "张三", TestEnv.AdultId, IdentifyType.IdCard), raised);
            }
            finally
            {
                EasyRealNameAgent.VerifyRealNameResultEvent -= onResult;
            }

            // A successful ID-card check makes the player Adult, sets the birthday to 1980-01-01
            // from the ID, marks the data as local and leaves 4 modifications remaining.
            Assert.Equal(PlayerType.Adult, EasyRealNameAgent.PlayerType);
            Assert.Equal(new DateTime(1980, 1, 1), PlayerBirthNameData.BirthDay);
            Assert.Equal(DataFrom.Local, PlayerBirthNameData.Data.DataFrom);
            Assert.Equal(4u, PlayerBirthNameData.Data.RemainModifyTimes);
        }

        /// <summary>
        /// Each row is one refusal: a blank name, an empty ID, the Latin name "Tom", the mixed name
        /// "张3", and an ID rejected for its format.
        /// </summary>
        [Theory]
        [InlineData(" ", TestEnv.AdultId, "设置实名失败:请填写有效的姓名")]
        [InlineData("张三", "", "设置实名失败:请填写有效的证件信息")]
        [InlineData("Tom", TestEnv.AdultId, "设置实名失败:姓名格式错误")]
        [InlineData("张3", TestEnv.AdultId, "设置实名失败:姓名格式错误")]
        [InlineData("张三", "110101198001010011", "设置实名失败:身份证格式错误")]
        public async Task ClientCheck_Refusals_LeaveThePlayerAVisitor(string name, string id, string message)
        {
            TestEnv.Reset();
            Assert.Equal((false, message), await EasyRealNameAgent.VerifyRealNameInfo(name, id));
            Assert.Equal(PlayerType.Visitor, EasyRealNameAgent.PlayerType);
        }

        [Fact]
        public async Task Example_UnknownIdentifyType_IsAnsweredWithTheCommands()
        {
            // Scripts the example's console: a verify command with the unrecognised type
            // "Pasport", then quit.
            TestEnv.Reset(input: "verify 张三 " + TestEnv.AdultId + " Pasport\nquit\n");
            var stdout = Console.Out;
            var output = new StringWriter();
            // Redirects standard output so the example's printed help can be asserted. The
            // original writer is restored in finally.
            Console.SetOut(output);
            try
            {
                await Example.Program.Main(new[] { "", TestEnv.Root, "example-test" });
            }
            finally
            {
                Console.SetOut(stdout);
                TestEnv.Init(); // 示例改过的游戏配置恢复为测试的
            }

            // An unknown IdentifyType makes the example print its command usage, and the player
            // stays a visitor.
            Assert.Contains("\n命令：verify NAME ID [IdentifyType]", output.ToString());
            Assert.Equal(PlayerType.Visitor, EasyRealNameAgent.PlayerType);
        }

        [Fact]
        public async Task ServerCheck_Offline_IsRefusedBeforeAnyCall()
        {
            TestEnv.Reset(c => c.RealNameVerifyType = RealNameVerifyType.ServerCheck);
            // The network flag is switched off only after Reset, so the server-check path sees no
            // connectivity.
            CommonWrapper.Wrapper.IsNetworkReachability = false;
            Assert.Equal((false, "请先连接互联网再进行操作"), await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId));
        }

        [Theory]
        [InlineData("1", false, PlayerType.Visitor)]
        [InlineData("2", true, PlayerType.Children)]
        public async Task MinorIdCard_AsksForConfirmationFirst(string choice, bool verified, PlayerType type)
        {
            // The scripted choice answers the minor-confirmation prompt. "1" declines and asks for
            // re-entry, leaving a visitor. "2" accepts and yields Children.
            TestEnv.Reset(input: choice + "\n");
            // Pins the clock so the outcome does not depend on the real date.
            RealNameSundry.Now = TestEnv.Friday2030;
            var result = await EasyRealNameAgent.VerifyRealNameInfo("李四", TestEnv.Child12Id);
            Assert.Equal(verified, result.Item1);
            if (!verified)
            {
                Assert.Equal("请重新输入实名信息", result.Item2);
            }

            Assert.Equal(type, EasyRealNameAgent.PlayerType);
        }

        [Fact]
        public async Task NotCheck_AcceptsIdCardsAsAdults_AndBirthdaysAsGiven()
        {
            TestEnv.Reset(c => c.RealNameVerifyType = RealNameVerifyType.NotCheck);
            // In NotCheck mode even "123" passes as an ID card, and the player becomes Adult.
            Assert.True((await EasyRealNameAgent.VerifyRealNameInfo("张三", "123")).Item1);
            Assert.Equal(PlayerType.Adult, EasyRealNameAgent.PlayerType);

            TestEnv.Reset(c => c.RealNameVerifyType = RealNameVerifyType.NotCheck);
            // NeedWarChild is static, so it is turned back on in finally.
            EasyRealNameAgent.NeedWarChild = false;
            try
            {
                // A dash-separated birthday is refused while the slash form "2014/6/15" is
                // accepted, making the player Children.
                Assert.Equal((false, "设置实名失败:请输入有效的出生日期"), await EasyRealNameAgent.VerifyRealNameInfo("张三", "2014-06-15", IdentifyType.BirthDay));
                Assert.True((await EasyRealNameAgent.VerifyRealNameInfo("张三", "2014/6/15", IdentifyType.BirthDay)).Item1);
            }
            finally
            {
                EasyRealNameAgent.NeedWarChild = true;
            }

            Assert.Equal(PlayerType.Children, EasyRealNameAgent.PlayerType);
        }

        [Fact]
        public async Task ServerCheck_BirthdayIsCheckedLocally_AndPassportIsAccepted()
        {
            TestEnv.Reset(c => c.RealNameVerifyType = RealNameVerifyType.ServerCheck);
            // Under ServerCheck a future birthday is still refused. A passport and the 1990/1/1
            // birthday are accepted, and the last call leaves the player Adult.
            Assert.Equal((false, "设置实名失败:请输入有效的出生日期"), await EasyRealNameAgent.VerifyRealNameInfo("张三", "2999/1/1", IdentifyType.BirthDay));
            Assert.Equal((true, "验证成功"), await EasyRealNameAgent.VerifyRealNameInfo("John Smith", "E12345678", IdentifyType.Passport));
            Assert.Equal((true, "验证成功"), await EasyRealNameAgent.VerifyRealNameInfo("张三", "1990/1/1", IdentifyType.BirthDay));
            Assert.Equal(PlayerType.Adult, EasyRealNameAgent.PlayerType);
        }
    }
}
