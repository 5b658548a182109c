// Stands in for AndroidX Custom Tabs (the in-app browser the OIDC sign-in opens) and the
// CurrentActivity plugin; the browser's page shows on the host as "open ADDRESS". For a loopback
// address the browser follows the server's redirects and hands an app-scheme address to the activity;
// the host's `back` while the page shows closes it (AndroidHost.CloseBrowser) and the activity resumes.
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace AndroidX.Browser.CustomTabs
{
    public class CustomTabsSession
    {
    }

    public class CustomTabsActivityManager
    {
        public CustomTabsActivityManager(Activity activity)
        {
        }

        public CustomTabsSession Session { get; } = new CustomTabsSession();
    }

    public class CustomTabsIntent
    {
        CustomTabsIntent()
        {
        }

        public Intent Intent { get; } = new Intent(Intent.ActionView);

        public void LaunchUrl(Context context, global::Android.Net.Uri url)
        {
            Intent.Data = url;
            AndroidHost.BrowserOpen = true;
            AndroidHost.Print("open " + url);
            var address = new System.Uri(url.ToString());
            if (address.IsLoopback && address.Scheme.StartsWith("http")) Task.Run(() => Follow(address));
        }

        static async Task Follow(System.Uri address)
        {
            try
            {
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                while (true)
                {
                    using var response = await client.GetAsync(address);
                    if (response.Headers.Location == null) return;
                    address = new System.Uri(address, response.Headers.Location);
                    if (!address.Scheme.StartsWith("http")) break;
                    AndroidHost.Print("open " + address);
                    if (!address.IsLoopback) return;
                }
                var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(address.OriginalString));
                AndroidHost.Post(() => AndroidHost.DeliverIntent(AndroidHost.CurrentActivity, intent));
            }
            catch (HttpRequestException e)
            {
                AndroidHost.Print("browser: " + e.Message);
            }
        }

        public class Builder
        {
            public Builder(CustomTabsSession session)
            {
            }

            public Builder SetToolbarColor(global::Android.Graphics.Color color) => this;

            public Builder SetShowTitle(bool showTitle) => this;

            public Builder EnableUrlBarHiding() => this;

            public CustomTabsIntent Build() => new CustomTabsIntent();
        }
    }
}

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
    }
}
