// Stands in for AndroidX Custom Tabs (the in-app browser the OIDC sign-in opens) and the
// CurrentActivity plugin; the browser's page shows on the host as "open ADDRESS".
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
            AndroidHost.Print("open " + url);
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
