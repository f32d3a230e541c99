/*
 * Two separate pseudo-random integer generators, each seeded by filling its state from
 * System.Random with the given seed. R250_521 returns the XOR of two lagged XOR sequences, one 250
 * words long and one 521 words long. MT keeps a 624-word Mersenne Twister state and rebuilds it in
 * one pass whenever all its words have been handed out. Neither class takes a lock, so an instance
 * shared between threads needs outside synchronization.
 */
using System;

namespace PublicDomain.RNG
{
    /// <summary>
    /// R(250,521) shift generator
    /// 基于二进制流的模2加生成器
    /// </summary>
    public sealed class R250_521
    {
        /// <summary>
        /// Circular state of the 250-word sequence; r250_index is the next slot to replace and
        /// return.
        /// </summary>
        private int[] r250_buffer = new int[250];
        private int[] r521_buffer = new int[521];
        private int r250_index;
        private int r521_index;

        public R250_521() : this(new System.Random().Next())
        { }
        public R250_521(int seed)
        {
            System.Random rnd = new System.Random(seed);

            // fill R(250,521) buffer
            int n = 521;
            int b, m;
            b = 0x40000000;
            m = -1;

            // Slots 250 to 520 exist only in the 521-word buffer, so only that buffer is filled
            // there before the loops below fill both buffers downward.
            while (n-- > 250)
            {
                r521_buffer[n] = rnd.Next();
            }
            while (n-- > 31)
            {
                r250_buffer[n] = rnd.Next();
                r521_buffer[n] = rnd.Next();
            }
            while (n-- > 0)
            {
                r250_buffer[n] = (rnd.Next() | b) & m;
                r521_buffer[n] = (rnd.Next() | b) & m;
                // b walks down the diagonal from bit 30, one bit a word; m clears the bits above it.
                m ^= b;
                b >>= 1;
            }
            r250_buffer[0] = b;
            r521_buffer[0] = m;

            r250_index = 0;
            r521_index = 0;
        }
        public int Random()
        {
            int i = this.r250_index;
            int j = this.r521_index;

            //! step the R(250,521) sequence
            int k = i - 147; if (k < 0) k = i + 103;
            // k and l are partner indices taken modulo the buffer size. For i = 10, k = 10 + 103 =
            // 113; for i = 200, k = 53. Likewise j - 353 wraps to j + 168, so each new word is the
            // current word XORed with the word 103 (or 168) slots ahead in the circle.
            int l = j - 353; if (l < 0) l = j + 168;

            // The new value overwrites the slot it came from, so it feeds the recurrence again
            // when the index comes round.
            int ii = this.r250_buffer[k] ^ this.r250_buffer[i];
            this.r250_buffer[i] = ii;
            int jj = this.r521_buffer[l] ^ this.r521_buffer[j];
            this.r521_buffer[j] = jj;

            //! hand back the random number
            i = i != 249 ? i + 1 : 0;
            this.r250_index = i;
            // The two indices step forward and wrap at 249 and 520, so the two sequences cycle at
            // different lengths.
            j = j != 520 ? j + 1 : 0;
            this.r521_index = j;
            return ii ^ jj;
        }
    }

    /// <summary>
    /// Mersenne Twister
    /// </summary>
    public sealed class MT
    {
        private const uint UPPER_MASK = 0x80000000; // most significant w-r bits
        private const int MATRIX_A = unchecked((int)0x9908b0df); // constant vector a


        private int mt_index;
        /// <summary>
        /// Twist state. mt_index counts the words already returned, and a value of 624 means the
        /// buffer must be rebuilt before the next read.
        /// </summary>
        private int[] mt_buffer = new int[624];

        public MT() : this(new System.Random().Next())
        { }
        public MT(int seed)
        {
            //Mersenne Twister : int initseed()
            System.Random rand = new System.Random(seed);
            for (int i = 0; i < 624; ++i)
            {
                mt_buffer[i] = rand.Next();
            }
            // The first call twists the seeded words.
            mt_index = 624;
        }

        public int Random()
        {
            //Mersenne Twister : int rand()
            if (mt_index == 624)
            {
                mt_index = 0;
                int k, y;

                // Each word takes its own top bit and the low 31 bits of the next word, shifts
                // that right by one, and XORs in MATRIX_A when the low bit was set. It also XORs
                // in the word 397 places ahead; k + 397 stays in range while k < 227.
                for (k = 0; k < 227; k++)
                {
                    y = (mt_buffer[k] & unchecked((int)UPPER_MASK)) | (mt_buffer[k + 1] & Int32.MaxValue);
                    mt_buffer[k] = mt_buffer[k + 397] ^ (int)((uint)y >> 1) ^ ((y & 1) == 0 ? 0 : MATRIX_A);
                }

                // From k = 227 on, the word 397 ahead wraps to k - 227, which this pass has
                // already rewritten.
                for (; k < 623; k++)
                {
                    y = (mt_buffer[k] & unchecked((int)UPPER_MASK)) | (mt_buffer[k + 1] & Int32.MaxValue);
                    mt_buffer[k] = mt_buffer[k - 227] ^ (int)((uint)y >> 1) ^ ((y & 1) == 0 ? 0 : MATRIX_A);
                }

                // The last word pairs with word 0, and its partner wraps to 623 + 397 - 624 = 396.
                y = (mt_buffer[623] & unchecked((int)UPPER_MASK)) | (mt_buffer[0] & Int32.MaxValue);
                mt_buffer[623] = mt_buffer[396] ^ (int)((uint)y >> 1) ^ ((y & 1) == 0 ? 0 : MATRIX_A);
            }

            // Words are returned as stored, in index order, until all 624 have been used.
            return mt_buffer[mt_index++];
        }
    }
}
