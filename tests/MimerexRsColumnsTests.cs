/*
 * Tests MimerexRsColumn and MimerexRsColumns. Columns are built either from a data reader's schema
 * row or from an ADO rowset XML AttributeType element. The tests cover the SQL literal each value
 * becomes, the bracketed insert lists, lookups by name, and the AttributeType XML a column writes.
 * FromSchemaRow fills a one-row schema table, and FromXml parses an AttributeType together with a
 * z:row, so that a value can be read back from row XML.
 */
using System;
using System.Data;
using System.Xml;
using Xunit;

namespace Mimerex.AssetWebService.Tests
{
    public class MimerexRsColumnsTests
    {
        /// <summary>
        /// Builds a schema table whose columns are typed string, bool or int, with one row
        /// describing the column. Int columns get size 4 and precision 10, all others size 50 and
        /// precision 255, and a key column is also marked as identity.
        /// </summary>
        static MimerexRsColumn FromSchemaRow(int index, string name, string type, bool nullable = true, bool key = false, string table = "tComputer")
        {
            var schema = new DataTable();
            foreach (var column in new[] { "ColumnName", "DataTypeName", "BaseSchemaName", "BaseTableName", "BaseColumnName" })
                schema.Columns.Add(column, typeof(string));
            foreach (var column in new[] { "AllowDBNull", "IsReadOnly", "IsKey", "IsHidden", "IsIdentity", "IsLong" })
                schema.Columns.Add(column, typeof(bool));
            foreach (var column in new[] { "ColumnSize", "NumericPrecision", "NumericScale" })
                schema.Columns.Add(column, typeof(int));
            var row = schema.Rows.Add(name, type, "dbo", table, name, nullable, false, key, false, key, false, type == "int" ? 4 : 50, type == "int" ? 10 : 255, 0);
            return new MimerexRsColumn(index, row, "ContosoAssets");
        }

        static MimerexRsColumn FromXml(string attributeType, out XmlElement row)
        {
            var doc = new XmlDocument();
            // Wraps the given AttributeType in the rowset namespaces and adds a z:row whose c0
            // value has whitespace between its hex digits; only the s prefix is registered in the
            // manager the column receives.
            doc.LoadXml("<xml xmlns:s='uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882' xmlns:dt='uuid:C2F41010-65B3-11d1-A29F-00AA00C14882' xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'>"
                + attributeType + "<z:row c0='0A\r\n\tFF' /></xml>");
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882");
            // LastChild is the z:row and FirstChild the AttributeType element.
            row = (XmlElement)doc.DocumentElement.LastChild;
            return new MimerexRsColumn((XmlElement)doc.DocumentElement.FirstChild, ns);
        }

        [Fact]
        public void SqlLiteralsAreFormattedByTypeAndForeignCharactersAreRefused()
        {
            var number = FromSchemaRow(0, "Count", "int");
            var text = FromSchemaRow(1, "Name", "nvarchar");
            var flag = FromSchemaRow(2, "Hidden", "bit");
            var id = FromSchemaRow(3, "Guid", "uniqueidentifier");

            // Numbers pass through as written, exponent included, while text that is not a number
            // throws instead of reaching SQL.
            number.Value = "-1.5e3";
            Assert.Equal("-1.5e3", number.SqlFormatedValue);
            number.Value = "1;drop table tComputer";
            Assert.ThrowsAny<Exception>(() => number.SqlFormatedValue);
            // Text becomes an N'' literal with each quote doubled, so O'Brien gives N'O''Brien'.
            text.Value = "O'Brien";
            Assert.Equal("N'O''Brien'", text.SqlFormatedValue);
            // Only the exact string True counts as 1; lowercase true gives 0.
            flag.Value = "True";
            Assert.Equal("1", flag.SqlFormatedValue);
            flag.Value = "true";
            Assert.Equal("0", flag.SqlFormatedValue);
            // A GUID is quoted as given, braces kept, and text that is not a GUID throws.
            id.Value = "{7d3c6a52-1f0e-4b8a-9c2d-5e4f3a2b1c0d}";
            Assert.Equal("'{7d3c6a52-1f0e-4b8a-9c2d-5e4f3a2b1c0d}'", id.SqlFormatedValue);
            id.Value = "x' or 1=1";
            Assert.ThrowsAny<Exception>(() => id.SqlFormatedValue);
            // A comma as decimal separator is refused for a number.
            number.Value = "1,5";
            Assert.ThrowsAny<Exception>(() => number.SqlFormatedValue);
            var ratio = FromSchemaRow(5, "Ratio", "float");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE, whose decimal separator is a comma, the double 1.5 must still format
            // with a point, so the literal does not depend on the thread culture; finally restores
            // the culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                ratio.Value = 1.5;
                Assert.Equal("1.5", ratio.SqlFormatedValue);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            // DBNull gives the bare word null, without quotes.
            text.Value = DBNull.Value;
            Assert.Equal("null", text.SqlFormatedValue);
            // Assert.Throws matches the exact type, so an unknown type name must throw the base
            // Exception itself.
            Assert.Throws<Exception>(() => FromSchemaRow(4, "Odd", "notatype"));
        }

        [Fact]
        public void InsertListsSkipUnsetColumnsAndKeepNamesBracketed()
        {
            var columns = new MimerexRsColumns();
            // Column 0 is left unset and so is missing from both insert lists; column 1's name
            // contains a closing bracket.
            columns.Add(FromSchemaRow(0, "id", "int", nullable: false, key: true));
            columns.Add(FromSchemaRow(1, "Odd]Name", "nvarchar"));
            columns.Add(FromSchemaRow(2, "Note", "nvarchar"));
            columns[1].Value = "x";
            columns[2].Value = DBNull.Value;

            // Names are bracketed with ] doubled, so Odd]Name becomes [Odd]]Name].
            Assert.Equal("([Odd]]Name],[Note])", columns.GetInsertColList());
            Assert.Equal("(N'x',null)", columns.GetInsertValueList());
            Assert.Same(columns[0], columns.KeyColumn);
            // GetByName matches the c-number name, which is c1 for index 1, the same name the
            // AttributeType XML uses.
            Assert.Same(columns[1], columns.GetByName("c1"));
            Assert.True(columns.ContainsDbName("Note"));
            // After ClearValues no column is set, so the value list shrinks to empty parentheses.
            columns.ClearValues();
            Assert.Equal("()", columns.GetInsertValueList());
        }

        [Fact]
        public void TheAttributeTypeElementDescribesTheColumn()
        {
            // For the key int column, rs:number is the index plus one and the identity flag the
            // helper sets shows as autoincrement. maybenull is false, the base catalog, table and
            // column are written, and int adds precision 10 and fixedlength.
            Assert.Equal("<s:AttributeType name='c0' rs:name='id' rs:number='1' rs:writeunknown='true' rs:basecatalog='ContosoAssets' rs:basetable='tComputer' rs:basecolumn='id' rs:keycolumn='true' rs:autoincrement='true'>"
                + "<s:datatype dt:type='int' dt:maxLength='4' rs:precision='10' rs:fixedlength='true' rs:maybenull='false'/></s:AttributeType>",
                FromSchemaRow(0, "id", "int", nullable: false, key: true).GetAttributeTypeXmlElement());
            // With an empty table name the base attributes are left out; nvarchar maps to dt:type
            // string with maxLength 50 and no precision, and the nullable column gets rs:nullable.
            Assert.Equal("<s:AttributeType name='c1' rs:name='Name' rs:number='2' rs:nullable='true' rs:writeunknown='true'><s:datatype dt:type='string' dt:maxLength='50'/></s:AttributeType>",
                FromSchemaRow(1, "Name", "nvarchar", table: "").GetAttributeTypeXmlElement());
        }

        [Fact]
        public void ASchemaReadFromRowsetXmlTakesItsAttributesAndDefaults()
        {
            var binary = FromXml("<s:AttributeType name='c0' rs:name='Picture' rs:number='3' rs:basetable='tComputer' rs:keycolumn='true'>"
                + "<s:datatype dt:type='bin.hex' dt:maxLength='100' rs:maybenull='false'/></s:AttributeType>", out var row);
            // Reads this column's c0 attribute from the row; the expected 0AFF shows the
            // whitespace between the digits being dropped.
            binary.ReadValueFromXmlElement(row);

            Assert.Equal("Picture", binary.DbName);
            Assert.Equal(3, binary.Index);
            // BaseSchema falls back to dbo because the XML names no schema.
            Assert.Equal("dbo", binary.BaseSchema);
            Assert.True(binary.IsKey);
            Assert.False(binary.IsNullable);
            // bin.hex maps to VarBinary, and its literal is the hex value prefixed with 0x.
            Assert.Equal(SqlDbType.VarBinary, binary.DataType);
            Assert.Equal(100, binary.ColumnSize);
            Assert.Equal("0AFF", binary.Value);
            Assert.Equal("0x0AFF", binary.SqlFormatedValue);

            // Without rs:name, DbName falls back to the name attribute c0; rs:dbtype str turns
            // dt:type string into VarChar, and without maybenull the column is nullable.
            var text = FromXml("<s:AttributeType name='c0'><s:datatype dt:type='string' rs:dbtype='str'/></s:AttributeType>", out row);
            Assert.Equal("c0", text.DbName);
            Assert.Equal(SqlDbType.VarChar, text.DataType);
            Assert.True(text.IsNullable);
            // An unknown dt:type throws the base Exception itself.
            Assert.Throws<Exception>(() => FromXml("<s:AttributeType name='c0'><s:datatype dt:type='blob'/></s:AttributeType>", out row));

            // Round trip: the XML a decimal column writes is read back as Decimal, and 12.50 keeps
            // its trailing zero in the literal.
            var price = FromXml(FromSchemaRow(0, "Price", "decimal").GetAttributeTypeXmlElement(), out row);
            Assert.Equal(SqlDbType.Decimal, price.DataType);
            price.Value = "12.50";
            Assert.Equal("12.50", price.SqlFormatedValue);
        }
    }
}
