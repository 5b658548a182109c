/*
 * Hosts the Xamarin.Forms app on Android and routes what the system hands the activity into shared
 * code: sign-in redirects, reminder taps, certificate-install results, permission answers and
 * returns from the browser. OnCreate must set Instance and register the platform services before
 * building App. OnCreate and OnNewIntent both pass their intent to HandleIntent, so a redirect or
 * tap is handled whether the activity starts fresh or is already running.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using IdentityModel.OidcClient.Browser;
using ObteVo.Droid.Service;
using ObteVo.Service;
using ObteVo.Utils;
using Xamarin.Forms;

namespace ObteVo.Droid
{
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public static MainActivity Instance { get; private set; }

        /// <summary>
        /// Raised with the redirect address when the OIDC sign-in returns to the app.
        /// </summary>
        public static event Action<string> OIDCAuthCallback;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Set before anything else, since the registered helpers reach the system through
            // MainActivity.Instance.
            Instance = this;
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Platform.Android.Forms.Init(this, savedInstanceState);
            RegisterServices();
            // Runs after RegisterServices so the App's code finds each service. The launching
            // intent is handled next, which covers a cold start from a redirect or a reminder tap.
            LoadApplication(new App());
            HandleIntent(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            HandleIntent(intent);
        }

        /// <summary>
        /// Back in the app from the browser with no redirect: an OIDC sign-in still waiting was cancelled.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            // Android calls OnNewIntent before OnResume, so after a redirect the address is raised
            // first and null follows. Null is also raised on the first resume after OnCreate.
            OIDCAuthCallback?.Invoke(null);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == Config.ANDROID_INSTALL_KEYCHAIN_CODE)
            {
                // Ok means the user accepted the install; Canceled or any other result gives
                // false.
                App.INSTANCE.OnCertInstalled(resultCode == Result.Ok);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionHelper.OnRequestPermissionsResult(requestCode, grantResults);
        }

        /// <summary>
        /// Auth redirects come back as the intent's address; a reminder tap carries the
        /// certificate's uid and serial number as extras.
        /// </summary>
        private void HandleIntent(Intent intent)
        {
            var address = intent?.DataString;
            // The checks run in this order and the first match wins. The OIDC test needs the
            // scheme plus a colon: with a scheme of abc, abc:/cb matches and abcd:/cb does not.
            if (address != null && address.StartsWith(Config.OIDC_DATA_SCHEME + ":"))
            {
                OIDCAuthCallback?.Invoke(address);
            }
            else if (address != null && address.StartsWith(Config.GAUTH_REDIRECT_URL_SCHEME))
            {
                App.INSTANCE.HandleAuthRedirection(new System.Uri(address));
            }
            else if (intent?.GetStringExtra(Config.KEY_NOTIFICATION_SERIAL_NO) is string serialNo)
            {
                // Reached only when no auth address matched and the serial number extra is
                // present; the email extra may still be null.
                ObteVo.Utils.NotificationManager.HandleRenewNotification(intent.GetStringExtra(Config.KEY_NOTIFICATION_EMAIL), serialNo);
            }
        }

        private static void RegisterServices()
        {
            DependencyService.Register<ICertValidityHelper, CertValidityHelper>();
            DependencyService.Register<INotificationHelper, NotificationHelper>();
            DependencyService.Register<IGoogleAuthHelper, GoogleAuthService>();
            DependencyService.Register<IBrowser, OIDCBrowser>();
            DependencyService.Register<ICertExport, CertExport>();
            DependencyService.Register<IUtilityHelper, UtilityHelper>();
            DependencyService.Register<IPermissionHelper, PermissionHelper>();
            DependencyService.Register<IAppVersionHelper, AppVersionHelper>();
            DependencyService.Register<IRatingHelper, RatingHelper>();
            DependencyService.Register<INetworkHelper, NetworkHelper>();
            DependencyService.Register<IAADAuthHelper, AADAuthHelper>();
        }
    }
}
