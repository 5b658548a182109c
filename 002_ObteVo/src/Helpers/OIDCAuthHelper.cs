/*
 * Runs an interactive OpenID Connect sign-in with IdentityModel.OidcClient and reports the outcome
 * as an AuthResult instead of throwing. The authority and client id are fixed when the helper is
 * constructed. Each GetAccessToken call builds a fresh client that uses the platform browser from
 * the Xamarin.Forms DependencyService.
 */
using System;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using ObteVo.Droid;
using ObteVo.IrpRef.Model;
using ObteVo.IrpRef.Util;
using Xamarin.Forms;
namespace ObteVo.Helpers
{
    public class OIDCAuthHelper
    {
        private readonly string authority;
        private readonly string clientId;

        public OIDCAuthHelper(string authority, string clientId)
        {
            this.authority = authority;
            this.clientId = clientId;
        }

        public async Task<AuthResult> GetAccessToken()
        {
            var result = new AuthResult { IsSuccess = false };

            var browser = DependencyService.Get<IdentityModel.OidcClient.Browser.IBrowser>();
            var options = new OidcClientOptions
            {
                Authority = authority,
                ClientId = clientId,
                Scope = "openid profile email",
                RedirectUri = "com.lormetia.obtevo.oidc://auth",
                Browser = browser,
                ResponseMode = OidcClientOptions.AuthorizeResponseMode.Redirect
            };

            LoginRequest request = new LoginRequest();
            // The OIDC prompt=login parameter asks the provider to show its sign-in screen even
            // when a session exists, so every call re-authenticates the user.
            request.FrontChannelExtraParameters.Add("prompt", "login");
            
            try
            {
                var client = new OidcClient(options);
                var loginResult = await client.LoginAsync(request);
                // A provider-side error becomes an exception so it shares the catch path: the
                // error is logged and the caller gets the generic resource message, not the raw
                // error.
                if (loginResult.IsError)
                {
                    throw new Exception(loginResult.Error);
                }
                result.IsSuccess = true;
                // Token receives the identity token from the login result.
                result.Token = loginResult.IdentityToken;
            }
            catch (Exception e)
            {
                Log.E(nameof(GetAccessToken), e);
                result.IsSuccess = false;
                result.ErrMessage = SixResources.ErrOidcLogin;
            }

            return result;
        }
    }
}
