using System;
using System.Threading;

namespace PresenceService.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the given seconds pass; the caller asserts after.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
        }
    }
}
