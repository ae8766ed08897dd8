/*
 * Issues and checks short-lived signed access tokens that carry the person id and an expiry time,
 * with nothing kept on the server. Validate checks the signature against the same configured key
 * used by Create, then checks the embedded expiry. Invalidate is not supported, so an access token
 * stays usable until its ValidTo passes.
 */
using System;
using System.Security.Claims;
using System.Data.Common;
using Mimerex.API.Common;
using Microsoft.Data.SqlClient;

namespace Mimerex.AssetWebService.Tokens
{
    public class AccessTokenProvider : ITokenProvider
    {
        public string Create(int personId)
        {
            // ValidTo is the current UTC time plus the configured minutes. For example, with 15
            // minutes, a token made at 10:00 UTC carries 10:15.
            return Jwt.Jwt.CreateJWTString(new[] { new Claim("PersonId", personId.ToString()), new Claim("ValidTo", DateTime.UtcNow.Add(new TimeSpan(0, DbProperty.AssetWebservice_AccessTokenValidityMinutes, 0)).ToString()) },
                null, DbProperty.AssetWebservice_TokenSignatureKey);
        }

        public void Invalidate(string token)
        {
            throw new NotSupportedException();
        }

        public void Validate(string token)
        {
            if (!Jwt.Jwt.ValidateJWTSignature(token, DbProperty.AssetWebservice_TokenSignatureKey))//validate signature of the token
                throw new AmWsException(AmWsException.Type.InvalidExpiredAccessToken);

            // A missing ValidTo claim is treated like an expired token and throws the same
            // exception type.
            if (DateTime.Parse((Jwt.Jwt.GetClaim(token, "ValidTo") ?? throw new AmWsException(AmWsException.Type.InvalidExpiredAccessToken))) < DateTime.UtcNow) //validate token expiration
                throw new AmWsException(AmWsException.Type.InvalidExpiredAccessToken);
        }
    }
}
