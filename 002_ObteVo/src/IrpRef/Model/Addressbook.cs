/*
 * Holds one directory or address-book entry as plain string properties: names, organization,
 * location, contact and account fields, plus certificate and image data kept as text. No property
 * is parsed or validated, so dates, timestamps and binary data stay in whatever text form the code
 * that fills them uses. ToString returns Mail, so lists and debugger views show the mail address.
 */
namespace ObteVo.IrpRef.Model {
    public class Addressbook {
        public string SmimeCertificate { get; set; }
        public string CommonName { get; set; }
        public string DisplayName { get; set; }
        public string CountryCode { get; set; }
        public string Locality { get; set; }
        public string State { get; set; }
        public string Organization { get; set; }
        public string Title { get; set; }
        public string TelephoneNumber { get; set; }
        public string GivenName { get; set; }
        public string DistinguishedName { get; set; }
        public string WhenCreated { get; set; }
        public string WhenChanged { get; set; }
        public string Company { get; set; }
        public string LabeledURI { get; set; }
        public string JabberId { get; set; }
        public string Street { get; set; }
        public string Mail { get; set; }
        public string LastLogonTimestamp { get; set; }
        public string LastLogon { get; set; }
        public string AccountExpires { get; set; }
        public string Pkcs12 { get; set; }
        public string Status { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// PrincipalName, OrganizationUnit, Surname and PostalCode have internal setters: only code
        /// in this assembly can set them, though any code can read them.
        /// </summary>
        public string PrincipalName { get; internal set; }
        public string Image { get; set; }
        public string ImageData { get; set; }
        public string id { get; set; }
        public string OrganizationUnit { get; internal set; }
        public string Surname { get; internal set; }
        public string PostalCode { get; internal set; }

        public override string ToString() {
            return Mail;
        }
    }
}
