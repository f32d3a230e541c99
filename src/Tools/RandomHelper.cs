/*
 * Gives static access to one shared RandomGenerator, created once with a seed built from the clock
 * and a GUID hash. Every call locks that instance because drawing a number rewrites the state
 * buffers of both underlying generators.
 */
namespace Dalrarel.Tools
{
    class RandomHelper
    {
        //使用R250/521和MT两个伪随机数生成器
        private static RandomGenerator s_rg = new RandomGenerator();

        /// <summary>
        /// 随机获取一个正整数 
        /// </summary>
        /// <returns></returns>
        internal static int Next()
        {
            lock (s_rg) { return s_rg.Next(); }
        }
        /// <summary>
        /// 返回一个指定范围内的随机数
        /// </summary>
        /// <param name="range">范围</param>
        /// <returns></returns>
        internal static int Next(int range)
        {
            // A range of 0 throws DivideByZeroException, because the result is a remainder by
            // range.
            lock (s_rg) return s_rg.Next(range);
        }

        /// <summary>
        /// 随机获取1个正长整数
        /// </summary>
        /// <returns></returns>
        internal static long NextLong()
        {
            lock (s_rg) { return s_rg.GetLong(); }
        }

        /// <summary>
        /// 随机获取1个长整形数（正）(小于指定值)
        /// </summary>
        /// <returns></returns>
        internal static long NextLong(long range)
        {
            lock (s_rg) return s_rg.GetLong(range);
        }
    }
}
