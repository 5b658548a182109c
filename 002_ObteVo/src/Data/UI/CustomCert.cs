/*
 * Turns a TElX509Certificate into plain display strings in its constructor. Subject and issuer
 * name parts and the email go through ReplaceEmptyWithHyphen. The validity dates are formatted as
 * text, the serial number goes through ParseSerialNo, and the id is taken from the caller rather
 * than the certificate.
 */
using ObteVo.Utils;
using SBX509;
namespace ObteVo.Data.UI
{
    public class CustomCert
    {
        public string uName { get; set; }
        public string uEmail { get; set; }
        public string uCountry { get; set; }
        public string uLocality { get; set; }
        public string uOrg { get; set; }
        public string iCountry { get; set; }
        public string iLocality { get; set; }
        public string iOrg { get; set; }
        public string iOrgUnit { get; set; }
        public string iName { get; set; }
        public string validFrom { get; set; }
        public string validTo { get; set; }
        public string serialNo { get; set; }
        public int id {get;set;}

        public CustomCert(TElX509Certificate cert, int id)
        {
            var subject = cert.SubjectName;
            uName = subject.CommonName.ReplaceEmptyWithHyphen();
            uEmail = cert.GetEmail().ReplaceEmptyWithHyphen();
            uCountry = subject.Country.ReplaceEmptyWithHyphen();
            uLocality = subject.Locality.ReplaceEmptyWithHyphen();
            uOrg = subject.Organization.ReplaceEmptyWithHyphen();

            var issuer = cert.IssuerName;
            iCountry = issuer.Country.ReplaceEmptyWithHyphen();
            iLocality = issuer.Locality.ReplaceEmptyWithHyphen();
            iOrg = issuer.Organization.ReplaceEmptyWithHyphen();
            iOrgUnit = issuer.OrganizationUnit.ReplaceEmptyWithHyphen();
            iName = issuer.CommonName.ReplaceEmptyWithHyphen();

            // The "dd MMM yyyy" format gives a two-digit day, the month abbreviation from the
            // current culture and a four-digit year.
            validFrom = cert.ValidFrom.ToString("dd MMM yyyy");
            validTo = cert.ValidTo.ToString("dd MMM yyyy");
            serialNo = cert.SerialNumber.ParseSerialNo();
            this.id = id;
        }
    }
}
