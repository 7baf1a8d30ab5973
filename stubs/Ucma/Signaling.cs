// Stand-in for UCMA's Microsoft.Rtc.Signaling: only the members that the service calls.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Microsoft.Rtc.Signaling
{
    public enum SipTransportType
    {
        None,
        Tcp,
        Tls
    }

    /// <summary>
    /// Accepts "sip:user@host" (or "sips:"), with no white space, commas or semicolons.
    /// </summary>
    public class SipUriParser
    {
        /// <summary>
        /// This rejects SIP URIs carrying parameters such as ";transport=tls", which UCMA's parser
        /// accepts.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"^sips?:([^@\s,;]+)@([^@\s,;]+)$", RegexOptions.IgnoreCase);

        private SipUriParser(string user, string host)
        {
            User = user;
            Host = host;
        }

        public string User { get; }

        public string Host { get; }

        public static bool TryParse(string uri, out SipUriParser parser)
        {
            var match = Pattern.Match(uri ?? string.Empty);
            parser = match.Success ? new SipUriParser(match.Groups[1].Value, match.Groups[2].Value) : null;
            return match.Success;
        }
    }

    public class SipResponseData
    {
        public SipResponseData(int responseCode)
        {
            ResponseCode = responseCode;
        }

        public int ResponseCode { get; }
    }

    public enum AuthenticationFailureReason
    {
        None,
        AuthenticationFailed
    }

    public class RealTimeException : Exception
    {
        public RealTimeException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class AuthenticationException : RealTimeException
    {
        public AuthenticationException(string message, Exception innerException) : base(message, innerException) { }

        public SipResponseData ResponseData { get; set; }

        public int ErrorCode { get; set; }

        public AuthenticationFailureReason FailureReason { get; set; }
    }

    public class OperationTimeoutException : RealTimeException
    {
        public OperationTimeoutException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ConnectionFailureException : RealTimeException
    {
        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class TlsFailureException : RealTimeException
    {
        public TlsFailureException(string message, Exception innerException) : base(message, innerException) { }

        public X509Certificate RemoteCertificate { get; set; }

        public string FailureReason { get; set; }

        public string RemoteEndpoint { get; set; }
    }

    public class RegisterException : RealTimeException
    {
        public RegisterException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class OperationFailureException : RealTimeException
    {
        public OperationFailureException(string message, Exception innerException) : base(message, innerException) { }
    }
}
