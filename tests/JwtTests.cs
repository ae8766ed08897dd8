/*
 * Checks the Jwt helper's round trip: a token made with a key validates with that same key and
 * yields its claims. A token checked with another key, a swapped payload, an expiry in the past or
 * a string with no token shape fails validation, and a key under 128 bits cannot sign at all.
 */
using System;
using System.Security.Claims;
using Xunit;
using JwtToken = Mimerex.AssetWebService.Jwt.Jwt;

namespace Mimerex.AssetWebService.Tests
{
    public class JwtTests
    {
        /// <summary>
        /// At 37 characters this key is well over the 128-bit minimum that the last test enforces.
        /// </summary>
        const string Key = "a signature key of more than 128 bits";

        [Fact]
        public void ATokenIsValidWithItsKeyAndCarriesItsClaims()
        {
            var token = JwtToken.CreateJWTString(new[] { new Claim("personId", "42") }, TimeSpan.FromMinutes(5), Key);

            Assert.True(JwtToken.ValidateJWTSignature(token, Key));
            Assert.Equal("42", JwtToken.GetClaim(token, "personId"));
            Assert.Null(JwtToken.GetClaim(token, "missing"));
        }

        [Fact]
        public void AChangedOrExpiredTokenIsRefused()
        {
            var token = JwtToken.CreateJWTString(new[] { new Claim("personId", "42") }, null, Key);
            var other = JwtToken.CreateJWTString(new[] { new Claim("personId", "43") }, null, Key);
            var parts = token.Split('.');
            // Puts the second token's payload between the first token's header and signature, so
            // the signature no longer matches the content it covers.
            var tampered = parts[0] + "." + other.Split('.')[1] + "." + parts[2];
            // A lifetime of minus ten minutes puts the expiry in the past at the moment of
            // creation.
            var expired = JwtToken.CreateJWTString(new Claim[0], TimeSpan.FromMinutes(-10), Key);

            Assert.True(JwtToken.ValidateJWTSignature(token, Key));
            Assert.False(JwtToken.ValidateJWTSignature(token, Key + " but another"));
            Assert.False(JwtToken.ValidateJWTSignature(tampered, Key));
            Assert.False(JwtToken.ValidateJWTSignature(expired, Key));
            Assert.False(JwtToken.ValidateJWTSignature("not a token", Key));
        }

        [Fact]
        public void AKeyShorterThan128BitsCannotSign()
        {
            Assert.ThrowsAny<Exception>(() => JwtToken.CreateJWTString(new Claim[0], null, "short"));
        }
    }
}
