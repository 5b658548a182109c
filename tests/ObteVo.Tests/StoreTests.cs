/*
 * Runs the certificate, configuration and notification stores directly: rows are built in memory,
 * inserted, and read back, updated and removed through the managers' finders. Certificate rows
 * come from self-signed signing certificates made on the fly, so type, remaining days and validity
 * status come from real certificate data. The certificate tests first empty the table and start
 * the app. The configuration and notification tests clear nothing and keep to their own domain and
 * uid names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Host;
using ObteVo.Utils;
using Xunit;

namespace ObteVo.Tests
{
    /// <summary>
    /// The certificate, configuration and notification stores in obtevo.db (under the tests'
    /// temporary data folder), through the members the app calls.
    /// </summary>
    public class StoreTests
    {
        static CertificateManager Certs => CertificateManager.Instance;

        /// <summary>A signing certificate (digital signature + non-repudiation, e-mail protection).</summary>
        static TCertificate SigningCert(string uid, int daysLeft)
        {
            // Only the encoded certificate goes into the row; the key is disposed with the method.
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest($"CN={uid}, E={uid}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Digital signature with non-repudiation, and no key encipherment, is what the store
            // reads back as kSignOnly.
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.4") }, false));
            // NotAfter lies daysLeft days ahead, and the store derives remaining days from it: 10
            // gives 10.
            using var x509 = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(daysLeft));
            return new TCertificate
            {
                name = uid, uid = uid, email = uid, organization = "Store Org",
                validityTime = x509.NotAfter.ToUnixTimestamp(), validUpto = x509.NotAfter.ToString("dd MMM yyyy"),
                certificate = Convert.ToBase64String(x509.RawData), serialNo = x509.SerialNumber,
                renewalPeriod = 30, canRevoke = true
            };
        }

        /// <summary>A started app (its theme colours back CalculateValidity) and an empty certificate table.</summary>
        static void StartWithoutCertificates()
        {
            foreach (var c in Certs.GetAll()) Certs.RemoveCert(c.id);
            Phone.Start();
        }

        [Fact]
        public void Certificates_AreReadBackWithTypeAndValidityFilled()
        {
            StartWithoutCertificates();
            var stored = SigningCert("dora@store.test", 10);
            stored.Insert();

            Assert.Equal(1, Certs.GetCount());
            var row = Certs.GetCertificateBySerialNo(stored.serialNo);
            Assert.Equal(stored.id, row.id);
            Assert.Equal((stored.name, stored.uid, stored.organization, stored.validityTime, stored.validUpto, stored.certificate, stored.canRevoke),
                (row.name, row.uid, row.organization, row.validityTime, row.validUpto, row.certificate, row.canRevoke));
            Assert.Equal(SMCertificateType.kSignOnly, row.CertType);
            // Ten days left, with the row's 30-day renewal period, reads as ready to renew, and
            // the info text is built from the type and day count.
            Assert.Equal(10, row.remainingDays);
            Assert.Equal(ValidityStatus.READYTORENEW, row.validityStatus);
            Assert.Equal("Signing certificate will expire in 10 days", row.validityInfo);
            Assert.Equal(row.serialNo, Assert.Single(Certs.GetAll()).serialNo);
            // An unknown serial gives null rather than an exception.
            Assert.Null(Certs.GetCertificateBySerialNo("00"));
        }

        [Fact]
        public void Certificates_AreFoundByUidAndSerials_UpdatedAndRemoved()
        {
            StartWithoutCertificates();
            var first = SigningCert("erin@store.test", 200);
            var renewed = SigningCert("erin@store.test", 300);
            var other = SigningCert("fred@store.test", 200);
            first.Insert();
            renewed.Insert();
            other.Insert();

            // renewed is inserted after first and expires later, and it is the one returned as
            // latest for the uid.
            Assert.Equal(renewed.id, Certs.GetLatestCertificateByUid("erin@store.test").id);
            // The other certificates of a uid leave out the given serial and every other uid.
            Assert.Equal(renewed.serialNo, Assert.Single(Certs.GetOtherCertsByUid("erin@store.test", first.serialNo)).serialNo);
            // The unknown serial 00 matches nothing; ids are sorted because the order of the
            // result is not checked.
            Assert.Equal(new[] { first.id, other.id },
                Certs.GetMatchingCertsBySerialNos(new List<string> { first.serialNo, other.serialNo, "00" }).Select(c => c.id).OrderBy(i => i));

            // The row's REVOKED status shows as a REVOKED validity status and keeps the row out of
            // GetValidCerts.
            Certs.UpdateStatus(first.id, CertStatus.REVOKED);
            Assert.Equal(ValidityStatus.REVOKED, Certs.GetCertificateBySerialNo(first.serialNo).validityStatus);
            Assert.Equal(new[] { renewed.id, other.id }, Certs.GetValidCerts().Select(c => c.id).OrderBy(i => i));

            Certs.RemoveCert(renewed.id);
            Assert.Equal(2, Certs.GetCount());
            Assert.Null(Certs.GetCertificateBySerialNo(renewed.serialNo));
            // With renewed gone, first is the latest for the uid again.
            Assert.Equal(first.id, Certs.GetLatestCertificateByUid("erin@store.test").id);
            // The remaining rows are removed so later certificate tests start from an empty table.
            foreach (var c in Certs.GetAll()) Certs.RemoveCert(c.id);
        }

        [Fact]
        public void Configuration_IsKeptPerDomainAndItsRenewalDaysUpdated()
        {
            // The configuration is looked up by an address's domain, so an update through one
            // address at config.test shows through another.
            new TConfiguration { domain = "config.test", renewalPeriod = 30 }.Insert();

            var cfg = ConfigurationManager.Instance.GetConfigForEmail("gina@config.test");
            Assert.Equal(("config.test", 30), (cfg.domain, cfg.renewalPeriod));
            ConfigurationManager.Instance.UpdateRenewalDaysByEmail("hugo@config.test", 14);
            Assert.Equal(14, ConfigurationManager.Instance.GetConfigForEmail("gina@config.test").renewalPeriod);
            Assert.Null(ConfigurationManager.Instance.GetConfigForEmail("gina@elsewhere.test"));
        }

        [Fact]
        public void Notifications_AreFoundByUidSerialAndId_AndRemoved()
        {
            var n = NotificationDbManager.Instance;
            new TNotification { uid = "ivy@note.test", notificationId = "9001", serialNo = "0A01", message = "renew", triggerTime = 1700000000000 }.Insert();
            new TNotification { uid = "ivy@note.test", notificationId = "9002", serialNo = "0A02", message = "renew too", triggerTime = 1700000000001 }.Insert();
            new TNotification { uid = "jon@note.test", notificationId = "9003", serialNo = "0B01", message = "other", triggerTime = 1700000000002 }.Insert();

            var one = n.GetByNotificationId("9002");
            Assert.Equal(("ivy@note.test", "0A02", "renew too", 1700000000001L), (one.uid, one.serialNo, one.message, one.triggerTime));
            Assert.Equal(2, n.GetByUid("ivy@note.test").Count);
            Assert.Equal("ivy@note.test", n.GetOneByUid("ivy@note.test").uid);
            Assert.Equal("9003", Assert.Single(n.GetBySerialNo("0B01")).notificationId);
            // Only rows ending in @note.test are counted, since nothing clears the table before
            // this test.
            Assert.Equal(3, n.GetAll().Count(x => x.uid.EndsWith("@note.test")));

            // Removing by serial takes only that row; the user's other row stays.
            n.RemoveBySerialNo("0A01");
            Assert.Equal("0A02", Assert.Single(n.GetByUid("ivy@note.test")).serialNo);
            // Removing by uid leaves other users' rows in place.
            n.RemoveByUid("ivy@note.test");
            Assert.Null(n.GetOneByUid("ivy@note.test"));
            Assert.Null(n.GetByNotificationId("9002"));
            Assert.Single(n.GetByUid("jon@note.test"));
        }
    }
}
