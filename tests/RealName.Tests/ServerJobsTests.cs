/*
 * Runs the features that go through the real-name server against RealNameStubServer. Each test
 * starts the server on port 0 so the system picks a free loopback port. StartServer points
 * DefaultRealNameSvr at that port and switches verification to ServerCheck through TestEnv.Reset,
 * and the using block disposes the server afterwards. Tests drive EasyRealNameAgent and
 * RealNameApi, then read the server's records back. Answer lines for the verification flow are
 * queued through the input string, which Reset puts on Console.In. Calls the agent does not await
 * are polled with TestEnv.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BraroNia.Common;
using BraroNia.Net;
using BraroNia.RealName.Config;
using BraroNia.RealName.PlayerData;
using BraroNia.RealName.RealNameVerifyStrategy;
using BraroNia.RealName.Server;
using BraroNia.RealName.Sundry;
using BraroNia.RealName.Wrapper;
using Xunit;

namespace BraroNia.RealName.Tests
{
    /// <summary>
    /// 经过实名服务器的功能：每个测试在空闲的回环端口上启动替身服务器，DefaultRealNameSvr 指向它
    /// </summary>
    public class ServerJobsTests
    {
        /// <summary>
        /// Reset runs after the server has its port, so the address can be written into the config,
        /// and edit runs last so a test can override these fields. NeedConfirmIdCardLocal is
        /// cleared after Reset because Reset sets it back to true.
        /// </summary>
        private static RealNameStubServer StartServer(Action<RealNameConfig> edit = null, string input = "", int pendingSeconds = 0)
        {
            // pendingSeconds is passed to the server; the pending-binding test uses it to keep a
            // binding unresolved for a while.
            var server = RealNameStubServer.Start(0, pendingSeconds);
            TestEnv.Reset(c =>
            {
                c.RealNameVerifyType = RealNameVerifyType.ServerCheck;
                c.DefaultRealNameSvr = $"127.0.0.1:{server.Port}";
                edit?.Invoke(c);
            }, input);
            RealNameSundry.NeedConfirmIdCardLocal = false;
            return server;
        }

        /// <summary>
        /// 启动，并记录期间 GetRealNameEvent 的结果
        /// </summary>
        private static async Task<List<bool>> StartRecordingFetches()
        {
            var fetched = new List<bool>();
            Action<bool> onFetch = fetched.Add;
            // The handler is removed in finally so a failing Start does not leave it on the static
            // event for later tests.
            EasyRealNameAgent.GetRealNameEvent += onFetch;
            try
            {
                await EasyRealNameAgent.Start();
            }
            finally
            {
                EasyRealNameAgent.GetRealNameEvent -= onFetch;
            }

            return fetched;
        }

        /// <summary>
        /// Records the agent writes while no account is logged in are looked up under this key, as
        /// the later tests do.
        /// </summary>
        private static string Device => CommonWrapper.Wrapper.ChannelName_DeviceId;

        [Fact]
        public async Task RealNameApi_SixCallsWork_Directly()
        {
            using (StartServer())
            {
                await EasyRealNameAgent.Init();
                var api = RealNameApi.Instance;
                // An empty name is rejected as an invalid parameter before anything is bound.
                Assert.Equal(Err.InvalidParam, (await api.SetRealNameInfo("", TestEnv.AdultId, "a1")).err);
                var bound = await api.SetRealNameInfo("张三", TestEnv.AdultId, "a1");
                // The age field of the reply holds the birth time as Unix seconds, and modifyCount
                // starts at the server's ChangeAllowance.
                Assert.Equal((Err.Succ, RealNameSundry.GetIDCardBirthUnix(TestEnv.AdultId).unix, (byte)RealNameStubServer.ChangeAllowance), (bound.err, bound.age, bound.modifyCount));
                var missing = await api.GetRealNameInfo("a2");
                // An unbound account reads as NotFound and not pending. Copying from it also
                // fails, while copying from a1 to a2 succeeds and returns the same birth value in
                // personId.
                Assert.Equal((Err.NotFound, false), (missing.err, missing.personIdPending));
                Assert.Equal(Err.NotFound, (await api.SetRealNameInfoByAccountIdOrDeviceId("a2", "a3")).err);
                var copied = await api.SetRealNameInfoByAccountIdOrDeviceId("a1", "a2");
                Assert.Equal((Err.Succ, bound.age), (copied.err, copied.personId));
                var fetched = await api.GetRealNameInfo("a2");
                Assert.Equal((Err.Succ, bound.age, bound.personaldHash, false), (fetched.err, fetched.age, fetched.personaldHash, fetched.personIdPending));

                // An account with no play record reads as -1, -1 and 0.
                Assert.Equal((-1, -1, 0f), await api.GetPlayedTime("a1"));
                // Each SetPlayedTime replaces the whole record, so the second call changes both
                // the time and the amount.
                await api.SetPlayedTime("a1", 9841, 600, 0f);
                Assert.Equal((9841, 600, 0f), await api.GetPlayedTime("a1"));
                await api.SetPlayedTime("a1", 9841, 700, 12.5f);
                Assert.Equal((9841, 700, 12.5f), await api.GetPlayedTime("a1"));
                await api.HeartBeat("a1");
            }
        }

        [Fact]
        public async Task Start_FetchesTheRecordBoundBefore()
        {
            using (StartServer())
            {
                await EasyRealNameAgent.Init();
                await RealNameApi.Instance.SetRealNameInfo("张三", TestEnv.AdultId, Device);
                // Clearing IsInit makes Start run its initialisation again even though Init
                // already ran.
                EasyRealNameAgent.IsInit = false;
                // A single fetch event with true shows that the record bound earlier under the
                // device key was found.
                Assert.Equal(new[] { true }, await StartRecordingFetches());
                Assert.Equal(PlayerType.Adult, EasyRealNameAgent.PlayerType);
                Assert.Equal(DataFrom.BraroNiaServer, PlayerBirthNameData.Data.DataFrom);
            }
        }

        [Fact]
        public async Task ServerCheck_BindsAnAdultsIdCard()
        {
            using (StartServer())
            {
                Assert.Equal((true, "验证成功"), await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId));
                Assert.Equal(PlayerType.Adult, EasyRealNameAgent.PlayerType);
                Assert.Equal(DataFrom.BraroNiaServer, PlayerBirthNameData.Data.DataFrom);
                Assert.Equal((uint)RealNameStubServer.ChangeAllowance, PlayerBirthNameData.Data.RemainModifyTimes);
            }
        }

        [Fact]
        public async Task ServerCheck_RefusesABadId_AndChangesPastTheLimit()
        {
            // Two answer lines are queued on Console.In for the prompts the verification flow
            // reads.
            using (StartServer(input: "2\n2\n"))
            {
                RealNameSundry.Now = TestEnv.Friday2030;
                // This id fails the check-code test of CheckIDCard18, so the binding is refused
                // with the server's reason.
                Assert.Equal((false, "设置实名失败:请使用有效的身份证信息"), await EasyRealNameAgent.VerifyRealNameInfo("张三", "110101198001010011"));
                // Two changes use up the whole allowance and leave RemainModifyTimes at 0. The
                // third change is refused, and the age stays at the last accepted id, 17.
                Assert.True((await EasyRealNameAgent.VerifyRealNameInfo("李四", TestEnv.Child12Id)).Item1);
                Assert.True((await EasyRealNameAgent.VerifyRealNameInfo("李四", TestEnv.Child17Id)).Item1);
                Assert.Equal(0u, PlayerBirthNameData.Data.RemainModifyTimes);
                Assert.Equal((false, "设置实名失败:更改次数已达上限"), await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId));
                Assert.Equal(17, PlayerBirthNameData.Age);
            }
        }

        [Fact]
        public async Task PendingBinding_RaisesEnterPending_AndIsResolvedByALaterFetch()
        {
            // PendingRequestInterval 0 lets a later Update ask for the pending result without
            // waiting for an interval.
            using (StartServer(c => c.PendingRequestInterval = 0, input: "1\n", pendingSeconds: 8))
            {
                var entered = 0;
                Action onPending = () => entered++;
                EasyRealNameAgent.EnterPendingEvent += onPending;
                try
                {
                    // The first attempt raises EnterPendingEvent once and reports not yet
                    // verified.
                    Assert.Equal((false, "实名认证中"), await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId));
                }
                finally
                {
                    EasyRealNameAgent.EnterPendingEvent -= onPending;
                }

                Assert.Equal(1, entered);
                Assert.True(PlayerBirthNameData.IsPending);
                // 实名中再次实名：对话框选择“等待结果”
                Assert.Equal((false, "等待实名结果返回中"), await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId));
                Assert.True(PlayerBirthNameData.IsPending);

                await Task.Delay(4500);
                // Update starts the fetch without awaiting it, so the test polls until the pending
                // flag clears and the adult result is applied.
                EasyRealNameAgent.Update(1);
                Assert.True(await TestEnv.WaitFor(() => !PlayerBirthNameData.IsPending));
                Assert.Equal(PlayerType.Adult, EasyRealNameAgent.PlayerType);
            }
        }

        [Fact]
        public async Task DeviceRecord_IsBoundToTheLoggedInAccount()
        {
            using (StartServer(c => c.LimitRealNameDataCopy = false))
            {
                // A stale pending flag on the device record is cleared when the device fetch finds
                // nothing.
                PlayerBirthNameData.DeviceRealNameData.PendingData = (true, 0, 0);
                Assert.Equal((false, "获取实名失败"), await EasyRealNameAgent.GetDeviceRealNameInfo());
                Assert.False(PlayerBirthNameData.IsPending);

                Assert.True((await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId)).Item1);
                Assert.Equal((true, "获取实名成功"), await EasyRealNameAgent.GetDeviceRealNameInfo());
                // Login binds the device record to the new account in the background, so the wait
                // covers an unawaited call.
                RealNameWrapper.OnAccountLoginSuccess("uid-7");
                Assert.True(await TestEnv.WaitFor(() => PlayerBirthNameData.IsVerified));
                Assert.Equal("uid-7", RealNameSundry.AccountId.Item2);
                Assert.Equal(PlayerType.Adult, EasyRealNameAgent.PlayerType);
                Assert.Equal(Err.Succ, (await RealNameApi.Instance.GetRealNameInfo("uid-7")).err);
            }
        }

        [Fact]
        public async Task MinorsPurchase_IsUploaded_AndReadBackByHistory()
        {
            // ChildrenAdditionUploadData set to true turns on uploading the minor's play and
            // purchase data to the server.
            using (StartServer(c => c.ChildrenAdditionUploadData = (true, 5), input: "2\n"))
            {
                RealNameSundry.Now = TestEnv.Friday2030;
                Assert.True((await EasyRealNameAgent.VerifyRealNameInfo("李四", TestEnv.Child12Id)).Item1);
                // A Date above 0 shows the first upload has reached the server.
                Assert.True(await TestEnv.WaitFor(async () => (await RealNameApi.Instance.GetPlayedTime(Device)).Date > 0));
                EasyRealNameAgent.AddPurchase(30);
                Assert.True(await TestEnv.WaitFor(async () => (await RealNameApi.Instance.GetPlayedTime(Device)).PurchaseAmount == 30f));

                // Clearing the local data before fetching history shows that the 30 comes back
                // from the server, not from the cache.
                PlayTimePurchaseData.Clear();
                Assert.Equal(0f, PlayTimePurchaseData.GetMonthPay());
                await EasyRealNameAgent.GetHistoryPlayTimePurchaseData();
                Assert.Equal(30f, PlayTimePurchaseData.GetMonthPay());
            }
        }

        [Fact]
        public async Task Update_SendsAHeartbeatEveryInterval()
        {
            using (var server = StartServer())
            {
                await EasyRealNameAgent.Start();
                // Reset put LastHeartTime far in the past, so the first Update is due to send a
                // heartbeat. The second Update comes right after, inside the interval, so the
                // count is still 1 after 300 ms.
                EasyRealNameAgent.Update(1);
                Assert.True(await TestEnv.WaitFor(() => server.HeartBeatCount(Device) == 1));
                EasyRealNameAgent.Update(1);
                await Task.Delay(300);
                Assert.Equal(1, server.HeartBeatCount(Device));
            }
        }

        [Fact]
        public async Task NoServerRunning_StartAndVerificationFailQuietly()
        {
            // Binding port 0 and stopping at once yields a port with nothing listening, so
            // connections are refused quickly.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            TestEnv.Reset(c =>
            {
                c.RealNameVerifyType = RealNameVerifyType.ServerCheck;
                c.DefaultRealNameSvr = $"127.0.0.1:{closedPort}";
            });
            RealNameSundry.NeedConfirmIdCardLocal = false;
            // Start still completes and reports one failed fetch instead of throwing.
            Assert.Equal(new[] { false }, await StartRecordingFetches());
            Assert.Equal((false, "无法连接到服务器，请稍后重试"), await EasyRealNameAgent.VerifyRealNameInfo("张三", TestEnv.AdultId));
            Assert.Equal(PlayerType.Visitor, EasyRealNameAgent.PlayerType);

            TestEnv.Reset();
            await EasyRealNameAgent.Start();
            Assert.False(EasyRealNameAgent.IsInit);
            await EasyRealNameAgent.Start(); // 初始化失败后再次启动，回调只订阅一次
            // Reset set the delegate to null, so a single entry in GetInvocationList shows the
            // repeated Start did not subscribe twice.
            Assert.Single(RealNameWrapper.OnAccountLoginSuccess.GetInvocationList());
        }
    }
}
