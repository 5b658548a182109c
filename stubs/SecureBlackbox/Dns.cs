// Stand-in for the DNS client of the crypto library the app calls (namespaces SBDNSSEC, SBDNSSECTypes):
// SRV lookups handed on to DnsClient, asking only the resolver at the given address and port.
using System;
using System.Collections.Generic;
using System.Net;
using DnsClient;
using DnsClient.Protocol;
using SBDNSSECTypes;

namespace SBDNSSECTypes
{
    public enum TSBDNSResourceType { rrSRV = 33 }

    public class TElDNSResourceRecord
    {
        public TSBDNSResourceType ResourceType { get; internal set; }
        /// <summary>The record's RDATA as it is on the wire, names uncompressed.</summary>
        public byte[] Data { get; internal set; }
    }

    public class TElDNSResourceRecordSet
    {
        internal readonly List<TElDNSResourceRecord> Items = new();
        public int Count => Items.Count;
        public TElDNSResourceRecord get_Items(int index) => Items[index];
    }
}

namespace SBDNSSEC
{
    public class TElDNSMessage
    {
        public TElDNSResourceRecordSet Answers { get; } = new TElDNSResourceRecordSet();
    }

    public class TElDNSClient
    {
        LookupClient client;

        public string Address { get; set; }
        public bool UseIPv6 { get; set; }
        /// <summary>Milliseconds.</summary>
        public int Timeout { get; set; } = 3000;
        public int Port { get; set; } = 53;
        public bool UseRecursion { get; set; } = true;

        public void Activate()
        {
            client = new LookupClient(new LookupClientOptions(new NameServer(IPAddress.Parse(Address), Port))
            {
                Timeout = TimeSpan.FromMilliseconds(Timeout),
                Recursion = UseRecursion,
                Retries = 0,
                UseCache = false,
                UseTcpFallback = true,
                ThrowDnsErrors = true,
                ContinueOnDnsError = false,
                ContinueOnEmptyResponse = false
            });
        }

        /// <summary>Asks the resolver; the message gets the SRV answers only when the lookup succeeds.</summary>
        public void Lookup(string name, TSBDNSResourceType type, ref TElDNSMessage message)
        {
            if (client == null) Activate();
            var response = client.Query(name, (QueryType)(int)type);
            foreach (var record in response.Answers)
                if (record is SrvRecord srv)
                    message.Answers.Items.Add(new TElDNSResourceRecord { ResourceType = TSBDNSResourceType.rrSRV, Data = Encode(srv) });
        }

        static byte[] Encode(SrvRecord srv)
        {
            var data = new List<byte>();
            foreach (var field in new[] { srv.Priority, srv.Weight, srv.Port })
            {
                data.Add((byte)(field >> 8));
                data.Add((byte)field);
            }
            foreach (var label in srv.Target.Original.TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                data.Add((byte)label.Length);
                foreach (var c in label) data.Add((byte)c);
            }
            data.Add(0);
            return data.ToArray();
        }
    }
}
