/*
 * Resolves the SQL connection string for a request host and rewrites ADO.NET SqlClient connection
 * strings into OLE DB form. GetConnectionString defers to Multitenant: it takes the tenant's
 * string when multitenancy is on and the single Db string otherwise. GetOLEDBConnectionString then
 * feeds that result through the converter, which copies catalog, credentials and authentication
 * key by key and picks the OLE DB provider from the authentication method it met.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data.OleDb;

namespace Mimerex.AssetWebService.Connection;

public static class ConnectionStringHelper
{
    private const string ActiveDirectoryMSI = "ActiveDirectoryMSI";

    private const string ActiveDirectoryInteractive = "ActiveDirectoryInteractive";

    /// <summary>
    /// Provider choice made while scanning the keys; SqlOleDb stays unless an Authentication method
    /// other than NotSpecified is found.
    /// </summary>
    private enum OleDbProvider
    {
        SqlOleDb, // SQLOLEDB.1
        MsOleDbSql, // MSOLEDBSQL.1
        MsOleDbSql19, // MSOLEDBSQL19
    }

    public static string GetConnectionString(string domain)
    {
        if (Multitenant.IsEnabled)
        {
            // The host is lowercased because tenant lookup compares it against each tenant's
            // lowercased domain; a null domain stays null.
            return Multitenant.GetCurrentConnectionString(domain?.ToLower());
        }
        else
        {
            return Multitenant.GetSingleTenantConnectionString();
        }
    }

    public static string GetOLEDBConnectionString(string domain)
    {
        var adoNet = GetConnectionString(domain);
        return GetOleDbConnectionStringFromAdo(adoNet);
    }

    /// <summary>
    /// Transforms ADO.NET SQL Client connection string to OleDb connection string format
    /// </summary>
    public static string GetOleDbConnectionStringFromAdo(string connectionString)
    {
        var sqlBuilder = new SqlConnectionStringBuilder(connectionString);
        var oleDbBuilder = new OleDbConnectionStringBuilder();
        oleDbBuilder.DataSource = sqlBuilder.DataSource;
        var oleDbProvider = OleDbProvider.SqlOleDb;

        foreach (var key in sqlBuilder.Keys)
        {
            switch (key.ToString().ToLower())
            {
                case "initial catalog":
                    oleDbBuilder[key.ToString()] = sqlBuilder.InitialCatalog;
                    break;
                case "integrated security":
                    // A false flag skips the key entirely (continue moves to the next key), so
                    // only a true value becomes Integrated Security=SSPI.
                    if (!sqlBuilder.IntegratedSecurity) continue;
                    oleDbBuilder[key.ToString()] = "SSPI";
                    break;
                case "user id":
                    oleDbBuilder[key.ToString()] = sqlBuilder.UserID;
                    break;
                case "password":
                    oleDbBuilder[key.ToString()] = sqlBuilder.Password;
                    break;
                case "authentication":
                    string sqlAuthentication = GetAuthentication(sqlBuilder);
                    if (sqlAuthentication == "NotSpecified")
                        break;
                    oleDbBuilder[key.ToString()] = sqlAuthentication;
                    // Example: Authentication=ActiveDirectoryInteractive is rewritten to
                    // ActiveDirectoryMSI by GetAuthentication and selects MSOLEDBSQL19;
                    // SqlPassword stays as written and selects MSOLEDBSQL.1.
                    if (sqlAuthentication == ConnectionStringHelper.ActiveDirectoryMSI)
                        oleDbProvider = OleDbProvider.MsOleDbSql19;
                    else
                        oleDbProvider = OleDbProvider.MsOleDbSql;
                    break;
            }
        }

        // Runs after every key is copied, so the removals below also drop credentials that were
        // copied before or after the Authentication key.
        switch (oleDbProvider)
        {
            case OleDbProvider.SqlOleDb:
                oleDbBuilder.Provider = "SQLOLEDB.1";
                break;
            case OleDbProvider.MsOleDbSql:
                oleDbBuilder.Provider = "MSOLEDBSQL.1";
                break;
            case OleDbProvider.MsOleDbSql19:
                oleDbBuilder.Provider = "MSOLEDBSQL19";
                oleDbBuilder.Remove("user id");
                oleDbBuilder.Remove("password");
                break;
        }

        return oleDbBuilder.ConnectionString;
    }

    public static string GetDatabaseName(string connectionString)
    {
        try
        {
            // Any string the builder cannot parse yields an empty name instead of an exception.
            return new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string GetAuthentication(SqlConnectionStringBuilder sqlBuilder)
    {
        // The builder value is an enum, so ToString gives its member name, which is what the
        // NotSpecified and MSI comparisons match; the interactive match ignores case.
        var authentication = sqlBuilder["Authentication"].ToString();
        if (authentication.ToLower() == ConnectionStringHelper.ActiveDirectoryInteractive.ToLower())
            return ConnectionStringHelper.ActiveDirectoryMSI;
        else
            return authentication;
    }
}
