/*
 * Encrypts and decrypts byte arrays and strings with a chosen symmetric algorithm, AES by default.
 * GetAlgorithm builds each cipher with a key cut or zero-padded to the algorithm's key size, an
 * all-zero IV, CBC mode and ANSI X9.23 padding, so both directions rebuild identical settings from
 * the key alone. The string methods add a length prefix and filler, encode the text as UTF-16,
 * encrypt the bytes and return hex. Decryption reverses these steps and uses the prefix to cut off
 * the filler. Failures during the stream work come back as an empty array or an empty string.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Dalrarel.Tools {
    /// <summary>
    /// Raised by GetAlgorithm when DES or TripleDES rejects the prepared key. It carries that key
    /// so ToString can show it in hex.
    /// </summary>
    internal class WeekKeyOrSemiWeekKeyException : Exception {
        byte[] m_key;

        internal WeekKeyOrSemiWeekKeyException() : base() { }
        internal WeekKeyOrSemiWeekKeyException(String message) : base(message) { }
        internal WeekKeyOrSemiWeekKeyException(byte[] key) {
            m_key = key;
        }
        internal WeekKeyOrSemiWeekKeyException(String message, byte[] key)
            : base(message)
        {
            m_key = key;
        }

        public override string ToString() {
            return "您使用的是弱密钥或半弱密钥" + (m_key == null ? "!" : ": " + GT.BytesToHex(m_key)) + Environment.NewLine + base.ToString();
        }
    }

    internal class Crypter {
        private static readonly String PAD_STRING = "CALNOVIO";
        private static CrypteAlgorithm DefaultCrypteAlgorithm = CrypteAlgorithm.AES;

        /// <summary>
        /// Key sizes are in bits and fixed per algorithm: RC2 128, DES 64, TripleDES 192 and AES
        /// 256. The caller's key is cut or padded to that size before it is assigned.
        /// </summary>
        private static SymmetricAlgorithm GetAlgorithm(CrypteAlgorithm algorithm, byte[] key) {
            SymmetricAlgorithm enc = null;
            switch (algorithm) {
                case CrypteAlgorithm.RC2:
                    enc = new RC2CryptoServiceProvider();
                    enc.KeySize = 128; enc.BlockSize = 64;
                    break;
                case CrypteAlgorithm.DES:
                    enc = new DESCryptoServiceProvider();
                    enc.KeySize = 64; enc.BlockSize = 64;
                    break;
                case CrypteAlgorithm.TripleDES:
                    enc = new TripleDESCryptoServiceProvider();
                    enc.KeySize = 192; enc.BlockSize = 64;
                    break;
                case CrypteAlgorithm.AES:
                default:
                    enc = new RijndaelManaged();
                    enc.KeySize = 256; enc.BlockSize = 128;
                    break;
            }

            //自动处理密钥
            byte[] newKey = PrepareKeyToLength(key, enc.KeySize);
            try {
                enc.Key = newKey;
            }catch (CryptographicException ce) {
                //弱密钥或半弱密钥
                if (algorithm == CrypteAlgorithm.DES || algorithm == CrypteAlgorithm.TripleDES) {
                    // The DES and TripleDES key setters throw CryptographicException for weak or
                    // semi-weak keys. That case is rethrown as the dedicated exception carrying
                    // the padded key.
                    throw new WeekKeyOrSemiWeekKeyException(ce.Message, newKey);
                }else {
                    throw ce;
                }
            }

            //处理初始向量
            byte[] iv = enc.IV;
            // Filling the IV with zeros lets encryption and decryption agree on it without storing
            // it alongside the data.
            for (int i = 0; i < iv.Length; i++) {
                iv[i] = 0;
            }
            enc.IV = iv;

            enc.Mode = CipherMode.CBC;
            enc.FeedbackSize = 8;
            enc.Padding = PaddingMode.ANSIX923;

            return enc;
        }

        /// <summary>
        /// Turns a bit length into bytes, rounding up: (256 + 7) / 8 = 32 for AES. It then copies
        /// the key's first bytes. A 10-byte key for AES becomes those 10 bytes followed by 22 zero
        /// bytes; a 40-byte key keeps only its first 32.
        /// </summary>
        private static byte[] PrepareKeyToLength(byte[] key, int BitLength) {
            int KeyLength = (BitLength + 7) / 8;
            byte[] result = new byte[KeyLength];

            if (key.Length >= KeyLength) {
                //足够长了，直接复制
                Array.Copy(key, result, KeyLength);
            } else {
                //不够长，不足部分补零
                for (int i = 0; i < result.Length; i++) {
                    
                    if (i < key.Length) {
                        result[i] = key[i];
                    }else {
                        result[i] = 0;
                    }
                }
            }

            return result;
        }

        internal static string Encrypt(string data, string key) {
            return Encrypt(DefaultCrypteAlgorithm, data, key);
        }

        internal static string Decrypt(string data, string key) {
            return Decrypt(DefaultCrypteAlgorithm, data, key);
        }

        /// <summary>
        /// The text becomes its character count, a hyphen, the text itself, and PAD_STRING repeated
        /// until the length is a multiple of 32 characters. For "hello" that is "5-hello" (7
        /// characters) plus 25 filler characters: 32 characters, or 64 UTF-16 bytes. The key string
        /// is also UTF-16 encoded before GetAlgorithm sizes it.
        /// </summary>
        internal static string Encrypt(CrypteAlgorithm algorithm, string data, string key) {
            Encoding enc = Encoding.Unicode;
            StringBuilder sb = new StringBuilder();
            sb.Append(data.Length.ToString() + "-");
            sb.Append(data);

            //补字符串，直到主长度是 32 的倍数
            int patIndex = 0;
            while ((sb.Length % 32) != 0) {
                if (patIndex == PAD_STRING.Length) {
                    patIndex = 0;
                }
                sb.Append(PAD_STRING[patIndex]);
                patIndex++;
            }

            byte[] cryptedBytes = Encrypt(algorithm, enc.GetBytes(sb.ToString()), enc.GetBytes(key));

            return GT.BytesToHex(cryptedBytes);
        }

        /// <summary>
        /// Hex that decodes to nothing gives an empty string at once. The count before the first
        /// hyphen says how many characters to keep after it, which drops the trailing filler. A
        /// failed decryption yields an empty array, whose empty text has no hyphen and so gives an
        /// empty string. A count longer than the remaining text throws into the catch, with the
        /// same result.
        /// </summary>
        internal static string Decrypt(CrypteAlgorithm algorithm, string data, string key) {
            Encoding enc = Encoding.Unicode;

            byte[] cryptedBytes = GT.HexToBytes(data);
            if (cryptedBytes.Length == 0) {
                return string.Empty;
            }

            byte[] clearedBytes = Decrypt(algorithm, cryptedBytes, enc.GetBytes(key));

            try {
                string raw = enc.GetString(clearedBytes);

                int sepIndex = raw.IndexOf("-");
                if (sepIndex > 0) {
                    int len = GT.StringToIntDef(raw.Substring(0, sepIndex), 0);
                    return raw.Substring(sepIndex + 1, len);
                } else {
                    return string.Empty;
                }
            }catch {
                return string.Empty;
            }
        }

        internal static byte[] Encrypt(byte[] data, byte[] key) {
            return Encrypt(DefaultCrypteAlgorithm, data, key, false);
        }

        internal static byte[] Decrypt(byte[] data, byte[] key) {
            return Decrypt(DefaultCrypteAlgorithm, data, key, false);
        }

        internal static byte[] Encrypt(CrypteAlgorithm algorithm, byte[] data, byte[] key) {
            return Encrypt(algorithm, data, key, false);
        }

        internal static byte[] Decrypt(CrypteAlgorithm algorithm, byte[] data, byte[] key) {
            return Decrypt(algorithm, data, key, false);
        }

        /// <summary>
        /// With saveSize, the plaintext length is written before the ciphertext as four unencrypted
        /// little-endian bytes, so 300 (0x012C) becomes 2C 01 00 00. GetAlgorithm runs outside the
        /// try, so key errors reach the caller while stream errors give an empty array.
        /// </summary>
        internal static byte[] Encrypt(CrypteAlgorithm algorithm, byte[] data, byte[] key, bool saveSize) {
            SymmetricAlgorithm da = GetAlgorithm(algorithm, key);
            try {
                using (MemoryStream ms = new MemoryStream()) {
                    if (saveSize) {
                        int size = data.Length;
                        for (int i = 0; i < 4; i++) {
                            ms.WriteByte((byte)(size >> (i * 8) & 0xFF));
                        }
                    }

                    //创建流
                    using (CryptoStream cs = new CryptoStream(ms, da.CreateEncryptor(), CryptoStreamMode.Write)) {
                        cs.Write(data, 0, data.Length);
                    }

                    // ToArray runs after the CryptoStream is disposed, which writes the final
                    // padded block; MemoryStream.ToArray still works once the stream is closed.
                    return ms.ToArray();
                }
            }catch {
                return new byte[0];
            }finally {
                da = null;
            }
        }

        /// <summary>
        /// With saveSize, the first four bytes give the plaintext length and the rest is
        /// ciphertext; data shorter than four bytes throws into the catch and gives an empty array.
        /// Without it, the buffer is sized to the ciphertext length, which is at least the
        /// plaintext length. GetAlgorithm again runs outside the try.
        /// </summary>
        internal static byte[] Decrypt(CrypteAlgorithm algorithm, byte[] data, byte[] key, bool saveSize) {
            SymmetricAlgorithm de = GetAlgorithm(algorithm, key);

            try {
                using (MemoryStream ms = new MemoryStream()) {
                    int size = 0;

                    if (saveSize) {
                        for (int i = 0; i < 4; i++) {
                            size = size + (data[i] << (i * 8));
                        }
                        ms.Write(data, 4, data.Length - 4);
                    }else {
                        size = data.Length;
                        ms.Write(data, 0, data.Length);
                    }
                    ms.Position = 0;

                    using (CryptoStream cs = new CryptoStream(ms, de.CreateDecryptor(), CryptoStreamMode.Read)) {
                        byte[] clear = new byte[size];
                        int read = 0, count;
                        // Reads until the expected size is reached or the stream ends. Resize then
                        // trims the buffer, so a 20-byte plaintext held in a 32-byte AES
                        // ciphertext comes back as 20 bytes.
                        while (read < size && (count = cs.Read(clear, read, size - read)) > 0) {
                            read += count;
                        }
                        Array.Resize(ref clear, read);
                        return clear;
                    }
                }
            }catch {
                return new byte[0];
            }finally {
                de = null;
            }
        }
    }
}
