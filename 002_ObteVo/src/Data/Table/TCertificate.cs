using System;
using Xamarin.Forms;
using ObteVo.Utils;

namespace ObteVo.Data.Table
{
    /// <summary>
    /// Maps to the certificate table. Members marked Ignore are not stored and are recomputed for
    /// display by CalculateValidity.
    /// </summary>
    [SQLite.Table("certificate")]
    public class TCertificate
    {
        // <summary>
        // Gets or sets the identifier.
        // </summary>
        // <value>
        // The identifier.
        // </value>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        // <summary>
        // Gets or sets the name.
        // </summary>
        // <value>
        // The name.
        // </value>
        public string name { get; set; }

        // <summary>
        // Gets or sets the uid.
        // </summary>
        // <value>
        // The uid.
        // </value>
        public string uid { get; set; }

        // <summary>
        // Gets or sets the provider.
        // </summary>
        // <value>
        // The provider.
        // </value>
        public string certProvider { get; set; }

        // <summary>
        // Gets or sets the organization.
        // </summary>
        // <value>
        // The organization.
        // </value>
        public string organization { get; set; }

        // <summary>
        // Gets or sets the expiry time.
        // </summary>
        // <value>
        // The expiry time.
        // </value>
        public long validityTime { get; set; }

        // <summary>
        // Gets or sets the expiry date.
        // </summary>
        // <value>
        // The expiry date.
        // </value>
        public string validUpto { get; set; }

        // <summary>
        // Gets or sets the certificate.
        // </summary>
        // <value>
        // The certificate.
        // </value>
        public string certificate { get; set; }

        // <summary>
        // Gets or sets the mobile number.
        // </summary>
        // <value>
        // The mobile.
        // </value>
        public string mobile { get; set; }

        // <summary>
        // Gets or sets the country.
        // </summary>
        // <value>
        // The country.
        // </value>
        public string country { get; set; }

        // <summary>
        // Gets or sets the email.
        // </summary>
        // <value>
        // The email.
        // </value>
        public string email { get; set; }


        // <summary>
        // Gets or sets the created date.
        // </summary>
        // <value>
        // The created date.
        // </value>
        public string createdDate { get; set; }


        // <summary>
        // Gets or sets the serial no.
        // </summary>
        // <value>
        // The serial no.
        // </value>
        public string serialNo { get; set; }

        //Certificate renewal period (no. of days before certificate expiry)
        public int renewalPeriod { get; set; }

        //If this certificate can be revoked without converting this to CA
        public bool canRevoke { get; set; }

        //Current status of the certificate
        public int status { get; set; }

        // <summary>
        // Gets or sets the verification.
        // </summary>
        // <value>
        // The verification.
        // </value>
        [SQLite.Ignore]
        public string validityInfo { get; set; }

        // <summary>
        // Gets or sets the color of the verification.
        // </summary>
        // <value>
        // The color of the verification.
        // </value>
        [SQLite.Ignore]
        public Color validityColor { get; set; }

        // <summary>
        // Number of days remaining to expiry.
        // </summary>
        [SQLite.Ignore]
        public double remainingDays { get; set; }

        // <summary>
        // Gets or sets if this is signing/encryption certificate.
        // </summary>
        [SQLite.Ignore]
        public SMCertificateType CertType { get; set; }

        /// <summary>
        /// Within this class, this is set only by CalculateValidity.
        /// </summary>
        [SQLite.Ignore]
        public ValidityStatus validityStatus { get; set; }

        // <summary>
        // Calculates the remaining days and limits.
        // </summary>
        public void CalculateValidity()
        {
            // When validityTime is zero or negative, the remaining days, text and colour are left
            // unchanged. The revoked check below still runs.
            if (validityTime > 0)
            {
                DateTime expiry = validityTime.ToDateTime();
                // Ceiling rounds a partial day up. An expiry 2.3 days away gives 3. An expiry half
                // a day ago gives 0, which falls in the expired branch.
                remainingDays = (int)(Math.Ceiling(expiry.Subtract(DateTime.Now).TotalDays));
                // A renewal period of zero or less becomes 30. This value is written back to the
                // stored property, so it is kept if the object is saved.
                renewalPeriod = renewalPeriod > 0 ? renewalPeriod : 30;
                // With a period of 30, a value of 31 days is VALID. Values from 30 down to 1 are
                // READYTORENEW, and 0 or less is EXPIRED. A value equal to the period counts as
                // ready to renew.
                if (remainingDays > renewalPeriod)
                {
                    validityColor = "CertValid".ToColor();
                    validityInfo = $"{remainingDays} days left";
                    validityStatus = ValidityStatus.VALID;
                }
                else if (remainingDays > 0)
                {
                    validityColor = "CertRenew".ToColor();
                    validityInfo = $"{CertType.GetDescription()} will expire in {remainingDays} days";
                    validityStatus = ValidityStatus.READYTORENEW;
                }
                else
                {
                    validityColor = "CertExpired".ToColor();
                    // Abs turns -5 into "expired 5 days ago". A value of 0 reads "expired 0 days
                    // ago".
                    validityInfo = $"{CertType.GetDescription()} expired {Math.Abs(remainingDays)} days ago";
                    validityStatus = ValidityStatus.EXPIRED;
                }
            }
            // This check runs last, so revocation overrides any date-based result, even when there
            // is no validityTime.
            if (status == CertStatus.REVOKED.IntVal())
            {
                validityColor = "CertExpired".ToColor();
                validityInfo = CertType.GetDescription() + " has been revoked";
                validityStatus = ValidityStatus.REVOKED;
            }
        }

        public override String ToString()
        {
            return $"id:{id}, uid:{uid}, sNo:{serialNo}, renewalPeriod:{renewalPeriod}, validUpto:{validUpto}";
        }
    }

}
