/*
 * Supplies per-request values for log output: application name, placeholder person id, the
 * database and organization of the tenant serving the request host, the caller IP and the caller
 * computer name. Tenant-based values take the host from HttpContext.Current, so they need an
 * active request and throw outside one.
 */
using Mimerex.AssetWebService.Connection;
using System;
using System.Linq;
using System.Net;
using System.Web;

namespace Mimerex.AssetWebService.Utils
{
    public static class Helper
    {
        public static string GetApplicationName()
        {
            return "MIMEREX Asset Management WebService";
        }

        public static string GetCurrentPersonId()
        {
            return "0";
        }

        public static string GetDatabaseName()
        {
            // The host is passed as-is; ConnectionStringHelper lowercases it before tenant lookup.
            return ConnectionStringHelper.GetDatabaseName(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost));
        }

        public static string GetOrganization()
        {
            return Multitenant.GetCurrentOrganizationName(HttpContext.Current.Request.Url.DnsSafeHost) ?? string.Empty;
        }

        public static string GetUserComputerName()
        {
            var context = HttpContext.Current;

            string ip = context?.Request.UserHostAddress;

            try
            {
                string hostName = string.Empty;

                try
                {
                    // The first X-Forwarded-For entry, port stripped, is resolved by reverse DNS;
                    // if that lookup fails the stripped address itself is returned.
                    var forwardedFor = context?.Request.Headers["X-Forwarded-For"];

                    if (!string.IsNullOrEmpty(forwardedFor))
                    {
                        var addresses = forwardedFor.Split(',').ToList();

                        if (addresses.Any())
                        {
                            hostName = StripPortFromEndPoint(addresses[0]);
                            return Dns.GetHostEntry(hostName)?.HostName;
                        }
                    }

                }
                catch (Exception)
                {
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        return hostName;
                    }
                }

                // Reached when the header is absent or its handling failed before an address was
                // taken; a failure here falls back to UserHostName, then the raw IP.
                return Dns.GetHostEntry(ip)?.HostName;

            }
            catch (Exception)
            {
                return !string.IsNullOrEmpty(context?.Request.UserHostName) ? context?.Request.UserHostName : ip;
            }
        }

        public static string StripPortFromEndPoint(string endPoint)
        {
            var splittedEndPoint = endPoint.Split(':');

            if (splittedEndPoint.Length > 2)
            {
                endPoint = IPAddress.Parse(endPoint).ToString();
            }
            else if (splittedEndPoint.Length == 2)
            {
                endPoint = splittedEndPoint[0];
            }

            return endPoint;
        }

        public static string GetUserIPAddress()
        {
            return HttpContext.Current?.Request.UserHostAddress;
        }

        public static string GetConnectionString()
        {
            return ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost);
        }

    }
}
