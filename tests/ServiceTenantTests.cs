/*
 * Exercises the database-backed web methods through the running service and checks what each call
 * writes to the tenant log. NewTenantLogLines notes the log's length, runs the call, then reads
 * from that offset, so each assertion sees only that call's lines. Tenant rows and catalogs come
 * from the TenantTests helpers. One test builds the shared installer file with wixl and deletes it
 * again.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Mimerex.AssetWebService.Tests
{
    /// <summary>
    /// The database-backed web methods through the running service and the SQL Server stand-in.
    /// </summary>
    public class ServiceTenantTests
    {
        static readonly string TenantLog = Path.Combine(Service.WebRoot, "logs", "tenant.log");

        static string NewTenantLogLines(Action call)
        {
            // A missing log counts as length 0, so everything is read. If the call still creates
            // no log, the FileStream open below throws.
            var before = File.Exists(TenantLog) ? new FileInfo(TenantLog).Length : 0;
            call();
            // FileShare.ReadWrite lets the read open succeed while the service holds the log open
            // for writing.
            using (var reader = new StreamReader(new FileStream(TenantLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Both the length and the seek are byte offsets, so the reader starts exactly
                // where the call's output begins.
                reader.BaseStream.Seek(before, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void GetRestApiUrlAnswersEachTenantsAddressAndLogsTheComputer()
        {
            string url = null;
            var log = NewTenantLogLines(() => url = Service.Call("contoso.localhost", "GetRestApiUrl").Value);

            Assert.Equal("https://api.contoso.example/", url);
            // Log fields are pipe-separated: the level, the organization, then the catalog name.
            Assert.Contains("|INFO|Contoso|ContosoAssets|", log);
            Assert.Contains("https://api.contoso.example/\" successfully sent to the computer \"localhost\"", log);
            Assert.Equal("https://api.fabrikam.example/", Service.Call("fabrikam.localhost", "GetRestApiUrl").Value);
        }

        [Fact]
        public void ATenantWithoutTheSettingsGetsNothingAndAnErrorIsLogged()
        {
            // The new tenant's catalog receives only db/tenant.sql, and the assertions below
            // expect the REST address to be missing from it.
            TenantTests.AddTenant(40, "Northwind", "northwind.localhost", "NorthwindAssets");
            TenantTests.Execute("NorthwindAssets", File.ReadAllText(Path.Combine(Service.RepoRoot, "db", "tenant.sql")));

            string url = null;
            var log = NewTenantLogLines(() => url = Service.Call("northwind.localhost", "GetRestApiUrl").Value);

            // A missing address is answered with an empty string, not an absent element.
            Assert.Equal("", url);
            Assert.Contains("|ERROR|Northwind|NorthwindAssets|", log);
            Assert.Contains("Computer \"localhost\" asked for the REST API address but it was not found in the database.", log);
            Assert.Equal("0.0.0", Service.Call("northwind.localhost", "GetAppVersion", "AssetManagementAgent").Value);
        }

        [Fact]
        public void AnUnknownHostIsASoapFault()
        {
            // A SOAP 1.1 fault carries its message in an unqualified faultstring child.
            Assert.Contains("Unknown tenant for domain 'nobody.localhost'", Service.Call("nobody.localhost", "GetRestApiUrl").Element("faultstring").Value);
            Assert.Contains("Unknown tenant", Service.Call("nobody.localhost", "GetAppVersion", "AssetManagementAgent").Element("faultstring").Value);
            // A foreign app name on an unknown host gets an empty result instead of a fault.
            Assert.Equal("", Service.Call("nobody.localhost", "GetAppVersion", "SomethingElse").Value);
        }

        [Fact]
        public void GetAppVersionReadsTheInstallersVersionWhereAutoUpdateIsOn()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Service.Installer));
            // wixl compiles the .wxs source into the MSI, with Version defined as 2.3.4, and runs
            // directly because the shell is not used.
            var wixl = Process.Start(new ProcessStartInfo("wixl", $"-D Version=2.3.4 -o \"{Service.Installer}\" \"{Path.Combine(Service.RepoRoot, "stubs", "installer", "MimerexAssetAgent.wxs")}\"") { UseShellExecute = false });
            wixl.WaitForExit();
            // A failed build would leave no valid installer, so it stops the test here.
            Assert.Equal(0, wixl.ExitCode);

            Assert.Equal("2.3.4", Service.Call("contoso.localhost", "GetAppVersion", "AssetManagementAgent").Value);
            // The second tenant answers 0.0.0 even though the installer exists.
            Assert.Equal("0.0.0", Service.Call("fabrikam.localhost", "GetAppVersion", "AssetManagementAgent").Value);

            File.Delete(Service.Installer);
            // Unlike GetAppInstaller, a missing installer gives an empty version rather than no
            // element.
            Assert.Equal("", Service.Call("contoso.localhost", "GetAppVersion", "AssetManagementAgent").Value);
        }
    }
}
