// Stand-in for the certificate part of the crypto library the app calls (namespaces SBX509, SBX509Ext,
// SBPKCS10, SBCustomCertStorage, SBConstants, SBStrUtils, SBASN1, SBUtils). Written from the app's call
// sites only; the work is handed on to .NET's X509Certificate2, CertificateRequest, RSA/ECDsa, PKCS#12,
// PEM and System.Formats.Asn1.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SBPublicKeyCrypto;
using SBECIESCrypto;
using SBX509Ext;

namespace SBX509
{
    public enum TSBCertificateValidity { cvOk, cvSelfSigned, cvInvalid }

    /// <summary>Distinguished name: attributes by OID, in DER order.</summary>
    public class TElX509Name
    {
        internal readonly List<(string Oid, string Value)> Items = new();

        /// <summary>
        /// The tag argument is ignored and the value is kept as UTF-8 text. Build later picks the
        /// string type from the OID alone: PrintableString for country, IA5String for e-mail and
        /// UTF8String otherwise. SecureBlackbox writes the tag it was given.
        /// </summary>
        public int Add(byte[] oid, byte[] value, int tag)
        {
            Items.Add((Der.BytesToOid(oid), Encoding.UTF8.GetString(value)));
            return Items.Count - 1;
        }

        string Get(string oid) => Items.FirstOrDefault(i => i.Oid == oid).Value;
        public string CommonName => Get("2.5.4.3");
        public string Country => Get("2.5.4.6");
        public string Locality => Get("2.5.4.7");
        public string Organization => Get("2.5.4.10");
        public string OrganizationUnit => Get("2.5.4.11");
        public string EMailAddress => Get("1.2.840.113549.1.9.1");

        internal static TElX509Name From(X500DistinguishedName dn)
        {
            var n = new TElX509Name();
            // Multi-valued RDNs and attributes whose value is not a string are dropped, so such
            // names come back shorter than SecureBlackbox would read them.
            foreach (var rdn in dn.EnumerateRelativeDistinguishedNames(false))
                if (!rdn.HasMultipleElements && rdn.GetSingleElementValue() is string v)
                    n.Items.Add((rdn.GetSingleElementType().Value, v));
            return n;
        }

        internal X500DistinguishedName Build()
        {
            // The builder writes the last added attribute first.
            var b = new X500DistinguishedNameBuilder();
            foreach (var (oid, value) in Enumerable.Reverse(Items))
                b.Add(oid, value, oid == "2.5.4.6" ? UniversalTagNumber.PrintableString
                    : oid == "1.2.840.113549.1.9.1" ? UniversalTagNumber.IA5String : UniversalTagNumber.UTF8String);
            return b.Build();
        }
    }

    /// <summary>A certificate, with its private key once one is loaded.</summary>
    public class TElX509Certificate
    {
        const int ErrorInvalidData = 1, ErrorBufferTooSmall = 2;
        X509Certificate2 cert;
        byte[] pfx;
        string pfxPassword;

        public TElX509Name SubjectName { get; private set; } = new TElX509Name();
        public TElX509Name IssuerName { get; private set; } = new TElX509Name();
        public TElCertificateExtensions Extensions { get; private set; } = new TElCertificateExtensions();
        public DateTime ValidFrom => cert?.NotBefore.ToUniversalTime() ?? default;
        public DateTime ValidTo => cert?.NotAfter.ToUniversalTime() ?? default;
        public byte[] SerialNumber => cert?.SerialNumberBytes.ToArray();
        // A certificate loaded on its own carries no chain.
        public object Chain => null;
        public bool PrivateKeyExists => cert?.HasPrivateKey == true;
        internal X509Certificate2 Certificate => cert;

        /// <summary>0 RSA, 0x15 EC, 4 DSA; -1 for any other key.</summary>
        public int PublicKeyAlgorithm => cert?.PublicKey.Oid.Value switch
        {
            "1.2.840.113549.1.1.1" => 0,
            "1.2.840.10045.2.1" => 0x15,
            "1.2.840.10040.4.1" => 4,
            _ => -1
        };

        public TElPublicKeyMaterial KeyMaterial =>
            PublicKeyAlgorithm == 0x15 ? new TElECKeyMaterial(cert) : new TElPublicKeyMaterial(cert);

        public TElX509Certificate() { }
        internal TElX509Certificate(X509Certificate2 c) { if (c != null) Set(c); }

        void Set(X509Certificate2 c)
        {
            cert = c;
            pfx = null;
            SubjectName = TElX509Name.From(c.SubjectName);
            IssuerName = TElX509Name.From(c.IssuerName);
            Extensions = TElCertificateExtensions.From(c);
        }

        internal TElX509Certificate PublicCopy() => new TElX509Certificate(X509CertificateLoader.LoadCertificate(cert.RawData));

        /// <summary>Detects DER, PEM, PKCS#7 or PKCS#12; 0 = success.</summary>
        public int LoadFromBufferAuto(byte[] buffer, int offset, int count, string password)
        {
            try
            {
                var data = buffer.AsSpan(offset, count).ToArray();
                switch (X509Certificate2.GetCertContentType(data))
                {
                    case X509ContentType.Pkcs12:
                        LoadFromBufferPFX(data, password);
                        break;
                    case X509ContentType.Pkcs7:
                        var all = new X509Certificate2Collection();
#pragma warning disable SYSLIB0057 // the loader has no PKCS#7 form
                        all.Import(data);
#pragma warning restore SYSLIB0057
                        Set(all[0]);
                        break;
                    default:
                        Set(X509CertificateLoader.LoadCertificate(data));
                        break;
                }
                return 0;
            }
            catch (Exception)
            {
                return ErrorInvalidData;
            }
        }

        /// <summary>Throws on bad data or a wrong password.</summary>
        public int LoadFromBufferPFX(byte[] buffer, string password)
        {
            // A bad buffer or a wrong password raises a CryptographicException here, where
            // SecureBlackbox reports it as a nonzero result.
            Set(X509CertificateLoader.LoadPkcs12(buffer, password, X509KeyStorageFlags.Exportable));
            return 0;
        }

        // No job reaches this (it needs a Get_CA_Certs reply the app never asks for); it loads the first PEM certificate.
        public int LoadFromBufferPEM(byte[] buffer, string password)
        {
            Set(X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(buffer)));
            return 0;
        }

        /// <summary>DER; throws on bad data.</summary>
        public int LoadFromBuffer(byte[] buffer)
        {
            Set(X509CertificateLoader.LoadCertificate(buffer));
            return 0;
        }

        /// <summary>Joins a PKCS#8 private key (as TElCertificateRequest.GetPrivateKey gives it) to the certificate.</summary>
        public int LoadKeyFromBuffer(byte[] buffer)
        {
            using var rsa = RSA.Create();
            try
            {
                rsa.ImportPkcs8PrivateKey(buffer, out _);
                return JoinKey(rsa);
            }
            catch (CryptographicException)
            {
                // Only RSA and then EC are tried, so a PKCS#8 key of any other kind, DSA among
                // them, ends in a CryptographicException.
                using var ec = ECDsa.Create();
                ec.ImportPkcs8PrivateKey(buffer, out _);
                return JoinKey(ec);
            }
        }

        // No job reaches this (ParseCert has no caller): compile surface only.
        public int LoadKeyFromBufferAuto(byte[] buffer, int offset, int count, string password) =>
            throw new NotSupportedException("Loading an encrypted key PEM");

        int JoinKey(AsymmetricAlgorithm key)
        {
            var bare = X509CertificateLoader.LoadCertificate(cert.RawData);
            Set(key is RSA rsa ? bare.CopyWithPrivateKey(rsa) : bare.CopyWithPrivateKey((ECDsa)key));
            return 0;
        }

        public void SaveToBuffer(out byte[] buffer) => buffer = cert.RawData;

        /// <summary>
        /// PKCS#12 with the private key. A buffer too small only reports the size; the bytes are kept, so the
        /// second call of a two-pass export writes exactly the size the first one reported.
        /// </summary>
        public int SaveToBufferPFX(ref byte[] buffer, int offset, ref int size, string password)
        {
            if (pfx == null || pfxPassword != password)
            {
                pfx = cert.Export(X509ContentType.Pkcs12, password);
                pfxPassword = password;
            }
            size = pfx.Length;
            if (buffer == null || buffer.Length - offset < pfx.Length)
                return ErrorBufferTooSmall;
            Buffer.BlockCopy(pfx, 0, buffer, offset, pfx.Length);
            return 0;
        }

        /// <summary>PKCS#12 with the private key; .NET picks the encryption, any PFX it reads will do.</summary>
        public int SaveToBufferPFX(out byte[] buffer, string password, int keyAlgorithm, int certAlgorithm)
        {
            buffer = cert.Export(X509ContentType.Pkcs12, password);
            return 0;
        }
    }
}

namespace SBX509Ext
{
    public enum TSBGeneralName { gnRFC822Name, gnDNSName, gnUniformResourceIdentifier, gnOtherName, gnOther }

    // No job fills an otherName (the address book's JabberId is never set); written and read all the same.
    public class TElOtherName
    {
        /// <summary>OID as DER content octets.</summary>
        public byte[] OID { get; set; }
        /// <summary>The value as a whole DER element.</summary>
        public byte[] Value { get; set; }
    }

    public class TElGeneralName
    {
        public TSBGeneralName NameType { get; set; }
        public string RFC822Name { get; set; }
        public string DNSName { get; set; }
        public string UniformResourceIdentifier { get; set; }
        public TElOtherName OtherName { get; } = new TElOtherName();
    }

    public class TElGeneralNames
    {
        readonly List<TElGeneralName> names = new();
        public int Count => names.Count;
        public TElGeneralName this[int index] => names[index];
        public TElGeneralName get_Names(int index) => names[index];

        public int Add()
        {
            names.Add(new TElGeneralName());
            return names.Count - 1;
        }

        public int FindNameByType(TSBGeneralName type, int start)
        {
            for (int i = Math.Max(start, 0); i < names.Count; i++)
                if (names[i].NameType == type) return i;
            return -1;
        }

        // GeneralNames ::= SEQUENCE OF GeneralName (RFC 5280), under the given tag.
        internal static TElGeneralNames Read(AsnReader reader, Asn1Tag? tag = null)
        {
            var result = new TElGeneralNames();
            var seq = reader.ReadSequence(tag);
            while (seq.HasData)
            {
                var t = seq.PeekTag();
                var n = result.names[result.Add()];
                // Any name form other than otherName, rfc822Name, dNSName and
                // uniformResourceIdentifier is kept only as a gnOther entry with no data. This
                // includes directoryName and iPAddress, which SecureBlackbox reads in full.
                n.NameType = TSBGeneralName.gnOther;
                if (t.TagClass != TagClass.ContextSpecific) { seq.ReadEncodedValue(); continue; }
                switch (t.TagValue)
                {
                    case 0:
                        var other = seq.ReadSequence(t);
                        n.NameType = TSBGeneralName.gnOtherName;
                        n.OtherName.OID = Der.OidToBytes(other.ReadObjectIdentifier());
                        n.OtherName.Value = other.ReadSequence(Der.Context(0)).ReadEncodedValue().ToArray();
                        break;
                    case 1:
                        n.NameType = TSBGeneralName.gnRFC822Name;
                        n.RFC822Name = seq.ReadCharacterString(UniversalTagNumber.IA5String, t);
                        break;
                    case 2:
                        n.NameType = TSBGeneralName.gnDNSName;
                        n.DNSName = seq.ReadCharacterString(UniversalTagNumber.IA5String, t);
                        break;
                    case 6:
                        n.NameType = TSBGeneralName.gnUniformResourceIdentifier;
                        n.UniformResourceIdentifier = seq.ReadCharacterString(UniversalTagNumber.IA5String, t);
                        break;
                    default:
                        seq.ReadEncodedValue();
                        break;
                }
            }
            return result;
        }

        internal byte[] Encode()
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
                foreach (var n in names)
                    switch (n.NameType)
                    {
                        case TSBGeneralName.gnRFC822Name:
                            w.WriteCharacterString(UniversalTagNumber.IA5String, n.RFC822Name, Der.Context(1));
                            break;
                        case TSBGeneralName.gnDNSName:
                            w.WriteCharacterString(UniversalTagNumber.IA5String, n.DNSName, Der.Context(2));
                            break;
                        case TSBGeneralName.gnUniformResourceIdentifier:
                            w.WriteCharacterString(UniversalTagNumber.IA5String, n.UniformResourceIdentifier, Der.Context(6));
                            break;
                        case TSBGeneralName.gnOtherName:
                            using (w.PushSequence(Der.Context(0)))
                            {
                                w.WriteObjectIdentifier(Der.BytesToOid(n.OtherName.OID));
                                using (w.PushSequence(Der.Context(0)))
                                    w.WriteEncodedValue(n.OtherName.Value);
                            }
                            break;
                    }
            return w.Encode();
        }
    }

    public class TElKeyUsageExtension
    {
        public bool DigitalSignature { get; set; }
        public bool NonRepudiation { get; set; }
        public bool KeyEncipherment { get; set; }
    }

    public class TElExtendedKeyUsageExtension
    {
        public bool EmailProtection { get; set; }
    }

    public class TElAlternativeNameExtension
    {
        public TElGeneralNames Content { get; internal set; } = new TElGeneralNames();
    }

    public class TElAccessDescription
    {
        /// <summary>OID as DER content octets.</summary>
        public byte[] AccessMethod { get; internal set; }
        public TElGeneralName AccessLocation { get; internal set; }
    }

    public class TElAuthorityInformationAccessExtension
    {
        internal readonly List<TElAccessDescription> Items = new();
        public int Count => Items.Count;
        public TElAccessDescription get_AccessDescriptions(int index) => Items[index];
    }

    public class TElDistributionPoint
    {
        public TElGeneralNames Name { get; internal set; } = new TElGeneralNames();
    }

    public class TElCRLDistributionPointsExtension
    {
        internal readonly List<TElDistributionPoint> Items = new();
        public int Count => Items.Count;
        public TElDistributionPoint get_DistributionPoints(int index) => Items[index];
    }

    /// <summary>The extensions a certificate carries or a request will carry (by the Included bits).</summary>
    public class TElCertificateExtensions
    {
        const int IncludeKeyUsage = 4, IncludeSubjectAltName = 64, IncludeExtendedKeyUsage = 2048;
        const string EmailProtectionOid = "1.3.6.1.5.5.7.3.4";

        public int Included { get; set; }
        public TElAlternativeNameExtension SubjectAlternativeName { get; } = new TElAlternativeNameExtension();
        public TElKeyUsageExtension KeyUsage { get; } = new TElKeyUsageExtension();
        public TElExtendedKeyUsageExtension ExtendedKeyUsage { get; } = new TElExtendedKeyUsageExtension();
        public TElAuthorityInformationAccessExtension AuthorityInformationAccess { get; } = new TElAuthorityInformationAccessExtension();
        public TElCRLDistributionPointsExtension CRLDistributionPoints { get; } = new TElCRLDistributionPointsExtension();

        internal static TElCertificateExtensions From(X509Certificate2 cert)
        {
            var x = new TElCertificateExtensions();
            foreach (var e in cert.Extensions)
            {
                var reader = new AsnReader(e.RawData, AsnEncodingRules.BER);
                // Only key usage, extended key usage, subject alternative name, authority
                // information access and CRL distribution points are read. Every other extension,
                // such as basic constraints or the key identifiers that SecureBlackbox also reads,
                // is dropped.
                switch (e.Oid.Value)
                {
                    case "2.5.29.15":
                        var ku = new X509KeyUsageExtension(e, e.Critical).KeyUsages;
                        // Only three key usage bits are kept. keyAgreement, keyCertSign, cRLSign
                        // and the other bits, which SecureBlackbox's key usage extension also
                        // carries, are lost.
                        x.KeyUsage.DigitalSignature = ku.HasFlag(X509KeyUsageFlags.DigitalSignature);
                        x.KeyUsage.NonRepudiation = ku.HasFlag(X509KeyUsageFlags.NonRepudiation);
                        x.KeyUsage.KeyEncipherment = ku.HasFlag(X509KeyUsageFlags.KeyEncipherment);
                        x.Included |= IncludeKeyUsage;
                        break;
                    case "2.5.29.37":
                        x.ExtendedKeyUsage.EmailProtection = new X509EnhancedKeyUsageExtension(e, e.Critical)
                            .EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == EmailProtectionOid);
                        x.Included |= IncludeExtendedKeyUsage;
                        break;
                    case "2.5.29.17":
                        x.SubjectAlternativeName.Content = TElGeneralNames.Read(reader);
                        x.Included |= IncludeSubjectAltName;
                        break;
                    case "1.3.6.1.5.5.7.1.1":
                        // SEQUENCE OF AccessDescription { accessMethod OID, accessLocation GeneralName }
                        var aia = reader.ReadSequence();
                        while (aia.HasData)
                        {
                            var ad = aia.ReadSequence();
                            var method = Der.OidToBytes(ad.ReadObjectIdentifier());
                            var w = new AsnWriter(AsnEncodingRules.DER);
                            using (w.PushSequence()) w.WriteEncodedValue(ad.ReadEncodedValue().Span);
                            var location = TElGeneralNames.Read(new AsnReader(w.Encode(), AsnEncodingRules.BER));
                            x.AuthorityInformationAccess.Items.Add(new TElAccessDescription { AccessMethod = method, AccessLocation = location[0] });
                        }
                        break;
                    case "2.5.29.31":
                        // SEQUENCE OF DistributionPoint { distributionPoint [0] { fullName [0] GeneralNames } ... }
                        var dps = reader.ReadSequence();
                        while (dps.HasData)
                        {
                            var dp = dps.ReadSequence();
                            var point = new TElDistributionPoint();
                            // Only a fullName distribution point is read. A
                            // nameRelativeToCRLIssuer, the reasons and the cRLIssuer, all of which
                            // SecureBlackbox's distribution point keeps, are skipped.
                            if (dp.HasData && dp.PeekTag().HasSameClassAndValue(Der.Context(0)))
                            {
                                var name = dp.ReadSequence(Der.Context(0));
                                if (name.HasData && name.PeekTag().HasSameClassAndValue(Der.Context(0)))
                                    point.Name = TElGeneralNames.Read(name, Der.Context(0));
                            }
                            x.CRLDistributionPoints.Items.Add(point);
                        }
                        break;
                }
            }
            return x;
        }

        internal IEnumerable<X509Extension> Build()
        {
            // Key usage is always written as critical and extended key usage as not critical, with
            // no way to choose. In SecureBlackbox each extension carries its own Critical flag.
            if ((Included & IncludeKeyUsage) != 0)
                yield return new X509KeyUsageExtension(
                    (KeyUsage.DigitalSignature ? X509KeyUsageFlags.DigitalSignature : 0) |
                    (KeyUsage.NonRepudiation ? X509KeyUsageFlags.NonRepudiation : 0) |
                    (KeyUsage.KeyEncipherment ? X509KeyUsageFlags.KeyEncipherment : 0), true);
            if ((Included & IncludeSubjectAltName) != 0 && SubjectAlternativeName.Content.Count > 0)
                yield return new X509Extension("2.5.29.17", SubjectAlternativeName.Content.Encode(), false);
            // The extended key usage written carries emailProtection only, as that is the one
            // purpose this class holds.
            if ((Included & IncludeExtendedKeyUsage) != 0 && ExtendedKeyUsage.EmailProtection)
                yield return new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(EmailProtectionOid) }, false);
        }
    }

    static class Der
    {
        internal static Asn1Tag Context(int n) => new Asn1Tag(TagClass.ContextSpecific, n);

        /// <summary>Dotted OID to DER content octets (no tag, no length).</summary>
        internal static byte[] OidToBytes(string oid)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.WriteObjectIdentifier(oid);
            var der = w.Encode();
            AsnDecoder.ReadEncodedValue(der, AsnEncodingRules.DER, out int start, out int length, out _);
            return der.AsSpan(start, length).ToArray();
        }

        internal static string BytesToOid(byte[] content)
        {
            var der = content.Length < 128 ? new byte[] { 6, (byte)content.Length } : new byte[] { 6, 0x81, (byte)content.Length };
            return AsnDecoder.ReadObjectIdentifier(der.Concat(content).ToArray(), AsnEncodingRules.DER, out _);
        }
    }
}

namespace SBPKCS10
{
    using SBX509;

    /// <summary>PKCS#10 request: subject attributes, extensions by the Included bits, a fresh key pair.</summary>
    public class TElCertificateRequest
    {
        const int AlgorithmEcc = 21;
        AsymmetricAlgorithm key;
        byte[] request;

        public TElX509Name Subject { get; } = new TElX509Name();
        public TElCertificateExtensions Extensions { get; } = new TElCertificateExtensions();
        // No job reaches this (set only by the private CreateCsr, which has no caller): compile surface only.
        public bool PreserveKeyMaterial { get; set; }

        /// <summary>pkAlg 0 RSA (bits 2048/4096) or 21 EC (bits 256/384/521); sigAlg 8 SHA256withRSA, 18 SHA256withECDSA.</summary>
        public int Generate(int publicKeyAlgorithm, int bits, int signatureAlgorithm)
        {
            // Only SHA-256 with RSA or ECDSA is accepted. Any other signature algorithm, which
            // SecureBlackbox would sign with, throws ArgumentException here.
            if (signatureAlgorithm != 8 && signatureAlgorithm != 18)
                throw new ArgumentException("Unsupported signature algorithm: " + signatureAlgorithm);
            CertificateRequest req;
            if (publicKeyAlgorithm == AlgorithmEcc)
            {
                var ec = ECDsa.Create(bits switch
                {
                    256 => ECCurve.NamedCurves.nistP256,
                    384 => ECCurve.NamedCurves.nistP384,
                    521 => ECCurve.NamedCurves.nistP521,
                    _ => throw new ArgumentException("Unsupported curve size: " + bits)
                });
                key = ec;
                req = new CertificateRequest(Subject.Build(), ec, HashAlgorithmName.SHA256);
            }
            else
            {
                // Every public key algorithm other than EC, DSA included, gets an RSA key of the
                // given size here.
                var rsa = RSA.Create(bits);
                key = rsa;
                req = new CertificateRequest(Subject.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            foreach (var e in Extensions.Build())
                req.CertificateExtensions.Add(e);
            request = req.CreateSigningRequest();
            return 0;
        }

        public bool SaveToBufferPEM(out byte[] buffer)
        {
            buffer = request == null ? null : Encoding.ASCII.GetBytes(PemEncoding.WriteString("CERTIFICATE REQUEST", request));
            return request != null;
        }

        /// <summary>The private key as encrypted PKCS#8 PEM. No job reaches it (the private CreateCsr has no caller).</summary>
        public bool SaveKeyToBufferPEM(out byte[] buffer, string password)
        {
            buffer = key == null ? null : Encoding.ASCII.GetBytes(key.ExportEncryptedPkcs8PrivateKeyPem(password,
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000)));
            return key != null;
        }

        /// <summary>The private key as PKCS#8 DER (what TElX509Certificate.LoadKeyFromBuffer takes).</summary>
        public bool GetPrivateKey(out byte[] buffer)
        {
            buffer = key?.ExportPkcs8PrivateKey();
            return key != null;
        }
    }
}

namespace SBCustomCertStorage
{
    using SBX509;

    public class TElMemoryCertStorage
    {
        internal readonly List<TElX509Certificate> Certificates = new();

        /// <summary>Keeps the certificate; without copyPrivateKey only its public part.</summary>
        public int Add(TElX509Certificate certificate, bool copyPrivateKey)
        {
            Certificates.Add(copyPrivateKey ? certificate : certificate.PublicCopy());
            return Certificates.Count - 1;
        }

        public void Clear() => Certificates.Clear();
    }
}

namespace SBConstants
{
    public static class __Global
    {
        static byte[] Oid(string oid) => SBStrUtils.__Global.StrToOID(oid);
        public static readonly byte[] SB_CERT_OID_COUNTRY = Oid("2.5.4.6");
        public static readonly byte[] SB_CERT_OID_STATE_OR_PROVINCE = Oid("2.5.4.8");
        public static readonly byte[] SB_CERT_OID_LOCALITY = Oid("2.5.4.7");
        public static readonly byte[] SB_CERT_OID_ORGANIZATION_UNIT = Oid("2.5.4.11");
        public static readonly byte[] SB_CERT_OID_ORGANIZATION = Oid("2.5.4.10");
        public static readonly byte[] SB_CERT_OID_EMAIL = Oid("1.2.840.113549.1.9.1");
        public static readonly byte[] SB_CERT_OID_USER_ID = Oid("0.9.2342.19200300.100.1.1");
        public static readonly byte[] SB_CERT_OID_COMMON_NAME = Oid("2.5.4.3");
    }
}

namespace SBStrUtils
{
    public static class __Global
    {
        public static byte[] StrToUTF8(string value) => Encoding.UTF8.GetBytes(value);
        /// <summary>Dotted OID to DER content octets.</summary>
        public static byte[] StrToOID(string oid) => SBX509Ext.Der.OidToBytes(oid);
    }
}

namespace SBASN1
{
    public static class __Global
    {
        /// <summary>A whole DER UTF8String element.</summary>
        public static byte[] WriteUTF8String(string value)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.WriteCharacterString(UniversalTagNumber.UTF8String, value);
            return w.Encode();
        }
    }
}

namespace SBUtils
{
    public static class __Global
    {
        public static byte[] BytesOfString(string value) => Encoding.UTF8.GetBytes(value);
    }
}
