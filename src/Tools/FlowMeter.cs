/*
 * Keeps a ring of per-second byte counters for the last N seconds of the system tick clock, so
 * callers can read the previous second's flow, a windowed average and an estimated time left.
 * Every member that reads or writes counters locks the slot array and first calls Advance. Advance
 * zeroes the slots of seconds that have passed since the last call, so counts from outside the
 * window never reach a reading. The average divides by the seconds counted so far, capped at the
 * window length.
 */
using System;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 流量计：按秒记录最近若干秒的流量
    /// </summary>
    class FlowMeter
    {
        /// <summary>
        /// The count for second s lives in slot s % slots.Length.
        /// </summary>
        private long[] slots;
        private int lastSecond;
        /// <summary>
        /// A value of -1 means counting has not begun; the constructor sets it when startNow is
        /// true, otherwise the first AddFlow sets it.
        /// </summary>
        private int startSecond = -1;

        /// <summary>
        /// seconds为统计窗口的秒数；startNow为true时从现在开始计时，否则从第一次AddFlow开始
        /// </summary>
        internal FlowMeter(int seconds, bool startNow)
        {
            // A window of zero or fewer seconds still gets one slot.
            slots = new long[Math.Max(1, seconds)];
            lastSecond = GT.TickCountInSecond;
            if (startNow)
            {
                startSecond = lastSecond;
            }
        }

        /// <summary>
        /// 清除已移出窗口的各秒，返回当前秒
        /// </summary>
        private int Advance()
        {
            int now = GT.TickCountInSecond;
            // The clock went backwards, or a whole window or more has passed, so every slot is
            // stale; e.g. with 5 slots, last 10 and now 17, the gap of 7 clears everything.
            if (now < lastSecond || now - lastSecond >= slots.Length)
            {
                Array.Clear(slots, 0, slots.Length);
            }
            else
            {
                // Otherwise only the seconds after lastSecond up to now are zeroed; e.g. with 5
                // slots, last 10 and now 12, slots 1 and 2 are cleared.
                for (int s = lastSecond + 1; s <= now; s++)
                {
                    slots[s % slots.Length] = 0;
                }
            }
            lastSecond = now;
            return now;
        }

        internal void AddFlow(int bytes)
        {
            lock (slots)
            {
                int now = Advance();
                if (startSecond < 0)
                {
                    startSecond = now;
                }
                slots[now % slots.Length] += bytes;
            }
        }

        /// <summary>
        /// 上一秒的流量(字节/秒)
        /// </summary>
        internal long Flow
        {
            get
            {
                lock (slots)
                {
                    int now = Advance();
                    // Adding slots.Length keeps the index non-negative when now is 0.
                    return slots[(now + slots.Length - 1) % slots.Length];
                }
            }
        }

        /// <summary>
        /// 窗口内的平均流量(字节/秒)
        /// </summary>
        internal long GetAverageFlow()
        {
            lock (slots)
            {
                int now = Advance();
                if (startSecond < 0)
                {
                    return 0;
                }
                long total = 0;
                foreach (long bytes in slots)
                {
                    total += bytes;
                }
                // The divisor is the seconds since counting began, capped at the window; e.g. 2
                // seconds after start in a 10-second window it divides by 3, and later by 10.
                return total / Math.Max(1, Math.Min(slots.Length, now - startSecond + 1));
            }
        }

        internal FlowAndTimeInfo GetAverageFlowAndLeftTime(long bytesLeft)
        {
            long flow = GetAverageFlow();
            // Zero flow gives TimeSpan.MaxValue, and a negative bytesLeft counts as 0. Integer
            // division truncates the estimate to whole seconds.
            return new FlowAndTimeInfo
            {
                FlowSpeed = flow,
                LeftTime = flow > 0 ? TimeSpan.FromSeconds(Math.Max(0, bytesLeft) / flow) : TimeSpan.MaxValue
            };
        }
    }
}
