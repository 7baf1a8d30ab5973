/*
 * Runs as a Windows service that hosts an OWIN web app under /WebPresence on ports 80 and 443, and
 * keeps one user endpoint signed in. Start brings up the web host first, then blocks until the
 * endpoint is established. End sets a shutdown flag, disposes the host, then shuts down the
 * endpoint and the connection. A static semaphore keeps creation and teardown of the shared static
 * endpoint from overlapping. A state-change handler signs in again whenever the endpoint
 * terminates, unless the service is stopping.
 */
#region

using System;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Owin.Hosting;
using Microsoft.Rtc.Collaboration;

#endregion

namespace PresenceService
{
    public class PresenceService : ServiceBase
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IDisposable _webhost;

        /// <summary>
        /// A one-slot SemaphoreSlim rather than a lock, because it is held across awaits; being
        /// static, it is shared by every instance.
        /// </summary>
        private static readonly SemaphoreSlim RestartLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The pause between failed reconnect attempts in LyncEndpointOnStateChanged.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// This is null before the first sign-in and after ShutDownEndpoint.
        /// </summary>
        public static UserEndpoint LyncEndpoint { get; private set; }
        private bool ShuttingDown { get; set; }
        /// <summary>
        /// True only while StandupLyncEndpoint is past its early-return check and before its
        /// finally block.
        /// </summary>
        public static bool ConnectingEndpoint { get; private set; }

        #region Constructor/Destructor

        public PresenceService()
        {
            InitializeComponent();
        }

        #endregion Constructor/Destructor

        #region ServiceBase Members

        protected override void OnStart(string[] args)
        {
            Start();
        }

        protected override void OnStop()
        {
            End();
        }

        #endregion ServiceBase Members

        #region Start/End Methods

        public void Start()
        {
            // From here on, any unhandled exception in the app domain is logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            StartOptions options = new StartOptions();
            // The "+" wildcard binds every host name on that port and path.
            options.Urls.Add("http://+:80/WebPresence");
            options.Urls.Add("https://+:443/WebPresence");
            try
            {
                // Startup failures reach this point wrapped in TargetInvocationException, so the
                // inner exception is examined.
                _webhost = WebApp.Start<Startup>(options);
            }
            catch (TargetInvocationException ex)
            {
                // A sharing-violation error code means another process already holds these ports;
                // it is turned into a readable message, and any other failure is rethrown
                // unchanged.
                if (ex.InnerException is System.Net.HttpListenerException listenerException &&
                    listenerException.ErrorCode == WinErrors.ERROR_SHARING_VIOLATION)
                {
                    throw new InvalidOperationException("There is another application currently bound as a webserver on the ports used by Chime.\r\n" +
                                                        "Common culprits are another instance of Chime, or the Skype desktop client (Consumer Skype, not Skype for Business)", ex);
                }
                throw;
            }

            // Blocks OnStart until sign-in completes; a failure surfaces here as an
            // AggregateException.
            StandupLyncEndpoint().Wait();
        }

        private async Task StandupLyncEndpoint()
        {
            await RestartLock.WaitAsync();
            try
            {
                // Repeated calls do nothing while a live endpoint exists; a terminated one falls
                // through and is replaced.
                if ((LyncEndpoint != null) && (LyncEndpoint.State != LocalEndpointState.Terminated))
                    return;

                ConnectingEndpoint = true;
                UserEndpointSettings settings;
                // The settings are read under their lock, so a reload cannot empty them midway.
                lock (XmlConfigurationManager.AppSettings)
                {
                    settings = LyncConnection.CreateUserSettings(
                        XmlConfigurationManager.AppSettings["presenceUserSip"],
                        XmlConfigurationManager.AppSettings["LyncServerUrl"],
                        XmlConfigurationManager.AppSettings["presenceUserName"],
                        new SimplerAES().TryDecrypt(XmlConfigurationManager.AppSettings["presenceUserPW"]),
                        XmlConfigurationManager.AppSettings["presenceUserDomain"]
                        );
                }

                LyncEndpoint = LyncConnection.CreateUserEndpoint(settings);
                // The throw guards against CreateUserEndpoint returning null.
                await LyncConnection.EstablishUserEndpoint(LyncEndpoint ?? throw new InvalidOperationException());
                // The handler is attached only once establishment has succeeded.
                LyncEndpoint.StateChanged += LyncEndpointOnStateChanged;
            }
            finally
            {
                // Runs even when sign-in throws, so the flag is cleared and the semaphore is never
                // left held.
                ConnectingEndpoint = false;
                RestartLock.Release();
            }
        }

        /// <summary>
        /// Takes the same semaphore, so it cannot interleave with a sign-in, and it clears the
        /// field so a later stand-up creates a fresh endpoint.
        /// </summary>
        private static async Task ShutDownEndpoint()
        {
            await RestartLock.WaitAsync();
            try
            {
                if (LyncEndpoint != null)
                {
                    await LyncConnection.ShutdownEndpoint(LyncEndpoint);
                    LyncEndpoint = null;
                }
            }
            finally
            {
                RestartLock.Release();
            }
        }

        /// <summary>
        /// Because the old endpoint's state is Terminated, StandupLyncEndpoint passes its
        /// early-return check and builds a new one. This handler blocks its calling thread while it
        /// waits and sleeps.
        /// </summary>
        private void LyncEndpointOnStateChanged(object sender, LocalEndpointStateChangedEventArgs args)
        {
            if (args.State == LocalEndpointState.Terminated)
            {
                // When End terminates the endpoint, the Terminated event must not sign in again.
                // ShuttingDown suppresses that. A failed sign-in is logged here, not thrown from
                // the event, and tried again after a pause until one succeeds.
                while (!ShuttingDown)
                {
                    try
                    {
                        // Wait wraps any failure in AggregateException, which is the type caught
                        // below, so retries happen every five seconds.
                        StandupLyncEndpoint().Wait();
                        return;
                    }
                    catch (AggregateException ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                        Thread.Sleep(ReconnectDelay);
                    }
                }
            }
        }

        public void End()
        {
            // Set first, so that Terminated events raised during the teardown below do not start
            // the reconnect loop.
            ShuttingDown = true;
            if (_webhost != null)
            {
                _webhost.Dispose();
                _webhost = null;
            }
            // The endpoint is shut down before the connection-wide Shutdown.
            ShutDownEndpoint().Wait();
            LyncConnection.Shutdown().Wait();
        }

        #endregion Start/End Methods

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Only logs; the runtime still ends the process after an unhandled exception.
        /// </summary>
        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)e.ExceptionObject;
            Log.Error($"Exception in {ex.TargetSite.Name}", ex);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here.
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }

        #endregion Designer generated code

        #endregion Component Designer generated code
    }
}
