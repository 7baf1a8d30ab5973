namespace PresenceService
{
    public static class WinErrors
    {
        /// <summary>
        /// Win32 error code for a file held open by another process.
        /// </summary>
        public const int ERROR_SHARING_VIOLATION = 32;
    }
}
