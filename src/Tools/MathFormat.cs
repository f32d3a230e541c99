/*
 * Static helpers that turn numbers into display strings with or without thousands separators,
 * parse strings back to rounded doubles or floats with optional fallbacks, scale byte counts into
 * K, M, G or T units, and format dates. Number formatting builds a fresh NumberFormatInfo on each
 * call, so separators are comma and dot whatever the current culture. Parsing, by contrast, uses
 * Double.Parse with the current culture. Narrower overloads widen their argument and forward to
 * the long or double version.
 */
using System;
using System.Globalization;


namespace Dalrarel.Tools
{
    /// <summary>
    /// 格式化相关功能
    /// </summary>
    class MathFormat
    {
        #region format

        internal MathFormat() { }
        /// <summary>
        /// 将整数/浮点数格式化成带千位分隔符的字符串
        /// </summary>
        internal static string Format(long v)
        {
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalDigits = 0;
            // With zero decimal digits, "n" gives only grouped integers, e.g. 1234567 becomes
            // "1,234,567".
            return v.ToString("n", nfi);
        }
        internal static string Format(int v)
        {
            return Format((long)v);
        }
        internal static string Format(double d, int digits, bool NoTailingDecimalZero)
        {
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalDigits = digits;
            if (NoTailingDecimalZero)
            {
                // The "g" branch drops trailing zeros (2.50 prints as "2.5") and does not use
                // digits. The "n" branch pads to digits, e.g. 1234.5 with 2 gives "1,234.50".
                return d.ToString("g", nfi);
            }
            else
            {
                return d.ToString("n", nfi);
            }
        }
        internal static string Format(float f, int digits, bool NoTailingDecimalZero)
        {
            return Format((double)f, digits, NoTailingDecimalZero);
        }
        internal static string Format(double d, int digits)
        {
            return Format(d, digits, false);
        }
        internal static string Format(float f, int digits)
        {
            return Format((double)f, digits);
        }

        /// <summary>
        ///  将整数/浮点数格式化成不带千位分隔符的字符串
        /// </summary>
        internal static string PlainFormat(double d, int digits, bool NoTailingDecimalZero)
        {
            NumberFormatInfo nfi = new NumberFormatInfo();
            // A single group size of 0 turns grouping off, so 1234.5 with 2 digits gives
            // "1234.50".
            nfi.NumberGroupSizes = new int[1];
            nfi.NumberDecimalDigits = digits;
            if (NoTailingDecimalZero)
            {
                return d.ToString("g", nfi);
            }
            else
            {
                return d.ToString("n", nfi);
            }
        }
        internal static string PlainFormat(float f, int digits, bool NoTailingDecimalZero)
        {
            return PlainFormat((double)f, digits, NoTailingDecimalZero);
        }
        internal static string PlainFormat(double d, int digits)
        {
            return PlainFormat(d, digits, false);
        }
        internal static string PlainFormat(float f, int digits)
        {
            return PlainFormat((double)f, digits);
        }

        /// <summary>
        /// 将字符串转换成双/单精度浮点数
        /// </summary>
        internal static double ToDouble(string text, int digits)
        {
            // Throws on null or unparsable text. Math.Round rounds halves to even, so "0.125" with
            // 2 digits gives 0.12.
            return Math.Round(Double.Parse(text), digits);
        }
        internal static double ToDoubleDef(string text, int digits, double def)
        {
            try
            {
                return ToDouble(text, digits);
            }
            catch
            {
                // Any exception, including one from a null or malformed string, yields the
                // caller's default.
                return def;
            }
        }

        internal static float ToFloat(string text, int digits)
        {
            return (float)ToDouble(text, digits);
        }
        internal static float ToFloatDef(string text, int digits, float def)
        {
            try
            {
                return ToFloat(text, digits);
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// 将整数/长整数格式化为字节大小表示
        /// </summary>
        internal static string SmartFormat(int size)
        {
            return SmartFormat((long)size);
        }
        internal static string SmartFormat(int size, string unit)
        {
            return SmartFormat((long)size, unit);
        }
        internal static string SmartFormat(long size)
        {
            return SmartFormat(size, String.Empty);
        }
        internal static string SmartFormat(long size, string unit)
        {
            // Math.Abs throws OverflowException for long.MinValue.
            long abs = Math.Abs(size);
            // Each unit starts at 6 of itself, so 6143 prints "6,143" while 6144 prints "6K".
            // Division truncates toward zero, and unit is appended after the letter, e.g. "6KB".
            // The upper bounds use 6L so products beyond the int range stay long.
            if (abs < 6 * 1024)
            {
                return MathFormat.Format(size) + unit;
            }
            else if (abs < 6 * 1024 * 1024)
            {
                return MathFormat.Format(size / 1024) + "K" + unit;
            }
            else if (abs < 6L * 1024 * 1024 * 1024)
            {
                return MathFormat.Format(size / 1024 / 1024) + "M" + unit;
            }
            else if (abs < 6L * 1024 * 1024 * 1024 * 1024)
            {
                return MathFormat.Format(size / 1024 / 1024 / 1024) + "G" + unit;
            }
            else
            {
                return MathFormat.Format(size / 1024 / 1024 / 1024 / 1024) + "T" + unit;
            }
        }

        #endregion format

        #region Datetime format
        
        /// <summary>
        /// 将日期/时间格式化为yyyy-MM-dd HH:mm:ss形式的字符串
        /// </summary>
        internal static string FormatTime(DateTime dt)
        {
            // HH gives a 24-hour clock, e.g. 2:05 pm prints as 14:05:00.
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 将日期格式化为yyyy-MM-dd形式的字符串
        /// </summary>
        internal static string FormatDate(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd");
        }

        #endregion Datetime format
    }
}
