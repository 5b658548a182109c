// Stand-in for the revocation part of the crypto library the app calls (namespaces SBHTTPOCSPClient,
// SBHTTPSClient, SBCRL): OCSP requests and responses and CRLs handed on to BouncyCastle, HTTP to
// System.Net.Http.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using SBCustomCertStorage;
using SBHTTPSClient;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace SBHTTPSClient
{
    /// <summary>The HTTP(S) transport the OCSP client posts through.</summary>
    public class TElHTTPSClient
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        internal byte[] Post(string url, byte[] body, string contentType)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var response = http.PostAsync(url, content).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsByteArrayAsync().Result;
        }
    }
}

namespace SBHTTPOCSPClient
{
    /// <summary>
    /// Asks the responder at URL about each certificate in CertStorage whose issuer is in the storage too.
    /// PerformRequest gives 0 on a signed, successful answer; get_CertStatus then 0 good, 1 revoked, 2 unknown.
    /// </summary>
    public class TElHTTPOCSPClient
    {
        const short ErrorNoCertificate = 1, ErrorTransport = 2, ErrorResponse = 3;
        static readonly AlgorithmIdentifier Sha1 = new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance);
        short[] statuses = Array.Empty<short>();

        public TElHTTPSClient HTTPClient { get; set; }
        public string URL { get; set; }
        public TElMemoryCertStorage CertStorage { get; set; }

        public short get_CertStatus(int index) => statuses[index];

        public int PerformRequest(ref short result, ref byte[] response)
        {
            var parser = new X509CertificateParser();
            var all = CertStorage.Certificates.Select(c => parser.ReadCertificate(c.Certificate.RawData)).ToList();
            var pairs = all.Where(c => !c.SubjectDN.Equivalent(c.IssuerDN))
                .Select(c => (Cert: c, Issuer: all.FirstOrDefault(i => i.SubjectDN.Equivalent(c.IssuerDN))))
                .Where(p => p.Issuer != null).ToList();
            if (pairs.Count == 0)
                return result = ErrorNoCertificate;
            var ids = pairs.Select(p => new CertificateID(Sha1, p.Issuer, p.Cert.SerialNumber)).ToList();
            var generator = new OcspReqGenerator();
            ids.ForEach(generator.AddRequest);
            try
            {
                response = (HTTPClient ?? new TElHTTPSClient()).Post(URL, generator.Generate().GetEncoded(), "application/ocsp-request");
            }
            catch (Exception)
            {
                return result = ErrorTransport;
            }
            var ocsp = new OcspResp(response);
            if (ocsp.Status != OcspRespStatus.Successful || !(ocsp.GetResponseObject() is BasicOcspResp basic)
                || !SignedByIssuer(basic, pairs[0].Issuer))
                return result = ErrorResponse;
            statuses = ids.Select(id =>
            {
                var single = basic.Responses.FirstOrDefault(r => r.GetCertID().Equals(id));
                return single == null ? (short)2
                    : single.GetCertStatus() == null ? (short)0
                    : single.GetCertStatus() is RevokedStatus ? (short)1 : (short)2;
            }).ToArray();
            return result = 0;
        }

        // Signed by the issuer itself, or by a responder certificate the issuer signed.
        static bool SignedByIssuer(BasicOcspResp basic, BcCertificate issuer)
        {
            if (basic.Verify(issuer.GetPublicKey())) return true;
            return basic.GetCerts().Any(c =>
            {
                try
                {
                    c.Verify(issuer.GetPublicKey());
                    return basic.Verify(c.GetPublicKey());
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }
    }
}

namespace SBCRL
{
    using SBX509;

    public class TElCertificateRevocationList
    {
        const int ErrorInvalidData = 1, ErrorInvalidSignature = 2;
        X509Crl crl;

        /// <summary>DER; 0 = success.</summary>
        public int LoadFromBuffer(byte[] buffer)
        {
            try
            {
                crl = new X509Crl(CertificateList.GetInstance(buffer));
                return 0;
            }
            catch (Exception)
            {
                return ErrorInvalidData;
            }
        }

        /// <summary>PEM; 0 = success.</summary>
        public int LoadFromBufferPEM(byte[] buffer, string password)
        {
            try
            {
                // The password is never used: the library uses it to open an encrypted PEM block,
                // while here only the Base64 body of the first block found is read.
                var text = Encoding.ASCII.GetString(buffer);
                var pem = System.Security.Cryptography.PemEncoding.Find(text);
                return LoadFromBuffer(Convert.FromBase64String(text[pem.Base64Data]));
            }
            catch (Exception)
            {
                return ErrorInvalidData;
            }
        }

        /// <summary>0 when the list is issued and signed by the given CA certificate.</summary>
        public int Validate(TElX509Certificate caCertificate)
        {
            var ca = new X509CertificateParser().ReadCertificate(caCertificate.Certificate.RawData);
            try
            {
                crl.Verify(ca.GetPublicKey());
                return crl.IssuerDN.Equivalent(ca.SubjectDN) ? 0 : ErrorInvalidSignature;
            }
            catch (Exception)
            {
                return ErrorInvalidSignature;
            }
        }

        /// <summary>True when the list, from the certificate's issuer, names its serial number.</summary>
        public bool IsPresent(TElX509Certificate certificate)
        {
            var cert = new X509CertificateParser().ReadCertificate(certificate.Certificate.RawData);
            return crl != null && crl.IssuerDN.Equivalent(cert.IssuerDN) && crl.GetRevokedCertificate(cert.SerialNumber) != null;
        }
    }
}
