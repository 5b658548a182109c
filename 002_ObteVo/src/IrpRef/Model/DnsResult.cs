/*
 * One SRV answer as parsed by DnsManager, with a security label supplied by the caller.
 */
namespace ObteVo.IrpRef.Model
{
    public class DnsResult
    {
        public int Priority { get; set; }

        public int Weight { get; set; }

        public string Nodename { get; set; }

        public int Port { get; set; }

        public string Security { get; set; }
    }
}
