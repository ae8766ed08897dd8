/*
 * Tests Multitenant's tenant selection in process against the tenant database. The field
 * initializers capture Multitenant's two connection-string delegates before the constructor
 * replaces the tenant-list one and reloads the cache. Dispose restores both delegates, clears the
 * forced string and reloads again, so static state is reset after every test. The static helpers
 * Catalog, Execute and AddTenant build connection strings, run SQL and insert tenant rows, and
 * ServiceTenantTests reuses them.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using Mimerex.AssetWebService.Connection;
using Xunit;

namespace Mimerex.AssetWebService.Tests
{
    /// <summary>
    /// Tenant selection in-process against the SQL Server stand-in that tests/run.sh starts with
    /// db/ and the sample tenants.
    /// </summary>
    public class TenantTests : IDisposable
    {
        /// <summary>
        /// The expected connection strings are built with the same helper that AddTenant uses to
        /// store them, so full strings can be compared.
        /// </summary>
        internal static string Catalog(string name) => $"Data Source=127.0.0.1,14333;Initial Catalog={name};User ID=sa;Password=standin;Encrypt=False";

        /// <summary>
        /// Each statement opens its own connection, which the using blocks dispose even when the
        /// SQL fails.
        /// </summary>
        internal static void Execute(string catalog, string sql, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(Catalog(catalog)))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        internal static void AddTenant(int id, string organization, string domain, string catalog)
        {
            // IsProvider is stored as 0, so added tenants never appear among the providers.
            Execute("MimerexTenants", "insert into Tenant (id, Organization, Domain, ConnectionString, IsProvider) values (@id, @organization, @domain, @connectionString, 0)",
                new SqlParameter("@id", id), new SqlParameter("@organization", organization), new SqlParameter("@domain", domain), new SqlParameter("@connectionString", Catalog(catalog)));
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these hold the original delegates
        /// for Dispose.
        /// </summary>
        readonly Func<string> multi = Multitenant.GetMultitenantConnectionString;
        readonly Func<string> single = Multitenant.GetSingleTenantConnectionString;

        public TenantTests()
        {
            Multitenant.GetMultitenantConnectionString = () => Catalog("MimerexTenants");
            // The reload makes the cache read the list through the replaced delegate.
            Multitenant.RefreshCache();
        }

        public void Dispose()
        {
            Multitenant.GetMultitenantConnectionString = multi;
            Multitenant.GetSingleTenantConnectionString = single;
            // Null removes any forced string that a test left set.
            Multitenant.CurrentConnectionString = null;
            Multitenant.RefreshCache();
        }

        [Fact]
        public void TheHostNamePicksTheTenantFromTheList()
        {
            // The uppercase host still matches, so the domain lookup ignores case.
            Assert.Equal(Catalog("FabrikamAssets"), ConnectionStringHelper.GetConnectionString("FABRIKAM.localhost"));
            Assert.Equal("Contoso", Multitenant.GetCurrentOrganizationName("contoso.localhost"));
            Assert.False(Multitenant.CurrentIsProvider("contoso.localhost"));
            // The sample list has exactly one provider.
            Assert.Equal(new[] { "Fabrikam" }, Multitenant.AllProviders.Select(t => t.Organization));
            Assert.Equal(Catalog("ContosoAssets"), Multitenant.GetConnectionStringForTenantId(1));
            Assert.Equal("ContosoAssets", ConnectionStringHelper.GetDatabaseName(Multitenant.GetConnectionStringForDomain("contoso.localhost")));
            // Text that cannot be parsed as a connection string yields "" instead of throwing.
            Assert.Equal("", ConnectionStringHelper.GetDatabaseName("not a connection string"));
        }

        [Fact]
        public void AnUnknownHostRefreshesTheCacheOnceAndThenFails()
        {
            // The constructor's load ran before this insert, so the new tenant is found only after
            // a lookup miss reloads the list.
            Assert.DoesNotContain(Multitenant.AllTenants, t => t.Domain == "adatum.localhost");
            AddTenant(20, "Adatum", "adatum.localhost", "AdatumAssets");

            Assert.Equal("Adatum", Multitenant.GetCurrentTenant("adatum.localhost").Organization);
            Assert.Equal(Catalog("AdatumAssets"), Multitenant.GetConnectionStringForTenantId(20));
            // After that reload, a domain that is still unknown throws.
            Assert.Throws<UnknownTenantException>(() => Multitenant.GetCurrentConnectionString("nobody.localhost"));
            Assert.Throws<UnknownTenantException>(() => Multitenant.GetConnectionStringForTenantId(99));
        }

        [Fact]
        public void TwoTenantsWithOneDomainAreBothRefused()
        {
            AddTenant(30, "Twin A", "twin.localhost", "TwinA");
            AddTenant(31, "Twin B", "twin.localhost", "TwinB");

            // When two rows share a domain, neither is chosen.
            Assert.Throws<UnknownTenantException>(() => Multitenant.GetCurrentTenant("twin.localhost"));
        }

        [Fact]
        public void AForcedConnectionStringOverridesTheHost()
        {
            // The forced string is returned even for a host that is not in the list.
            Multitenant.CurrentConnectionString = Catalog("Forced");
            Assert.Equal(Catalog("Forced"), ConnectionStringHelper.GetConnectionString("nobody.localhost"));
            Multitenant.CurrentConnectionString = null;
            Assert.Equal(Catalog("ContosoAssets"), ConnectionStringHelper.GetConnectionString("contoso.localhost"));
        }

        [Fact]
        public void WithoutTheTenantListEveryHostUsesDb()
        {
            // A null tenant-list string turns multitenancy off. Every host then gets the
            // single-tenant string, and tenant lookup returns null rather than throwing.
            Multitenant.GetMultitenantConnectionString = () => null;
            Multitenant.GetSingleTenantConnectionString = () => Catalog("ContosoAssets");

            Assert.False(Multitenant.IsEnabled);
            Assert.Equal(Catalog("ContosoAssets"), ConnectionStringHelper.GetConnectionString("nobody.localhost"));
            Assert.Null(Multitenant.GetCurrentTenant("contoso.localhost"));
        }

        [Fact]
        public void ATenantListsItsAzureTenants()
        {
            // Single throws unless exactly one Azure tenant is linked.
            var azure = Multitenant.GetCurrentTenant("contoso.localhost").GetAzureTenants().Single();
            Assert.Equal(1, azure.id);
            Assert.Equal("7d3c6a52-1f0e-4b8a-9c2d-5e4f3a2b1c0d", azure.AzureTenantId);
            Assert.Empty(Multitenant.GetCurrentTenant("fabrikam.localhost").GetAzureTenants());
        }

        [Fact]
        public void AFailedLoadKeepsTheCacheEmptyAndIsRetried()
        {
            // A separate cache points at a catalog without the tenant list, so the first read
            // fails with SqlException.
            var cache = new TenantCache(() => Catalog("NoTenantList"));
            Assert.Throws<SqlException>(() => cache.Tenants);
            // Once db/tenants.sql has run there, the next read loads again and finds the list
            // empty, which shows the failure was not cached.
            Execute("NoTenantList", System.IO.File.ReadAllText(System.IO.Path.Combine(Service.RepoRoot, "db", "tenants.sql")));
            Assert.Empty(cache.Tenants);
        }
    }
}
