/*
 * Wraps a SixIoClient connection to an IRP server in blocking calls. Open races TCP connects to
 * every configured endpoint and keeps the first that connects. Authenticate runs STARTTLS and then
 * logs in with either a client certificate or a user name and password. Every other request method
 * attaches local handlers, sends one request, waits on an AutoResetEvent for the matching response
 * or error event, and detaches the handlers on both the success and the failure path. Server
 * version, capabilities and the key escrow certificate are cached on the instance and cleared by
 * the internal close. GetIRPCapabilities must run before any method that compares IRPVersion,
 * because it is the only place that sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SBPKCS10;
using SBX509;
using ObteVo.Droid;
using ObteVo.Helpers;
using ObteVo.IrpRef.Exceptions;
using ObteVo.IrpRef.Model;
using ObteVo.IrpRef.Util;
using ObteVo.Utils;

namespace ObteVo.IrpRef.Core
{
    public class IRPClientManagerV2
    {
        /// <summary>
        /// Log tag for this class's messages; FirstConnSuccess logs under its own literal tag
        /// instead.
        /// </summary>
        private const string TAG = "IRPClientManager";

        /// <summary>
        /// Protocol client for the current connection, replaced by each successful Open and null
        /// until the first one, so members that dereference it without a null check need Open
        /// first.
        /// </summary>
        private SixIoClient _irpClient;
        /// <summary>
        /// Escrow certificate cached by GetKEACertificate and cleared by _internalClose, so each
        /// new connection fetches it again.
        /// </summary>
        private TElX509Certificate? _keaCert;
        /// <summary>
        /// Capabilities reported by the server; an empty list means not yet fetched and makes
        /// GetIRPCapabilities ask the server again.
        /// </summary>
        private List<Capability> _capabilities;
        /// <summary>
        /// Credential from the last Authenticate call; the constructor supplies an empty one so
        /// IRPClientKey can read CertificateTag before any authentication.
        /// </summary>
        private IrpCredential _irpCredential;
        /// <summary>
        /// Endpoints that Open tries in parallel; the caller's list is stored by reference.
        /// </summary>
        private readonly List<IPEndPoint> _irpEP;

        /// <summary>
        /// Per-instance random key exposed through IRPClientKey for password credentials; it
        /// protects the PKCS#12 export in BackupKeyAuto, opens archives in GetKeyHistoryAuto and
        /// goes with UPA to servers at or below V1.
        /// </summary>
        private string _irpClientKey = string.Empty;

        /// <summary>
        /// IRP V1
        /// </summary>
        public readonly Version V1 = new Version("1.0.0");

        /// <summary>
        /// Is IRP server connected successfully
        /// </summary>
        public bool Connected => _irpClient?.IsOpen() ?? false;

        /// <summary>
        /// Is the credential provided during server connection succcessfull?
        /// </summary>
        public bool Authenticated { get; private set; }

        /// <summary>
        /// Version of IRP Server as reported by the server itself during Authentication
        /// </summary>
        public Version IRPVersion { get; private set; }

        /// <summary>
        /// Generated Irp Client Key, used for exporting of PKCS12 keys
        /// </summary>
        public string IRPClientKey => _irpCredential.CertificateTag.IsNotNullNorEmpty() ? string.Empty : _irpClientKey;

        /// <summary>
        /// Only prepares state; no connection is made until Open.
        /// </summary>
        public IRPClientManagerV2(List<IPEndPoint> endPoints)
        {
            _irpEP = endPoints;
            _capabilities = new List<Capability>();
            _irpCredential = new IrpCredential();
            // Generated once per instance, so GetKeyHistoryAuto can open what BackupKeyAuto
            // exported through this instance; IRPClientKey reports it only while the credential
            // has no certificate tag and is empty otherwise.
            _irpClientKey = IRPHelper.GenerateSecureRandom(24);
        }

        /// <summary>
        /// Checks whether IPR server is available or not
        /// </summary>
        public bool IRPAvailable()
        {
            // Probes reachability with a full Open followed by _internalClose; because Open first
            // closes any existing socket and _internalClose clears authentication and caches,
            // calling this on a live session ends that session.
            try
            {
                Open();
                _internalClose();
                return true;
            }
            catch
            {
                // Any failure, including the SMException that Open raises when no endpoint
                // connects, is reported as false.
                return false;
            }
        }

        /// <summary>
        /// Opens the connection to IRP server
        /// </summary>
        public void Open()
        {
            // Declared outside the try so the catch can dispose the chosen socket if wrapping it
            // in SixIoClient fails.
            Socket? irpSock = null;

            try
            {
                // Drops the previous socket before racing new connections; the old SixIoClient
                // object stays in the field until a new one replaces it below.
                _irpClient?.CloseSocket();

                // One task per endpoint, each resolving to its socket whether or not it connected.
                List<Task<Socket?>> socketTasks = new List<Task<Socket?>>();

                // Parallel connection through all available addresses/ports
                foreach (var ep in _irpEP)
                {
                    socketTasks.Add(Task.Run((() =>
                    {
                        Socket? socket = null;

                        try
                        {
                            Log.D(TAG, $"connecting to: {ep.Address}:{ep.Port}");
                            // The Completed event is raised only when ConnectAsync finishes
                            // asynchronously; if it completes synchronously the wait below simply
                            // runs out and the socket is returned as it is.
                            var socketArgs = new SocketAsyncEventArgs();
                            socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                            // Receive and send timeouts are set on the raw socket before it is
                            // handed to SixIoClient.
                            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout,
                                10);
                            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout,
                                10);
                            socketArgs.RemoteEndPoint = ep;
                            socketArgs.UserToken = socket;

                            // Signalled by the Completed handler so each task blocks for at most 3
                            // seconds; running out of time is not treated as an error here,
                            // because FirstConnSuccess checks Connected afterwards.
                            var handle = new AutoResetEvent(false);
                            EventHandler<SocketAsyncEventArgs>? completedHandler = (sender, args) => handle.Set();

                            socketArgs.Completed += completedHandler;
                            socket.ConnectAsync(socketArgs);
                            //wait max of 3 seconds
                            handle.WaitOne(TimeSpan.FromSeconds(3));
                            // Detached so that a completion arriving after the wait no longer
                            // touches the handle.
                            socketArgs.Completed -= completedHandler;

                            // Returned even if not connected; FirstConnSuccess discards such
                            // sockets.
                            return socket;
                        }
                        catch
                        {
                            // On failure the socket, or null if construction threw, is still
                            // returned, so one bad endpoint cannot fault the whole race.
                            return socket;
                        }
                    })));
                }


                // Blocks until some task yields a connected socket, or all tasks finish without
                // one and the result is null. Example: with two endpoints where the first refuses
                // at once and the second connects after one second, the first is dropped and the
                // second returned.
                irpSock = FirstConnSuccess(socketTasks).Result;

                // If all sockets fail to connect
                
                
                if (irpSock?.Connected != true)
                    throw new SMException(SixResources.ErrSocInter, "");

                // A new client object is created on every Open, so event handlers attached to the
                // previous client are not carried over.
                _irpClient = new SixIoClient(null, null);
                var r = _irpClient.Open(irpSock);
                
                // A false result from taking over the socket becomes ErrOpenSoc, which the catch
                // below handles like any other failure.
                if (!r)
                    throw new SMException(SixResources.ErrOpenSoc, "");
            }
            catch(Exception ex)
            {
                // Disposes the chosen socket, if there is one, before rethrowing, so a half-opened
                // connection is not kept.
                irpSock?.Dispose();
                throw ex;
            }
        }

        /// <summary>
        /// Close the IRP server connection
        /// </summary>
        public void Close()
        {
            
            // Without authentication there is no session to quit, so the connection is torn down
            // directly.
            if (!Authenticated)
            {
                _internalClose();
                return;
            }

            var autoResetEvent = new AutoResetEvent(false);
            // The server's Quit reply triggers the actual teardown; if no reply arrives within 5
            // seconds the handler is detached and _internalClose is not called, so Authenticated
            // and the caches keep their values.
            void QuitResponseHandler(Message payload, bool isSuccess)
            {
                _internalClose();
                autoResetEvent.Set();
            }

            _irpClient.QuitResponse += QuitResponseHandler;
            _irpClient.Quit();
            autoResetEvent.WaitOne(5000);
            _irpClient.QuitResponse -= QuitResponseHandler;
        }


        /// <summary>
        /// Fetches list of IRP Capabilities of the server
        /// </summary>
        public List<Capability> GetIRPCapabilities()
        {
            // Handlers report back only through smEx, the cached fields and the event; the caller
            // waits on the event and then checks smEx.
            SMException? smEx = null;
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            void ErrorHandler(string ex)
            {
                // The error text is not kept; any error event becomes the generic
                // ErrGenericUnexpected3.
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void getCapResHandler(Message cappayload, bool isSuccess)
            {
                if (isSuccess)
                {
                    // Protocol_Version becomes IRPVersion, which Authenticate, GetKeyHistoryAuto,
                    // BackupKeyAuto and IsManualRecovery compare against V1; it must parse as a
                    // System.Version.
                    IRPVersion = new Version(cappayload.Protocol_Version);
                    _capabilities = IRPHelper.ToCapabilities(cappayload.Capability);
                }
                else
                {
                    smEx = new SMException(SixResources.ErrFetchCapabilities,
                        new Exception(cappayload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            try
            {
                // Asks the server only while the cache is empty; an empty reply leaves it empty,
                // so the next call asks again. _internalClose resets this cache but leaves
                // IRPVersion as it was.
                if (_capabilities.Count <= 0)
                {
                    _irpClient.Error += ErrorHandler;
                    _irpClient.GetCapabilitiesResponse += getCapResHandler;
                    _irpClient.GetCapabilities();
                    // Waits up to 5 seconds; every request method below uses the same order of
                    // wait, then error check, then detach.
                    var waitStatus = autoResetEvent.WaitOne(5000);

                    if (!waitStatus)
                        throw new SMException(SixResources.ErrReqTimeOut, "");

                    // Raises the error recorded by either handler, if there is one; the handlers
                    // are still attached at this point, and the catch detaches them if this
                    // throws.
                    IRPHelper.ThrowIfValid(smEx);

                    _irpClient.Error -= ErrorHandler;
                    _irpClient.GetCapabilitiesResponse -= getCapResHandler;
                }

                return _capabilities;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetCapabilitiesResponse -= getCapResHandler;
                throw ex;
            }
        }

        /// <summary>
        /// Gets IRP server's KeyEscrow certificate
        /// </summary>
        public TElX509Certificate? GetKEACertificate()
        {
            // Cached after the first successful load until _internalClose clears it.
            if (_keaCert != null)
                return _keaCert;

            SMException? smEx = null;
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void KeyEscrowHandler(Message payload, bool isSuccess)
            {
                if (isSuccess)
                {
                    // The server carries line breaks as "&#13" and "&#10" without the trailing
                    // ';'. This is reversed here before the PEM parse, and the same form is
                    // produced when sending CSRs, certificates and PKCS#12 data.
                    var cert = payload.Certificate
                        .Replace("&#13", "\r")
                        .Replace("&#10", "\n");
                    byte[] certBuffer = System.Text.Encoding.ASCII.GetBytes(cert);
                    TElX509Certificate tmpKeaCert = new TElX509Certificate();
                    // A non-zero code leaves _keaCert unset without recording an error, so the
                    // method then returns null; GetKeyHistoryFromEscrow turns that null into
                    // ErrFetchEscrow.
                    int code = tmpKeaCert.LoadFromBufferAuto(certBuffer, 0, certBuffer.Length, String.Empty);
                    if (code == 0)
                        _keaCert = tmpKeaCert;
                }
                else
                {
                    smEx = new SMException(SixResources.ErrGetCert, new Exception(payload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            try
            {
                // Unlike most request methods, this one does not check Authenticated first.
                _irpClient.Error += ErrorHandler;
                _irpClient.GetKeyEscrowCertResponse += KeyEscrowHandler;
                _irpClient.GetKeyEscrowCert();
                var waitStatus = autoResetEvent.WaitOne(5000);

                if (!waitStatus)
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.GetKeyEscrowCertResponse -= KeyEscrowHandler;
                _irpClient.Error -= ErrorHandler;
            }
            catch (Exception ex)
            {
                _irpClient.GetKeyEscrowCertResponse -= KeyEscrowHandler;
                _irpClient.Error -= ErrorHandler;
                throw ex;
            }

            return _keaCert;
        }

        /// <summary>
        /// Authenticate to IRP server
        /// </summary>
        /// <exception cref="SMException"></exception>
        public string Authenticate(IrpCredential credential)
        {
            // Stored before any network step, so IRPClientKey reflects this credential even if
            // authentication then fails.
            this._irpCredential = credential;
            string? uid = null;
            bool reqSuccess = false;

            // One event serves both round trips, STARTTLS first and then UPA for password
            // credentials, each with its own wait.
            var autoResetEvent = new AutoResetEvent(false);
            void ErrorHandler(string ex)
            {
                // An error event marks the step as failed without raising; the outcome is judged
                // afterwards through Authenticated.
                reqSuccess = false;
                autoResetEvent.Set();
            }

            void STARTTLSResponseHandler(bool isSuccess)
            {
                reqSuccess = isSuccess;
                autoResetEvent.Set();
            }

            void UPAResponseHandler(Message payload, bool isSuccessUPA)
            {
                // For password logins this handler sets Authenticated again, replacing the value
                // set after STARTTLS; the user id is the first entry of the reply's UserId list.
                Authenticated = isSuccessUPA;
                if (isSuccessUPA)
                    uid = payload.UserId[0];
                autoResetEvent.Set();
            }


            // Certificate login: the user id is taken from the stored certificate's email, and the
            // certificate is handed to the client for the TLS handshake only when its private key
            // is present.
            if (credential.CertificateTag.IsNotNullNorEmpty())
            {
                var p12CertTel = CertHelper.GetCertFromSecureStorage(credential.CertificateTag);
                uid = p12CertTel.GetEmail();
                if (p12CertTel?.PrivateKeyExists == true)
                    _irpClient.ProcessClientCert(p12CertTel);
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.StartTlsResponse += STARTTLSResponseHandler;
                _irpClient.UPAResponse += UPAResponseHandler;
                _irpClient.StartTls();
                // Allows up to 50 seconds for the TLS handshake and its response.
                if (!autoResetEvent.WaitOne(50000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                // A certificate login succeeds exactly when TLS succeeded and the client reports
                // the certificate as sent; for password logins the UPA reply handler sets this
                // value again.
                Authenticated = reqSuccess && _irpClient.ClientCertSent;

                // User name and password are sent only once TLS is established.
                if (credential.CertificateTag.IsNullOrEmpty() && reqSuccess)
                {
                    // Needs IRPVersion already set by GetIRPCapabilities. Example: a server
                    // reporting 1.0.0 compares equal to V1 and receives IRPClientKey; a server
                    // reporting 2.0 compares greater and receives an empty key.
                    var clientUPAKey = IRPVersion.CompareTo(V1) > 0 ? String.Empty : IRPClientKey;
                    _irpClient.UPA(credential.UserName, credential.Password, clientUPAKey);
                    if (!autoResetEvent.WaitOne(50000))
                        throw new SMException(SixResources.ErrReqTimeOut, "");
                }

                _irpClient.UPAResponse -= UPAResponseHandler;
                _irpClient.Error -= ErrorHandler;
                _irpClient.StartTlsResponse -= STARTTLSResponseHandler;
                // A failed login returns null, even when uid was already read from the
                // certificate.
                if (!Authenticated)
                    uid = null;
            }
            catch (Exception ex)
            {
                _irpClient.UPAResponse -= UPAResponseHandler;
                _irpClient.Error -= ErrorHandler;
                _irpClient.StartTlsResponse -= STARTTLSResponseHandler;
                throw ex;
            }

            return uid;
        }

        /// <summary>
        /// Get configured renewal threshold
        /// </summary>
        public int GetConfiguredRenewalOffset()
        {
            // Throws through GetHierarchySettings when not authenticated. Example: RenewalDays
            // "45" yields 45, while null, empty or "abc" fall back to 30 days.
            var settings = GetHierarchySettings();
            if (settings != null && settings.RenewalDays.IsNotNullNorEmpty() &&
                int.TryParse(settings.RenewalDays, out var renewalDays))
                return renewalDays;

            return 30;
        }

        /// <summary>
        /// Get IRP's account settings/hierarchy settings. as defined by admin.
        /// </summary>
        /// <exception cref="SMException"></exception>
        public Message? GetHierarchySettings()
        {
            Message? res = null;
            // Requires an authenticated session; most later request methods open with the same
            // check.
            if (!this.Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            SMException? smEx = null;
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void GetHierarchyResHandler(Message payload, bool isSuccess)
            {
                if (isSuccess)
                {
                    var _ = payload.RenewalDays;
                    res = payload;
                }
                else
                {
                    smEx = new SMException(SixResources.ErrHierarchy,
                        new Exception(payload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.GetHierarchyResponse += GetHierarchyResHandler;
                _irpClient.GetHierarchy(string.Empty);
                var waitStatus = autoResetEvent.WaitOne(5000);

                if (!waitStatus)
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.GetHierarchyResponse -= GetHierarchyResHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetHierarchyResponse -= GetHierarchyResHandler;
                throw ex;
            }

            return res;
        }

        /// <summary>
        /// Get User from IRP Server UMS
        /// </summary>
        /// <exception cref="SMException"></exception>
        public Addressbook GetUser(string UserID)
        {
            // Starts as an empty Addressbook and is replaced only by a successful reply.
            Addressbook user = new Addressbook();
            if (!this.Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            SMException? smEx = null;
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void GetUserResHandler(Message payload, bool isSuccess)
            {
                if (isSuccess)
                {
                    // The mapping expects at least one entry in the reply's UserId list.
                    user = new Addressbook()
                    {
                        CommonName = payload.Common_Name,
                        CountryCode = payload.Country_Code,
                        State = payload.StateOrProvince,
                        Locality = payload.Locality,
                        OrganizationUnit = payload.Organization_Unit,
                        Organization = payload.Organization,
                        Mail = payload.EmailAddress,
                        id = payload.UserId.First()
                    };
                }
                else
                {
                    smEx = new SMException(SixResources.ErrGetUser,
                        new Exception(payload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.GetUserResponse += GetUserResHandler;
                _irpClient.GetUser(UserID);
                var waitStatus = autoResetEvent.WaitOne(5000);

                if (!waitStatus)
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.GetUserResponse -= GetUserResHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetUserResponse -= GetUserResHandler;
                throw ex;
            }

            return user;
        }

        /// <summary>
        /// Submit CSR to IRP server
        /// </summary>
        /// <exception cref="SMException"></exception>
        public void SubmitCSR(TElCertificateRequest csr, string csrName, DateTime createdDate, string CSRType)
        {
            if (!this.Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            // PEM text of the request; if saving fails, the method stops before anything is sent.
            bool res = csr.SaveToBufferPEM(out var buffer);
            if (!res)
                throw new SMException(SixResources.ErrCsrDecodeFailed, SixResources.ErrCertGeneric);

            var csrString = System.Text.Encoding.ASCII.GetString(buffer);
            // Line breaks are sent in the server's escaped form. Example: a PEM line ending "\r\n"
            // is sent ending "&#13&#10".
            csrString = csrString.Replace("\r", "&#13");
            csrString = csrString.Replace("\n", "&#10");
            SMException? smEx = null;

            void PutCSRRespHandler(Message submitpayload, bool isSuccess)
            {
                if (!isSuccess)
                {
                    smEx = new SMException(SixResources.ErrCsrFailureGeneric,
                        new Exception(submitpayload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.PutCSRResponse += PutCSRRespHandler;
                // The numeric and algorithm arguments are fixed values and are not read from csr;
                // the creation time is sent as UTCStr text.
                _irpClient.PutCSR(csrName, csrString, createdDate.UTCStr(), 2048, 2048, "RSA/SHA256", CSRType, null);


                // CSR submission gets 50 seconds, ten times the 5-second wait used by most other
                // requests.
                if (!autoResetEvent.WaitOne(50000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");


                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.PutCSRResponse -= PutCSRRespHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.PutCSRResponse -= PutCSRRespHandler;
                throw ex;
            }
        }


        /// <summary>
        /// Get certificate from IRP server
        /// </summary>
        /// <exception cref="SMException"></exception>
        public TElX509Certificate GetCertificate(string CertificateName, DateTime CreationTime)
        {
            TElX509Certificate? userCert = null;
            if (!this.Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            SMException? smEx = null;
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            void ErrorHandler(string ex)
            {
                smEx  = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void GetCertResHandler(Message payload, bool isSuccess)
            {
                if (isSuccess)
                {
                    var newCert = payload.Certificate;
                    // The escaped line breaks are turned back into CR and LF before parsing, as in
                    // GetKEACertificate.
                    newCert = newCert.Replace("&#13", "\r").Replace("&#10", "\n");

                    byte[] buffer = System.Text.Encoding.ASCII.GetBytes(newCert);
                    userCert = new TElX509Certificate();
                    var code = userCert.LoadFromBufferAuto(buffer, 0, buffer.Length, String.Empty);
                    // Unlike GetKEACertificate, a certificate that fails to load is an error here
                    // and becomes ErrCertDownloadInvalidCert.
                    if (code != 0)
                    {
                        smEx = new SMException(SixResources.ErrCertDownloadInvalidCert,
                            SixResources.ErrCertGeneric,
                            new Exception(payload.RequestStatus));
                    }
                }
                else
                {
                    smEx = new SMException(SixResources.ErrGetCert, new Exception(payload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.GetCertificateResponse += GetCertResHandler;
                _irpClient.GetCertificate(CertificateName, CreationTime.UTCStr());
                var waitStatus = autoResetEvent.WaitOne(5000);


                if (!waitStatus)
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.GetCertificateResponse -= GetCertResHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetCertificateResponse -= GetCertResHandler;
                throw ex;
            }


            return userCert;
        }

        /// <summary>
        /// Publish certificate to IRP server
        /// </summary>
        /// <exception cref="SMException"></exception>
        public bool PublishCertificate(IrpObject pkcs7Object)
        {
            // Takes the reply's success flag; a false reply also records ErrPublishCert, which is
            // raised before this value is returned.
            bool result = false;
            if (!this.Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            // The caller's PKCS#7 text is escaped the same way as CSRs before it is sent.
            string pkcs7String = pkcs7Object.Value;
            pkcs7String = pkcs7String.Replace("\r", "&#13");
            pkcs7String = pkcs7String.Replace("\n", "&#10");
            SMException? smEx = null;

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void PutCertRespHandler(Message payload, bool isSuccess)
            {
                if (!isSuccess)
                {
                    smEx = new SMException(SixResources.ErrPublishCert,
                        new Exception(payload.RequestStatus));
                }

                result = isSuccess;
                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.PutCertificateResponse += PutCertRespHandler;
                _irpClient.PutCertificateSigned(pkcs7Object.Name, pkcs7Object.CreationDate.UTCStr(), pkcs7String);
                if (!autoResetEvent.WaitOne(5000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.PutCertificateResponse -= PutCertRespHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.PutCertificateResponse -= PutCertRespHandler;
                throw ex;
            }


            return result;
        }

        /// <summary>
        /// Get Key history from IRP Escrow with password (not suggested, expected to remove)
        /// </summary>
        /// <exception cref="SMException"></exception>
        public List<System.Security.Cryptography.X509Certificates.X509Certificate2>
            GetKeyHistoryFromEscrow(string archivename, string archivePassphrase)
        {
            // An empty passphrase is replaced by a random one, and the same plain value later
            // opens each returned PKCS#12.
            if (archivePassphrase.IsNullOrEmpty())
                archivePassphrase = IRPHelper.GenerateSecureRandom(24);

            bool reqStatus = false;
            if (!Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            // Also fills the escrow certificate cache; a null result means the certificate could
            // not be loaded.
            TElX509Certificate? cert = GetKEACertificate();
            if (cert == null)
                throw new SMException(SixResources.ErrFetchEscrow, "");
            // Only the encrypted form of the passphrase is sent; the plain value stays local to
            // decode the returned archives.
            string archivePassphraseEsc = CryptoHelper.EncryptPassphrase(archivePassphrase, cert);
            List<System.Security.Cryptography.X509Certificates.X509Certificate2> keyArchives =
                new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();
            var autoResetEvent = new AutoResetEvent(false);
            SMException? smEx = null;
            void p12HistoryHandler(string x)
            {
                // A single archive that fails to decode throws here; the response handler turns
                // that into ErrGetArchive.
                var x509 = CertHelper
                    .TelXToX509(CertHelper.Pkcs12ToTelX509(x, archivePassphrase));
                keyArchives.Add(x509);
            }

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void HistoryKeysResHandler(Message payload, bool isSuccess)
            {
                reqStatus = isSuccess;
                if (isSuccess)
                {
                    var archives = payload.ArchivedKey;
                    try
                    {
                        // Archives decoded before a failing one stay in keyArchives, but the
                        // recorded ErrGetArchive makes the method throw instead of returning them.
                        archives?.ForEach(p12HistoryHandler);
                    }
                    catch (Exception e)
                    {
                        smEx = new SMException(SixResources.ErrGetArchive, e);
                    }
                }
                else
                {
                    smEx = new SMException(SixResources.ErrGetArchive,
                        new Exception(payload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.GetKeyArchiveResponse += HistoryKeysResHandler;
                _irpClient.GetKeyArchive(archivename, archivePassphraseEsc);

                // Archive retrieval gets the longer 50-second wait.
                var waitStatus = autoResetEvent.WaitOne(50000);


                if (!waitStatus)
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);
                if (!reqStatus)
                    throw new SMException(SixResources.ErrGetRecoverBackup, "");

                _irpClient.Error -= ErrorHandler;
                _irpClient.GetKeyArchiveResponse -= HistoryKeysResHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetKeyArchiveResponse -= HistoryKeysResHandler;
                throw ex;
            }

            return keyArchives;
        }

        /// <summary>
        /// Get history of key archives without any password
        /// </summary>
        /// <exception cref="SMException"></exception>
        public List<System.Security.Cryptography.X509Certificates.X509Certificate2>
            GetKeyHistoryAuto(string archivename)
        {
            // Limited to servers at or below V1, which use the instance key scheme; later versions
            // get ErrOpNotSupported, and IRPVersion must already be set.
            if (IRPVersion.CompareTo(V1) > 0)
                throw new SMException(SixResources.ErrOpNotSupported, "");

            List<System.Security.Cryptography.X509Certificates.X509Certificate2> keyArchives =
                new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();
            // Each Value is Base64 PKCS#12 text that GetKeyHistory(string, string) has already
            // stripped of escaped line breaks, so stripping again below changes nothing.
            var certs = GetKeyHistory(archivename);
            certs.ForEach((x =>
            {
                try
                {
                    var p12String = x.Value;
                    // Opened with IRPClientKey, the key BackupKeyAuto uses for its export, which
                    // is empty under a certificate credential; MachineKeySet places the private
                    // key in the machine key store.
                    var p12 = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        Convert.FromBase64String(p12String.Replace("&#13", "").Replace("&#10", "")), IRPClientKey,
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet);
                    keyArchives.Add(p12);
                }
                catch (Exception ex)
                {
                    // An archive that fails to decode or open is logged and skipped, so the result
                    // can be shorter than the server's list.
                    Log.E(TAG, ex);
                }
            }));

            return keyArchives;
        }

        /// <summary>
        /// Get history of key archives
        /// </summary>
        /// <exception cref="SMException"></exception>
        public List<IrpObject> GetKeyHistory(string archivename)
        {
            List<IrpObject> keyArchives = new List<IrpObject>();
            List<string> p12List = new List<string>();
            if (!Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            SMException? smEx = null;
            void GetP12ListResHandler(Message payload, bool isSuccess)
            {
                if (isSuccess)
                {
                    // PKCS12_Name may be null; the loop below allows for that.
                    p12List = payload.PKCS12_Name;
                }
                else
                {
                    smEx = new SMException(SixResources.ErrPkcs12,
                        new Exception(payload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.GetPKCS12ListResponse += GetP12ListResHandler;
                _irpClient.GetPKCS12List(archivename, "100", "");
                if (!autoResetEvent.WaitOne(50000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.GetPKCS12ListResponse -= GetP12ListResHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetPKCS12ListResponse -= GetP12ListResHandler;
                throw ex;
            }

            // Each entry is split on '|': the first part names the archive to fetch, and the
            // second is the creation time, used for the fetch and parsed with
            // yyyy-MM-ddTHH:mm:ss.fff as CreationDate. The parsed value has unspecified kind,
            // which ToLocalTime treats as UTC. Entries without '|', with a time in another format,
            // or whose fetch fails are dropped without error.
            p12List?.ForEach(x =>
            {
                try
                {
                    string[] tmp = x.Split('|');
                    // Each entry costs a separate request with its own wait of up to 50 seconds,
                    // made after the list handlers are detached.
                    var s = GetKeyHistory(tmp[0], tmp[1]);
                    // The result's Name is the requested archivename, not the name part of the
                    // entry.
                    keyArchives.Add(new IrpObject()
                    {
                        Name = archivename,
                        Value = s,
                        CreationDate = DateTime
                            .ParseExact(tmp[1], "yyyy-MM-ddTHH:mm:ss.fff", null)
                            .ToLocalTime(),
                    });
                }
                catch
                {
                }
            });

            return keyArchives;
        }

        /// <summary>
        /// Fetch key backup by archive name & received time
        /// </summary>
        /// <exception cref="SMException"></exception>
        public string GetKeyHistory(string archivename, string createdTime)
        {
            string keyArchive = string.Empty;
            if (!Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            SMException? smEx = null;
            void GetPkcs12RespHandler(Message payload, bool isSuccess)
            {
                if (isSuccess)
                {
                    // Escaped line breaks are removed rather than restored, leaving the Base64
                    // body on one line for GetKeyHistoryAuto to decode.
                    keyArchive = payload?.PKCS12 ?? string.Empty;
                    keyArchive = keyArchive.Replace("&#13", "").Replace("&#10", "");
                }
                else
                {
                    smEx = new SMException(SixResources.ErrPkcs12,
                        new Exception(payload.RequestStatus));
                }

                autoResetEvent.Set();
            }

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.GetPKCS12Response += GetPkcs12RespHandler;
                _irpClient.GetPKCS12(archivename, createdTime);
                if (!autoResetEvent.WaitOne(50000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);
                
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetPKCS12Response -= GetPkcs12RespHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.GetPKCS12Response -= GetPkcs12RespHandler;
                throw ex;
            }


            return keyArchive;
        }

        /// <summary>
        /// Backup PKCS12 with password to old escrow
        /// </summary>
        /// <exception cref="SMException"></exception>
        public bool EscrowKey(IrpObject pkcs12Object, string archivepassphrase)
        {
            bool result = false;
            if (!Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            // Escaped like the CSR text; the archive passphrase is passed to PutKeyArchive as
            // given.
            string pkcs12String = pkcs12Object.Value;
            pkcs12String = pkcs12String.Replace("\r", "&#13");
            pkcs12String = pkcs12String.Replace("\n", "&#10");
            SMException? smEx = null;

            void PutPkcs12RespHandler(Message payload, bool isSuccess)
            {
                if (!isSuccess)
                {
                    smEx = new SMException(SixResources.ErrPutArchive,
                        new Exception(payload.RequestStatus));
                }

                result = isSuccess;
                autoResetEvent.Set();
            }

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.PutKeyArchiveResponse += PutPkcs12RespHandler;
                _irpClient.PutKeyArchive(pkcs12Object.Name, pkcs12Object.CreationDate.UTCStr(), pkcs12String,
                    archivepassphrase);
                if (!autoResetEvent.WaitOne(5000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.PutKeyArchiveResponse -= PutPkcs12RespHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.PutKeyArchiveResponse -= PutPkcs12RespHandler;
                throw ex;
            }


            return result;
        }

        /// <summary>
        /// Backup key without any password
        /// </summary>
        /// <exception cref="SMException"></exception>
        public bool BackupKeyAuto(string archiveName, System.Security.Cryptography.X509Certificates.X509Certificate cert,
            DateTime CreationDate)
        {
            bool result = false;
            // Limited, like GetKeyHistoryAuto, to servers at or below V1; the version check runs
            // before the authentication check and needs IRPVersion already set.
            if (IRPVersion.CompareTo(V1) > 0)
                throw new SMException(SixResources.ErrOpNotSupported, "");

            if (!Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            // Exports cert as PKCS#12 protected by IRPClientKey, so GetKeyHistoryAuto can later
            // open it with the same key.
            var p12StringTmp = Convert.ToBase64String(
                cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12, IRPClientKey));

            string pkcs12String = p12StringTmp;
            // Convert.ToBase64String without options inserts no line breaks, so these replacements
            // leave the text unchanged.
            pkcs12String = pkcs12String.Replace("\r", "&#13");
            pkcs12String = pkcs12String.Replace("\n", "&#10");
            SMException? smEx = null;
            void PutPkcs12RespHandler(Message payload, bool isSuccess)
            {
                if (!isSuccess)
                {
                    smEx = new SMException(SixResources.ErrBackupKey,
                        new Exception(payload.RequestStatus));
                }

                result = isSuccess;
                autoResetEvent.Set();
            }

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.PutPKCS12Response += PutPkcs12RespHandler;
                // The same PutPKCS12 request as BackupKey, but with a PKCS#12 built here from
                // cert.
                _irpClient.PutPKCS12(archiveName, CreationDate.UTCStr(), pkcs12String);
                if (!autoResetEvent.WaitOne(5000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);
                _irpClient.Error -= ErrorHandler;
                _irpClient.PutPKCS12Response -= PutPkcs12RespHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.PutPKCS12Response -= PutPkcs12RespHandler;
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Backup key without password, to V2 server
        /// </summary>
        /// <exception cref="SMException"></exception>
        public bool BackupKey(IrpObject pkcs12Object)
        {
            bool result = false;
            if (!Authenticated)
                throw new SMException(SixResources.ErrAuthFailed, "");

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            // Sent as given apart from escaping line breaks; unlike BackupKeyAuto, no export or
            // key is applied here.
            string pkcs12String = pkcs12Object.Value;
            pkcs12String = pkcs12String.Replace("\r", "&#13");
            pkcs12String = pkcs12String.Replace("\n", "&#10");
            SMException? smEx = null;

            void ErrorHandler(string ex)
            {
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void PutPkcs12RespHandler(Message payload, bool isSuccess)
            {
                if (!isSuccess)
                {
                    smEx = new SMException(SixResources.ErrBackupKey,
                        new Exception(payload.RequestStatus));
                }

                result = isSuccess;
                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.PutPKCS12Response += PutPkcs12RespHandler;
                _irpClient.PutPKCS12(pkcs12Object.Name, pkcs12Object.CreationDate.UTCStr(), pkcs12String);
                if (!autoResetEvent.WaitOne(5000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");

                IRPHelper.ThrowIfValid(smEx);

                _irpClient.Error -= ErrorHandler;
                _irpClient.PutPKCS12Response -= PutPkcs12RespHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.PutPKCS12Response -= PutPkcs12RespHandler;
                throw ex;
            }


            return result;
        }


        /// <summary>
        /// Runs STARTTLS and then asks for OIDC settings, returning (authority, clientId); it needs
        /// an open connection but not authentication. Either value stays null when TLS fails or the
        /// OIDC reply reports failure.
        /// </summary>
        public (string?, string?) GetOIDCParams()
        {
            string? authority = null;
            string? clientId = null;
            bool reqSuccess = false;
            var autoResetEvent = new AutoResetEvent(false);
            SMException? smEx = null;
            // Records ErrGenericUnexpected3, which is raised after whichever wait the event ends.
            void ErrorHandler(string ex)
            {
                reqSuccess = false;
                smEx = new SMException(SixResources.ErrGenericUnexpected3, "");
                autoResetEvent.Set();
            }

            void STARTTLSResponseHandler(bool isSuccess)
            {
                reqSuccess = isSuccess;
                autoResetEvent.Set();
            }

            void GetOidcParamsResHandler(Message msg, bool isSuccess)
            {
                if (isSuccess)
                {
                    clientId = msg.ClientID;
                    authority = msg.Issuer;
                }

                autoResetEvent.Set();
            }

            try
            {
                _irpClient.Error += ErrorHandler;
                _irpClient.StartTlsResponse += STARTTLSResponseHandler;
                _irpClient.GetOidcParamsResponse += GetOidcParamsResHandler;
                _irpClient.StartTls();
                if (!autoResetEvent.WaitOne(50000))
                    throw new SMException(SixResources.ErrReqTimeOut, "");
                IRPHelper.ThrowIfValid(smEx);
                // A failed handshake without an error event skips the OIDC request, and (null,
                // null) is returned.
                if (reqSuccess)
                {
                    // Reuses the same event for the second round trip, with a 5-second wait
                    // against 50 seconds for TLS.
                    _irpClient.GetOIDCParams();
                    if (!autoResetEvent.WaitOne(5000))
                        throw new SMException(SixResources.ErrReqTimeOut, "");
                    IRPHelper.ThrowIfValid(smEx);
                }

                _irpClient.Error -= ErrorHandler;
                _irpClient.StartTlsResponse -= STARTTLSResponseHandler;
                _irpClient.GetOidcParamsResponse -= GetOidcParamsResHandler;
            }
            catch (Exception ex)
            {
                _irpClient.Error -= ErrorHandler;
                _irpClient.StartTlsResponse -= STARTTLSResponseHandler;
                _irpClient.GetOidcParamsResponse -= GetOidcParamsResHandler;
                throw ex;
            }

            return (authority, clientId);
        }

        /// <summary>
        /// Check whether IRP server has capability
        /// </summary>
        /// <returns>True if has</returns>
        public bool HasCapability(params Capability[] capability) =>
            _capabilities.Intersect(capability).Any();

        /// <summary>
        /// Check whether IRP Server has capability.
        /// </summary>
        /// <param name="capability">capabilities that checks for functions</param>
        public bool IsSupported(params Capability[] capability)
        {
            // True when any requested capability is in the cached list, so false before
            // GetIRPCapabilities fills the cache or when called with no arguments. Example: with
            // KEYESCROW cached, IsSupported(KEYESCROW, KEYRECOVERY) is true.
            return _capabilities.Intersect(capability).Any();
        }

        /// <summary>
        /// Checks whether manual recovery is available
        /// </summary>
        /// <returns>True if available</returns>
        public bool IsManualRecovery()
        {
            // True only when the server offers neither KEYESCROW nor KEYRECOVERY and reports a
            // version above V1; either capability, or a server at 1.0.0, makes it false. Needs
            // IRPVersion already set.
            return !HasCapability(Capability.KEYESCROW, Capability.KEYRECOVERY) && IRPVersion.CompareTo(V1) > 0;
        }

        /// <summary>
        /// Get first connected socket.
        /// </summary>
        private async Task<Socket?> FirstConnSuccess(IEnumerable<Task<Socket?>> tasks)
        {
            // A working copy, because finished tasks are removed from it one by one.
            var taskList = new List<Task<Socket?>>(tasks);
            Task<Socket?>? firstCompleted = null;
            while (taskList.Count > 0)
            {
                // Takes whichever task finishes next; a faulted or canceled task, or one whose
                // socket did not connect, is dropped and the loop waits on the rest.
                var completed = await Task.WhenAny(taskList);
                if (completed.Status == TaskStatus.RanToCompletion && completed.Result != null &&
                    completed.Result!.Connected)
                {
                    Log.D("IRPClientManager FirstConnSuccess", "task completed, socket connected");
                    firstCompleted = completed;
                    break;
                }

                Log.D("IRPClientManager FirstConnSuccess", "continue task looping");
                taskList.Remove(completed);
            }


            // Null when every task finished without a connected socket.
            return firstCompleted?.Result;
        }
        
        private void _internalClose()
        {
            // Closes the protocol session and then the socket; both calls are null-conditional, so
            // this works before the first Open.
            _irpClient?.Close();
            _irpClient?.CloseSocket();
            // Resets all state tied to the connection, so a later Open must authenticate again and
            // refetch the escrow certificate and capabilities; IRPVersion is left unchanged.
            Authenticated = false;
            _keaCert = null;
            _capabilities = new List<Capability>();
        }
    }
}
