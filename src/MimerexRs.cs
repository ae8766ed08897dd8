/*
 * Converts between SQL Server query results and an XML rowset format that uses the s, dt, rs and z
 * namespaces, exchanging text as Deflate-compressed UTF-8. GetData and GetDataAsync decompress a
 * query, run it, and write a root element, a schema built from the reader's schema table and one
 * z:row per record; they then compress the document. UpdateData takes such a document back: it
 * rebuilds column definitions from its schema, runs an INSERT for each rs:insert row and an UPDATE
 * for each rs:update block, and returns the document with those rows rewritten as plain z:row
 * elements. Columns is instance state filled while the schema is read or written, and nothing here
 * empties it.
 */
using Microsoft.Data.SqlClient;
using Mimerex.AssetWebService.Connection;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Mimerex.AssetWebService
{
    /// <summary>
    /// Class for transforming data between SQL DB and Rowset XML (from/to)
    /// </summary>
    internal class MimerexRs
    {
        /// <summary>
        /// Column definitions keyed by integer. The data writers iterate its keys as reader
        /// ordinals, and the SQL builders take BaseSchema and BaseTable from the entry with key 1.
        /// </summary>
        private readonly MimerexRsColumns Columns = new MimerexRsColumns();
        /// <summary>
        /// Prefix-to-URI map used both to declare namespaces on the output root and to resolve
        /// prefixes in XPath on incoming documents, so the written and parsed prefixes always
        /// agree.
        /// </summary>
        private readonly Dictionary<string, string> Namespaces = new Dictionary<string, string> {
			{ "s",  "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882"},
			{ "dt", "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882"},
			{ "rs", "urn:schemas-microsoft-com:rowset"},
			{"z", "#RowsetSchema"}
		};

        /// <summary>
        /// Runs on a connection the caller owns and opens. With includeKeyInfo, the reader uses
        /// CommandBehavior.KeyInfo, so the schema table also carries key and base-table details.
        /// </summary>
        public byte[] GetData(byte[] compressedQuery, SqlConnection con, bool includeKeyInfo)
        {
            String queryText = DecompressData(compressedQuery);
            using (SqlCommand cmd = new SqlCommand(queryText, con))
            {
                MemoryStream ms = new MemoryStream();
                using (StreamWriter sw = new StreamWriter(ms, new UTF8Encoding(false)))
                {
                    // The order is fixed: root, schema, rows, closing tag. The schema step fills
                    // Columns, which CreateDataElement then reads.
                    CreateRootElement(sw);
                    using (var dr = cmd.ExecuteReader(includeKeyInfo ? CommandBehavior.KeyInfo : CommandBehavior.Default))
                    {
                        CreateSchemaElement(sw, dr, cmd.Connection.Database);
                        CreateDataElement(sw, dr);
                    }
                    sw.Write("</xml>");
                    // Flushing before ToArray pushes buffered text into the MemoryStream; the
                    // writer is still open here, so ms can still be read.
                    sw.Flush();
                    return CompressData(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Unlike GetData, it opens its own connection from the host's connection string and allows
        /// commands up to 300 seconds; the token is checked after every stage.
        /// </summary>
        public async Task<byte[]> GetDataAsync(string host, byte[] compressedQuery, CancellationToken token)
        {
            string queryText;
            using (var decompressedTask = DecompressDataAsync(compressedQuery, token)) {
                decompressedTask.Wait(); //we can't use await because it's called under Reflection
                token.ThrowIfCancellationRequested();
                queryText = decompressedTask.Result;
            }
            using (var con = new SqlConnection(ConnectionStringHelper.GetConnectionString(host)))
            {
                await con.OpenAsync(token);
                token.ThrowIfCancellationRequested();
                using (SqlCommand cmd = new SqlCommand(queryText, con))
                {
                    cmd.CommandTimeout = 300;
                    MemoryStream ms = new MemoryStream();
                    using (StreamWriter sw = new StreamWriter(ms, new UTF8Encoding(false)))
                    {
                        CreateRootElement(sw);
                        using (var dataReaderTask = cmd.ExecuteReaderAsync(CommandBehavior.Default, token))
                        {
                            dataReaderTask.Wait(); //we can't use await because it's called under Reflection
                            token.ThrowIfCancellationRequested();
                            // Both steps use the same reader from the completed task; the schema
                            // step must run first because it fills Columns for the row writer.
                            await CreateSchemaElementAsync(sw, dataReaderTask.Result, cmd.Connection.Database, token);
                            token.ThrowIfCancellationRequested();
                            await CreateDataElementAsync(sw, dataReaderTask.Result, token);
                            token.ThrowIfCancellationRequested();
                        }
                        sw.Write("</xml>");
                        sw.Flush();
                        using (var compressionTask = CompressDataAsync(ms.ToArray(), token))
                        {
                            compressionTask.Wait(); //we can't use await because it's called under Reflection
                            token.ThrowIfCancellationRequested();
                            return compressionTask.Result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts are applied before updates, each as its own SQL statement on the given
        /// connection; the rewritten document is returned compressed.
        /// </summary>
        public byte[] UpdateData(byte[] compressedData, SqlConnection con)
        {
            string xml = DecompressData(compressedData);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException e)
            {
                // Only this specific HResult triggers one retry after invalid characters are
                // escaped; any other XmlException is rethrown, and a failure on the retry
                // propagates as is.
                if (e.HResult == -2146232000)
                {
                    xml = EncodeInvalidXmlChars(xml);
                    doc.LoadXml(xml);
                }
                else
                {
                    throw;
                }
            }
            
            // Registers the same prefixes the writer declares, so XPath such as
            // //rs:data/rs:update resolves.
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            foreach (string key in Namespaces.Keys)
                ns.AddNamespace(key, Namespaces[key]);

            // Columns must be filled before either processing step, because both look up columns
            // by name and build SQL from them.
            ReadColumnDefFromSchema(doc, ns);
            ProcessInsertedRows(doc, ns, con);
            ProcessUpdatedRows(doc, ns, con);

            // Compressed with the same 4-byte length prefix as GetData output.
            return CompressData(Encoding.UTF8.GetBytes(doc.InnerXml));
        }

        /// <summary>
        /// Each rs:update holds an rs:original/z:row with the old values and a z:row with the new
        /// ones. One UPDATE runs per block, and the block is then replaced by the original row
        /// carrying the new values.
        /// </summary>
        private void ProcessUpdatedRows(System.Xml.XmlDocument doc, System.Xml.XmlNamespaceManager ns, SqlConnection con)
        {
            var updateRows = doc.SelectNodes("//rs:data/rs:update", ns);
            foreach (XmlElement update in updateRows)
            {
                // If rs:original is absent, the null result is dereferenced and a
                // NullReferenceException is thrown before the z:row check below.
                var oldRow = (XmlElement)((XmlElement)update.SelectSingleNode("rs:original", ns)).SelectSingleNode("z:row", ns);
                List<string> where = new List<string>();
                var keyCol = Columns.KeyColumn;
                // When the key column is present in the original row, the WHERE clause has that
                // single condition; otherwise every column present in the original row is matched,
                // joined with and.
                if (keyCol != null && oldRow.HasAttribute(keyCol.Name))
                {
                    keyCol.Value = oldRow.GetAttribute(keyCol.Name);
                    where.Add($"[{keyCol.DbName}]={keyCol.SqlFormatedValue}");
                }
                else
                {
                    foreach (var col in Columns.Values)
                    {
                        if (oldRow.HasAttribute(col.Name))
                        {
                            col.Value = oldRow.GetAttribute(col.Name);
                            where.Add($"[{col.DbName}]={col.SqlFormatedValue}");
                        }
                    }
                }
                List<string> set = new List<string>();
                var newRow = (XmlElement)update.SelectSingleNode("z:row", ns);
                if (newRow == null)
                {
                    throw new Exception("Error in XML data - z:row not found.");
                }
                // Only columns present on the new row are set. Each new value is also copied onto
                // the original row, so the returned row shows the saved state.
                foreach (var col in Columns.Values)
                {
                    if (newRow.HasAttribute(col.Name))
                    {
                        col.ReadValueFromXmlElement(newRow);
                        set.Add($"[{col.DbName}]={col.SqlFormatedValue}");
                        oldRow.SetAttribute(col.Name, col.Value.ToString());
                    }
                }
                // rs:forcenull is a space-separated list of column names to set to NULL; an
                // unknown name throws before this block's UPDATE runs.
                if (newRow.HasAttribute("rs:forcenull"))
                {
                    foreach (string col in newRow.GetAttribute("rs:forcenull").Split(' '))
                    {
                        var c = Columns.GetByName(col);
                        if (c == null)
                            throw new Exception("Unknown 'forcenull' column '" + col + "'");
                        set.Add($"[{c.DbName}]=null");
                    }
                    newRow.RemoveAttribute("rs:forcenull");
                }
                // The target table is named by the BaseSchema and BaseTable of the column with key
                // 1.
                string qry = "update [" + Columns[1].BaseSchema + "].[" + Columns[1].BaseTable + "] set " + string.Join(",", set) + " where " + string.Join(" and ", where);
                using (SqlCommand cmdUpd = new SqlCommand(qry, con))
                {
                    cmdUpd.ExecuteNonQuery();
                }
                // Moving the original row under rs:data and removing the update block leaves no
                // pending change for this row in the returned document.
                var data = (XmlElement)doc.SelectSingleNode("//rs:data", ns);
                data.AppendChild(oldRow);
                data.RemoveChild(update);
            }
        }

        /// <summary>
        /// Each z:row under rs:insert becomes one INSERT. Columns the row leaves out are sorted
        /// into the identity column and the non-nullable columns whose stored values must be read
        /// back after the insert.
        /// </summary>
        private void ProcessInsertedRows(XmlDocument doc, XmlNamespaceManager ns, SqlConnection con)
        {
            if (doc.SelectSingleNode("//rs:data/rs:insert/z:row", ns) != null)
            {
                var data = (XmlElement)doc.SelectSingleNode("//rs:data", ns);
                var insertRows = doc.SelectNodes("//rs:data/rs:insert/z:row", ns);
                foreach (XmlElement row in insertRows)
                {
                    List<string> inscol = new List<string>();
                    List<String> atrcol = new List<string>();
                    var notNullColumns = new List<MimerexRsColumn>(); //list of columns that are not nullable and which values should be retrieved after inserting
                    MimerexRsColumn identity = null;
                    foreach (var col in Columns.Values)
                    {
                        if (row.HasAttribute(col.Name))
                        {
                            col.ReadValueFromXmlElement(row);
                            inscol.Add($"[{col.DbName}]");
                        }
                        else
                        {
                            // An identity column is recorded only when the row omits it; a row
                            // that supplies it takes the plain insert path.
                            if (col.IsIdentity)
                            {
                                identity = col;
                            }
                            if (!col.IsNullable)
                            {
                                atrcol.Add($"[{col.DbName}]");
                                notNullColumns.Add(col);
                            }
                        }
                    }
                    // Columns listed in rs:forcenull are added to the column list with DBNull as
                    // their value; an unknown name throws before this row is inserted.
                    if (row.HasAttribute("rs:forcenull"))
                    {
                        foreach (string col in row.GetAttribute("rs:forcenull").Split(' '))
                        {
                            var c = Columns.GetByName(col);
                            if (c == null)
                                throw new Exception("Unknown 'forcenull' column '" + col + "'");
                            inscol.Add($"[{c.DbName}]");
                            c.Value = DBNull.Value;
                        }
                        row.RemoveAttribute("rs:forcenull");
                    }

                    // Without an omitted identity column, the insert runs alone and no values are
                    // read back.
                    if (identity == null)
                    {
                        using (SqlCommand cmdIns = new SqlCommand("insert [" + Columns[1].BaseSchema + "].[" + Columns[1].BaseTable + "] " + Columns.GetInsertColList() + " values " + Columns.GetInsertValueList(), con))
                            cmdIns.ExecuteNonQuery();
                    }
                    else
                    {
                        // If the identity is the only omitted non-nullable column,
                        // scope_identity() alone suffices. Otherwise the new row is re-read by its
                        // identity to fetch every omitted non-nullable value, such as database
                        // defaults.
                        if (notNullColumns.Count == 1 && notNullColumns[0].IsIdentity)  //in case we have an Identity column, only retrieve the new value
                        {
                            // insert the row
                            var newId = 0;
                            // Convert.ToInt32 limits the returned identity to the Int32 range.
                            using (SqlCommand cmdIns = new SqlCommand("insert [" + Columns[1].BaseSchema + "].[" + Columns[1].BaseTable + "] " + Columns.GetInsertColList() + " values " + Columns.GetInsertValueList() + " select scope_identity()", con))
                                newId = Convert.ToInt32(cmdIns.ExecuteScalar());

                            // add Identity value to the attributes
                            row.SetAttribute(identity.DbName, newId.ToString());
                        }
                        else             //return all non-nullable values
                        {
                            // The select follows the insert in the same batch, so scope_identity()
                            // refers to the row just inserted.
                            string qry = "insert [" + Columns[1].BaseSchema + "].[" + Columns[1].BaseTable + "] " + Columns.GetInsertColList() + " values " +
                                    Columns.GetInsertValueList() + " \r\nselect " + string.Join(",", atrcol) + " from [" + Columns[1].BaseSchema + "].[" + Columns[1].BaseTable + "] where [" + identity.DbName + "]=scope_identity()";
                            using (SqlCommand cmdIns = new SqlCommand(qry, con))
                            using (var dr = cmdIns.ExecuteReader())
                            {
                                if (!dr.Read())
                                    throw new Exception("Error reading newly inserted row!");
                                foreach (var col in notNullColumns)
                                {
                                    // Values are formatted by their column as XML attribute text,
                                    // matching how the data writer emits them.
                                    row.SetAttribute(col.DbName, col.FormatValueAsXmlAttribute(dr[col.DbName], true));
                                }
                            }
                        }
                    }
                    // Appending an existing node moves it, so the row leaves rs:insert and joins
                    // rs:data.
                    data.AppendChild(row);
                    Columns.ClearValues();
                }
                // Only the first rs:insert element is removed, after its rows have been moved out.
                var insert = (XmlElement)doc.SelectSingleNode("//rs:data/rs:insert", ns);
                data.RemoveChild(insert);
            }
        }

        /// <summary>
        /// The // step also picks up AttributeType elements nested below the row ElementType; each
        /// becomes a column added to Columns.
        /// </summary>
        private void ReadColumnDefFromSchema(XmlDocument doc, XmlNamespaceManager ns)
        {
            // read schema and inicialize columns
            foreach (XmlElement attrDef in doc.SelectNodes("//s:Schema/s:ElementType[@name='row']//s:AttributeType", ns))
            {
                MimerexRsColumn col = new MimerexRsColumn(attrDef, ns);
                Columns.Add(col);
            }
        }

        /// <summary>
        /// Writes each record as one z:row whose attributes the column formatter produces, reading
        /// fields by the integer keys of Columns.
        /// </summary>
        private void CreateDataElement(StreamWriter sw, SqlDataReader dr)
        {
            sw.Write("<rs:data>");
            while (dr.Read())
            {
                sw.Write("<z:row ");
                foreach (int key in Columns.Keys)
                {
                    var col = Columns[key];
                    // dr[key] uses the key as an ordinal, which matches because
                    // CreateSchemaElement numbers columns from 0 in schema-table order.
                    sw.Write(col.FormatValueAsXmlAttribute(dr[key], false));
                }
                sw.Write("/>\r\n");
            }
            sw.Write("</rs:data>");
        }

        /// <summary>
        /// Same output as CreateDataElement, but each row and field is read asynchronously with
        /// cancellation.
        /// </summary>
        private async Task CreateDataElementAsync(StreamWriter sw, SqlDataReader dr, CancellationToken token)
        {
            sw.Write("<rs:data>");
            while (await dr.ReadAsync(token))
            {
                token.ThrowIfCancellationRequested();
                sw.Write("<z:row ");
                foreach (int key in Columns.Keys)
                {
                    var col = Columns[key];
                    sw.Write(col.FormatValueAsXmlAttribute(await dr.GetFieldValueAsync<object>(key, token), false));
                }
                sw.Write("/>\r\n");
            }
            sw.Write("</rs:data>");
        }
        
        /// <summary>
        /// Emits one AttributeType per schema-table row and registers a column for each, numbering
        /// from 0 so the keys equal reader ordinals.
        /// </summary>
        private void CreateSchemaElement(StreamWriter sw, SqlDataReader dr, string dbName)
        {
            using (DataTable sch = dr.GetSchemaTable())
            {
                // Marks the rowset as updatable, so the same document can later come back to
                // UpdateData.
                sw.Write("<s:Schema id='RowsetSchema'><s:ElementType name='row' content='eltOnly' rs:updatable='true'>");

                int colIdx = 0;
                foreach (DataRow row in sch.Rows)
                {
                    MimerexRsColumn col = new MimerexRsColumn(colIdx++, row, dbName);
                    Columns.Add(col);
                    sw.Write(col.GetAttributeTypeXmlElement());
                }
                sw.Write("<s:extends type='rs:rowbase'/>");
                sw.Write("</s:ElementType></s:Schema>");
            }
        }
        
        /// <summary>
        /// Returns without writing when already cancelled; the caller's next token check then
        /// throws. The synchronous GetSchemaTable call runs on a worker thread through Task.Run.
        /// </summary>
        private async Task CreateSchemaElementAsync(StreamWriter sw, SqlDataReader dr, string dbName, CancellationToken token)
        {
            if (token.IsCancellationRequested){
                return;
            }

            await Task.Run(() =>
            {
                using (DataTable sch = dr.GetSchemaTable())
                {
                    sw.Write("<s:Schema id='RowsetSchema'><s:ElementType name='row' content='eltOnly' rs:updatable='true'>");
                    int colIdx = 0;
                    foreach (DataRow row in sch.Rows)
                    {
                        MimerexRsColumn col = new MimerexRsColumn(colIdx++, row, dbName);
                        Columns.Add(col);
                        sw.Write(col.GetAttributeTypeXmlElement());
                    }

                    sw.Write("<s:extends type='rs:rowbase'/>");
                    sw.Write("</s:ElementType></s:Schema>");
                }
            });
        }
        /// <summary>
        /// Writes the opening xml tag with each namespace declared; callers write the matching
        /// closing tag.
        /// </summary>
        private void CreateRootElement(StreamWriter sw)
        {
            var namespaceDeclarations = new List<string>();
            foreach (string key in Namespaces.Keys)
                namespaceDeclarations.Add("xmlns:" + key + "='" + Namespaces[key] + "'");
            sw.Write("<xml " + string.Join(" ", namespaceDeclarations) + ">");
        }

        /// <summary>
        /// Runs a decompressed non-query statement on the caller's connection and returns the
        /// affected-row count that ExecuteNonQuery reports.
        /// </summary>
        public static int ExecuteQuery(byte[] compressedQueryText, SqlConnection con, int commandTimeout)
        {
            String queryText = DecompressData(compressedQueryText);
            using (SqlCommand cmd = new SqlCommand(queryText, con))
            {
                cmd.CommandTimeout = commandTimeout;
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces characters that XML forbids with numeric character references and keeps valid
        /// surrogate pairs intact; for example, U+0001 becomes &amp;#1;.
        /// </summary>
        public static string EncodeInvalidXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            int length = text.Length;
            StringBuilder sb = new StringBuilder(length);
            for (int i = 0; i < length; ++i)
            {
                if (XmlConvert.IsXmlChar(text[i]))
                {
                    sb.Append(text[i]);
                }
                else if (i + 1 < length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                {
                    sb.Append(text[i]);
                    sb.Append(text[i + 1]);
                    ++i;
                }
                else
                {
                    // The number is the UTF-16 code unit, so an unpaired surrogate such as 0xD800
                    // becomes &#55296;.
                    string str = string.Format("&#{0};", (int)text[i]);
                    sb.Append(str);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Output layout: a 4-byte Int32 of the uncompressed length in machine byte order, then the
        /// raw Deflate stream; on little-endian hardware, 1000 bytes give E8 03 00 00 before the
        /// compressed data.
        /// </summary>
        private static byte[] CompressData(byte[] data)
        {
            MemoryStream cs = new MemoryStream();
            byte[] lenBytes = BitConverter.GetBytes(data.Length);
            cs.Write(lenBytes, 0, lenBytes.Length);
            // Disposing the DeflateStream writes its final block and closes cs;
            // MemoryStream.ToArray still works on a closed stream.
            using (DeflateStream ds = new DeflateStream(cs, CompressionLevel.Fastest))
            {
                ds.Write(data, 0, data.Length);
            }

            return cs.ToArray();
        }
        
        private static async Task<byte[]> CompressDataAsync(byte[] data, CancellationToken token)
        {
            MemoryStream cs = new MemoryStream();
            byte[] lenBytes = BitConverter.GetBytes(data.Length);
            cs.Write(lenBytes, 0, lenBytes.Length);
            using (DeflateStream ds = new DeflateStream(cs, CompressionLevel.Fastest))
            {
                await ds.WriteAsync(data, 0, data.Length, token);
            }

            return cs.ToArray();
        }

        
        /// <summary>
        /// Reads raw Deflate data with no leading length field and decodes the result as UTF-8.
        /// </summary>
        private static string DecompressData(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            MemoryStream os = new MemoryStream();
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                ds.CopyTo(os);
            }

            return Encoding.UTF8.GetString(os.ToArray());
        }
        
        private static async Task<string> DecompressDataAsync(byte[] data, CancellationToken token)
        {
            MemoryStream ms = new MemoryStream(data);
            MemoryStream os = new MemoryStream();
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                // 81920 is the buffer size that CopyTo uses by default; the token can cancel the
                // copy.
                await ds.CopyToAsync(os, 81920, token);
            }

            return Encoding.UTF8.GetString(os.ToArray());
        }
    }
}
