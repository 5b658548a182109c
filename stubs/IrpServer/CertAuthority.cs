// Stand-in for the IRP certificate server's CA and key store: issues certificates from CSRs,
// keeps the issued ones, the PKCS#12 key archives and the revocations in a state folder, holds
// the key-escrow (KEA) certificate, and answers OCSP and builds the CRL for what it issued.
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using BcCert = Org.BouncyCastle.X509.X509Certificate;

namespace IrpServer;

public sealed class IssuedCert
{
    public string Serial { get; set; }
    public string Name { get; set; }
    public string Created { get; set; }
    public string Pem { get; set; }
    public DateTimeOffset? Revoked { get; set; }
    public string Reason { get; set; }
}

/// <summary>A kept key: Locked ones are stored as sent (under a passphrase only the user knows),
/// the others as PKCS#12 under an empty password, to be handed out under a caller's key.</summary>
public sealed class KeyArchive
{
    public string User { get; set; }
    public string Name { get; set; }
    public string Created { get; set; }
    public string Pkcs12 { get; set; }
    public bool Locked { get; set; }
}

public sealed class StoreState
{
    public List<IssuedCert> Issued { get; set; } = new();
    public List<KeyArchive> Archives { get; set; } = new();
    public List<string> Published { get; set; } = new();
}

public sealed class CertAuthority
{
    private readonly string dir, baseUrl;
    private readonly StoreState state;
    private readonly object gate = new();
    public X509Certificate2 Ca { get; }
    public X509Certificate2 Tls { get; }
    public X509Certificate2 Kea { get; }

    public CertAuthority(string dir, string baseUrl)
    {
        this.dir = dir;
        this.baseUrl = baseUrl;
        Directory.CreateDirectory(dir);
        Ca = LoadOrCreate("ca.pfx", () =>
        {
            var req = NewRequest("CN=IrpServer Stand-in CA, O=IrpServer", out _);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        });
        Tls = LoadOrCreate("tls.pfx", () => IssueOwn("CN=127.0.0.1, O=IrpServer",
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, "1.3.6.1.5.5.7.3.1"));
        Kea = LoadOrCreate("kea.pfx", () => IssueOwn("CN=IrpServer Key Escrow, O=IrpServer",
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, null));
        var file = Path.Combine(dir, "state.json");
        state = File.Exists(file) ? JsonSerializer.Deserialize<StoreState>(File.ReadAllText(file)) : new StoreState();
    }

    public string CaUrl => baseUrl + "ca.cer";
    public string CrlUrl => baseUrl + "ca.crl";
    public string OcspUrl => baseUrl + "ocsp";

    private static CertificateRequest NewRequest(string subject, out RSA key)
    {
        key = RSA.Create(2048);
        return new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    private X509Certificate2 LoadOrCreate(string file, Func<X509Certificate2> create)
    {
        var path = Path.Combine(dir, file);
        if (!File.Exists(path))
        {
            using var made = create();
            File.WriteAllBytes(path, made.Export(X509ContentType.Pkcs12, ""));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, "", X509KeyStorageFlags.Exportable);
    }

    /// <summary>A certificate of the server's own (TLS, KEA), with its private key.</summary>
    private X509Certificate2 IssueOwn(string subject, X509KeyUsageFlags usage, string eku)
    {
        var req = NewRequest(subject, out var key);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        if (eku != null)
        {
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(System.Net.IPAddress.Loopback);
            san.AddDnsName("localhost");
            req.CertificateExtensions.Add(san.Build());
        }
        using var cert = Sign(req, 3650, out _);
        return cert.CopyWithPrivateKey(key);
    }

    /// <summary>Signs the request with the CA, adding the OCSP, CA-issuers and CRL addresses.</summary>
    private X509Certificate2 Sign(CertificateRequest req, int days, out string serial)
    {
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
        req.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension([OcspUrl], [CaUrl]));
        req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([CrlUrl]));
        var serialBytes = RandomNumberGenerator.GetBytes(16);
        serialBytes[0] = (byte)(serialBytes[0] & 0x7F | 0x10);
        serial = Convert.ToHexString(serialBytes);
        return req.Create(Ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(days), serialBytes);
    }

    /// <summary>Issues a certificate from a PKCS#10 request: its subject, and its key usage,
    /// extended key usage and subject alternative name extensions, valid for the days given.</summary>
    public IssuedCert Issue(string csrPem, string name, string created, int days = 365)
    {
        var req = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        var kept = req.CertificateExtensions.Where(e => e.Oid?.Value is "2.5.29.15" or "2.5.29.37" or "2.5.29.17").ToList();
        req.CertificateExtensions.Clear();
        kept.ForEach(req.CertificateExtensions.Add);
        using var cert = Sign(req, days, out var serial);
        var issued = new IssuedCert { Serial = serial, Name = name, Created = created, Pem = cert.ExportCertificatePem() };
        lock (gate)
        {
            state.Issued.RemoveAll(c => c.Name == name && c.Created == created && c.Revoked == null);
            state.Issued.Add(issued);
            Save();
        }
        return issued;
    }

    public IssuedCert Find(string name, string created)
    {
        lock (gate) return state.Issued.LastOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && c.Created == created);
    }

    public IssuedCert FindBySerial(string serialHex)
    {
        lock (gate) return state.Issued.FirstOrDefault(c => c.Serial.Equals(serialHex, StringComparison.OrdinalIgnoreCase));
    }

    public void Revoke(IssuedCert cert, string reason)
    {
        lock (gate)
        {
            cert.Revoked ??= DateTimeOffset.UtcNow;
            cert.Reason = reason;
            Save();
        }
    }

    /// <summary>True when the certificate chains to this CA (signature checked) and is not revoked.</summary>
    public bool IsValid(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        return chain.Build(cert) && FindBySerial(cert.SerialNumber) is { Revoked: null };
    }

    public static string EmailOf(X509Certificate2 cert) => cert.GetNameInfo(X509NameType.EmailName, false);

    /// <summary>Checks the publish object (CMS signed by the user's certificate from this CA) and keeps its certificates.</summary>
    public void Publish(string user, string pkcs7)
    {
        var cms = new SignedCms();
        cms.Decode(Convert.FromBase64String(pkcs7));
        cms.CheckSignature(true);
        var signer = cms.SignerInfos[0].Certificate;
        if (signer == null || !IsValid(signer) || !user.Equals(EmailOf(signer), StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Publish object not signed by a valid certificate of " + user);
        lock (gate)
        {
            foreach (var c in cms.Certificates)
                if (!state.Published.Contains(c.ExportCertificatePem())) state.Published.Add(c.ExportCertificatePem());
            Save();
        }
    }

    public void AddArchive(KeyArchive archive)
    {
        lock (gate)
        {
            state.Archives.RemoveAll(a => a.User == archive.User && a.Name == archive.Name && a.Created == archive.Created);
            state.Archives.Add(archive);
            Save();
        }
    }

    public List<KeyArchive> Archives(string user)
    {
        lock (gate) return state.Archives.Where(a => a.User.Equals(user, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Opens a PKCS#12 and re-exports it, with its key, under another password.</summary>
    public static string Rewrap(string pkcs12, string from, string to)
    {
        using var cert = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pkcs12), from, X509KeyStorageFlags.Exportable);
        if (!cert.HasPrivateKey) throw new CryptographicException("Archive holds no private key");
        return Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, to));
    }

    /// <summary>Decrypts a passphrase sent encrypted to the KEA certificate (RSA, PKCS#1 v1.5 padding, as the app's crypto library uses).</summary>
    public string KeaDecrypt(string base64)
    {
        using var rsa = Kea.GetRSAPrivateKey();
        return System.Text.Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(base64), RSAEncryptionPadding.Pkcs1));
    }

    public byte[] Crl()
    {
        var builder = new CertificateRevocationListBuilder();
        lock (gate)
            foreach (var c in state.Issued.Where(c => c.Revoked != null))
                builder.AddEntry(Convert.FromHexString(c.Serial), c.Revoked.Value, X509RevocationReason.Unspecified);
        return builder.Build(Ca, new BigInteger(DateTimeOffset.UtcNow.ToUnixTimeSeconds()), DateTimeOffset.UtcNow.AddDays(1),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Answers an OCSP request: good, revoked or unknown for each certificate it names.</summary>
    public byte[] Ocsp(byte[] request)
    {
        var req = new OcspReq(request);
        var caBc = DotNetUtilities.FromX509Certificate(Ca);
        var gen = new BasicOcspRespGenerator(caBc.GetPublicKey());
        var now = DateTime.UtcNow;
        foreach (var one in req.GetRequestList())
        {
            var id = one.GetCertID();
            var found = id.MatchesIssuer(caBc) ? FindBySerial(id.SerialNumber.ToString(16)) : null;
            CertificateStatus status = found == null ? new UnknownStatus()
                : found.Revoked is { } at ? new RevokedStatus(at.UtcDateTime, CrlReason.Unspecified) : CertificateStatus.Good;
            gen.AddResponse(id, status, now, now.AddHours(1), null);
        }
        if (req.RequestExtensions != null) gen.SetResponseExtensions(req.RequestExtensions);
        using var rsa = Ca.GetRSAPrivateKey();
        var key = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private;
        var basic = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key), new BcCert[] { caBc }, now);
        return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
    }

    private void Save() =>
        File.WriteAllText(Path.Combine(dir, "state.json"), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
}
