/*
 * Drives the app the way the host starts it, through the Phone helper: clear the certificate
 * store, call Phone.Start, then tap named views and read the resulting page and view texts. The
 * tests share process-wide state: one data folder, the certificate store, Preferences and
 * AndroidHost.Print. That sharing is why parallel runs are disabled and why each test clears
 * certificates or restores Print before it ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Android.App;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Utils;
using ObteVo.Host;
using ObteVo.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;
using Xunit;

// The app is one process-wide instance (App, MainActivity, the store): its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteVo.Tests
{
    static class TestDevice
    {
        /// <summary>Every test of the process keeps the app's data in one fresh temporary folder.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTemporaryDataFolder()
        {
            // GUID format "N" gives 32 hex digits with no hyphens, so each test run gets a folder
            // of its own, and every test in that run shares it.
            AndroidHost.DataDir = Path.Combine(Path.GetTempPath(), "obtevo-tests-" + System.Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>The app started as the host starts it, on a device with no certificates.</summary>
    public class AppTests
    {
        /// <summary>
        /// Clears the store before Phone.Start so that Home opens with no cards, whatever an
        /// earlier test left behind.
        /// </summary>
        static void StartWithoutCertificates()
        {
            foreach (var cert in CertificateManager.Instance.GetAll()) CertificateManager.Instance.RemoveCert(cert.id);
            Phone.Start();
        }

        /// <summary>
        /// Reads the resource each time it is called, so after a theme switch it returns the newly
        /// applied colour.
        /// </summary>
        static Color PageBackground => (Color)Application.Current.Resources["PageBg"];

        [Fact]
        public void Start_OpensHomeOnTheAddCertificateTab()
        {
            StartWithoutCertificates();

            var home = Assert.IsType<Home>(((NavigationPage)Application.Current.MainPage).RootPage);
            Assert.IsType<CertificatesHome>(home.Children[0]);
            Assert.IsType<AddCertificate>(home.Children[1]);
            Assert.IsType<Settings>(home.Children[2]);
            Assert.IsType<AddCertificate>(Phone.CurrentPage);
            // Only the names are checked: the login fields of the add-certificate tab must be
            // present.
            var names = Phone.Views().Select(v => v.Name).ToList();
            Assert.Contains("etUserId", names);
            Assert.Contains("btnLogin", names);
        }

        [Fact]
        public void Start_WithAStoredCertificate_OpensOnItsCardAndTheCardOpensItsInfo()
        {
            // A 2048-bit self-signed certificate valid from yesterday to 200 days ahead, so the
            // card shows as still valid.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Carol Card, O=Card Org, E=carol@plain.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddEmailAddress("carol@plain.test");
            request.CertificateExtensions.Add(san.Build());
            using var x509 = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(200));
            // The store is cleared before the insert, so this row is the only card.
            StartWithoutCertificates();
            new TCertificate
            {
                name = "Carol Card", uid = "carol@plain.test", email = "carol@plain.test", certProvider = "Carol Card", organization = "Card Org",
                validityTime = x509.NotAfter.ToUnixTimestamp(), validUpto = x509.NotAfter.ToString("dd MMM yyyy"),
                certificate = Convert.ToBase64String(x509.RawData), serialNo = x509.SerialNumber, renewalPeriod = 30, mobile = "", country = ""
            }.Insert();
            // The finally block removes the inserted row even when an assertion fails, so later
            // tests start with an empty store.
            try
            {
                Phone.Start();
                Assert.IsType<CertificatesHome>(Phone.CurrentPage);
                Assert.Contains(Phone.Views(), v => v.Text == "Card Org");

                Phone.Tap("cvCertificates");
                // Settle lets the navigation triggered by the tap finish before the current page
                // is checked.
                Phone.Settle();
                Assert.IsType<CertificateInfo>(Phone.CurrentPage);
                Assert.Contains(Phone.Views(), v => v.Text == "E-mail: carol@plain.test");
            }
            finally
            {
                foreach (var cert in CertificateManager.Instance.GetAll()) CertificateManager.Instance.RemoveCert(cert.id);
            }
        }

        [Fact]
        public void ThemeSwitch_ChangesTheColoursAndIsKeptAfterARestart()
        {
            // Forces Light first, so the test starts from a known theme whatever an earlier test
            // saved.
            Preferences.Set("AppTheme", "Light");
            StartWithoutCertificates();
            var light = PageBackground;
            Phone.Tap("Settings");
            Assert.Equal(light, Phone.CurrentPage.BackgroundColor);

            // Row 0 is the theme row; one tap switches Light to Dark.
            Phone.Tap("lstSettings/0");
            Assert.NotEqual(light, PageBackground);
            Assert.Equal(PageBackground, Phone.CurrentPage.BackgroundColor);
            var themeRow = (ImageCell)((ListView)Phone.Find("lstSettings")).TemplatedItems[0];
            Assert.Equal("ic_theme_dark.png", ((FileImageSource)themeRow.ImageSource).File);

            var dark = PageBackground;
            // Restarting proves the choice was persisted and reapplied, not just held in memory.
            StartWithoutCertificates();
            Assert.Equal(dark, PageBackground);
            Assert.Equal(dark, Phone.CurrentPage.BackgroundColor);
            Assert.Equal("Dark", Preferences.Get("AppTheme", null));
        }

        [Fact]
        public void SettingsRows_OpenTheStoreAndThePolicyPages_AndTheVersionShows()
        {
            var opened = new List<string>();
            // Print is swapped for a collector so each "open ..." line can be captured; it is
            // restored in finally.
            var print = AndroidHost.Print;
            AndroidHost.Print = opened.Add;
            try
            {
                StartWithoutCertificates();
                Phone.Tap("Settings");
                // Rows 1 to 4 are tapped in order; the expected list shows rows 1 and 2 both open
                // the store listing and rows 3 and 4 both open the policy page.
                for (int row = 1; row <= 4; row++) Phone.Tap("lstSettings/" + row);
            }
            finally
            {
                AndroidHost.Print = print;
            }

            Assert.Equal(new[]
            {
                "open market://details?id=com.lormetia.obtevo",
                "open market://details?id=com.lormetia.obtevo",
                "open https://lormetia.com/privacy-policy-obtevo/",
                "open https://lormetia.com/privacy-policy-obtevo/",
            }, opened);
            // Single also asserts that exactly one view is named lbVersion.
            Assert.StartsWith("Version ", Phone.Views().Single(v => v.Name == "lbVersion").Text);
        }
    }
}
