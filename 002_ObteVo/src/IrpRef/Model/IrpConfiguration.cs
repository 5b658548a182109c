/*
 * Connection settings for a server: its name, address and port, user name and password, a source
 * address, and two string options about certificates.
 */
using System.Net;

namespace ObteVo.IrpRef.Model {
    public class IrpConfiguration {
        public string ServerName { get; set; }

        public IPAddress ServerAddress { get; set; }

        public int PortNumber { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string SourceAddress { get; set; }

        public string ValidateServerCertificate { get; set; }

        public string ClientCertificateTag { get; set; }
    }
}
