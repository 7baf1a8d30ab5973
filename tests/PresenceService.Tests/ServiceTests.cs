using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Newtonsoft.Json.Linq;
using Xunit;

// The service and LyncConnection hold static state and ports 80 and 443: one collection at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PresenceService.Tests
{
    /// <summary>
    /// Starts the service as Program does (platform, ./settings.xml beside the exe, Start) and
    /// ends it when the collection is done.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        private readonly PresenceService _service = new PresenceService();

        public RunningService()
        {
            // This makes the relative "./settings.xml" below resolve in the test output folder,
            // whatever directory the runner started in.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The platform must be running first: Establish throws on a platform that has not
            // started, and Start signs in on it.
            LyncConnection.StartPlatform().Wait();
            XmlConfigurationManager.Initialize("./settings.xml");
            _service.Start();
        }

        /// <summary>
        /// This runs once, after the last test in the collection.
        /// </summary>
        public void Dispose() => _service.End();
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<RunningService> { }

    [Collection("Service")]
    public class ServiceTests
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Every request asks for text/html, so the JSON checks below show that the service answers
        /// in JSON whatever the Accept header says.
        /// </summary>
        private static HttpResponseMessage Get(string path, string origin = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/WebPresence/" + path);
            request.Headers.Accept.ParseAdd("text/html");
            if (origin != null)
            {
                request.Headers.Add("Origin", origin);
            }
            // Blocking on Result keeps the non-async tests synchronous.
            return Client.SendAsync(request).Result;
        }

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void StartSignsInThePresenceAccountAndListens()
        {
            Assert.Equal(LocalEndpointState.Established, PresenceService.LyncEndpoint.State);
            Assert.Equal("sip:presence@example.com", PresenceService.LyncEndpoint.OwnerUri);
            Assert.Equal(HttpStatusCode.OK, Get("").StatusCode);
        }

        [Fact]
        public void UsagePageAndStylesheetAreServed()
        {
            // The usage page at the root and at service.svc must name the endpoints, and the
            // stylesheet must come back typed as CSS.
            Assert.Contains("service.svc/getpresences", Body(Get("")));
            Assert.Contains("service.svc/getpresence?sipUri", Body(Get("service.svc")));
            var css = Get("bootstrap.min.css");
            Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
            Assert.Contains("Bootstrap", Body(css));
        }

        [Fact]
        public void GetPresenceReturnsTheDirectoryEntryAsJson()
        {
            var response = Get("service.svc/getpresence?sipUri=sip:alice@example.com");
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            var presence = JObject.Parse(Body(response));
            Assert.Equal(6500, (int)presence["Availability"]);
            Assert.Equal("Busy", (string)presence["Status"]);
            Assert.Equal("Alice Adams", (string)presence["ContactName"]);
            Assert.Equal("+15550110", (string)presence["Phone"]);
            Assert.Equal("+15550111", (string)presence["Mobile"]);
        }

        [Fact]
        public void GetPresenceTakesTheFirstListEntryAndRejectsBadUris()
        {
            // In a comma-separated list only the first entry is queried, so bob is answered and
            // alice is ignored.
            Assert.Equal("sip:bob@example.com", (string)JObject.Parse(Body(Get("service.svc/getpresence?sipUri=sip:bob@example.com,sip:alice@example.com")))["SipUri"]);
            foreach (var bad in new[] { ",,", "alice@example.com" })
            {
                var response = Get("service.svc/getpresence?sipUri=" + bad);
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.StartsWith("Invalid sipUri specified: " + bad, (string)JObject.Parse(Body(response))["Message"]);
            }
        }

        [Fact]
        public void GetPresenceIsCachedForAMinute()
        {
            var first = (string)JObject.Parse(Body(Get("service.svc/getpresence?sipUri=sip:presence@example.com")))["SubscriptionCreated"];
            Thread.Sleep(50);
            // Equal timestamps 50 ms apart show that the second answer came from the cache; the
            // full minute is not waited out.
            Assert.Equal(first, (string)JObject.Parse(Body(Get("service.svc/getpresence?sipUri=sip:presence@example.com")))["SubscriptionCreated"]);
        }

        [Fact]
        public void GetPresencesGivesOneEntryEachAndUnknownForBadUris()
        {
            // ToDictionary throws on a repeated SipUri, so this also checks that each URI gives
            // exactly one entry.
            var entries = JArray.Parse(Body(Get("service.svc/getpresences?sipUris=sip:bob@example.com,notsip,sip:nobody@example.com")))
                .ToDictionary(e => (string)e["SipUri"], e => ((string)e["Status"], (int)e["Availability"]));
            // 15500 passes seven range starts (up to 15000), giving index 7, Away.
            Assert.Equal(("Away", 15500), entries["sip:bob@example.com"]);
            // "notsip" fails SIP parsing and nobody is missing from the directory; both are
            // expected as Unknown with availability -1 rather than as an error.
            Assert.Equal(("Unknown", -1), entries["notsip"]);
            Assert.Equal(("Unknown", -1), entries["sip:nobody@example.com"]);
        }

        [Fact]
        public void OtherOriginsGetTheCorsHeaderOnAnswersAndErrors()
        {
            foreach (var path in new[] { "service.svc/getpresence?sipUri=sip:bob@example.com", "service.svc/getpresence?sipUri=,," })
            {
                // Both a normal answer and the error for ",," must carry "*".
                Assert.Equal("*", Get(path, "http://other.example.com").Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
            // A request without an Origin header gets no CORS header.
            Assert.False(Get("").Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public void TerminatedEndpointIsReplacedByANewSignIn()
        {
            var old = PresenceService.LyncEndpoint;
            // After the current endpoint is terminated, the service must sign in with a new one;
            // Wait.Until polls for that.
            LyncConnection.ShutdownEndpoint(old).Wait();
            Wait.Until(() => PresenceService.LyncEndpoint != old && PresenceService.LyncEndpoint?.State == LocalEndpointState.Established, 10);
            Assert.NotSame(old, PresenceService.LyncEndpoint);
            Assert.Equal(LocalEndpointState.Established, PresenceService.LyncEndpoint.State);

            // While the server cannot be reached the sign-in fails, and it is tried again.
            old = PresenceService.LyncEndpoint;
            // A server name that differs from the directory's fqdn makes Establish throw
            // ConnectionFailureException and leave the new endpoint Terminated.
            XmlConfigurationManager.AppSettings["LyncServerUrl"] = "lync.example.net";
            LyncConnection.ShutdownEndpoint(old).Wait();
            Wait.Until(() => PresenceService.LyncEndpoint != old && PresenceService.LyncEndpoint?.State == LocalEndpointState.Terminated, 10);
            // With the server name restored, a later attempt must succeed, or later tests would
            // find no signed-in endpoint.
            XmlConfigurationManager.AppSettings["LyncServerUrl"] = "localhost";
            Wait.Until(() => PresenceService.LyncEndpoint?.State == LocalEndpointState.Established, 20);
            Assert.Equal(LocalEndpointState.Established, PresenceService.LyncEndpoint.State);
        }

        [Fact]
        public async Task GetEndpointCachesSignedInEndpointsAndGivesNullOnFailure()
        {
            var endpoint = await LyncConnection.GetEndpoint("sip:alice@example.com", "localhost", "alice", "Alice1!", "EXAMPLE");
            Assert.Equal(LocalEndpointState.Established, endpoint.State);
            // The same arguments must return the very same endpoint, which shows it is cached
            // rather than signed in again.
            Assert.Same(endpoint, await LyncConnection.GetEndpoint("sip:alice@example.com", "localhost", "alice", "Alice1!", "EXAMPLE"));
            // A wrong password gives null instead of an exception.
            Assert.Null(await LyncConnection.GetEndpoint("sip:bob@example.com", "localhost", "bob", "wrong", "EXAMPLE"));
        }

        [Fact]
        public async Task EstablishExplainsRefusedCredentialsAndUnknownServers()
        {
            var refused = LyncConnection.CreateUserEndpoint(LyncConnection.CreateUserSettings("sip:bob@example.com", "localhost", "bob", "wrong", "EXAMPLE"));
            var authentication = await Assert.ThrowsAsync<AuthenticationException>(() => LyncConnection.EstablishUserEndpoint(refused));
            Assert.StartsWith("Invalid credentials used to log in sip:bob@example.com", authentication.Message);

            // "lync.example.net" does not match the directory's server, while "localhost" does in
            // the calls above.
            var elsewhere = LyncConnection.CreateUserEndpoint(LyncConnection.CreateUserSettings("sip:bob@example.com", "lync.example.net", "bob", "Bob1!", "EXAMPLE"));
            var connection = await Assert.ThrowsAsync<ConnectionFailureException>(() => LyncConnection.EstablishUserEndpoint(elsewhere));
            Assert.Equal("Connection failure", connection.Message);
        }
    }
}
