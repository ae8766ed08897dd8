/*
 * Checks bearer tokens that Azure Active Directory issued for the configured application and
 * tenant. It only validates, and both Create and Invalidate throw NotSupportedException. Validate
 * reads the app from AADConfig, gets the tenant's signing keys through a cache, and lets
 * JwtSecurityTokenHandler verify the signature, issuer, audience and lifetime, throwing when any
 * check fails.
 */
using Mimerex.API.Context;
using Mimerex.API.Utils;
using Mimerex.AssetWebService.Managers;
using Mimerex.AssetWebService.Office365;
using Mimerex.Global.Connection;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Web;

namespace Mimerex.AssetWebService.Tokens
{
    public class AADTokenProvider : ITokenProvider
    {
        public void Validate(string aadToken)
        {
            IConfidentialClientApplication app = null;
            if (AADConfig.ShouldUseAADLogin)
            {
                app = AADConfig.GetApp();
            }
            // Throws when AAD login is turned off, when no app is configured, or when the tenant
            // id is empty.
            if (!(app != null && !string.IsNullOrEmpty(app.AppConfig.TenantId)))
            {
                throw new AmWsException(AmWsException.Type.InvalidAADConfiguration,
                    "Invalid application (client) or directory (tenant) ID.");
            }

            // The keys are kept for 1440 minutes, one day, under a single cache key shared by
            // every tenant lookup. Keys the tenant publishes later stay unknown until this entry
            // expires.
            var signingKeys = CacheUtil.GetOrCreateCachedItem("AADSigningKeys", GetAzureSigningKeys, cacheExpiresAfterMinutes: 1440);

            // The tenant's issuer is accepted under any of these hosts, with or without the v2.0
            // suffix, and any other issuer fails validation.
            var validIssuers = new List<string>
            {
                $"https://login.microsoftonline.com/{app.AppConfig.TenantId}/",
                $"https://login.microsoftonline.com/{app.AppConfig.TenantId}/v2.0",
                $"https://login.windows.net/{app.AppConfig.TenantId}/",
                $"https://login.microsoft.com/{app.AppConfig.TenantId}/",
                $"https://sts.windows.net/{app.AppConfig.TenantId}/"
            };
            var validationParams = new TokenValidationParameters
            {
                ValidAudiences = new[] { app.AppConfig.ClientId },
                ValidIssuers = validIssuers,
                IssuerSigningKeys = signingKeys
            };

            var tokenHandler = new JwtSecurityTokenHandler();
            // Failure is reported only through the exception that ValidateToken throws, and
            // nothing is returned.
            tokenHandler.ValidateToken(aadToken, validationParams, out _);
        }

        private static ICollection<SecurityKey> GetAzureSigningKeys()
        {
            var app = AADConfig.GetApp();
            var openIdConfigurationEndpoint = $"https://login.microsoftonline.com/{app.AppConfig.TenantId}/v2.0/.well-known/openid-configuration";
            var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(openIdConfigurationEndpoint, new OpenIdConnectConfigurationRetriever());
            // Reading .Result blocks the calling thread until the discovery document and its key
            // set have been downloaded.
            return configurationManager.GetConfigurationAsync().Result.SigningKeys;
        }

        public string Create(int personId)
        {
            throw new NotSupportedException();
        }

        public void Invalidate(string token)
        {
            throw new NotSupportedException();
        }
    }
}
