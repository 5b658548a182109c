/*
 * Runs Google OAuth 2.0 sign-in through Xamarin.Auth's native UI, requesting the email scope with
 * an empty client secret. The platform redirect handler must pass the returned URI to
 * OnPageLoading so the authenticator can finish. Success, cancellation and errors are forwarded to
 * the IGAuthDelegate, and AuthenticationDone is raised after each of them.
 */
using Android.Content;
using ObteVo.Service;
using System;
using Xamarin.Auth;

namespace ObteVo.Helpers
{
    public class GoogleAuthenticator
    {
        public delegate void AuthenticationDoneHandler();

        private readonly OAuth2Authenticator _auth;
        private readonly IGAuthDelegate _authenticationDelegate;

        public event AuthenticationDoneHandler AuthenticationDone;

        public GoogleAuthenticator(IGAuthDelegate authenticationDelegate)
        {
            _authenticationDelegate = authenticationDelegate;
            _auth = new OAuth2Authenticator(
                "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com",
                string.Empty,
                "email",
                authorizeUrl: new Uri("https://accounts.google.com/o/oauth2/auth"),
                redirectUrl: new Uri("com.lormetia.obtevo:/oauth2redirect"),
                accessTokenUrl: new Uri("https://oauth2.googleapis.com/token"),
                isUsingNativeUI: true
                );

            _auth.Completed += OnAuthenticationCompleted; ;
            _auth.Error += OnAuthenticationFailed;
        }

        public OAuth2Authenticator GetAuthenticator()
        {
            return _auth;
        }

        public void OnPageLoading(Uri uri)
        {
            _auth.OnPageLoading(uri);
        }

        /// <summary>
        /// A successful result becomes a GoogleOAuthToken built from the account's id_token,
        /// token_type and access_token properties. A completion that is not authenticated is
        /// reported as a cancel. The delegate is called before AuthenticationDone fires.
        /// </summary>
        private void OnAuthenticationCompleted(object sender, AuthenticatorCompletedEventArgs e)
        {
            if (e.IsAuthenticated)
            {
                var googleToken = new GoogleOAuthToken()
                {
                    IdToken = e.Account.Properties["id_token"],
                    TokenType = e.Account.Properties["token_type"],
                    AccessToken = e.Account.Properties["access_token"],
                };
                _authenticationDelegate.OnAuthenticationCompleted(googleToken);
            }
            else
            {
                _authenticationDelegate.OnAuthenticationCanceled();
            }
            AuthenticationDone?.Invoke();
        }
        /// <summary>
        /// Passes the error message and exception to the delegate, then raises AuthenticationDone
        /// as a completion does.
        /// </summary>
        private void OnAuthenticationFailed(object sender, AuthenticatorErrorEventArgs e)
        {
            _authenticationDelegate.OnAuthenticationFailed(e.Message, e.Exception);
            AuthenticationDone?.Invoke();
        }
    }
}
