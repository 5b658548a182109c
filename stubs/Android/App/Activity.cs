// Stands in for Android's Application, Activity and the activity results the system answers with.
using Android.Content;
using Android.OS;
using Android.Security;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    /// <summary>The app's process: Application.Context is the app's own context.</summary>
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; } = new Intent();

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnNewIntent(Intent intent)
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>
        /// Only prints and never throws ActivityNotFoundException, unlike Android when no app
        /// handles the intent.
        /// </summary>
        public override void StartActivity(Intent intent)
        {
            if (intent.Action == Intent.ActionView && intent.Data != null)
            {
                AndroidHost.BrowserOpen = true;
                AndroidHost.Print("open " + intent.Data);
            }
            else
                AndroidHost.Print("start " + (intent.Action ?? intent.Component?.Name));
        }

        /// <summary>The system certificate installer records the PKCS#12 and answers OK.</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            // An install intent always answers Ok at once; on Android the user confirms and may
            // cancel.
            var p12 = intent.GetByteArrayExtra(KeyChain.ExtraPkcs12);
            if (intent.Action == KeyChain.ActionInstall && p12 != null)
            {
                lock (AndroidHost.InstalledCertificates) AndroidHost.InstalledCertificates.Add(p12);
                AndroidHost.Post(() => OnActivityResult(requestCode, Result.Ok, null));
                return;
            }
            StartActivity(intent);
            AndroidHost.Post(() => OnActivityResult(requestCode, Result.Canceled, null));
        }

        /// <summary>The system's permission dialog: the user grants them all; the answer is posted to the activity.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // Grants every permission with no dialog; on Android the user may deny.
            lock (AndroidHost.GrantedPermissions) AndroidHost.GrantedPermissions.UnionWith(permissions);
            AndroidHost.Print("permission granted: " + string.Join(", ", permissions));
            var results = System.Array.ConvertAll(permissions, _ => global::Android.Content.PM.Permission.Granted);
            AndroidHost.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
        }

        public virtual void Finish()
        {
        }
    }
}
