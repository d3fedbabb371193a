/*
 * Holds process-wide services for the ratings code: the rating store environment and a logger that
 * sends each message to one or more logs. A static constructor runs Init once, before any member
 * is first used. Init picks the setup by whether an HTTP context exists. Inside a web request it
 * registers the "SPP Ratings" event source, logs to both ULS and the Application event log, and
 * loads the production environment. Outside a request it uses the test environment and only the
 * Application event log. GetLobUserIdProvider builds the user-id provider named in that
 * environment through reflection.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.Web;

using Microsoft.MSIT.Ratings.Business;
using Microsoft.MSIT.Ratings.Store;
using Microsoft.Office.Server.Diagnostics;

namespace Microsoft.MSIT.Ratings
{
    public static class Utility
    {
        /// <summary>
        /// Stays null if loading the production environment throws in Init, and
        /// RatingStoreEnvironment then returns null.
        /// </summary>
        private static IRatingStoreEnvironment _ratingStoreEnvironment;
        private static Logger _logger;

        static Utility()
        {
            Init();
        }

        public static IRatingStoreEnvironment RatingStoreEnvironment
        {
            get { return _ratingStoreEnvironment; }
        }

        /// <summary>
        /// Passes the message and its level to _logger, which holds the logs added in Init.
        /// </summary>
        public static void Log(EventLogEntryType eventLogType, string msg)
        {
            WindowsImpersonationContext cxt = null;

            try
            {
                // Force app pool identity for this so write to log will be successfull regardless of
                // user identity impersonated on the thread in the current request
                UseAppPoolIdentity(ref cxt);
                _logger.Write(eventLogType, msg);
            }
            finally
            {
                ReturnToOriginalUser(cxt);
            }
        }

        /// <summary>
        /// Creates a new provider on every call and caches nothing. Assembly.CreateInstance returns
        /// null when the class name isn't found, and the as-cast gives null when the type doesn't
        /// implement ILobUserIdProvider. A caller can therefore receive null without any exception.
        /// Failures while loading the assembly are logged with the message and stack trace, then
        /// rethrown.
        /// </summary>
        public static ILobUserIdProvider GetLobUserIdProvider()
        {
            ILobUserIdProvider provider = null;
            try
            {
                AssemblyName assemblyName = new AssemblyName(RatingStoreEnvironment.LobUserProviderAssemblyName);
                Assembly assembly = Assembly.Load(assemblyName);
                // The true argument makes the class-name lookup case-insensitive.
                provider = assembly.CreateInstance(RatingStoreEnvironment.LobUserProviderClass, true,
                    BindingFlags.CreateInstance, null, null, null, null) as ILobUserIdProvider;
            }
            catch (Exception e)
            {
                Log(EventLogEntryType.Error, String.Format(CultureInfo.InvariantCulture,
                    GlobalStrings.Utility_AssemblyLoadFailure,
                    RatingStoreEnvironment.LobUserProviderAssemblyName, e.Message, e.StackTrace));
                throw;
            }
            return provider;
        }

        /// <summary>
        /// Impersonate with IntPtr.Zero reverts the thread to the process identity. The call is
        /// skipped when the thread already runs as SYSTEM.
        /// </summary>
        public static void UseAppPoolIdentity(ref WindowsImpersonationContext cxt)
        {
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                cxt = WindowsIdentity.Impersonate(IntPtr.Zero);
            }
        }

        /// <summary>
        /// Does nothing on a null context. Otherwise Undo runs first, and Dispose runs even if Undo
        /// throws.
        /// </summary>
        public static void ReturnToOriginalUser(WindowsImpersonationContext cxt)
        {
            try
            {
                if (cxt != null)
                {
                    cxt.Undo();
                }
            }
            finally
            {
                if (cxt != null)
                {
                    cxt.Dispose();
                }
            }
        }

        private static void Init()
        {
            // An exception thrown by InitializeLogging escapes the static constructor, so every
            // later use of Utility fails with TypeInitializationException.
            if (HttpContext.Current != null)
            {
                InitializeLogging();
                try
                {
                    _ratingStoreEnvironment = Store.RatingStoreEnvironment.Instance;
                    Log(EventLogEntryType.Information, GlobalStrings.Utility_EnvInitSuccess);
                }
                catch (Exception ex)
                {
                    // The failure is recorded through PortalLog and then swallowed, so type
                    // initialization still completes with a null environment.
                    PortalLog.LogString("Source: {0}.  {1}.  {2}", "SPP Ratings", EventLogEntryType.Error, ex.ToString());                    
                }
            }
            else
            {
                _ratingStoreEnvironment = TestRSEnvironment.Instance;
                _logger = new Logger();
                _logger.AddLog(new AppEventLog());
            }
        }

        private static void InitializeLogging()
        {
            // Create source in Windows Application Event Log only if it does not exist
            WindowsImpersonationContext cxt = null;
            try
            {
                // Force app pool identity for this so it will work regardless of user identity impersonated 
                // on the thread in the current request
                UseAppPoolIdentity(ref cxt);
                // The check comes first because CreateEventSource throws when the source already
                // exists, so the source is created only when it is missing on the machine.
                if (!EventLog.SourceExists("SPP Ratings"))
                {
                    EventLog.CreateEventSource("SPP Ratings", "Application");
                }
            }
            finally
            {
                ReturnToOriginalUser(cxt);
            }

            _logger = new Logger();
            _logger.AddLog(new ULSLog());
            _logger.AddLog(new AppEventLog());
        }
    }
}
