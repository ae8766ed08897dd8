/*
 * Decides which tenant, and so which database connection string, serves a request host.
 * Multitenancy is switched on by the presence of a tenant-catalog connection string in
 * configuration. When it is on, hosts are matched against the cached tenant list, and a miss
 * forces one cache rebuild and retry before UnknownTenantException is thrown. A connection string
 * set through CurrentConnectionString overrides the host lookup for every caller until cleared.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Mimerex.AssetWebService.Connection
{
    public static class Multitenant
    {
        /// <summary>
        /// Multitenancy is on whenever the "MimerexTenants" connection string exists, even if it
        /// is empty.
        /// </summary>
        public static bool IsEnabled => GetMultitenantConnectionString() != null;

        /// <summary>
        /// Reassignable delegate; TenantCache's default constructor captures its value at
        /// construction, so a replacement affects only caches built afterwards.
        /// </summary>
        public static Func<string> GetMultitenantConnectionString = () => ConfigurationManager.ConnectionStrings["MimerexTenants"]?.ConnectionString;

        public static Func<string> GetSingleTenantConnectionString = () => ConfigurationManager.ConnectionStrings["Db"]?.ConnectionString;

        /// <summary>
        /// Static initializers run in declaration order, so this cache sees the delegate assigned
        /// above.
        /// </summary>
        static TenantCache TenantCache = new TenantCache();

        /// <summary>
        /// Process-wide: once set non-empty it is returned for every host on every thread; setting
        /// null or empty restores the host lookup.
        /// </summary>
        static string forcedConnectionString;

        public static Tenant GetCurrentTenant(string domain)
        {
            Tenant tenant = null;

            if (IsEnabled)
            {
                // With multitenancy off the result stays null, so the organization and provider
                // helpers below yield null and false.
                tenant = GetTenantForDomain(domain);
            }

            return tenant;
        }

        /// <summary>
        /// Forces what tenant is used. This overrides domain set by HttpContext.
        /// </summary>
        public static string CurrentConnectionString { set => forcedConnectionString = value; }

        public static string GetCurrentConnectionString(string domain)
        {
            if (!string.IsNullOrEmpty(forcedConnectionString))
            {
                return forcedConnectionString;
            }

            //Current tenant is derived from the domain so multiple organizations can be used on one instance.
            return GetCurrentTenant(domain)?.ConnectionString;
        }

        public static IEnumerable<Tenant> AllTenants => TenantCache.Tenants;

        public static IEnumerable<Tenant> AllProviders => AllTenants.Where(t => t.IsProvider);

        public static string GetCurrentOrganizationName(string domain) => GetCurrentTenant(domain)?.Organization;

        public static bool CurrentIsProvider(string domain) => GetCurrentTenant(domain)?.IsProvider ?? false;

        public static Tenant GetTenantForDomain(string domain, bool refreshCacheWhenNotFound = true)
        {
            try
            {
                // Matching lowercases only the stored domain, so callers must pass a lowercase
                // host. Single throws on zero or several matches, and both cases lead to the
                // refresh below.
                return TenantCache.Tenants.Single(t => t.Domain.ToLower() == domain);
            }
            catch (InvalidOperationException)
            {
                if (refreshCacheWhenNotFound)
                {
                    // Example: a host added to the Tenant table after the last load misses, the
                    // cache is rebuilt, and the second call with refreshing off either finds it or
                    // throws.
                    RefreshCache();
                    return GetTenantForDomain(domain, false);
                }

                throw new UnknownTenantException(domain);
            }
        }

        public static string GetConnectionStringForDomain(string domain)
        {
            return GetTenantForDomain(domain).ConnectionString;
        }

        /// get by Id for Provider
        public static string GetConnectionStringForTenantId(int tenantId, bool refreshCacheWhenNotFound = true)
        {
            try
            {
                // Same one-retry pattern as the domain lookup, keyed on the tenant id.
                return TenantCache.Tenants.Single(t => t.Id == tenantId).ConnectionString;
            }
            catch (InvalidOperationException)
            {
                if (refreshCacheWhenNotFound)
                {
                    RefreshCache();
                    return GetConnectionStringForTenantId(tenantId, false);
                }

                throw new UnknownTenantException(tenantId);
            }
        }

        /// <summary>
        /// When tenants are deleted/added cache might need to be refreshed
        /// </summary>
        public static void RefreshCache()
        {
            // Replaces the whole cache object, so the next Tenants read queries the tenant
            // database regardless of the one-minute expiry.
            TenantCache = new TenantCache();
        }
    }

    public class UnknownTenantException : Exception
    {
        public UnknownTenantException(string domain) : base($"Unknown tenant for domain '{domain}'.")
        { }

        public UnknownTenantException(int id) : base($"Unknown tenant for id '{id}'.")
        { }
    }
}
