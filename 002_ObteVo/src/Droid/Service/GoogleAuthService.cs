/*
 * Android side of Google sign-in. Authenticate creates a GoogleAuthenticator bound to the delegate
 * and starts its UI from MainActivity. OnPageLoading forwards redirect URIs to that same instance,
 * so it must only be called after Authenticate.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ObteVo.Helpers;
using ObteVo.Service;

namespace ObteVo.Droid.Service
{
    public class GoogleAuthService : IGoogleAuthHelper
    {
        GoogleAuthenticator auth;
        public GoogleAuthService()
        {
        }

        public void Authenticate(IGAuthDelegate authDelegate)
        {
            auth = new GoogleAuthenticator(authDelegate);
            Intent uiIntent = auth.GetAuthenticator().GetUI(MainActivity.Instance);
            MainActivity.Instance.StartActivity(uiIntent);
        }

        public void OnPageLoading(System.Uri uri)
        {
            auth.OnPageLoading(uri);
        }
    }
}
