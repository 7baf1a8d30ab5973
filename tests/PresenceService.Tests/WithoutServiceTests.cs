/*
 * Runs the service as its own process under mono-service and checks its log, an HTTP presence
 * lookup and a clean stop on SIGTERM. Also checks that LyncConnection can sign in again after a
 * shutdown, and that PresenceController refuses a lookup while no endpoint is signed in here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration;
using Xunit;

namespace PresenceService.Tests
{
    /// <summary>
    /// Runs while no service is started in this process.
    /// </summary>
    public class WithoutServiceTests
    {
        [Fact]
        public void MonoServiceSignsInServesAndStopsOnSigterm()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var log = Path.Combine(folder, "PresenceService.log");
            // The old log is deleted so that the checks below count only this run.
            File.Delete(log);
            var lockFile = Path.Combine(Path.GetTempPath(), "PresenceService.Tests.lock");
            // A lock file left by an earlier run could keep mono-service from starting.
            File.Delete(lockFile);
            // --no-daemon keeps the service in the foreground, so this Process and its Id belong
            // to the running service.
            var service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{lockFile} PresenceService.exe") { WorkingDirectory = folder, UseShellExecute = false });
            try
            {
                Wait.Until(() => File.Exists(log) && ReadShared(log).Contains("Endpoint established"), 30);
                var body = new HttpClient().GetStringAsync("http://localhost/WebPresence/service.svc/getpresence?sipUri=sip:alice@example.com").Result;
                Assert.Contains("Alice Adams", body);
                // kill sends SIGTERM, which should let the service shut down by itself within 20
                // seconds.
                Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
                Assert.True(service.WaitForExit(20000));
            }
            finally
            {
                // If a step above failed, the service is killed so that no stray process stays
                // behind.
                if (!service.HasExited)
                {
                    service.Kill();
                }
            }
            var text = ReadShared(log);
            Assert.Contains("Shutting down endpoint for sip:presence@example.com", text);
            Assert.Contains("The platform is now shut down.", text);
            // Exactly one "Endpoint established" shows that the service signed in once and never
            // signed in again during the run.
            Assert.Single(Regex.Matches(text, "Endpoint established"));
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the log be read while the service still has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public async Task GetEndpointSignsInAgainAfterShutdown()
        {
            // Starting and then shutting down the platform puts GetEndpoint in the state it meets
            // after a shutdown.
            await LyncConnection.StartPlatform();
            await LyncConnection.Shutdown();
            var endpoint = await LyncConnection.GetEndpoint("sip:alice@example.com", "localhost", "alice", "Alice1!", "EXAMPLE");
            Assert.Equal(LocalEndpointState.Established, endpoint?.State);
            // A second shutdown leaves no platform running for later tests.
            await LyncConnection.Shutdown();
        }

        [Fact]
        public void PresenceWithoutASignedInEndpointIsRefused()
        {
            // No endpoint is signed in within this process, so the lookup has nothing to query.
            var controller = new PresenceController { Request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/WebPresence/service.svc/getpresence") };
            var error = Assert.Throws<InvalidOperationException>(() => controller.GetPresence("sip:carol@example.com"));
            Assert.Equal("Presence endpoint is not established", error.Message);
        }
    }
}
