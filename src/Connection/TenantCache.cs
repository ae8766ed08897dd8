/*
 * Caches the tenant list read from the tenant catalog database and reloads it when it is empty or
 * at least a minute old. Reads check the age twice, once outside and once inside a lock, so only
 * one thread reloads while others keep returning the current list.
 */
using System;
using System.Collections.Generic;

using Microsoft.Data.SqlClient;

namespace Mimerex.AssetWebService.Connection;

public class TenantCache
{
    public const string TenantConnectionStringName = "MimerexTenants";

    const int minutesToChache = 1;

    /// <summary>
    /// Static, so the lock is shared by every TenantCache instance.
    /// </summary>
    private static readonly object cacheLock = new();

    private readonly Func<string> tenantDbConnectionString;

    private DateTime lastCacheUpdate = DateTime.MinValue;

    IEnumerable<Tenant> tenants;

    public TenantCache() : this(Multitenant.GetMultitenantConnectionString) { }

    public TenantCache(Func<string> tenantDbConnectionString)
    {
        this.tenantDbConnectionString = tenantDbConnectionString;
    }


    public IEnumerable<Tenant> Tenants
    {
        get
        {
            if (NeedsRefresh())
            {
                lock (cacheLock)
                {
                    // Rechecked inside the lock so threads that waited do not query again after
                    // another thread refreshed.
                    if (NeedsRefresh())
                    {
                        tenants = getTenants();
                        lastCacheUpdate = DateTime.Now;
                    }
                }
            }
            return tenants;
        }
    }

    private bool NeedsRefresh() => tenants == null || (DateTime.Now - lastCacheUpdate).TotalMinutes >= minutesToChache;

    /// <summary>
    /// Clearing the list makes NeedsRefresh true on the next read regardless of age.
    /// </summary>
    public void Refresh()
    {
        lock (cacheLock)
        {
            tenants = null;
        }
    }

    private List<Tenant> getTenants()
    {
        var items = new List<Tenant>();

        using (var connection = new SqlConnection(tenantDbConnectionString()))
        {
            connection.Open();

            using (var command = new SqlCommand("select * from Tenant", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The id is parsed from text, so any column type whose text is an integer
                    // works; NULL text columns become empty strings, while a NULL IsProvider makes
                    // the cast throw.
                    int id = int.Parse(reader["id"].ToString());
                    string organization = reader["Organization"].ToString();
                    string domain = reader["Domain"].ToString();
                    string connectionString = reader["ConnectionString"].ToString();
                    bool isProvider = (bool)reader["IsProvider"];

                    var tenant = new Tenant(id, organization, domain, connectionString, isProvider);
                    items.Add(tenant);
                }
            }
        }

        return items;
    }
}
