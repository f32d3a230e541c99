/*
 * Holds keywords split from one string and tests whether a text contains all of them, ignoring
 * case.
 */
using System;
using System.Collections.Generic;

namespace Dalrarel.Tools
{
    /// <summary>
    /// 查找包含所有关键字的文本。
    /// </summary>
    class KeywordsScanner
    {
        private List<string> keywords = new List<string>();

        internal KeywordsScanner(string keywords)
        {
            this.PrepareKeywords(keywords);
        }

        private void PrepareKeywords(string keywords)
        {
            this.keywords.Clear();

            if (keywords != null)
            {
                // Splits on each character of the separator string. Each part is trimmed and empty
                // parts are dropped, so repeated separators add nothing. Null input leaves the
                // list empty.
                string[] words = keywords.Split("  ".ToCharArray());

                string keyword;

                foreach (string word in words)
                {
                    keyword = word.Trim();

                    if (! string.IsNullOrEmpty(keyword))
                    {
                        this.keywords.Add(keyword);
                    }
                }
            }
        }

        /// <summary>
        /// 判断参数中的文本是否包含所有关键字。
        /// </summary>
        internal bool IsMatch(string text)
        {
            // Null or empty text never matches, even when there are no keywords. Any other text
            // matches an empty keyword list.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (string keyword in this.keywords)
            {
                // Ordinal, case-insensitive substring test. For example, keywords "abc" and "XY"
                // match "xyzABC" but not "xyz".
                if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
