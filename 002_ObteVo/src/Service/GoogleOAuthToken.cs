/*
 * Plain holder for an ID token, token type and access token.
 */
namespace ObteVo.Service
{
    public class GoogleOAuthToken
    {
        public string IdToken { get; set; }

        public string TokenType { get; set; }

        public string AccessToken { get; set; }
    }
}
