/*
 * Finds the servers for a mail domain through DNS SRV lookups and turns them into socket
 * endpoints. GetEndPoints takes the domain from a user ID, GetServerRecordsIrp asks DNS servers
 * one after another, and GetDnsRecords sends one query with TElDNSClient and parses the raw bytes
 * of each SRV answer itself. DNS and name resolution errors are logged with the DnsManager tag
 * rather than thrown, so a failed step yields fewer results or none.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SBDNSSECTypes;
using SBDNSSEC;
using System.Linq;
using System.Net.Sockets;
using ObteVo.IrpRef.Model;
using System.Security.Cryptography;
using Xamarin.Forms;
using ObteVo.IrpRef.Util;
using ObteVo.Utils;
using ObteVo.Service;

namespace ObteVo.IrpRef.Dns {
    public class DnsManager {
        private static readonly string TAG = "DnsManager";

        /// <summary>
        /// Asks the device's own DNS servers first, then the two Config fallbacks, and stops at the
        /// first server that returns any record. It runs synchronously and wraps the list in a
        /// completed task, which is empty if no server answers.
        /// </summary>
        public Task<List<DnsResult>> GetServerRecordsIrp(string domain) {
            var dnsServerList = new List<string>();
            var networkDns = DependencyService.Get<INetworkHelper>().GetDnsList();
            if (networkDns.IsNotNullNorEmpty()) {
                dnsServerList.AddRange(networkDns);
            }
            dnsServerList.Add(Config.DNS_GOOGLE);
            dnsServerList.Add(Config.DNS_CLOUDFLARE);
            foreach (var dns in dnsServerList) {
                var records = GetDnsRecords(dns, "irp", "tcp", domain, "sslExplicit");
                if (records.IsNotNullNorEmpty()) {
                    return Task.FromResult(records);
                }
            }
            return Task.FromResult(new List<DnsResult>());
        }

        public List<IPEndPoint> GetEndPoints(string uid) {
            var domain = new System.Net.Mail.MailAddress(uid).Host;
            var serverDns = GetServerRecordsIrp(domain).Result;
            var endPoints = new List<IPEndPoint>();
            serverDns?.ForEach(rec => {
                var nodename = rec.Nodename;
                var port = rec.Port;
                // Keeps records whose name passes IsNotNullNorEmpty and whose port is from 1 to
                // 65534.
                if (nodename.IsNotNullNorEmpty() && port > 0 && port < 65535) {
                    // Parsed names end with a dot, which has to be removed before a literal
                    // address such as "10.0.0.5." can parse.
                    if (IPAddress.TryParse(rec.Nodename.TrimEnd('.'), out var ipAddr)) {
                        endPoints.Add(new IPEndPoint(ipAddr, port));
                    } else {
                        // Otherwise the host name is resolved and every returned address gets an
                        // endpoint with the same port; a name that does not resolve is skipped.
                        try {
                            foreach (var ip in System.Net.Dns.GetHostAddresses(nodename)) {
                                endPoints.Add(new IPEndPoint(ip, port));
                            }
                        } catch (SocketException ex) {
                            Log.E(TAG, ex);
                        }
                    }
                }
            });

            return endPoints;
        }

        public IPHostEntry DoGetHostEntry(string address) {
            var dnsHostEntry = System.Net.Dns.GetHostEntry(address);
            var dnsAddressList = System.Net.Dns.GetHostAddresses(address);
            return dnsHostEntry;
        }

        /// <summary>
        /// Collects the DNS server addresses of every network interface, each paired with port 53.
        /// IPEndPoint equality compares address and port, so a server shared by two adapters is
        /// listed once.
        /// </summary>
        public static IPEndPoint[] GetDnsAdress() {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            List<IPEndPoint> dtos = new List<IPEndPoint>();
            foreach (NetworkInterface adapter in adapters) {
                foreach (IPAddress ip in adapter.GetIPProperties().DnsAddresses) {
                    IPEndPoint dto = new IPEndPoint(ip, 53);
                    if (!dtos.Contains(dto)) {
                        dtos.Add(dto);
                    }
                }
            }
            return dtos.ToArray();
        }

        /// <summary>
        /// The server has to be given as an IP address literal; any other string is logged and
        /// gives an empty list.
        /// </summary>
        private List<DnsResult> GetDnsRecords(string dnsServerAddrStr, string service, string transport, string domain, string security) {
            var IRPRes = new List<DnsResult>();
            IPAddress dnsServerAddress;
            try {
                dnsServerAddress = IPAddress.Parse(dnsServerAddrStr);
            } catch (Exception ex) {
                Log.E(TAG, ex);
                return IRPRes;
            }
            var dnsClient = new TElDNSClient() {
                Address = dnsServerAddrStr,
                UseIPv6 = dnsServerAddress.AddressFamily == AddressFamily.InterNetworkV6,
                Timeout = 1000,
                Port = 53,
                UseRecursion = true
            };
            var rType = TSBDNSResourceType.rrSRV;
            try {
                // A failed activation or lookup is only logged, and the answers of dnsMsg are read
                // either way.
                dnsClient.Activate();
            } catch (Exception ex) {
                Log.E(TAG, ex);
            }
            var dnsMsg = new TElDNSMessage();
            // For example, "irp", "tcp" and "Example.COM" give "_irp._tcp.example.com".
            var serviceDomain = $"{'_'}{service.ToLower()}{'.'}{'_'}{transport.ToLower()}{'.'}{domain.ToLower()}";
            try {
                dnsClient.Lookup(serviceDomain, rType, ref dnsMsg);
            } catch (Exception ex) {
                Log.E(TAG, ex);
            }

            var rrSet = dnsMsg.Answers;
            var rrSetCount = rrSet.Count;
            for (var index = 0; index < rrSetCount; index++) {
                var rr = rrSet.get_Items(index);
                var record = rr.Data;
                if (rr.ResourceType == TSBDNSResourceType.rrSRV) {
                    // Only SRV answers are parsed. Their data needs six bytes for priority, weight
                    // and port, plus the zero byte that ends the name.
                    if (record == null || record.Length < 7) {
                        continue;
                    }
                    // Stays null when the target is the root name, which is a zero byte at offset
                    // 6.
                    string name = null;

                    // Each field is a big-endian 16-bit value: bytes 0x01 0xBB give 1 * 256 + 187
                    // = 443.
                    int priority = record[0] * 256 + record[1];
                    int weight = record[2] * 256 + record[3];
                    int port = record[4] * 256 + record[5];

                    int recordIndex = 6;
                    bool malformed = false;
                    while (recordIndex < record.Length && record[recordIndex] != 0x00) {
                        int labelLength = record[recordIndex++];
                        if (labelLength > record.Length - recordIndex) {
                            malformed = true;
                            break;
                        }
                        for (int charIndex = 0; charIndex < labelLength; charIndex++) {
                            name += Convert.ToChar(record[recordIndex++]);
                        }
                        name += '.';
                    }
                    // Drops a record whose label runs past the data or that has no zero
                    // terminator.
                    if (malformed || recordIndex >= record.Length) {
                        continue;
                    }
                    IRPRes.Add(new DnsResult {
                        Port = port,
                        Priority = priority,
                        Weight = weight,
                        Nodename = name,
                        Security = security
                    });
                }
            }

            return IRPRes;
        }
    }
}
