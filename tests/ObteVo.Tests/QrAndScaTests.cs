// The QR code and stored signing certificate (SCA) ways in, through the app as the host
// starts it, against the IRP server stand-in (stubs/IrpServer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Android.App;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Droid;
using ObteVo.Helpers;
using ObteVo.Host;
using ObteVo.Views;
using Xunit;

namespace ObteVo.Tests
{
    /// <summary>
    /// Tests the QR code, stored signing certificate and renewal logins through the app's UI
    /// against the IRP test server. NewUser and Change rewrite the server's user entry so a test
    /// can remove the password and leave only the QR code or the certificate as the way in. Scan
    /// opens the scanner and feeds it text. RunWithoutPassword drives the app until Done or an
    /// error and notes whether the password prompt appeared. DoneAndListed taps Done and checks
    /// that the installed certificates are among the stored ones with keys.
    /// </summary>
    public class QrAndScaTests
    {
        /// <summary>A fresh plain.test user; the server then keeps these fields (a null drops one).</summary>
        static string NewUser(out string password, params (string Key, string Value)[] fields)
        {
            var user = TestServer.NewUser("plain.test", out password);
            // Setting the password first lets the given fields remove it again.
            Change(user, ("password", password));
            Change(user, fields);
            return user;
        }

        static void Change(string user, params (string Key, string Value)[] fields)
        {
            var old = TestServer.Server.Data.Users[user];
            var kept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only these keys are carried over, and only those with a value; the lookup is
            // case-insensitive.
            foreach (var key in new[] { "password", "cn", "o", "ou", "l", "c", "qrsalt", "days" })
                if (old[key] != null) kept[key] = old[key];
            foreach (var (key, value) in fields)
                if (value == null) kept.Remove(key); else kept[key] = value;
            TestServer.Server.Data.Users[user] = new IrpServer.Entry(user, kept);
        }

        /// <summary>Runs the flow to its end; false if the password prompt showed on the way.</summary>
        static bool RunWithoutPassword()
        {
            var asked = false;
            Assert.True(TestServer.RunUntil(() =>
            {
                // Once the prompt's Continue button has been seen, asked stays true.
                asked |= TestServer.Shows("btnContinue");
                return TestServer.Shows("btnDone") || TestServer.Shows("fErrButton");
            }, 180), "no end: " + TestServer.Status);
            return !asked;
        }

        /// <summary>Done: the user's card is listed and what the system installer got last is theirs, with keys.
        /// Returns the user's stored certificates.</summary>
        static List<X509Certificate2> DoneAndListed(string user)
        {
            Assert.True(TestServer.Shows("btnDone"), TestServer.Status);
            Phone.Tap("btnDone");
            Phone.Settle();
            Assert.IsType<CertificatesHome>(Phone.CurrentPage);
            Assert.Contains(Phone.Views(), v => v.Text == user);
            var stored = CertificateManager.Instance.GetAll().Where(c => c.email == user)
                .Select(c => CertHelper.GetCertFromSecureStorageToX509(c.serialNo)).ToList();
            // Only the last PKCS#12 is checked, with an empty password, since earlier enrolments
            // in the test also installed some.
            var installed = X509CertificateLoader.LoadPkcs12Collection(AndroidHost.InstalledCertificates.Last(), "");
            Assert.NotEmpty(installed);
            Assert.All(installed, c => Assert.True(c.HasPrivateKey && stored.Any(s => s.SerialNumber == c.SerialNumber)));
            return stored;
        }

        static void Scan(string text)
        {
            Phone.Tap("Add Certificate");
            Phone.Tap("btnScan");
            // Waits until the scanner page is open before the scanned text is fed in.
            Assert.True(TestServer.RunUntil(() => Phone.CurrentPage is ZXing.Net.Mobile.Forms.ZXingScannerPage, 30));
            Phone.Do("scan " + text);
        }

        [Fact]
        public void QrCode_AsksTheCamera_LogsInWithTheDerivedPassword_AndInstalls()
        {
            // No password of its own: only the one its QR code derives lets the user in.
            var user = NewUser(out _, ("password", null), ("qrsalt", Convert.ToBase64String(RandomNumberGenerator.GetBytes(12))));
            TestServer.ForgetCertificates();
            // Cleared so the camera grant must come from this run.
            lock (AndroidHost.GrantedPermissions) AndroidHost.GrantedPermissions.Clear();
            Phone.Start();
            try
            {
                Scan(IrpServer.ServerData.QrCode(TestServer.Server.Data.Users[user]));

                // Scanning had to ask for the camera permission.
                Assert.Contains(Android.Manifest.Permission.Camera, AndroidHost.GrantedPermissions);
                Assert.True(RunWithoutPassword());
                DoneAndListed(user);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void InvalidQrCode_ShowsInvalidQr()
        {
            // Read only for its getter, before the certificates are forgotten.
            _ = TestServer.Server;
            TestServer.ForgetCertificates();
            Phone.Start();

            Scan("not a code of this app");

            Assert.True(TestServer.RunUntil(() => TestServer.Shows("fErrButton"), 30));
            Assert.Equal(SixResources.InvalidQr, TestServer.Status);
            Assert.Empty(CertificateManager.Instance.GetAll());
        }

        [Fact]
        public void StoredSigningCertificate_LogsInAsTheTlsClientCertificate_WithoutPassword()
        {
            var user = NewUser(out var password);
            TestServer.ForgetCertificates();
            Phone.Start();
            try
            {
                TestServer.Enrol(user, password);
                // From now on the server knows no password for the user: only the certificate lets them in.
                Change(user, ("password", null));

                Phone.Tap("Add Certificate");
                // Only the user id is typed; the password prompt must not appear.
                Phone.Type("etUserId", user);
                Phone.Tap("btnLogin");

                Assert.True(RunWithoutPassword());
                DoneAndListed(user);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void RenewFromCertificateInfo_LogsInByTheStoredCertificate_AndInstallsANewOne()
        {
            // Certificates of 20 days: within the 30-day renewal period from the start.
            var user = NewUser(out var password, ("days", "20"));
            TestServer.ForgetCertificates();
            Phone.Start();
            try
            {
                TestServer.Enrol(user, password);
                // Serials from before renewal, so the new certificates can be told apart.
                var old = CertificateManager.Instance.GetAll().Select(c => c.serialNo).ToList();
                Change(user, ("password", null));

                Phone.Tap("cvCertificates");
                Phone.Settle();
                Assert.IsType<CertificateInfo>(Phone.CurrentPage);
                Phone.Tap("btnRenew");

                Assert.True(RunWithoutPassword());
                // The new certificates are the stored ones whose serials were not there before,
                // and a signing one must be among them.
                var renewed = DoneAndListed(user).Where(c => !old.Contains(c.SerialNumber)).ToList();
                Assert.Contains(renewed, c => CertHelper.GetCertType(c) == SMCertificateType.kSignOnly);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }
    }
}
