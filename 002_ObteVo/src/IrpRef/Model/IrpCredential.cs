/*
 * Container with public fields for a user name, a password and a certificate tag.
 */
namespace ObteVo.IrpRef.Model {
    public class IrpCredential {
        public string UserName;
        public string Password;
        public string CertificateTag;
    }
}
