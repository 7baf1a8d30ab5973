// Stand-in for UCMA's task-based extensions: each operation runs off the caller's thread.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Rtc.Collaboration.Presence;

namespace Microsoft.Rtc.Collaboration.AsyncExtensions
{
    public static class AsyncExtensions
    {
        public static Task StartupAsync(this CollaborationPlatform platform) => Task.Run(platform.Startup);

        public static Task ShutdownAsync(this CollaborationPlatform platform) => Task.Run(platform.Shutdown);

        public static Task EstablishAsync(this UserEndpoint endpoint) => Task.Run(endpoint.Establish);

        public static Task TerminateAsync(this UserEndpoint endpoint) => Task.Run(endpoint.Terminate);

        public static Task<IEnumerable<RemotePresentityNotification>> PresenceQueryAsync(this PresenceServices presenceServices, IEnumerable<string> targets, IEnumerable<string> categories, Action<RemotePresentityNotification> notificationHandler)
        {
            return Task.Run(() => (IEnumerable<RemotePresentityNotification>)presenceServices.Query(targets, categories, notificationHandler));
        }
    }
}
