/*
 * Checks text against a list of keywords and reports the action of the first keyword the text
 * contains. EPolice can first strip characters matched by a filter regex, by default whitespace
 * and ASCII punctuation, so "b.a d" is compared as "bad". Matching ignores case through
 * upper-cased copies. KeywordList keeps words unique ignoring case, and its Prepare sort decides
 * which keyword wins when several match, so Prepare must run after the keywords change.
 * AddKeywords calls it itself; AddKeyword and UpdateKeywords do not.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalrarel.Tools.EPolice {
    /// <summary>
    /// For a Pass result, KeywordID stays 0 and Keyword stays null.
    /// </summary>
    internal class AuditResult {
        internal AuditAction Action;
        internal int KeywordID;
        internal String Keyword;

        internal AuditResult(AuditAction action) {
            Action = action;
        }
    }

    internal class EPolice {
        private const string DEFAULT_FILTER_PATTERN = @"[\s~`!@#$%\^&\*\(\)_\+\-=\{{\}}\[\]\\|;':""<>\?,\./]";

        private Regex preFilter;
        private KeywordList keywords;
        private String fileterRegxPattern;

        internal EPolice() {
            FilterRegularExpressionPattern = DEFAULT_FILTER_PATTERN;

            keywords = new KeywordList();
        }

        /// <summary>
        /// 更新关键字列表
        /// </summary>
        internal bool UpdateKeywords(List<Keyword> keywords) {
            return this.keywords.UpdateKeywords(keywords);
        }

        internal void ClearKeywords() {
            keywords.Clear();
        }

        /// <summary>
        /// 添加一个关键字
        /// </summary>
        /// <returns>是否添加成功，有可能关键字已经存在了</returns>
        internal bool AddKeyword(Keyword keyword) {
            return keywords.AddKeywords(keyword);
        }

        /// <summary>
        /// 一次性添加多个关键字，以换行作为分隔符
        /// </summary>
        /// <returns>添加关键字的数量</returns>
        internal int AddKeywords(string rawKeywords) {
            // Splitting on line feeds and trimming each piece also removes a trailing carriage
            // return, so CRLF text works. IDs count only the words accepted in this call, starting
            // from 1. For "foo", "", "FOO", "bar", the empty line is skipped and FOO is rejected
            // as a duplicate of foo, giving foo 1 and bar 2 with a return of 2.
            string[] sl = rawKeywords.Split("\n".ToCharArray());
            int addCount = 0;

            foreach (String s in sl) {
                String word = s.Trim();
                if (word.Length > 0 && AddKeyword(new Keyword(addCount + 1, word, AuditAction.Block))) {
                    addCount++;
                }
            }

            Prepare();

            return addCount;
        }

        internal void Prepare() {
            keywords.Prepare();
        }

        /// <summary>
        /// Filters each text when asked, drops the ones left empty, and joins the rest with line
        /// breaks before a single audit.
        /// </summary>
        internal AuditResult Audit(String [] texts, bool filteNoneWords) {
            StringBuilder sb = new StringBuilder();

            foreach (String t in texts) {
                String tt = filteNoneWords ? preFilter.Replace(t, String.Empty) : t;
                if (!String.IsNullOrEmpty(tt)) {
                    sb.AppendLine(tt);
                }
            }

            return Audit(sb.ToString());
        }

        /// <summary>
        /// 对一个字符串进行审计
        /// </summary>
        internal AuditResult Audit(String text, bool filteNoneWords) {
            if (filteNoneWords && text != null) {
                text = preFilter.Replace(text, String.Empty);
            }

            return Audit(text);
        }

        /// <summary>
        /// 对一个字符串进行审计
        /// </summary>
        /// <param name="text">需要审计的字符串</param>
        /// <returns>审计的处理措施</returns>
        internal AuditResult Audit(String text) {
            // Null or empty text passes with no keyword.
            AuditResult ar = new AuditResult(AuditAction.Pass);

            if (text == null || text.Length == 0) {
                return ar;
            }

            text = text.ToUpper();

            // Stops at the first keyword contained in the text, so the list order set by Prepare
            // decides which match is reported.
            foreach (Keyword k in keywords) {
                if (text.Contains(k.WordUpper)) {
                    ar.Action = k.Action;
                    ar.KeywordID = k.ID;
                    ar.Keyword = k.Word;
                    break;
                }
            }

            return ar;
        }

        /// <summary>
        /// 设置过滤字符串的正则模拟
        /// </summary>
        internal string FilterRegularExpressionPattern {
            get { return fileterRegxPattern; }
            // The regex is rebuilt on every assignment, so Audit always filters with the current
            // pattern.
            set {
                fileterRegxPattern = value;
                preFilter = new Regex(fileterRegxPattern, RegexOptions.Compiled);
            }
        }
    }

    internal class Keyword {
        private string word;
        private string wordUpper;

        internal Keyword() : this(0, string.Empty, AuditAction.Suspicious) { }
        internal Keyword(int id, string word, AuditAction aa)
            : this(id, word, aa, string.Empty) { }
        internal Keyword(int id, string word, AuditAction aa, string notes) {
            ID = id;
            Word = word;
            Action = aa;
            Notes = notes;
        }

        /// <summary>
        /// Equal when the other keyword's word, or a plain string, matches this word ignoring case.
        /// GetHashCode uses the same upper-cased word, so the two agree.
        /// </summary>
        public override bool Equals(object obj) {
            String s;
            if (obj is Keyword) {
                s = ((Keyword)obj).Word;
            }else if (obj is string) {
                s = (string)obj;
            }else {
                return false;
            }

            return s.ToUpper() == WordUpper;
        }

        public override int GetHashCode() {
            return WordUpper.GetHashCode();
        }

        internal int ID { get; set; }
        internal string Word { 
            get { return word; }
            // Keeps the upper-cased copy used by Audit and Compare in step with the word.
            set { 
                word = value;
                if (word != null)
                    wordUpper = word.ToUpper();
            }
        }
        internal string WordUpper { get { return wordUpper; } }
        internal AuditAction Action { get; set; }
        internal string Notes { get; set; }
    }

    internal class KeywordList : List<Keyword>, IComparer<Keyword> {

        internal KeywordList() { }

        /// <summary>
        /// Null leaves the list untouched and returns false. Otherwise the list is replaced, and a
        /// later duplicate in the input is dropped in favour of the first.
        /// </summary>
        internal bool UpdateKeywords(List<Keyword> keywords) {
            if (keywords != null) {
                this.Clear();
                foreach (Keyword k in keywords) {
                    AddKeywords(k);
                }
                return true;
            }else {
                return false;
            }
        }

        /// <summary>
        /// Linear duplicate check that ignores case; a duplicate is not added and gives false.
        /// </summary>
        internal bool AddKeywords(Keyword keyword) {
            foreach (Keyword k in this) {
                if (k.Word.ToUpper() == keyword.Word.ToUpper())
                    return false;
            }

            Add(keyword);

            return true;
        }

        public void Prepare() {
            Sort(this);
        }

        /// <summary>
        /// Keywords with a larger numeric Action value sort first; within one action they sort by
        /// upper-cased word.
        /// </summary>
        public int Compare(Keyword k1, Keyword k2) {
            if (k1 == k2)
                return 0;

            if (k1.Action == k2.Action) {
                return k1.WordUpper.CompareTo(k2.WordUpper);
            }else {
                return k2.Action - k1.Action;
            }
        }
    }
}
