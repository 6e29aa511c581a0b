/*
 * Holds the serializable outcome of one DNS check: the host and ports requested, the timing,
 * success flags, local IP stack facts, the forward lookup, per-connection results and traceroute
 * hops. DNSChecker fills it in step by step, and DNSCheckerRunner writes it out with Json.NET.
 * Fields marked to ignore nulls are left out of the JSON when they were never set, so a partial
 * result shows only the steps that ran.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SelviFen.Scripts.Diagnose
{
    [Serializable]
    public class DNSCheckResult
    {
        /// <summary>
        /// Milliseconds, filled in by DNSCheckerRunner from a stopwatch started before the checker
        /// is built.
        /// </summary>
        public long                 Duration;
        public string               HostNameOrIp;
        /// <summary>
        /// Succeeded means a TCP connect or the traceroute reached the host. IsDone means the check
        /// reached an outcome, which can also be a failure such as repeated timeouts or an
        /// unexpected ping status.
        /// </summary>
        public bool                 Succeeded;
        public bool                 IsDone;
        /// <summary>
        /// The whole array of ports to try, not a single port.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int[]                Port;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string               Error;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IPAddressStatus      IPAddress;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public EntryResult          Entry;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<PingReplyResult> Pings;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ConnectionResult> Connections;
        /// <summary>
        /// Stays -1 if the traceroute never ran; otherwise it holds the last TTL tried, even when
        /// that hop threw.
        /// </summary>
        public int                  LatestTtl    = -1;

        public DNSCheckResult(string domain, int[] ports)
        {
            HostNameOrIp = domain;
            Port         = ports;
        }

        [Serializable]
        public class IPAddressStatus
        {
            public bool OSSupportsIPv4;
            public bool OSSupportsIPv6;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Loopback;
            public bool IsLoopback;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string IPv6Any;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string IPv6None;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string IPv6Loopback;
            public bool IsIPv6Loopback;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string Exception;
        }

        [Serializable]
        public class PingReplyResult
        {
            public int          Ttl;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string       Status;
            public long         RT;
            public int          BF;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string       Error;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string       IPAddress;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public EntryResult  Entry;

            /// <summary>
            /// Copies the status name, puts reply.RoundtripTime into RT and the reply buffer length
            /// into BF; Error stays null.
            /// </summary>
            public PingReplyResult(int ttl, System.Net.NetworkInformation.PingReply reply)
            {
                Ttl                     = ttl;
                Status                  = reply.Status.ToString();
                RT                      = reply.RoundtripTime;
                BF                      = reply.Buffer.Length;
            }

            /// <summary>
            /// Used when the ping threw: only Ttl and the exception text are set, so Status is left
            /// out of the JSON and RT and BF stay 0.
            /// </summary>
            public PingReplyResult(int ttl, string exception)
            {
                Ttl                     = ttl;
                Error                   = exception;
            }
        }

        /// <summary>
        /// Used for the forward lookup of the checked host and for the reverse lookup of each
        /// traceroute hop; addresses are stored as address/family text.
        /// </summary>
        [Serializable]
        public class EntryResult
        {
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string       HostName;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<string> EntryAlias;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<string> EntryAddresses;
        }

        /// <summary>
        /// One TCP attempt to one address and port; Error holds the timeout, socket or other
        /// failure text.
        /// </summary>
        [Serializable]
        public class ConnectionResult
        {
            public string       IP;
            public int          Port;
            public bool         Succeeded;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string       Error;
        }
    }
}
