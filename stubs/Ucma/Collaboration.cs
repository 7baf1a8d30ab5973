// Stand-in for UCMA's Microsoft.Rtc.Collaboration: the platform, the user endpoint and its sign-in
// against the stand-in server's directory (LyncServer).
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    public class ClientPlatformSettings
    {
        /// <summary>
        /// The transportType argument is ignored here; UCMA uses it to choose the signaling
        /// transport.
        /// </summary>
        public ClientPlatformSettings(string applicationName, SipTransportType transportType)
        {
            if (string.IsNullOrEmpty(applicationName))
            {
                throw new ArgumentNullException(nameof(applicationName));
            }
        }
    }

    public class CollaborationPlatform
    {
        public CollaborationPlatform(ClientPlatformSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
        }

        internal bool IsStarted { get; private set; }

        internal void Startup()
        {
            if (IsStarted)
            {
                throw new InvalidOperationException("The platform is already started.");
            }
            IsStarted = true;
        }

        internal void Shutdown()
        {
            IsStarted = false;
        }
    }

    public class UserEndpointSettings
    {
        public UserEndpointSettings(string ownerUri, string serverFqdn)
        {
            OwnerUri = ownerUri;
            ServerFqdn = serverFqdn;
        }

        public string OwnerUri { get; }

        public string ServerFqdn { get; }

        public NetworkCredential Credential { get; set; }

        /// <summary>
        /// This stub stores the flag but never reads it, whereas in UCMA true makes the endpoint
        /// publish its own presence.
        /// </summary>
        public bool AutomaticPresencePublicationEnabled { get; set; }
    }

    public enum LocalEndpointState
    {
        Idle,
        Establishing,
        Established,
        Reconnecting,
        Terminating,
        Terminated
    }

    public class LocalEndpointStateChangedEventArgs : EventArgs
    {
        public LocalEndpointStateChangedEventArgs(LocalEndpointState state)
        {
            State = state;
        }

        public LocalEndpointState State { get; }
    }

    public class UserEndpoint
    {
        private readonly CollaborationPlatform _platform;
        private readonly UserEndpointSettings _settings;

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
        {
            _platform = platform ?? throw new ArgumentNullException(nameof(platform));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            PresenceServices = new PresenceServices(this);
        }

        public string OwnerUri => _settings.OwnerUri;

        public NetworkCredential Credential => _settings.Credential;

        public LocalEndpointState State { get; private set; }

        public PresenceServices PresenceServices { get; }

        public event EventHandler<LocalEndpointStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Signs in when the server and the credential match the directory; a failed sign-in
        /// leaves the endpoint terminated.
        /// </summary>
        internal void Establish()
        {
            if (!_platform.IsStarted || State != LocalEndpointState.Idle)
            {
                throw new InvalidOperationException($"The endpoint cannot be established in state {State} on a platform that is {(_platform.IsStarted ? "started" : "not started")}.");
            }
            SetState(LocalEndpointState.Establishing);
            // Sign-in is checked against directory.xml with no network exchange, unlike UCMA,
            // which registers with the server at ServerFqdn.
            var server = LyncServer.Load();
            if (!string.Equals((string)server.Attribute("fqdn"), _settings.ServerFqdn, StringComparison.OrdinalIgnoreCase))
            {
                SetState(LocalEndpointState.Terminated);
                throw new ConnectionFailureException($"Unable to connect to {_settings.ServerFqdn}.", null);
            }
            var user = LyncServer.FindUser(server, OwnerUri);
            var credential = Credential ?? new NetworkCredential();
            if (user == null
                || (string)user.Attribute("userName") != credential.UserName
                || (string)user.Attribute("password") != credential.Password
                || !string.Equals((string)user.Attribute("domain"), credential.Domain, StringComparison.OrdinalIgnoreCase))
            {
                SetState(LocalEndpointState.Terminated);
                throw new AuthenticationException($"The server refused the credential for {OwnerUri}.", null)
                {
                    ResponseData = new SipResponseData(401),
                    FailureReason = AuthenticationFailureReason.AuthenticationFailed
                };
            }
            SetState(LocalEndpointState.Established);
        }

        internal void Terminate()
        {
            if (State == LocalEndpointState.Terminated)
            {
                return;
            }
            // Here Terminating and Terminated follow each other at once, with none of the server
            // exchange UCMA performs.
            SetState(LocalEndpointState.Terminating);
            SetState(LocalEndpointState.Terminated);
        }

        /// <summary>
        /// StateChanged is raised on a thread-pool thread, not the caller's.
        /// </summary>
        private void SetState(LocalEndpointState state)
        {
            State = state;
            var handler = StateChanged;
            if (handler != null)
            {
                UnhandledExceptionManager.QueueUserWorkItem(_ => handler(this, new LocalEndpointStateChangedEventArgs(state)), null);
            }
        }
    }

    public delegate bool UnhandledThreadPoolExceptionHandler(Exception exception, WaitCallback method, object state);

    public static class UnhandledExceptionManager
    {
        public static event UnhandledThreadPoolExceptionHandler VerifyAndIgnoreUnhandledThreadPoolException;

        /// <summary>
        /// An exception from the callback is dropped when a handler returns true, else rethrown.
        /// </summary>
        internal static void QueueUserWorkItem(WaitCallback callback, object state)
        {
            ThreadPool.QueueUserWorkItem(s =>
            {
                try
                {
                    callback(s);
                }
                catch (Exception e)
                {
                    var handlers = VerifyAndIgnoreUnhandledThreadPoolException?.GetInvocationList().Cast<UnhandledThreadPoolExceptionHandler>();
                    if (handlers == null || !handlers.Any(h => h(e, callback, s)))
                    {
                        throw;
                    }
                }
            }, state);
        }
    }
}
