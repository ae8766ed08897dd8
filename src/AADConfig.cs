/*
 * Supplies Microsoft Entra ID confidential-client applications and client-credential Authorization
 * headers for outgoing web-service calls. An application type selects a configuration provider,
 * which assembles tenant id, application id and secret into an AadSetting. That setting builds an
 * MSAL confidential client, which is cached once per application type. The tenant id comes from
 * app settings or, failing that, from the first row of a database table reached through the
 * current request's host. It is cached under one key that both providers share. Entra login counts
 * as configured only when the application id read from DbProperty is non-blank, and GetApp throws
 * otherwise.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.Context;
using Mimerex.API.Utils;
using Microsoft.Data.SqlClient;
using Microsoft.Identity.Client;
using Mimerex.Global.Connection;
using System;
using System.Configuration;
using System.Data;
using System.Web;

namespace Mimerex.AssetWebService
{
    public static class AADConfig
    {
        /// <summary>
        /// Keys looked up in the appSettings section of the application configuration.
        /// </summary>
        private static class ConfigurationNames {
            public const string ClientSecret = "AAD_ClientSecret";
            public const string TenantId = "AAD_TenantId";
            public const string RedirectUrl = "AAD_RedirectUrl"; //unused
        }
        
        /// <summary>
        /// Provider for ApplicationType.Default; it reads each value from the shared settings only.
        /// </summary>
        private static readonly AadDefaultConfigurationProvider defaultConfigurationProvider = new AadDefaultConfigurationProvider();
        /// <summary>
        /// Provider for TeamsNotifications: it reads keys prefixed with TeamsNotify, such as
        /// TeamsNotify_AAD_ApplicationId, and falls back to the default values when they are blank.
        /// </summary>
        private static readonly AadConfigurationProviderWithFallback teamsNotificationProvider = new AadConfigurationProviderWithFallback("TeamsNotify");
        /// <summary>
        /// Single cache key for the tenant id, so once one provider resolves it, both providers
        /// reuse that value while it stays cached.
        /// </summary>
        private const string TenantIdCacheId = "TenantIdCache";

        /// <summary>
        /// Throws InvalidOperationException when no application id is configured. Callers should
        /// check ShouldUseAADLogin first, or use GetAuthorizationHeaderValue, which returns an
        /// empty string instead.
        /// </summary>
        public static IConfidentialClientApplication GetApp(IWebServiceAuthenticationProvider.ApplicationType applicationType = IWebServiceAuthenticationProvider.ApplicationType.Default)
        {
            if (!ShouldUseAADLogin)
            {
                throw new InvalidOperationException("Microsoft Entra ID is not configured.");
            }
            // Building the client reads configuration and possibly the database, so the result is
            // cached and reused for later calls with the same application type.
            string cacheId = CreateClientCacheId(applicationType);
            return CacheUtil.GetOrCreateCachedItem(cacheId, () => CreateConfidentialClientApplication(applicationType));
        }

        private static string CreateClientCacheId(IWebServiceAuthenticationProvider.ApplicationType applicationType) {
            // Enum.GetName yields the member name, so Default gives AzureAdApp_Default; a value
            // outside the enum gives null, which interpolates as empty, giving AzureAdApp_.
            return $"AzureAdApp_{Enum.GetName(typeof(IWebServiceAuthenticationProvider.ApplicationType), applicationType)}";
        }
        
        public static bool ShouldUseAADLogin
        {
            get
            {
                // Depends only on the application id; tenant and secret are not checked here.
                return !string.IsNullOrWhiteSpace(GetClientId());
            }
        }
        
        /// <summary>
        /// Returns an empty string instead of throwing when Entra ID is not configured; otherwise
        /// it synchronously acquires an app-only token.
        /// </summary>
        public static string GetAuthorizationHeaderValue(string scope, IWebServiceAuthenticationProvider.ApplicationType applicationType)
        {
            if (!ShouldUseAADLogin)
            {
                return string.Empty;
            }

            var app = GetApp(applicationType);
            // With no scope given, it requests the application's own .default scope; for example,
            // client id abc gives abc/.default.
            scope = string.IsNullOrEmpty(scope) ? $"{app.AppConfig.ClientId}/.default" : scope;
            // Blocks on the async call through Result, so a failure arrives wrapped in an
            // AggregateException rather than as the MSAL exception itself.
            return app.AcquireTokenForClient(new[] { scope })
                .ExecuteAsync()
                .Result.CreateAuthorizationHeader();
        }

        public static IWebServiceAuthenticationProvider GetApiAuthProvider()
        {
            return new AzureAuthProvider();
        }

        /// <summary>
        /// Adapter that exposes the static configuration through IWebServiceAuthenticationProvider;
        /// each member forwards to AADConfig.
        /// </summary>
        private class AzureAuthProvider : IWebServiceAuthenticationProvider
        {
            public bool ShouldUseAuthentication => ShouldUseAADLogin;

            public AadSetting GetAadSetting(IWebServiceAuthenticationProvider.ApplicationType applicationType = IWebServiceAuthenticationProvider.ApplicationType.Default) => GetConfigurationProvider(applicationType).GetAadSetting();

            /// <summary>
            /// Explicit interface implementation that calls the static AADConfig method of the same
            /// name.
            /// </summary>
            string IWebServiceAuthenticationProvider.GetAuthorizationHeaderValue(string scope, IWebServiceAuthenticationProvider.ApplicationType applicationType)
            {
                return GetAuthorizationHeaderValue(scope, applicationType);
            }
        }

        private static string GetClientId()
        {
            return DbProperty.AzureApplicationId;
        }
        
        /// <summary>
        /// Reads the tenant id from app settings first, otherwise from the database chosen by the
        /// current request's host name, which needs a live HttpContext. Unlike the provider
        /// version, this result is not cached.
        /// </summary>
        private static string GetTenantId()
        {
            var tenantId = ConfigurationManager.AppSettings[ConfigurationNames.TenantId];
            if (!string.IsNullOrWhiteSpace(tenantId))
            {
                return tenantId;
            }
            using (var con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "SELECT TOP 1 AzureTenantId FROM AzureAdTenant";
                    var result = cmd.ExecuteScalar() as string;
                    // A missing row and a NULL value both end here, because the as-cast turns
                    // DBNull into null.
                    if (string.IsNullOrEmpty(result)) {
                        throw new InvalidOperationException("Microsoft Entra tenant is not configured");
                    }
                    return result;
                }
            }
        }
        
        private static string GetSecret()
        {
            return ConfigurationManager.AppSettings[ConfigurationNames.ClientSecret];
        }

        /// <summary>
        /// Settings are read only when the client is built, so later configuration changes reach
        /// GetApp only after the cached client is replaced.
        /// </summary>
        private static IConfidentialClientApplication CreateConfidentialClientApplication(IWebServiceAuthenticationProvider.ApplicationType applicationType)
        {
            AadSetting aadSetting = GetConfigurationProvider(applicationType).GetAadSetting();
	      
            var clientOptions = new ConfidentialClientApplicationOptions()
            {
                ClientId = aadSetting.ApplicationId,
                ClientSecret = aadSetting.Secret,
                TenantId = aadSetting.TenantId,
                ClientName = "MIMEREX AM WS"
            };
            var clientBuilder = ConfidentialClientApplicationBuilder.CreateWithApplicationOptions(clientOptions);
            
            var app = clientBuilder.Build();
            return app;
        }

        /// <summary>
        /// Both cases return the base type, so the fallback provider works through its virtual
        /// overrides. Any other enum value throws NotImplementedException.
        /// </summary>
        private static AadDefaultConfigurationProvider GetConfigurationProvider(IWebServiceAuthenticationProvider.ApplicationType applicationType)
        {
            switch (applicationType)
            {
                case IWebServiceAuthenticationProvider.ApplicationType.Default:
                    return defaultConfigurationProvider;
                case IWebServiceAuthenticationProvider.ApplicationType.TeamsNotifications:
                    return teamsNotificationProvider;
                default:
                    throw new NotImplementedException($"Unknown application of type {applicationType.ToString()}");
            }
        }

        /// <summary>
        /// Resolves each setting through a virtual getter, so a subclass can override any one of
        /// them; GetAadSetting combines the three into a new AadSetting on each call.
        /// </summary>
        private class AadDefaultConfigurationProvider
        {
            protected virtual string GetTenantId()
            {
                string FetchTenantId()
                {
                    var tenantId = ConfigurationManager.AppSettings[ConfigurationNames.TenantId];
                    if (!string.IsNullOrWhiteSpace(tenantId))
                    {
                        return tenantId;
                    }
                    using (var con = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
                    {
                        con.Open();
                        using (var cmd = con.CreateCommand())
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = "SELECT TOP 1 AzureTenantId FROM AzureAdTenant";
                            var result = cmd.ExecuteScalar() as string;
                            if (string.IsNullOrEmpty(result)) {
                                throw new InvalidOperationException("Microsoft Entra tenant is not configured");
                            }
                            return result;
                        }
                    }
                }
                // Only the tenant id is cached; the application id and secret are read again on
                // every GetAadSetting call.
                return CacheUtil.GetOrCreateCachedItem(TenantIdCacheId, FetchTenantId);
            }
            
            protected virtual string GetApplicationId()
            {
                return DbProperty.AzureApplicationId;
            }
            
            protected virtual string GetClientSecret()
            {
                return ConfigurationManager.AppSettings[ConfigurationNames.ClientSecret];
            }
            public AadSetting GetAadSetting()
            {
                return new AadSetting()
                {
                    TenantId = GetTenantId(),
                    ApplicationId = GetApplicationId(),
                    Secret = GetClientSecret()
                };
            }
        }
        /// <summary>
        /// Builds per-application keys from the configuration name and falls back to the base value
        /// when a key is blank; the tenant id is inherited unchanged.
        /// </summary>
        private class AadConfigurationProviderWithFallback: AadDefaultConfigurationProvider
        {
            private const string AppIdConfigurationNameSuffix = "_AAD_ApplicationId";
            private const string AppSecretConfigurationNameSuffix = "_AAD_ApplicationSecret";
            private readonly string ConfigurationName;

            public AadConfigurationProviderWithFallback (string configurationName)
            {
                ConfigurationName = configurationName;
            }

            protected override string GetTenantId()
            {
                // Delegates unchanged, so this application uses the same cached tenant id as the
                // default one.
                return base.GetTenantId();
            }
            protected override string GetApplicationId()
            {
                // For example, the name TeamsNotify reads TeamsNotify_AAD_ApplicationId; a
                // missing, empty or whitespace value falls back to the id from DbProperty.
                var appId = ConfigurationManager.AppSettings[$"{ConfigurationName}{AppIdConfigurationNameSuffix}"];
                if (string.IsNullOrWhiteSpace(appId)) {
                    appId = base.GetApplicationId();
                }
                return appId;
            }
            
            protected override string GetClientSecret()
            {
                // For example, TeamsNotify reads TeamsNotify_AAD_ApplicationSecret; if that is
                // blank, the shared AAD_ClientSecret value is used.
                var appSecret = ConfigurationManager.AppSettings[$"{ConfigurationName}{AppSecretConfigurationNameSuffix}"];
                if (string.IsNullOrWhiteSpace(appSecret))
                {
                    appSecret = base.GetClientSecret();
                }
                return appSecret;
            }
        }
    }
}
