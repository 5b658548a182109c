using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using ObteVo.Data.Manager;
using ObteVo.Host;
using ObteVo.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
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
            AndroidHost.DataDir = Path.Combine(Path.GetTempPath(), "obtevo-tests-" + System.Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>The app started as the host starts it, on a device with no certificates.</summary>
    public class AppTests
    {
        static void StartWithoutCertificates()
        {
            foreach (var cert in CertificateManager.Instance.GetAll()) CertificateManager.Instance.RemoveCert(cert.id);
            Phone.Start();
        }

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
            var names = Phone.Views().Select(v => v.Name).ToList();
            Assert.Contains("etUserId", names);
            Assert.Contains("btnLogin", names);
        }

        [Fact]
        public void ThemeSwitch_ChangesTheColoursAndIsKeptAfterARestart()
        {
            Preferences.Set("AppTheme", "Light");
            StartWithoutCertificates();
            var light = PageBackground;
            Phone.Tap("Settings");
            Assert.Equal(light, Phone.CurrentPage.BackgroundColor);

            Phone.Tap("lstSettings/0");
            Assert.NotEqual(light, PageBackground);
            Assert.Equal(PageBackground, Phone.CurrentPage.BackgroundColor);
            var themeRow = (ImageCell)((ListView)Phone.Find("lstSettings")).TemplatedItems[0];
            Assert.Equal("ic_theme_dark.png", ((FileImageSource)themeRow.ImageSource).File);

            var dark = PageBackground;
            StartWithoutCertificates();
            Assert.Equal(dark, PageBackground);
            Assert.Equal(dark, Phone.CurrentPage.BackgroundColor);
            Assert.Equal("Dark", Preferences.Get("AppTheme", null));
        }

        [Fact]
        public void SettingsRows_OpenTheStoreAndThePolicyPages_AndTheVersionShows()
        {
            var opened = new List<string>();
            var print = AndroidHost.Print;
            AndroidHost.Print = opened.Add;
            try
            {
                StartWithoutCertificates();
                Phone.Tap("Settings");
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
            Assert.StartsWith("Version ", Phone.Views().Single(v => v.Name == "lbVersion").Text);
        }
    }
}
