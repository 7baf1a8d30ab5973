/*
 * Keeps one shared UCMA CollaborationPlatform and a cache of signed-in UserEndpoint objects keyed
 * by SIP address. GetEndpoint is the entry point: it returns a cached endpoint, or it starts the
 * platform if needed, builds settings, creates and establishes a new endpoint, and caches it.
 * StartPlatform terminates and discards any cached endpoints before it creates a new platform,
 * then sets the started flag that CreateUserEndpoint waits on. Shutdown terminates the cached
 * endpoints, empties the cache and shuts the platform down, which clears the flag so a later
 * GetEndpoint starts a fresh platform. All state is static and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AsyncExtensions;
using Microsoft.Rtc.Signaling;

using log4net;

namespace PresenceService
{
    public static class LyncConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null until StartPlatform creates a platform, and set back to null only after
        /// ShutdownPlatform succeeds.
        /// </summary>
        private static CollaborationPlatform CollabPlatform { get; set; }
        const SipTransportType TransportType = SipTransportType.Tls;
        /// <summary>
        /// Read only when StartPlatform builds the platform settings, so a change takes effect on
        /// the next platform start.
        /// </summary>
        public static string ApplicationName = "QueueBot";

        /// <summary>
        /// Keyed by the sipUri given to GetEndpoint, while ShutdownEndpoint removes by the
        /// endpoint's OwnerUri, so removal finds the entry only when those two strings are equal.
        /// </summary>
        private static readonly ConcurrentDictionary<string, UserEndpoint> UserEndpoints = new ConcurrentDictionary<string, UserEndpoint>();

        /// <summary>
        /// Volatile so the polling loop in CreateUserEndpoint sees a change made on another thread;
        /// it becomes true only after StartupAsync completes and false only after ShutdownAsync
        /// completes.
        /// </summary>
        private static volatile bool _isPlatformStarted;

        /// <summary>
        /// An empty sipUri throws before the try block, but failures inside it, including argument
        /// errors from CreateUserSettings and the wrapped exceptions from EstablishUserEndpoint,
        /// are logged and turned into a null result, and nothing is cached.
        /// </summary>
        public static async Task<UserEndpoint> GetEndpoint(string sipUri, string serverFQDN, string username, string password, string domain)
        {
            if (string.IsNullOrEmpty(sipUri))
            {
                throw new ArgumentNullException("sipUri");
            }

            UserEndpoint endpoint = null;

            try
            {
                // A cache hit skips all platform and sign-in work.
                if (UserEndpoints.TryGetValue(sipUri, out endpoint))
                    return endpoint;

                // Starts the platform again when it has been shut down; a no-op while it runs.
                await StartPlatform();
                var settings = CreateUserSettings(sipUri, serverFQDN, username, password, domain);
                endpoint = CreateUserEndpoint(settings);
                // CreateUserEndpoint yields null only when the UserEndpoint constructor throws.
                if (endpoint == null)
                    return null;

                await EstablishUserEndpoint(endpoint);
                if (UserEndpoints.TryAdd(sipUri, endpoint))
                {
                    return endpoint;
                }
                // Another caller added an endpoint for the same address while this one was being
                // established, so the cached one is returned and this newly established endpoint
                // is terminated, not stored.
                await endpoint.TerminateAsync();
                // Replaces the local endpoint with the cached one; if that entry was removed in
                // the meantime, the result is null.
                UserEndpoints.TryGetValue(sipUri, out endpoint);
            }
            catch (ThreadAbortException)
            {
                Log.Debug("Thread aborted - GetEndpoint()");
                //Ignore thread abort  which can be signalled due to authentication issue
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return null;
            }
            return endpoint;
        }

        /// <summary>
        /// Every argument must be non-null and non-empty; otherwise ArgumentNullException names the
        /// first bad one. The credential is built from username, password and domain, and automatic
        /// presence publication is switched on.
        /// </summary>
        public static UserEndpointSettings CreateUserSettings(string sipUri, string serverFQDN, string username, string password, string domain)
        {
            if (string.IsNullOrEmpty(sipUri))
            {
                throw new ArgumentNullException("sipUri");
            }
            if (string.IsNullOrEmpty(serverFQDN))
            {
                throw new ArgumentNullException("serverFQDN");
            }
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }
            if (string.IsNullOrEmpty(domain))
            {
                throw new ArgumentNullException("domain");
            }

            var userEndpointSettings = new UserEndpointSettings(sipUri, serverFQDN)
            {
                Credential = new NetworkCredential(username, password, domain),
                AutomaticPresencePublicationEnabled = true
            };

            return userEndpointSettings;
        }

        public static UserEndpoint CreateUserEndpoint(UserEndpointSettings userEndpointSettings)
        {
            if (userEndpointSettings == null)
            {
                throw new ArgumentNullException("userEndpointSettings");
            }

            // Wait for LyncConnection.CollabPlatform to start up.
            while ( !_isPlatformStarted )
            {
                Thread.Sleep(10);
            }

            try
            {
                // Constructing the endpoint does not sign it in; EstablishUserEndpoint does that.
                var userEndpoint = new UserEndpoint(CollabPlatform, userEndpointSettings);

                return userEndpoint;
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return null;
            }
        }


        /// <summary>
        /// Returns at once when the platform is already started. Otherwise it terminates endpoints
        /// left from an earlier platform, creates a platform with ApplicationName over TLS and
        /// starts it. On failure it logs and returns without setting the flag, so the next call
        /// tries again.
        /// </summary>
        public static async Task StartPlatform()
        {
            if (_isPlatformStarted)
            {
                return;
            }

            try
            {
                if (UserEndpoints.Any())
                {
                    // Enumerating a ConcurrentDictionary while ShutdownEndpoint removes entries
                    // does not throw.
                    foreach (var userEndpoint in UserEndpoints)
                    {
                        await ShutdownEndpoint(userEndpoint.Value);
                    }
                    UserEndpoints.Clear();
                }

                var clientPlatformSettings = new ClientPlatformSettings(ApplicationName, TransportType);
                CollabPlatform = new CollaborationPlatform(clientPlatformSettings);

                await CollabPlatform.StartupAsync();
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return;
            }
            Log.Info("Platform started...");
            // Set only after StartupAsync succeeds, which releases any thread waiting in
            // CreateUserEndpoint.
            _isPlatformStarted = true;
            UnhandledExceptionManager.VerifyAndIgnoreUnhandledThreadPoolException += UnhandledUCMAError;
        }

        /// <summary>
        /// Returning true marks the UCMA thread-pool exception as handled after it is logged.
        /// </summary>
        static bool UnhandledUCMAError(Exception ex, WaitCallback method, object state)
        {
            Log.Error("Exception in " + ex.TargetSite.Name, ex);
            return true;
        }
        /// <summary>
        /// Starts the platform if needed, then signs the endpoint in. Each failure is logged and
        /// thrown again as the same exception type with a new message and the original as
        /// InnerException. The specific catches come before the final RealTimeException catch,
        /// which takes any other real-time failure.
        /// </summary>
        public static async Task EstablishUserEndpoint(UserEndpoint userEndpoint)
        {
            if (userEndpoint == null)
            {
                throw new ArgumentNullException("userEndpoint");
            }
            if (!_isPlatformStarted)
            {
                await StartPlatform();
            }
            try
            {
                await userEndpoint.EstablishAsync();
            }
            catch (AuthenticationException authEx)
            {
                string errorMsg;

                // A 401 response from the server selects the invalid-credentials message, which
                // also points to clock skew.
                if (authEx.ResponseData != null && authEx.ResponseData.ResponseCode == 401)
                {
                    errorMsg = "Invalid credentials used to log in " + userEndpoint.OwnerUri +
                                 ".  Possible time mismatch between QueueManager server and Lync Front-end pool.";
                    Log.Error(errorMsg);
                }
                else if (authEx.ErrorCode == unchecked((Int32)0x8009030C))
                {
                    errorMsg = "Logon was denied for " + userEndpoint.OwnerUri + ". Check that the credentials are correct and the account is Lync-enabled.";
                    Log.Error(errorMsg);
                }
                else if (authEx.FailureReason == AuthenticationFailureReason.AuthenticationFailed)
                {
                    errorMsg = "Unable to authenticate using credential for domain " + userEndpoint.Credential.Domain;
                    Log.Error(errorMsg);
                    Log.Error("Exception in " + authEx.TargetSite.Name, authEx);
                }
                else
                {
                    errorMsg = authEx.Message;
                    Log.Error("Exception in " + authEx.TargetSite.Name, authEx);
                }
                // Callers see the chosen message; the server's original details remain in
                // InnerException.
                throw new AuthenticationException(errorMsg, authEx);
            }
            catch (OperationTimeoutException otx)
            {
                var errorMsg = "Timeout encountered logging in endpoint " + userEndpoint.OwnerUri;
                Log.Error(errorMsg);
                throw new OperationTimeoutException(errorMsg, otx);
            }
            catch (ConnectionFailureException connFailEx)
            {
                Log.Error("Exception in " + connFailEx.TargetSite.Name, connFailEx);
                throw new ConnectionFailureException("Connection failure", connFailEx);
            }
            catch (InvalidOperationException iOpEx)
            {
                Log.Error("Exception in " + iOpEx.TargetSite.Name, iOpEx);
                throw new InvalidOperationException("Invalid endpoint state", iOpEx);
            }
            catch (TlsFailureException tlsEx)
            {
                // Stays empty when there is no certificate or reading it fails; the empty catch
                // stops that failure from replacing the TLS error being reported.
                var certInfo = "";
                if (tlsEx.RemoteCertificate != null)
                {
                    try { certInfo = String.Format("Issuer: {0}\n\tSubject: {1}", tlsEx.RemoteCertificate.Issuer, tlsEx.RemoteCertificate.Subject); }
                    catch { }
                }
                Log.ErrorFormat("{0}\n\t{1}\n\t{2}\n\t{3}", tlsEx.Message, tlsEx.FailureReason, tlsEx.RemoteEndpoint, certInfo);
                throw new TlsFailureException("TLS failure", tlsEx);
            }
            catch (RegisterException rex)
            {
                Log.Error("Exception in " + rex.TargetSite.Name, rex);
                throw new RegisterException("Registering Endpoint failed", rex);
            }
            catch (OperationFailureException ofex)
            {
                Log.Error("Exception in " + ofex.TargetSite.Name, ofex);
                throw new OperationFailureException("Unable to register endpoint", ofex);
            }
            catch (RealTimeException rtex)
            {
                Log.Error("Exception in " + rtex.TargetSite.Name, rtex);
                throw new RealTimeException("Real-time error: " + rtex.Message, rtex);
            }
            Log.InfoFormat("Endpoint established {0}...", userEndpoint.OwnerUri);
        }

        /// <summary>
        /// Does nothing when no platform exists. Failures are logged and not rethrown, and in that
        /// case the started flag stays true.
        /// </summary>
        static async Task ShutdownPlatform()
        {
            if (CollabPlatform == null)
            {
                return;
            }
            try
            {
                await CollabPlatform.ShutdownAsync();
                // Cleared only after a successful shutdown; on failure the old platform reference
                // is kept. The flag is cleared with it, so the platform can start again.
                CollabPlatform = null;
                _isPlatformStarted = false;
                Log.Info("The platform is now shut down.");
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
            }
        }

        /// <summary>
        /// Null is ignored. Only an Established endpoint is terminated, and TerminateAsync sits
        /// outside the try, so its exceptions reach the caller. The cache entry is removed whether
        /// or not termination happened.
        /// </summary>
        public static async Task ShutdownEndpoint(UserEndpoint userEndpoint)
        {
            if (userEndpoint == null)
            {
                return;
            }

            if (userEndpoint.State == LocalEndpointState.Established)
            {
                Log.Info("Shutting down endpoint for " + userEndpoint.OwnerUri);
                await userEndpoint.TerminateAsync();
            }
            try
            {
                UserEndpoints.TryRemove(userEndpoint.OwnerUri, out _);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
            }

        }

        /// <summary>
        /// Errors from any step are logged and never reach the caller.
        /// </summary>
        public static async Task Shutdown()
        {
            try
            {
                Log.Info("Terminating cached endpoints");
                // The snapshot keeps the loop independent of the removals ShutdownEndpoint makes.
                var userEndpoints = UserEndpoints.ToList();
                foreach (var userEndpoint in userEndpoints)
                {
                    // A failure on one endpoint is logged and the loop moves on, so the others are
                    // still terminated.
                    try
                    {
                        await ShutdownEndpoint(userEndpoint.Value);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in " + e.TargetSite.Name, e);
                    }
                }
                // Drops entries whose OwnerUri did not match their key, or whose termination threw
                // before removal.
                UserEndpoints.Clear();
                
                // Runs after the endpoints are terminated, so none are left signed in on a
                // platform that is shutting down.
                await ShutdownPlatform();
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return;
            }
        }
    }
}
