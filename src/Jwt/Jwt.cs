/*
 * Issues and checks HMAC-SHA256 signed JSON Web Tokens. The key is the UTF-8 bytes of a string the
 * caller passes in, and single claim values can be read back from a token. A token made by
 * CreateJWTString passes ValidateJWTSignature only when both calls get the same key string.
 * GetClaim performs no check of its own, so a claim that must be trusted should be read only after
 * validation.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;

namespace Mimerex.AssetWebService.Jwt
{
    public class Jwt
    {
        public static string CreateJWTString(IEnumerable<Claim> claims, TimeSpan? lifespan, string signatureKey)
        {
            // A null lifespan leaves the token without an exp claim, and such tokens still pass
            // ValidateJWTSignature because expiry is not required there.
            DateTime? expiresDate = lifespan == null ? (DateTime?)null : DateTime.UtcNow.Add((TimeSpan)lifespan);
            SigningCredentials signingCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signatureKey)), SecurityAlgorithms.HmacSha256);

            var token = new JwtSecurityToken(claims: claims, expires: expiresDate, signingCredentials: signingCredentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public static bool ValidateJWTSignature(string jwt, string signatureKey)
        {
            var validationParameters = new TokenValidationParameters
            {
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signatureKey)),
                ValidIssuer = "", ValidAudience = "",
                ValidateIssuerSigningKey = false,
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateLifetime = true,
                RequireExpirationTime = false
            };

            var tokenHandler = new JwtSecurityTokenHandler();
            try
            {
                //if invalid throws exception
                tokenHandler.ValidateToken(jwt, validationParameters, out SecurityToken securityToken);
            }
            catch (Exception)
            {
                // Any failure is reported as false rather than thrown, whether the signature is
                // wrong, the expiry has passed or the text is malformed.
                return false;
            }
            return true;
        }

        public static string GetClaim(string jwt, string claimType)
        {
            // This constructor only decodes the header and payload, and no signature or lifetime
            // is checked here.
            var jwtSecurityToken = new JwtSecurityToken(jwt);

            if (jwtSecurityToken.Claims != null)
            {
                // When several claims share the type, the first one wins, and a missing claim
                // gives null.
                Claim claim = jwtSecurityToken.Claims.Where(c => c.Type == claimType).FirstOrDefault();
                return claim?.Value;
            }

            return null;
        }
    }
}
