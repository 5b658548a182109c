// Stand-in for the IRP certificate server's protocol side: one connection of the IRP XML
// protocol (one <Message> per request and per reply), with STARTTLS switching the same socket
// to TLS 1.2 under the server's certificate.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace IrpServer;

public sealed class IrpSession(Server server, Entry domain, TcpClient tcp)
{
    private const string Ok = "Success";
    private Stream stream;
    private string user, clientKey;
    private bool tls, certLogin;
    private X509Certificate2 peer;

    private ServerData Data => server.Data;
    private CertAuthority Ca => server.Ca;

    public async Task Run()
    {
        using var _ = tcp;
        stream = tcp.GetStream();
        var buffer = new byte[65536];
        var chars = new char[65536];
        var text = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        try
        {
            while (true)
            {
                var n = await stream.ReadAsync(buffer);
                if (n == 0) return;
                text.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                int end;
                while ((end = text.ToString().IndexOf("</Message>", StringComparison.Ordinal)) >= 0)
                {
                    var xml = text.ToString(0, end + 10).Trim();
                    text.Remove(0, end + 10);
                    var request = XDocument.Parse(xml).Root;
                    var type = V(request, "Message_Type") ?? V(request, "Message_Request_Type");
                    Console.WriteLine($"[irp {domain.Name}] {type}{(user == null ? "" : " by " + user)}");
                    var reply = Handle(type, request);
                    reply.Add(new XElement("MessageID", V(request, "MessageID")));
                    await Send(reply);
                    if (type == "Quit") return;
                    if (type == "STARTTLS" && V(reply, "Request_Status") == Ok) await StartTls();
                }
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or System.Xml.XmlException or ObjectDisposedException)
        {
            Console.WriteLine($"[irp {domain.Name}] connection ended: {e.Message}");
        }
    }

    private async Task Send(XElement reply)
    {
        var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + reply.ToString(SaveOptions.DisableFormatting));
        await stream.WriteAsync(bytes);
        await stream.FlushAsync();
    }

    private async Task StartTls()
    {
        var ssl = new SslStream(stream, false);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificateContext = SslStreamCertificateContext.Create(Ca.Tls, new X509Certificate2Collection(Ca.Ca), true),
            EnabledSslProtocols = SslProtocols.Tls12,
            ClientCertificateRequired = true,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = (_, _, _, _) => true,
        });
        stream = ssl;
        tls = true;
        if (ssl.RemoteCertificate == null) return;
        // A client certificate from this CA, valid and not revoked, authenticates its user (SCA).
        peer = X509CertificateLoader.LoadCertificate(ssl.RemoteCertificate.GetRawCertData());
        var owner = Data.User(CertAuthority.EmailOf(peer), domain);
        if (owner != null && Ca.IsValid(peer) && peer.NotAfter > DateTime.Now) (user, certLogin) = (owner.Name, true);
        Console.WriteLine($"[irp {domain.Name}] client certificate {peer.Subject}: {(user == null ? "refused" : "user " + user)}");
    }

    private XElement Handle(string type, XElement m)
    {
        try
        {
            switch (type)
            {
                case "Get_Capabilities":
                    return Reply(type, "Capabilities", Ok, E("Protocol_Version", domain["version"] ?? "1.0"),
                        ServerData.Caps(domain).Select(c => E("Capability", c)));
                case "STARTTLS":
                    return Reply(type, "Request_Status", tls ? "TLS already started" : Ok);
                case "Quit":
                    return Reply(type, "Request_Status", Ok);
            }
            if (!tls) return Reply(type, "Request_Status", "TLS required: send STARTTLS first");
            if (type == "UPA") return Upa(m);
            if (type == "Get_OIDC_Params")
                return ServerData.HasCap(domain, "OIDC")
                    ? Reply(type, "Request_Status", Ok, E("ClientID", OidcProvider.ClientId(domain)),
                        E("Issuer", Convert.ToBase64String(Encoding.ASCII.GetBytes(server.Oidc.Authority))))
                    : Reply(type, "Request_Status", "OIDC not offered");
            if (user == null) return Reply(type, "Request_Status", "Not authenticated");
            return type switch
            {
                "Get_Hierarchy" => Reply(type, "Hierarchy", Ok, E("Hierarchy_Name", domain.Name),
                    E("RenewalDays", domain["renewal"] ?? "30")),
                "Get_User" => GetUser(type, m),
                "Put_CSR" => PutCsr(type, m),
                "Get_Certificate" => GetCertificate(type, m),
                "Put_Certificate" => PutCertificate(type, m),
                "Put_PKCS12" => PutPkcs12(type, m),
                "Get_PKCS12_List" => Reply(type, "PKCS12_List", Ok, Ca.Archives(user)
                    .Where(a => string.IsNullOrEmpty(V(m, "Filter")) || a.Name.Equals(V(m, "Filter"), StringComparison.OrdinalIgnoreCase))
                    .Select(a => E("PKCS12_Name", a.Name + "|" + a.Created))),
                "Get_PKCS12" => GetPkcs12(type, m),
                "Get_KEA_Cert" or "Get_KeyArchive" or "Put_KeyArchive" when !ServerData.HasCap(domain, "KEYESCROW") &&
                    !ServerData.HasCap(domain, "KEYRECOVERY") => Reply(type, "Request_Status", "Key escrow not offered"),
                "Get_KEA_Cert" => Reply(type, "Certificate", Ok, E("Certificate", Mark(Ca.Kea.ExportCertificatePem()))),
                "Get_KeyArchive" => GetKeyArchive(type, m),
                "Put_KeyArchive" => PutKeyArchive(type, m),
                "Revoke_Certificate" => Revoke(type, m),
                _ => Reply(type, "Request_Status", "Unsupported request: " + type),
            };
        }
        catch (Exception e) when (e is not IOException)
        {
            Console.WriteLine($"[irp {domain.Name}] {type} failed: {e.Message}");
            return Reply(type, "Request_Status", "Failed: " + e.Message);
        }
    }

    private XElement Upa(XElement m)
    {
        var u = Data.User(L(m, "UserID").FirstOrDefault(), domain);
        var password = V(m, "Password");
        // The password, the one a QR code derives, or an id token (OIDC, GSUITE) naming the user.
        if (u == null || string.IsNullOrEmpty(password) || password != u["password"] && password != ServerData.QrPassword(u) &&
            !u.Name.Equals(server.Oidc.IdTokenEmail(password, domain), StringComparison.OrdinalIgnoreCase))
            return Reply("UPA", "Request_Status", "Invalid user or password");
        user = u.Name;
        // A 1.0 server keeps the session's Client_Key: archives go in and come out under it.
        clientKey = ServerData.Legacy(domain) ? V(m, "Client_Key") ?? "" : "";
        return Reply("UPA", "Request_Status", Ok, E("UserID", user));
    }

    private XElement GetUser(string type, XElement m)
    {
        var u = Data.User(L(m, "UserID").FirstOrDefault(), domain);
        if (u == null) return Reply(type, "Request_Status", "No such user");
        return Reply(type, "User_Info", Ok, E("UserID", u.Name), E("Email_Address", u.Name), E("Common_Name", u["cn"]),
            E("Organization", u["o"]), E("Organization_Unit", u["ou"]), E("Locality", u["l"]),
            E("StateOrProvince", u["st"]), E("Country_Code", u["c"]));
    }

    private XElement PutCsr(string type, XElement m)
    {
        var name = L(m, "CSR_Name").FirstOrDefault();
        if (!user.Equals(name, StringComparison.OrdinalIgnoreCase)) return Reply(type, "Request_Status", "CSR name is not the user");
        var days = int.TryParse(Data.Users[user]["days"], out var d) ? d : 365;
        var issued = Ca.Issue(Unmark(V(m, "CSR")), user, V(m, "Created"), days);
        Console.WriteLine($"[irp {domain.Name}] issued {issued.Serial} for {user} ({issued.Created})");
        return Reply(type, "Request_Status", Ok);
    }

    private XElement GetCertificate(string type, XElement m)
    {
        var cert = Ca.Find(L(m, "Certificate_Name").FirstOrDefault() ?? "", V(m, "Created"));
        if (cert == null || !cert.Name.Equals(user, StringComparison.OrdinalIgnoreCase))
            return Reply(type, "Request_Status", "No such certificate");
        return Reply(type, "Certificate", Ok, E("Certificate_Name", cert.Name), E("Created", cert.Created), E("Certificate", Mark(cert.Pem)));
    }

    private XElement PutCertificate(string type, XElement m)
    {
        Ca.Publish(user, Unmark(V(m, "PKCS7")));
        return Reply(type, "Request_Status", Ok);
    }

    private XElement PutPkcs12(string type, XElement m)
    {
        var archive = new KeyArchive
        {
            User = user, Name = L(m, "PKCS12_Name").FirstOrDefault() ?? user, Created = V(m, "Created"),
            Pkcs12 = Unmark(V(m, "PKCS12")), Locked = !ServerData.Legacy(domain),
        };
        // On 1.0 the archive comes under the session's Client_Key: kept open, handed out under the asker's key.
        if (!archive.Locked) archive.Pkcs12 = CertAuthority.Rewrap(archive.Pkcs12, clientKey ?? "", "");
        Ca.AddArchive(archive);
        return Reply(type, "Request_Status", Ok);
    }

    private XElement GetPkcs12(string type, XElement m)
    {
        var name = L(m, "PKCS12_Name").FirstOrDefault();
        var archive = Ca.Archives(user).LastOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && a.Created == V(m, "Created"));
        if (archive == null) return Reply(type, "Request_Status", "No such archive");
        var pkcs12 = archive.Locked ? archive.Pkcs12 : CertAuthority.Rewrap(archive.Pkcs12, "", clientKey ?? "");
        return Reply(type, "PKCS12", Ok, E("PKCS12_Name", archive.Name), E("Created", archive.Created), E("PKCS12", pkcs12));
    }

    /// <summary>KEYRECOVERY: every key the server holds for the user, as PKCS#12 under the passphrase
    /// the app sent encrypted to the KEA certificate.</summary>
    private XElement GetKeyArchive(string type, XElement m)
    {
        var passphrase = Ca.KeaDecrypt(V(m, "Password"));
        var name = L(m, "PKCS12_Name").FirstOrDefault() ?? user;
        return Reply(type, "KeyArchive", Ok, Ca.Archives(user).Where(a => !a.Locked && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(a => E("KeyArchive", CertAuthority.Rewrap(a.Pkcs12, "", passphrase))));
    }

    /// <summary>KEYESCROW: a PKCS#12 under a random passphrase, the passphrase encrypted to the KEA certificate.</summary>
    private XElement PutKeyArchive(string type, XElement m)
    {
        var passphrase = Ca.KeaDecrypt(V(m, "Password"));
        Ca.AddArchive(new KeyArchive
        {
            User = user, Name = L(m, "PKCS12_Name").FirstOrDefault() ?? user, Created = V(m, "Created"),
            Pkcs12 = CertAuthority.Rewrap(Unmark(V(m, "PKCS12")), passphrase, ""),
        });
        return Reply(type, "Request_Status", Ok);
    }

    /// <summary>Revokes a certificate of the user from a session authenticated by a client
    /// certificate; without a Created date, the certificate the session presented.</summary>
    private XElement Revoke(string type, XElement m)
    {
        if (!certLogin) return Reply(type, "Request_Status", "Revocation needs a client certificate session");
        var cert = string.IsNullOrEmpty(V(m, "Created"))
            ? Ca.FindBySerial(peer.SerialNumber)
            : Ca.Find(L(m, "Certificate_Name").FirstOrDefault() ?? "", V(m, "Created"));
        if (cert == null || !cert.Name.Equals(user, StringComparison.OrdinalIgnoreCase))
            return Reply(type, "Request_Status", "No such certificate");
        Ca.Revoke(cert, V(m, "Reason"));
        Console.WriteLine($"[irp {domain.Name}] revoked {cert.Serial} of {user}");
        return Reply(type, "Request_Status", Ok);
    }

    private static XElement Reply(string request, string type, string status, params object[] content) =>
        new("Message", E("Message_Type", type), E("Message_Request_Type", request), E("Request_Status", status), content);

    private static XElement E(string name, string value) => value == null ? null : new XElement(name, value);
    private static string V(XElement m, string name) => m.Element(name)?.Value;
    private static IEnumerable<string> L(XElement m, string name) => m.Elements(name).Select(e => e.Value);

    /// <summary>The protocol carries line breaks in text as "&#13" / "&#10" (no ';').</summary>
    private static string Mark(string s) => s.Replace("\r", "&#13").Replace("\n", "&#10");
    private static string Unmark(string s) => (s ?? "").Replace("&#13", "\r").Replace("&#10", "\n");
}
