// Stand-in for UCMA's Microsoft.Rtc.Collaboration.Presence: presence queries answered from the
// stand-in server's directory (LyncServer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration.Presence
{
    public class PresenceServices
    {
        private readonly UserEndpoint _endpoint;

        internal PresenceServices(UserEndpoint endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// One notification per target, in order; "state" and "contactCard" are filled only for
        /// users in the directory.
        /// </summary>
        internal List<RemotePresentityNotification> Query(IEnumerable<string> targets, IEnumerable<string> categories, Action<RemotePresentityNotification> notificationHandler)
        {
            if (_endpoint.State != LocalEndpointState.Established)
            {
                throw new InvalidOperationException($"The endpoint is {_endpoint.State}, not established.");
            }
            var uris = targets.ToList();
            var invalid = uris.FirstOrDefault(uri => !SipUriParser.TryParse(uri, out _));
            if (invalid != null)
            {
                throw new ArgumentException($"{invalid} is not a valid SIP URI.", nameof(targets));
            }
            var server = LyncServer.Load();
            // Only "state" and "contactCard" are answered and other category names are ignored,
            // where UCMA also returns categories such as notes and calendar data.
            var notifications = uris.Select(uri =>
            {
                var user = LyncServer.FindUser(server, uri);
                return new RemotePresentityNotification
                {
                    PresentityUri = uri,
                    AggregatedPresenceState = user != null && categories.Contains("state") ? new AggregatedPresenceState((long)user.Attribute("availability")) : null,
                    ContactCard = user != null && categories.Contains("contactCard") ? new ContactCard(user) : null
                };
            }).ToList();
            notifications.ForEach(n => notificationHandler?.Invoke(n));
            return notifications;
        }
    }

    public class RemotePresentityNotification
    {
        public string PresentityUri { get; internal set; }

        public AggregatedPresenceState AggregatedPresenceState { get; internal set; }

        public ContactCard ContactCard { get; internal set; }
    }

    public enum PresenceAvailability
    {
        None,
        Online,
        IdleOnline,
        Busy,
        IdleBusy,
        DoNotDisturb,
        BeRightBack,
        Away,
        Offline
    }

    public class AggregatedPresenceState
    {
        // Lowest availability value of Online, IdleOnline, ... Offline; below the first is None.
        private static readonly long[] RangeStarts = { 3000, 4500, 6000, 7500, 9000, 12000, 15000, 18000 };

        internal AggregatedPresenceState(long availabilityValue)
        {
            AvailabilityValue = availabilityValue;
        }

        public long AvailabilityValue { get; }

        public PresenceAvailability Availability => (PresenceAvailability)RangeStarts.Count(start => AvailabilityValue >= start);
    }

    public class ContactCard
    {
        internal ContactCard(XElement user)
        {
            EmailAddress = (string)user.Attribute("email");
            DisplayName = (string)user.Attribute("displayName");
            JobTitle = (string)user.Attribute("jobTitle");
            PhoneNumbers = new[] { "work", "mobile" }
                .Where(type => user.Attribute(type) != null)
                .Select(type => new PhoneNumber { PhoneType = type, Uri = (string)user.Attribute(type) })
                .ToList();
        }

        public string EmailAddress { get; }

        public string DisplayName { get; }

        public string JobTitle { get; }

        public List<PhoneNumber> PhoneNumbers { get; }
    }

    public class PhoneNumber
    {
        public string PhoneType { get; internal set; }

        public string Uri { get; internal set; }
    }
}
