/*
 * Immutable record of one tenant row, plus a method that reads the Azure AD tenant entries stored
 * in that tenant's own database.
 */
using System.Collections.Generic;

using Microsoft.Data.SqlClient;

namespace Mimerex.AssetWebService.Connection
{
    public class Tenant
    {
        public Tenant(int id, string organization, string domain, string conString, bool isProvider)
        {
            Id = id;
            Organization = organization;
            Domain = domain;
            ConnectionString = conString;
            IsProvider = isProvider;
        }

        public int Id { get; }

        public string Organization { get; }

        public string Domain { get; }

        public string ConnectionString { get; }

        public bool IsProvider { get; }

        /// <summary>
        /// Opens a fresh connection on this tenant's connection string per call and returns every
        /// AzureAdTenant row; a NULL AzureTenantId makes the string cast throw
        /// InvalidCastException.
        /// </summary>
        public IEnumerable<AzureAdTenant> GetAzureTenants()
        {
            var items = new List<AzureAdTenant>();

            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new SqlCommand("SELECT * FROM AzureAdTenant", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new AzureAdTenant()
                        {
                            id = (int)reader["id"],
                            AzureTenantId = (string)reader["AzureTenantId"]
                        });
                    }
                }
            }

            return items;
        }

    }

    /// <summary>
    /// Plain holder for one AzureAdTenant row, filled by GetAzureTenants.
    /// </summary>
    public class AzureAdTenant
    {
        public int id { get; set; }

        public string AzureTenantId { get; set; }
    }
}
