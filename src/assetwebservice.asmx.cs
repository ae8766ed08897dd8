/*
 * SOAP web service used by client agents to learn the latest installer version, download the
 * installer file and fetch the REST API address. Installer files live under the Installers folder
 * of the application base directory, named from the app name. Settings are read from the tProperty
 * table of the database chosen for the request host. Tracing goes to the class logger, while
 * errors and results go to the TenantDiagnosticsLog logger.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Services;

using Mimerex.AssetWebService.Utils;

using Microsoft.Deployment.WindowsInstaller;

using NLog;
using Microsoft.Data.SqlClient;
using Mimerex.AssetWebService.Connection;

namespace Mimerex.AssetWebService
{
    [WebService(Namespace = "http://www.mimerex.com/webservices")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class assetwebservice : System.Web.Services.WebService
    {
        public static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public static readonly NLog.Logger tenantLog = NLog.LogManager.GetLogger("TenantDiagnosticsLog");

        #region WebMethods

        [WebMethod]
        public string GetAppVersion(string appName)
        {
            log.Trace("GetAppVersion – app name {AppName}", appName);

            var response = string.Empty;

            try
            {
                // For the agent, auto-update turned off (or no AMAgent.AutoUpdate row) answers
                // 0.0.0 without reading the installer.
                if (appName == "AssetManagementAgent") // asset agent
                {
                    var isAmAgentAutoUpdateEnabled = IsAmAgentAutoUpdateEnabled();
                    if (!isAmAgentAutoUpdateEnabled) return "0.0.0";
                }

                // Example: AssetManagementAgent resolves to
                // <base>\Installers\MimerexAssetAgent.msi; if that file is absent the response
                // stays empty.
                var msiVersionFile = string.Format(AppDomain.CurrentDomain.BaseDirectory + "Installers\\" + GetMsiInstallerName(appName) + ".msi");

                try
                {
                    if (File.Exists(msiVersionFile))
                    {
                        using (Database msiDatabase = new Database(msiVersionFile, DatabaseOpenMode.ReadOnly))
                        {
                            // Reads ProductVersion from the MSI Property table; a value that is
                            // not a string leaves the response null.
                            response = msiDatabase.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductVersion'") as string;
                        }
                    }
                }
                catch (InstallerException exception)
                {
                    // A damaged installer is logged and leaves the response empty.
                    tenantLog.Error(exception, "GetAppVersion – app name {AppName}.", appName);
                }

            }
            catch (Exception exception)
            {
                // Reached for failures outside the installer read, such as the auto-update
                // database query; these are logged and rethrown to the caller.
                tenantLog.Error(exception, "GetAppVersion – app name {AppName}.", appName);
                throw;
            }

            return response;
        }

        [WebMethod]
        public byte[] GetAppInstaller(string appName)
        {
            log.Trace("GetAppInstaller – app name {AppName}", appName);

            byte[] response = null;

            // Same path rule as GetAppVersion, but no auto-update check is made here.
            var msiVersionFile = string.Format(AppDomain.CurrentDomain.BaseDirectory + "Installers\\" + GetMsiInstallerName(appName) + ".msi");

            try
            {
                if (File.Exists(msiVersionFile))
                {
                    using (FileStream fs = new FileStream(msiVersionFile, FileMode.Open, FileAccess.Read))
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        // Reads the whole file into memory; a missing file returns null, and any
                        // read error is logged and also returns null instead of throwing.
                        response = br.ReadBytes((int)fs.Length);
                    }
                }
            }
            catch (Exception exception)
            {
                tenantLog.Error(exception, "GetAppInstaller – app name {AppName}.", appName);
            }

            return response;
        }

        [WebMethod]
        public string GetRestApiUrl()
        {
            log.Trace("GetRestApiUrl");

            var restApiUrl = string.Empty;

            // The host picks the tenant database; if multitenancy is on and the host is unknown,
            // UnknownTenantException escapes before the try below.
            using (var connection = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                try
                {
                    connection.Open();

                    using (var command =
                        new SqlCommand(@"select sPropertyValue from tProperty where sProperty = N'RestApi.Url'", connection))
                    {
                        // A missing row or a non-string value yields an empty string, which is
                        // then reported as not found.
                        restApiUrl = command.ExecuteScalar() as string ?? string.Empty;
                    }

                }
                catch (Exception exception)
                {
                    tenantLog.Error(exception, "GetRestApiUrl encountered an error.");
                    throw;
                }
            }

            // Both outcomes log the caller's computer name, which may cost a reverse DNS lookup;
            // the empty string is still returned when not found.
            if (!string.IsNullOrEmpty(restApiUrl))
            {
                tenantLog.Info(
                    "GetRestApiUrl – REST API address {ApiUrl} successfully sent to the computer {ComputerName}.",
                    restApiUrl, Mimerex.AssetWebService.Utils.Helper.GetUserComputerName());
            }
            else
            {
                tenantLog.Error(
                    "GetRestApiUrl – Computer {ComputerName} asked for the REST API address but it was not found in the database.",
                    Mimerex.AssetWebService.Utils.Helper.GetUserComputerName());
            }

            return restApiUrl;
        }

        private bool IsAmAgentAutoUpdateEnabled()
        {
            log.Trace("IsAmAgentAutoUpdateEnabled");

            using (var connection = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                connection.Open();
                var result = GetBoolPropertyValue("AMAgent.AutoUpdate", connection, null);
                // A missing row, NULL or non-boolean value gives null, which counts as disabled.
                return result.GetValueOrDefault();
            }
        }

        private string GetMsiInstallerName(string appName)
        {
            log.Trace("GetMsiInstallerName – app name {AppName}", appName);
            // Only the agent app name maps to an installer file name; any other name maps to an
            // empty string.
            return appName == "AssetManagementAgent" ? "MimerexAssetAgent" : "";
        }

        #endregion

        #region private methods

        private bool? GetBoolPropertyValue(string propertyName, SqlConnection connection, SqlTransaction transaction)
        {
            // Parameterised on the property name; the transaction may be null, as in
            // IsAmAgentAutoUpdateEnabled.
            using (var command = new SqlCommand("select bPropertyValue from tProperty WHERE sProperty = @propertyName", connection, transaction))
            {
                command.Parameters.Add(new SqlParameter("@propertyName", propertyName));
                // ExecuteScalar returns null for no row and DBNull for a NULL value; as bool?
                // turns both into null.
                return command.ExecuteScalar() as bool?;
            }
        }
        #endregion
    }
}
