/*
 * Resolves a computer name to its node id and creates the node when none matches. Lookups open
 * their own connection for the current request's host and report failures as AmWsException kinds.
 * Creation runs in one transaction that finds or makes the folder for new computers, an optional
 * computer set and the computer node. It then commits, and only afterwards raises a webhook for
 * each object it created.
 */
using Mimerex.API.Common;
using Mimerex.Global;
using Mimerex.Global.Connection;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.AssetWebService
{
    public class Computer
    {
        public int NodeId { get; set; }

        public bool Hidden { get; set; }

        public bool Discarded { get; set; }

        /// <summary>
        /// Only ComputerNotFound leads to creation. Another AmWsException, e.g. ComputerHidden, is
        /// caught and leaves 0 as the result, while other exceptions propagate.
        /// </summary>
        public static int FindOrCreateByName(string computerName)
        {
            int computerId = 0;

            try
            {
                computerId = FindByName(computerName);
            }
            catch (AmWsException ex)
            {
                if (ex.ExceptionType == AmWsException.Type.ComputerNotFound)
                {
                    computerId = Create(computerName);
                }
            }
            return computerId;
        }

        public static int FindByName(string computerName)
        {
            string computerWithoutDomain = GetNameWithoutDomain(computerName);

            using (SqlConnection conn = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                conn.Open();
                // Both the full name and its domainless form are passed, e.g. pc01.corp.local and
                // pc01.
                Computer computer = NodeRepository.GetComputerByName(conn, computerName, computerWithoutDomain);

                if (computer == null)
                {
                    throw new AmWsException(AmWsException.Type.ComputerNotFound, computerName);
                }
                if (computer.Hidden)
                {
                    throw new AmWsException(AmWsException.Type.ComputerHidden, computerName);
                }
                if (computer.Discarded)
                {
                    throw new AmWsException(AmWsException.Type.ComputerDiscarded, computerName);
                }

                return computer.NodeId;
            }
        }

        public static int Create(string computerName)
        {
            int computerId = 0; // success value must be 1 at least

            using (SqlConnection conn = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                conn.Open();
                using (SqlTransaction trans = conn.BeginTransaction())
                {
                    try
                    {
                        List<int> newObjectsForWebhook = new List<int>();
                        string nameToSet = computerName;
                        // Only an explicit false strips the domain. An unset property keeps the
                        // full name, so pc01.corp.local stays whole unless the property is false,
                        // in which case it becomes pc01.
                        bool? siteNameWithDomain = Db.GetBoolPropertyValue("AssetManagement.NewComputer.SiteNameWithDomain", conn, trans);
                        if (siteNameWithDomain != null && siteNameWithDomain == false)
                        {
                            nameToSet = GetNameWithoutDomain(computerName);
                        }

                        var (createResult, isNewObject) = NodeRepository.FindOrCreateFolderForNewComputers(conn, trans);
                        int parentId = createResult;
                        if (isNewObject) newObjectsForWebhook.Add(createResult);

                        // A folder id of 0 or less skips all creation; the commit still runs, and
                        // the check after the using block throws ComputerNotCreated.
                        if (parentId > 0)
                        {
                            // The API call context carries this connection and transaction only
                            // for the DbProperty read and is cleared right after, leaving any
                            // queued after-commit action in place.
                            ApiUtils.SetApiContext(conn, trans, null);
                            int computerClassId = DbProperty.AMDefaultComputerClass;
                            ApiUtils.SetApiContext(null, null, null);
                            int computerSetTemplateId = NodeRepository.GetComputerSetTemplateId(conn, trans, computerClassId);

                            // With a set template, the computer set is created first and becomes
                            // the parent of the computer node.
                            if (computerSetTemplateId > 0)
                            {
                                parentId = NodeRepository.CreateComputerSet(conn, trans, parentId, nameToSet, computerSetTemplateId);
                                newObjectsForWebhook.Add(parentId);
                            }
                            computerId = NodeRepository.CreateNodeByTemplate(conn, trans, parentId, nameToSet, computerClassId);
                            int propertyId = NodeRepository.GetPropId(conn, trans, computerId, (int)DbProperty.System.NAME);
                            NodeRepository.UpdatePropValue(conn, trans, propertyId, nameToSet);

                            if (computerId >= 1)
                            {
                                NodeRepository.CalculateRequiredPropertyAlert(conn, trans, computerId.ToString(), false);
                                newObjectsForWebhook.Add(computerId);
                            }
                        }

                        // Webhooks fire only after Commit, in creation order: folder, set,
                        // computer. An exception before Commit rolls back and rethrows, so none of
                        // them fire.
                        trans.Commit();
                        foreach (var id in newObjectsForWebhook)
                        {
                            Webhook.WhenObjectCreated(id);
                        }
                    }
                    catch (Exception)
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }

            // This point is reached after a committed transaction, so a folder or set made before
            // the computer failed stays in the database.
            if (computerId < 1)
            {
                throw new AmWsException(AmWsException.Type.ComputerNotCreated, computerName);
            }

            return computerId;
        }

        private static string GetNameWithoutDomain(string computerName)
        {
            // Cuts at the first dot: pc01.corp.local gives pc01, a name without a dot comes back
            // whole, and .local gives an empty string.
            int indexOfDomainSeparator = computerName.IndexOf('.');
            if (indexOfDomainSeparator < 0) indexOfDomainSeparator = computerName.Length;
            return computerName.Substring(0, indexOfDomainSeparator);
        }
    }
}
