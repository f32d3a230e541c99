/*
 * Static helpers: Base64 over UTF-8, uppercase hex conversion, rounding up to a multiple,
 * clamping, LAN IPv4 checks and /24 enumeration, parsing with fallbacks, threshold lookup and a
 * whole-second tick clock. The members do not depend on one another. FlowMeter uses
 * TickCountInSecond as its clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 通用工具函数
    /// </summary>
    static class GT
    {
        /// <summary>
        /// 当前程序集的版本
        /// </summary>
        internal static Version AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        internal static string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        internal static string Base64Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// 字节数组转换为十六进制字符串(大写)
        /// </summary>
        internal static string BytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // "X2" gives two uppercase digits per byte, zero-padded, so 10 becomes "0A".
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 十六进制字符串转换为字节数组
        /// </summary>
        internal static byte[] HexToBytes(string hex)
        {
            // An odd-length string loses its last character, and a pair that is not hex makes
            // Convert.ToByte throw.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// 不小于value的最小的scale的倍数
        /// </summary>
        internal static int EnlargeToScaleOf(int value, int scale)
        {
            // Example: value 10, scale 4 gives (10+3)/4 = 3, then 3*4 = 12. Exact multiples come
            // back unchanged, and value + scale - 1 must fit in an int.
            return (value + scale - 1) / scale * scale;
        }

        internal static int EnsureRange(int value, int min, int max)
        {
            // If min is greater than max, max wins.
            return Math.Min(max, Math.Max(min, value));
        }

        internal static long EnsureRange(long value, long min, long max)
        {
            return Math.Min(max, Math.Max(min, value));
        }

        /// <summary>
        /// 今天的日期，如20120501
        /// </summary>
        internal static int IntDate
        {
            // Uses the local date and reads the result as an eight-digit decimal number.
            get { return int.Parse(DateTime.Now.ToString("yyyyMMdd")); }
        }

        /// <summary>
        /// 是否为局域网IPv4地址(10/8, 172.16/12, 192.168/16)
        /// </summary>
        internal static bool IsLanIP(string ip)
        {
            System.Net.IPAddress address;
            // Text that does not parse, or an IPv6 address, gives false.
            if (!System.Net.IPAddress.TryParse(ip, out address) ||
                address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        /// <summary>
        /// 同一个/24网段中的其它主机地址(x.y.z.1 ~ x.y.z.254)
        /// </summary>
        internal static List<string> GetBroadcastIPs(string ip)
        {
            List<string> ips = new List<string>();
            string prefix = ip.Substring(0, ip.LastIndexOf('.') + 1);
            // Hosts 1 to 254 only, so .0 and .255 are never listed.
            for (int i = 1; i < 255; i++)
            {
                if (prefix + i != ip)
                {
                    ips.Add(prefix + i);
                }
            }
            return ips;
        }

        internal static string SpecialFolderFile(Environment.SpecialFolder folder, params string[] parts)
        {
            string path = Environment.GetFolderPath(folder);
            foreach (string part in parts)
            {
                // Path.Combine discards the earlier path when a part is rooted.
                path = Path.Combine(path, part);
            }
            return path;
        }

        /// <summary>
        /// 阶梯取值：pairs为(阈值,结果)对，返回第一个阈值大于value的结果，否则返回defaultValue
        /// </summary>
        internal static T StepCase<T>(T value, T defaultValue, params T[] pairs) where T : IComparable<T>
        {
            // Pairs are read in order, and a trailing odd element is ignored. Example: StepCase(5,
            // 0, 1, 10, 8, 20, 12, 30) skips 1, because 1 is not greater than 5, and returns 20. A
            // threshold equal to the value does not match.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (pairs[i].CompareTo(value) > 0)
                {
                    return pairs[i + 1];
                }
            }
            return defaultValue;
        }

        internal static int StringToIntDef(string text, int def)
        {
            int v;
            // Null, empty or out-of-range text gives def; the current culture is used.
            return int.TryParse(text, out v) ? v : def;
        }

        internal static long StringToIntDef(string text, long def)
        {
            long v;
            return long.TryParse(text, out v) ? v : def;
        }

        internal static float StringToFloatDef(string text, float def)
        {
            float v;
            // The current culture decides the decimal separator the parser accepts.
            return float.TryParse(text, out v) ? v : def;
        }

        internal static DateTime StringToDateTimeDef(string text, DateTime def)
        {
            DateTime v;
            return DateTime.TryParse(text, out v) ? v : def;
        }

        /// <summary>
        /// 以秒为单位的系统计时(Environment.TickCount / 1000)，不为负数
        /// </summary>
        internal static int TickCountInSecond
        {
            // Clearing the sign bit keeps the value non-negative after Environment.TickCount wraps
            // negative. The seconds then jump back, and FlowMeter treats that as a backward clock.
            get { return (Environment.TickCount & int.MaxValue) / 1000; }
        }
    }
}
