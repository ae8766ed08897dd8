/*
 * Connects the shared API library to this web service: InitAPI registers providers that the
 * library asks for connections, transactions, the current person, caches and background job
 * clients. Per-call state is one ApiCallContext kept in the remoting CallContext under a fixed
 * key. SetApiContext fills it, and the connection provider hands out its connection and
 * transaction and queues after-commit actions on it. OnCommit or OnRollback then clears the
 * transaction and runs or drops those actions. Without a context, providers open new connections
 * chosen by the current request's host name and use the system person as the user, so provider
 * calls that read the host need a live HTTP request.
 */
using Mimerex.API.Common;
using Mimerex.API.Context;
using Mimerex.API.Model;
using Mimerex.API.Model.Rights;
using Mimerex.API.Setting;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.Global.Connection;
using Hangfire;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.Caching;
using System.Runtime.Remoting.Messaging;
using System.Web;

namespace Mimerex.AssetWebService
{
    public static class ApiUtils
    {
        private const string CallContextKey = "WsToApiCallContext";

        /// <summary>
        /// Reuses an existing context so that actions already queued by RegisterAfterCommitAction
        /// survive, while connection, transaction and user are overwritten. Passing all nulls, as
        /// Computer.Create does, sends the providers back to their fallbacks.
        /// </summary>
        public static void SetApiContext(SqlConnection conn, SqlTransaction trans, int? currentUser)
        {
            var context = GetContext() ?? new ApiCallContext();
            context.Connection = conn;
            context.Transaction = trans;
            context.CurrentPerson = currentUser;
            SetContext(context);
        }

        public static void OnCommit()
        {
            var context = GetContext();
            if (context != null)
            {
                // The connection stays in the context, so library calls after the commit still use
                // it, but without a transaction.
                context.Transaction = null;

                // Actions are taken off the context before they run, so a later commit does not
                // run them again when one throws, and an action queued while they run is kept.
                var afterCommitAction = context.AfterCommitAction;
                context.AfterCommitAction = null;
                SetContext(context);
                afterCommitAction?.Invoke();
            }
        }

        /// <summary>
        /// Queued actions are dropped without running, so work registered during a rolled-back
        /// transaction never runs.
        /// </summary>
        public static void OnRollback()
        {
            var context = GetContext();
            if (context != null)
            {
                context.Transaction = null;
                context.AfterCommitAction = null;
                SetContext(context);
            }
        }


        /// <summary>
        /// Must run before the library is used, since the providers below are only reachable
        /// through these ProviderSetting assignments; the host-keyed cache provider is registered
        /// only in multitenant mode.
        /// </summary>
        public static void InitAPI()
        {
            API.Setting.LibraryLifecycle.Init();
            ProviderSetting.ConnectionProvider = new WebServiceConnectionProvider();
            ProviderSetting.ApplicationContextProvider = new ApplicationContextProvider();
            ProviderSetting.WebServiceAuthenticationProvider = AADConfig.GetApiAuthProvider();
            ProviderSetting.BackgroundJobClientProvider = new BackgroundJobClientProvider();

            if (Multitenant.IsEnabled)
            {
                ProviderSetting.CacheProvider = new WebServiceCacheProvider();
            }
        }

        public static void DisposeAPI()
        {
            API.Setting.LibraryLifecycle.DisposeLibrary();
        }

        /// <summary>
        /// The as cast yields null both when nothing was stored and when the slot holds another
        /// type.
        /// </summary>
        private static ApiCallContext GetContext()
        {
            return CallContext.GetData(CallContextKey) as ApiCallContext;
        }

        private static void SetContext(ApiCallContext context)
        {
            CallContext.SetData(CallContextKey, context);
        }

        private class ApplicationContextProvider : IApplicationContextProvider
        {
            public int PersonSystemId
            {
                get
                {
                    // The system person is looked up once and cached under PersonSystemId; the
                    // lookup opens its own connection, outside any context transaction.
                    return CacheUtil.GetOrCreateCachedItem("PersonSystemId", () => {
                        return GetSystemPersonId();
                    }, 1440, 0, true);
                }
            }

            public string GetApplicationName()
            {
                return "MIMEREX Asset Management WebService";
            }

            /// <summary>
            /// A missing context or a null user, e.g. after SetApiContext(conn, trans, null), falls
            /// back to the system person.
            /// </summary>
            public int GetCurrentPersonId()
            {
                int? currentPerson = GetContext()?.CurrentPerson;

                if (currentPerson == null)
                {
                    return PersonSystemId;
                }

                return (int)currentPerson;
            }

            public string GetDatabaseName()
            {
                return ConnectionStringHelper.GetDatabaseName(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost));
            }

            public string GetOrganization()
            {
                return Multitenant.GetCurrentOrganizationName(HttpContext.Current.Request.Url.DnsSafeHost) ?? string.Empty;
            }

            public int GetSystemPersonId()
            {
                using (var conn = new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
                {
                    conn.Open();
                    return Person.GetSystem(conn, null).Id;
                }
            }

            /// <summary>
            /// Reverse-resolves the client address. A null address or a failed lookup throws and is
            /// caught, and the request's UserHostName is returned instead.
            /// </summary>
            public string GetUserComputerName()
            {
                HttpContext context = HttpContext.Current;
                try
                {
                    return Dns.GetHostEntry(context?.Request.UserHostAddress)?.HostName;
                }
                catch (Exception)
                {
                    return context?.Request.UserHostName;
                }
            }

            public string GetUserIPAddress()
            {
                return HttpContext.Current?.Request.UserHostAddress;
            }

            public string GetConnectionString()
            {
                return ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost);
            }
        }

        private class WebServiceConnectionProvider : IDbConnectionProvider
        {
            /// <summary>
            /// The context's connection comes first; otherwise a new, unopened connection for this
            /// request's host is returned.
            /// </summary>
            public System.Data.IDbConnection GetDbConnection()
            {
                return GetContext()?.Connection
                    ?? new SqlConnection(ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost));
            }

            public System.Data.IDbTransaction GetDbTransaction()
            {
                return GetContext()?.Transaction;
            }

            /// <summary>
            /// Actions join one multicast delegate, so OnCommit runs them in registration order;
            /// with no context, a new one is created just to hold them.
            /// </summary>
            public void RegisterAfterCommitAction(Action commitAction)
            {
                var context = GetContext() ?? new ApiCallContext();
                context.AfterCommitAction += commitAction;
                SetContext(context);
            }

            /// <summary>
            /// Disposes only when the context holds no connection, leaving a context connection to
            /// whoever set it with SetApiContext.
            /// </summary>
            public void ReleaseConnection(System.Data.IDbConnection connection)
            {
                if (GetContext()?.Connection == null) connection.Dispose();
            }

            public void TransactionCreated(System.Data.IDbTransaction transaction)
            {
                //do nothing
            }

            public void TransactionEnded()
            {
                //do nothing
            }
        }

        private class ApiCallContext
        {
            public SqlConnection Connection { get; set; } = null;
            public SqlTransaction Transaction { get; set; } = null;
            public Action AfterCommitAction { get; set; } = null;
            public int? CurrentPerson { get; set; } = null;
        }

        private class WebServiceCacheProvider : ICacheProvider
        {
            private static ConcurrentDictionary<string, MemoryCache> CacheMap = new ConcurrentDictionary<string, MemoryCache>();

            /// <summary>
            /// Keeps one MemoryCache per lower-cased host, named after that host, so each tenant's
            /// cached items stay apart for the life of the static map.
            /// </summary>
            public MemoryCache GetCache()
            {
                string dnsSafeHost = HttpContext.Current.Request.Url.DnsSafeHost.ToLower();

                return CacheMap.GetOrAdd(dnsSafeHost, (d) => new MemoryCache(d));
            }
        }

        private class BackgroundJobClientProvider : IBackgroundJobClientProvider
        {
            private static readonly ConcurrentDictionary<string, Func<IBackgroundJobClient>> ClientMap = new ConcurrentDictionary<string, Func<IBackgroundJobClient>>();

            /// <summary>
            /// Keeps one client factory per lower-cased host, built from that host's connection
            /// string; under a race, GetOrAdd may build more than one but keeps only one.
            /// </summary>
            public Func<IBackgroundJobClient> GetProvider()
            {
                string domain = HttpContext.Current.Request.Url.DnsSafeHost.ToLower();

                return ClientMap.GetOrAdd(domain, (d) => API.Setting.Hangfire.MimerexBackgroundJob.MimerexBackgroundJobClientFactory.Invoke(ConnectionStringHelper.GetConnectionString(domain)));
            }
        }
    }
}
