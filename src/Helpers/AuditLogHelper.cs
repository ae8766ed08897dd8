/*
 * Writes audit records for login attempts. The success and failure entry points differ only in the
 * message type they pass to LogLogin, which puts the login into a fresh system block with a fixed
 * application name and then logs the record.
 */
using System.Collections.Generic;
using Mimerex.API.Common;

namespace Mimerex.AssetWebService.Helpers
{
    public class AuditLogHelper
    {
        public static void LogSuccessfulLogin(string login, string authenticationMode)
        {
            LogLogin(AuditLog.MessageType.UserLogin, login, authenticationMode);
        }

        public static void LogUnsuccessfulLogin(string login, string authenticationMode)
        {
            LogLogin(AuditLog.MessageType.UserLoginFailed, login, authenticationMode);
        }

        private static void LogLogin(AuditLog.MessageType messageType, string login, string authenticationMode)
        {
            var systemFields = AuditLog.CreateSystemBlockModel();
            systemFields.CurrentUserLogin = login;
            systemFields.Application = "MIMEREX Asset Management Console";

            // The authentication mode is the only detail entry, stored under one fixed key.
            AuditLog.LogAuditRecord(messageType, new SortedDictionary<string, string>()
                {
                    { "Authentication mode", authenticationMode }
                },
                systemFields);
        }
    }
}
