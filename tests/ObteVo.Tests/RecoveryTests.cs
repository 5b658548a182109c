// The key recovery branches of enrolment through the app as the host starts it, against the
// IRP server stand-in (stubs/IrpServer): KEYRECOVERY (recovery.test), KEYESCROW (escrow.test) and the
// manual unlock of a server newer than 1.0 (manual.test).
using System;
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
    public class RecoveryTests
    {
        /// <summary>A device without certificates: Add Certificate, e-mail, Login, password, Continue; returns
        /// once the named view shows (or the error button).</summary>
        static void LogIn(string email, string password, string until)
        {
            // Forgetting certificates before Start makes the app open with an empty list, so Add
            // Certificate is on offer; a second LogIn in one test therefore starts from a device
            // with nothing installed.
            TestServer.ForgetCertificates();
            Phone.Start();
            // The discarded read only evaluates the Server getter, before the first request is
            // sent.
            _ = TestServer.Server;
            Phone.Tap("Add Certificate");
            Phone.Type("etUserId", email);
            Phone.Tap("btnLogin");
            // RunUntil drives the app until the condition holds; if it returns false, the assert
            // message carries TestServer.Status so the failure shows where the flow stopped.
            Assert.True(TestServer.RunUntil(() => TestServer.Shows("btnContinue")), TestServer.Status);
            Phone.Type("etPassword", password);
            Phone.Tap("btnContinue");
            // Waiting on either the target view or the error button ends the wait as soon as the
            // flow fails. The next assert tells the two apart and fails with the status text when
            // only the error button showed.
            Assert.True(TestServer.RunUntil(() => TestServer.Shows(until) || TestServer.Shows("fErrButton")), TestServer.Status);
            Assert.True(TestServer.Shows(until), TestServer.Status);
        }

        /// <summary>Taps the button (if any) and then Done; returns the certificates installed, which are the ones listed.</summary>
        static X509Certificate2Collection Done(string tap, string user)
        {
            // A null tap is for flows that reach Done with no popup, as in the key recovery test.
            if (tap != null) Phone.Tap(tap);
            Assert.True(TestServer.RunUntil(() => TestServer.Shows("btnDone") || TestServer.Shows("fErrButton")), TestServer.Status);
            Assert.True(TestServer.Shows("btnDone"), TestServer.Status);
            Phone.Tap("btnDone");
            // Settle lets the move back to the certificate list finish before the page type is
            // checked.
            Phone.Settle();
            Assert.IsType<CertificatesHome>(Phone.CurrentPage);
            Assert.Contains(Phone.Views(), v => v.Text == user);
            // Assert.Single requires exactly one installed PKCS#12 bundle. It is read with an
            // empty password and can hold several certificates, such as the signing and encryption
            // pair that Of picks from.
            var installed = X509CertificateLoader.LoadPkcs12Collection(Assert.Single(AndroidHost.InstalledCertificates), "");
            Assert.All(installed, c => Assert.True(c.HasPrivateKey));
            // Serial numbers are sorted on both sides, so the order of store rows and bundle
            // entries does not matter. This ties every listed row of the user to an installed
            // certificate, and every installed certificate back to a row.
            Assert.Equal(CertificateManager.Instance.GetAll().Where(c => c.email == user).Select(c => c.serialNo).OrderBy(s => s),
                installed.Select(c => c.SerialNumber).OrderBy(s => s));
            return installed;
        }

        /// <summary>
        /// Single throws unless exactly one certificate in the collection has the type, so a bundle
        /// with two encryption certificates fails the test here.
        /// </summary>
        static X509Certificate2 Of(X509Certificate2Collection certs, SMCertificateType type) =>
            certs.Single(c => CertHelper.GetCertType(c) == type);

        [Fact]
        public void KeyRecovery_RecoversTheEscrowedKeyOnAnotherDevice_AndEnrolsOnlyTheSigningCertificate()
        {
            // The domain passed to NewUser picks the server branch; the account's password comes
            // back through the out parameter.
            var user = TestServer.NewUser("recovery.test", out var password);
            try
            {
                LogIn(user, password, "btnDone");
                var first = Of(Done(null, user), SMCertificateType.kEncOnly);
                // One unlocked archive on the server is what the second enrolment has to recover
                // from.
                Assert.False(Assert.Single(TestServer.Server.Ca.Archives(user)).Locked);

                // LogIn forgets the installed certificates first, so this sign-in meets an empty
                // device and cannot reuse the first key.
                LogIn(user, password, "btnDone");
                var second = Done(null, user);

                var recovered = Of(second, SMCertificateType.kEncOnly);
                // The same serial number, plus a private key whose public part equals the first
                // certificate's public key, shows the first encryption certificate came back with
                // its key rather than as a new key pair.
                Assert.Equal(first.SerialNumber, recovered.SerialNumber);
                Assert.Equal(first.GetRSAPublicKey().ExportSubjectPublicKeyInfo(), recovered.GetRSAPrivateKey().ExportSubjectPublicKeyInfo());
                // The signing certificate is only checked as valid to the CA; it is not compared
                // with the first one.
                Assert.True(TestServer.Server.Ca.IsValid(Of(second, SMCertificateType.kSignOnly)));
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void KeyEscrow_NewCertificate_EscrowsTheNewKeyWithTheServer()
        {
            var user = TestServer.NewUser("escrow.test", out var password);
            try
            {
                // On this domain the flow stops at the non-recoverable escrow popup; the
                // new-certificate button below lets enrolment go on to Done.
                LogIn(user, password, "nonRecoverableEscrowPopup");
                var enc = Of(Done("btnNonRecoverableNewCert", user), SMCertificateType.kEncOnly);

                // The server opened the archive with the passphrase the app sent encrypted to its KEA certificate.
                var archive = Assert.Single(TestServer.Server.Ca.Archives(user));
                Assert.False(archive.Locked);
                // Loading with an empty password works only on an unlocked archive; the manual
                // unlock test shows it throws on a locked one.
                var escrowed = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(archive.Pkcs12), "");
                Assert.Equal(enc.SerialNumber, escrowed.SerialNumber);
                Assert.True(escrowed.HasPrivateKey);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void KeyEscrow_Ok_EndsWithErrNoEscrowRecovery_AndSavesNothing()
        {
            var user = TestServer.NewUser("escrow.test", out var password);
            LogIn(user, password, "nonRecoverableEscrowPopup");

            // Ok on the popup, instead of a new certificate, ends the enrolment with the
            // no-escrow-recovery error.
            Phone.Tap("btnNonRecoverableOk");
            Phone.Settle();

            Assert.True(TestServer.Shows("fErrButton"));
            Assert.Equal(SixResources.ErrNoEscrowRecovery, TestServer.Status);
            // Neither a store row nor an installed certificate is left behind, which is why this
            // test has no try/finally cleanup.
            Assert.Empty(CertificateManager.Instance.GetAll());
            Assert.Empty(AndroidHost.InstalledCertificates);
        }

        [Fact]
        public void ManualUnlock_NewKeyBackedUpUnderTheChosenPassphrase_UnlockedWithItOnAnotherDevice()
        {
            var user = TestServer.NewUser("manual.test", out var password);
            try
            {
                LogIn(user, password, "newCertPassPopup");
                // This passphrase must be the same string as the one typed on the unlock popup
                // below.
                Phone.Type("etNewCertPassphrase", "my backup passphrase");
                var enc = Of(Done("btnNewPassOk", user), SMCertificateType.kEncOnly);
                // The server keeps it locked: it opens only under the user's passphrase.
                var archive = Assert.Single(TestServer.Server.Ca.Archives(user));
                Assert.True(archive.Locked);
                Assert.Throws<CryptographicException>(() => X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(archive.Pkcs12), ""));

                // With the only archive locked, the second sign-in stops at the unlock popup
                // instead of going on to Done.
                LogIn(user, password, "unlockPopupView");
                Phone.Type("etUnlockPassphrase", "my backup passphrase");
                var unlocked = Of(Done("btnUnlock", user), SMCertificateType.kEncOnly);

                Assert.Equal(enc.SerialNumber, unlocked.SerialNumber);
                // The same check as in key recovery: the private key unlocked on the second device
                // matches the first certificate's public key.
                Assert.Equal(enc.GetRSAPublicKey().ExportSubjectPublicKeyInfo(), unlocked.GetRSAPrivateKey().ExportSubjectPublicKeyInfo());
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void ManualUnlock_WrongPassphrase_ShowsErrUnlockPassphrase_AndKeepsTheEntry()
        {
            var user = TestServer.NewUser("manual.test", out var password);
            // Rather than enrolling, the test puts a locked archive straight into the CA: a
            // self-signed certificate exported as PKCS#12 under the password "right".
            using (var key = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=" + user, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));
                TestServer.Server.Ca.AddArchive(new IrpServer.KeyArchive
                {
                    User = user, Name = user, Locked = true, Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                    Pkcs12 = Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, "right")),
                });
            }
            // The archive has to exist before LogIn so the flow reaches the unlock popup.
            LogIn(user, password, "unlockPopupView");

            Phone.Type("etUnlockPassphrase", "wrong");
            Phone.Tap("btnUnlock");
            Phone.Settle();

            // A wrong passphrase keeps the popup open, shows the error in its title and installs
            // nothing.
            Assert.True(TestServer.Shows("unlockPopupView"));
            Assert.Contains(Phone.Views(), v => v.Name == "tvUnlockPassTitle" && v.Text == SixResources.ErrUnlockPassphrase);
            Assert.Empty(AndroidHost.InstalledCertificates);
            // The same entry takes the right passphrase.
            Phone.Type("etUnlockPassphrase", "right");
            Phone.Tap("btnUnlock");
            // This is checked straight after the tap with no Settle, so the popup has to close at
            // once on the right passphrase.
            Assert.False(TestServer.Shows("unlockPopupView"));
            // The unlocked (self-signed) certificate is no valid encryption certificate: a new key asks for its passphrase.
            Assert.True(TestServer.RunUntil(() => TestServer.Shows("newCertPassPopup") || TestServer.Shows("fErrButton")), TestServer.Status);
            // The wait also ends on the error button, so a failure shows the status text instead
            // of timing out.
            Assert.True(TestServer.Shows("newCertPassPopup"), TestServer.Status);
        }
    }
}
