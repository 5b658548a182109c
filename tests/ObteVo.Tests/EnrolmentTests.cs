// Enrolment by e-mail and password through the app as the host starts it, against the IRP
// server stand-in (stubs/IrpServer): DNS SRV, STARTTLS, UPA, hierarchy, key recovery, CSR, backup,
// publish, save, install, Done.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Android.App;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Droid;
using ObteVo.Helpers;
using ObteVo.Host;
using ObteVo.IrpRef.Core;
using ObteVo.IrpRef.Exceptions;
using ObteVo.IrpRef.Model;
using ObteVo.Views;
using Xunit;

namespace ObteVo.Tests
{
    /// <summary>
    /// Runs whole enrolments through the app's UI, where a fresh user is created on the IRP test
    /// server and TestServer.Enrol drives the login. Each test first forgets stored certificates
    /// and starts the app, so nothing carries over. Saved checks that the database rows, the secure
    /// storage and the one PKCS#12 handed to the installer all hold the same certificates with
    /// private keys, and it returns them keyed by certificate type. The finally blocks forget
    /// certificates again for the tests after them.
    /// </summary>
    public class EnrolmentTests
    {
        static void StartWithoutCertificates()
        {
            TestServer.ForgetCertificates();
            Phone.Start();
        }

        /// <summary>The user's card is on the list; its certificates are rows of obtevo.db, in secure storage
        /// with their keys and in the PKCS#12 the system installer got. Returns them by type.</summary>
        static Dictionary<SMCertificateType, X509Certificate2> Saved(string user)
        {
            Assert.IsType<CertificatesHome>(Phone.CurrentPage);
            Assert.Contains(Phone.Views(), v => v.Text == user);
            // Rows are matched by e-mail, and each row's serial number is the key into secure
            // storage.
            var rows = CertificateManager.Instance.GetAll().Where(c => c.email == user).ToList();
            var stored = rows.Select(r => CertHelper.GetCertFromSecureStorageToX509(r.serialNo)).ToList();
            Assert.All(stored, c => Assert.True(c.HasPrivateKey));
            // Exactly one PKCS#12, with an empty password, must have been installed, and its
            // serial set must equal the database's.
            var installed = X509CertificateLoader.LoadPkcs12Collection(Assert.Single(AndroidHost.InstalledCertificates), "");
            Assert.Equal(rows.Select(r => r.serialNo).OrderBy(s => s), installed.Select(c => c.SerialNumber).OrderBy(s => s));
            Assert.All(installed, c => Assert.True(c.HasPrivateKey));
            // ToDictionary throws on a repeated type, so a user may hold at most one certificate
            // of each type.
            return stored.ToDictionary(c => CertHelper.GetCertType(c));
        }

        [Fact]
        public void EmailAndPassword_EnrolsEncryptionAndSigningCertificates_ListedAfterDone()
        {
            var user = TestServer.NewUser("plain.test", out var password);
            StartWithoutCertificates();
            try
            {
                TestServer.Enrol(user, password);

                var certs = Saved(user);
                // The plain.test domain yields separate signing and encryption certificates.
                Assert.Equal(new[] { SMCertificateType.kSignOnly, SMCertificateType.kEncOnly }, certs.Keys.OrderBy(t => t));
                Assert.All(certs.Values, c => Assert.Equal(user, c.GetNameInfo(X509NameType.EmailName, false)));
                Assert.All(certs.Values, c => Assert.True(TestServer.Server.Ca.IsValid(c)));
                // The encryption key is backed up on the server.
                var archive = Assert.Single(TestServer.Server.Ca.Archives(user));
                Assert.Equal(certs[SMCertificateType.kEncOnly].SerialNumber,
                    X509CertificateLoader.LoadPkcs12(System.Convert.FromBase64String(archive.Pkcs12), "").SerialNumber);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void ClosedSession_IsNoLongerAuthenticated_WhenOpenedAgain()
        {
            var user = TestServer.NewUser("plain.test", out var password);
            // Connects straight to the domain's port from the server data, without the app's UI.
            var port = int.Parse(TestServer.Server.Data.Domain("plain.test")["port"]);
            var manager = new IRPClientManagerV2(new List<IPEndPoint> { new IPEndPoint(IPAddress.Loopback, port) });
            manager.Open();
            manager.GetIRPCapabilities();
            // A successful Authenticate returns the user name.
            Assert.Equal(user, manager.Authenticate(new IrpCredential { UserName = user, Password = password }));
            manager.Close();

            manager.Open();
            // Reopening starts an unauthenticated session, so a call that needs login fails with
            // the authentication error.
            Assert.Equal(SixResources.ErrAuthFailed, Assert.Throws<SMException>(() => manager.GetKeyHistory(user)).Message);
            manager.Close();
        }

        [Fact]
        public void DualKeyPairDomain_EnrolsOneDualUsageCertificate_WithTheServersRenewalDays()
        {
            var user = TestServer.NewUser("dual.test", out var password);
            StartWithoutCertificates();
            try
            {
                TestServer.Enrol(user, password);

                Assert.Equal(SMCertificateType.kDualUsage, Assert.Single(Saved(user)).Key);
                // The renewal period stored with the certificate is the 45 days the dual.test
                // domain gives.
                Assert.Equal(45, CertificateManager.Instance.GetAll().Single(c => c.email == user).renewalPeriod);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void SecondLogin_OnADeviceWithoutTheCertificate_RecoversTheArchivedKey()
        {
            var user = TestServer.NewUser("plain.test", out var password);
            StartWithoutCertificates();
            try
            {
                TestServer.Enrol(user, password);
                var first = Saved(user)[SMCertificateType.kEncOnly];

                // Forgets the certificates and restarts, as on a new device, before the second
                // login.
                StartWithoutCertificates();
                TestServer.Enrol(user, password);

                var recovered = Saved(user)[SMCertificateType.kEncOnly];
                Assert.Equal(first.SerialNumber, recovered.SerialNumber);
                // The recovered private key's public part equals the first certificate's public
                // key, so the archived key came back.
                Assert.Equal(first.GetRSAPublicKey().ExportSubjectPublicKeyInfo(), recovered.GetRSAPrivateKey().ExportSubjectPublicKeyInfo());
                // Still a single archive: recovery does not escrow the key again.
                Assert.Single(TestServer.Server.Ca.Archives(user));
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Theory]
        [InlineData(null, "wrong-password", SixResources.ErrAuthFailed)]
        [InlineData("nodomain", "any-password", SixResources.ErrInvalidEmailId)]
        public void FailedLogin_ShowsTheReason_AndSavesNothing(string email, string password, string reason)
        {
            // A null email means an existing user with a wrong password; "nodomain" has no domain
            // part to look up.
            email ??= TestServer.NewUser("plain.test", out _);
            StartWithoutCertificates();

            TestServer.Login(email, password);

            // The error button is shown, and the status text gives the expected reason.
            Assert.True(TestServer.Shows("fErrButton"));
            Assert.Equal(reason, TestServer.Status);
            Assert.Empty(CertificateManager.Instance.GetAll());
            Assert.Empty(AndroidHost.InstalledCertificates);
        }
    }
}
