/*
 * Queries and changes the asset node tree in SQL Server over a connection the caller has already
 * opened. It finds a computer node by its name property, locates or creates the folder that
 * receives new computers, creates nodes from templates, and reads or updates single property
 * values. Methods that take a SqlTransaction run every command inside it, so the caller commits or
 * rolls back the whole sequence. Lookups return 0 instead of throwing when nothing matches, and
 * UpdatePropValue ignores ids below 1, so passing a 0 from GetPropId straight to it does nothing.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using Mimerex.AssetWebService.Helpers;

namespace Mimerex.AssetWebService
{
    public class NodeRepository
    {
        /// <summary>
        /// These values are class ids stored in the database, and they are spliced into SQL text as
        /// integers.
        /// </summary>
        public enum NodeClass
        {
            Templates = 3,
            ComputerSet = 6
        }
        public enum PropertyKindCode
        {
            ComputerName = 3
        }

        public static Computer GetComputerByName(SqlConnection con, string computerName, string computerNameWithoutDomain = null)
        {
            Computer result = null;
            // Both names are compared in lower case. The datalength test demands equal byte length
            // because SQL Server equality ignores trailing spaces, so without it "pc1 " would
            // match "pc1". Active nodes sort first, so when both an active and an inactive node
            // carry the name, the active one is returned.
            using (SqlCommand cmd = new Microsoft.Data.SqlClient.SqlCommand($@"
                select 
                    n.intNodeId, 
                    n.IsHidden,
                    n.IsDiscarded
                from tblNode n
                    join tblClass c on c.intClassId=n.lintClassId and c.bComputer=1
                    join tblProperty p on p.lintNodeId=n.intNodeId and p.ParentNodeId is null
                    join tblKind k on k.intKindId=p.lintKindId and k.intKindCode={(int)PropertyKindCode.ComputerName}
                where (lower(p.txtValue)=@name and datalength(@name)=datalength(p.txtValue))
                    or (lower(p.txtValue)=@shortname and datalength(@shortname)=datalength(p.txtValue))
                order by n.IsActive desc, p.txtValue desc", con))
            {
                cmd.Parameters.Add("@name", SqlDbType.NVarChar, 255).Value = computerName.ToLower();
                // A null short name is sent as SQL NULL, so that branch of the where clause never
                // matches and only the full name is searched.
                cmd.Parameters.Add("@shortname", SqlDbType.NVarChar, 255).Value = (object)computerNameWithoutDomain?.ToLower() ?? DBNull.Value;

                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        // Only the first row becomes the result, and later rows are used only for
                        // the duplicate check below.
                        result = new Computer
                        {
                            NodeId = (int)rdr["intNodeId"],
                            Hidden = (bool)rdr["IsHidden"],
                            Discarded = (bool)rdr["IsDiscarded"]
                        };
                    }

                    // Only the second row is checked. For example, rows (active A, visible and not
                    // discarded B) throw MoreComputersFound, while rows (active A, hidden B)
                    // return A.
                    if (rdr.Read() && !((bool)rdr["IsHidden"]) && !((bool)rdr["IsDiscarded"]))
                    {
                        throw new AmWsException(AmWsException.Type.MoreComputersFound, computerName);
                    }
                }
            }

            return result;
        }

        public static (int folderId, bool newlyCreated) FindOrCreateFolderForNewComputers(SqlConnection con, SqlTransaction trans)
        {
            // Looks for an active node of class 29. When none exists, it creates one named from
            // that class's dictionary entry and using the icon of kind code 60, links it to itself
            // in tblNodeParent, and reports it as newly created. Because this runs under the
            // caller's transaction, a rollback also removes the new folder.
            using (SqlCommand cmd = new SqlCommand(@"declare @folderId int, @newlyCreated bit = 0
select @folderId = intNodeId from tblNode where lintClassId = 29 and IsActive = 1

if (@folderId is null)
begin
    declare @name nvarchar(255)
    select @name = txtText from tblDict where lintClassId = 29
    declare @nIconId int
    select @nIconId = lintIconId from tblKind where intKindCode=60
    
    insert into tblNode (lintIconId, intState, txtName, lintClassId, bolAutoUpdate, bolIgnoreDifferences, txtPath)
        values (@nIconId, 128, @name, 29, 0, 0, '')

    select @folderId = SCOPE_IDENTITY(), @newlyCreated = 1

    insert into tblNodeParent (lintNodeId,lintParentNodeId) VALUES (@folderId, @folderId)
end
select @folderId as FolderId, @newlyCreated as NewlyCreated", con, trans))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        return ((int?)rdr["FolderId"] ?? 0, (bool?)rdr["NewlyCreated"] ?? false);
                    }
                    else
                    {
                        return (0, false);
                    }
                }
            }
        }

        public static int CreateComputerSet(SqlConnection con, SqlTransaction trans, int createParentNodeId, string name, int computerSetId)
        {
            // Behaves like CreateNodeByTemplate with class 6, passing the given computer set id on
            // to spCreateNodeFromTemplate.
            return CreateNodeByTemplate(con, trans, createParentNodeId, name, (int)NodeClass.ComputerSet, computerSetId);
        }

        public static int CreateNodeByTemplate(SqlConnection con, SqlTransaction trans, int createParentNodeId, string name, int classId, int? computerSetId = null)
        {
            // The stored procedure's return value is taken as the new node id and selected back as
            // a scalar. Its fourth and fifth arguments are fixed at NULL and 0.
            using (SqlCommand cmd = new SqlCommand(@"
declare @nodeId int
exec @nodeId = spCreateNodeFromTemplate @classId, @name, @parentId, NULL, 0, @computerSetId

select @nodeId", con, trans))
            {
                cmd.Parameters.Add("name", SqlDbType.NVarChar, 255).Value = name;
                cmd.Parameters.Add("parentId", SqlDbType.Int).Value = createParentNodeId;
                cmd.Parameters.Add("classId", SqlDbType.Int).Value = classId;
                cmd.Parameters.Add("computerSetId", SqlDbType.Int).Value = (object)computerSetId ?? DBNull.Value;

                // A null or non-integer result becomes 0, so callers treat 0 as meaning no node
                // was created.
                return (cmd.ExecuteScalar() as int?) ?? 0;
            }
        }

        public static int GetPropId(SqlConnection con, SqlTransaction trans, int nodeId, int intKindCode)
        {
            // If the node has several properties of this kind, ExecuteScalar returns the id from
            // the first row, and if it has none the result is 0.
            using (SqlCommand cmd = new SqlCommand(@"select intPropertyId from tblProperty P
join tblKind K on K.intKindId = P.lintKindId and intKindCode = @intKindCode
where P.lintNodeId = @nodeId", con, trans))
            {
                cmd.Parameters.Add("intKindCode", SqlDbType.Int).Value = intKindCode;
                cmd.Parameters.Add("nodeId", SqlDbType.Int).Value = nodeId;

                return (cmd.ExecuteScalar() as int?) ?? 0;
            }
        }

        public static void UpdatePropValue(SqlConnection con, SqlTransaction trans, int propId, string value)
        {
            if (propId < 1)
            {
                return;
            }

            using (SqlCommand cmd = new SqlCommand(@"exec spUpdatePropertyValue @propId, @value", con, trans))
            {
                cmd.Parameters.Add("propId", SqlDbType.Int).Value = propId;
                // Null and empty strings are both stored as SQL NULL, so this method cannot set a
                // property to an empty string.
                cmd.Parameters.Add("value", SqlDbType.NVarChar, 255).Value = string.IsNullOrEmpty(value) ? (object)DBNull.Value : value;

                cmd.ExecuteNonQuery();
            }
        }

        public static int GetComputerSetTemplateId(SqlConnection con, SqlTransaction trans, int computerClassId)
        {
            // Finds nodes of the given class that are linked in tblNodeParent to a Templates-class
            // node. For each, it returns the node named by lintParentId when that node is a
            // computer set. The left join keeps rows without such a parent, so the first row may
            // hold NULL, and the method then returns 0 even if a later row has an id.
            using (SqlCommand cmd = new SqlCommand($@"select
s.intNodeId
from tblNode n
join tblNodeParent np on np.lintNodeId=n.intNodeId
join tblNode t on t.intNodeId=np.lintParentNodeId and t.lintClassId={(int)NodeClass.Templates}
left join tblNode s on s.intNodeId=n.lintParentId and s.lintClassId={(int)NodeClass.ComputerSet}
where n.lintClassId=@classId", con, trans))
            {
                cmd.Parameters.Add("classId", SqlDbType.Int).Value = computerClassId;
                return (cmd.ExecuteScalar() as int?) ?? 0;
            }
        }

        public static void CalculateRequiredPropertyAlert(SqlConnection con, SqlTransaction trans, string nodeIds, bool recalculateAll = false)
        {
            // The id list string and the recalculateAll flag are both passed unchanged to
            // spRequiredPropertyValuesCheck.
            using (SqlCommand cmd = new SqlCommand(@"exec spRequiredPropertyValuesCheck @nodeIds, @recalculateAll", con, trans))
            {
                cmd.Parameters.Add("nodeIds", SqlDbType.VarChar).Value = nodeIds;
                cmd.Parameters.Add("recalculateAll", SqlDbType.Bit).Value = recalculateAll;

                cmd.ExecuteNonQuery();
            }
        }
    }
}
