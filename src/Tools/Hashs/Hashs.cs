/*
 * Computes checksums and digests. Hash defines an incremental contract: call Reset, feed bytes
 * through any Update overload, then read ValueAsString; every convenience overload ends in the
 * abstract (data, start, length) form. Hash32 adds a uint Value and formats it as hex. Adler32 and
 * CRC32 carry running state between Update calls, so one instance follows one input until Reset.
 * MessageDigestHelper keeps no state and wraps the .NET cryptographic hash classes, returning raw
 * digest bytes or uppercase hex.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Dalrarel.Tools.Hashs
{
    /// <summary>
    /// This class provides HASH algorithms for blob data.
    /// </summary>
    abstract class Hash
    {
        /// <summary>
        /// A null array is ignored and leaves the state unchanged. An empty array passes length 0,
        /// which also changes nothing.
        /// </summary>
        internal virtual void Update(byte[] data)
        {
            if (data != null)
            {
                this.Update(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Hashing always starts from position 0, whatever the current position is, so the stream
        /// must support seeking. Reading continues until Read returns 0, which leaves the stream at
        /// its end.
        /// </summary>
        internal virtual void Update(Stream stream)
        {
            int BUFFER_SIZE = 16384;

            int readSize;
            byte[] buffer = new byte[BUFFER_SIZE];

            stream.Position = 0;

            while (true)
            {
                readSize = stream.Read(buffer, 0, BUFFER_SIZE);

                if (readSize <= 0)
                {
                    break;
                }
                else if (readSize < BUFFER_SIZE)
                {
                    // Update(byte[]) hashes the whole array, so a short read is copied into an
                    // array of exactly that size; otherwise stale bytes from the previous read
                    // would be hashed. For example, a 20000-byte stream reads 16384 bytes, then
                    // 3616 bytes, and the second read is copied into a 3616-byte array.
                    byte[] tempBuffer = new byte[readSize];
                    Array.Copy(buffer, tempBuffer, readSize);

                    this.Update(tempBuffer);
                }
                else
                {
                    this.Update(buffer);
                }
            }
        }

        /// <summary>
        /// Wraps the single byte in a new one-element array on every call.
        /// </summary>
        internal virtual void Update(byte b)
        {
            byte[] bytes = new byte[] { b };
            this.Update(bytes);
        }

        /// <summary>
        /// Every other overload reaches this one. Implementations fold data[start] through
        /// data[start + length - 1] into state that persists across calls, and an index outside the
        /// array throws IndexOutOfRangeException.
        /// </summary>
        internal abstract void Update(byte[] data, int start, int length);

        /// <summary>
        /// Returns the running state to its starting value so the instance can hash new input.
        /// </summary>
        internal abstract void Reset();

        internal abstract string ValueAsString
        {
            get;
        }
    }

    abstract class Hash32 : Hash
    {
        protected Hash32()
            : base()
        {
        }

        internal override string ValueAsString
        {
            get
            {
                // Format "X" gives uppercase hex with no zero padding, so 0x0000ABCD becomes
                // "ABCD" and the length varies from 1 to 8 characters.
                return this.Value.ToString("X");
            }
        }

        internal abstract uint Value
        {
            get;
        }
    }

    /// <summary>
    /// This class provides Adler-32 hash algorithm for blob data.
    /// </summary>
    class Adler32 : Hash32
    {
        /// <summary>
        /// s1 is 1 plus the sum of all bytes, and s2 is the sum of every successive s1 value, both
        /// kept modulo 65521, the largest prime below 65536.
        /// </summary>
        private const uint BASE = 65521;
        /// <summary>
        /// This is the largest number of bytes that can be summed, starting from values below BASE,
        /// without s2 overflowing a uint. The modulo is therefore taken once per group instead of
        /// once per byte.
        /// </summary>
        private const uint MAX_GROUP_BYTES = 5552;

        private uint m_s1;
        private uint m_s2;

        internal Adler32()
            : base()
        {
            this.Reset();
        }

        internal override void Reset()
        {
            this.m_s1 = 1;
            this.m_s2 = 0;
        }

        internal override void Update(byte[] data, int start, int length)
        {
            uint i = (uint)start;
            uint end;
            while (i < (uint)(start + length))
            {
                // Splits the range into groups of at most MAX_GROUP_BYTES. For example, start 0
                // and length 12000 give groups ending at 5552, 11104 and 12000, with a reduction
                // after each.
                if (i + MAX_GROUP_BYTES < start + length)
                {
                    end = i + MAX_GROUP_BYTES;
                }
                else
                {
                    end = (uint)(start + length);
                }
                while (i < end)
                {
                    m_s1 += data[i];
                    m_s2 += m_s1;
                    i++;
                }
                // Restores s1 and s2 below BASE, which the overflow bound behind MAX_GROUP_BYTES
                // depends on.
                m_s1 %= BASE;
                m_s2 %= BASE;
            }
        }

        internal override uint Value
        {
            get
            {
                // s2 fills the high 16 bits and s1 the low 16 bits. After Reset, the single byte
                // 0x61 gives s1 = 0x62 and s2 = 0x62, so the value is 0x00620062, shown as
                // "620062"; empty input gives 1.
                return ((m_s2 << 16) | m_s1);
            }
        }
    }

    /// <summary>
    /// This class provides CRC-32 (IEEE 802.3) hash algorithm for blob data.
    /// </summary>
    class CRC32 : Hash32
    {
        /*
         * x^32+x^26+x^23+x^22+x^16+x^12+x^11+x^10+x^8+x^7+x^5+x^4+x^2+x^1+1
         */
        private const uint CRC32_POLYNOMIAL = 0xEDB88320u;
        /// <summary>
        /// One table entry for each possible byte value.
        /// </summary>
        private const int TABLE_SIZE = 256;

        /// <summary>
        /// Running register, held inverted from its all-ones start until Value applies the final
        /// XOR.
        /// </summary>
        private uint m_CRC;

        private uint[] m_Table;

        internal CRC32()
        {
            this.InitializaTable();
            this.Reset();
        }

        /// <summary>
        /// For each byte value, precomputes the result of eight bit-at-a-time steps of the
        /// low-bit-first algorithm. Update can then process a whole byte with one lookup. Entry 0
        /// stays 0.
        /// </summary>
        private void InitializaTable()
        {
            m_Table = new uint[TABLE_SIZE];
            for (int i = 0; i < TABLE_SIZE; i++)
            {
                int bit;
                uint temp;

                temp = (uint)i;
                for (bit = 8; bit > 0; bit--)
                {
                    // In this reflected form, a set low bit means the polynomial is XORed in after
                    // the shift.
                    if ((temp & 1) != 0)
                    {
                        temp = (temp >> 1) ^ CRC32_POLYNOMIAL;
                    }
                    else
                    {
                        temp = (temp >> 1);
                    }
                }
                m_Table[i] = temp;
            }
        }

        internal override void Reset()
        {
            // Starting from all ones means leading zero bytes still change the result.
            m_CRC = 0xFFFFFFFF;
        }

        internal override void Update(byte[] data, int start, int length)
        {
            uint end;
            uint i = (uint)start;

            end = (uint)(start + length);
            
            while (i < end)
            {
                // Indexes the table with the low byte of (register XOR input byte), then XORs in
                // the register shifted down 8 bits; this is one byte per step.
                m_CRC = ((m_Table[((m_CRC) ^ (data[i])) & 0xFF]) ^ ((m_CRC) >> 8));
                i++;
            }
        }

        internal override uint Value
        {
            get
            {
                // Final inversion. With no input after Reset the value is 0, and the ASCII bytes
                // "123456789" give CBF43926.
                return m_CRC ^ 0xFFFFFFFF;
            }
        }
    }

    /// <summary>
    /// This class has decorated algorithm functions: MD5, RIPEMD, SHA-1, SHA-256, SHA-384, SHA-512
    /// </summary>
    class MessageDigestHelper
    {
        /// <summary>
        /// Full-array form; data must be non-null because its Length is read here before
        /// delegating.
        /// </summary>
        internal static string BytesToHex(byte[] data)
        {

            return BytesToHex(data, 0, data.Length);
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, for example {0x0A, 0xFF} gives "0AFF". A
        /// null array returns null, and a range running past the array end stops at the end.
        /// </summary>
        internal static string BytesToHex(byte[] data, int start, int len)
        {
            if (data == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < start + len && i < data.Length; i++)
            {
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each call creates a new hasher, so these static methods share no state between calls.
        /// </summary>
        internal static byte[] MD5Value(byte[] datum)
        {
            return new MD5CryptoServiceProvider().ComputeHash(datum);
        }

        internal static byte[] MD5Value(string text)
        {
            // Without an explicit encoding, text is hashed as UTF-16 little-endian bytes
            // (Encoding.Unicode). The result therefore differs from hashing the UTF-8 bytes of the
            // same string.
            return MessageDigestHelper.MD5Value(Encoding.Unicode.GetBytes(text));
        }

        internal static byte[] MD5Value(string text, Encoding encoding)
        {
            return MessageDigestHelper.MD5Value(encoding.GetBytes(text));
        }

        /// <summary>
        /// Hashes from the stream's current position to its end; unlike Hash.Update(Stream), it
        /// does not rewind first.
        /// </summary>
        internal static byte[] MD5Value(Stream stream)
        {
            return new MD5CryptoServiceProvider().ComputeHash(stream);
        }

        /// <summary>
        /// String forms are the uppercase hex of the digest: 32 characters for MD5, 40 for
        /// RIPEMD-160 and SHA-1, and 64, 96 and 128 for SHA-256, SHA-384 and SHA-512.
        /// </summary>
        internal static string MD5String(byte[] datum)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.MD5Value(datum));
        }

        internal static string MD5String(string text)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.MD5Value(text));
        }

        internal static string MD5String(string text, Encoding encoding)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.MD5Value(text, encoding));
        }

        internal static string MD5String(Stream stream)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.MD5Value(stream));
        }

        /// <summary>
        /// Follows the MD5 pattern above, with RIPEMD160Managed producing a 20-byte digest.
        /// </summary>
        internal static byte[] RIPEMDValue(byte[] datum)
        {
            return new RIPEMD160Managed().ComputeHash(datum);
        }

        internal static byte[] RIPEMDValue(string text)
        {
            return MessageDigestHelper.RIPEMDValue(Encoding.Unicode.GetBytes(text));
        }

        internal static byte[] RIPEMDValue(string text, Encoding encoding)
        {
            return MessageDigestHelper.RIPEMDValue(encoding.GetBytes(text));
        }

        internal static byte[] RIPEMDValue(Stream stream)
        {
            return new RIPEMD160Managed().ComputeHash(stream);
        }

        internal static string RIPEMDString(byte[] datum)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.RIPEMDValue(datum));
        }

        internal static string RIPEMDString(string text)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.RIPEMDValue(text));
        }

        internal static string RIPEMDString(string text, Encoding encoding)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.RIPEMDValue(text, encoding));
        }

        internal static string RIPEMDString(Stream stream)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.RIPEMDValue(stream));
        }

        internal static byte[] SHA1Value(byte[] datum)
        {
            return new SHA1Managed().ComputeHash(datum);
        }

        internal static byte[] SHA1Value(string text)
        {
            return MessageDigestHelper.SHA1Value(Encoding.Unicode.GetBytes(text));
        }

        internal static byte[] SHA1Value(string text, Encoding encoding)
        {
            return MessageDigestHelper.SHA1Value(encoding.GetBytes(text));
        }

        internal static byte[] SHA1Value(Stream stream)
        {
            return new SHA1Managed().ComputeHash(stream);
        }

        internal static string SHA1String(byte[] datum)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA1Value(datum));
        }

        internal static string SHA1String(string text)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA1Value(text));
        }

        internal static string SHA1String(string text, Encoding encoding)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA1Value(text, encoding));
        }

        internal static string SHA1String(Stream stream)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA1Value(stream));
        }

        internal static byte[] SHA256Value(byte[] datum)
        {
            return new SHA256Managed().ComputeHash(datum);
        }

        internal static byte[] SHA256Value(string text)
        {
            return MessageDigestHelper.SHA256Value(Encoding.Unicode.GetBytes(text));
        }

        internal static byte[] SHA256Value(string text, Encoding encoding)
        {
            return MessageDigestHelper.SHA256Value(encoding.GetBytes(text));
        }

        internal static byte[] SHA256Value(Stream stream)
        {
            return new SHA256Managed().ComputeHash(stream);
        }

        internal static string SHA256String(byte[] datum)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA256Value(datum));
        }

        internal static string SHA256String(string text)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA256Value(text));
        }

        internal static string SHA256String(string text, Encoding encoding)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA256Value(text, encoding));
        }

        internal static string SHA256String(Stream stream)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA256Value(stream));
        }

        internal static byte[] SHA384Value(byte[] datum)
        {
            return new SHA384Managed().ComputeHash(datum);
        }

        internal static byte[] SHA384Value(string text)
        {
            return MessageDigestHelper.SHA384Value(Encoding.Unicode.GetBytes(text));
        }

        internal static byte[] SHA384Value(string text, Encoding encoding)
        {
            return MessageDigestHelper.SHA384Value(encoding.GetBytes(text));
        }

        internal static byte[] SHA384Value(Stream stream)
        {
            return new SHA384Managed().ComputeHash(stream);
        }

        internal static string SHA384String(byte[] datum)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA384Value(datum));
        }

        internal static string SHA384String(string text)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA384Value(text));
        }

        internal static string SHA384String(string text, Encoding encoding)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA384Value(text, encoding));
        }

        internal static string SHA384String(Stream stream)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA384Value(stream));
        }

        internal static byte[] SHA512Value(byte[] datum)
        {
            return new SHA512Managed().ComputeHash(datum);
        }

        internal static byte[] SHA512Value(string text)
        {
            return MessageDigestHelper.SHA512Value(Encoding.Unicode.GetBytes(text));
        }

        internal static byte[] SHA512Value(string text, Encoding encoding)
        {
            return MessageDigestHelper.SHA512Value(encoding.GetBytes(text));
        }

        internal static byte[] SHA512Value(Stream stream)
        {
            return new SHA512Managed().ComputeHash(stream);
        }

        internal static string SHA512String(byte[] datum)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA512Value(datum));
        }

        internal static string SHA512String(string text)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA512Value(text));
        }

        internal static string SHA512String(string text, Encoding encoding)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA512Value(text, encoding));
        }

        internal static string SHA512String(Stream stream)
        {
            return MessageDigestHelper.BytesToHex(MessageDigestHelper.SHA512Value(stream));
        }
    }
}
