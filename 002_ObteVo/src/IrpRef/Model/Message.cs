/*
 * Message model for XmlSerializer, mapped to a root element "Message" in the empty namespace. Each
 * property binds to one child element whose name comes from its XmlElement attribute and not from
 * the property name. Renaming a property therefore leaves the XML unchanged, but changing an
 * ElementName changes the wire format. All values are strings, including counts, sizes and dates,
 * so callers format and parse them themselves.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ObteVo.IrpRef.Model {
    /// <summary>
    /// Because Namespace is "", the root and its elements are unqualified, and XML that puts them
    /// in a default namespace will not bind to these properties.
    /// </summary>
    [XmlRoot("Message", Namespace = "")]
    public class Message {
        /// <summary>
        /// Gives the kind of message and is also what ToString returns. Properties left null are
        /// left out of the serialized XML.
        /// </summary>
        [XmlElement(ElementName = "Message_Type")]
        public string MessageType { get; set; }

        /// <summary>
        /// PrivateKey and Private_Key bind to two separate elements, "PrivateKey" and
        /// "Private_Key", and are not aliases of each other.
        /// </summary>
        [XmlElement(ElementName = "PrivateKey")]
        public string PrivateKey { get; set; }

        /// <summary>
        /// XmlElement on a list writes each entry as its own repeated element with no wrapper. On
        /// reading, every matching element adds one entry in document order; the same holds for all
        /// List properties here.
        /// </summary>
        [XmlElement(ElementName = "Certificate_Name")]
        public List<string> CertificateName { get; set; }

        [XmlElement(ElementName = "NodeID")]
        public List<string> NodeID { get; set; }

        [XmlElement(ElementName = "Created")]
        public string Created { get; set; }

        [XmlElement(ElementName = "Certificate_Type")]
        public string Certificate_Type { get; set; }

        [XmlElement(ElementName = "Request_Status")]
        public string RequestStatus { get; set; }

        /// <summary>
        /// The element name is UserID while the property is UserId; the attribute decides the XML
        /// name, not the casing of the property.
        /// </summary>
        [XmlElement(ElementName = "UserID")]
        public List<string> UserId { get; set; }

        [XmlElement(ElementName = "Reg_ID")]
        public string RegID { get; set; }

        [XmlElement(ElementName = "Password")]
        public string Password { get; set; }

        [XmlElement(ElementName = "Client_Key")]
        public string ClientKey { get; set; }

        [XmlElement(ElementName = "Email_Address")]
        public string EmailAddress { get; set; }

        [XmlElement(ElementName = "Protocol_Version")]
        public string Protocol_Version { get; set; }

        /// <summary>
        /// Raw capability names. IRPHelper.ToCapabilities can turn such a list into Capability
        /// values, dropping names it does not recognize.
        /// </summary>
        [XmlElement(ElementName = "Capability")]
        public List<string> Capability { get; set; }

        [XmlElement(ElementName = "Hierarchy_Name")]
        public List<string> Hierarchy_Name { get; set; }

        [XmlElement(ElementName = "Root_Cert_Name")]
        public string Root_Cert_Name { get; set; }

        [XmlElement(ElementName = "Root_Key_Name")]
        public string Root_Key_Name { get; set; }

        [XmlElement(ElementName = "Int_Cert_Name")]
        public string Int_Cert_Name { get; set; }

        [XmlElement(ElementName = "Int_Key_Name")]
        public string Int_Key_Name { get; set; }

        [XmlElement(ElementName = "CRL_URL")]
        public string CRL_URL { get; set; }

        [XmlElement(ElementName = "CPS_URL")]
        public string CPS_URL { get; set; }

        [XmlElement(ElementName = "Private_Key_Name")]
        public List<string> Private_Key_Name { get; set; }

        [XmlElement(ElementName = "PKCS12_Name")]
        public List<string> PKCS12_Name { get; set; }

        [XmlElement(ElementName = "Common_Name")]
        public string Common_Name { get; set; }

        [XmlElement(ElementName = "JabberID")]
        public string JabberID { get; set; }

        [XmlElement(ElementName = "Organization_Unit")]
        public string Organization_Unit { get; set; }

        [XmlElement(ElementName = "Organization")]
        public string Organization { get; set; }

        [XmlElement(ElementName = "Locality")]
        public string Locality { get; set; }

        [XmlElement(ElementName = "StateOrProvince")]
        public string StateOrProvince { get; set; }

        [XmlElement(ElementName = "Country_Code")]
        public string Country_Code { get; set; }

        [XmlElement(ElementName = "Address")]
        public string Address { get; set; }

        [XmlElement(ElementName = "Timezone")]
        public string Timezone { get; set; }

        [XmlElement(ElementName = "Contact1")]
        public string Contact1 { get; set; }

        [XmlElement(ElementName = "Contact2")]
        public string Contact2 { get; set; }

        [XmlElement(ElementName = "Contact3")]
        public string Contact3 { get; set; }

        [XmlElement(ElementName = "Contact4")]
        public string Contact4 { get; set; }

        [XmlElement(ElementName = "Presence")]
        public string Presence { get; set; }

        /// <summary>
        /// The IPv6 and IPv4 addresses are kept as unchecked strings, and nothing here verifies
        /// their format.
        /// </summary>
        [XmlElement(ElementName = "IPv6_Address")]
        public string IPv6_Address { get; set; }

        [XmlElement(ElementName = "IPv4_Address")]
        public string IPv4_Address { get; set; }

        [XmlElement(ElementName = "Nodename")]
        public List<string> Nodename { get; set; }

        [XmlElement(ElementName = "Certificate")]
        public string Certificate { get; set; }

        [XmlElement(ElementName = "MessageID")]
        public string MessageID { get; set; }

        [XmlElement(ElementName = "Message_Request_Type")]
        public string MessageRequestType { get; set; }

        [XmlElement(ElementName = "Root_Certificate")]
        public string Root_Certificate { get; set; }

        [XmlElement(ElementName = "Int_Certificate")]
        public string Int_Certificate { get; set; }

        [XmlElement(ElementName = "Private_Key")]
        public string Private_Key { get; set; }

        [XmlElement(ElementName = "Last_Registered")]
        public string Last_Registered { get; set; }

        [XmlElement(ElementName = "Filter")]
        public string Filter { get; set; }

        /// <summary>
        /// Numeric values such as Max_Count, KeySize, Signature_KeySize and RenewalDays are
        /// strings, so a value the receiver cannot parse still passes serialization without error.
        /// </summary>
        [XmlElement(ElementName = "Max_Count")]
        public string Max_Count { get; set; }

        [XmlElement(ElementName = "Last_Seen")]
        public string Last_Seen { get; set; }

        [XmlElement(ElementName = "CSR")]
        public string CSR { get; set; }

        [XmlElement(ElementName = "Algorithm_Name")]
        public string Algorithm_Name { get; set; }

        [XmlElement(ElementName = "KeySize")]
        public string KeySize { get; set; }

        [XmlElement(ElementName = "Reason")]
        public string Reason { get; set; }

        [XmlElement(ElementName = "Validity")]
        public string Validity { get; set; }

        [XmlElement(ElementName = "Revocation")]
        public string Revocation { get; set; }

        [XmlElement(ElementName = "PKCS12")]
        public string PKCS12 { get; set; }

        [XmlElement(ElementName = "PKCS7")]
        public string PKCS7 { get; set; }

        [XmlElement(ElementName = "CSR_Name")]
        public List<string> CSR_Name { get; set; }

        [XmlElement(ElementName = "Signature_KeySize")]
        public string Signature_KeySize { get; set; }

        /// <summary>
        /// Serialized as "KeyArchive", not under the property name ArchivedKey.
        /// </summary>
        [XmlElement(ElementName = "KeyArchive")]
        public List<string> ArchivedKey { get; set; }

        [XmlElement(ElementName = "RenewalDays")]
        public string RenewalDays { get; set; }

        [XmlElement(ElementName = "ClientID")]
        public string ClientID { get; set; }

        [XmlElement(ElementName = "Issuer")]
        public string Issuer { get; set; }

        /// <summary>
        /// Returns MessageType, which is null when the element was absent or never set.
        /// </summary>
        public override string ToString() {
            return MessageType;
        }

    }
}
