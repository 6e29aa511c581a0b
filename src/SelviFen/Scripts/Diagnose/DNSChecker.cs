/*
 * Runs one network diagnosis of a single host name or IP and records what it finds in a
 * DNSCheckResult instead of throwing. After checking its settings, it notes local IP stack facts,
 * resolves the host and tries a TCP connect to every resolved address on every port. Only if none
 * of those connects succeeds does it run a traceroute of pings with growing TTL, reverse-resolving
 * each hop that answers. Every step writes progress lines into the shared DNSCheckLogger under the
 * same run id, and each RunAsync call builds a new result.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static SelviFen.Scripts.Diagnose.DNSCheckResult;

namespace SelviFen.Scripts.Diagnose
{
    public class DNSChecker
    {
        private readonly int _threadId;
        private readonly string _domain;
        private readonly string _pingData;
        private readonly int _maxHops;
        private readonly int _pingTimeoutMs;
        private readonly int[] _ports;
        private readonly int _connectTimeoutMs;
        private readonly DNSCheckLogger _logger;

        public DNSChecker(int threadId, string domain, string pingData, int maxHops, int pingTimeoutMs, int[] ports, int connectTimeoutMs, DNSCheckLogger logger)
        {
            _threadId = threadId;
            _domain = domain;
            _pingData = pingData;
            _maxHops = maxHops;
            _pingTimeoutMs = pingTimeoutMs;
            _ports = ports;
            _connectTimeoutMs = connectTimeoutMs;
            _logger = logger;
        }

        public async Task<DNSCheckResult> RunAsync()
        {
            _logger.AppendInfo(_threadId, $"DNSChecker+RunAsync");

            DNSCheckResult result = new DNSCheckResult(_domain, _ports);

            // Each bad setting returns at once with only Error set, so no lookup, connect or ping
            // is attempted.
            if (String.IsNullOrWhiteSpace(_domain))           { result.Error = $"Domain is null or whitespace."; return result; }
            if (String.IsNullOrWhiteSpace(_pingData))         { result.Error = $"Ping data is null or whitespace."; return result; }
            if (_maxHops <= 0)                                { result.Error = $"Max Hops is less than or equal to zero."; return result; }
            if (_pingTimeoutMs <= 0)                          { result.Error = $"Ping Timeout (MS) is less than or equal to zero."; return result; }
            if (_ports.Length == 0)                           { result.Error = $"Ports are empty."; return result; }

            try
            {
                // Catches its own exceptions, so it never stops the later steps.
                IPAddressAdditionalInfo(result);

                await CheckDNSEntryAndConnectAsync(result, _domain, _ports, _connectTimeoutMs);

                // Also true when resolution failed or returned no addresses, since Succeeded is
                // then never set; the traceroute then pings the name itself.
                if (result.Succeeded == false)
                {

                     await TraceRouteAsync(result, _domain, _pingData, _maxHops, _pingTimeoutMs);
                }
            }
            catch (System.Exception e)
            {
                // Anything that escapes the steps above becomes Error, and the fields filled so
                // far are kept.
                result.Error = e.Message;
            }
            
            return result;
        }

        private void IPAddressAdditionalInfo(DNSCheckResult result)
        {
            _logger.AppendInfo(_threadId, $"DNSChecker+IPAddressAdditionalInfo");

            // Created before the try, so if a property read throws, the values read so far and the
            // exception text both stay in the result.
            result.IPAddress = new IPAddressStatus();
            try
            {
                result.IPAddress.OSSupportsIPv4    = Socket.OSSupportsIPv4;
                result.IPAddress.OSSupportsIPv6    = Socket.OSSupportsIPv6;
                result.IPAddress.Loopback          = IPAddress.Loopback.ToString();
                result.IPAddress.IsLoopback        = IPAddress.IsLoopback(IPAddress.Loopback);
                result.IPAddress.IPv6Any           = IPAddress.IPv6Any.ToString();
                result.IPAddress.IPv6None          = IPAddress.IPv6None.ToString();
                result.IPAddress.IPv6Loopback      = IPAddress.IPv6Loopback.ToString();
                result.IPAddress.IsIPv6Loopback    = IPAddress.IsLoopback(IPAddress.IPv6Loopback);
            }
            catch (System.Exception e)
            {
                result.IPAddress.Exception = e.Message;
            }
            
        }

        private async Task CheckDNSEntryAndConnectAsync(DNSCheckResult result, string hostnameOrIp, int[] ports, int timeoutMs)
        {
            _logger.AppendInfo(_threadId, $"DNSChecker+CheckDNSEntryAndConnectAsync");

            try
            {
                // Forward lookup; a failure here is caught below and stored as Error, leaving
                // Entry and Connections null.
                IPHostEntry entry = await Dns.GetHostEntryAsync(hostnameOrIp);
                if (entry == null)
                {
                    _logger.AppendInfo(_threadId, $"DNSChecker+CheckDNSEntryAndConnectAsync empty entry");
                    return;
                }

                result.Entry = new EntryResult();
                result.Entry.HostName = entry.HostName;
                _logger.AppendInfo(_threadId, $"DNSChecker+CheckDNSEntryAndConnectAsync Done {entry.HostName}");

                // Alias and address lists are created only when non-empty, so empty ones are left
                // out of the JSON instead of being written as [].
                if (entry.Aliases.Length > 0)
                {
                    result.Entry.EntryAlias = new List<string>();
                    foreach (var alias in entry.Aliases)
                    {
                        result.Entry.EntryAlias.Add(alias);
                    }
                }

                if (entry.AddressList.Length > 0)
                {
                    result.Entry.EntryAddresses = new List<string>();
                    foreach (var ip in entry.AddressList)
                    {
                        result.Entry.EntryAddresses.Add($"{ip}/{ip.AddressFamily}");
                    }
                }

                // With no addresses the list comes back empty and Connections stays null.
                var connections = await CheckDomainConnectivityAsync(entry.AddressList, ports, timeoutMs);
                if (connections.Count == 0)
                {
                    return;    
                }

                result.Connections = connections;

                // One success is enough: 2 addresses by 2 ports giving 3 failures and 1 success
                // still sets both flags true, which skips the traceroute.
                result.IsDone       = result.Succeeded = connections.Any(x => x.Succeeded);
            }
            catch (System.Exception e)
            {
                result.Error = e.Message;
            }
        }

        /// <summary>
        /// Tries every address with every port, one at a time, address first: addresses A and B
        /// with ports 80 and 443 give A:80, A:443, B:80, B:443. Because attempts run in sequence,
        /// the worst case is addresses × ports × timeoutMs, for example 2 × 2 × 3000 ms = 12 s.
        /// </summary>
        public async Task<List<ConnectionResult>> CheckDomainConnectivityAsync(IPAddress[] addresses, int[] ports, int timeoutMs)
        {
            _logger.AppendInfo(_threadId, $"DNSChecker+CheckDomainConnectivityAsync");

            List<ConnectionResult> results = new List<ConnectionResult>();
            int    port         = 0;
            string ipStr        = string.Empty;
            foreach (var ip in addresses)
            {
                int iMax = ports.Length;
                for (int i = 0; i < iMax; i++)
                {
                    port = ports[i];

                    ConnectionResult result = new ConnectionResult();
                    // Added before the attempt, so every pair appears in the list even when the
                    // attempt throws.
                    results.Add(result);
                    result.IP   = ip.ToString();
                    result.Port = port;
                    try
                    {
                        IPEndPoint endpoint = new IPEndPoint(ip, port);

                        using (var socket   = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                        {
                            var connectTask = socket.ConnectAsync(endpoint);

                            _logger.AppendInfo(_threadId, $"DNSChecker+CheckDomainConnectivityAsync connect start {ip}:{port}");
                            // Races the connect against a delay; with a timeout of 0 the delay is
                            // already complete, so a connect that has not finished yet is reported
                            // as a timeout.
                            var completed   = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
                            _logger.AppendInfo(_threadId, $"DNSChecker+CheckDomainConnectivityAsync connect end {ip}:{port}");

                            if (completed != connectTask)
                            {
                                result.Error = $"[TIMEOUT] {timeoutMs}ms";
                                // Leaving the using block disposes the socket before the next pair
                                // is tried.
                                continue;
                            }

                            // Awaiting the finished task rethrows a failed connect into the
                            // handlers below; only a connect that completed without error counts
                            // as success.
                            await connectTask;
                            result.Succeeded = true;
                        }
                    }
                    catch (SocketException e)
                    {
                        result.Error = $"[SOCKET ERROR] {e.SocketErrorCode} ({e.Message})";
                    }
                    catch (Exception e)
                    {
                        result.Error = $"[ERROR] {e.GetType().Name}: {e.Message}";
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Sends pings with TTL 1, 2, 3 and so on up to maxHops, so routers on the path answer with
        /// TtlExpired, until the target replies with Success or the loop stops. Send is
        /// synchronous, so each hop blocks for up to timeoutMs; only the reverse lookups are
        /// awaited.
        /// </summary>
        private async Task TraceRouteAsync(DNSCheckResult result, string hostnameOrIp, string pingData, int maxHops, int timeoutMs)
        {
            _logger.AppendInfo(_threadId, $"DNSChecker+TraceRouteAsync");

            using Ping pingSender        = new Ping();
            PingOptions options          = new PingOptions();
            // The payload is the ASCII bytes of pingData, and each reply's buffer length is
            // recorded as BF.
            byte[] buffer                = Encoding.ASCII.GetBytes(pingData);
            result.Pings                 = new List<PingReplyResult>();
            PingReplyResult pingResult   = null;

            int serialTimeoutCount       = 0;

            for (int ttl = 1; ttl <= maxHops; ttl++)
            {
                _logger.AppendInfo(_threadId, $"DNSChecker+Ping {ttl}");

                // Set before the ping, so after an exception it still names the TTL that failed.
                result.LatestTtl = ttl;
                
                try
                {
                    // Reset on each hop so the catch block can tell whether this hop's entry was
                    // already added.
                    pingResult         = null;

                    options.Ttl        = ttl;
                    PingReply reply    = pingSender.Send(hostnameOrIp, timeoutMs, buffer, options);

                    pingResult         = new PingReplyResult(ttl, reply);
                    result.Pings.Add(pingResult);

                    // Counts consecutive TimedOut replies and resets on any other status. The 11th
                    // timeout in a row stops the trace: with hops 3 to 13 all timing out, the loop
                    // ends at TTL 13.
                    serialTimeoutCount = (reply.Status == IPStatus.TimedOut) ? ++serialTimeoutCount : 0;
                    if (serialTimeoutCount > 10)
                    {
                        if (reply.Address != null)
                        {
                            await WriteIPAddressAsync(pingResult, reply.Address);
                        }

                        pingResult.Error = $"Timeout is occurred over 10 times";
                        result.IsDone = true;
                        break;
                    }

                    // Success means the target itself answered, so the trace is finished and the
                    // check counts as succeeded.
                    if (reply.Status == IPStatus.Success)
                    {
                        if (reply.Address != null)
                        {
                            await WriteIPAddressAsync(pingResult, reply.Address);
                        }

                        result.IsDone       = true;
                        result.Succeeded    = true;
                        break;
                    }
                    else if (reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.TimedOut)
                    {
                        // For intermediate hops, the router's address is recorded and
                        // reverse-resolved, then the next TTL is tried.
                        if (reply.Address != null)
                        {
                            await WriteIPAddressAsync(pingResult, reply.Address);
                        }
                        continue;
                    }
                    else
                    {
                        // Any other status, such as DestinationHostUnreachable, ends the trace
                        // with the status name as the error while Succeeded stays false.
                        pingResult.Error = $"{reply.Status}";
                        result.IsDone    = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // An exception from Send adds a new entry holding the exception text, and one
                    // thrown after the entry was added is written onto that entry, so a hop is
                    // never listed twice. Either way the trace stops without setting IsDone.
                    if (pingResult == null)
                    {
                        pingResult = new PingReplyResult(ttl, e.ToString());
                        result.Pings.Add(pingResult);
                    }
                    else
                    {
                        pingResult.Error = e.ToString();    
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the hop's address, then tries a reverse DNS lookup on it. Entry is attached only
        /// when the lookup returns, and a failed lookup is swallowed, leaving Entry null while the
        /// trace goes on.
        /// </summary>
        private async Task WriteIPAddressAsync(PingReplyResult pingResult, IPAddress ip)
        {
            if (string.IsNullOrWhiteSpace(ip.ToString())) 
                return;

            // Set before the lookup, so the address is kept even if the lookup fails.
            pingResult.IPAddress         = ip.ToString();
            EntryResult pingIpResult     = new EntryResult();

            try
            {
                IPHostEntry ipEntry = await Dns.GetHostEntryAsync(ip);
                if (ipEntry == null)
                {
                    return;
                }

                pingResult.Entry          = pingIpResult;
                pingIpResult.HostName     = ipEntry.HostName;

                if (ipEntry.Aliases.Length > 0)
                {
                    pingIpResult.EntryAlias = new List<string>();
                    foreach (var alias in ipEntry.Aliases)
                    {
                        pingIpResult.EntryAlias.Add(alias);
                    }
                }

                if (ipEntry.AddressList.Length > 0)
                {
                    pingIpResult.EntryAddresses = new List<string>();
                    foreach (var ip2 in ipEntry.AddressList)
                    {
                        pingIpResult.EntryAddresses.Add($"{ip2}/{ip2.AddressFamily}");
                    }
                }
            }
            catch (System.Exception e)
            {
                
            }
        }
    }
}
