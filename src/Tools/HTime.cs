/*
 * Converts between DateTime and whole-second int counts measured from one of two fixed base times,
 * XM and DD. Each family has overloads based on the current time that forward to its DateTime
 * overload, plus a reverse conversion.
 */
using System;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 处理XM服务器时间格式和DD服务器时间格式的工具类。
    /// </summary>
    class HTime
    {
        private static readonly DateTime XMTimeBase = new DateTime(1976, 9, 7);
        private static readonly DateTime DDTimeBase = new DateTime(2008, 1, 27);

        internal static int XMTime()
        {
            return HTime.XMTime(DateTime.Now);
        }

        internal static int XMTime(bool UTCTime)
        {
            return HTime.XMTime(UTCTime ? DateTime.UtcNow : DateTime.Now);
        }

        /// <summary>
        /// Seconds are rounded to the nearest whole value by Convert.ToInt32, with ties going to
        /// even. A time before the base gives 0, and a time more than int.MaxValue seconds after
        /// the base throws OverflowException.
        /// </summary>
        internal static int XMTime(DateTime time)
        {
            if (time >= XMTimeBase)
            {
                return Convert.ToInt32((time - XMTimeBase).TotalSeconds);
            }
            else
            {
                return 0;
            }
        }

        internal static DateTime XMTimeToDateTime(int time)
        {
            // The int is widened to long when multiplied by TicksPerSecond, so the product cannot
            // overflow. For example, 90 gives the base plus 1 min 30 s, and a negative value gives
            // a time before the base.
            return XMTimeBase.Add(new TimeSpan(time * TimeSpan.TicksPerSecond));
        }

        internal static int DDTime()
        {
            return HTime.DDTime(DateTime.Now);
        }

        internal static int DDTime(bool UTCTime)
        {
            return HTime.DDTime(UTCTime ? DateTime.UtcNow : DateTime.Now);
        }

        internal static int DDTime(DateTime time)
        {
            if (time >= DDTimeBase)
            {
                return Convert.ToInt32((time - DDTimeBase).TotalSeconds);
            }
            else
            {
                return 0;
            }
        }

        internal static DateTime DDTimeToDateTime(int time)
        {
            return DDTimeBase.Add(new TimeSpan(time * TimeSpan.TicksPerSecond));
        }
    }
}
