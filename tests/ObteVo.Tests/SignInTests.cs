// The Google and OIDC ways in, through the app as the host starts it, against the IRP server
// stand-in: the sign-in page opens in the browser, its answer comes back to MainActivity, the id token
// logs in with UPA and the enrolment ends with the certificate installed and listed.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using ObteVo.Data.Manager;
using ObteVo.Droid;
using ObteVo.Host;
using ObteVo.Views;
using Xunit;

namespace ObteVo.Tests
{
    /// <summary>
    /// Each test makes or reads a user of a server domain, logs in until the browser opens, then
    /// answers as the browser would through Phone.Do. The tests with try/finally also forget the
    /// certificates they enrolled.
    /// </summary>
    public class SignInTests
    {
        /// <summary>
        /// Single fails the test if the server data has no domain of that name, or more than one.
        /// </summary>
        static IrpServer.Entry Domain(string name) => TestServer.Server.Data.Domains.Single(d => d.Name == name);

        /// <summary>Starts the app with no certificates, taps Login for the user and returns once the browser opened
        /// (the addresses it showed) or the flow ended.</summary>
        static List<string> LoginUntilBrowser(string user)
        {
            TestServer.ForgetCertificates();
            // Resetting BrowserOpen first means the wait below only sees a browser opened by this
            // login.
            AndroidHost.BrowserOpen = false;
            Phone.Start();
            var opened = new List<string>();
            var print = AndroidHost.Print;
            // Each printed line is recorded, under a lock, and still passed to the previous Print.
            AndroidHost.Print = s => { lock (opened) opened.Add(s); print(s); };
            try
            {
                Phone.Tap("Add Certificate");
                Phone.Type("etUserId", user);
                Phone.Tap("btnLogin");
                // The wait ends on the browser opening or on either end of the flow, and its
                // result is not checked, so the caller asserts what it expected.
                TestServer.RunUntil(() => AndroidHost.BrowserOpen || TestServer.Shows("btnDone") || TestServer.Shows("fErrButton"));
            }
            finally
            {
                // Restoring Print in finally keeps the recording hook off later tests even when a
                // tap fails.
                AndroidHost.Print = print;
            }
            return opened;
        }

        static void AssertEnrolledAndListed(string user)
        {
            TestServer.RunUntil(() => TestServer.Shows("btnDone") || TestServer.Shows("fErrButton"));
            Assert.True(TestServer.Shows("btnDone"), TestServer.Status);
            Phone.Tap("btnDone");
            Phone.Settle();
            Assert.IsType<CertificatesHome>(Phone.CurrentPage);
            Assert.Contains(Phone.Views(), v => v.Text == user);
            var rows = CertificateManager.Instance.GetAll().Where(c => c.email == user).ToList();
            Assert.NotEmpty(rows);
            Assert.NotEmpty(AndroidHost.InstalledCertificates);
            // Each row's certificate, read back from secure storage by serial, has to be valid to
            // the CA.
            Assert.All(rows, r => Assert.True(TestServer.Server.Ca.IsValid(Helpers.CertHelper.GetCertFromSecureStorageToX509(r.serialNo))));
        }

        [Fact]
        public void Google_RedirectWithIdToken_EnrolsTheNamedUser_ListedAfterDone()
        {
            var user = TestServer.NewUser("gsuite.test", out _);
            try
            {
                var opened = LoginUntilBrowser(user);
                Assert.Contains(opened, a => a.StartsWith("open https://accounts.google.com/"));
                Assert.Equal(SixResources.StGAuthInfo, TestServer.Status);
                // The Google way asks no password in the app.
                Assert.False(TestServer.Shows("etPassword"));

                // The redirect the server builds for this domain and user is opened as the
                // browser's answer.
                Phone.Do("open " + TestServer.Server.Oidc.GoogleRedirect(Domain("gsuite.test"), user));

                AssertEnrolledAndListed(user);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        /// <summary>
        /// An answer with no token and no error reads as cancelled; an error parameter reads as
        /// failed.
        /// </summary>
        [Theory]
        [InlineData("", SixResources.ErrGAuthCancelled)]
        [InlineData("?error=access_denied", SixResources.ErrGAuthFailed)]
        public void Google_RedirectWithoutToken_ShowsCancelledOrFailed_AndSavesNothing(string answer, string reason)
        {
            var user = TestServer.NewUser("gsuite.test", out _);
            LoginUntilBrowser(user);

            Phone.Do("open com.lormetia.obtevo:/oauth2redirect" + answer);

            Assert.True(TestServer.RunUntil(() => TestServer.Shows("fErrButton")));
            Assert.Equal(reason, TestServer.Status);
            Assert.Empty(CertificateManager.Instance.GetAll());
        }

        [Fact]
        public void Oidc_ProviderSignsInTheDomainsUser_EnrolsThem_ListedAfterDone()
        {
            // The OIDC user is taken from the domain entry rather than created.
            var user = Domain("oidc.test")["oidcuser"];
            try
            {
                var opened = LoginUntilBrowser(user);

                Assert.Contains(opened, a => a.StartsWith("open " + TestServer.Server.Oidc.Authority + "/authorize?"));
                AssertEnrolledAndListed(user);
            }
            finally
            {
                TestServer.ForgetCertificates();
            }
        }

        [Fact]
        public void Oidc_BackFromTheBrowser_ShowsTheLoginError()
        {
            var domains = TestServer.Server.Data.Domains;
            var i = domains.IndexOf(Domain("oidc.test"));
            var keys = new[] { "port", "version", "renewal", "caps", "client" };
            // The provider signs no one in: its page stays open until the user goes back.
            var saved = domains[i];
            // The new entry keeps only the listed keys of the domain; saved still holds the full
            // entry, and the user name comes from it.
            domains[i] = new IrpServer.Entry(saved.Name, keys.ToDictionary(k => k, k => saved[k]));
            try
            {
                LoginUntilBrowser(saved["oidcuser"]);
                Assert.True(AndroidHost.BrowserOpen);

                Assert.True(Phone.Do("back"));

                Assert.True(TestServer.RunUntil(() => TestServer.Shows("fErrButton")));
                Assert.Equal(SixResources.ErrOidcLogin, TestServer.Status);
            }
            finally
            {
                // Restoring the full entry in finally lets later tests see the domain as it was.
                domains[i] = saved;
            }
        }
    }
}
