/*
 * Drives the service over HTTP as integration tests do and checks the installer download method.
 * Call wraps a method element, plus an optional appName child, in a SOAP envelope and posts it to
 * a fixed local address, with the tenant name in the Host header. It then unwraps the reply. The
 * path fields locate the repository and the installer file, which the tests here and in the other
 * test classes create and delete. The assembly attribute turns off parallel test runs, so tests
 * that share that file and the tenant data do not overlap.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mimerex.AssetWebService.Tests
{
    /// <summary>
    /// Calls the running service (started by tests/run.sh) the way an agent does: a SOAP 1.1 post
    /// whose Host header picks the tenant.
    /// </summary>
    static class Service
    {
        public static readonly XNamespace Ns = "http://www.mimerex.com/webservices";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// One client serves every call, and the timeout bounds how long a hung service can stall a
        /// test.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>
        /// BaseDirectory is the test binaries' folder; the root is taken as two levels above it.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        public static readonly string WebRoot = Path.Combine(RepoRoot, "src");
        public static readonly string Installer = Path.Combine(WebRoot, "Installers", "MimerexAssetAgent.msi");

        /// <summary>Returns the method's result element (null when absent), or the soap:Fault element.</summary>
        public static XElement Call(string host, string method, string appName = null)
        {
            // A null appName adds null content, which XElement ignores, so the method element is
            // sent empty.
            var body = new XElement(Ns + method, appName == null ? null : new XElement(Ns + "appName", appName));
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body", body));
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8080/assetwebservice.asmx")
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            request.Headers.Host = host;
            // The action is the namespace, a slash and the method name, wrapped in double quotes.
            request.Headers.Add("SOAPAction", $"\"{Ns}/{method}\"");
            // The HTTP status is not checked, so a SOAP 1.1 fault, which comes back with an error
            // status, is still parsed from the body. The .Result calls block until the reply
            // arrives.
            var response = XDocument.Parse(Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
            var answer = (XElement)response.Root.Element(Soap + "Body").FirstNode;
            // A reply without a "<method>Result" element yields null, and the tests use that to
            // detect an absent result.
            return answer.Name == Soap + "Fault" ? answer : answer.Element(Ns + method + "Result");
        }
    }

    public class GetAppInstallerTests
    {
        [Fact]
        public void ReturnsTheInstallersBytesForTheAgentOnly()
        {
            var bytes = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 1, 2, 3 };
            Directory.CreateDirectory(Path.GetDirectoryName(Service.Installer));
            File.WriteAllBytes(Service.Installer, bytes);

            // The result carries the file's bytes as base64, so the assertion compares against the
            // encoding of the bytes just written.
            Assert.Equal(Convert.ToBase64String(bytes), Service.Call("contoso.localhost", "GetAppInstaller", "AssetManagementAgent").Value);
            // Any other app name gets no result element, even though the file exists.
            Assert.Null(Service.Call("contoso.localhost", "GetAppInstaller", "SomethingElse"));

            File.Delete(Service.Installer);
            // Once the file is gone, the agent's own name also gets no result.
            Assert.Null(Service.Call("contoso.localhost", "GetAppInstaller", "AssetManagementAgent"));
        }
    }
}
