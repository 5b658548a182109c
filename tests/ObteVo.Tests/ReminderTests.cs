// Renewal reminders through the app as it starts: scheduled when a certificate is installed,
// fired by the alarm service, tapped, and acted on (certificate info, moved to a newer certificate, dropped).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AndroidHost = Android.App.AndroidHost;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Droid.Helper;
using ObteVo.Helpers;
using ObteVo.Host;
using ObteVo.Utils;
using ObteVo.Views;
using Xamarin.Essentials;
using Xunit;

namespace ObteVo.Tests
{
    /// <summary>
    /// In xUnit each test gets a new instance. The constructor starts the app and clears the store,
    /// the user's reminders and the host's alarms and notifications, and Dispose clears them again.
    /// Counts such as four reminder rows therefore belong to the running test alone. Reminders are
    /// fired and tapped through AndroidHost to drive the app's handling.
    /// </summary>
    public class ReminderTests : IDisposable
    {
        const string Uid = "rita@remind.test";
        /// <summary>
        /// The CA key and certificate are static, so every certificate saved in the class has the
        /// same issuer, which also signs the CRL served in the newer-certificate test.
        /// </summary>
        static readonly RSA CaKey = RSA.Create(2048);
        static readonly X509Certificate2 Ca = MakeCa();

        static X509Certificate2 MakeCa()
        {
            var req = new CertificateRequest("CN=Reminder CA", CaKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The critical basic-constraints extension marks the certificate as a CA with no path
            // length limit.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // It is valid from 30 days back for two years, which covers certificates issued a day
            // back and running up to 365 days.
            return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddYears(2));
        }

        public ReminderTests()
        {
            Phone.Start();
            Clear();
        }

        public void Dispose() => Clear();

        /// <summary>
        /// Store rows are removed one by one because RemoveCert takes a row id. Clearing the host
        /// lists keeps alarms and notifications of an earlier test from matching ids here.
        /// </summary>
        static void Clear()
        {
            foreach (var cert in CertificateManager.Instance.GetAll()) CertificateManager.Instance.RemoveCert(cert.id);
            NotificationManager.RemoveNotificationForUser(Uid);
            AndroidHost.Alarms.Clear();
            AndroidHost.Notifications.Clear();
        }

        /// <summary>A dual-use e-mail certificate of the test CA for Uid, ending in DAYS days, kept as the
        /// install keeps it (secure storage under its serial number and a store row).</summary>
        static TCertificate Save(int days, string crlUrl = null)
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest($"CN=Rita Remind, O=Remind Org, E={Uid}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddEmailAddress(Uid);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.4") }, false));
            if (crlUrl != null) req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crlUrl }));
            // The CA certificate beside the CRL, to check the CRL's signature by.
            if (crlUrl != null) req.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, new[] { crlUrl.Replace("ca.crl", "ca.cer") }));
            // Eight random bytes give each saved certificate its own serial. Clearing the top bit
            // keeps the DER integer positive.
            var serial = RandomNumberGenerator.GetBytes(8);
            serial[0] &= 0x7f;
            // Create can sign with Ca because CreateSelfSigned left the CA's private key on it;
            // the certificate runs from a day back to DAYS days ahead.
            using var issued = req.Create(Ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(days), serial);
            // Create returns the certificate without its key; CopyWithPrivateKey joins the key so
            // the copy passed to secure storage has it.
            using var x509 = issued.CopyWithPrivateKey(key);
            x509.SaveCertToSecureStorage(x509.SerialNumber);
            var cert = new TCertificate
            {
                name = "Rita Remind", uid = Uid, email = Uid, certProvider = "Reminder CA", organization = "Remind Org",
                validityTime = x509.NotAfter.ToUnixTimestamp(), validUpto = x509.NotAfter.ToString("dd MMM yyyy"),
                certificate = Convert.ToBase64String(x509.RawData), serialNo = x509.SerialNumber, renewalPeriod = 30, mobile = "", country = ""
            };
            cert.Insert();
            return cert;
        }

        /// <summary>Installs a certificate 10 days from expiry and schedules its reminders as the install does.</summary>
        static TCertificate InstallExpiringSoon()
        {
            var cert = Save(10);
            // Ten days from expiry, this scheduling step yields the four reminder rows the install
            // test counts.
            NotificationManager.SchedulePN(cert);
            return cert;
        }

        /// <summary>The alarm of reminder ID goes off, the user taps the notification it posted.</summary>
        static void FireAndTap(TNotification reminder)
        {
            // The alarm is looked up by the reminder row's id, which is also the id of the
            // notification it posts.
            Assert.True(AndroidHost.FireAlarm(reminder.id));
            Phone.Settle();
            var posted = Assert.Single(AndroidHost.Notifications, n => n.Id == reminder.id);
            Assert.Equal(reminder.message, posted.ContentText);
            Assert.Equal("Renewal Reminders", posted.ContentTitle);
            Assert.True(AndroidHost.TapNotification(reminder.id));
        }

        /// <summary>Runs the main loop until DONE holds (the tap is handled on a pool thread).</summary>
        static bool WaitFor(Func<bool> done)
        {
            // It runs at most 100 rounds of Settle(100) and then checks once more, so a condition
            // that never holds fails the test instead of hanging it.
            for (int i = 0; i < 100 && !done(); i++) Phone.Settle(100);
            return done();
        }

        /// <summary>
        /// These are the sorted ids of every alarm the host holds, for comparison with sorted
        /// reminder row ids.
        /// </summary>
        static int[] AlarmIds => AndroidHost.Alarms.Select(a => a.Id).OrderBy(i => i).ToArray();

        [Fact]
        public void Install_SchedulesFourReminderRowsWithAnAlarmEach()
        {
            var cert = InstallExpiringSoon();

            var rows = NotificationDbManager.Instance.GetByUid(Uid);
            Assert.Equal(4, rows.Count);
            Assert.All(rows, n => Assert.Equal(cert.serialNo, n.serialNo));
            Assert.All(rows, n => Assert.Contains(cert.validityTime.ToDateTime().ToString("dd MMM yyyy"), n.message));
            // Each row has an alarm under its own id, with the row's trigger time.
            Assert.Equal(rows.Select(n => n.id).OrderBy(i => i), AlarmIds);
            Assert.All(rows, n => Assert.Equal(n.triggerTime, AndroidHost.Alarms.Single(a => a.Id == n.id).TriggerAtMillis));
            // Trigger times run from now to one day past expiry. validityTime is compared on the
            // millisecond scale here, and 86400000 ms is one day.
            Assert.All(rows, n => Assert.InRange(n.triggerTime, DateTimeOffset.Now.ToUnixTimeMilliseconds(), cert.validityTime + 86400000));
        }

        [Fact]
        public void Start_ReschedulesRemindersWhoseAlarmIsGone()
        {
            InstallExpiringSoon();
            var before = NotificationDbManager.Instance.GetByUid(Uid).Select(n => n.id).ToArray();
            // Cancelling one alarm leaves its row in the store, so the restarted app finds a
            // reminder without an alarm.
            AndroidNotificationAssistant.CancelNotification(NotificationDbManager.Instance.GetOneByUid(Uid).id, Droid.MainActivity.Instance);

            Phone.Start();

            // The wait needs four alarms again with none of the old ids, so every reminder is
            // replaced, not only the one whose alarm went missing.
            Assert.True(WaitFor(() => AndroidHost.Alarms.Count == 4 && !AlarmIds.Intersect(before).Any()));
            Assert.Equal(NotificationDbManager.Instance.GetByUid(Uid).Select(n => n.id).OrderBy(i => i), AlarmIds);
        }

        [Fact]
        public void FiredReminder_TappedOpensTheCertificatesInfo()
        {
            InstallExpiringSoon();

            FireAndTap(NotificationDbManager.Instance.GetOneByUid(Uid));

            Assert.True(WaitFor(() => Phone.CurrentPage is CertificateInfo));
            Assert.Contains(Phone.Views(), v => v.Text == "E-mail: " + Uid);
        }

        [Fact]
        public void FiredReminder_WithANewerValidCertificate_MovesToIt()
        {
            // A local HTTP listener serves the CA certificate and an empty CRL, so the newer
            // certificate's revocation check never leaves the machine.
            using var crl = new HttpListener();
            int port;
            // A TcpListener bound to port 0 gets a free port from the system; the port is read and
            // released before HttpListener takes it.
            using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
            crl.Prefixes.Add($"http://127.0.0.1:{port}/");
            crl.Start();
            // The CRL has number 1, a next update a week away and no revoked entries, and it is
            // signed by the CA.
            var emptyCrl = new CertificateRevocationListBuilder().Build(Ca, BigInteger.One, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Task.Run(async () =>
            {
                while (crl.IsListening)
                {
                    var ctx = await crl.GetContextAsync();
                    // Any path other than /ca.cer gets the CRL. The loop ends once the listener
                    // stops, which happens when using disposes it at the end of the test.
                    await ctx.Response.OutputStream.WriteAsync(ctx.Request.Url.AbsolutePath == "/ca.cer" ? Ca.RawData : emptyCrl);
                    ctx.Response.Close();
                }
            });
            var old = InstallExpiringSoon();
            // Only the newer certificate, valid for a year, carries the listener's CRL and CA
            // addresses.
            var newer = Save(365, $"http://127.0.0.1:{port}/ca.crl");
            var reminder = NotificationDbManager.Instance.GetOneByUid(Uid);

            FireAndTap(reminder);

            // Four rows under the newer serial and none under the old one show the reminders moved
            // over, with alarms to match, and the app stays off the info page.
            Assert.True(WaitFor(() => NotificationDbManager.Instance.GetBySerialNo(newer.serialNo).Count == 4));
            Assert.Empty(NotificationDbManager.Instance.GetBySerialNo(old.serialNo));
            Assert.Equal(NotificationDbManager.Instance.GetByUid(Uid).Select(n => n.id).OrderBy(i => i), AlarmIds);
            Assert.IsNotType<CertificateInfo>(Phone.CurrentPage);
        }

        [Fact]
        public void FiredReminder_OfADeletedCertificate_IsDropped()
        {
            var cert = InstallExpiringSoon();
            var reminder = NotificationDbManager.Instance.GetOneByUid(Uid);
            // Removing the row and the secure-storage entry leaves the reminder pointing at a
            // certificate that no longer exists.
            CertificateManager.Instance.RemoveCert(CertificateManager.Instance.GetCertificateBySerialNo(cert.serialNo).id);
            SecureStorage.Remove(cert.serialNo);

            FireAndTap(reminder);

            // Every row of the user and every alarm has to go.
            Assert.True(WaitFor(() => NotificationDbManager.Instance.GetByUid(Uid).Count == 0));
            Assert.Empty(AndroidHost.Alarms);
            Assert.IsNotType<CertificateInfo>(Phone.CurrentPage);
        }
    }
}
