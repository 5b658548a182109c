/*
 * Runs an XML request/response protocol over a TCP socket through a TLS client that starts with
 * encryption disabled and switches to TLS 1.2 after a STARTTLS exchange. Public request methods
 * build a Message, and SendMessage stamps a random MessageID, serializes it and hands the bytes to
 * the TLS client, whose OnSend handler writes them to the socket. Socket reads fill inBuffer in an
 * asynchronous loop, the TLS client takes those bytes through OnReceive, and it returns plaintext
 * through OnData, where fragments are joined until they parse. OnMessageResponse then routes each
 * Message by its MessageRequestType to a public event with a success flag. A connection must be
 * opened before any request, and GetCapabilities must have answered before the capability checks
 * are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using SBCertValidator;
using SBConstants;
using SBCustomCertStorage;
using SBSSLClient;
using SBSSLCommon;
using SBX509;
using ObteVo.Helpers;
using ObteVo.IrpRef.Model;
using ObteVo.IrpRef.Util;
using ObteVo.Utils;
using Message = ObteVo.IrpRef.Model.Message;

namespace ObteVo.IrpRef.Core
{
    /// <summary>
    ///     Encapsulates the IRP client protocol and its secure connection, hiding the implementation from the UI's.
    /// </summary>
    public class SixIoClient
    {
        /// <summary>
        /// Delegates with a plain string payload serve events that carry no parsed response:
        /// CloseResponse receives an empty string from Close, and OpenResponse receives the fixed
        /// text "Open".
        /// </summary>
        public delegate void CloseResponseHandler(string payload);

        /// <summary>
        /// Each Message delegate gets the parsed response and isSuccess, which OnMessageResponse
        /// sets when RequestStatus equals "success" in any letter case; a handler is reached only
        /// when both RequestStatus and MessageRequestType are present.
        /// </summary>
        public delegate void CreateNodeResponseHandler(Message payload, bool isSuccess);

        public delegate void CreateUserResponseHandler(Message payload, bool isSuccess);

        public delegate void DeleteCSRResponseHandler(Message payload, bool isSuccess);

        public delegate void DeleteCertificateResponseHandler(Message payload, bool isSuccess);

        public delegate void DeleteNodeResponseHandler(Message payload, bool isSuccess);

        public delegate void DeletePKCS12ResponseHandler(Message payload, bool isSuccess);

        public delegate void DeletePrivateKeyResponseHandler(Message payload, bool isSuccess);

        public delegate void DeleteUserResponseHandler(Message payload, bool isSuccess);

        /// <summary>
        /// Receives reason text from several sources: TLS errors with a "TLSError: " prefix,
        /// receive-loop exception messages, and responses that are unknown or lack a type or
        /// status.
        /// </summary>
        public delegate void ErrorHandler(string payload);

        public delegate void GetCACertsResponseHandler(Message payload, bool isSuccess);

        public delegate void GetCSRListResponseHandler(Message payload, bool isSuccess);

        public delegate void GetCSRResponseHandler(Message payload, bool isSuccess);

        public delegate void GetCapabilitiesResponseHandler(Message payload, bool isSuccess);

        public delegate void GetCertificateListResponseHandler(Message payload, bool isSuccess);

        public delegate void GetCertificateResponseHandler(Message payload, bool isSuccess);

        public delegate void GetCertificateStatusResponseHandler(Message message, bool isSuccess);

        public delegate void GetHierarchyListResponseHandler(Message payload, bool isSuccess);

        public delegate void GetHierarchyResponseHandler(Message payload, bool isSuccess);

        public delegate void GetKeyArchiveResponseHandler(Message payload, bool isSuccess);

        public delegate void GetKeyEscrowHandler(Message payload, bool isSuccess);

        public delegate void GetNodeListResponseHandler(Message payload, bool isSuccess);

        public delegate void GetNodeResponseHandler(Message payload, bool isSuccess);

        public delegate void GetPKCS12ListResponseHandler(Message payload, bool isSuccess);

        public delegate void GetPKCS12ResponseHandler(Message payload, bool isSuccess);

        public delegate void GetPrivateKeyListResponseHandler(Message payload, bool isSuccess);

        public delegate void GetPrivateKeyResponseHandler(Message payload, bool isSuccess);

        public delegate void GetUserListResponseHandler(Message payload, bool isSuccess);

        public delegate void GetUserResponseHandler(Message payload, bool isSuccess);

        /// <summary>
        /// Used by HostFullyQualifiedDomainName to announce the name it computed locally; no server
        /// message is involved.
        /// </summary>
        public delegate void HostFullyQualifiedDomainNameResponseHandler(string payload);

        public delegate void GetOidcParamsResponseHandler(Message payload, bool isSuccess);

        public delegate void OpenResponseHandler(string payload);

        public delegate void PutCSRResponseHandler(Message payload, bool isSuccess);

        public delegate void PutCertificateResponseHandler(Message payload, bool isSuccess);

        public delegate void PutKeyArchiveResponseHandler(Message payload, bool isSuccess);

        public delegate void PutPKCS12ResponseHandler(Message payload, bool isSuccess);

        public delegate void PutPrivateKeyResponseHandler(Message payload, bool isSuccess);

        public delegate void QuitResponseHandler(Message payload, bool isSuccess);

        public delegate void RenewCertificateResponseHandler(Message payload, bool isSuccess);

        public delegate void RevokeCerficateResponseHandler(Message payload, bool isSuccess);

        /// <summary>
        /// SCA outcome delegates: success is raised with an empty string, and failure with the
        /// server's RequestStatus or the Error text.
        /// </summary>
        public delegate void SCAFailedHandler(string payload);

        public delegate void SCASuccessHandler(string payload);

        /// <summary>
        /// Carries only a flag: true once the encrypted channel is up, false when the server
        /// refuses STARTTLS or the TLS client cannot be restarted.
        /// </summary>
        public delegate void STARTTLSResponseHandler(bool isSuccess);

        public delegate void UPAResponseHandler(Message payload, bool isSuccess);

        public delegate void UpdateNodeResponseHandler(Message payload, bool isSuccess);

        public delegate void UpdateUserResponseHandler(Message payload, bool isSuccess);

        /// <summary>
        /// Protocol-version flags, powers of two, compared with CurrentVersion in
        /// Client_OnOpenConnection; TLS12 is the only value this class assigns to Versions.
        /// </summary>
        private const short SSL2 = 1;
        private const short SSL3 = 2;
        private const short TLS1 = 4;
        private const short TLS11 = 8;
        private const short TLS12 = 16;
        /// <summary>
        /// A validation reason that Client_OnCertificateValidate treats the same as a self-signed
        /// result, forcing the validity to cvInvalid.
        /// </summary>
        private const int UnknownCAReason = 32;

        /// <summary>
        /// Size of inBuffer. Each read fills only the space after inBufferOffset, so buffered bytes
        /// the TLS client has not yet taken, plus new ones, never exceed 8192.
        /// </summary>
        private static readonly int BUFFERSIZE = 8192;
        private readonly string TAG = "SixIO";
        /// <summary>
        /// Receives user-facing status text. Every use is null-conditional, so a client created
        /// without a callback still works but loses those messages.
        /// </summary>
        private ICommCallback callback;
        /// <summary>
        /// Certificate that Open(Socket) puts into a memory storage for the TLS client; changing it
        /// later affects only connections opened afterwards.
        /// </summary>
        private SBX509.TElX509Certificate clientCert;
        /// <summary>
        /// Raw socket bytes the TLS client has not yet taken through Client_OnReceive. They always
        /// start at index 0, and inBufferOffset counts how many are valid.
        /// </summary>
        private byte[] inBuffer;
        /// <summary>
        /// Overwritten by SendMessage with the MessageType of the request sent most recently.
        /// </summary>
        public string forcedmessageRequestType;

        private int inBufferOffset;
        /// <summary>
        /// Text from earlier OnData calls that did not parse. It is prepended to the next chunk so
        /// that a response split across reads parses once it is complete.
        /// </summary>
        private string partialMessage = string.Empty;
        /// <summary>
        /// Random decimal string stamped on each outgoing message; responses in this class are
        /// routed by MessageRequestType, not by this value.
        /// </summary>
        private string requestMessageID;
        private Random random = new Random();

        /// <summary>
        /// Shared serializer used only to parse responses; SerializeMessage creates its own for
        /// outgoing messages.
        /// </summary>
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(Message));

        /// <summary>
        /// Filled only by a successful Get_Capabilities response and null before that, so
        /// HasCapability and the checks built on it depend on GetCapabilities having answered.
        /// </summary>
        private List<Capability> capabilities;
        /// <summary>
        /// Created anew by every Open(Socket). SendMessage, StartTls and ProcessClientCert
        /// dereference it, so they need a prior successful open.
        /// </summary>
        private TElSSLClient secureClient;
        /// <summary>
        /// Current TCP socket. CloseSocket sets it to null, which stops the receive loop at its
        /// next callback.
        /// </summary>
        private Socket sock;

        /// <summary>
        /// Both arguments are optional; a certificate given here is used only when Open(Socket)
        /// builds the TLS client.
        /// </summary>
        public SixIoClient(TElX509Certificate clientCert = null, ICommCallback callback = null)
        {
            this.clientCert = clientCert;
            this.callback = callback;
        }

        /// <summary>
        /// Protocol_Version from the last successful capabilities response; IsManualRecovery
        /// compares it with "1.0".
        /// </summary>
        public string protocolVersion { get; private set; }

        /// <summary>
        /// Set true after ProcessClientCert installs a certificate, and false if that fails.
        /// </summary>
        public bool ClientCertSent { get; set; }

        public IrpConfiguration Configuration { get; set; }

        /// <summary>
        /// Nothing is done here when the TLS session closes; the socket is closed by Close and
        /// Client_OnError instead.
        /// </summary>
        private void Client_OnCloseConnection(object Sender, TSBCloseReason CloseReason)
        {
        }

        /// <summary>
        /// Raises StartTlsResponse(true) only when encryption is enabled and CurrentVersion matches
        /// one of the five version flags. An open reported while Enabled is false raises nothing,
        /// so the unencrypted start in Open(Socket) does not count as STARTTLS success.
        /// </summary>
        private void Client_OnOpenConnection(object Sender)
        {
            if ((secureClient.CurrentVersion == SSL2 ||
                 secureClient.CurrentVersion == SSL3 ||
                 secureClient.CurrentVersion == TLS1 ||
                 secureClient.CurrentVersion == TLS11 ||
                 secureClient.CurrentVersion == TLS12) && secureClient.Enabled)
            {
                Log.D(TAG, "established connection via secure channel");
                Log.D(TAG, $"secure server current version: {secureClient.CurrentVersion}");
                StartTlsResponse?.Invoke(true);
            }
        }


        /// <summary>
        /// Receives plaintext from the TLS client and turns it into at most one Message per call.
        /// </summary>
        private void Client_OnData(object sender, byte[] buffer)
        {
            // Each chunk is decoded on its own and then joined to any leftover text from earlier
            // calls.
            var str = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            Log.D(TAG, "Client_OnData: " + buffer.Length + " bytes");
            if (!string.IsNullOrEmpty(partialMessage))
            {
                str = partialMessage + str;
                partialMessage = string.Empty;
            }

            Message payload;

            // Any parse failure is treated as an incomplete message. For example, a response split
            // into "<Message><Mess" and "ageID>…" fails on the first call, is kept whole, and
            // parses after the second chunk is appended. Text that never parses stays in
            // partialMessage and is prepended to every later chunk.
            try
            {
                payload = DeserializeResponse(str);
                partialMessage = string.Empty;
            }
            catch (Exception e)
            {
                Log.E(TAG + "-Client_OnData", e);
                partialMessage = str;
                return;
            }

            // A successful parse has already cleared partialMessage, so the next chunk starts
            // fresh.
            if (payload != null)
            {
                OnMessageResponse(payload);
            }
        }

        /// <summary>
        /// The TLS client hands bytes ready for the wire to this handler. They go out through an
        /// asynchronous socket send that HandleAsyncSendCallback completes.
        /// </summary>
        private void Client_OnSend(object sender, byte[] buffer)
        {
            sock.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, HandleAsyncSendCallback, sock);
        }

        /// <summary>
        /// Feeds the TLS client from inBuffer: it copies up to MaxSize buffered bytes, reports the
        /// count in Written, and shifts the rest to the front. Example: with 10 bytes buffered and
        /// MaxSize 4, bytes 0–3 are handed over, inBufferOffset drops to 6, and bytes 4–9 move to
        /// positions 0–5.
        /// </summary>
        private void Client_OnReceive(object sender, ref byte[] buffer, int MaxSize, out int Written)
        {
            var size = Math.Min(MaxSize, inBufferOffset);
            try
            {
                Written = size;
                inBufferOffset -= size;
                for (var i = 0; i < size; ++i)
                {
                    buffer[i] = inBuffer[i];
                }

                // The loop bound is inBufferOffset + size, the old count, because inBufferOffset
                // has already been lowered by size.
                for (var j = size; j < inBufferOffset + size; ++j)
                {
                    inBuffer[j - size] = inBuffer[j];
                }
            }
            catch (Exception e)
            {
                // If copying fails, Written still reports size and inBufferOffset stays lowered,
                // so those bytes count as consumed.
                Log.E(TAG + "-Client_OnReceive", e);
                Written = size;
            }
        }

        /// <summary>
        /// Checks the server certificate with a fresh validator from initValidator, then downgrades
        /// self-signed results and the UnknownCAReason reason to cvInvalid.
        /// </summary>
        private void Client_OnCertificateValidate(object Sender, TElX509Certificate inComingCert,
            ref TSBCertificateValidity Validity, ref int Reason)
        {
            Log.D(TAG, "Client_OnCertificateValidate");
            initValidator().Validate(inComingCert, ref Validity, ref Reason);

            if (Validity == TSBCertificateValidity.cvSelfSigned || Reason == UnknownCAReason)
            {
                Validity = TSBCertificateValidity.cvInvalid;
            }

            // Any result other than cvOk is reported to the callback as an unverifiable server.
            // This handler does not close the connection itself.
            if (Validity != TSBCertificateValidity.cvOk && Validity != TSBCertificateValidity.cvSelfSigned)
            {
                Log.D(TAG, "Client_OnCertificateValidate: TLS with Server Authentication failure");
                Log.D(TAG, "Client_OnCertificateValidate: Server cert is invalid");
                callback?.UpdateStatus("Unable to validate the authenticity of the server certificate!", true);
            }
        }

        /// <summary>
        /// The TLS client asks for a certificate through this event and gets none here. The
        /// certificate for a session is placed in ClientCertStorage instead, by Open(Socket) or
        /// ProcessClientCert.
        /// </summary>
        private void Client_OnCertificateNeededEx(object Sender, ref TElX509Certificate Certificate)
        {
            Log.D(TAG, "Client_OnCertificateNeededEx");
            Certificate = null;
        }

        /// <summary>
        /// For every TLS error, the callback gets a generic message, the code is mapped to a label,
        /// Error is raised with "TLSError: " plus the label, and the socket is closed. Example:
        /// 75730 gives "TLSError: SSL_TIMEOUT"; a code missing from the table, such as 12345, gives
        /// "TLSError: 12345".
        /// </summary>
        private void Client_OnError(object Sender, int ErrorCode, bool Fatal, bool Remote)
        {
            callback?.UpdateStatus(Droid.SixResources.ErrGenericUnexpected2, true);
            string errorValue;
            switch (ErrorCode)
            {
                case 75729:
                    errorValue = "SSL_CONNECTION_CANCELLED_BY_USER";
                    break;
                case 75730:
                    errorValue = "SSL_TIMEOUT";
                    break;
                case 75731:
                    errorValue = "SSL_UNSUPPORTED_MAC_ALGORITHM";
                    break;
                case 75777:
                    errorValue = "SSL_UNEXPECTED_MESSAGE";
                    break;
                case 75778:
                    errorValue = "SSL_BAD_RECORD_MAC";
                    break;
                case 75779:
                    errorValue = "SSL_DECRYPTION_FAILED";
                    break;
                case 75792:
                    errorValue = "SSL_DECODE_ERROR";
                    break;
                case 75793:
                    errorValue = "SSL_DECRYPT_ERROR";
                    break;
                case 75780:
                    errorValue = "SSL_RECORD_OVERFLOW";
                    break;
                case 75781:
                    errorValue = "SSL_DECOMPRESSION_FAILURE";
                    break;
                case 75782:
                    errorValue = "SSL_HANDSHAKE_FAILURE";
                    break;
                case 75783:
                    errorValue = "SSL_NO_CERTIFICATE";
                    break;
                case 75784:
                    errorValue = "SSL_BAD_CERTIFICATE";
                    break;
                case 75785:
                    errorValue = "SSL_UNSUPPORTED_CERTIFICATE";
                    break;
                case 75786:
                    errorValue = "SSL_CERTIFICATE_REVOKED";
                    break;
                case 75787:
                    errorValue = "SSL_CERTIFICATE_EXPIRED";
                    break;
                case 75788:
                    errorValue = "SSL_CERTIFICATE_UNKNOWN";
                    break;
                case 75789:
                    errorValue = "ERROR_SSL_ILLEGAL_PARAMETER";
                    break;
                case 75790:
                    errorValue = "SSL_UNKNOWN_CA";
                    break;
                case 75791:
                    errorValue = "SSL_ACCESS_DENIED";
                    break;
                case 75794:
                    errorValue = "SSL_EXPORT_RESTRICTION";
                    break;
                case 75795:
                    errorValue = "SSL_PROTOCOL_VERSION";
                    break;
                case 75796:
                    errorValue = "SSL_INSUFFICIENT_SECURITY";
                    break;
                case 75797:
                    errorValue = "INVALID_CLIENT_CERT - Maybe Revoked?";
                    break;
                case 75798:
                    errorValue = "SSL_USER_CANCELLED";
                    break;
                case 75799:
                    errorValue = "SSL_NO_RENEGOTIATION";
                    break;
                case 75800:
                    errorValue = "SSL_CLOSE_NOTIFY";
                    break;
                case 75801:
                    errorValue = "SSL_UNKNOWN_PROTOCOL_ERROR";
                    break;
                default:
                    errorValue = ErrorCode.ToString();
                    break;
            }

            OnError("TLSError: " + errorValue);
            Log.D(TAG, $"Client_OnError:: {ErrorCode} | {errorValue}");
            // Only the socket is closed here. The receive loop sees sock as null at its next
            // callback and stops, while the TLS client object stays until the next Open replaces
            // it.
            CloseSocket();
        }

        /// <summary>
        /// Completes the send started in Client_OnSend. A failure is only logged and is not raised
        /// through Error.
        /// </summary>
        private void HandleAsyncSendCallback(IAsyncResult ar)
        {
            try
            {
                sock?.EndSend(ar);
            }
            catch (Exception e)
            {
                Log.E(TAG + "-HandleAsyncSendCallback", e);
            }
        }

        /// <summary>
        /// Receive loop: it appends the bytes just read to inBuffer, lets the TLS client drain
        /// them, and then queues the next read.
        /// </summary>
        private void HandleAsyncReceiveCallback(IAsyncResult ar)
        {
            try
            {
                if (sock == null)
                {
                    return;
                }

                // EndReceive returns 0 when the peer has closed. With nothing else buffered, this
                // becomes the "Connection lost" exception, which is raised through Error below.
                inBufferOffset += sock.EndReceive(ar);
                if (inBufferOffset == 0)
                {
                    throw new Exception("Connection lost");
                }

                // Each DataAvailable call pulls bytes through Client_OnReceive, which lowers
                // inBufferOffset. The loop exits only at zero, so the next read always starts at
                // the front of inBuffer.
                while (inBufferOffset > 0)
                {
                    secureClient.DataAvailable();
                }

                // sock may have been set to null during the drain, for example by Client_OnError,
                // so the next read is queued only if the socket still exists.
                sock?.BeginReceive(inBuffer, inBufferOffset, inBuffer.Length - inBufferOffset, SocketFlags.None,
                    HandleAsyncReceiveCallback, sock);
            }
            catch (Exception e)
            {
                // Any exception ends the loop for this connection and is passed to Error as its
                // message text.
                Log.E(TAG + "-HandleAsyncReceiveCallback", e);
                OnError(e.Message);
            }
        }

        #region EventHandlers

        /// <summary>
        /// Raised with an empty string when the Get_User check started by SCA succeeds.
        /// </summary>
        public event SCASuccessHandler SCASuccess;

        private void OnSCASuccess(string payload)
        {
            SCASuccess?.Invoke(payload);
        }

        public event SCAFailedHandler SCAFailed;

        private void OnSCAFailed(string payload)
        {
            SCAFailed?.Invoke(payload);
        }

        /// <summary>
        /// Raised with "Open" by Open(Socket) once the TLS client has started and the first read is
        /// queued, before any STARTTLS exchange.
        /// </summary>
        public event OpenResponseHandler OpenResponse;

        private void OnOpenResponse()
        {
            OpenResponse?.Invoke("Open");
        }


        /// <summary>
        /// Raised with an empty string by Close after the socket is shut.
        /// </summary>
        public event CloseResponseHandler CloseResponse;

        private void OnCloseResponse(string payload)
        {
            CloseResponse?.Invoke(payload);
        }

        /// <summary>
        /// Routes a parsed response by MessageRequestType, the name of the request it answers, to
        /// the matching event. isSuccess is true only when RequestStatus equals "success" in any
        /// letter case, such as "Success" or "SUCCESS".
        /// </summary>
        private void OnMessageResponse(Message payload)
        {
            var requestMessageType = payload.MessageRequestType;
            var requestStatus = payload.RequestStatus;
            if (!string.IsNullOrEmpty(requestStatus))
            {
                var isSuccess = requestStatus.ToLower() == "success";
                if (!string.IsNullOrEmpty(requestMessageType))
                {
                    switch (requestMessageType)
                    {
                        // Case labels come from nameof on MessageList members, so a response type
                        // must match a member name exactly, for example "Get_User".
                        case nameof(MessageList.Get_Capabilities):
                            OnGetCapabilitiesResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.STARTTLS):
                            OnSTARTTLSResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.UPA):
                            OnUPAResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Quit):
                            OnQuitResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_Hierarchy_List):
                            OnGetHierarchyListResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_Hierarchy):
                            OnGetHierarchyResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_CA_Certs):
                            OnGetCACertsResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Create_User):
                            OnCreateUserResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Update_User):
                            OnUpdateUserResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_User_List):
                            OnGetUserListResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_User):
                            OnGetUserResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Delete_User):
                            OnDeleteUserResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Create_Node):
                            OnCreateNodeResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Update_Node):
                            OnUpdateNodeResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_Node_List):
                            OnGetNodeListResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_Node):
                            OnGetNodeResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Delete_Node):
                            OnDeleteNodeResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_CSR_List):
                            OnGetCSRListResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_CSR):
                            OnGetCSRResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Put_CSR):
                            OnPutCSRResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Delete_CSR):
                            OnDeleteCSRResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_PrivateKey_List):
                            OnGetPrivateKeyListResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_PrivateKey):
                            OnGetPrivateKeyResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Put_PrivateKey):
                            OnPutPrivateKeyResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Delete_PrivateKey):
                            OnDeletePrivateKeyResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_Certificate_List):
                            OnGetCertificateListResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_Certificate):
                            OnGetCertificateResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Put_Certificate):
                            OnPutCertificateResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Delete_Certificate):
                            OnDeleteCertificateResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Renew_Certificate):
                            OnRenewCertificateResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Revoke_Certificate):
                            OnRevokeCertificateResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_Certificate_Status):
                            OnGetCertificateStatusResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_PKCS12_List):
                            OnGetPKCS12ListResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_PKCS12):
                            OnGetPKCS12Response(payload, isSuccess);
                            break;
                        case nameof(MessageList.Put_PKCS12):
                            OnPutPKCS12Response(payload, isSuccess);
                            break;
                        case nameof(MessageList.Delete_PKCS12):
                            OnDeletePKCS12Response(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_KEA_Cert):
                            OnGetKeyEscrowResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_KeyArchive):
                            OnGetKeyArchiveResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Put_KeyArchive):
                            OnPutKeyArchiveResponse(payload, isSuccess);
                            break;
                        case nameof(MessageList.Get_OIDC_Params):
                            OnGetOidcParamsResponse(payload, isSuccess);
                            break;
                        // An unrecognised request type is reported through Error, with the
                        // response's RequestStatus as the text.
                        default:
                            OnError(payload.RequestStatus);
                            break;
                    }
                }
                else
                {
                    OnError("Request Message Type is null");
                }
            }
            else
            {
                // A response without RequestStatus is an error even when its type is known.
                OnError("Respons for message " + requestMessageType + " request status is null");
            }
        }

        /// <summary>
        /// Raised for TLS errors, receive failures and unroutable responses; SCA attaches a handler
        /// to it only while its check is pending.
        /// </summary>
        public event ErrorHandler Error;

        private void OnError(string payload)
        {
            Error?.Invoke(payload);
        }

        public event GetCapabilitiesResponseHandler GetCapabilitiesResponse;

        /// <summary>
        /// Stores the protocol version and capability list and raises the event only for a
        /// successful response with at least one capability. A failed or empty response raises
        /// nothing and keeps the earlier values.
        /// </summary>
        private void OnGetCapabilitiesResponse(Message msg, bool isSuccess)
        {
            if (isSuccess && msg.Capability != null && msg.Capability.Count > 0)
            {
                protocolVersion = msg.Protocol_Version;
                capabilities = IRPHelper.ToCapabilities(msg.Capability);
                GetCapabilitiesResponse?.Invoke(msg, isSuccess);
            }
        }

        public event STARTTLSResponseHandler StartTlsResponse;

        /// <summary>
        /// When the server accepts, this ends the current unencrypted session and reopens the same
        /// TLS client over the same socket, with encryption enabled and TLS 1.2 only. The true
        /// result comes later from Client_OnOpenConnection, after the handshake.
        /// </summary>
        private void OnSTARTTLSResponse(Message payload, bool isSuccess)
        {
            if (isSuccess)
            {
                try
                {
                    Log.D(TAG, "closing insecure connection");
                    // Enabled and Versions are changed between Close and Open, so the restarted
                    // session uses the new settings.
                    secureClient.Close(true);
                    secureClient.Enabled = true;
                    secureClient.Versions = TLS12;
                    secureClient.Open();
                }
                catch (Exception e)
                {
                    Log.E(TAG + "-OnSTARTTLSResponse", e);
                    Error(e.Message);
                    StartTlsResponse?.Invoke(false);
                }
            }
            else
            {
                // A refused STARTTLS leaves the connection open and unencrypted; only the false
                // result is reported.
                StartTlsResponse?.Invoke(false);
            }
        }

        public event UPAResponseHandler UPAResponse;

        private void OnUPAResponse(Message payload, bool isSuccess)
        {
            UPAResponse?.Invoke(payload, isSuccess);
        }

        /// <summary>
        /// Raised for responses to the Quit request, which Close also sends before it tears down
        /// the connection.
        /// </summary>
        public event QuitResponseHandler QuitResponse;

        private void OnQuitResponse(Message payload, bool isSuccess)
        {
            QuitResponse?.Invoke(payload, isSuccess);
        }

        /// <summary>
        /// Like most events below, this only forwards the parsed response and flag to subscribers,
        /// with no processing of its own.
        /// </summary>
        public event GetHierarchyListResponseHandler GetHierarchyListResponse;

        private void OnGetHierarchyListResponse(Message payload, bool isSuccess)
        {
            GetHierarchyListResponse?.Invoke(payload, isSuccess);
        }

        public event GetHierarchyResponseHandler GetHierarchyResponse;

        private void OnGetHierarchyResponse(Message payload, bool isSuccess)
        {
            GetHierarchyResponse?.Invoke(payload, isSuccess);
        }

        public event GetCACertsResponseHandler GetCACertsResponse;

        private void OnGetCACertsResponse(Message payload, bool isSuccess)
        {
            GetCACertsResponse?.Invoke(payload, isSuccess);
        }

        public event CreateUserResponseHandler CreateUserResponse;

        private void OnCreateUserResponse(Message payload, bool isSuccess)
        {
            CreateUserResponse?.Invoke(payload, isSuccess);
        }

        public event UpdateUserResponseHandler UpdateUserResponse;

        private void OnUpdateUserResponse(Message payload, bool isSuccess)
        {
            UpdateUserResponse?.Invoke(payload, isSuccess);
        }

        public event GetUserListResponseHandler GetUserListResponse;

        private void OnGetUserListResponse(Message payload, bool isSuccess)
        {
            GetUserListResponse?.Invoke(payload, isSuccess);
        }

        public event GetUserResponseHandler GetUserResponse;

        private void OnGetUserResponse(Message payload, bool isSuccess)
        {
            GetUserResponse?.Invoke(payload, isSuccess);
        }

        public event DeleteUserResponseHandler DeleteUserResponse;

        private void OnDeleteUserResponse(Message payload, bool isSuccess)
        {
            DeleteUserResponse?.Invoke(payload, isSuccess);
        }

        public event CreateNodeResponseHandler CreateNodeResponse;

        private void OnCreateNodeResponse(Message payload, bool isSuccess)
        {
            CreateNodeResponse?.Invoke(payload, isSuccess);
        }

        public event UpdateNodeResponseHandler UpdateNodeResponse;

        private void OnUpdateNodeResponse(Message payload, bool isSuccess)
        {
            UpdateNodeResponse?.Invoke(payload, isSuccess);
        }

        public event GetNodeListResponseHandler GetNodeListResponse;

        private void OnGetNodeListResponse(Message payload, bool isSuccess)
        {
            GetNodeListResponse?.Invoke(payload, isSuccess);
        }

        public event GetNodeResponseHandler GetNodeResponse;

        private void OnGetNodeResponse(Message payload, bool isSuccess)
        {
            GetNodeResponse?.Invoke(payload, isSuccess);
        }

        public event DeleteNodeResponseHandler DeleteNodeResponse;

        private void OnDeleteNodeResponse(Message payload, bool isSuccess)
        {
            DeleteNodeResponse?.Invoke(payload, isSuccess);
        }

        public event GetCSRListResponseHandler GetCSRListResponse;

        private void OnGetCSRListResponse(Message payload, bool isSuccess)
        {
            GetCSRListResponse?.Invoke(payload, isSuccess);
        }

        public event GetCSRResponseHandler GetCSRResponse;

        private void OnGetCSRResponse(Message payload, bool isSuccess)
        {
            GetCSRResponse?.Invoke(payload, isSuccess);
        }

        public event PutCSRResponseHandler PutCSRResponse;

        private void OnPutCSRResponse(Message payload, bool isSuccess)
        {
            PutCSRResponse?.Invoke(payload, isSuccess);
        }

        public event DeleteCSRResponseHandler DeleteCSRResponse;

        private void OnDeleteCSRResponse(Message payload, bool isSuccess)
        {
            DeleteCSRResponse?.Invoke(payload, isSuccess);
        }

        public event GetPrivateKeyListResponseHandler GetPrivateKeyListResponse;

        private void OnGetPrivateKeyListResponse(Message payload, bool isSuccess)
        {
            GetPrivateKeyListResponse?.Invoke(payload, isSuccess);
        }

        public event GetPrivateKeyResponseHandler GetPrivateKeyResponse;

        private void OnGetPrivateKeyResponse(Message payload, bool isSuccess)
        {
            GetPrivateKeyResponse?.Invoke(payload, isSuccess);
        }

        public event PutPrivateKeyResponseHandler PutPrivateKeyResponse;

        private void OnPutPrivateKeyResponse(Message payload, bool isSuccess)
        {
            PutPrivateKeyResponse?.Invoke(payload, isSuccess);
        }

        public event DeletePrivateKeyResponseHandler DeletePrivateKeyResponse;

        private void OnDeletePrivateKeyResponse(Message payload, bool isSuccess)
        {
            DeletePrivateKeyResponse?.Invoke(payload, isSuccess);
        }

        public event GetCertificateListResponseHandler GetCertificateListResponse;

        private void OnGetCertificateListResponse(Message payload, bool isSuccess)
        {
            GetCertificateListResponse?.Invoke(payload, isSuccess);
        }

        public event GetCertificateResponseHandler GetCertificateResponse;

        private void OnGetCertificateResponse(Message payload, bool isSuccess)
        {
            GetCertificateResponse?.Invoke(payload, isSuccess);
        }

        public event PutCertificateResponseHandler PutCertificateResponse;

        private void OnPutCertificateResponse(Message payload, bool isSuccess)
        {
            PutCertificateResponse?.Invoke(payload, isSuccess);
        }

        public event DeleteCertificateResponseHandler DeleteCertificateResponse;

        private void OnDeleteCertificateResponse(Message payload, bool isSuccess)
        {
            DeleteCertificateResponse?.Invoke(payload, isSuccess);
        }

        public event RenewCertificateResponseHandler RenewCertificateResponse;

        private void OnRenewCertificateResponse(Message payload, bool isSuccess)
        {
            RenewCertificateResponse?.Invoke(payload, isSuccess);
        }

        public event RevokeCerficateResponseHandler RevokeCertificateResponse;

        private void OnRevokeCertificateResponse(Message payload, bool isSuccess)
        {
            RevokeCertificateResponse?.Invoke(payload, isSuccess);
        }

        public event GetCertificateStatusResponseHandler GetCertificateStatusResponse;

        private void OnGetCertificateStatusResponse(Message payload, bool isSuccess)
        {
            GetCertificateStatusResponse?.Invoke(payload, isSuccess);
        }

        public event GetPKCS12ListResponseHandler GetPKCS12ListResponse;

        private void OnGetPKCS12ListResponse(Message payload, bool isSuccess)
        {
            GetPKCS12ListResponse?.Invoke(payload, isSuccess);
        }

        public event GetPKCS12ResponseHandler GetPKCS12Response;

        private void OnGetPKCS12Response(Message payload, bool isSuccess)
        {
            GetPKCS12Response?.Invoke(payload, isSuccess);
        }

        public event PutPKCS12ResponseHandler PutPKCS12Response;

        private void OnPutPKCS12Response(Message payload, bool isSuccess)
        {
            PutPKCS12Response?.Invoke(payload, isSuccess);
        }

        public event DeletePKCS12ResponseHandler DeletePKCS12Response;

        private void OnDeletePKCS12Response(Message payload, bool isSuccess)
        {
            DeletePKCS12Response?.Invoke(payload, isSuccess);
        }

        public event GetKeyArchiveResponseHandler GetKeyArchiveResponse;

        private void OnGetKeyArchiveResponse(Message payload, bool isSuccess)
        {
            GetKeyArchiveResponse?.Invoke(payload, isSuccess);
        }

        public event PutKeyArchiveResponseHandler PutKeyArchiveResponse;

        private void OnPutKeyArchiveResponse(Message payload, bool isSuccess)
        {
            PutKeyArchiveResponse?.Invoke(payload, isSuccess);
        }

        /// <summary>
        /// Raised for Get_KEA_Cert responses, which answer GetKeyEscrowCert.
        /// </summary>
        public event GetKeyEscrowHandler GetKeyEscrowCertResponse;

        private void OnGetKeyEscrowResponse(Message payload, bool isSuccess)
        {
            GetKeyEscrowCertResponse?.Invoke(payload, isSuccess);
        }

        public event HostFullyQualifiedDomainNameResponseHandler HostFullyQualifiedDomainNameResponse;

        private void OnHostFullyQualifiedDomainNameResponse(string payload)
        {
            HostFullyQualifiedDomainNameResponse?.Invoke(payload);
        }

        public event GetOidcParamsResponseHandler GetOidcParamsResponse;

        private void OnGetOidcParamsResponse(Message payload, bool isSuccess)
        {
            GetOidcParamsResponse?.Invoke(payload, isSuccess);
        }

        #endregion

        #region Client function protocol implementation

        /// <summary>
        /// The answer fills capabilities and protocolVersion through OnGetCapabilitiesResponse
        /// before the event reaches subscribers.
        /// </summary>
        public void GetCapabilities()
        {
            var message = new Message
            {
                MessageRequestType = MessageList.Get_Capabilities.ToString(),
                MessageType = MessageList.Get_Capabilities.ToString()
            };
            SendMessage(message);
        }

        /// <summary>
        /// If encryption is already on, this reports success at once without contacting the server.
        /// Otherwise it sends STARTTLS, and OnSTARTTLSResponse upgrades the session if the server
        /// agrees.
        /// </summary>
        public void StartTls()
        {
            if (secureClient.Enabled)
            {
                Log.D(TAG, $"Secure channel already established: {secureClient.CurrentVersion}");
                StartTlsResponse?.Invoke(true);
            }
            else
            {
                var message = new Message
                {
                    MessageType = MessageList.STARTTLS.ToString(),
                    MessageRequestType = MessageList.STARTTLS.ToString()
                };
                SendMessage(message);
            }
        }

        public void GetOIDCParams()
        {
            var message = new Message
            {
                MessageRequestType = MessageList.Get_OIDC_Params.ToString(),
                MessageType = MessageList.Get_OIDC_Params.ToString()
            };
            SendMessage(message);
        }

        /// <summary>
        /// Sends the user name as a one-element UserId list, plus the password and client key.
        /// SendMessage never logs UPA messages, so the password stays out of the debug log.
        /// </summary>
        public void UPA(string username, string password, string clientKey = "")
        {
            var message = new Message
            {
                UserId = new List<string> { username },
                Password = password,
                ClientKey = clientKey,
                MessageType = MessageList.UPA.ToString()
            };
            SendMessage(message);
        }

        /// <summary>
        /// Close also calls this before it detaches handlers and shuts the connection.
        /// </summary>
        public void Quit()
        {
            var message = new Message
            {
                MessageType = MessageList.Quit.ToString()
            };
            SendMessage(message);
        }

        public void GetHierarchyList()
        {
            var message = new Message
            {
                MessageType = MessageList.Get_Hierarchy_List.ToString()
            };
            SendMessage(message);
        }

        public void GetHierarchy(string hierarchyName)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_Hierarchy.ToString(),
                Hierarchy_Name = new List<string> { hierarchyName }
            };
            SendMessage(message);
        }

        public void GetCACerts(string hierarchyName)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_CA_Certs.ToString(),
                Hierarchy_Name = new List<string> { hierarchyName }
            };
            SendMessage(message);
        }

        /// <summary>
        /// CreateUser and UpdateUser take a Message built by the caller and overwrite only
        /// MessageType. All other fields come from the caller, and SendMessage also writes a new
        /// MessageID into that same instance.
        /// </summary>
        public void CreateUser(Message message)
        {
            message.MessageType = MessageList.Create_User.ToString();
            SendMessage(message);
        }

        public void UpdateUser(Message message)
        {
            message.MessageType = MessageList.Update_User.ToString();
            SendMessage(message);
        }

        /// <summary>
        /// Filter, Max_Count and Last_Seen are passed on unchecked as strings; the other list
        /// requests follow the same pattern.
        /// </summary>
        public void GetUserList(string filter, string maxCount, string lastSeen)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_User_List.ToString(),
                Filter = filter,
                Max_Count = maxCount,
                Last_Seen = lastSeen
            };
            SendMessage(message);
        }

        public void GetUser(string id)
        {
            var message = new Message
            {
                UserId = new List<string> { id },
                MessageType = MessageList.Get_User.ToString()
            };
            SendMessage(message);
        }

        public void DeleteUser(string userID)
        {
            var message = new Message
            {
                MessageType = MessageList.Delete_User.ToString(),
                UserId = new List<string> { userID }
            };
            SendMessage(message);
        }

        /// <summary>
        /// Like CreateUser, this changes only MessageType on the caller's Message before sending
        /// it.
        /// </summary>
        public void CreateNode(Message message)
        {
            message.MessageType = MessageList.Create_Node.ToString();
            SendMessage(message);
        }

        public void UpdateNode(Message message)
        {
            message.MessageType = MessageList.Update_Node.ToString();
            SendMessage(message);
        }

        public void GetNodeList(string filter, string maxCount, string lastSeen)
        {
            var message = new Message();
            message.MessageType = MessageList.Get_Node_List.ToString();
            message.Filter = filter;
            message.Max_Count = maxCount;
            message.Last_Seen = lastSeen;
            SendMessage(message);
        }

        /// <summary>
        /// Nodes are identified by a one-element NodeID list holding the given name.
        /// </summary>
        public void GetNode(string nodeName)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_Node.ToString(),
                NodeID = new List<string> { nodeName }
            };
            SendMessage(message);
        }

        public void DeleteNode(string nodeName)
        {
            var message = new Message
            {
                MessageType = MessageList.Delete_Node.ToString(),
                NodeID = new List<string> { nodeName }
            };
            SendMessage(message);
        }

        public void GetCSRList(string filter, string maxCount, string lastSeen)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_CSR_List.ToString(),
                Filter = filter,
                Max_Count = maxCount,
                Last_Seen = lastSeen
            };
            SendMessage(message);
        }

        /// <summary>
        /// CSR, private-key, certificate and PKCS12 requests identify an item by its name plus its
        /// Created string.
        /// </summary>
        public void GetCSR(string csrName, string created)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_CSR.ToString(),
                CSR_Name = new List<string> { csrName },
                Created = created
            };
            SendMessage(message);
        }

        /// <summary>
        /// Sizes are sent as decimal strings. By default the request is a 2048/2048 RSA/SHA256
        /// "End-Entity Client" request without a private key; a non-empty privateKey also keeps the
        /// request XML out of the debug log.
        /// </summary>
        public void PutCSR(string name, string csr, string creationDate, int keySize = 2048,
            int signatureKeySize = 2048, string algorithmName = "RSA/SHA256", string type = "End-Entity Client",
            string privateKey = null)
        {
            // SendMessage sets this field again to the same MessageType before sending.
            forcedmessageRequestType = MessageList.Put_CSR.ToString();
            var message = new Message
            {
                MessageType = MessageList.Put_CSR.ToString(),
                CSR_Name = new List<string> { name },
                CSR = csr,
                Created = creationDate,
                PrivateKey = privateKey,
                Certificate_Type = type,
                KeySize = keySize.ToString(),
                Signature_KeySize = signatureKeySize.ToString(),
                Algorithm_Name = algorithmName
            };
            SendMessage(message);
        }

        public void DeleteCSR(string csrName, string created)
        {
            var message = new Message
            {
                MessageType = MessageList.Delete_CSR.ToString(),
                CSR_Name = new List<string> { csrName },
                Created = created
            };
            SendMessage(message);
        }

        public void GetPrivateKeyList(string filter, string maxCount, string lastSeen)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_PrivateKey_List.ToString(),
                Filter = filter,
                Max_Count = maxCount,
                Last_Seen = lastSeen
            };
            SendMessage(message);
        }

        public void GetPrivateKey(string privateKeyName, string created)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_PrivateKey.ToString(),
                Private_Key_Name = new List<string> { privateKeyName },
                Created = created
            };
            SendMessage(message);
        }

        /// <summary>
        /// Because PrivateKey is set, SendMessage skips logging this request's XML unless the key
        /// is empty.
        /// </summary>
        public void PutPrivateKey(string privateKeyName, string created, string privateKey)
        {
            var message = new Message
            {
                MessageType = MessageList.Put_PrivateKey.ToString(),
                Private_Key_Name = new List<string> { privateKeyName },
                Created = created,
                PrivateKey = privateKey
            };
            SendMessage(message);
        }

        public void DeletePrivateKey(string privateKeyName, string created)
        {
            var message = new Message
            {
                MessageType = MessageList.Delete_PrivateKey.ToString(),
                Private_Key_Name = new List<string> { privateKeyName },
                Created = created
            };
            SendMessage(message);
        }

        /// <summary>
        /// By default this asks for up to "100" entries with an empty Last_Seen.
        /// </summary>
        public void GetCertificateList(string filter, string maxCount = "100", string lastSeen = "")
        {
            var message = new Message
            {
                MessageType = MessageList.Get_Certificate_List.ToString(),
                Filter = filter,
                Max_Count = maxCount,
                Last_Seen = lastSeen
            };
            SendMessage(message);
        }

        public void GetCertificate(string name, string creationDate)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_Certificate.ToString(),
                CertificateName = new List<string> { name },
                Created = creationDate
            };
            SendMessage(message);
        }

        /// <summary>
        /// Certificate_Type is fixed to "End-Entity Client". PutCertificateSigned sends the same
        /// type and request with PKCS7 in place of Certificate.
        /// </summary>
        public void PutCertificate(string certificateName, string created, string certificate)
        {
            var message = new Message
            {
                MessageType = MessageList.Put_Certificate.ToString(),
                CertificateName = new List<string> { certificateName },
                Created = created,
                Certificate_Type = "End-Entity Client",
                Certificate = certificate
            };
            SendMessage(message);
        }

        /// <summary>
        /// Put a signed certificate rather an existing certificate.
        /// </summary>
        /// <param name="certificateName"></param>
        /// <param name="created"></param>
        /// <param name="pkcs7"></param>
        public void PutCertificateSigned(string certificateName, string created, string pkcs7)
        {
            var message = new Message
            {
                MessageType = MessageList.Put_Certificate.ToString(),
                CertificateName = new List<string> { certificateName },
                Created = created,
                Certificate_Type = "End-Entity Client",
                PKCS7 = pkcs7
            };
            SendMessage(message);
        }

        public void DeleteCertificate(string certificateName, string created)
        {
            var message = new Message
            {
                MessageType = MessageList.Delete_Certificate.ToString(),
                CertificateName = new List<string> { certificateName },
                Created = created
            };
            SendMessage(message);
        }

        /// <summary>
        /// newPublicKey goes into the CSR field only when IsNotNullNorEmpty accepts it; otherwise
        /// the request names just the certificate.
        /// </summary>
        public void RenewCertificate(string certificateName, string newPublicKey = null)
        {
            var message = new Message
            {
                MessageType = MessageList.Renew_Certificate.ToString(),
                CertificateName = new List<string> { certificateName }
            };
            if (newPublicKey.IsNotNullNorEmpty())
            {
                message.CSR = newPublicKey;
            }

            SendMessage(message);
        }

        /// <summary>
        /// The reason string is sent exactly as given, without any check of its value.
        /// </summary>
        public void RevokeCertificate(string certificateName, string createdDate, string reason)
        {
            var message = new Message
            {
                MessageType = MessageList.Revoke_Certificate.ToString(),
                CertificateName = new List<string> { certificateName },
                Created = createdDate,
                Reason = reason
            };
            SendMessage(message);
        }

        public void GetCertificateStatus(string certificateName, string createdDate)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_Certificate_Status.ToString(),
                CertificateName = new List<string> { certificateName },
                Created = createdDate
            };
            SendMessage(message);
        }

        /// <summary>
        /// This overload identifies the certificate by its content instead of by name and creation
        /// date.
        /// </summary>
        public void GetCertificateStatus(string certificate)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_Certificate_Status.ToString(),
                Certificate = certificate
            };
            SendMessage(message);
        }

        /// <summary>
        /// Same defaults as GetCertificateList: "100" for Max_Count and an empty Last_Seen.
        /// </summary>
        public void GetPKCS12List(string filter, string maxCount = "100", string lastSeen = "")
        {
            var message = new Message
            {
                MessageType = MessageList.Get_PKCS12_List.ToString(),
                Filter = filter,
                Max_Count = maxCount,
                Last_Seen = lastSeen
            };
            SendMessage(message);
        }

        public void GetPKCS12(string pkcs12Name, string created)
        {
            var message = new Message
            {
                MessageType = MessageList.Get_PKCS12.ToString(),
                PKCS12_Name = new List<string> { pkcs12Name },
                Created = created
            };
            SendMessage(message);
        }

        public void PutPKCS12(string pkcs12Name, string created, string PKCS12)
        {
            var message = new Message
            {
                MessageType = MessageList.Put_PKCS12.ToString(),
                PKCS12_Name = new List<string> { pkcs12Name },
                Created = created,
                PKCS12 = PKCS12
            };
            SendMessage(message);
        }

        public void DeletePKCS12(string pkcs12Name, string created)
        {
            var message = new Message
            {
                MessageType = MessageList.Delete_PKCS12.ToString(),
                PKCS12_Name = new List<string> { pkcs12Name },
                Created = created
            };
            SendMessage(message);
        }


        /// <summary>
        /// The PKCS12 password travels in Password, so a non-empty password keeps this request out
        /// of the debug log.
        /// </summary>
        public void PutKeyArchive(string pkcs12Name, string created, string PKCS12, string p12Password)
        {
            var message = new Message
            {
                MessageType = MessageList.Put_KeyArchive.ToString(),
                PKCS12_Name = new List<string> { pkcs12Name },
                Created = created,
                PKCS12 = PKCS12,
                Password = p12Password
            };
            SendMessage(message);
        }

        /// <summary>
        /// The passphrase is sent in Password and, when non-empty, keeps the XML out of the debug
        /// log. MessageRequestType is also set here, as in GetCapabilities.
        /// </summary>
        public void GetKeyArchive(string pkcs12Name, string passphrase)
        {
            var message = new Message
            {
                MessageRequestType = MessageList.Get_KeyArchive.ToString(),
                MessageType = MessageList.Get_KeyArchive.ToString(),
                PKCS12_Name = new List<string> { pkcs12Name },
                Password = passphrase
            };
            SendMessage(message);
        }

        public void GetKeyEscrowCert()
        {
            var message = new Message
            {
                MessageRequestType = MessageList.Get_KEA_Cert.ToString(),
                MessageType = MessageList.Get_KEA_Cert.ToString()
            };
            SendMessage(message);
        }

        /// <summary>
        /// Affects only connections opened after this call, because Open(Socket) reads clientCert
        /// when it builds the TLS client.
        /// </summary>
        public void SetCert(TElX509Certificate clientCert)
        {
            this.clientCert = clientCert;
        }

        /// <summary>
        /// Reads a PFX file and returns the certificate from GetCert without storing it in
        /// clientCert. A missing file or a wrong passphrase gives null.
        /// </summary>
        public TElX509Certificate SetCert(string certPath, string passPhrase)
        {
            try
            {
                var buff = File.ReadAllBytes(certPath);
                return GetCert(buff, passPhrase);
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            return null;
        }

        /// <summary>
        /// Parses PFX bytes with the passphrase. Any load failure is logged and returns null, so
        /// callers must check the result.
        /// </summary>
        public TElX509Certificate GetCert(byte[] certBuff, string passPhrase)
        {
            try
            {
                var cert = new TElX509Certificate();
                cert.LoadFromBufferPFX(certBuff, passPhrase);
                Log.D(TAG, "User cer loaded: " + cert.SubjectName.EMailAddress);
                return cert;
            }
            catch (Exception e)
            {
                Log.E(TAG + "-GetCert", e);
            }

            return null;
        }

        /// <summary>
        /// Connects to the first server of the uid's domain that answers (DNS SRV, as
        /// IRPClientManagerV2 finds them), puts the client certificate in use and starts TLS; the
        /// outcome comes through StartTlsResponse, a failure to connect through the callback.
        /// </summary>
        public bool Open(string uid)
        {
            try
            {
                foreach (var ep in new ObteVo.IrpRef.Dns.DnsManager().GetEndPoints(uid))
                {
                    // Open(Socket) hands the constructor's client certificate to the TLS layer.
                    if (Open(ep.Address, ep.Port))
                    {
                        // StartTls only starts the upgrade, so true here means connected but not
                        // yet encrypted; the outcome arrives later through StartTlsResponse.
                        StartTls();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            // Reached when the endpoint lookup throws or every endpoint fails; the other Open
            // overloads never report to the callback themselves.
            callback?.UpdateStatus(Droid.SixResources.ErrOpenSoc, true);
            return false;
        }

        /// <summary>
        /// Create a connection to a server using its ipaddress and port number.
        /// </summary>
        /// <param name="targetAdd">Target address</param>
        /// <param name="port">Target port</param>
        /// <returns></returns>
        public bool Open(IPAddress targetAdd, int port)
        {
            // Drops any earlier socket first, then connects synchronously. A refused or
            // unreachable endpoint makes this return false.
            Log.D(TAG, $"Connecting {targetAdd} | {port}");
            CloseSocket();
            var endPoint = new IPEndPoint(targetAdd, port);
            try
            {
                var serverSocket = new Socket(targetAdd.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                serverSocket.Connect(endPoint);
                return Open(serverSocket);
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
                Log.D(TAG, "Connection to client failed..");
                return false;
            }
        }

        /// <summary>
        /// This method tries to create a secure connection with the existing socket.
        /// </summary>
        /// <param name="socket">An opened socket connection</param>
        /// <returns>Whether the connection is established or not.</returns>
        public bool Open(Socket socket)
        {
            // The socket is stored even when it is unusable, so CloseSocket can close it.
            sock = socket;
            if (sock == null || !sock.Connected)
            {
                Log.D(TAG, $"Connection to client failed: {sock?.Connected ?? false}");
                CloseSocket();
                return false;
            }

            // Each connection gets a fresh buffer and TLS client, so no bytes or session state
            // carry over from an earlier one.
            inBuffer = new byte[BUFFERSIZE];
            inBufferOffset = 0;
            secureClient = new TElSSLClient();
            //Only the supplied versions should be used in the secure connection.
            secureClient.Enabled = false;
            secureClient.Versions = TLS12;
            // OnSend writes to the socket, OnReceive reads from inBuffer, and OnData parses
            // responses; Close detaches this same set of handlers.
            secureClient.OnOpenConnection += Client_OnOpenConnection;
            secureClient.OnCloseConnection += Client_OnCloseConnection;
            secureClient.OnData += Client_OnData;
            secureClient.OnSend += Client_OnSend;
            secureClient.OnReceive += Client_OnReceive;
            secureClient.OnCertificateValidate += Client_OnCertificateValidate;
            secureClient.OnCertificateNeededEx += Client_OnCertificateNeededEx;
            secureClient.OnError += Client_OnError;

            // Without a certificate, no storage is assigned here; ProcessClientCert can still add
            // one later.
            if (clientCert != null)
            {
                var storage = new TElMemoryCertStorage();
                storage.Add(clientCert, true);
                secureClient.ClientCertStorage = storage;
            }

            try
            {
                // The TLS client is started before the first read is queued, so
                // HandleAsyncReceiveCallback always has a client to feed.
                secureClient.Open();
                sock.BeginReceive(inBuffer, inBufferOffset, inBuffer.Length - inBufferOffset, SocketFlags.None,
                    HandleAsyncReceiveCallback, sock);
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
                // On failure the socket stays stored and open; only false is returned, and
                // OpenResponse is not raised.
                return false;
            }

            OnOpenResponse();
            return true;
        }

        /// <summary>
        /// Reports only that a TCP connection exists; IsSecureConnEstablished tells whether
        /// encryption is switched on.
        /// </summary>
        public bool IsOpen()
        {
            return secureClient != null && sock != null && sock.Connected;
        }

        /// <summary>
        /// Closes the open connection by secure connection.
        /// </summary>
        public void Close()
        {
            // Does nothing unless a TLS client and a connected socket exist. Otherwise it sends
            // Quit, detaches every handler so no later library event reaches this object, closes
            // and disposes the TLS client, closes the socket, and raises CloseResponse.
            if (secureClient == null || sock == null || !sock.Connected)
            {
                return;
            }

            Quit();
            secureClient.OnOpenConnection -= Client_OnOpenConnection;
            secureClient.OnCloseConnection -= Client_OnCloseConnection;
            secureClient.OnData -= Client_OnData;
            secureClient.OnSend -= Client_OnSend;
            secureClient.OnReceive -= Client_OnReceive;
            secureClient.OnCertificateValidate -= Client_OnCertificateValidate;
            secureClient.OnCertificateNeededEx -= Client_OnCertificateNeededEx;
            secureClient.OnError -= Client_OnError;
            secureClient.Close(false);
            secureClient.Dispose();
            CloseSocket();
            OnCloseResponse("");
        }

        /// <summary>
        /// Close the existing socket, if exists.
        /// </summary>
        public void CloseSocket()
        {
            // A second call does nothing, because sock is null after the first.
            if (sock != null)
            {
                sock.Close();
                sock = null;
            }
        }

        /// <summary>
        /// Determine the systems Fully Qualified Domain Name
        /// </summary>
        /// <exception cref="Exception"></exception>
        public string HostFullyQualifiedDomainName()
        {
            // Joins the host name and domain name with a dot and trims trailing dots. Host "pc1"
            // with an empty domain gives "pc1", and with domain "corp.example" it gives
            // "pc1.corp.example". The result is also raised through
            // HostFullyQualifiedDomainNameResponse.
            var fullyQualifiedDomainName = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties().HostName;
            fullyQualifiedDomainName = (fullyQualifiedDomainName + "." + System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties().DomainName).TrimEnd('.');
            OnHostFullyQualifiedDomainNameResponse(fullyQualifiedDomainName);

            return fullyQualifiedDomainName;
        }

        public Task<string> HostFullyQualifiedDomainNameAsync()
        {
            // Runs synchronously on the calling thread and wraps the result in a completed task.
            return Task.FromResult(HostFullyQualifiedDomainName());
        }

        #endregion

        #region Utilities

        private void SendMessage(Message message)
        {
            // Needs an opened TLS client. Calling this before Open fails at this first use of
            // secureClient.
            Log.D("SendMessage " + TAG + secureClient.ClientState.ToString());
            // Random.Next returns a non-negative int, so each ID is a string of decimal digits.
            requestMessageID = random.Next().ToString();
            message.MessageID = requestMessageID;
            forcedmessageRequestType = message.MessageType;
            var str = SerializeMessage(message);
            // The XML is logged only for non-UPA messages whose Password and PrivateKey are both
            // empty, which keeps credentials and keys out of the debug log.
            if (!MessageList.UPA.ToString().Equals(message.MessageType) &&
                string.IsNullOrEmpty(message.Password) && string.IsNullOrEmpty(message.PrivateKey))
                Log.D("SendMessage " + TAG, "\n" + str);
            // Bytes go to the TLS client rather than the socket. It encrypts them once TLS is on
            // and then passes them to Client_OnSend.
            secureClient.SendData(Encoding.UTF8.GetBytes(str));
        }

        public bool IsSecureConnEstablished()
        {
            // True as soon as OnSTARTTLSResponse sets Enabled, which is before the TLS handshake
            // has finished.
            return secureClient != null && secureClient.Enabled;
        }

        private string SerializeMessage(Message message)
        {
            try
            {
                // An empty prefix mapped to an empty namespace stops the serializer from adding
                // its default xsi and xsd declarations to the root element.
                var nameSpace = new XmlSerializerNamespaces();
                nameSpace.Add("", "");

                var stringwriter = new StringWriter();
                new XmlSerializer(typeof(Message)).Serialize(stringwriter, message, nameSpace);
                return stringwriter.ToString();
            }
            catch (Exception e)
            {
                Log.E(TAG + "-SerializeMessage", e);
                // Rethrown so that SendMessage sends nothing for a message that cannot be
                // serialized.
                throw e;
            }
        }

        private Message DeserializeResponse(string message)
        {
            // Parses one complete Message document. DTDs are prohibited and no resolver is set, so
            // a DOCTYPE makes parsing throw and no external resource is fetched. Incomplete XML
            // also throws, which Client_OnData treats as a partial message.
            var result = new Message();
            using (TextReader reader = new StringReader(message))
            using (var xmlReader = XmlReader.Create(reader,
                       new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                result = (Message)serializer.Deserialize(xmlReader);
                reader.Close();
            }

            return result;
        }

        private TElX509CertificateValidator initValidator()
        {
            // A new validator is built for each check. It works offline with CRL and OCSP off,
            // enforces validity periods and complete chains for trusted certificates, checks CA
            // key usage, and does not trust self-signed certificates implicitly.
            return new TElX509CertificateValidator()
            {
                CheckCRL = false,
                CheckOCSP = false,
                CheckValidityPeriodForTrusted = true,
                ForceCompleteChainValidationForTrusted = true,
                IgnoreCAKeyUsage = false,
                ImplicitlyTrustSelfSignedCertificates = false,
                MandatoryCRLCheck = false,
                MandatoryOCSPCheck = false,
                MandatoryRevocationCheck = false,
                OfflineMode = true,
                ValidateInvalidCertificates = true
            };
        }

        #endregion

        #region SCA

        public void SCA(TElX509Certificate clientCert, string user)
        {
            // Sets the given certificate on the current TLS client, then sends Get_User. Whichever
            // of GetUserResponse and Error fires first removes both temporary handlers and raises
            // SCASuccess or SCAFailed.
            ProcessClientCert(clientCert);
            // Handlers are attached before the request is sent, so a fast response is not missed.
            GetUserResponse += GetUserResponse_SCA;
            Error += Error_SCA;
            GetUser(user);
        }

        private void Error_SCA(string payload)
        {
            // Any Error raised while the check is pending counts as a failed check, whatever its
            // source.
            Error -= Error_SCA;
            GetUserResponse -= GetUserResponse_SCA;
            OnSCAFailed(payload);
        }

        private void GetUserResponse_SCA(Message payload, bool result)
        {
            GetUserResponse -= GetUserResponse_SCA;
            Error -= Error_SCA;
            // A response with result false passes the server's RequestStatus on as the failure
            // text.
            if (result)
                OnSCASuccess("");
            else
                OnSCAFailed(payload.RequestStatus);
        }

        #endregion

        #region Helpers

        public void ProcessClientCert(TElX509Certificate clientCert)
        {
            try
            {
                // Replaces the TLS client's certificate storage with one holding only the given
                // certificate and sets ClientCertSent. On an exception, the storage is cleared and
                // the flag reset. The clientCert field itself is not changed.
                var cCert = clientCert;
                // Each call attaches one more GetCACertsResponse handler. For a successful
                // response carrying both root and intermediate certificates, it restores line
                // breaks in the root PEM and parses it, logging a parse failure.
                GetCACertsResponse += (
                    (payload, isSuccess) =>
                    {
                        if (isSuccess && payload.Root_Certificate.IsNotNullNorEmpty() &&
                            payload.Int_Certificate.IsNotNullNorEmpty())
                        {
                            // The literal text "&#13&#10" in the payload is turned back into CR LF
                            // so the PEM lines can be parsed.
                            var rootCertString =
                                payload.Root_Certificate.Replace("&#13&#10", "\r\n");
                            var intermediateCert =
                                payload.Int_Certificate.Replace("&#13&#10", "\r\n");
                            try
                            {
                                var cert = new TElX509Certificate();
                                var rootCertBuffer = Encoding.ASCII.GetBytes(rootCertString);
                                cert.LoadFromBufferPEM(rootCertBuffer, "");
                            }
                            catch (Exception e)
                            {
                                Log.D(TAG, "Install Root Cert failed. ");
                                Log.E(TAG + "-ProcessClientCert", e);
                            }
                        }
                    });


                var storage = new TElMemoryCertStorage();
                storage.Clear();
                storage.Add(cCert, true);
                secureClient.ClientCertStorage = storage;
                ClientCertSent = true;
            }
            catch (Exception e)
            {
                secureClient.ClientCertStorage = null;
                ClientCertSent = false;
                Log.E(TAG + "-ProcessClientCert", e);
            }
        }

        public bool IsClientKeyReq()
        {
            // True when the server advertises neither KEYESCROW nor KEYRECOVERY.
            return !HasCapability(Capability.KEYESCROW, Capability.KEYRECOVERY);
        }

        public bool HasCapability(params Capability[] capability)
        {
            // True if any given capability is in the stored list; HasCapability(KEYESCROW,
            // KEYRECOVERY) is true when only KEYRECOVERY was advertised. The list must already be
            // filled, because Intersect throws on a null source.
            return capabilities.Intersect(capability).Any();
        }

        public bool IsManualRecovery()
        {
            // Same condition as IsClientKeyReq, but also false for protocol version "1.0". Version
            // "2.0" without either capability gives true, while version "1.0" gives false.
            return !HasCapability(Capability.KEYESCROW, Capability.KEYRECOVERY) && !"1.0".Equals(protocolVersion);
        }

        #endregion
    }
}
