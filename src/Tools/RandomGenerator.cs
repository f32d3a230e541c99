using System;
using System.Text;
using PublicDomain.RNG;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 随机数生成器
    /// 目的：快速生成不可预测的值
    /// 安全：0%
    /// </summary>
    class RandomGenerator
    {
        R250_521 m_R1;
        MT m_R2;

        /// <summary>
        /// Mixing the clock with a GUID hash keeps two generators made in the same tick from
        /// sharing a seed.
        /// </summary>
        internal RandomGenerator()
            : this(System.DateTime.Now.Ticks + Guid.NewGuid().ToString().GetHashCode())
        { }
        internal RandomGenerator(long seed)
        {
            // The high half of the 64-bit seed seeds R250/521 and the low half seeds MT.
            this.m_R1 = new R250_521((int)(seed >> 32));
            this.m_R2 = new MT((int)seed);
        }

        /// <summary>
        /// random long
        /// </summary>
        /// <returns></returns>
        protected virtual long ShockDice()
        {
            // Adding a possibly negative MT value can borrow from the upper half; the mask below
            // clears the sign bit so the result is never negative.
            long ll = ((long)m_R1.Random() << 32) + m_R2.Random(); //the<<is faster than the multiplication

            return ll & 0x7FFFFFFFFFFFFFFF;
        }

        /// <summary>
        /// random bool
        /// </summary>
        /// <returns></returns>
        internal bool GetBool()
        {
            // Roughly even odds, from a 0..999 draw.
            return GetLong(1000) < 500;
        }

        /// <summary>
        /// random alphabeta char
        /// </summary>
        /// <returns></returns>
        internal char GetAlphaChar()
        {
            return GetAlphaChar(GetBool());
        }

        /// <summary>
        /// random alphabeta char
        /// </summary>
        /// <param name="UpperCase"></param>
        /// <returns></returns>
        internal char GetAlphaChar(bool UpperCase)
        {
            // 65 and 97 are 'A' and 'a'; a 0..25 offset picks the letter.
            return Convert.ToChar((UpperCase ? 65 : 97) + GetLong(26));
        }

        /// <summary>
        /// random digital char
        /// </summary>
        /// <returns></returns>
        internal char GetDigitChar()
        {
            return Convert.ToChar(48 + GetLong(10));
        }

        /// <summary>
        /// random alphanumeric char
        /// </summary>
        /// <returns></returns>
        internal char GetAlphaDigitChar()
        {
            // 10 of 62 picks give a digit, so digits come out about one time in six.
            int i = GetInteger(62);
            if (i < 10)
            {
                return GetDigitChar();
            }
            else
            {
                return GetAlphaChar();
            }
        }

		/// <summary>
        /// random int
		/// </summary>
		/// <returns></returns>
        internal int GetInteger()
        {
            return (int)(ShockDice() & 0x7FFFFFFF);
        }

		/// <summary>
        /// random int in [0,range)
		/// </summary>
		/// <param name="range"></param>
		/// <returns></returns>
        internal int GetInteger(int range)
        {
            // Modulo keeps the result in [0,range); range 0 throws DivideByZeroException.
            return (this.GetInteger() % range);
        }

		/// <summary>
        /// random int [start,end)
		/// </summary>
		/// <param name="start"></param>
		/// <param name="end"></param>
        /// <returns></returns>
        internal int Next(int start, int end)
        {
            // When end is below start the range becomes [0,end), not [end,start).
            if (end < start)
            {
                return this.Next(end);
            }
            else
            {
                return this.Next(end - start) + start;
            }
        }

        /// <summary>
        /// random int in [0,range)
        /// </summary>
        /// <param name="range"></param>
        /// <returns></returns>
        internal int Next(int range)
        {
            return this.GetInteger(range);
        }

		/// <summary>
        /// random int
		/// </summary>
		/// <returns></returns>
        internal int Next()
        {
            return this.GetInteger();
        }

		/// <summary>
		/// random long
		/// </summary>
		/// <returns></returns>
        internal long GetLong()
        {
            return this.ShockDice();
        }

		/// <summary>
		/// random long in [0,l)
		/// </summary>
		/// <param name="l"></param>
        /// <returns></returns>
        internal long GetLong(long l)
        {
            // Modulo keeps the result in [0,l) when l is positive; zero throws.
            return (this.GetLong() % l);
        }

		/// <summary>
		/// random alphabeta string
		/// </summary>
		/// <param name="Length"></param>
        /// <returns></returns>
        internal string GetAlphaString(int Length)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < Length; i++)
            {
                stringBuilder.Append(this.GetAlphaChar());
            }
            return stringBuilder.ToString();
        }

		/// <summary>
		/// random alphabeta string
		/// </summary>
		/// <param name="Length"></param>
		/// <param name="UpperCase"></param>
        /// <returns></returns>
        internal string GetAlphaString(int Length, bool UpperCase)
        {
            if (UpperCase)
            {
                return this.GetAlphaString(Length).ToUpper();
            }
            else
            {
                return this.GetAlphaString(Length).ToLower();
            }
        }

		/// <summary>
		/// random alphanumeric string
		/// </summary>
		/// <param name="Length"></param>
        /// <returns></returns>
        internal string GetAlphaDigitString(int Length)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < Length; i++)
            {
                stringBuilder.Append(this.GetAlphaDigitChar());
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// 返回随机数(生成指定字节数的数组)
        /// </summary>
        internal byte[] GetBytes(int length)
        {
            // Zero or negative lengths are rejected rather than returning an empty array.
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("长度参数必须大于0");
            }

            byte[] buffer = new byte[length];
            this.NextBytes(buffer);
            return buffer;
        }

        /// <summary>
        /// 返回随机数（使用随机数生成的字节数据填充数组）
        /// </summary>
        internal void NextBytes(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                // Only the low byte of each draw is kept.
                bytes[i] = (byte)GetLong();
            }
        }

        /// <summary>
        /// 返回随机字节
        /// </summary>
        /// <returns></returns>
        internal byte GetByte()
        {
            return (byte)GetLong();
        }
    }
}
