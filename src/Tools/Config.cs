/*
 * Keeps typed key/value settings grouped into named sections in memory, and reads and writes them
 * as an XML file. Configuration owns a list of ConfigSection objects, and each section owns Key
 * objects; lookups of both sections and keys ignore case. Every typed setter turns its value into
 * text and rebuilds the key through Key.CreateKey, so the stored value is exactly what a reload
 * would produce. Change flags sit at all three levels. The getters combine them upward, the
 * setters push one value down, and Open and a successful Save reset them, so Save() can skip
 * writing when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace Dalrarel.Tools {
    /// <summary>
    /// 用于辅助保存配置文件的类，此类保存的数据采用XML格式。
    /// <para>配置文件的格式简单，进行基本的配置之外，还可以用于管理简单的分级数据</para>
    /// <para>要注意，本类只能保存以下类型的数据：</para>
    /// <list type="bullet">
    /// <item>string 类型，文本数据，这个是缺省的类型</item>
    /// <item>bool 类型，可以取值为 True 或 False</item>
    /// <item>DateTime 类型，日期或时间数据</item>
    /// <item>integer 类型，整数数据，最终统一采用64位整数存储</item>
    /// <item>float 类型，浮点数据，最终统一采用双精度浮点数存储</item>
    /// <item>bytes 类型，二进制数据，可以存储任意格式的二进制数据</item>
    /// </list>
    /// <para>本类及此类用到类均不是线程安全（Thread Safe）的</para>
    /// </summary>
    internal class Key {
        private String m_KeyName;
        /// <summary>
        /// Fixed at construction. The Data setter refuses values of any other kind, so a key's type
        /// never changes over its life.
        /// </summary>
        private KeyFieldType m_FieldType;
        /// <summary>
        /// Holds a string, bool, DateTime, long, double or byte[] that matches m_FieldType; int and
        /// float inputs are widened before they are stored.
        /// </summary>
        private Object m_Data;
        /// <summary>
        /// Raised only by the Data setter. Constructors leave it false, so a newly added key is
        /// reported through its section's own flag instead.
        /// </summary>
        private bool m_KeyChanged;

        //基本的构造函数，其他构造函数调用此构造函数
        private Key(String name) {
            m_KeyName = name;
            m_KeyChanged = false;
        }

        #region "构造函数"
        internal Key(String name, String s): this(name) {
            m_FieldType = KeyFieldType.typeString;
            m_Data = s;
        }

        internal Key(String name, bool b): this(name) {
            m_FieldType = KeyFieldType.typeBool;
            m_Data = b;
        }

        internal Key(String name, DateTime dt): this(name) {
            m_FieldType = KeyFieldType.typeDateTime;
            m_Data = dt;
        }

        /// <summary>
        /// An int is widened to long, so the key is typeInteger and Data later unboxes as long, not
        /// int.
        /// </summary>
        internal Key(String name, int i): this(name, (long)i) {
            //此构造函数只使用重载，遇到int型默认转换为long型
        }

        internal Key(String name, long l): this(name) {
            m_FieldType = KeyFieldType.typeInteger;
            m_Data = l;
        }

        /// <summary>
        /// A float is widened to double, so Data holds a boxed double for every float key.
        /// </summary>
        internal Key(String name, float f): this(name, (double)f) {
            //此构造函数只使用重载，遇到float型默认转换为double型
        }

        internal Key(String name, double d): this(name) {
            m_FieldType = KeyFieldType.typeFloat;
            m_Data = d;
        }

        internal Key(String name, byte[] b): this(name) {
            m_FieldType = KeyFieldType.typeBinary;
            m_Data = b;
        }
        #endregion

        /// <summary>
        /// Parses the text form written by DataAsString back into a key of the given type. Type
        /// names must match FieldTypeToString exactly, in lower case; any other type yields null.
        /// For bool, only text equal to TRUE ignoring case gives true. Both the "True" from
        /// bool.ToString and the "true" written to the file read back as true, and any other text
        /// gives false.
        /// </summary>
        internal static Key CreateKey(String name, String type, String v) {
            Key k = null;
            if (type.Equals("string")) {
                //字符串类型
                k = new Key(name, v);
            }else if (type.Equals("bool")) {
                //布尔类型
                k = new Key(name, v.ToUpper().Equals("TRUE") ? true : false);
            }else if (type.Equals("datetime")) {
                //日期时间类型
                k = new Key(name, GT.StringToDateTimeDef(v, DateTime.MinValue));
            }else if (type.Equals("integer")) {
                //整数类型
                k = new Key(name, GT.StringToIntDef(v, 0L));
            }else if (type.Equals("float")) {
                //浮点类型
                k = new Key(name, GT.StringToFloatDef(v, 0f));
            }else if (type.Equals("binary")) {
                //二进制类型
                k = new Key(name, GT.HexToBytes(v));
            }

            return k;
        }


        #region 基本属性
        internal String KeyName { 
            get { return m_KeyName; }
        }

        internal KeyFieldType FieldType {
            get { return m_FieldType; }
        }

        /// <summary>
        /// Gives the names stored in the file's type attribute. CreateKey accepts exactly these
        /// names back, so the two must change together.
        /// </summary>
        internal static String FieldTypeToString(KeyFieldType t) {
            switch (t) {
                case KeyFieldType.typeString: return "string";
                case KeyFieldType.typeBool: return "bool";
                case KeyFieldType.typeDateTime: return "datetime";
                case KeyFieldType.typeInteger: return "integer";
                case KeyFieldType.typeFloat: return "float";
                case KeyFieldType.typeBinary: return "binary";
                default: return "unknow";
            }
        }

        internal String FieldTypeAsString {
            get { return FieldTypeToString(m_FieldType); }
        }

        internal Object Data {
            get { return m_Data; }
            // Accepts a value only when it matches the key's type, with int also allowed for
            // integer keys and float for float keys. These are widened, so Data keeps one boxed
            // type per field type. A match marks the key changed; a mismatch throws with both
            // runtime type names in the message.
            set {
                //确保设置的数据与原始数据的类型相同
                if (m_FieldType == KeyFieldType.typeString && value is String
                    || m_FieldType == KeyFieldType.typeBool && value is bool
                    || m_FieldType == KeyFieldType.typeDateTime && value is DateTime
                    || m_FieldType == KeyFieldType.typeInteger && (value is long || value is int)
                    || m_FieldType == KeyFieldType.typeFloat && (value is double || value is float)
                    || m_FieldType == KeyFieldType.typeBinary && value is byte[])
                {
                    //修改此值不会改变数据的类型，因为前面已经确认了类型
                    if (value is int) {
                        m_Data = (long)(int)value;
                    }else if (value is float) {
                        m_Data = (double)(float)value;
                    }else {
                        m_Data = value;
                    }

                    m_KeyChanged = true;
                }else {
                    String msg = "设置的键值的数据类型与原来的数据类型不一致: " 
                        + value.GetType().FullName + "!=" + m_Data.GetType().FullName;
                    throw new Exception(msg);
                }
            }
        }

        /// <summary>
        /// Text written to the file's value attribute. DateTime keeps only whole seconds: a value
        /// at 12:30:45.678 is written with 12:30:45 and reads back without the milliseconds. Binary
        /// data becomes hex through GT.BytesToHex, which CreateKey turns back into bytes with
        /// GT.HexToBytes.
        /// </summary>
        internal String DataAsString {
            get {
                switch (m_FieldType) {
                    case KeyFieldType.typeString: return (String)m_Data;
                    case KeyFieldType.typeBool: return (bool)m_Data == true ? "true" : "false";
                    case KeyFieldType.typeDateTime: return ((DateTime)m_Data).ToString("yyyy-MM-dd HH:mm:ss");
                    case KeyFieldType.typeInteger: return ((long)m_Data).ToString();
                    case KeyFieldType.typeFloat: return ((double)m_Data).ToString();
                    case KeyFieldType.typeBinary: return GT.BytesToHex((byte[])m_Data);
                    default: return "empty";
                }
            }
        }

        internal bool KeyChanged {
            get { return m_KeyChanged; }
            set { m_KeyChanged = value; }
        }
        #endregion
    }

    /// <summary>
    /// A named, ordered list of keys whose names are unique ignoring case. m_SectionChanged records
    /// adds and deletes, while a change to a key's value lives in that key's own flag.
    /// </summary>
    internal class ConfigSection : System.Collections.CollectionBase {
        private String MSectionName;
        private bool m_SectionChanged;

        internal ConfigSection(String ASectionName) {
            MSectionName = ASectionName;
            m_SectionChanged = false;
        }

        internal String SectionName {
            get { return MSectionName; }
        }

        /// <summary>
        /// Removing any key of the same name first keeps names unique. The new key goes to the end,
        /// so with keys A, B, C, replacing B leaves the order A, C, B, and that is the order Save
        /// writes.
        /// </summary>
        internal Key AddNewKey(Key k) {
            //添加到横跨段时，直接覆盖同名的内容
            Delete(k.KeyName);
            List.Add(k);
            m_SectionChanged = true;
            return k;
        }

        internal Key AddKey(String name, String v) {
            return AddNewKey(new Key(name, v));
        }

        internal Key AddKey(String name, bool v) {
            return AddNewKey(new Key(name, v));
        }

        internal Key AddKey(String name, DateTime v) {
            return AddNewKey(new Key(name, v));
        }

        internal Key AddKey(String name, long v) {
            return AddNewKey(new Key(name, v));
        }

        internal Key AddKey(String name, double v) {
            return AddNewKey(new Key(name, v));
        }

        internal Key AddKey(String name, byte[] v) {
            return AddNewKey(new Key(name, v));
        }

        /// <summary>
        /// When no key matches, returns false and leaves the change flag alone.
        /// </summary>
        internal bool Delete(String keyName) {
            Key k = FindKey(keyName);
            if (k != null) {
                List.Remove(k);
                m_SectionChanged = true;
                return true;
            }else {
                return false;
            }
        }

        /// <summary>
        /// Linear search comparing upper-cased names, so "Width" and "WIDTH" find the same key;
        /// returns null when none matches.
        /// </summary>
        internal Key FindKey(String name) {
            foreach (Key k in List) {
                if (k.KeyName.ToUpper().Equals(name.ToUpper())) {
                    return k;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the key children of the section element the reader currently stands on, and
        /// returns with the reader on the section's closing tag so ReadSections can carry on. A key
        /// is skipped if it lacks the name, type or value attribute, or has an unknown type. A
        /// later key with the same name replaces an earlier one.
        /// </summary>
        internal bool Load(XmlTextReader xr) {
            //空的段没有结束标记，不能再读取后面的内容
            if (xr.IsEmptyElement) {
                return true;
            }

            while (xr.Read()) {
                if (xr.NodeType == XmlNodeType.Element) {
                    if (xr.Name.Equals("key")) {
                        String name = xr.GetAttribute("name");
                        String type = xr.GetAttribute("type");
                        String v = xr.GetAttribute("value");

                        if (name != null && type != null && v != null) {
                            Key k = Key.CreateKey(name, type, v);
                            if (k != null) {
                                AddNewKey(k);
                            }
                        }
                    }
                }else if (xr.NodeType == XmlNodeType.EndElement) {
                    // The first end tag seen is the section's own. Save writes each key with
                    // attributes only, and XmlTextWriter closes such elements as self-closing
                    // tags, which produce no EndElement node.
                    return true;
                }
            }

            // Reaching the end of input without the closing tag gives false; callers here ignore
            // the result.
            return false;
        }

        /// <summary>
        /// Writes only the key elements; the caller opens and closes the surrounding section
        /// element.
        /// </summary>
        internal bool Save(XmlTextWriter xw) {
            foreach (Key k in List) {
                xw.WriteStartElement("key");
                xw.WriteAttributeString("name", k.KeyName);
                xw.WriteAttributeString("type", k.FieldTypeAsString);
                xw.WriteAttributeString("value", k.DataAsString);
                xw.WriteEndElement();
            }

            return true;
        }

        /// <summary>
        /// True if the section itself changed or any of its keys did.
        /// </summary>
        internal bool SectionChanged {
            get {
                if (m_SectionChanged) {
                    return true;
                }else {
                    foreach (Key k in List) {
                        if (k.KeyChanged) {
                            return true;
                        }
                    }

                    return false;
                }
            }
            // Setting pushes the same value down to every key, which is how Save and Open clear
            // all flags at once.
            set {
                m_SectionChanged = value;
                foreach (Key k in List) {
                    k.KeyChanged = value;
                }
            }
        }
    }

    internal class ConfigurationException : Exception{
        internal ConfigurationException(String msg): base(msg){}
        internal ConfigurationException():base(){}
    }

    /// <summary>
    /// Holds the sections of one XML file. The file name is fixed at construction and Save() writes
    /// back to it. Dispose calls Save(), so disposing writes the file whenever something changed.
    /// </summary>
    internal class Configuration : System.Collections.CollectionBase, IDisposable {
        private const String RootElementName = "CalnovioConfigFormat";
        private const String ConfigFileVersion = "1.0";
        private const String DefaultSectionName = "General";
        private String FXmlFilename;
        private bool m_ConfigChanged;

        //构造函数
        internal Configuration(String AFilename, bool OpenIt) {
            m_ConfigChanged = false;
            FXmlFilename = AFilename;

            if (AFilename == null || AFilename.Length == 0) {
                throw new IOException("无效的配置文件名");
            }else if (OpenIt && !Open()) {
                throw new ConfigurationException("无法打开配置文件" + AFilename);
            }
        }

        /// <summary>
        /// Called with the reader on the root element. Each named section is merged through
        /// AddSection into any existing one with the same name ignoring case. ConfigSection.Load
        /// consumes each section's closing tag, so the first end tag reached here is the root's.
        /// </summary>
        private void ReadSections(XmlTextReader xr) {
            while (xr.Read()) {
                if (xr.NodeType == XmlNodeType.Element) {
                    if (xr.Name.Equals("section")) {
                        String sectionName = xr.GetAttribute("name");
                        if (sectionName != null) {
                            ConfigSection cs = AddSection(sectionName);
                            cs.Load(xr);
                        }
                    }
                }else if (xr.NodeType == XmlNodeType.EndElement) {
                    return;
                }
            }
        }

        //打开配置文件
        private bool Open() {
            // A missing file returns false before anything is cleared, so the sections in memory
            // stay as they were.
            FileInfo fi = new FileInfo(FXmlFilename);
            if (!fi.Exists) {
                return false;
            }

            XmlTextReader xr = null;
            // Clear goes through OnClear and raises m_ConfigChanged; the finally block resets it.
            List.Clear();

            try {
                xr = new XmlTextReader(FXmlFilename);

                // Dropping whitespace nodes skips the indentation that Save writes.
                xr.WhitespaceHandling = WhitespaceHandling.None;
                // A null XmlResolver stops the reader from resolving external resources such as a
                // DTD.
                xr.XmlResolver = null;

                //开始读
                while (xr.Read()) {
                    // Only a root element whose version equals ConfigFileVersion is read. Any
                    // other version throws into the catch below, which empties the list and
                    // returns false.
                    if (xr.NodeType == XmlNodeType.Element && xr.Name.Equals(RootElementName)) {
                        String fileVersion = xr.GetAttribute("version");
                        if (fileVersion != null && fileVersion.Equals(ConfigFileVersion)) {
                            ReadSections(xr);
                        }else {
                            throw new Exception("配置文件版本不正确");
                        }
                    }
                }

                return true;
            }catch {
                List.Clear();
                return false;
            }finally {
                if (xr != null) {
                    xr.Close();
                }

                // Loading raised change flags through AddSection and AddNewKey. Clearing them here
                // makes a freshly opened file count as unchanged, and the same happens after a
                // failed read.
                ConfigChanged = false;
            }
        }

        //保存配置文件
        internal bool Save(String filename) {
            // With a null name, writes to the constructor's file and only when ConfigChanged is
            // true; with an explicit name, it always writes. The file is UTF-16 with indentation.
            // Any exception, such as an unwritable path, gives false and leaves the change flags
            // as they were; success clears them all.
            String targetFilename;
            if (filename == null) {
                targetFilename = FXmlFilename;

                //不需要进行保存，因为没有修改任何地方
                if (!ConfigChanged) {
                    return true;
                }
            }else {
                targetFilename = filename;
            }

            try {
                XmlTextWriter xw = new XmlTextWriter(targetFilename, Encoding.Unicode);
                try {
                    xw.Formatting = Formatting.Indented;
                    xw.Namespaces = true;

                    //开始写
                    xw.WriteStartDocument();
                    xw.WriteStartElement(RootElementName);
                    xw.WriteAttributeString("version", ConfigFileVersion);

                    //写入段内容
                    foreach (ConfigSection cs in List) {
                        xw.WriteStartElement("section");
                        xw.WriteAttributeString("name", cs.SectionName);

                        cs.Save(xw);

                        xw.WriteEndElement();
                    }

                    xw.WriteEndElement();
                }finally {
                    // Closing in finally releases the file even when writing fails.
                    xw.Close();
                }

                ConfigChanged = false;
                return true;
            }catch {
                return false;
            }
        }

        internal bool Save() {
            return Save(null);
        }

        /// <summary>
        /// Returns the existing section when one matches ignoring case; only a new section marks
        /// the configuration changed.
        /// </summary>
        internal ConfigSection AddSection(String SectionName) {
            ConfigSection cs = FindSection(SectionName);

            if (cs == null) {
                cs = new ConfigSection(SectionName);
                List.Add(cs);

                m_ConfigChanged = true;
            }

            return cs;
        }

        internal ConfigSection FindSection(String sectionName) {
            foreach (ConfigSection cs in List) {
                if (cs.SectionName.ToUpper().Equals(sectionName.ToUpper())) {
                    return cs;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs when Clear is called, so emptying the list counts as a change.
        /// </summary>
        protected override void OnClear() {
            base.OnClear();
            m_ConfigChanged = true;
        }

        /// <summary>
        /// Reloads the file and drops every unsaved change. If the file no longer exists, Open
        /// returns early and the in-memory sections are kept.
        /// </summary>
        internal void DiscardChange() {
            Open();
        }

        /// <summary>
        /// True if the configuration's own flag, any section flag or any key flag is set.
        /// </summary>
        internal bool ConfigChanged {
            get {
                if (m_ConfigChanged) {
                    return true;
                }else {
                    foreach (ConfigSection cs in List) {
                        if (cs.SectionChanged) {
                            return true;
                        }
                    }

                    return false;
                }
            }
            // Setting propagates through each section down to each key.
            set {
                m_ConfigChanged = value;
                foreach (ConfigSection cs in List) {
                    cs.SectionChanged = value;
                }
            }
        }

        /// <summary>
        /// Returns null when the section or key is absent. The typed getters turn null, and values
        /// of another type, into their defaults.
        /// </summary>
        private Object GetKeyValue(String section, String key) {
            ConfigSection cs = FindSection(section);
            if (cs != null) {
                Key k = cs.FindKey(key);
                if (k != null) {
                    return k.Data;
                }
            }

            return null;
        }

        /// <summary>
        /// Values reach the key in text form and are parsed back through Key.CreateKey, so a setter
        /// stores exactly what a reload from the file would give. The section is created if needed,
        /// and an existing key of the same name is replaced even when its type differs.
        /// </summary>
        private void SetKeyValue(String section, String key, String fieldType, String v) {
            ConfigSection cs = AddSection(section);
            cs.AddNewKey(Key.CreateKey(key, fieldType, v));
        }

        #region "类型化的设置和获取方法"
        //string
        internal String GetString(String section, String key) {
            // A missing key, or one holding a non-string value, gives an empty string.
            Object v = GetKeyValue(section, key);
            if (v is String) {
                return (String)v;
            }else {
                return "";
            }
        }

        internal void SetString(String section, String key, String v) {
            SetKeyValue(section, key, Key.FieldTypeToString(KeyFieldType.typeString), v);
        }

        internal String GetString(String key) {
            return GetString(DefaultSectionName, key);
        }

        internal void SetString(String key, String v) {
            SetString(DefaultSectionName, key, v);
        }

        //boolean
        internal bool GetBool(String section, String key) {
            Object v = GetKeyValue(section, key);
            return v is bool ? (bool)v : false;
        }

        internal void SetBool(String section, String key, bool v) {
            // bool.ToString gives True or False, and CreateKey reads both ignoring case.
            SetKeyValue(section, key, Key.FieldTypeToString(KeyFieldType.typeBool), v.ToString());
        }

        internal bool GetBool(String key) {
            return GetBool(DefaultSectionName, key);
        }

        internal void SetBool(String key, bool v) {
            SetBool(DefaultSectionName, key, v);
        }

        //DateTime
        internal DateTime GetDateTime(String section, String key) {
            Object v = GetKeyValue(section, key);
            if (v is DateTime) {
                return (DateTime)v;
            }else {
                // Zero ticks, equal to DateTime.MinValue, marks a missing or non-DateTime key.
                return new DateTime(0);
            }
        }

        internal void SetDateTime(String section, String key, DateTime v) {
            // Formatting to whole seconds means the stored value loses any fraction of a second at
            // once, not only after a reload.
            SetKeyValue(section, key, Key.FieldTypeToString(KeyFieldType.typeDateTime), v.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        internal DateTime GetDateTime(String key) {
            return GetDateTime(DefaultSectionName, key);
        }

        internal void SetDateTime(String key, DateTime v) {
            SetDateTime(DefaultSectionName, key, v);
        }

        //int, 实际上存储的是 long
        internal int GetInt(String section, String key) {
            // Reads the value as long and narrows it to int.
            return (int)GetLong(section, key);
        }

        internal void SetInt(String section, String key, int v) {
            // The int widens to long, so integer keys are stored as long.
            SetLong(section, key, v);
        }

        internal int GetInt(String key) {
            return GetInt(DefaultSectionName, key);
        }

        internal void SetInt(String key, int v) {
            SetInt(DefaultSectionName, key, v);
        }

        internal long GetLong(String section, String key) {
            Object v = GetKeyValue(section, key);
            // Only a boxed long matches; integer keys hold long because Key widens int values.
            if (v is long) {
                return (long)v;
            }else {
                return 0;
            }
        }

        internal void SetLong(String section, String key, long v) {
            SetKeyValue(section, key, Key.FieldTypeToString(KeyFieldType.typeInteger), v.ToString());
        }

        internal long GetLong(String key) {
            return GetLong(DefaultSectionName, key);
        }

        internal void SetLong(String key, long v) {
            SetLong(DefaultSectionName, key, v);
        }

        //float, 实际上存储的是 double
        internal float GetFloat(String section, String key) {
            // Reads as double and narrows to float, which can lose precision.
            return (float)GetDouble(section, key);
        }

        internal void SetFloat(String section, String key, float v) {
            // The float widens to double before it is formatted.
            SetDouble(section, key, v);
        }

        internal float GetFloat(String key) {
            return GetFloat(DefaultSectionName, key);
        }

        internal void SetFloat(String key, float v) {
            SetFloat(DefaultSectionName, key, v);
        }

        internal double GetDouble(String section, String key) {
            Object v = GetKeyValue(section, key);
            if (v is double) {
                return (double)v;
            }else {
                return 0;
            }
        }

        internal void SetDouble(String section, String key, double d) {
            // The double goes through ToString and is parsed back in CreateKey, so the stored
            // value is whatever that text parses to.
            SetKeyValue(section, key, Key.FieldTypeToString(KeyFieldType.typeFloat), d.ToString());
        }

        internal double GetDouble(String key) {
            return GetDouble(DefaultSectionName, key);
        }

        internal void SetDouble(String key, double d) {
            SetDouble(DefaultSectionName, key, d);
        }

        //byte[]
        internal byte[] GetBytes(String section, String key) {
            Object v = GetKeyValue(section, key);
            if (v is byte[]) {
                return (byte[])v;
            }else {
                // An empty array, not null, marks a missing or non-binary key.
                return new byte[0];
            }
        }

        internal void SetBytes(String section, String key, byte[] v) {
            // Bytes are stored as hex text from GT.BytesToHex and turned back into bytes by
            // GT.HexToBytes.
            SetKeyValue(section, key, Key.FieldTypeToString(KeyFieldType.typeBinary), GT.BytesToHex(v));
        }

        internal byte[] GetBytes(String key) {
            return GetBytes(DefaultSectionName, key);
        }

        internal void SetBytes(String key, byte[] v) {
            SetBytes(DefaultSectionName, key, v);
        }

        #endregion

        #region IDisposable 成员

        /// <summary>
        /// Saves to the constructor's file only if something changed; the result of Save is not
        /// passed on.
        /// </summary>
        public void Dispose() {
            Save();
        }

        #endregion
    }
}
