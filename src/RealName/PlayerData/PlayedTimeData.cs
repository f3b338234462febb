/*
 * Serializable record of one play session as Unix start and end seconds, with derived total and
 * cross-day figures.
 */
using BraroNia.Data;
using BraroNia.RealName.Sundry;
using BraroNia.Utils;
using System;

namespace BraroNia.RealName.PlayerData
{
    [Serializable]
    public class PlayedTimeData
    {
        /// <summary>
        /// Copied into LaunchUnix by the two-argument constructor, so it must be set before records
        /// are created.
        /// </summary>
        public static long ThisTimeLaunchUnix = 0;

        /// <summary>
        /// 用于标记是否真的玩过
        /// </summary>
        public bool Alive { get; set; }

        public long StartUnix { get; set; }

        public long EndUnix { get; set; }

        public long LaunchUnix { get; set; }

        public bool IsCrossDay => EndUnix.ToDateTime().Date > StartUnix.ToDateTime().Date;

        public long TotalPlaySeconds => Math.Max(0, EndUnix - StartUnix);

        /// <summary>
        /// When the session crosses midnight, only the part after the end day's start counts: 23:50
        /// to 00:20 gives 1200 seconds.
        /// </summary>
        public long LastdayPlaySeconds => Math.Max(0, IsCrossDay ? (long)(EndUnix.ToDateTime() - EndUnix.ToDateTime().StartOfDay()).TotalSeconds : TotalPlaySeconds);

        /// <summary>
        /// Leaves Alive false and LaunchUnix 0, unlike the two-argument constructor.
        /// </summary>
        public PlayedTimeData()
        {

        }

        public PlayedTimeData(long startUnix, long endUnix)
        {
            StartUnix = startUnix;
            EndUnix = endUnix;
            Alive = true;
            LaunchUnix = ThisTimeLaunchUnix;
        }
    }
}
