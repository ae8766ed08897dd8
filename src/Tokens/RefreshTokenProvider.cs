/*
 * Issues refresh tokens that, unlike access tokens, are also stored in dbo.ConnectionToken with a
 * ValidTo time. A token is only accepted while its row exists and has not expired. Every database
 * step opens its own connection, chosen by the current request's host name, and checks the
 * database version before running its statement. This means the code needs a live HttpContext.
 * Expired rows are cleared as a side effect of both Create and Invalidate.
 */
using System;
using System.Security.Claims;
using System.Data.Common;
using Mimerex.API.Common;
using Microsoft.Data.SqlClient;

namespace Mimerex.AssetWebService.Tokens
{
    public class RefreshTokenProvider : ITokenProvider
    {
        public string Create(int personId)
        {
            // The token is signed with the same key as access tokens, but it carries ValidFrom
            // instead of ValidTo. Its lifetime lives only in the database row.
            string token = Jwt.Jwt.CreateJWTString(new[]
                { new Claim("PersonId",personId.ToString()), new Claim("ValidFrom",DateTime.UtcNow.ToString()) },
                null, DbProperty.AssetWebservice_TokenSignatureKey);
            DateTime validTo = GetRefreshTokenExpiration();

            InsertRefreshTokenToDb(token, validTo);
            // Purging after the insert keeps the table from growing with dead rows. The new row is
            // not affected, because its ValidTo is in the future.
            RemoveExpiredTokens();

            return token;
        }

        public void Validate(string token)
        {
            if (!Jwt.Jwt.ValidateJWTSignature(token, DbProperty.AssetWebservice_TokenSignatureKey))//validate signature of JWT
                throw new AmWsException(AmWsException.Type.InvalidExpiredRefreshToken);

            //validate refresh token expiration:
            using (var conn = new SqlConnection(Global.Connection.ConnectionStringHelper.GetConnectionString(System.Web.HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                conn.Open();
                Global.Db.CheckDbVersion(conn);

                // Checking and extending happen in one statement. A matching, unexpired row gets
                // its ValidTo pushed to a full period from now, so the expiry slides on each
                // successful use. For example, with 30 days, a token used on day 20 becomes valid
                // until day 50.
                using (var command = new SqlCommand(
                    "UPDATE dbo.ConnectionToken SET ValidTo = @validTo WHERE Token = @token and ValidTo > GETUTCDATE()",
                    conn))
                {
                    command.Parameters.Add(new SqlParameter("@token", token));
                    command.Parameters.Add(new SqlParameter("@validTo", GetRefreshTokenExpiration()));
                    // Zero rows means the token is unknown, expired or already invalidated. More
                    // than one matching row also throws.
                    if (command.ExecuteNonQuery() != 1)
                        throw new AmWsException(AmWsException.Type.InvalidExpiredRefreshToken);
                }
            }
        }

        public void Invalidate(string token)
        {
            // Expired rows are cleared first, independent of whether the given token exists.
            RemoveExpiredTokens();

            using (var conn = new SqlConnection(Global.Connection.ConnectionStringHelper.GetConnectionString(System.Web.HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                conn.Open();
                Global.Db.CheckDbVersion(conn);

                using (var command = new SqlCommand(
                    "DELETE FROM dbo.ConnectionToken WHERE Token = @token",
                    conn))
                {
                    command.Parameters.Add(new SqlParameter("@token", token));
                    // Deleting a token that is not stored affects no rows and raises no error.
                    command.ExecuteNonQuery();
                }
            }
        }

        private DateTime GetRefreshTokenExpiration()
        {
            // The lifetime is a whole number of days from the configured property, counted from
            // the current UTC time.
            return DateTime.UtcNow.Add(new TimeSpan(DbProperty.AssetWebservice_RefreshTokenValidityDays, 0, 0, 0));
        }

        private void InsertRefreshTokenToDb(string token, DateTime validTo)
        {
            using (var conn = new SqlConnection(Global.Connection.ConnectionStringHelper.GetConnectionString(System.Web.HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                conn.Open();
                Global.Db.CheckDbVersion(conn);

                using (var command = new SqlCommand(
                    "INSERT INTO dbo.ConnectionToken (Token, ValidTo) VALUES (@token, @validTo)",
                    conn))
                {
                    command.Parameters.Add(new SqlParameter("@token", token));
                    command.Parameters.Add(new SqlParameter("@validTo", validTo));
                    command.ExecuteNonQuery();
                }
            }
        }

        private void RemoveExpiredTokens()
        {
            // The row is compared against GETUTCDATE(), which is consistent with the UTC values
            // written by Create and Validate.
            using (var conn = new SqlConnection(Global.Connection.ConnectionStringHelper.GetConnectionString(System.Web.HttpContext.Current.Request.Url.DnsSafeHost)))
            {
                conn.Open();
                Global.Db.CheckDbVersion(conn);

                using (var command = new SqlCommand(
                    "DELETE FROM dbo.ConnectionToken WHERE ValidTo < GETUTCDATE()",
                      conn))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
