/*
 * Pairs a transfer speed with a remaining time and formats that time in Chinese day, hour, minute
 * and second units.
 */
using System;

namespace Dalrarel.Tools {
    /// <summary>
    /// 存储流量信息和事件处理的基本信息
    /// </summary>
    internal struct FlowAndTimeInfo {
        internal long FlowSpeed;
        internal TimeSpan LeftTime;

        internal static string FormatTime(TimeSpan ts) {
            return FormatTime(ts, false);
        }
        /// <summary>
        /// 将时间转换为字符串
        /// <para>1d3h5m30s</para>
        /// <para>3h5m30s</para>
        /// <para>5m30s</para>
        /// </summary>
        internal static string FormatTime(TimeSpan ts, bool smart) {
            // Once a larger unit is written, smaller ones follow even at zero: 1 day and 5 seconds
            // gives 1天0小时0分钟5秒. With smart set, output stops after hours when there are days, and
            // after minutes when the total exceeds one hour. So 2h5m30s gives 2小时5分钟, while
            // exactly 1 hour gives 1小时0分钟0秒.
            string r = string.Empty;

            if (ts.Days > 0) {
                r += ts.Days.ToString() + "天";
            }
            if (ts.Hours > 0 || r.Length > 0) {
                r += ts.Hours.ToString() + "小时";
            }
            if (smart && ts.Days > 0) {
                return r;
            }

            if (ts.Minutes > 0 || r.Length > 0) {
                r += ts.Minutes.ToString() + "分钟";
            }
            if (smart && ts.TotalHours > 1){
                return r;
            }

            r += ts.Seconds.ToString() + "秒";

            return r;
        }

        public override string ToString()
        {
            return "Speed=" + FlowSpeed + ", LeftTime=" + FormatTime(LeftTime);
        }
    }
}
