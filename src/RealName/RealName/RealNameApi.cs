/*
 * Sends real-name and play-time requests for an account or device id to the SDK server and turns
 * each reply into a tuple. Each public method logs the id with its hash from
 * GetAccountIdOrDeviceIdHash. It builds a sendPack lambda that writes fields in a fixed order,
 * wraps BaseApi.SdkSvrRpc for one RpcEnum in a Func, and passes that, with an optional reply
 * parser, expCallback and trySendCount, to BaseApi.ReCallRpc. The parsers read fields in the order
 * the server writes them and return sentinel values when the error code is not success. The class
 * keeps no state of its own.
 */
using BraroNia.Base;
using BraroNia.Common;
using BraroNia.Log;
using System;
using System.Threading.Tasks;
using BraroNia.Net;
using BraroNia.Net.NetData;
using BraroNia.Utils;
using System.Text.RegularExpressions;

namespace BraroNia.RealName
{
    public class RealNameApi : Singleton<RealNameApi>
    {
#region 获取防沉迷数据
        /// <summary>
        /// 获取实名信息 非华为AppGallery平台不需要调用
        /// </summary>
        public Task<(Err err, long age, byte modifyCount, uint personaldHash, string personHash)> SetRealNameInfo(string name, string identyNumber, string accountIdOrDeviceId,bool isForce = false, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            // The hash appears only in the log lines and is never written into the request.
            String hashString = GetAccountIdOrDeviceIdHash(accountIdOrDeviceId);
            LogHelper.Instance.Log("SetRealNameInfo start:姓名:" + name + " 身份证号:***" + " 账号:" + accountIdOrDeviceId + " 哈希" + hashString);
            // If any input is empty, or the configured GameName is empty, the method returns at
            // once without a network call. The completed task carries Err.InvalidParam and
            // long.MinValue as the age, the same failure shape the reply parser produces.
            if (string.IsNullOrEmpty(identyNumber) || string.IsNullOrEmpty(name)
                || string.IsNullOrEmpty(accountIdOrDeviceId) || string.IsNullOrEmpty(CommonConfig.Config.GameName))
            {
                return Task.FromResult((Err.InvalidParam, (long.MinValue), (byte)0, (uint)0, string.Empty));
            }

            // Field order here is what the server reads for RpcRequestBindingPersonalIdV1: id
            // number, name, account or device id, the isForce flag, then the game name. GameName
            // is read when the lambda runs, not when SetRealNameInfo is called.
            Action<INetPack> sendPack = (INetPack buf) =>
            {
                buf.WriteString(identyNumber);
                buf.WriteString(name);
                buf.WriteString(accountIdOrDeviceId);
                buf.WriteBool(isForce);
                buf.WriteString(CommonConfig.Config.GameName);
            };
            // Wrapping the call in a Func means nothing is sent until ReCallRpc invokes it, and
            // the same sendPack can be used on every invocation.
            Func<Task<INetPack>> sendPackFunc = () => BaseApi.Instance.SdkSvrRpc(RpcEnum.RpcRequestBindingPersonalIdV1, sendPack);

            Func<INetPack, (Err err, long age, byte modifyCount, uint personaldHash, string personHash)> recvCallBack = (recvBuf) =>
            {
                // The error code comes first in the reply. Each branch below must read exactly the
                // fields the server wrote for that code, or later reads go out of step.
                var err = BaseApi.Instance.GetErrCode(recvBuf);
                LogHelper.Instance.Log("SetRealNameInfo:" +err);
                if (err == Err.ErrSucc)
                {
                    var age = recvBuf.ReadInt64();
                    var modifyCount = recvBuf.ReadUInt8();
                    var personaldHash = recvBuf.ReadUInt32();
                    var personHash = recvBuf.ReadString();
                    // The hash string is still read so the stream moves past it, then replaced
                    // with a mask, so the caller and the log only ever see ***.
                    personHash = "***";
                    LogHelper.Instance.Log($"SetRealNameInfo {accountIdOrDeviceId} {hashString} Success: ***,{name},HashResult{personaldHash},RemainModifyTimes:{modifyCount}");
                    return (err, age, modifyCount, personaldHash, personHash);
                }
                else if (err == Err.PersonalIdCountryNotSupport)
                {
                    // With PersonalIdCountryNotSupport the reply carries only the remaining modify
                    // count. That is the one field read, and age stays long.MinValue.
                    var modifyCount = recvBuf.ReadUInt8();
                    return (err, (long.MinValue), modifyCount, (uint)0, string.Empty);
                }
                // Any other code yields the all-sentinel tuple without reading further.
                return (err, (long.MinValue), (byte)0, (uint)0, string.Empty);
            };
            // trySendCount defaults to 2 and, along with expCallback, is passed on unchanged to
            // ReCallRpc.
            return BaseApi.Instance.ReCallRpc(sendPackFunc, recvCallBack, expCallback: expCallback, trySendCount: trySendCount);
        }

        /// <summary>
        /// 绑定两个账号的防沉迷数据,因为是账号绑定，所以8.0和8.1账号都不支持数据绑定, 登录数据缺失时调用
        /// </summary>
        public Task<(Err err, long personId, byte modifyCount, string personHash)> SetRealNameInfoByAccountIdOrDeviceId(string fromAccountIdOrDeviceId, string toAccountIdOrDeviceId, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            // Unlike SetRealNameInfo, neither id is checked for null or empty here. Both hashes
            // serve only the log line.
            String oldHashString = GetAccountIdOrDeviceIdHash(fromAccountIdOrDeviceId);
            String newHashString = GetAccountIdOrDeviceIdHash(toAccountIdOrDeviceId);
            LogHelper.Instance.Log("SetRealNameInfoByHash:老帐号:" + fromAccountIdOrDeviceId + ",哈希:" + oldHashString + ";新账号:" + toAccountIdOrDeviceId + ",哈希:" + newHashString);

            // Request order for RpcBindPlayerThreeElementV1: source id, target id, game name.
            Action<INetPack> sendPack = (INetPack buf) =>
            {
                buf.WriteString(fromAccountIdOrDeviceId);
                buf.WriteString(toAccountIdOrDeviceId);
                buf.WriteString(CommonConfig.Config.GameName);
            };
            Func<Task<INetPack>> sendPackFunc = () => BaseApi.Instance.SdkSvrRpc(RpcEnum.RpcBindPlayerThreeElementV1, sendPack);

            Func<INetPack, (Err err, long personId, byte modifyCount, string personHash)> recvCallBack = (recvBuf) =>
            {
                var err = BaseApi.Instance.GetErrCode(recvBuf);
                LogHelper.Instance.Log("SetRealNameInfoByAccountIdOrDeviceId result:" + err.ToString());
                if (err == Err.ErrSucc)
                {
                    // On success the reply holds a person id, the modify count and a hash string,
                    // and the hash is masked the same way as in SetRealNameInfo.
                    var personId = recvBuf.ReadInt64();
                    var modifyCount = recvBuf.ReadUInt8();
                    var personHash = recvBuf.ReadString();
                    personHash = "***";
                    LogHelper.Instance.Log($"SetRealNameInfoByAccountIdOrDeviceId Success: {fromAccountIdOrDeviceId},{toAccountIdOrDeviceId},result:{personId},Change Count: {modifyCount}");
                    return (err, personId, modifyCount, personHash);
                }
                else
                {
                    // Every non-success code maps to long.MinValue, a zero count and an empty
                    // hash, and nothing more is read.
                    return (err, (long.MinValue), (byte)0, string.Empty);
                }
            };
            return BaseApi.Instance.ReCallRpc(sendPackFunc, recvCallBack, expCallback: expCallback, trySendCount: trySendCount);
        }

        /// <summary>
        /// 获取玩家实名信息
        /// </summary>
        public Task<(Err err, long age, byte modifyCount, uint personaldHash, string personHash, bool personIdPending)> GetRealNameInfo(string accountIdOrDeviceId, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            string hashString = GetAccountIdOrDeviceIdHash(accountIdOrDeviceId);
            LogHelper.Instance.Log("GetRealNameInfo accountId:" + accountIdOrDeviceId + " " + hashString);
            Action<INetPack> sendPack = (INetPack buf) =>
            {
                buf.WriteString(accountIdOrDeviceId);
                buf.WriteString(CommonConfig.Config.GameName);
            };
            Func<Task<INetPack>> sendPackFunc = () => BaseApi.Instance.SdkSvrRpc(RpcEnum.RpcQueryPersonalIdV1, sendPack);

            // The parser's tuple element names differ from the declared return names. Tuples
            // convert by position, so callers receive them as age, modifyCount, personaldHash,
            // personHash, personIdPending.
            Func<INetPack, (Err err, long age, byte modifyCount, uint personHashedId, string fullHashString, bool personIdPending)> recvCallBack = (recvBuf) =>
            {
                var err = BaseApi.Instance.GetErrCode(recvBuf);
                LogHelper.Instance.Log($"GetRealNameInfo {accountIdOrDeviceId} {hashString} result: {err}");
                if (err == Err.ErrSucc)
                {
                    long age = recvBuf.ReadInt64();
                    byte modifyCount = recvBuf.ReadUInt8();
                    uint personHashedId = recvBuf.ReadUInt32();
                    string fullHashString = recvBuf.ReadString();
                    fullHashString = "***";
                    // The pending flag follows the hash string in the reply, so it can only be
                    // read after that string is consumed. Reassigning the mask does not touch the
                    // stream.
                    bool personIdPending = recvBuf.ReadBool();

                    // The value held in age is turned into a date by TimeUtil.ToDateTime for this
                    // log, and the next line labels it birthdayTicks.
                    LogHelper.Instance.Log("获取实名信息成功:" + TimeUtil.ToDateTime(age).ToString(TimeUtil.EnCultureInfo));
                    LogHelper.Instance.Log($"GetRealNameInfo {accountIdOrDeviceId} {hashString} Success,birthdayTicks: {age},personHash {personHashedId},remainModifyTimes: {modifyCount},isPending:{personIdPending}");
                    return (err, age, modifyCount, personHashedId, fullHashString, personIdPending);
                }
                else
                {
                    // Failure also reports personIdPending as false, so a false flag alone does
                    // not mean success.
                    return (err, (long.MinValue), (byte)0, (uint)0, string.Empty, false);
                }
            };
            return BaseApi.Instance.ReCallRpc(sendPackFunc, recvCallBack, expCallback: expCallback, trySendCount: trySendCount);
        }
        #endregion
        #region 未成年人游戏时长相关 非华为AppGallery平台不需要调用
        /// <summary>
        /// 玩家时长相关操作
        /// </summary>
        public Task SetPlayedTime(string accountIdOrDeviceId, int date, int playedTime, float purchaseAmount, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            // No reply parser is passed, so the returned Task carries no result and the server's
            // error code is not surfaced to the caller.
            string hashString = GetAccountIdOrDeviceIdHash(accountIdOrDeviceId);
            LogHelper.Instance.Log($"SetPlayedTime accountId:{accountIdOrDeviceId} hash:{hashString} date{date} playedTime{playedTime} purchase{purchaseAmount}");
            Action<INetPack> sendPack = (INetPack buf) =>
            {
                buf.WriteString(accountIdOrDeviceId);
                buf.WriteInt32(date);
                buf.WriteInt32(playedTime);
                buf.WriteString(CommonConfig.Config.GameName);
                // The amount is appended only when it is above zero, so the packet length varies.
                // With 0f or a negative value it ends after the game name; with 6.5f a trailing
                // float follows.
                if (purchaseAmount > 0f)
                {
                    buf.WriteFloat(purchaseAmount);
                }
            };
            Func<Task<INetPack>> sendPackFunc = () => BaseApi.Instance.SdkSvrRpc(RpcEnum.RpcUpdatePlayerTimesV1, sendPack);
            return BaseApi.Instance.ReCallRpc(sendPackFunc, expCallback: expCallback, trySendCount: trySendCount);
        }

        /// <summary>
        /// 获取玩家时长数据
        /// </summary>
        public Task<(int Date, int Time, float PurchaseAmount)> GetPlayedTime(string accountIdOrDeviceId, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            string hashString = GetAccountIdOrDeviceIdHash(accountIdOrDeviceId);
            LogHelper.Instance.Log("GetPlayedTime accountId:" + accountIdOrDeviceId + " " + hashString);
            Action<INetPack> sendPack = (INetPack buf) =>
            {
                buf.WriteString(accountIdOrDeviceId);
                buf.WriteString(CommonConfig.Config.GameName);
            };
            Func<Task<INetPack>> sendPackFunc = () => BaseApi.Instance.SdkSvrRpc(RpcEnum.RpcQueryPlayerTimesV1, sendPack);
            Func<INetPack, (int Date, int Time, float PurchaseAmount)> recvCallBack = (recvBuf) =>
            {
                var err = BaseApi.Instance.GetErrCode(recvBuf);
                LogHelper.Instance.Log($"GetPlayedTime {accountIdOrDeviceId} result: {err}");
                if (err == Err.ErrSucc)
                {
                    // On success date, time and amount are read in that order.
                    var date = recvBuf.ReadInt32();
                    var time = recvBuf.ReadInt32();
                    var purchaseAmount = recvBuf.ReadFloat();
                    LogHelper.Instance.Log($"GetPlayedTime {accountIdOrDeviceId} data: {(date, time, purchaseAmount)}");
                    return (date, time, purchaseAmount);
                }
                else
                {
                    // This tuple has no error field, so failure is signalled by -1 for both date
                    // and time and 0 for the amount.
                    return (-1, -1, 0);
                }
            };
            return BaseApi.Instance.ReCallRpc(sendPackFunc, recvCallBack, expCallback: expCallback, trySendCount: trySendCount);
        }

        /// <summary>
        /// 心跳
        /// </summary>
        public Task HeartBeat(string accountIdOrDeviceId, Action<Exception> expCallback = null, int trySendCount = 2)
        {
            string hashString = GetAccountIdOrDeviceIdHash(accountIdOrDeviceId);
            LogHelper.Instance.Log("HeartBeat accountId:" + accountIdOrDeviceId + " " + hashString);
            // Sends the same two fields as GetPlayedTime under RpcHeartBeatReqId and, like
            // SetPlayedTime, reads no reply.
            Action<INetPack> sendPack = (INetPack buf) =>
            {
                buf.WriteString(accountIdOrDeviceId);
                buf.WriteString(CommonConfig.Config.GameName);
            };
            Func<Task<INetPack>> sendPackFunc = () => BaseApi.Instance.SdkSvrRpc(RpcEnum.RpcHeartBeatReqId, sendPack);
            return BaseApi.Instance.ReCallRpc(sendPackFunc, expCallback: expCallback, trySendCount: trySendCount);
        }
        #endregion

        private string GetAccountIdOrDeviceIdHash(string accountIdOrDeviceId)
        {
            string hashString;
            // A null id or an all-digit id gives an empty string. Anything else is hashed with
            // StringHash.Hash, including an empty string, because the pattern needs at least one
            // digit. For example, "123456" logs no hash, while "a1b2" logs the hash's ToString
            // text.
            if (accountIdOrDeviceId == null || Regex.IsMatch(accountIdOrDeviceId, @"^[0-9]+$"))
            {
                hashString = string.Empty;
            }
            else
            {
                hashString = StringHash.Hash(accountIdOrDeviceId).ToString();
            }
            return hashString;
        }
    }
}
