/*
 * Keeps the state of one asset detection upload in a row of AssetDetectionUpload: a Guid id, the
 * computer node, a detection kind and the path of a temporary file on the server. A new session
 * starts with the (nodeId, detectionKind) constructor followed by Create, which first removes any
 * earlier sessions and temp files for the same computer. Later requests rebuild the session from
 * its id using the Guid constructor and then Load. CreateNewTempFile changes FileName only in
 * memory, so Update must follow for the path to be stored, and Destroy removes both the row and
 * the file. Every method opens its own connection for the host of the current HTTP request, so
 * each must run inside a request.
 */
using System;
using Microsoft.Data.SqlClient;
using NLog;
using System.Data;
using Mimerex.Global.Connection;
using Mimerex.Global;
using System.Web;

namespace Mimerex.AssetWebService
{
    class SessionInfo
    {
        public Guid Id { get; private set; }
        public int NodeId { get; private set; }
        public string FileName { get; private set; }
        public int DetectionKind { get; set; }

        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Id stays Guid.Empty until Create succeeds.
        /// </summary>
        public SessionInfo(int nodeId, int detectionKind)
        {
            this.NodeId = nodeId;
            this.DetectionKind = detectionKind;
        }

        /// <summary>
        /// Only Id is set here, so Load must be called to fill the other properties.
        /// </summary>
        public SessionInfo(Guid id)
        {
            Id = id;
        }

        public void Create()
        {
            // NodeId 0 means no computer is set. Refusing it here also stops CheckAndDestroy from
            // silently skipping its cleanup.
            if (NodeId == 0)
            {
                throw new ArgumentException("NodeId");
            }

            // Clearing first means a computer that restarts an upload leaves behind neither its
            // earlier rows nor their temp files.
            CheckAndDestroy();

            using (SqlConnection con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                con.Open();
                var id = Guid.NewGuid();
                using (SqlCommand cmd = new SqlCommand(@"insert into AssetDetectionUpload(Id, ComputerNodeId, DetectionKind) values (@id, @node, @kind)", con))
                {
                    cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = id;
                    cmd.Parameters.Add("@node", SqlDbType.Int).Value = NodeId;
                    cmd.Parameters.Add("@kind", SqlDbType.Int).Value = DetectionKind;

                    cmd.ExecuteNonQuery();
                    // Id is assigned only after the insert runs, so if the insert throws, the
                    // object keeps its previous Id.
                    Id = id;
                }
            }
        }

        private void CheckAndDestroy()
        {
            if (NodeId == 0)
            {
                return;
            }
            using (SqlConnection con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                con.Open();

                using (SqlCommand cmd = new SqlCommand(@"select TempFileName from AssetDetectionUpload where ComputerNodeId=@node", con))
                {
                    cmd.Parameters.Add("@node", SqlDbType.Int).Value = NodeId;

                    // Each earlier session's temp file is deleted before the rows are removed. If
                    // one delete throws, the method stops and the rows stay in place.
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        string fName = (string)Db.DBNullToNull(rdr["TempFileName"]);

                        if (!string.IsNullOrEmpty(fName))
                        {
                            System.IO.File.Delete(fName);
                        }
                    }
                    rdr.Close();
                }

                using (SqlCommand cmd = new SqlCommand(@"delete from AssetDetectionUpload where ComputerNodeId=@node", con))
                {
                    cmd.Parameters.Add("@node", SqlDbType.Int).Value = NodeId;
                    cmd.ExecuteNonQuery();
                }

            }
        }

        //smazani session z db
        static public void PurgeOldSessions()
        {
            log.Trace("entered");
            using (SqlConnection con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                con.Open();
                // DATEDIFF with N counts minutes. Sessions are removed for active computers whose
                // last agent contact is more than the timeout old, while computers with no
                // recorded contact keep theirs.
                string query = @"
                    delete from AssetDetectionUpload where
                    ComputerNodeId in 
                    (
	                    select 
		                    C.intNodeId 
	                    from vNodeClass AS C 
	                    WHERE 
		                    C.bComputer=1 AND 
		                    C.IsActive = 1 AND
		                    NOT LastAgentWSContact IS NULL AND
		                    DATEDIFF(N, LastAgentWSContact, GETUTCDATE()) > @timeout
                    )";
                using (SqlCommand cmd = new SqlCommand(query, con))
                {
                    cmd.Parameters.Add("@timeout", SqlDbType.Int).Value = 10; //v minutach
                    cmd.ExecuteNonQuery();
                    log.Trace("Query executed");
                }
            }
            log.Trace("exiting");
        }

        public void Load()
        {
            log.Trace("entered");
            // The reset lets a caller detect a missing row by finding NodeId at 0 afterwards. In
            // that case FileName and DetectionKind keep their old values.
            NodeId = 0;
            using (SqlConnection con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                con.Open();
                using (SqlCommand cmd = new SqlCommand(@"select * from AssetDetectionUpload where Id=@id", con))
                {
                    cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = Id;

                    SqlDataReader rdr = cmd.ExecuteReader();
                    if (rdr.Read())
                    {
                        FileName = (string)Db.DBNullToNull(rdr["TempFileName"]);
                        NodeId = (int)rdr["ComputerNodeId"];
                        DetectionKind = (int)rdr["DetectionKind"];
                        log.Trace("Loaded values: FileName: {0}, NodeId: {1}, DetectionKind: {2}", FileName, NodeId, DetectionKind);
                    }
                    rdr.Close();
                }
            }
            log.Trace("exiting");
        }

        public void CreateNewTempFile()
        {
            log.Trace("entered");

            try
            {
                // The old file is deleted before a new name is taken, so a session never holds two
                // temp files. Path.GetTempFileName also creates the empty file on disk.
                if (!string.IsNullOrEmpty(FileName))
                {
                    log.Trace("Deleting file: {0}", FileName);
                    System.IO.File.Delete(FileName);
                }

                FileName = System.IO.Path.GetTempFileName();
            }
            catch (System.Exception ex)
            {
                log.Error(ex);
                throw;
            }

            log.Trace("New Filename {0}", FileName);

            log.Trace("exiting");
        }

        public void Update()
        {
            log.Trace("entered");
            using (SqlConnection con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                con.Open();

                log.Trace("Con opened");
                using (SqlCommand cmd = new SqlCommand(@"update AssetDetectionUpload set TempFileName=@fname, ComputerNodeId=@node,DetectionKind=@kind  where Id=@id", con))
                {
                    // All four columns are overwritten from the in-memory values, so Load or
                    // Create must have filled them first, or the row is reset.
                    cmd.Parameters.Add("@fname", SqlDbType.NVarChar, 100).Value = FileName;
                    cmd.Parameters.Add("@node", SqlDbType.Int).Value = NodeId;
                    cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = Id;
                    cmd.Parameters.Add("@kind", SqlDbType.Int).Value = DetectionKind;

                    cmd.ExecuteNonQuery();
                    log.Trace("CMD executed");
                }

            }
            log.Trace("exiting");
        }

        public void Destroy()
        {
            log.Trace("enteres");
            using (SqlConnection con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                con.Open();
                using (SqlCommand cmd = new SqlCommand(@"delete from AssetDetectionUpload where Id=@id", con))
                {
                    cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = Id;
                    cmd.ExecuteNonQuery();
                }

            }

            // File.Exists returns false for a null or empty path, so a session without a temp file
            // skips the delete. The row is already gone by this point, so a failing delete leaves
            // only the file behind.
            if (System.IO.File.Exists(FileName))
            {
                log.Trace("Deleting file: {0}", FileName);
                try
                {
                    System.IO.File.Delete(FileName);
                }
                catch (System.Exception ex)
                {
                    log.Error(ex);
                    throw;
                }
            }
            log.Trace("exiting");
        }
    }
}
