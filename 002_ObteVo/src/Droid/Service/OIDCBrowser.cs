/*
 * Shows an OpenID Connect login page in an Android Custom Tab. The returned task completes when
 * MainActivity raises OIDCAuthCallback with the redirect URL. The callback unsubscribes itself on
 * its first call, so each InvokeAsync consumes one callback, and a null or empty URL is reported
 * as a user cancel with an error message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using IdentityModel.OidcClient.Browser;
using Plugin.CurrentActivity;
using Xamarin.Essentials;

namespace ObteVo.Droid.Service
{
    public class OIDCBrowser : IBrowser
    {
        public OIDCBrowser()
        {
        }

        public Task<BrowserResult> InvokeAsync(BrowserOptions options, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            var task = new TaskCompletionSource<BrowserResult>();
            var activityManager = new AndroidX.Browser.CustomTabs.CustomTabsActivityManager(MainActivity.Instance);
            var intent = new AndroidX.Browser.CustomTabs.CustomTabsIntent.Builder(activityManager.Session)
            .SetToolbarColor(Color.ParseColor("#0D6DC9"))
            .SetShowTitle(true)
            .EnableUrlBarHiding()
            .Build();
                        
            // NoHistory keeps the tab out of the back stack once the user leaves it.
            intent.Intent.AddFlags(ActivityFlags.NoHistory);
            
            // Declared before it is assigned, so the lambda can refer to itself and unsubscribe.
            Action<string> callback = null;
            callback = (url) =>
            {
                MainActivity.OIDCAuthCallback -= callback;
                if (string.IsNullOrEmpty(url))
                {
                    task.SetResult(new BrowserResult() { ResultType = BrowserResultType.UserCancel, Error = SixResources.ErrOidcCancelled });
                    return;
                }
                else
                {
                    task.SetResult(new BrowserResult() { Response = url });
                }
            };
            // Subscribed before the URL is launched, so a fast redirect cannot arrive unheard.
            MainActivity.OIDCAuthCallback += callback;
            intent.LaunchUrl(MainActivity.Instance, Android.Net.Uri.Parse(options.StartUrl));
            return task.Task;
        }
    }
}
