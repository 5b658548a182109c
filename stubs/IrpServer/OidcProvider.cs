// Stand-in for the OpenID Connect provider an OIDC domain of the IRP server points the app to
// (Get_OIDC_Params), served on the loopback HTTP port under /oidc: discovery, authorize (it signs
// in the domain's "oidcuser" at once, standing for the person at the browser), token (PKCE
// checked), userinfo and keys; id tokens are RS256 JWTs signed with the CA key.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace IrpServer;

public sealed class OidcProvider(Server server, string baseUrl)
{
    private sealed record Grant(Entry Domain, string User, string Nonce, string Challenge, string RedirectUri);

    private readonly ConcurrentDictionary<string, Grant> codes = new();
    private readonly ConcurrentDictionary<string, string> accessTokens = new();
    public string Authority => baseUrl + "oidc";

    public static string ClientId(Entry domain) => domain["client"] ?? "obtevo-" + domain.Name;

    /// <summary>Answers /oidc/... requests; false for other paths.</summary>
    public bool Serve(HttpListenerRequest req, HttpListenerResponse res)
    {
        var path = req.Url!.AbsolutePath;
        if (!path.StartsWith("/oidc/")) return false;
        var query = HttpUtility.ParseQueryString(req.Url.Query);
        switch (path[6..])
        {
            case ".well-known/openid-configuration":
                Json(res, new JsonObject
                {
                    ["issuer"] = Authority, ["authorization_endpoint"] = Authority + "/authorize",
                    ["token_endpoint"] = Authority + "/token", ["userinfo_endpoint"] = Authority + "/userinfo",
                    ["jwks_uri"] = Authority + "/keys", ["response_types_supported"] = new JsonArray("code"),
                    ["subject_types_supported"] = new JsonArray("public"), ["scopes_supported"] = new JsonArray("openid", "profile", "email"),
                    ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                    ["code_challenge_methods_supported"] = new JsonArray("S256"),
                });
                return true;
            case "keys":
                var key = server.Ca.Ca.GetRSAPublicKey()!.ExportParameters(false);
                Json(res, new JsonObject
                {
                    ["keys"] = new JsonArray(new JsonObject
                    {
                        ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = "irp",
                        ["n"] = B64Url(key.Modulus), ["e"] = B64Url(key.Exponent),
                    }),
                });
                return true;
            case "authorize":
                var domain = server.Data.Domains.FirstOrDefault(d => ServerData.HasCap(d, "OIDC") && ClientId(d) == query["client_id"]);
                var redirect = query["redirect_uri"];
                if (domain?["oidcuser"] == null || string.IsNullOrEmpty(redirect) || query["response_type"] != "code")
                {
                    res.StatusCode = 400;
                    return true;
                }
                var code = B64Url(RandomNumberGenerator.GetBytes(24));
                codes[code] = new Grant(domain, domain["oidcuser"], query["nonce"], query["code_challenge"], redirect);
                res.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
                return true;
            case "token":
                // The token request's client_id and any client authentication are never read, so
                // whoever holds a code and its redirect_uri gets the tokens, unlike an OAuth 2.0
                // provider, which checks that the code was issued to the client asking for it.
                var form = HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd());
                // The verifier is always hashed with SHA-256, whatever code_challenge_method the
                // authorize request named, and that method is not even stored. Under PKCE a
                // request with no method means plain, for which a real provider compares the
                // verifier with the challenge unchanged.
                if (!codes.TryRemove(form["code"] ?? "", out var grant) || grant.RedirectUri != form["redirect_uri"] ||
                    grant.Challenge != null && grant.Challenge != B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))))
                {
                    res.StatusCode = 400;
                    Json(res, new JsonObject { ["error"] = "invalid_grant" });
                    return true;
                }
                var access = B64Url(RandomNumberGenerator.GetBytes(24));
                accessTokens[access] = grant.User;
                Json(res, new JsonObject
                {
                    ["id_token"] = IdToken(grant), ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = 3600,
                });
                return true;
            case "userinfo":
                var bearer = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                if (!accessTokens.TryGetValue(bearer, out var user))
                {
                    res.StatusCode = 401;
                    return true;
                }
                Json(res, new JsonObject { ["sub"] = user, ["email"] = user, ["name"] = server.Data.Users[user]["cn"] });
                return true;
        }
        res.StatusCode = 404;
        return true;
    }

    private string IdToken(Grant grant)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["iss"] = Authority, ["sub"] = grant.User, ["aud"] = ClientId(grant.Domain), ["email"] = grant.User,
            ["email_verified"] = true, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
        };
        if (grant.Nonce != null) payload["nonce"] = grant.Nonce;
        var signed = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"kid\":\"irp\",\"typ\":\"JWT\"}")) + "." +
                     B64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        using var rsa = server.Ca.Ca.GetRSAPrivateKey()!;
        return signed + "." + B64Url(rsa.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>What a Google sign-in of the user (GSUITE domain) hands back to the app: the redirect with the
    /// token fields, its id token naming the user. Printed at start for the host's `open`.</summary>
    public string GoogleRedirect(Entry domain, string user) =>
        "com.lormetia.obtevo:/oauth2redirect#token_type=Bearer&access_token=" + B64Url(RandomNumberGenerator.GetBytes(24)) +
        "&id_token=" + IdToken(new Grant(domain, user, null, null, null));

    /// <summary>The e-mail claim of an id token given as a UPA password, on an OIDC or GSUITE domain: the token
    /// must be this provider's (signature, issuer, audience, expiry); the Google tokens of GoogleRedirect are
    /// signed as its own. Null if not accepted.</summary>
    public string IdTokenEmail(string token, Entry domain)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || !ServerData.HasCap(domain, "OIDC") && !ServerData.HasCap(domain, "GSUITE")) return null;
        try
        {
            var claims = JsonNode.Parse(FromB64Url(parts[1]))!.AsObject();
            using var rsa = server.Ca.Ca.GetRSAPublicKey()!;
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromB64Url(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) || (string)claims["iss"] != Authority ||
                (string)claims["aud"] != ClientId(domain) || (long)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            return (string)claims["email"];
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or NullReferenceException)
        {
            return null;
        }
    }

    private static void Json(HttpListenerResponse res, JsonNode body)
    {
        res.ContentType = "application/json";
        res.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
