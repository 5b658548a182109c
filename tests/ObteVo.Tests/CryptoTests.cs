// The app's certificate, CSR, key escrow and TLS jobs through its own code, over the crypto
// library stand-in (stubs/SecureBlackbox), against a test CA and a loopback TLS peer.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using ObteVo.Data.Table;
using ObteVo.Data.UI;
using ObteVo.Droid.Service;
using ObteVo.Helpers;
using ObteVo.Host;
using ObteVo.IrpRef.Dns;
using ObteVo.IrpRef.Core;
using ObteVo.IrpRef.Model;
using ObteVo.IrpRef.Util;
using ObteVo.Utils;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Xunit;

namespace ObteVo.Tests
{
    /// <summary>
    /// Tests the app's certificate, CSR, revocation, key escrow, DNS lookup and IRP TLS code
    /// against a CA made in memory and loopback peers that stand up and tear down inside each test.
    /// CA issuance goes through Issue, and CSRs are read back through ReadCsr, so the assertions
    /// see what a CA would see. CaHttp serves the CA certificate, a CRL and OCSP answers over HTTP.
    /// TlsPeer and PlainPeer accept one TCP connection and speak the XML Message protocol: TlsPeer
    /// upgrades to TLS after STARTTLS, while PlainPeer never does. The static CA and key pair are
    /// shared by every test.
    /// </summary>
    public class CryptoTests
    {
        /// <summary>
        /// Signs every test certificate and the CRL, and it signs the OCSP responses. It must be
        /// initialised before Ca, because static initialisers run in text order and MakeCa reads
        /// it.
        /// </summary>
        static readonly RSA CaKey = RSA.Create(2048);
        /// <summary>
        /// One key pair serves the subject certificates, the KEA certificate and the TLS server
        /// certificate, so the escrow test can decrypt with it directly.
        /// </summary>
        static readonly RSA Key = RSA.Create(2048);
        static readonly X509Certificate2 Ca = MakeCa();
        static readonly Addressbook Alice = new Addressbook
        {
            CountryCode = "DE", State = "NRW", Locality = "Bonn", Organization = "Example", Mail = "alice@example.org"
        };
        /// <summary>
        /// Upper bound on every awaited event, so a hung handshake or a missing reply fails the
        /// test instead of blocking it.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Backdated 60 days so that it covers the 30-day backdating of the expired TLS
        /// certificate; CertificateRequest.Create refuses a validity outside the issuer's.
        /// </summary>
        static X509Certificate2 MakeCa()
        {
            var req = new CertificateRequest("CN=Test CA, OU=PKI, O=Test Org, L=Bonn, C=DE", CaKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path length limit, which chain building
            // requires of an issuer.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-60), DateTimeOffset.UtcNow.AddYears(2));
        }

        // The CA signs what the request asks for, as the certificate server does.
        static X509Certificate2 Issue(CertificateRequest req, byte[] serial, int days = 365) =>
            req.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(days), serial);

        static CertificateRequest NewRequest(string subject, RSA key) =>
            new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        /// <summary>
        /// Round-trips the app's CSR through PEM into a .NET request so the tests can inspect its
        /// subject and extensions.
        /// </summary>
        static CertificateRequest ReadCsr(SBPKCS10.TElCertificateRequest csr)
        {
            Assert.True(csr.SaveToBufferPEM(out var pem));
            // The unsafe option is what makes the requested extensions appear in
            // CertificateExtensions; without it, the SAN and usage checks would find nothing.
            return CertificateRequest.LoadSigningRequestPem(Encoding.ASCII.GetString(pem), HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        }

        [Fact]
        public void CsrCarriesSubjectSanAndUsages()
        {
            var req = ReadCsr(CertHelper.CreateCsrRequest(Alice, SMCertificateType.kDualUsage));

            // Reversed is false, so the RDNs come in encoded order, and each is rendered as
            // OID=value to compare order and content at once.
            var subject = req.SubjectName.EnumerateRelativeDistinguishedNames(false)
                .Select(r => r.GetSingleElementType().Value + "=" + r.GetSingleElementValue());
            // Expected order by well-known OIDs: country, state, locality, organisation,
            // emailAddress, UID and then common name, with the mail value repeated in the last
            // three.
            Assert.Equal(new[] { "2.5.4.6=DE", "2.5.4.8=NRW", "2.5.4.7=Bonn", "2.5.4.10=Example",
                "1.2.840.113549.1.9.1=alice@example.org", "0.9.2342.19200300.100.1.1=alice@example.org", "2.5.4.3=alice@example.org" }, subject);
            // Reads the SAN sequence and expects its first GeneralName to be rfc822Name, which is
            // context tag [1] holding an IA5String.
            var san = new AsnReader(req.CertificateExtensions.Single(e => e.Oid.Value == "2.5.29.17").RawData, AsnEncodingRules.DER).ReadSequence();
            Assert.Equal("alice@example.org", san.ReadCharacterString(UniversalTagNumber.IA5String, new Asn1Tag(TagClass.ContextSpecific, 1)));
            // Dual usage asks for both signing and key encipherment in one key usage extension.
            Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                req.CertificateExtensions.OfType<X509KeyUsageExtension>().Single().KeyUsages);
            // Exactly one extended usage is expected, the well-known e-mail protection OID.
            Assert.Equal("1.3.6.1.5.5.7.3.4",
                req.CertificateExtensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<Oid>().Single().Value);
        }

        [Theory]
        [InlineData(SMCertificateType.kSignOnly)]
        [InlineData(SMCertificateType.kEncOnly)]
        [InlineData(SMCertificateType.kDualUsage)]
        public void IssuedCertificateJoinsTheCsrKeyAndKeepsItsType(SMCertificateType type)
        {
            var csr = CertHelper.CreateCsrRequest(Alice, type);
            // The serial {1, type} differs per InlineData case. The CA's certificate is converted
            // back into the app's certificate type from PEM.
            var issued = CertHelper.ConvertB64ToTelCert(Issue(ReadCsr(csr), new byte[] { 1, (byte)type }).ExportCertificatePem());

            // Pairs the issued certificate with the private key the CSR was made from, with an
            // empty password. HasPrivateKey proves the pairing, and GetCertType proves the type
            // survives in the certificate's extensions.
            var cert = csr.ReassociateCertificate(issued, "");

            Assert.True(cert.HasPrivateKey);
            Assert.Equal(type, CertHelper.GetCertType(cert));
        }

        [Fact]
        public void CustomCertShowsSubjectIssuerAndDashedSerial()
        {
            var req = NewRequest("CN=Alice, O=Example, L=Bonn, C=DE", Key);
            var san = new SubjectAlternativeNameBuilder();
            san.AddEmailAddress("alice@example.org");
            req.CertificateExtensions.Add(san.Build());
            // Serial bytes 0x0A 0x1B 0x2C are used so that the dashed view can be checked byte by
            // byte.
            var der = Issue(req, new byte[] { 0x0A, 0x1B, 0x2C }).RawData;

            // The issuer fields come from the subject set in MakeCa, and the subject fields from
            // this request and its SAN e-mail.
            var view = new CustomCert(CertHelper.CertToTelX509(Convert.ToBase64String(der)), 7);

            Assert.Equal(new[] { "Alice", "alice@example.org", "DE", "Bonn", "Example" },
                new[] { view.uName, view.uEmail, view.uCountry, view.uLocality, view.uOrg });
            Assert.Equal(new[] { "Test CA", "PKI", "Test Org", "Bonn", "DE" },
                new[] { view.iName, view.iOrgUnit, view.iOrg, view.iLocality, view.iCountry });
            // Three serial bytes become three uppercase hex pairs joined by dashes.
            Assert.Equal("0A-1B-2C", view.serialNo);
        }

        [Fact]
        public void UnparseableStoredCertificateGivesNull()
        {
            // Bytes that are valid base64 but not a certificate must yield null rather than an
            // exception.
            Assert.Null(CertHelper.CertToTelX509(Convert.ToBase64String(Encoding.ASCII.GetBytes("not a certificate"))));
        }

        [Fact]
        public void EscrowPassphraseDecryptsWithTheKeaPrivateKey()
        {
            // The KEA certificate is issued for Key, so the test holds the matching private key.
            var kea = CertHelper.ConvertB64ToTelCert(Issue(NewRequest("CN=KEA", Key), new byte[] { 9 }).ExportCertificatePem());

            var sealedPassphrase = CryptoHelper.EncryptPassphrase("s3cret-Pässphrase", kea);

            // The non-ASCII character checks that the passphrase is sealed as UTF-8 bytes.
            // Decryption with PKCS#1 v1.5 padding checks the padding the helper uses.
            Assert.Equal("s3cret-Pässphrase",
                Encoding.UTF8.GetString(Key.Decrypt(Convert.FromBase64String(sealedPassphrase), RSAEncryptionPadding.Pkcs1)));
        }

        [Fact]
        public void RevocationCheckAsksOcspThenFallsBackToTheCrl()
        {
            using var ca = new CaHttp();
            // The user certificate is issued with serial equal to the given byte. Its AIA always
            // names the CA certificate URL and names the OCSP URL only when ocsp is true, while
            // its CRL distribution point always names the CRL.
            X509Certificate2 User(byte serial, bool ocsp)
            {
                var req = NewRequest("CN=user" + serial, Key);
                req.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(
                    ocsp ? new[] { ca.Url + "ocsp" } : null, new[] { ca.Url + "ca.cer" }));
                req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { ca.Url + "ca.crl" }));
                return Issue(req, new[] { serial });
            }
            var helper = new CertValidityHelper();
            // The empty second argument is passed as it stands.
            bool Revoked(X509Certificate2 cert) => helper.IsCertRevoked(CertHelper.X509ToTelX509Cert(cert), "");

            Assert.False(Revoked(User(5, true)));
            Assert.True(Revoked(User(CaHttp.RevokedSerial, true)));
            // Two certificates with an OCSP URL: one responder request each, good then revoked.
            Assert.Equal(2, ca.OcspRequests);
            Assert.False(Revoked(User(6, false)));
            Assert.True(Revoked(User(CaHttp.RevokedSerial, false)));
            // The count stays at 2, so for certificates without an OCSP URL the revoked serial was
            // found through the CRL alone.
            Assert.Equal(2, ca.OcspRequests);
        }

        [Fact]
        public void GetEndPointsReadsTheSrvAnswerOfTheNetworksResolver()
        {
            // The network's resolver is a loopback one (on an address of its own, so parallel runs don't meet)
            // answering _irp._tcp.example.org with two records; the second names its target by a compression
            // pointer to the first.
            var address = new IPAddress(new byte[] { 127, 53, (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(1, 255) });
            // Port 53 on a random 127.53.x.y address; exclusive use makes a clash fail the bind
            // instead of sharing the port.
            using var resolver = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
            resolver.Client.Bind(new IPEndPoint(address, 53));
            // Answers a single query; the task's result is the raw question name, for checking
            // what the app asked.
            var answered = Task.Run(async () =>
            {
                var query = await resolver.ReceiveAsync();
                var q = query.Buffer;
                // The DNS header is 12 bytes. Each label is a length byte plus that many bytes,
                // and a zero byte ends the name.
                int end = 12;
                while (q[end] != 0) end += q[end] + 1;
                // Keeps the header and the question, which is the name, its zero byte and 4 bytes
                // of QTYPE and QCLASS, hence end + 5.
                var reply = new List<byte>(q.Take(end + 5));
                // Sets the response flags with no error, an answer count of 2, and zeroes the
                // authority and additional counts.
                reply[2] = 0x81; reply[3] = 0x80; reply[7] = 2; reply[9] = 0; reply[11] = 0;
                // Shared answer prefix: a pointer to offset 12 (the question name), type 33 (SRV),
                // class IN and a TTL of 60.
                byte[] header = { 0xC0, 0x0C, 0, 33, 0, 1, 0, 0, 0, 60 };
                // First SRV: rdata length 17, priority 10, weight 5 and port 0x12C1 = 4801. Its
                // target name follows inline (6 + 11 = 17 bytes).
                reply.AddRange(header.Concat(new byte[] { 0, 17, 0, 10, 0, 5, 0x12, 0xC1 }));
                // Offset of that inline target, so that the second record can point at it. A
                // one-byte pointer only reaches it below offset 256.
                int target = reply.Count;
                reply.AddRange(new byte[] { 3, (byte)'1', (byte)'2', (byte)'7', 1, (byte)'0', 1, (byte)'0', 1, (byte)'1', 0 });
                // Second SRV: rdata length 8, priority 20, weight 5, port 0x12C2 = 4802, and a
                // 2-byte pointer to the first target.
                reply.AddRange(header.Concat(new byte[] { 0, 8, 0, 20, 0, 5, 0x12, 0xC2, 0xC0, (byte)target }));
                await resolver.SendAsync(reply.ToArray(), query.RemoteEndPoint);
                // The name without its header and final zero, in wire form, with length bytes
                // included.
                return Encoding.ASCII.GetString(q, 12, end - 12);
            });
            // Started before the environment change.
            Phone.Start();
            var networkResolvers = Environment.GetEnvironmentVariable("ANDROID_DNS_SERVERS");
            // Points the app's resolver at the loopback one; the previous value is restored in
            // finally.
            Environment.SetEnvironmentVariable("ANDROID_DNS_SERVERS", address.ToString());
            try
            {
                var endPoints = new DnsManager().GetEndPoints("Alice@Example.ORG");

                // Both records resolve to the same target and come back in priority order with
                // their own ports.
                Assert.Equal(new[] { "127.0.0.1:4801", "127.0.0.1:4802" }, endPoints.Select(e => e.ToString()));
                // Waited for here, not awaited: after Phone.Start an await would resume on the app's main-thread queue.
                Assert.Equal("\u0004_irp\u0004_tcp\u0007example\u0003org", answered.WaitAsync(Wait).Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ANDROID_DNS_SERVERS", networkResolvers);
            }
        }

        /// <summary>
        /// The peer allows TLS 1.2 and 1.3, so a Tls12 result shows what the client negotiated.
        /// </summary>
        [Fact]
        public async Task SixIoClientSwitchesFromPlainToTls12()
        {
            var peer = new TlsPeer(365);
            var client = new SixIoClient(null, null);
            var started = new TaskCompletionSource<bool>();
            var capabilities = new TaskCompletionSource<bool>();
            client.StartTlsResponse += ok => started.TrySetResult(ok);
            client.GetCapabilitiesResponse += (message, ok) => capabilities.TrySetResult(ok);

            // The device trusts the test CA, as it trusts its certificate server's CA.
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            // The CA is trusted in the current user's root store only for the handshake, and it is
            // removed in finally even if the handshake fails.
            roots.Open(OpenFlags.ReadWrite);
            using var trusted = X509CertificateLoader.LoadCertificate(Ca.RawData);
            roots.Add(trusted);
            try
            {
                // The connection starts in plain text; StartTls sends the STARTTLS message and
                // then handshakes over the same stream.
                Assert.True(client.Open(IPAddress.Loopback, peer.Port));
                client.StartTls();
                Assert.True(await started.Task.WaitAsync(Wait));
            }
            finally
            {
                roots.Remove(trusted);
            }
            // Sent over TLS after the store entry is gone, so only the established session is
            // used.
            client.GetCapabilities();
            Assert.True(await capabilities.Task.WaitAsync(Wait));

            Assert.Equal(SslProtocols.Tls12, await peer.Protocol.WaitAsync(Wait));
            // UPA comes from the capability list the peer sends over TLS.
            Assert.True(client.HasCapability(Capability.UPA));
            client.Close();
        }

        [Fact]
        public async Task SixIoClientRefusesAnExpiredOrUntrustedServerCertificate()
        {
            // Expired; then valid, but from a CA the device does not trust.
            foreach (var peer in new[] { new TlsPeer(-1), new TlsPeer(365) })
            {
                // A new client per peer, because each peer accepts only one connection.
                var client = new SixIoClient(null, null);
                var error = new TaskCompletionSource<string>();
                client.Error += payload => error.TrySetResult(payload);

                Assert.True(client.Open(IPAddress.Loopback, peer.Port));
                client.StartTls();

                // The expired certificate and the untrusted but valid one both fail validation;
                // here the test CA is not in the root store.
                Assert.StartsWith("TLSError", await error.Task.WaitAsync(Wait));
            }
        }

        [Fact]
        public void PasswordLoginSendsNoCredentialsWhenTheServerDeclinesTls()
        {
            var peer = new PlainPeer();
            var manager = new IRPClientManagerV2(new List<IPEndPoint> { new IPEndPoint(IPAddress.Loopback, peer.Port) });
            manager.Open();
            manager.GetIRPCapabilities();

            // PlainPeer refuses STARTTLS, so Authenticate returns null.
            Assert.Null(manager.Authenticate(new IrpCredential { UserName = "alice@example.org", Password = "secret" }));
            // Only these two requests reached the peer, so no credential message was sent in plain
            // text.
            Assert.Equal(new[] { "Get_Capabilities", "STARTTLS" }, peer.Received);
        }

        [Fact]
        public async Task ScaFailsWhenTheServerRefusesTheUserLookup()
        {
            var peer = new PlainPeer();
            var client = new SixIoClient(null, null);
            var outcome = new TaskCompletionSource<string>();
            client.SCASuccess += _ => outcome.TrySetResult("success");
            client.SCAFailed += status => outcome.TrySetResult(status);

            Assert.True(client.Open(IPAddress.Loopback, peer.Port));
            // The peer refuses every request but Get_Capabilities, so the SCA exchange gets the
            // refused status.
            client.SCA(CertHelper.X509ToTelX509Cert(Issue(NewRequest("CN=alice", Key), new byte[] { 7 })), "alice@example.org");

            // The first event to fire sets the outcome, and SCAFailed must carry the peer's
            // RequestStatus.
            Assert.Equal(PlainPeer.Refused, await outcome.Task.WaitAsync(Wait));
        }

        /// <summary>The test CA on loopback HTTP: its certificate, a CRL and an OCSP responder; serial 66 is revoked.</summary>
        sealed class CaHttp : IDisposable
        {
            public const byte RevokedSerial = 66;
            readonly HttpListener http = new HttpListener();
            public string Url { get; }
            /// <summary>
            /// A field rather than a property, so that Interlocked can increment it from the
            /// serving task.
            /// </summary>
            public int OcspRequests;

            public CaHttp()
            {
                int port;
                // HttpListener cannot take port 0, so a free port is found by briefly binding a
                // TcpListener to port 0 and reading the port it was given.
                using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
                Url = $"http://127.0.0.1:{port}/";
                http.Prefixes.Add(Url);
                http.Start();
                // Serves in the background until Dispose closes the listener, which makes
                // GetContextAsync throw and ends the task.
                Task.Run(Serve);
            }

            async Task Serve()
            {
                var crl = new CertificateRevocationListBuilder();
                crl.AddEntry(new[] { RevokedSerial });
                // CRL number 1, next update in 7 days, and one entry, the revoked serial.
                var crlDer = crl.Build(Ca, System.Numerics.BigInteger.One, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var bcCa = DotNetUtilities.FromX509Certificate(Ca);
                var signer = new Asn1SignatureFactory("SHA256WITHRSA", DotNetUtilities.GetRsaKeyPair(CaKey).Private);
                while (http.IsListening)
                {
                    var ctx = await http.GetContextAsync();
                    // Only two paths are fixed; any other path, including /ocsp, is treated as an
                    // OCSP request.
                    byte[] body = ctx.Request.Url.AbsolutePath switch { "/ca.cer" => Ca.RawData, "/ca.crl" => crlDer, _ => null };
                    if (body == null)
                    {
                        Interlocked.Increment(ref OcspRequests);
                        var request = new MemoryStream();
                        ctx.Request.InputStream.CopyTo(request);
                        var basic = new BasicOcspRespGenerator(bcCa.GetPublicKey());
                        // Every CertID in the request gets a status: revoked for serial 66 and
                        // good for all others. The responder key is the CA's own.
                        foreach (var r in new OcspReq(request.ToArray()).GetRequestList())
                            basic.AddResponse(r.GetCertID(), r.GetCertID().SerialNumber.IntValue == RevokedSerial
                                ? new RevokedStatus(DateTime.UtcNow, 0) : Org.BouncyCastle.Ocsp.CertificateStatus.Good);
                        // A successful OCSP response wrapping the basic response, signed by the CA
                        // key, with no certificates attached.
                        body = new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic.Generate(signer, null, DateTime.UtcNow)).GetEncoded();
                    }
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            }

            public void Dispose() => http.Close();
        }

        /// <summary>
        /// One IRP-style connection on loopback: answers STARTTLS in plain XML, then serves TLS (1.2 or 1.3)
        /// with a certificate from the test CA and answers one request with the capabilities TLS and UPA.
        /// </summary>
        sealed class TlsPeer
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public int Port { get; }
            public Task<SslProtocols> Protocol { get; }

            public TlsPeer(int validDays)
            {
                var req = NewRequest("CN=irp.example.org", Key);
                // A positive validDays goes through Issue, valid from a day ago. Otherwise the
                // validity runs from 30 days ago to validDays from now, so -1 ended yesterday.
                var cert = validDays > 0 ? Issue(req, new byte[] { 3 }, validDays)
                    : req.Create(Ca, DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(validDays), new byte[] { 4 });
                // Binds Key to the certificate and reloads it from PKCS#12, so the server
                // certificate carries a key loaded with it for SslStream.
                cert = X509CertificateLoader.LoadPkcs12(cert.CopyWithPrivateKey(Key).Export(X509ContentType.Pkcs12), null);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Protocol completes with the negotiated TLS version; it faults if the client
                // never connects or the handshake fails.
                Protocol = Task.Run(() => Serve(cert));
            }

            /// <summary>
            /// The order matters: plain STARTTLS request and success reply, then the handshake on
            /// the same stream, then one request and reply over TLS.
            /// </summary>
            async Task<SslProtocols> Serve(X509Certificate2 cert)
            {
                try
                {
                    using var tcp = await listener.AcceptTcpClientAsync();
                    var plain = tcp.GetStream();
                    var startTls = await Read(plain);
                    // The reply echoes the request's type as MessageRequestType, which is how the
                    // client matches it to its request.
                    await Write(plain, new Message { MessageRequestType = startTls.MessageType, RequestStatus = "success" });
                    using var tls = new SslStream(plain);
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = cert,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                    });
                    var request = await Read(tls);
                    await Write(tls, new Message
                    {
                        MessageRequestType = request.MessageType, RequestStatus = "success", Capability = new() { "TLS", "UPA" }
                    });
                    return tls.SslProtocol;
                }
                finally
                {
                    // Stopped in every case, so the peer never takes a second connection.
                    listener.Stop();
                }
            }

            /// <summary>
            /// Reads until the closing tag appears in the text so far and deserialises all of it. A
            /// stream closed before that throws EndOfStreamException.
            /// </summary>
            internal static async Task<Message> Read(Stream stream)
            {
                var text = "";
                var buffer = new byte[8192];
                while (!text.Contains("</Message>"))
                {
                    int n = await stream.ReadAsync(buffer);
                    if (n == 0) throw new EndOfStreamException();
                    text += Encoding.UTF8.GetString(buffer, 0, n);
                }
                return (Message)new XmlSerializer(typeof(Message)).Deserialize(new StringReader(text));
            }

            /// <summary>
            /// Serialises one Message with XmlSerializer and writes it as UTF-8 bytes.
            /// </summary>
            internal static async Task Write(Stream stream, Message message)
            {
                var text = new StringWriter();
                new XmlSerializer(typeof(Message)).Serialize(text, message);
                await stream.WriteAsync(Encoding.UTF8.GetBytes(text.ToString()));
            }
        }

        /// <summary>
        /// An IRP-style peer on loopback that never starts TLS: it answers Get_Capabilities (TLS and UPA,
        /// version 1.0) and refuses every other request, keeping the request types in Received.
        /// </summary>
        sealed class PlainPeer
        {
            public const string Refused = "refused";
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly List<string> received = new List<string>();
            public int Port { get; }
            /// <summary>
            /// A copy taken under the lock, as Serve adds to the list on another thread.
            /// </summary>
            public string[] Received { get { lock (received) return received.ToArray(); } }

            public PlainPeer()
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Task.Run(Serve);
            }

            async Task Serve()
            {
                using var tcp = await listener.AcceptTcpClientAsync();
                // After one accepted connection the port is closed to further clients.
                listener.Stop();
                var plain = tcp.GetStream();
                // Answers requests until the client closes; Read then throws and the background
                // task ends.
                while (true)
                {
                    var request = await TlsPeer.Read(plain);
                    lock (received) received.Add(request.MessageType);
                    bool capabilities = request.MessageType == "Get_Capabilities";
                    await TlsPeer.Write(plain, new Message
                    {
                        MessageRequestType = request.MessageType, RequestStatus = capabilities ? "success" : Refused,
                        Protocol_Version = "1.0", Capability = new() { "TLS", "UPA" }
                    });
                }
            }
        }
    }
}
