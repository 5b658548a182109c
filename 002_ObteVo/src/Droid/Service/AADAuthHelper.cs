/*
 * Signs the user in to Azure AD through MSAL and removes the cached accounts on logout. One public
 * client application, built on first use from the configured client id, authority and redirect
 * address, is shared by both methods, so Logout removes the accounts that GetAccessToken added.
 * Failures are logged rather than thrown, and a sign-in failure comes back in the AuthResult with
 * its message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using ObteVo.IrpRef.Model;
using ObteVo.IrpRef.Util;
using ObteVo.Service;
using ObteVo.Utils;

namespace ObteVo.Droid.Service
{
    public class AADAuthHelper : IAADAuthHelper
    {
        const string TAG = "AADAuthHelper";

        private readonly Lazy<IPublicClientApplication> lazyClient = new Lazy<IPublicClientApplication>(() =>
            PublicClientApplicationBuilder.Create(Config.AAD_CLIENT_ID)
                .WithAuthority(Config.AAD_AUTHORITY_URI)
                .WithRedirectUri(Config.AAD_REDIRECT_URI)
                .Build());

        /// <summary>
        /// Interactive Azure AD sign-in; the access token goes to the certificate server as the
        /// user's password.
        /// </summary>
        public async Task<AuthResult> GetAccessToken()
        {
            var result = new AuthResult { IsSuccess = false };
            try
            {
                // SelectAccount shows the account picker on every sign-in instead of reusing a
                // cached account silently.
                var token = await lazyClient.Value.AcquireTokenInteractive(new[] { Config.AAD_SCOPE })
                    .WithPrompt(Prompt.SelectAccount)
                    .ExecuteAsync();
                result.IsSuccess = true;
                result.Token = token.AccessToken;
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
                result.ErrMessage = e.Message;
            }
            return result;
        }

        public void Logout()
        {
            try
            {
                var client = lazyClient.Value;
                // Result and Wait block until MSAL finishes; a failure surfaces as an
                // AggregateException and is only logged.
                foreach (var account in client.GetAccountsAsync().Result)
                {
                    client.RemoveAsync(account).Wait();
                }
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }
        }
    }
}
