// Stands in for Xamarin.Auth's OAuth2Authenticator (native-browser code flow): GetUI gives the browser
// intent to the authorize address; OnPageLoading takes the redirect (token fields as they are; a code
// traded over HTTP at a loopback token address only, nothing is sent off this machine; no fields: cancelled),
// and raises Completed or Error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Android.Content;

namespace Xamarin.Auth
{
    public class Account
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account)
        {
            Account = account;
        }

        public Account Account { get; }

        public bool IsAuthenticated => Account != null;
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
        public AuthenticatorErrorEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }

    public class OAuth2Authenticator
    {
        readonly string clientId, clientSecret, scope;
        readonly Uri authorizeUrl, redirectUrl, accessTokenUrl;

        /// <summary>
        /// isUsingNativeUI is dropped, so GetUI always returns a browser intent. Xamarin.Auth
        /// returns one only for the native UI and otherwise shows its own web view.
        /// </summary>
        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, bool isUsingNativeUI = false)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.scope = scope;
            this.authorizeUrl = authorizeUrl;
            this.redirectUrl = redirectUrl;
            this.accessTokenUrl = accessTokenUrl;
        }

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        public Intent GetUI(Context context)
        {
            // No state parameter is sent here or checked on the redirect. Xamarin.Auth adds a
            // random state to the authorize request and rejects a redirect whose state differs.
            var query = string.Join("&", new[] { ("client_id", clientId), ("redirect_uri", redirectUrl.OriginalString), ("response_type", "code"), ("scope", scope) }
                .Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));
            var address = authorizeUrl.OriginalString + (authorizeUrl.Query.Length > 0 ? "&" : "?") + query;
            return new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(address));
        }

        /// <summary>The browser reached an address: only the redirect address ends the sign-in.</summary>
        public void OnPageLoading(Uri url)
        {
            if (!url.OriginalString.StartsWith(redirectUrl.OriginalString, StringComparison.Ordinal)) return;
            var values = Parse(url.Query).Concat(Parse(url.Fragment)).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().Value);
            if (values.TryGetValue("error", out var error))
                Error?.Invoke(this, new AuthenticatorErrorEventArgs(values.TryGetValue("error_description", out var d) ? d : error));
            else if (values.ContainsKey("access_token"))
                Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(ToAccount(values)));
            else if (values.TryGetValue("code", out var code) && accessTokenUrl.IsLoopback)
                Task.Run(() => RequestToken(code));
            else if (values.ContainsKey("code"))
                Error?.Invoke(this, new AuthenticatorErrorEventArgs("token address " + accessTokenUrl.Host + " can't be reached from this machine"));
            else
                Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));
        }

        async Task RequestToken(string code)
        {
            try
            {
                var form = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["code"] = code,
                    ["redirect_uri"] = redirectUrl.OriginalString,
                    ["client_id"] = clientId,
                };
                if (!string.IsNullOrEmpty(clientSecret)) form["client_secret"] = clientSecret;
                using var client = new HttpClient();
                using var response = await client.PostAsync(accessTokenUrl, new FormUrlEncodedContent(form));
                var body = await response.Content.ReadAsStringAsync();
                var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body).ToDictionary(p => p.Key, p => p.Value.ToString());
                if (!response.IsSuccessStatusCode || values.ContainsKey("error"))
                    Error?.Invoke(this, new AuthenticatorErrorEventArgs(values.TryGetValue("error", out var e) ? e : response.ReasonPhrase));
                else
                    Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(ToAccount(values)));
            }
            catch (Exception e)
            {
                Error?.Invoke(this, new AuthenticatorErrorEventArgs(e.Message, e));
            }
        }

        static Account ToAccount(Dictionary<string, string> values)
        {
            var account = new Account();
            foreach (var p in values) account.Properties[p.Key] = p.Value;
            return account;
        }

        static IEnumerable<KeyValuePair<string, string>> Parse(string part) =>
            part.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .Select(kv => new KeyValuePair<string, string>(Uri.UnescapeDataString(kv[0]), kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : ""));
    }
}
