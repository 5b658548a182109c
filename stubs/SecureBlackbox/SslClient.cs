// Stand-in for the TLS client and certificate validator of the crypto library the app calls (namespaces
// SBSSLClient, SBSSLCommon, SBCertValidator). The app owns the socket: bytes leave through OnSend and
// arrive through OnReceive. While Enabled is false they pass through as they are; once enabled, Open()
// runs a TLS 1.2 client handshake through .NET's SslStream over those two events.
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SBCustomCertStorage;
using SBX509;

namespace SBSSLCommon
{
    public enum TSBCloseReason { crClean, crError }
}

namespace SBCertValidator
{
    /// <summary>
    /// Checks a certificate offline against the system's trust: cvSelfSigned for a self-signed one whose
    /// signature holds; otherwise cvInvalid with the reasons as bits (32 = issuer unknown).
    /// </summary>
    public class TElX509CertificateValidator
    {
        const int ReasonInvalidSignature = 1, ReasonExpired = 2, ReasonNotYetValid = 4, ReasonUnknownCA = 32;

        /// <summary>
        /// Validate reads only ImplicitlyTrustSelfSignedCertificates among these switches and never
        /// checks revocation, because its chain uses RevocationMode NoCheck. The library's
        /// validator is different: CheckCRL and CheckOCSP turn on CRL and OCSP revocation checks
        /// there.
        /// </summary>
        public bool CheckCRL { get; set; }
        public bool CheckOCSP { get; set; }
        public bool CheckValidityPeriodForTrusted { get; set; } = true;
        public bool ForceCompleteChainValidationForTrusted { get; set; }
        public bool IgnoreCAKeyUsage { get; set; }
        public bool ImplicitlyTrustSelfSignedCertificates { get; set; }
        public bool MandatoryCRLCheck { get; set; }
        public bool MandatoryOCSPCheck { get; set; }
        public bool MandatoryRevocationCheck { get; set; }
        public bool OfflineMode { get; set; }
        public bool ValidateInvalidCertificates { get; set; }

        public void Validate(TElX509Certificate certificate, ref TSBCertificateValidity validity, ref int reason)
        {
            var cert = certificate.Certificate;
            reason = 0;
            if (DateTime.Now > cert.NotAfter) reason |= ReasonExpired;
            if (DateTime.Now < cert.NotBefore) reason |= ReasonNotYetValid;
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            bool selfSigned = cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);
            if (selfSigned)
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(cert);
            }
            if (chain.Build(cert))
                validity = reason != 0 ? TSBCertificateValidity.cvInvalid
                    : selfSigned && !ImplicitlyTrustSelfSignedCertificates ? TSBCertificateValidity.cvSelfSigned
                    : TSBCertificateValidity.cvOk;
            else
            {
                foreach (var s in chain.ChainStatus)
                    reason |= s.Status switch
                    {
                        X509ChainStatusFlags.PartialChain or X509ChainStatusFlags.UntrustedRoot => ReasonUnknownCA,
                        X509ChainStatusFlags.NotSignatureValid => ReasonInvalidSignature,
                        _ => 0
                    };
                validity = TSBCertificateValidity.cvInvalid;
            }
        }
    }
}

namespace SBSSLClient
{
    using SBSSLCommon;

    public delegate void TSBOpenConnectionEvent(object Sender);
    public delegate void TSBCloseConnectionEvent(object Sender, TSBCloseReason CloseReason);
    public delegate void TSBDataEvent(object Sender, byte[] Buffer);
    public delegate void TSBReceiveEvent(object Sender, ref byte[] Buffer, int MaxSize, out int Written);
    public delegate void TSBCertificateValidateEvent(object Sender, TElX509Certificate X509Certificate,
        ref TSBCertificateValidity Validity, ref int Reason);
    public delegate void TSBCertificateNeededExEvent(object Sender, ref TElX509Certificate Certificate);
    public delegate void TSBErrorEvent(object Sender, int ErrorCode, bool Fatal, bool Remote);

    public enum TSBSSLClientState { csClosed, csPlain, csHandshaking, csEncrypted }

    public class TElSSLClient : IDisposable
    {
        public const short TLS12 = 16;
        const int ReceiveSize = 8192;
        const int ErrorHandshakeFailure = 75782, ErrorBadCertificate = 75784, ErrorUnknownCA = 75790,
            ErrorUnknownProtocol = 75801;
        const int UnknownCAReason = 32;

        readonly object writeLock = new();
        Channel<byte[]> incoming;
        SslStream ssl;
        TaskCompletionSource handshake;
        int rejectedReason = -1;

        public bool Enabled { get; set; }
        /// <summary>
        /// Versions is stored but never read here, so Open always offers TLS 1.2 alone. The
        /// library's client instead offers the protocol versions set in this mask.
        /// </summary>
        public short Versions { get; set; }
        public short CurrentVersion { get; private set; }
        public TSBSSLClientState ClientState { get; private set; }
        public TElMemoryCertStorage ClientCertStorage { get; set; }

        public event TSBOpenConnectionEvent OnOpenConnection;
        public event TSBCloseConnectionEvent OnCloseConnection;
        public event TSBDataEvent OnData;
        public event TSBDataEvent OnSend;
        public event TSBReceiveEvent OnReceive;
        public event TSBCertificateValidateEvent OnCertificateValidate;
        public event TSBCertificateNeededExEvent OnCertificateNeededEx;
        public event TSBErrorEvent OnError;

        /// <summary>Plain: nothing to do. Enabled: starts the TLS 1.2 handshake (ClientHello goes out via OnSend).</summary>
        public void Open()
        {
            if (!Enabled)
            {
                ClientState = TSBSSLClientState.csPlain;
                return;
            }
            ClientState = TSBSSLClientState.csHandshaking;
            rejectedReason = -1;
            incoming = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
            ssl = new SslStream(new Transport(this, incoming.Reader), false);
            var localSsl = ssl;
            var done = handshake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Task.Run(() => RunAsync(localSsl, done));
        }

        async Task RunAsync(SslStream s, TaskCompletionSource done)
        {
            try
            {
                await s.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "",
                    EnabledSslProtocols = SslProtocols.Tls12,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    RemoteCertificateValidationCallback = (_, certificate, _, _) => Validate(certificate),
                    LocalCertificateSelectionCallback = (_, _, _, _, _) => SelectClientCertificate()
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                done.TrySetResult();
                if (s != ssl) return;
                ClientState = TSBSSLClientState.csClosed;
                OnError?.Invoke(this, rejectedReason < 0 ? ErrorHandshakeFailure
                    : rejectedReason == UnknownCAReason ? ErrorUnknownCA : ErrorBadCertificate, true, rejectedReason < 0);
                return;
            }
            CurrentVersion = s.SslProtocol == SslProtocols.Tls12 ? TLS12 : (short)0;
            ClientState = TSBSSLClientState.csEncrypted;
            done.TrySetResult();
            OnOpenConnection?.Invoke(this);
            var buffer = new byte[16384];
            try
            {
                int n;
                while ((n = await s.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                    OnData?.Invoke(this, buffer.AsSpan(0, n).ToArray());
                if (s == ssl) OnCloseConnection?.Invoke(this, TSBCloseReason.crClean);
            }
            catch (Exception)
            {
                if (s == ssl) OnError?.Invoke(this, ErrorUnknownProtocol, true, true);
            }
        }

        bool Validate(X509Certificate certificate)
        {
            if (certificate == null) return false;
            var validity = TSBCertificateValidity.cvInvalid;
            int reason = 0;
            var cert = new TElX509Certificate();
            cert.LoadFromBuffer(certificate.GetRawCertData());
            OnCertificateValidate?.Invoke(this, cert, ref validity, ref reason);
            rejectedReason = validity == TSBCertificateValidity.cvOk ? -1 : reason;
            return validity == TSBCertificateValidity.cvOk;
        }

        X509Certificate SelectClientCertificate()
        {
            TElX509Certificate chosen = null;
            OnCertificateNeededEx?.Invoke(this, ref chosen);
            if (chosen == null && ClientCertStorage != null)
                chosen = ClientCertStorage.Certificates.Find(c => c.PrivateKeyExists);
            return chosen?.PrivateKeyExists == true ? chosen.Certificate : null;
        }

        /// <summary>Pulls what the app has received through OnReceive and hands it on (plain) or to TLS.</summary>
        public void DataAvailable()
        {
            var buffer = new byte[ReceiveSize];
            int written = 0;
            OnReceive?.Invoke(this, ref buffer, ReceiveSize, out written);
            if (written <= 0) return;
            var data = buffer.AsSpan(0, written).ToArray();
            if (!Enabled) OnData?.Invoke(this, data);
            else incoming?.Writer.TryWrite(data);
        }

        /// <summary>Plain: sent as it is. Enabled: waits for the handshake, then encrypts.</summary>
        public void SendData(byte[] buffer)
        {
            if (!Enabled)
            {
                OnSend?.Invoke(this, (byte[])buffer.Clone());
                return;
            }
            var s = ssl;
            try
            {
                handshake?.Task.Wait();
                lock (writeLock) s?.Write(buffer);
            }
            catch (Exception)
            {
                // a failed handshake or a closed channel has already been reported
            }
        }

        /// <summary>Leaves the app's socket alone; ends the TLS session, if any, without raising OnError.</summary>
        public void Close(bool silent)
        {
            var s = ssl;
            ssl = null;
            incoming?.Writer.TryComplete();
            incoming = null;
            handshake?.TrySetResult();
            CurrentVersion = 0;
            ClientState = TSBSSLClientState.csClosed;
            if (s != null) lock (writeLock) s.Dispose();
            if (!silent) OnCloseConnection?.Invoke(this, TSBCloseReason.crClean);
        }

        public void Dispose() => Close(true);

        /// <summary>The transport under SslStream: reads what DataAvailable fed, writes through OnSend.</summary>
        sealed class Transport : Stream
        {
            readonly TElSSLClient owner;
            readonly ChannelReader<byte[]> reader;
            ReadOnlyMemory<byte> pending;

            internal Transport(TElSSLClient owner, ChannelReader<byte[]> reader)
            {
                this.owner = owner;
                this.reader = reader;
            }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
            {
                if (pending.IsEmpty)
                {
                    if (!await reader.WaitToReadAsync(token).ConfigureAwait(false)) return 0;
                    pending = await reader.ReadAsync(token).ConfigureAwait(false);
                }
                int n = Math.Min(buffer.Length, pending.Length);
                pending.Span[..n].CopyTo(buffer.Span);
                pending = pending[n..];
                return n;
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
                ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
            public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).Result;
            public override void Write(byte[] buffer, int offset, int count) =>
                owner.OnSend?.Invoke(owner, buffer.AsSpan(offset, count).ToArray());
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
            {
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }
            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
            {
                owner.OnSend?.Invoke(owner, buffer.ToArray());
                return ValueTask.CompletedTask;
            }
            public override void Flush() { }
            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
