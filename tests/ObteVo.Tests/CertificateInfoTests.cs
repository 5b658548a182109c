// The certificate list (cards, validity, background OCSP/CRL check) and the certificate info
// page (signing/encryption tabs, install, revoke, delete) through the app as the host starts
// it, against the IRP server stand-in (stubs/IrpServer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Android.App;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Data.UI;
using ObteVo.Droid;
using ObteVo.Helpers;
using ObteVo.Host;
using ObteVo.Utils;
using ObteVo.Views;
using Xunit;

namespace ObteVo.Tests
{
    /// <summary>
    /// Both the constructor and Dispose reset the test server's certificates through
    /// TestServer.ForgetCertificates, so no test sees another's enrolments.
    /// </summary>
    public class CertificateInfoTests : IDisposable
    {
        public CertificateInfoTests() => TestServer.ForgetCertificates();

        public void Dispose() => TestServer.ForgetCertificates();

        /// <summary>
        /// One user can own several rows, for example a signing and an encryption certificate, so
        /// this returns a list filtered by e-mail.
        /// </summary>
        static List<TCertificate> Rows(string user) => CertificateManager.Instance.GetAll().Where(c => c.email == user).ToList();

        /// <summary>
        /// Null when no cvCertificates view is found, because the null-conditional applies to the
        /// result of Find.
        /// </summary>
        static CertificateCardItem Card => (CertificateCardItem)((PanCardView.CarouselView)Phone.Find("cvCertificates"))?.SelectedItem;

        /// <summary>
        /// The page shows the serial with hyphens; they are stripped so it compares equal to the
        /// stored serialNo.
        /// </summary>
        static string ShownSerial => ((CustomCert)Phone.CurrentPage.BindingContext).serialNo.Replace("-", "");

        /// <summary>A fresh user of the domain enrolled by e-mail and password, then the app started again.</summary>
        static string Enrolled(string domain, Action<TCertificate> changeRow = null)
        {
            // The app is started before enrolling so the enrolment runs through it. Each row is
            // removed, changed and inserted again, then the app is restarted so the list is
            // rebuilt from the changed rows. With no changeRow the loop runs over an empty list.
            var user = TestServer.NewUser(domain, out var password);
            Phone.Start();
            TestServer.Enrol(user, password);
            foreach (var row in changeRow == null ? new List<TCertificate>() : Rows(user))
            {
                CertificateManager.Instance.RemoveCert(row.id);
                changeRow(row);
                row.Insert();
            }
            Phone.Start();
            return user;
        }

        /// <summary>Opens the card's info page and confirms the popup's button after tapping the page's one.</summary>
        static void OpenInfoAndConfirm(string button, string confirm)
        {
            // Settle is needed before the type check because the tap navigates asynchronously.
            Phone.Tap("cvCertificates");
            Phone.Settle();
            Assert.IsType<CertificateInfo>(Phone.CurrentPage);
            Assert.True(TestServer.Shows(button));
            Phone.Tap(button);
            Phone.Tap(confirm);
        }

        /// <summary>
        /// Null when no progress popup is showing.
        /// </summary>
        static string Progress => Phone.Views().FirstOrDefault(v => v.Name == "lbProgress")?.Text;

        [Fact]
        public void List_ShowsTheCardWithItsValidity_AndItsInfoTabsShowTheSigningAndTheEncryptionCertificate()
        {
            var user = Enrolled("plain.test");

            Assert.IsType<CertificatesHome>(Phone.CurrentPage);
            var rows = Rows(user);
            var views = Phone.Views().Select(v => v.Text).ToList();
            Assert.Contains(user, views);
            // rows[0] is the first stored row of the user; its validUpto text must appear on the
            // card.
            Assert.Contains("Valid until " + rows[0].validUpto, views);
            Assert.Contains(views, t => t.EndsWith(" days left"));
            Assert.Equal((System.Drawing.Color)"CertValid".ToColor(), Card.ValidityColor);

            Phone.Tap("cvCertificates");
            Phone.Settle();
            Assert.IsType<CertificateInfo>(Phone.CurrentPage);
            Assert.Contains(Phone.Views(), v => v.Text == "E-mail: " + user);
            Assert.Contains(Phone.Views(), v => v.Text == "Name: IrpServer Stand-in CA");
            // The two tabs switch the page's binding context, so ShownSerial changes to the
            // certificate of the chosen tab.
            Phone.Tap("frSignCert");
            Assert.Equal(rows.Single(r => r.IsSigningCert()).serialNo, ShownSerial);
            Phone.Tap("frEncryptCert");
            Assert.Equal(rows.Single(r => r.IsEncryptionCert()).serialNo, ShownSerial);
        }

        [Fact]
        public void Swipe_BringsUpTheOtherAccountsCard_AndTheTapOpensItsInfo()
        {
            Phone.Start();
            var users = new List<string>();
            foreach (var domain in new[] { "plain.test", "dual.test" })
            {
                users.Add(TestServer.NewUser(domain, out var password));
                TestServer.Enrol(users.Last(), password);
            }
            // The card selected at start belongs to one of the two users; the other user's card is
            // expected after one swipe.
            var other = users.Single(u => u != Card.Email);

            Assert.True(Phone.Do("swipe cvCertificates"));
            Phone.Tap("cvCertificates");
            Phone.Settle();

            Assert.IsType<CertificateInfo>(Phone.CurrentPage);
            Assert.Contains(Phone.Views(), v => v.Text == "E-mail: " + other);
        }

        [Fact]
        public void BackgroundCheck_TurnsACertificateRevokedAtTheServerIntoARevokedCardAndRow()
        {
            var user = TestServer.NewUser("dual.test", out var password);
            Phone.Start();
            TestServer.Enrol(user, password);
            var row = Rows(user).Single();
            // Revocation happens only at the server; the app learns of it after the restart,
            // through its background check.
            TestServer.Server.Ca.Revoke(TestServer.Server.Ca.FindBySerial(row.serialNo), "test");

            Phone.Start();

            // RunUntil polls until the row's status is REVOKED and the not-found message is shown,
            // since the check runs in the background.
            Assert.True(TestServer.RunUntil(() => Rows(user).Single().status == CertStatus.REVOKED.IntVal() &&
                Phone.Views().Any(v => v.Text == SixResources.ErrValidCertNotFound)));
            // A revoked card is drawn in the same colour as an expired one.
            Assert.Equal((System.Drawing.Color)"CertExpired".ToColor(), Card.ValidityColor);
        }

        [Fact]
        public void Install_HandsEveryCertificateWithItsKeyToTheInstaller_ReportsSuccess_AndRemovesTheExport()
        {
            var user = Enrolled("plain.test");
            // Cleared first, so Assert.Single below sees only this install.
            AndroidHost.InstalledCertificates.Clear();
            var printed = new List<string>();
            var print = AndroidHost.Print;
            AndroidHost.Print = printed.Add;
            try
            {
                Phone.Tap("cvCertificates");
                Phone.Settle();
                Phone.Tap("btnInstall");
                Assert.True(TestServer.RunUntil(() => printed.Contains("toast " + SixResources.AlertCerInstallSuccess)));
            }
            finally
            {
                AndroidHost.Print = print;
            }

            // The export is PKCS#12 with an empty password. It must hold one certificate per
            // stored row, each with its private key, and the export folder under DataDir must be
            // gone afterwards.
            var installed = X509CertificateLoader.LoadPkcs12Collection(Assert.Single(AndroidHost.InstalledCertificates), "");
            Assert.Equal(Rows(user).Select(r => r.serialNo).OrderBy(s => s), installed.Select(c => c.SerialNumber).OrderBy(s => s));
            Assert.All(installed, c => Assert.True(c.HasPrivateKey));
            Assert.False(Directory.Exists(Path.Combine(AndroidHost.DataDir, "lormetia_pfx")));
            Assert.Null(App.INSTANCE.certInfoPage);
        }

        /// <summary>
        /// The list test shows plain.test enrolling a signing and an encryption row, and the
        /// background test takes a single dual.test row. Revoking one row therefore leaves 1 or 0.
        /// </summary>
        [Theory]
        [InlineData("plain.test", 1)]
        [InlineData("dual.test", 0)]
        public void Revoke_FromTheInfoPage_RevokesAtTheServer_AndRemovesTheCertificateFromTheApp(string domain, int left)
        {
            // canRevoke is set so the info page offers btnRevokeCert.
            var user = Enrolled(domain, row => row.canRevoke = true);
            var serial = Card.tCert.serialNo;

            OpenInfoAndConfirm("btnRevokeCert", "BtnRevoke");
            Assert.True(TestServer.RunUntil(() => Progress == SixResources.CertRevokeSuccessMsg));
            // Closing the progress popup returns the app to the list; Settle waits for that
            // navigation.
            Phone.Tap("btnProgress");
            Phone.Settle();

            Assert.NotNull(TestServer.Server.Ca.FindBySerial(serial).Revoked);
            Assert.DoesNotContain(Rows(user), r => r.serialNo == serial);
            Assert.Equal(left, Rows(user).Count);
            Assert.Null(CertHelper.GetDataFromSecureStorage(serial));
            Assert.IsType<CertificatesHome>(Phone.CurrentPage);
            Assert.DoesNotContain(Phone.Views(), v => v.Text == user);
        }

        [Fact]
        public void Revoke_WhenNoServerOfTheDomainAnswers_ShowsTheError_AndKeepsTheCertificate()
        {
            // No server answers for nowhere.test, so the revoke request must fail. The certificate
            // is built and stored locally with key usage and the e-mail protection EKU
            // 1.3.6.1.5.5.7.3.4.
            const string user = "nora@nowhere.test";
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Nora, E=" + user, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.4") }, false));
            using var x509 = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(200));
            x509.SaveCertToSecureStorage(x509.SerialNumber);
            new TCertificate
            {
                name = "Nora", uid = user, email = user, certProvider = "Nora", organization = "Nowhere", canRevoke = true,
                validityTime = x509.NotAfter.ToUnixTimestamp(), validUpto = x509.NotAfter.ToString("dd MMM yyyy"),
                certificate = Convert.ToBase64String(x509.RawData), serialNo = x509.SerialNumber, renewalPeriod = 30, mobile = "", country = ""
            }.Insert();
            Phone.Start();

            OpenInfoAndConfirm("btnRevokeCert", "BtnRevoke");

            // On failure, the error is shown with a close button, and both the row and the
            // secure-storage entry stay.
            Assert.True(TestServer.RunUntil(() => Progress == SixResources.CertRevokeErrorMsg));
            Assert.True(TestServer.Shows("btnCloseProgressPopup"));
            Assert.Single(Rows(user));
            Assert.NotNull(CertHelper.GetDataFromSecureStorage(x509.SerialNumber));
        }

        [Fact]
        public void Delete_RemovesEveryCertificateOfTheAccount_ItsSecureStorageAndReminders_AndTheCard()
        {
            var user = Enrolled("plain.test");
            var rows = Rows(user);
            // Reminder notifications are keyed by uid; their ids must match scheduled alarms
            // before the delete and none after it.
            var reminders = NotificationDbManager.Instance.GetByUid(user).Select(n => n.id).ToList();
            Assert.NotEmpty(reminders);
            Assert.Contains(AndroidHost.Alarms, a => reminders.Contains(a.Id));

            OpenInfoAndConfirm("btnDeleteCert", "BtnDelete");
            Phone.Settle();

            Assert.Empty(Rows(user));
            Assert.All(rows, r => Assert.Null(CertHelper.GetDataFromSecureStorage(r.serialNo)));
            Assert.Empty(NotificationDbManager.Instance.GetByUid(user));
            Assert.DoesNotContain(AndroidHost.Alarms, a => reminders.Contains(a.Id));
            Assert.IsType<CertificatesHome>(Phone.CurrentPage);
            // With no cards left, the list shows its empty placeholder.
            Assert.True(TestServer.Shows("slEmptyPlaceholder"));
        }
    }
}
