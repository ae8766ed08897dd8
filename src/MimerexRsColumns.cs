/*
 * Models the columns of a rowset that moves between SQL Server and an XML rowset format built from
 * s:, rs: and dt: prefixed attributes. A MimerexRsColumn is built either from a row of a SQL
 * schema table or from an s:AttributeType element. It reads its per-row Value from a row element's
 * attribute named by Name, and writes itself back as SQL literals or XML. MimerexRsColumns keys
 * the columns by Index and also maps Name and DbName to that index. For each row, the caller fills
 * values, asks for the INSERT column and value lists, then clears values before the next row.
 */
using System;
using System.Data;
using System.Globalization;
using System.Xml;
using System.Collections.Generic;

namespace Mimerex.AssetWebService
{
    #region MimerexRsColumn
    public class MimerexRsColumn
    {
        //constructor for load schema from sql
        public MimerexRsColumn(int colIndex, System.Data.DataRow dro, string databaseName)
        {
            Index = colIndex;
            DbName = dro["ColumnName"].ToString();
            // Name becomes the positional alias c plus the index, e.g. column 3 is c3, while
            // DbName keeps the real column name.
            Name = string.Format("c{0}",Index);
            string strType = dro["DataTypeName"].ToString();
            SqlDbType dataType;
            // The schema's type name is matched case-insensitively against SqlDbType members, e.g.
            // nvarchar gives NVarChar; a name with no matching member throws.
            if (Enum.TryParse(strType, true, out dataType))
            {
                DataType = dataType;
            }
            else
            {
                throw new Exception("Unknown data type '" + strType + "'");
            }
            // ObjectToBool maps DBNull or any non-bool entry to false.
            IsNullable = ObjectToBool(dro["AllowDBNull"]);
            IsReadOnly = ObjectToBool(dro["IsReadOnly"]);
            BaseSchema = dro["BaseSchemaName"].ToString();
            BaseTable = dro["BaseTableName"].ToString();
            // The catalog comes from the caller's database name, not from the schema row.
            BaseCatalog = databaseName;
            BaseColumn = dro["BaseColumnName"].ToString();
            IsKey = ObjectToBool(dro["IsKey"]);
            IsHidden = ObjectToBool(dro["IsHidden"]);      
            IsIdentity = ObjectToBool(dro["IsIdentity"]);
            // ColumnSize is unboxed straight to int, while precision and scale go through
            // Convert.ToInt32, which also accepts other numeric types.
            ColumnSize = (int)dro["ColumnSize"];
            IsLong = ObjectToBool(dro["IsLong"]);
            NumericPrecision = Convert.ToInt32(dro["NumericPrecision"]);
            NumericScale = Convert.ToInt32(dro["NumericScale"]);        
        }

        //constructor for load schema from xml
        public MimerexRsColumn(XmlElement el, XmlNamespaceManager ns)
        {
            Name = el.GetAttribute("name");
            // HasAttribute and GetAttribute match the prefixed qualified name; without rs:name,
            // the database name equals Name.
            if (el.HasAttribute("rs:name"))
            {
                DbName = el.GetAttribute("rs:name");
            }
            else
            {
                DbName = Name;
            }
            // A missing or non-numeric rs:number gives index 0.
            Index = String2Int(el.GetAttribute("rs:number"));
            if (el.HasAttribute("rs:baseschema"))
            {
                BaseSchema = el.GetAttribute("rs:baseschema");
            }
            else
            {
                // Without rs:baseschema, the schema defaults to dbo.
                BaseSchema = "dbo";
            }
            BaseCatalog = el.GetAttribute("rs:basecatalog");
            BaseTable = el.GetAttribute("rs:basetable");
            BaseColumn = el.GetAttribute("rs:basecolumn");
            IsKey = el.GetAttribute("rs:keycolumn") == "true";
            IsIdentity = el.GetAttribute("rs:autoincrement") == "true";

            XmlElement dta = (XmlElement)el.SelectSingleNode("s:datatype", ns);
            // Without an s:datatype child, type, size, precision and nullability keep their
            // default values.
            if (dta != null)
            {
                DataType = GetDataType(dta);
                ColumnSize = String2Int(dta.GetAttribute("dt:maxLength"));
                NumericPrecision = String2Int(dta.GetAttribute("rs:precision"));
                // The column is nullable unless rs:maybenull is exactly false, which is what
                // GetAttributeTypeXmlElement writes for a non-nullable column.
                IsNullable = dta.GetAttribute("rs:maybenull") != "false";
            }
        }

        //read value for col from xml. It can be used only for already loaded table schema
        public void ReadValueFromXmlElement(XmlElement el)
        {
            // A row that lacks the attribute leaves Value as it was, so values must be cleared
            // between rows or the previous row's value is reused.
            if (el.HasAttribute(Name))
            {
                string strValue = el.GetAttribute(Name);
                if (DataType == SqlDbType.VarBinary || DataType == SqlDbType.Image)
                {
                    // Hex text with line breaks has its tabs, CRs and LFs removed, so
                    // CheckSqlLiteral later sees only hex digits; text without a newline is kept
                    // as is, even if it holds tabs.
                    if (strValue.Contains("\n"))
                    {
                        strValue = strValue.Replace("\t", "").Replace("\r", "").Replace("\n", "");
                    }
                }
                // The value is kept as the raw attribute text; typing happens only when
                // SqlFormatedValue formats it.
                Value = strValue;
            }
        }

        #region Properties
        public string Name { get; set; } //simple name instead of rs:name - (c1,c2,c3...) - etc
        public string DbName { get; set; } //real column name

        public int Index { get; }
        public bool IsNullable { get; }

        bool IsReadOnly { get; }

        public string BaseSchema { get; } //usualy "DBO"

        public string BaseTable { get; }

        public string BaseCatalog { get; } //database name

        public string BaseColumn { get; } //name of db table column (same as DbName in most cases)

        public bool IsKey { get; }
        public bool IsHidden { get; }
        public bool IsIdentity { get; }
        public int ColumnSize { get; }
        public bool IsLong { get; }
        public int? NumericPrecision { get; }
        public int? NumericScale { get; }

        public System.Data.SqlDbType DataType { get; }

        public object Value { get; set; }

        public string SqlFormatedValue
        {
            get
            {
                // DBNull becomes the SQL keyword null; GetInsertValueList skips a null Value, so
                // it never reaches this getter from there.
                if (Value == DBNull.Value) return "null";
                switch (DataType)
                {
                    case SqlDbType.BigInt:
                    case SqlDbType.Decimal:
                    case SqlDbType.Float:
                    case SqlDbType.Int:
                    case SqlDbType.TinyInt:
                        // Numbers are written in the invariant culture and passed through only if
                        // every character is a digit, sign, decimal point or exponent letter, e.g.
                        // "-1.5e3" passes while "1,5" and "1;drop" throw.
                        return CheckSqlLiteral(string.Format(CultureInfo.InvariantCulture, "{0}", Value), "0123456789+-.eE");
                    case SqlDbType.NVarChar:
                        // Quotes are doubled inside the literal, e.g. O'Brien becomes N'O''Brien';
                        // VarChar drops the N prefix.
                        return "N'" + Value.ToString().Replace("'", "''") + "'";
                    case SqlDbType.VarChar:
                        return "'" + Value.ToString().Replace("'", "''") + "'";
                    case SqlDbType.Bit:
                        // Only a value whose text is exactly True gives 1; any other text gives 0.
                        return string.Format("{0}", ((Value.ToString() == "True") ? 1 : 0));
                    case SqlDbType.DateTime:
                        // The text must match yyyy-MM-ddTHH:mm:ss exactly or XmlConvert throws; it
                        // is rewritten as an ODBC timestamp escape {ts'...'}.
                        return string.Format("{{ts'{0:yyyy-MM-dd HH:mm:ss}'}}", XmlConvert.ToDateTime(Value.ToString(),"yyyy-MM-dd'T'HH:mm:ss"));
                    case SqlDbType.Date:
                        // A date that fails to parse throws.
                        DateTime val = DateTime.Parse(Value.ToString());
                        return string.Format("{{d'{0:yyyy-MM-dd}'}}", val);
                    case SqlDbType.Image:
                    case SqlDbType.VarBinary:
                        // Binary text must be hex digits only and is emitted as a 0x literal, e.g.
                        // 0AFF becomes 0x0AFF.
                        return string.Format("0x{0}", CheckSqlLiteral(string.Format("{0}", Value), "0123456789abcdefABCDEF"));
                    case SqlDbType.UniqueIdentifier:
                        // A GUID may carry hex digits, dashes and braces, which are kept as they
                        // are, and the whole is wrapped in single quotes.
                        return string.Format("'{0}'", CheckSqlLiteral(string.Format("{0}", Value), "0123456789abcdefABCDEF-{}"));
                    default:
                        throw new Exception(string.Format("Unknown data type '{0}'", DataType));
                }
            }
        }
        #endregion

        #region Class methods
        private bool ObjectToBool(object obj)
        {
            // Only a boxed bool is read as itself; any other type gives false.
            if (obj.GetType() != typeof(bool))
            {
               return false;
            }
            return (bool)obj;
        }

        private int String2Int(string val)
        {
            // A failed parse leaves retVal at 0, so empty or bad text yields 0.
            int.TryParse(val, out int retVal);
            return retVal;
        }

        private string CheckSqlLiteral(string value, string allowedChars)
        {
            // Every character must appear in allowedChars; an empty value passes and is returned
            // unchanged.
            foreach (char ch in value)
            {
                if (allowedChars.IndexOf(ch) < 0)
                {
                    throw new Exception(string.Format("Invalid value for data type '{0}'", DataType));
                }
            }
            return value;
        }

        private SqlDbType GetDataType(XmlElement el)
        {
            string strType = el.GetAttribute("dt:type");
            string strSubType = el.GetAttribute("rs:dbtype");
            // Mirrors the dt:type and rs:dbtype pairs written by GetAttributeTypeXmlElement,
            // except that bin.hex always reads back as VarBinary, so Image columns come back as
            // VarBinary too.
            switch (strType)
            {
                case "string":
                    if (strSubType == "str")
                    {
                        return SqlDbType.VarChar;
                    }
                    return SqlDbType.NVarChar;
                case "boolean":
                    return SqlDbType.Bit;
                case "int":
                    return SqlDbType.Int;
                case "dateTime":
                    return SqlDbType.DateTime;
                case "date":
                    return SqlDbType.Date;
                case "float":
                    return SqlDbType.Float;
                case "bin.hex":
                    return SqlDbType.VarBinary;
                case "uuid":
                    return SqlDbType.UniqueIdentifier;
                case "i8":
                    return SqlDbType.BigInt;
                case "number":
                    return SqlDbType.Decimal;
                case "ui1":
                    return SqlDbType.TinyInt;
                default:
                    throw new Exception("Unknown data type '" + strType + "'");
            }
        }

        private string XmlEncode(string txt)
        {
            // The ampersand is replaced first so that the ampersands of the later entities are not
            // escaped again, e.g. a<b gives a&#x3c;b and a&b gives a&#x26;b.
            return txt.Replace("&", "&#x26;").Replace("\"", "&#x22;").Replace("<", "&#x3c;").Replace(">", "&#x3e;").Replace("'", "&#x27;");
        }

        internal string FormatValueAsXmlAttribute(object value, bool valueOnly)
        {
            // DBNull yields an empty string even when a whole attribute is asked for, so null
            // columns are left out of the row element.
            if (value == DBNull.Value) return "";
            string strVal;
            switch (DataType)
            {
                case SqlDbType.BigInt:
                case SqlDbType.Bit:
                case SqlDbType.Decimal:
                case SqlDbType.Float:
                case SqlDbType.Int:
                case SqlDbType.TinyInt:
                    // Numbers use the invariant culture, so 1.5 stays 1.5 whatever the server's
                    // culture; a bool prints as True or False.
                    strVal = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                    break;
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                    strVal = XmlEncode(value.ToString()) ?? "";
                    break;
                case SqlDbType.DateTime:
                    // T is not a specifier in this custom format, so it is written literally.
                    strVal = string.Format("{0:yyyy-MM-ddTHH:mm:ss}", (DateTime)value);
                    break;
                case SqlDbType.Date:
                    strVal = string.Format("{0:yyyy-MM-dd}", (DateTime)value);
                    break;
                case SqlDbType.Image:
                case SqlDbType.VarBinary:
                    // BitConverter gives byte pairs joined by dashes, e.g. 0A-FF, and removing the
                    // dashes leaves 0AFF.
                    strVal = BitConverter.ToString((Byte[])value);
                    strVal = strVal.Replace("-", "");
                    break;
                case SqlDbType.UniqueIdentifier:
                    // A Guid prints in its dashed form inside braces.
                    strVal = string.Format("{{{0}}}", value);
                    break;
                default:
                    throw new Exception(string.Format("Unknown data type '{0}'", DataType));
            }
            if (valueOnly)
            {
                return strVal ?? "";
            }
            // The trailing space lets callers append attributes back to back, e.g. c3='abc' c4='1'
            // .
            return Name + "='" + strVal + "' ";
        }

        internal void ChangeNameToIndexName()
        {
            // Call this before the column is added to MimerexRsColumns, which records Name only in
            // Add.
            Name = string.Format("c{0}", Index);
        }

        public string GetAttributeTypeXmlElement()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<s:AttributeType");
            sb.Append(" name='" + Name + "'");
            // rs:name is written only when the alias differs from the database name.
            if (DbName != Name) sb.Append(" rs:name='" + XmlEncode(DbName) + "'");
            // The number is written one-based, so index 0 appears as rs:number='1'.
            sb.Append(string.Format(" rs:number='{0}'",Index + 1));
            if (IsNullable) sb.Append(" rs:nullable='true'");
            // Columns built from XML never set IsReadOnly, so they always get rs:writeunknown.
            if (!IsReadOnly) sb.Append(" rs:writeunknown='true'");
            // Base catalog, table and column are written only for columns tied to a base table.
            if (BaseTable.Length > 0)
            {
                sb.Append(" rs:basecatalog='" + XmlEncode(BaseCatalog) + "'");
                sb.Append(" rs:basetable='" + XmlEncode(BaseTable) + "'");
                sb.Append(" rs:basecolumn='" + XmlEncode(BaseColumn) + "'");
            }
            if (IsKey) sb.Append(" rs:keycolumn='true'");
            if (IsHidden) sb.Append(" rs:hidden='true'");
            if (IsIdentity) sb.Append(" rs:autoincrement='true'");
            sb.Append(">");
            sb.Append("<s:datatype");
            switch (DataType)
            {
                case SqlDbType.NVarChar:
                    sb.Append(" dt:type='string'");
                    sb.Append(string.Format(" dt:maxLength='{0}'", ColumnSize));
                    if (IsLong) sb.Append(" rs:long='true'");
                    break;
                case SqlDbType.VarChar:
                    sb.Append(" dt:type='string'");
                    sb.Append(" rs:dbtype='str'");
                    sb.Append(string.Format(" dt:maxLength='{0}'", ColumnSize));
                    if (IsLong) sb.Append(" rs:long='true'");
                    break;
                case SqlDbType.Bit:
                    sb.Append(" dt:type='boolean'");
                    sb.Append(" dt:maxLength='2'");
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.Int:
                    sb.Append(" dt:type='int'");
                    sb.Append(string.Format(" dt:maxLength='{0}'", ColumnSize));
                    sb.Append(string.Format(" rs:precision='{0}'", NumericPrecision));
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.DateTime:
                    sb.Append(" dt:type='dateTime'");
                    sb.Append(" rs:dbtype='timestamp'");
                    sb.Append(" dt:maxLength='16'");
                    sb.Append(string.Format(" rs:scale='{0}'", NumericScale));
                    sb.Append(string.Format(" rs:precision='{0}'", NumericPrecision));
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.Date:
                    sb.Append(" dt:type='date'");
                    sb.Append(" dt:maxLength='6'");
                    sb.Append(" rs:precision='10'");
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.Float:
                    sb.Append(" dt:type='float'");
                    sb.Append(string.Format(" dt:maxLength='{0}'", ColumnSize));
                    sb.Append(string.Format(" rs:precision='{0}'", NumericPrecision));
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.Image:
                case SqlDbType.VarBinary:
                    sb.Append(" dt:type='bin.hex'");
                    sb.Append(string.Format(" dt:maxLength='{0}'", ColumnSize));
                    if (IsLong) sb.Append(" rs:long='true'");
                    break;
                case SqlDbType.UniqueIdentifier:
                    sb.Append(" dt:type='uuid'");
                    sb.Append(" dt:maxLength='16'");
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.BigInt:
                    sb.Append(" dt:type='i8'");
                    sb.Append(string.Format(" dt:maxLength='{0}'", ColumnSize));
                    sb.Append(string.Format(" rs:precision='{0}'", NumericPrecision));
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.Decimal:
                    sb.Append(" dt:type='number'");
                    sb.Append(" rs:dbtype='numeric'");
                    sb.Append(string.Format(" dt:maxLength='{0}'", ColumnSize));
                    sb.Append(string.Format(" rs:scale='{0}'", NumericScale));
                    sb.Append(string.Format(" rs:precision='{0}'", NumericPrecision));
                    sb.Append(" rs:fixedlength='true'");
                    break;
                case SqlDbType.TinyInt:
                    sb.Append(" dt:type='ui1'");
                    sb.Append(" dt:maxLength='1'");
                    sb.Append(" rs:precision='3'");
                    sb.Append(" rs:fixedlength='true'");
                    break;
                default:
                    throw new Exception(string.Format("Unknown data type '{0}'", DataType));
            }
            // Only non-nullable columns get rs:maybenull='false', which is the one nullability
            // attribute the XML constructor reads.
            if (!IsNullable) sb.Append(" rs:maybenull='false'");
            sb.Append("/></s:AttributeType>");
            return sb.ToString();
        }

        #endregion
    }
    #endregion

    #region MimerexRsColumns
    /// <summary>
    /// A dictionary keyed by column Index, with extra lookups by alias and by database name.
    /// </summary>
    public class MimerexRsColumns : Dictionary<int, MimerexRsColumn>
    {
        private readonly Dictionary<string, int> DbNameMap = new Dictionary<string, int>();
        private readonly Dictionary<string, int> NameMap   = new Dictionary<string, int>();

        /// <summary>
        /// base.Add throws on a repeated Index before the maps are touched, while a repeated Name
        /// or DbName silently points at the newest column.
        /// </summary>
        public new void Add(MimerexRsColumn col)
        {
            base.Add(col.Index, col);
            DbNameMap[col.DbName] = col.Index;
            NameMap[col.Name] = col.Index;
        }

        public bool ContainsDbName(string name) 
        {          
            return DbNameMap.ContainsKey(name);
        }

        /// <summary>
        /// Walks Values in the same order and skips the same null-valued columns as
        /// GetInsertColList, so the nth value matches the nth name. For example, c1=5, c2 null and
        /// c3=x give (5,N'x') alongside ([Id],[Label]); with no values, both give ().
        /// </summary>
        public string GetInsertValueList()
        {
            string sqlList = "(";
            foreach (MimerexRsColumn col in Values)
            {
                if (col.Value != null)
                {
                    sqlList = sqlList + col.SqlFormatedValue + ",";
                }
            }
            // Drops the comma left after the last value.
            sqlList = sqlList.TrimEnd(',');
            sqlList = sqlList + ")";
            return sqlList;
        }

        public string GetInsertColList()
        {
            string sqlList = "(";
            foreach (MimerexRsColumn col in Values)
            {
                if (col.Value != null)
                {
                    // Closing brackets in names are doubled, e.g. a]b becomes [a]]b].
                    sqlList = sqlList + "[" + col.DbName.Replace("]", "]]") + "],";
                }
            }
            sqlList = sqlList.TrimEnd(',');
            sqlList = sqlList + ")";
            return sqlList;
        }

        public MimerexRsColumn GetByName(string name)
        {
            // An unknown name gives null rather than throwing.
            return NameMap.ContainsKey(name) ? this[NameMap[name]] : null;
        }

        public MimerexRsColumn KeyColumn
        {
            get
            {
                // Returns the first key column in enumeration order, or null when no column is
                // marked as a key.
                foreach (MimerexRsColumn col in Values)
                {
                    if (col.IsKey) return col;
                }
                return null;
            }
        }

        public void ClearValues()
        {
            // Setting null rather than DBNull marks each column as absent, so the insert lists
            // leave it out.
            foreach (MimerexRsColumn col in Values)
            {
                col.Value = null;
            }
        }
    }
    #endregion
}
