/*
 * Produces identifiers: a random non-negative 64-bit peer value, and message numbers that increase
 * across the whole process.
 */
using System;
using System.Threading;

namespace Dalrarel.Tools.MagicUDP
{
    class IDGenerator
    {
        private static int messageID = 1;

        internal static long CreatePartnerID()
        {
            byte[] bGUID = Guid.NewGuid().ToByteArray();
            long lGUID = new Random().Next();

            int i = 0;
            long L;
            foreach (byte b in bGUID)
            {
                L = b;
                // Byte k of the 16-byte GUID is shifted to byte position k % 8, so bytes k and k +
                // 8 XOR into the same position. The final mask clears the sign bit.
                lGUID = lGUID ^ (L << i++ % 8 * 8);
            }
            return lGUID & Int64.MaxValue;
        }

        internal static int CreateMessageID()
        {
            // Atomic across threads; because the counter starts at 1, the first call returns 2.
            return Interlocked.Increment(ref messageID);
        }
    }
}
