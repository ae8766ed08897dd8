/*
 * Drives the web application's start and end around one log call to TenantDiagnosticsLog, then
 * reads the tenant log file. The line must carry the level, the catalog taken from the
 * single-tenant connection string, and the service name. The key-value pairs must appear one per
 * line, followed by a divider.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using Mimerex.AssetWebService.Connection;
using Mimerex.AssetWebService.Utils;
using NLog;
using NLog.Config;
using Xunit;

namespace Mimerex.AssetWebService.Tests
{
    public class LayoutRenderersTests
    {
        /// <summary>
        /// Wraps Global's start and end handlers so the test can run the application's lifetime
        /// without a web host.
        /// </summary>
        class Application : Global
        {
            public void Start() => Application_Start(this, System.EventArgs.Empty);
            public void End() => Application_End(this, System.EventArgs.Empty);
        }

        [Fact]
        public void ATenantLogLineCarriesTheRequestsItemsAndTheKeyValuePairs()
        {
            var application = new Application();
            application.Start();
            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(Service.WebRoot, "NLog.config"));
            var logFile = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logs", "tenant.log");
            // Removes any log left by an earlier run, so the assertions read only this run's
            // output.
            File.Delete(logFile);
            var single = Multitenant.GetSingleTenantConnectionString;
            var multi = Multitenant.GetMultitenantConnectionString;
            // Swaps the connection-string getters so the tenant resolves to ContosoAssets without
            // a multitenant lookup; the old getters are restored in finally, so other tests keep
            // theirs.
            Multitenant.GetMultitenantConnectionString = () => null;
            Multitenant.GetSingleTenantConnectionString = () => "Data Source=127.0.0.1,1;Initial Catalog=ContosoAssets";
            // A fake request for a contoso.localhost URL gives the log renderers a current HTTP
            // context to read.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://contoso.localhost/assetwebservice.asmx", ""), new HttpResponse(TextWriter.Null));
            try
            {
                LogManager.GetLogger("TenantDiagnosticsLog").Info("Inventory {Pairs}", new[]
                {
                    new KeyValuePair<string, string>("Computer", "PC-1"),
                    new KeyValuePair<string, string>(PropertiesLogFormater.DividerMark, PropertiesLogFormater.DividerMark),
                });
                application.End();
            }
            finally
            {
                HttpContext.Current = null;
                Multitenant.GetSingleTenantConnectionString = single;
                Multitenant.GetMultitenantConnectionString = multi;
            }

            var line = File.ReadAllText(logFile);
            Assert.Contains("|INFO||ContosoAssets|MIMEREX Asset Management WebService|", line);
            Assert.Contains("Computer: PC-1" + System.Environment.NewLine + "---------------------------", line);
        }
    }
}
