using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AsyncExtensions;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace PresenceService
{
    /// <summary>
    /// Any origin may call these endpoints from a browser. The attribute takes effect only because
    /// Startup calls EnableCors.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class PresenceController : ApiController
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Only these two categories are requested. BuildPresenceSubscription reads just the
        /// aggregated state and the contact card they yield.
        /// </summary>
        private static readonly string[] Categories = { "state", "contactCard" };

        /// <summary>
        /// Created on first use and shared by all controller instances, since Web API creates a new
        /// controller for every request.
        /// </summary>
        private static readonly Lazy<MemoryCache> CacheBuilder = new Lazy<MemoryCache>(() => new MemoryCache("presenceCache"));

        private static MemoryCache Cache => CacheBuilder.Value;

        [Route("")]
        [Route("service.svc")]
        [HttpGet]
        public HttpResponseMessage Usage()
        {
            // The manifest resource name must match the embedded file's name exactly, or the page
            // cannot be found.
            var resp = new HttpResponseMessage
            {
                Content = new StreamContent(Assembly.GetAssembly(GetType()).GetManifestResourceStream("PresenceService.usage.html"))
            };
            resp.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/html");
            return resp;
        }

        [Route("bootstrap.min.css")]
        [HttpGet]
        public HttpResponseMessage Bootstrap()
        {
            var resp = new HttpResponseMessage
            {
                Content = new StreamContent(Assembly.GetAssembly(GetType()).GetManifestResourceStream("PresenceService.bootstrap.min.css"))
            };
            resp.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/css");
            return resp;
        }

        [Route("service.svc/getpresence")]
        [HttpGet]
        public PresenceSubscription GetPresence(string sipUri)
        {
            Log.Debug(Request.RequestUri);

            // A comma-separated list is accepted, but only its first non-empty entry is looked up.
            // For example, "a,b" looks up "a", while ",," has no entry and is rejected.
            if (sipUri.Contains(","))
            {
                string oldUri = sipUri;
                sipUri = sipUri.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (sipUri == null)
                {
                    throw new ArgumentException($"Invalid sipUri specified: {oldUri}", nameof(sipUri));
                }
            }
            // A cached entry is returned as-is until its one-minute expiry.
            if (Cache[sipUri] is PresenceSubscription presenceSubscription)
            {
                return presenceSubscription;
            }

            var sips = new[] { sipUri };
            RemotePresentityNotification firstNotify;

            try
            {
                // Blocks until the query completes. A null notification still yields an "Unknown"
                // entry.
                firstNotify = GetPresencesFromLync(sips).GetAwaiter().GetResult().FirstOrDefault();
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException($"Invalid sipUri specified: {sipUri}: {e.Message}", nameof(sipUri));
            }

            // With no notification this gives Availability -1, Status "Unknown" and an empty
            // SipUri.
            presenceSubscription = PresenceSubscription.BuildPresenceSubscription(firstNotify);

            SaveToCache(presenceSubscription);

            return presenceSubscription;
        }

        private static void SaveToCache(PresenceSubscription presenceSubscription)
        {
            // Absolute expiry: the entry lives one minute from when it was stored, however often
            // it is read. The key is the SipUri returned by the server.
            Cache.Set(presenceSubscription.SipUri, presenceSubscription, DateTimeOffset.UtcNow.AddMinutes(1));
        }

        /// <summary>
        /// Empty entries in the comma-separated list are dropped. A URI that fails SIP parsing gets
        /// an "Unknown" placeholder with Availability -1. Cached URIs are served from the cache,
        /// and the rest go to one batched query.
        /// </summary>
        [Route("service.svc/getpresences")]
        [HttpGet]
        public List<PresenceSubscription> GetPresences(string sipUris)
        {
            Log.Debug(Request.RequestUri);
            var presenceSubscriptions = new List<PresenceSubscription>();
            var sips = sipUris.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Iterates a copy because entries are removed from sips inside the loop.
            foreach (var sipUri in sips.ToList())
            {
                if (!SipUriParser.TryParse(sipUri, out _))
                {
                    Log.Error($"Invalid sip URI: {sipUri}");
                    presenceSubscriptions.Add(new PresenceSubscription { Availability = -1, SipUri = sipUri, Status = "Unknown" });
                    sips.Remove(sipUri);
                }
                if (!(Cache[sipUri] is PresenceSubscription presenceSubscription))
                {
                    continue;
                }
                presenceSubscriptions.Add(presenceSubscription);
                sips.Remove(sipUri);

            }
            // The server round trip is skipped when every URI was invalid or already cached.
            if (sips.Any())
            {
                IEnumerable<RemotePresentityNotification> ieNotify;

                try
                {
                    ieNotify = GetPresencesFromLync(sips).GetAwaiter().GetResult();
                }
                catch (ArgumentException e)
                {
                    throw new ArgumentException($"Invalid sipUri specified: {sipUris}: {e.Message}", nameof(sipUris));
                }

                // Fetched results are appended after cached and placeholder entries, so response
                // order can differ from request order.
                foreach (var rpn in ieNotify)
                {
                    var presenceSubscription = PresenceSubscription.BuildPresenceSubscription(rpn);
                    SaveToCache(presenceSubscription);
                    presenceSubscriptions.Add(presenceSubscription);
                }
            }

            return presenceSubscriptions;
        }

        /// <summary>
        /// Refuses to query while a connection attempt is running, while the endpoint is
        /// reconnecting, or when it is not established. The message reaches the client through the
        /// exception filter as a 500.
        /// </summary>
        private static async Task<IEnumerable<RemotePresentityNotification>> GetPresencesFromLync(IEnumerable<string> sips)
        {
            if (PresenceService.LyncEndpoint != null
                && PresenceService.LyncEndpoint.State == LocalEndpointState.Reconnecting
                || PresenceService.ConnectingEndpoint)
            {
                throw new InvalidOperationException("Presence endpoint is reconnecting, try again later");
            }

            if (!(PresenceService.LyncEndpoint != null
                 && PresenceService.LyncEndpoint.State == LocalEndpointState.Established))
            {
                throw new InvalidOperationException("Presence endpoint is not established");
            }
            // Both categories are requested for all URIs in a single query.
            return await PresenceService.LyncEndpoint.PresenceServices.PresenceQueryAsync(sips, Categories, null);
        }
    }

    /// <summary>
    /// The JSON shape returned to clients; every DataMember property is serialized.
    /// </summary>
    [DataContract]
    public class PresenceSubscription
    {
        public static string NoChange = "No change";
        public static long NoChangeInAvailability = -1;

        public PresenceSubscription() { }

        public PresenceSubscription(int availability, string cn, string contactName, string email, string jobTitle, string mobile, string phone, string presencePresentityUri, string status)
        {
            Availability = availability;
            CN = cn;
            ContactName = contactName;
            // Instances built through this constructor always have CanChat false.
            CanChat = false;
            Email = email;
            JobTitle = jobTitle;
            Mobile = mobile;
            Phone = phone;
            SipUri = presencePresentityUri;
            Status = status;
            // Local server time, not UTC.
            SubscriptionCreated = DateTime.Now;
        }

        [DataMember]
        public string JobTitle { get; set; }

        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string Mobile { get; set; }

        [DataMember]
        public string SipUri { get; set; }

        [DataMember]
        public string ContactName { get; set; }

        [DataMember]
        public long Availability { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public DateTime SubscriptionCreated { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public bool CanChat { get; set; }

        [DataMember]
        public string CN { get; set; }

        /// <summary>
        /// Identity is the SipUri alone, so two entries for one URI with different status compare
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is PresenceSubscription presenceSubscription))
            {
                return false;
            }
            return presenceSubscription.SipUri == SipUri;
        }

        public override int GetHashCode()
        {
            // Requires SipUri to be set; a null SipUri throws here.
            return SipUri.GetHashCode();
        }

        public override string ToString()
        {
            return $"{nameof(PresenceSubscription)} => [ {nameof(SipUri)} = {SipUri}, {nameof(ContactName)} = {ContactName}, {nameof(Availability)} = {Availability}, {nameof(Status)} = {Status}, {nameof(SubscriptionCreated)} = {SubscriptionCreated}, {nameof(Email)} = {Email}, {nameof(JobTitle)} = {JobTitle}, {nameof(Phone)} = {Phone} ]";
        }

        /// <summary>
        /// Maps a presence notification to the JSON type. A null notification, or one without a
        /// state or contact card, keeps the defaults: Availability -1, Status "Unknown", empty name
        /// and e-mail, and null phones.
        /// </summary>
        public static PresenceSubscription BuildPresenceSubscription(RemotePresentityNotification presence)
        {
            int availability = -1;
            var status = "Unknown";
            string email = string.Empty;
            string contactName = string.Empty;
            string cn = string.Empty;
            string jobTitle = null;
            string mobile = null;
            string phone = null;
            string presencePresentityUri = string.Empty;
            if (presence != null)
            {
                presencePresentityUri = presence.PresentityUri;
                var aps = presence.AggregatedPresenceState;
                if (aps != null)
                {
                    // Keeps the numeric availability value alongside the enum name in Status.
                    availability = (int)aps.AvailabilityValue;
                    status = aps.Availability.ToString();
                }

                var cc = presence.ContactCard;
                if (cc != null)
                {
                    email = cc.EmailAddress;
                    cn = contactName = cc.DisplayName;
                    jobTitle = cc.JobTitle;
                    // At most one work number is expected; SingleOrDefault throws if the card has
                    // two.
                    var workPhone = cc.PhoneNumbers.SingleOrDefault(p => p.PhoneType == "work");
                    if (workPhone != null)
                    {
                        // Strips the scheme, so "tel:+15551234" becomes "+15551234". With no
                        // colon, IndexOf returns -1 and the whole string is kept.
                        phone = workPhone.Uri.Substring(workPhone.Uri.IndexOf(':') + 1);
                    }
                    var cellPhone = cc.PhoneNumbers.SingleOrDefault(p => p.PhoneType == "mobile");
                    if (cellPhone != null)
                    {
                        mobile = cellPhone.Uri.Substring(cellPhone.Uri.IndexOf(':') + 1);
                    }
                }
            }
            var presenceSubscription = new PresenceSubscription(
                availability,
                cn,
                contactName,
                email,
                jobTitle,
                mobile,
                phone,
                presencePresentityUri,
                status);
            return presenceSubscription;
        }
    }
}
