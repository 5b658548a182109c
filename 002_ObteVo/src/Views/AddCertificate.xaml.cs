/*
 * Runs the page that gets a user's certificates from the server, recovers or issues them, and
 * installs them on the device. The user types an id or scans a QR code. TriggerState then runs
 * each step on a thread-pool thread: find endpoints, open an IRPClientManagerV2, pick an auth
 * route from the server's capabilities, authenticate, recover backed-up certificates, reuse valid
 * ones or request new ones, back them up, publish a signed bundle and export. Popups for
 * passphrases or choices stop the flow, and their handlers restart it with a new state. The steps
 * share ioClient, certsToInstall, userLockedArchive, the credentials and tCert as page fields.
 * UpdateStatus with an error clears that session state and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Lottie.Forms;
using SBConstants;
using SBPKCS10;
using SBX509;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Droid;
using ObteVo.Helpers;
using ObteVo.IrpRef.Core;
using ObteVo.IrpRef.Exceptions;
using ObteVo.IrpRef.Model;
using ObteVo.IrpRef.Util;
using ObteVo.Service;
using ObteVo.Utils;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace ObteVo.Views
{
    public partial class AddCertificate : ContentPage, ICommCallback, IGAuthDelegate
    {
        /// <summary>
        /// Tag passed to Log calls in this class.
        /// </summary>
        private const string TAG = "AddCertificate";

        /// <summary>
        /// Each platform service is looked up through DependencyService only on first use. The
        /// static Lazy fields share the result across every instance of the page.
        /// </summary>
        private static readonly Lazy<ICertExport> certExpLazy = new Lazy<ICertExport>(() => DependencyService.Get<ICertExport>());
        private static readonly Lazy<IUtilityHelper> utilityLazy = new Lazy<IUtilityHelper>(() => DependencyService.Get<IUtilityHelper>());
        private static readonly Lazy<IPermissionHelper> pemLazy = new Lazy<IPermissionHelper>(() => DependencyService.Get<IPermissionHelper>());
        private static readonly Lazy<ICertValidityHelper> certValLazy = new Lazy<ICertValidityHelper>(() => DependencyService.Get<ICertValidityHelper>());
        private static readonly Lazy<IGoogleAuthHelper> gAuthValLazy = new Lazy<IGoogleAuthHelper>(() => DependencyService.Get<IGoogleAuthHelper>());
        private static readonly Lazy<IAADAuthHelper> aadAuthValLazy = new Lazy<IAADAuthHelper>(() => DependencyService.Get<IAADAuthHelper>());

        private ICertExport certExport => certExpLazy.Value;
        private IUtilityHelper utilityHelper => utilityLazy.Value;
        private IPermissionHelper permissionHelper => pemLazy.Value;
        private ICertValidityHelper certValidityHelper => certValLazy.Value;
        private IGoogleAuthHelper gAuthHelper => gAuthValLazy.Value;
        private IAADAuthHelper aadAuthHelper => aadAuthValLazy.Value;

        /// <summary>
        /// Queue of locked PKCS#12 archives from manual recovery. Index 0 is the archive shown in
        /// the unlock popup, and entries are removed from the front as they are unlocked or
        /// skipped.
        /// </summary>
        private List<IrpObject> userLockedArchive = new List<IrpObject>();

        /// <summary>
        /// Connection to the server for the current session. INIT_IRP replaces it, and it is closed
        /// on CLOSE or after installation.
        /// </summary>
        private IRPClientManagerV2 ioClient;
        /// <summary>
        /// Renewal window passed to IsCertValid. It is reset to 30 at each login start, then
        /// replaced by the stored domain config or by a positive server offset.
        /// </summary>
        private int certRenewalPeriod;
        private string userLoginId, userLoginPass;
        /// <summary>
        /// Secure-storage key of a signing certificate used for certificate-based authentication.
        /// It is cleared when that certificate is invalid or authentication fails.
        /// </summary>
        private string scaCertKeyId;
        /// <summary>
        /// Creation date kept from BackupCertficate until BACKUP_AND_INSTALL, so the
        /// user-passphrase backup carries the date used when the certificate was requested.
        /// </summary>
        private DateTime newCertCreationDate;
        /// <summary>
        /// Database record of the certificate chosen for display, set by SaveBackupToDb.
        /// OnCertInstalled and OnDoneTapped read it.
        /// </summary>
        private TCertificate tCert;
        /// <summary>
        /// Certificates gathered in this session. InitializeCertificateRetrieval recreates the
        /// list, recovery and new requests fill it, and GetValidCert searches it.
        /// </summary>
        private List<X509Certificate2> certsToInstall;

        public AddCertificate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the flow with a known id. Unlike OnLoginTapped, it skips the domain check and
        /// asks for no password here; the auth route chosen later supplies it.
        /// </summary>
        public void SetViewsForRenewFlow(string uid)
        {
            etUserId.Text = uid;
            userLoginId = uid;
            certRenewalPeriod = 30;
            TriggerState(State.INIT_IRP);
        }

        /// <summary>
        /// Called after the platform export finishes. With no client, no session is running and the
        /// call is ignored. On success the connection closes and the credentials are dropped before
        /// the result view shows.
        /// </summary>
        public void OnCertInstalled(bool isSuccess)
        {
            if (ioClient == null) return;
            if (isSuccess)
            {
                TriggerState(State.CLOSE);
                FlushUserCredentials();
                slLoginAction.Hide();
                slLoginProgress.Hide();
                slLoginResult.Show();
            }
            else
            {
                // SaveBackupToDb scheduled a notification for tCert before the export, so a failed
                // install removes it. The error status then clears the session.
                NotificationManager.RemoveNotificationForCertificate(tCert?.serialNo);
                UpdateStatus(SixResources.ErrCertDeviceInstall, true);
            }
        }

        /// <summary>
        /// Reads the typed id and password and resets the renewal window before starting
        /// initialization.
        /// </summary>
        private void OnLoginTapped(object sender, EventArgs e)
        {
            userLoginId = etUserId.Text;
            userLoginPass = etPassword.Text;
            certRenewalPeriod = 30;

            if (userLoginId.IsNullOrEmpty())
            {
                etUserId.Focus();
                return;
            }

            // An id for which GetDomain returns nothing is rejected. The progress area is shown so
            // the error text and its button are visible.
            if (userLoginId.GetDomain().IsNullOrEmpty())
            {
                slLoginAction.Hide();
                slLoginProgress.Show();
                UpdateStatus(SixResources.ErrInvalidEmailId, true);
                return;
            }
            TriggerState(State.INIT_IRP);
        }

        /// <summary>
        /// Resets the form and shows progress first, then asks for camera permission. With UNKNOWN
        /// the progress view stays up and nothing else happens.
        /// </summary>
        private async void OnScanTapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                etUserId.Text = string.Empty;
                etPassword.Text = string.Empty;
                lbLoginStatus.TextColor = "Lbl".ToColor();
                EnableEntryFields(false);
                slLoginResult.Hide();
                slLoginProgress.Show();
                lbLoginStatus.Text = SixResources.StProcessing;
            });
            var permResult = await permissionHelper.CheckCameraPermission();
            switch (permResult)
            {
                case PermissionStatus.GRANTED:
                    OpenScanner();
                    break;
                case PermissionStatus.DENIED:
                    UpdateStatus(SixResources.EnableCamera, isErr: true);
                    break;
                case PermissionStatus.UNKNOWN:
                default:
                    break;
            }
        }

        /// <summary>
        /// Opens the scanner as a modal page inside a NavigationPage, so a Cancel toolbar item can
        /// be shown. Cancel stops scanning, pops the page and reuses OnErrorAcknowledged to bring
        /// the login controls back.
        /// </summary>
        private void OpenScanner()
        {
            var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage();
            var cancelBtn = new ToolbarItem
            {
                Text = SixResources.StTitleCancel
            };
            cancelBtn.Clicked += (s, e) =>
            {
                scanPage.IsScanning = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopModalAsync();
                    OnErrorAcknowledged(null, null);
                });
            };
            var nav = new NavigationPage(scanPage);
            nav.ToolbarItems.Add(cancelBtn);
            Device.BeginInvokeOnMainThread(() => Navigation.PushModalAsync(nav));

            // On a result, scanning is stopped and the modal is popped. The QR text is then parsed
            // on a thread-pool thread.
            scanPage.OnScanResult += (result) =>
            {
                scanPage.IsScanning = false;
                Device.BeginInvokeOnMainThread(() => Navigation.PopModalAsync());
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var userDetails = CertHelper.ParseQrCode(result.Text);
                    if (userDetails == null)
                    {
                        // This runs on a thread-pool thread, so the view is shown from the main
                        // thread, as UpdateStatus does.
                        Device.BeginInvokeOnMainThread(() => slLoginProgress.Show());
                        UpdateStatus(SixResources.InvalidQr, true);
                        return;
                    }

                    // UI fields and credentials are set on the main thread. INIT_IRP gets true as
                    // payload so the QR password is used without showing the password prompt.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        etUserId.Text = userDetails.UserName;
                        userLoginId = userDetails.UserName;
                        userLoginPass = userDetails.Password;
                        TriggerState(State.INIT_IRP, true);
                    });
                });
            };
        }

        /// <summary>
        /// Handler for the password prompt. If the server connection from initialization is still
        /// open, it goes straight to authentication; otherwise it starts initialization again.
        /// </summary>
        private void OnLoginContinueTapped(object sender, EventArgs e)
        {
            userLoginId = etUserId.Text;
            userLoginPass = etPassword.Text;
            if (userLoginPass.IsNullOrEmpty())
            {
                etPassword.Focus();
                return;
            }

            etPassword.IsEnabled = false;
            slLoginResult.Hide();
            slLoginProgress.Show();
            slContinueLogin.Hide();
            aiLoading.Show();
            lbLoginStatus.TextColor = "Lbl".ToColor();
            UpdateStatus(SixResources.StConnToServer);

            if (ioClient?.Connected == true)
            {
                TriggerState(State.AUTHENTICATE);
            }
            else
            {
                TriggerState(State.INIT_IRP);
            }
        }

        /// <summary>
        /// Closes the connection, clears the form, credentials and session certificates, and lets
        /// the Home parent navigate again.
        /// </summary>
        private void OnCancelTapped(object sender, EventArgs e)
        {
            TriggerState(State.CLOSE);
            ResetViews();
            FlushUserCredentials();
            ClearSessionCerts();
            if (Parent is Home home) home.ReleaseNavigation();
        }

        [Obsolete("Certificate installation by displaying passphrase is no more followed")]
        public void OnPasscodeAcknowledged(object sender, EventArgs e)
        {
            UpdateStatus(SixResources.StInstallDigiCert);
            utilityHelper.CopyToClipboard(lbPassCode.Text, SixResources.StPasscode);
            utilityHelper.DisplayToast(SixResources.PasscodeCopyMsg);
            popupPassView.Hide();
        }

        /// <summary>
        /// Tries the typed passphrase on the archive at the head of userLockedArchive. A wrong
        /// passphrase makes Pkcs12ToX509 throw or yields no private key; either way the error text
        /// is shown and the archive stays queued.
        /// </summary>
        private void OnUnlockPassphraseEntered(object sender, EventArgs e)
        {
            var userEnteredPassphrase = etUnlockPassphrase.Text;
            if (userEnteredPassphrase.IsNullOrEmpty())
            {
                tvUnlockPassTitle.Text = SixResources.ErrUnlockPassphrase;
                tvUnlockPassTitle.TextColor = "LblErr".ToColor();
                return;
            }

            X509Certificate2 unlockedCert = null;
            try
            {
                // The popup is shown only for a non-empty queue, so index 0 exists here.
                unlockedCert = CertHelper.Pkcs12ToX509(userLockedArchive[0].Value, userEnteredPassphrase);
            }
            catch (CryptographicException ce)
            {
                // A wrong passphrase does not open the archive: handled below like a missing key.
                Log.E(TAG, ce);
            }
            if (unlockedCert == null || !unlockedCert.HasPrivateKey)
            {
                //pk is never null in our case, so we check privateKey boolean attr
                Log.D(TAG, $"OnUnlockPassphraseEntered: {unlockedCert?.HasPrivateKey}");
                tvUnlockPassTitle.Text = SixResources.ErrUnlockPassphrase;
                tvUnlockPassTitle.TextColor = "LblErr".ToColor();
            }
            else
            {
                // The unlocked archive leaves the queue and its certificate joins certsToInstall.
                // Validation starts once the queue is empty.
                userLockedArchive.RemoveAt(0);
                certsToInstall.Add(unlockedCert);
                if (userLockedArchive.IsNullOrEmpty())
                {
                    unlockPopupView.Hide();
                    TriggerState(State.VALIDATE_CERTS_AND_INSTALL);
                }
                else
                {
                    DisplayUnlockPopup();
                    //show for next object in archive
                }
            }
        }

        /// <summary>
        /// Drops the head archive without adding a certificate. If every archive is skipped,
        /// validation finds nothing valid and requests new certificates.
        /// </summary>
        private void OnManualCertUnlockSkipped(object sender, EventArgs e)
        {
            userLockedArchive.RemoveAt(0);
            if (userLockedArchive.IsNullOrEmpty())
            {
                unlockPopupView.Hide();
                TriggerState(State.VALIDATE_CERTS_AND_INSTALL);
            }
            else
            {
                DisplayUnlockPopup();
            }
        }

        /// <summary>
        /// Takes the passphrase that protects the user-held backup of a new encryption certificate.
        /// An empty value only turns the label to the error colour.
        /// </summary>
        private void OnNewPassProvided(object sender, EventArgs e)
        {
            var passphrase = etNewCertPassphrase.Text;
            if (passphrase.IsNullOrEmpty())
            {
                lbNewCertPassphrase.TextColor = "LblErr".ToColor();
                return;
            }
            newCertPassPopup.Hide();
            TriggerState(State.BACKUP_AND_INSTALL, passphrase);
        }

        /// <summary>
        /// Declining a new certificate when escrowed keys cannot be recovered ends the session
        /// through the error status.
        /// </summary>
        private void OnNonRecoverableOkClicked(object sender, EventArgs e)
        {
            nonRecoverableEscrowPopup.Hide();
            Log.D(TAG, "non recoverable escrow: user has cancelled");
            UpdateStatus(SixResources.ErrNoEscrowRecovery, true);
        }

        /// <summary>
        /// In the key-escrow case, RecoverBackupCerts left certsToInstall as the empty list from
        /// initialization. Validation therefore requests a new encryption certificate and escrows
        /// it.
        /// </summary>
        private void OnNonRecoverableNewCertClicked(object sender, EventArgs e)
        {
            nonRecoverableEscrowPopup.Hide();
            TriggerState(State.NON_RECOVERABLE_PROCEED);
        }

        /// <summary>
        /// Restores the input controls after an error. The password prompt returns if it was the
        /// visible login mode, otherwise the id and login button do.
        /// </summary>
        private void OnErrorAcknowledged(object sender, EventArgs e)
        {
            fErrButton.Hide();
            FlushUserCredentials();
            aiLoading.Hide();
            slLoginProgress.Hide();
            etUserId.IsEnabled = true;
            if (slPasswordContainer.IsVisible)
            {
                etPassword.IsEnabled = true;
                slContinueLogin.Show();
            }
            else
            {
                slLoginAction.Show();
            }
            if (Parent is Home home) home.ReleaseNavigation();
        }

        /// <summary>
        /// Stores the displayed record if the database lacks it, then opens the certificate home.
        /// With more than one installed certificate it passes every database record matching their
        /// serial numbers; otherwise it passes the single record.
        /// </summary>
        private void OnDoneTapped(object sender, EventArgs e)
        {
            (Parent as Home)?.ReleaseNavigation();
            ResetViews();

            var home = Parent as Home;
            if (tCert != null)
            {
                var certOnDevice = CertificateManager.Instance.GetCertificateBySerialNo(tCert.serialNo);
                TCertificate certToAdd;
                if (certOnDevice == null)
                {
                    // After insertion the record is read back as the latest for its uid, so the
                    // stored row is passed on.
                    tCert.Insert();
                    certToAdd = CertificateManager.Instance.GetLatestCertificateByUid(tCert.uid);
                }
                else
                {
                    certToAdd = certOnDevice;
                }
                if (certsToInstall.IsNotNullNorEmpty() && certsToInstall.Count > 1)
                {
                    var serialNos = new List<string>();
                    certsToInstall.ForEach(c => serialNos.Add(c.SerialNumber));
                    var certs = CertificateManager.Instance.GetMatchingCertsBySerialNos(serialNos);
                    home?.GoToCertHome(certs);
                }
                else
                {
                    home?.GoToCertHome(certToAdd);
                }
            }
            else
            {
                Log.D(TAG, "No new certs were installed, device already holds all valid certs");
                home?.GoToCertHome();
            }

            // Session certificates are cleared only after they have been used for navigation.
            ClearSessionCerts();
        }

        /// <summary>
        /// Runs one step of the flow on a thread-pool thread. Nested TriggerState calls therefore
        /// queue new work and do not run inline. Any exception escaping a step is logged and shown
        /// as an error status, which also closes the connection.
        /// </summary>
        private void TriggerState(State flow, object payload = null)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    switch (flow)
                    {
                        case State.INIT_IRP:
                            UpdateViewForInitialization();
                            // Server endpoints are resolved from the login id before the client is
                            // built.
                            var endpoints = new ObteVo.IrpRef.Dns.DnsManager().GetEndPoints(userLoginId);
                            ioClient = new IRPClientManagerV2(endpoints);
                            // For INIT_IRP, the payload is a bool that marks a QR login.
                            var isQrLogin = payload != null && (bool)payload;
                            InitializeCertificateRetrieval(isQrLogin);
                            break;
                        case State.AUTHENTICATE:
                            Authenticate();
                            break;
                        case State.VALIDATE_CERTS_AND_INSTALL: //valid backup, if any on server was added, proceed to validation
                        case State.NON_RECOVERABLE_PROCEED: //user wants to use new cert instead of recovering expired
                            ValidateAndInstallCertificates();
                            break;
                        case State.BACKUP_AND_INSTALL: //received passphrase, need to backup and sign cert
                            UpdateStatus(SixResources.StUploadBkCert);
                            // Resumes manual-recovery backup. RequestNewCertificate had already
                            // added the new encryption certificate to certsToInstall. It is
                            // exported as PKCS#12 under the user's passphrase and backed up with
                            // the stored creation date.
                            var newEncCert = GetValidCert(false);
                            string passphrase;
                            if (newEncCert != null && (passphrase = payload as string) != null)
                            {
                                var backupObj = Convert.ToBase64String(newEncCert.Export(X509ContentType.Pkcs12, passphrase));
                                var obj = new IrpObject
                                {
                                    Name = userLoginId,
                                    CreationDate = newCertCreationDate,
                                    Value = backupObj
                                };
                                if (!ioClient.BackupKey(obj))
                                {
                                    UpdateStatus(SixResources.ErrUploadBackup, isErr: true);
                                    return;
                                }
                                // The signing certificate is fetched or enrolled only after the
                                // encryption backup has succeeded.
                                var newSigningCert = FetchSigningCertificate();
                                if (newSigningCert?.HasPrivateKey != true)
                                {
                                    Log.D("pk missing for signing certificaite");
                                    UpdateStatus(SixResources.ErrPkMissingNewCert, isErr: true);
                                    return;
                                }
                                if (newSigningCert?.HasPrivateKey == true)
                                {
                                    UpdateStatus(SixResources.StPublishBkCert);
                                    PublishCertificate(newSigningCert, newEncCert, newCertCreationDate);
                                }
                                // Installation and closing of the connection follow publishing, as
                                // in ValidateAndInstallCertificates.
                                InstallCertificates();
                                ioClient?.Close();
                            }
                            else
                            {
                                Log.D("TriggerState", "Valid encryption certificate not found");
                                UpdateStatus(SixResources.ErrEncCertUnexpected, isErr: true);
                                //we should leave it for user to resolve by contacting admin
                            }
                            break;
                        case State.CLOSE:
                            // Closes only an open connection; otherwise the call does nothing.
                            if (ioClient?.Connected == true) ioClient?.Close();
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    Log.E(TAG, e);
                    UpdateStatus(e.Message, true);
                }
            });
        }

        /// <summary>
        /// Makes sure a configuration row exists for the id's domain. A new domain is stored with
        /// 30 and leaves certRenewalPeriod as it is; a known domain supplies its renewal period. It
        /// then locks Home navigation, closes any earlier connection and shows the connecting
        /// state.
        /// </summary>
        private void UpdateViewForInitialization()
        {
            var domain = userLoginId.GetDomain();
            if (domain.IsNotNullNorEmpty())
            {
                var config = ConfigurationManager.Instance.GetConfigForEmail(userLoginId);
                if (config == null)
                {
                    var cfg = new TConfiguration
                    {
                        domain = domain,
                        renewalPeriod = 30
                    };
                    cfg.Insert();
                }
                else
                {
                    certRenewalPeriod = config.renewalPeriod;
                }
            }
            Log.D("AddCertificate WORK_FLOW", "init");
            (Parent as Home)?.LockNavigation();

            if (ioClient?.Connected == true)
            {
                Log.D("AddCertificate WORK_FLOW", "closing existing connection");
                ioClient.Close();
                ioClient = null;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                EnableEntryFields(false);
                slLoginResult.Hide();
                slLoginProgress.Show();
                aiLoading.Show();
                lbLoginStatus.TextColor = "Lbl".ToColor();
                lbLoginStatus.Text = SixResources.StConnToServer;
            });
        }

        /// <summary>
        /// Opens the connection and picks how to authenticate, in this order: a valid stored
        /// signing certificate, then Google, AAD, OIDC, and finally a password. An empty capability
        /// list ends the session with an error.
        /// </summary>
        private void InitializeCertificateRetrieval(bool qrLogin = false)
        {
            // A fresh list per session, so certificates from an earlier attempt are not reused.
            certsToInstall = new List<X509Certificate2>();
            scaCertKeyId = (Parent as Home)?.GetValidSigningCertSerialNo(userLoginId);
            ioClient.Open();
            if (ioClient.GetIRPCapabilities().IsNullOrEmpty())
            {
                UpdateStatus(SixResources.ErrNoCapabilities, isErr: true);
                return;
            }
            if (scaCertKeyId.IsNotNullNorEmpty())
            {
                var scaCert = CertHelper.GetCertFromSecureStorageToX509(scaCertKeyId);
                // The stored certificate is checked with 0 here, not certRenewalPeriod.
                // GetValidCert later applies the renewal window before reusing it for signing.
                if (certValidityHelper.IsCertValid(scaCert, userLoginId, 0)) //if sca is valid
                {
                    Log.D(TAG, "client cert is valid. will proceed to try SCA");
                    TriggerState(State.AUTHENTICATE);
                    return;
                }
                scaCertKeyId = null;//nullify any invalid sca certkeyid
            }
            // The Google helper calls back into OnAuthenticationCompleted, OnAuthenticationFailed
            // or OnAuthenticationCanceled on this page.
            if (ioClient.IsSupported(Capability.GSUITE))
            {
                Log.D("AddCertificate WORK_FLOW", "gauth init");
                UpdateStatus(SixResources.StGAuthInfo);
                Device.InvokeOnMainThreadAsync(() =>
                {
                    etPassword.Text = "";
                    slPasswordContainer.Hide();
                    gAuthHelper.Authenticate(this);
                });
            }
            else if (ioClient.IsSupported(Capability.AAD))
            {
                Log.D("AddCertificate WORK_FLOW", "AAD auth init");
                Device.InvokeOnMainThreadAsync(async () =>
                {
                    etPassword.Text = "";
                    slPasswordContainer.Hide();
                    aadAuthHelper.Logout(); //this is required to force logout if user had logged in without network and had sca opt-out
                    var accessTokenInfo = await aadAuthHelper.GetAccessToken();
                    if (accessTokenInfo.IsSuccess)
                    {
                        userLoginPass = accessTokenInfo.Token;
                        TriggerState(State.AUTHENTICATE);
                    }
                    else
                    {
                        UpdateStatus(accessTokenInfo.ErrMessage, true);
                    }
                });
            }
            else if (ioClient.IsSupported(Capability.OIDC))
            {
                Log.D("AddCertificate WORK_FLOW", "OIDC auth init");
                var (authority, clientId) = ioClient.GetOIDCParams();
                // The authority comes base64-encoded and is decoded as ASCII. Both values are
                // checked after decoding.
                authority = authority.Base64Decode(Encoding.ASCII);
                if (authority.IsNullOrEmpty() || clientId.IsNullOrEmpty())
                {
                    // Thrown on the TriggerState worker, so its catch shows the message as an
                    // error status.
                    throw new SMException(SixResources.ErrInvalidOidcConfig, "");
                }
                Device.InvokeOnMainThreadAsync(async () =>
                {
                    etPassword.Text = "";
                    slPasswordContainer.Hide();
                    var helper = new Helpers.OIDCAuthHelper(authority, clientId);
                    var accessTokenInfo = await helper.GetAccessToken();
                    if (accessTokenInfo.IsSuccess)
                    {
                        userLoginPass = accessTokenInfo.Token;
                        TriggerState(State.AUTHENTICATE);
                    }
                    else
                    {
                        UpdateStatus(accessTokenInfo.ErrMessage, true);
                    }
                });
            }
            else
            {
                // Password route, run on the main thread because it reads the entry fields.
                // Without a QR password or a typed one, it shows the password prompt and waits for
                // OnLoginContinueTapped.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (qrLogin) //proceed to authenticate as qr already has password
                    {
                        TriggerState(State.AUTHENTICATE);
                        return;
                    }
                    if (slPasswordContainer.IsVisible && etPassword.Text.IsNotNullNorEmpty())
                    {
                        userLoginPass = etPassword.Text;
                        TriggerState(State.AUTHENTICATE);
                    }
                    else
                    {
                        DisplayPasswordContainer();
                    }
                });
            }
        }

        /// <summary>
        /// The credential carries the stored signing-certificate key when there is one, so the
        /// server can authenticate by certificate instead of by password.
        /// </summary>
        private void Authenticate()
        {
            var cred = new IrpCredential
            {
                UserName = userLoginId,
                Password = userLoginPass,
                CertificateTag = scaCertKeyId
            };
            UpdateStatus(SixResources.StAuthenticatingUser);
            // The server's returned id replaces the entered one, and later steps use it for every
            // call.
            userLoginId = ioClient.Authenticate(cred); //login id can be empty, if user has logged in with email alias, for instance
            if (userLoginId.IsNullOrEmpty())
            {
                scaCertKeyId = null;//nullify sca certkeyid in case it had wrong sca installed
                UpdateStatus(SixResources.ErrAuthFailed, isErr: true);
                return;
            }
            // A positive server offset that differs from the local one replaces it and is stored
            // for the email. For example, local 30 and server 45 give 45 from here on; a server
            // value of 0 keeps 30.
            var serverRenewalPeriod = ioClient.GetConfiguredRenewalOffset();
            if (serverRenewalPeriod > 0 && certRenewalPeriod != serverRenewalPeriod)
            {
                certRenewalPeriod = serverRenewalPeriod;
                ConfigurationManager.Instance.UpdateRenewalDaysByEmail(userLoginId, serverRenewalPeriod);
            }
            UpdateStatus(SixResources.StFetchingBkCert);
            // False means recovery is waiting on a popup, whose handler continues the flow.
            if (RecoverBackupCerts())
            {
                ValidateAndInstallCertificates();
            }
        }

        /// <summary>
        /// Fills certsToInstall according to the server's recovery mode. It returns true when
        /// validation can follow at once, and false when a popup must first gather the user's
        /// input.
        /// </summary>
        private bool RecoverBackupCerts()
        {
            if (ioClient.IsSupported(Capability.KEYRECOVERY))
            {
                // A fresh random transport passphrase is generated for the escrow key-history
                // request.
                var keyTransportPassphrase = IRPHelper.GenerateSecureRandom(24);
                certsToInstall = ioClient.GetKeyHistoryFromEscrow(userLoginId, keyTransportPassphrase);
            }
            else if (ioClient.IsSupported(Capability.KEYESCROW)) //NON RECOVERABLE CASE / NON-ESCROW (non recoverable - key wrap)
            {
                Device.BeginInvokeOnMainThread(() => nonRecoverableEscrowPopup.Show());
                return false;
            }
            else //If PPC or IRP non recoverable (not Server Escrow KE/KR and not Auto-recovery AE)
            {
                // If manual recovery returns no history, this falls through to true with the empty
                // list from initialization, so new certificates are requested.
                if (ioClient.IsManualRecovery())
                {
                    userLockedArchive = ioClient.GetKeyHistory(userLoginId);
                    if (userLockedArchive.IsNotNullNorEmpty())
                    {
                        certsToInstall = new List<X509Certificate2>();
                        DisplayUnlockPopup();
                        return false;
                    }
                }
                else //IRP Auto-recovery AE
                {
                    certsToInstall = ioClient.GetKeyHistoryAuto(userLoginId);
                }
            }
            return true;
        }

        /// <summary>
        /// Reuses a valid encryption certificate or requests and backs up a new one, then gets the
        /// signing certificate, publishes the pair and installs everything. Dual-key-pair servers
        /// use one certificate for both roles. Otherwise a separate signing certificate is fetched
        /// or enrolled.
        /// </summary>
        private void ValidateAndInstallCertificates()
        {
            X509Certificate2 newEncCert = null, newSigningCert = null;
            DateTime newCertTime = DateTime.UtcNow;
            var certType = ioClient.IsSupported(Capability.DUALKEYPAIR) ? SMCertificateType.kDualUsage : SMCertificateType.kEncOnly;

            newEncCert = GetValidCert(false);
            if (newEncCert == null)
            {
                UpdateStatus(SixResources.StNoValidCertFound);
                (newEncCert, newCertTime) = RequestNewCertificate(certType);
                // A new certificate without a private key cannot be used or backed up, so the
                // session ends here.
                if (newEncCert?.HasPrivateKey != true)
                {
                    Log.D("pk missing for new certificaite");
                    UpdateStatus(SixResources.ErrPkMissingNewCert, isErr: true);
                    return;
                }
                UpdateStatus(SixResources.StUploadBkCert);
                // False from BackupCertficate means the user's passphrase is needed; the flow
                // resumes at BACKUP_AND_INSTALL. Backup failures throw and end in the TriggerState
                // catch.
                if (!BackupCertficate(newEncCert, newCertTime)) return;
            }

            //by now, new encCert with private key can be created from csr request, if did not exist in store or escrow
            //hence fetchSigning cert is performed after fetching/backing-up encryption certificate to avoid conflict

            newSigningCert = certType == SMCertificateType.kDualUsage
                ? newEncCert
                : FetchSigningCertificate();

            // Every path needs a private key for signing, because PublishCertificate signs with
            // this certificate.
            if (newSigningCert?.HasPrivateKey != true)
            {
                Log.D("pk missing for signing certificaite");
                UpdateStatus(SixResources.ErrPkMissingNewCert, isErr: true);
                return;
            }
            if (newSigningCert != null && newSigningCert.HasPrivateKey)
            {
                UpdateStatus(SixResources.StPublishBkCert);
                PublishCertificate(newSigningCert, newEncCert, newCertTime);
            }

            // Connection is closed only after certificates are handed to the platform export.
            InstallCertificates();
            ioClient?.Close();
        }

        /// <summary>
        /// Returns a valid signing certificate if one exists; otherwise enrolls a sign-only one,
        /// which may still come back null.
        /// </summary>
        private X509Certificate2 FetchSigningCertificate() //Enroll new signing cert or fetch existing valid from store
        {
            var newSigningCert = GetValidCert(true);
            if (newSigningCert == null)
            {
                UpdateStatus(SixResources.StNoValidSigningCertFound);
                (newSigningCert, _) = RequestNewCertificate(SMCertificateType.kSignOnly);
            }
            return newSigningCert;
        }

        /// <summary>
        /// For signing, a stored certificate that is still valid inside the renewal window is
        /// preferred. Otherwise certsToInstall is filtered by usage and sorted with X509CertSorter,
        /// and the first that passes IsCertValid is returned, so the sorter's order decides which
        /// one wins.
        /// </summary>
        private X509Certificate2 GetValidCert(bool isSigningCert)
        {
            if (isSigningCert && scaCertKeyId.IsNotNullNorEmpty())
            {
                var scaCert = CertHelper.GetCertFromSecureStorageToX509(scaCertKeyId);
                if (scaCert != null && certValidityHelper.IsCertValid(scaCert, userLoginId, certRenewalPeriod))
                {
                    return scaCert;
                }
            }
            var signingCerts = certsToInstall.FindAll(c =>
            {
                return isSigningCert ? CertHelper.IsSigningCert(c) : CertHelper.IsEncryptionCert(c);
            });
            signingCerts.Sort(new X509CertSorter());
            foreach (var signingCert in signingCerts)
            {
                if (certValidityHelper.IsCertValid(signingCert, userLoginId, certRenewalPeriod))
                {
                    return signingCert;
                }
            }
            return null;//no valid signing cert present in store
        }

        /// <summary>
        /// Builds a PKCS#10 request for the server's user record, submits it, downloads the issued
        /// certificate and joins it with the request's private key. Only a result with a private
        /// key is added to certsToInstall; otherwise null is returned along with the current time.
        /// </summary>
        private (X509Certificate2 newCert, DateTime certTime) RequestNewCertificate(SMCertificateType smCertType)
        {
            var pkcs10Csr = CertHelper.CreateCsrRequest(ioClient.GetUser(userLoginId), smCertType);
            // The same timestamp is passed to SubmitCSR and GetCertificate, and it becomes the
            // certificate's creation date for backup and publishing.
            var certTime = DateTime.Now;
            UpdateStatus(SixResources.StSubmitCsr);
            ioClient.SubmitCSR(pkcs10Csr, userLoginId, certTime, "End-Entity Client");
            UpdateStatus(SixResources.StDownloadDigiCert);
            var issuedCert = ioClient.GetCertificate(userLoginId, certTime);
            var newCert = pkcs10Csr.ReassociateCertificate(issuedCert, "");
            if (newCert?.HasPrivateKey == true)
            {
                certsToInstall.Add(newCert);
                return (newCert, certTime);
            }
            return (newCert: null, DateTime.Now);
        }

        /// <summary>
        /// Backs up a new encryption certificate according to the server mode. Key escrow and
        /// automatic backup return true or throw; manual recovery asks the user for a passphrase
        /// and returns false to pause the flow.
        /// </summary>
        private bool BackupCertficate(X509Certificate2 cert, DateTime createdDate)
        {
            if (cert != null)
            {
                UpdateStatus(SixResources.StUploadBkCert);
                if (ioClient.IsSupported(Capability.KEYESCROW)) //server escrow - get transport cert + wrap, publish
                {
                    // A random passphrase protects the PKCS#12 export, and that passphrase is
                    // encrypted with the server's KEA certificate. Both are sent to escrow.
                    var backupPassphrase = IRPHelper.GenerateSecureRandom(24);
                    var encryptedPassphrase = CryptoHelper.EncryptPassphrase(backupPassphrase, ioClient.GetKEACertificate());
                    var backupObj = Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, backupPassphrase));
                    var escrowIrpObj = new IrpObject
                    {
                        Name = userLoginId,
                        Value = backupObj,
                        CreationDate = createdDate
                    };
                    if (!ioClient.EscrowKey(escrowIrpObj, encryptedPassphrase))
                    {
                        throw new SMException(SixResources.ErrUploadBackup, "");
                    }
                }
                else if (!ioClient.IsManualRecovery())
                {
                    //post backup and store
                    if (!ioClient.BackupKeyAuto(userLoginId, cert, createdDate))
                    {
                        throw new SMException(SixResources.ErrUploadBackup, "");
                    }
                }
                else //IRP Require-Admin-Pass / PPC
                {
                    //based on design, it is not required to perist the new cert in store itself (only to be returned once the issuance flow concludes)
                    //instead, we rely on cert + passphrase to be sent back to the add cert fn again
                    //device store + secure store both would have only valid certs, fetch from db and send
                    //in this way, unexpired valid certificate is sent back to cert pickup logic
                    //in proper order if available in db
                    newCertCreationDate = createdDate;
                    // The passphrase popup leads to OnNewPassProvided, which triggers
                    // BACKUP_AND_INSTALL.
                    DisplayPassphraseRequestView();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Signs a CMS SignedData over a fixed body with the signing certificate and embeds the
        /// encryption certificate in it. The base64 encoding is then sent to the server. Errors are
        /// only logged, so installation goes on even if publishing fails.
        /// </summary>
        private void PublishCertificate(X509Certificate2 signingCert, X509Certificate2 encryptionCert, DateTime creationDate)
        {
            try
            {
                var pkcsDataBody = "Empty Body";
                var contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(Encoding.UTF8.GetBytes(pkcsDataBody));
                // With false as the detached flag, the content is embedded in the signed message.
                var signedCms = new System.Security.Cryptography.Pkcs.SignedCms(contentInfo, false);
                var signer = new System.Security.Cryptography.Pkcs.CmsSigner(signingCert);

                var publicKeyHash = Convert.ToBase64String(new SHA1Managed().ComputeHash(signingCert.GetPublicKey()));
                signedCms.Certificates.Add(encryptionCert);
                signedCms.ComputeSignature(signer);
                var pkcs9Obj = Convert.ToBase64String(signedCms.Encode());
                var obj = new IrpObject
                {
                    Name = userLoginId,
                    CreationDate = creationDate,
                    Value = pkcs9Obj
                };
                ioClient.PublishCertificate(obj);
            }
            catch (Exception e)
            {
                var log = "PublishCertificate";
                if (e is SMException) log += $" - {e.InnerException}";
                Log.E(log, e);
            }
        }

        /// <summary>
        /// Switches the form to the password prompt; callers run it on the main thread.
        /// </summary>
        private void DisplayPasswordContainer()
        {
            fErrButton.Hide();
            slLoginProgress.Hide();
            slLoginAction.Hide();
            aiLoading.Hide();
            slPasswordContainer.Show();
            slContinueLogin.Show();
            etPassword.IsEnabled = true;
            etPassword.Focus();
        }

        /// <summary>
        /// Shows the popup for the archive at the head of the queue. Callers make sure the queue is
        /// not empty.
        /// </summary>
        private void DisplayUnlockPopup()
        {
            var userArchive = userLockedArchive[0];
            var userCert = userArchive.Value;
            var iCert = CertHelper.Pkcs12ToTelX509(userCert);
            // The try covers only scheduling the UI work; errors raised inside the queued action
            // are not caught here.
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    etUnlockPassphrase.Text = "";
                    tvUnlockPassTitle.TextColor = "Lbl".ToColor();
                    tvUnlockPassTitle.Text = SixResources.StUnlockPassphrase;
                    // A locked archive opens only under its passphrase, so iCert may be null here.
                    tvCertIssedFor.Text = iCert?.SubjectName.CommonName ?? "";
                    tvCertIssedBy.Text = iCert?.IssuerName.CommonName ?? "";
                    tvCertValidFrom.Text = iCert?.ValidFrom.ToString("dd MMM yyyy HH:mm:ss") ?? "";
                    tvCertValidTill.Text = iCert?.ValidTo.ToString("dd MMM yyyy HH:mm:ss") ?? "";
                    tvCertSerialNo.Text = iCert?.SerialNumber?.ParseSerialNo() ?? "";
                    unlockPopupView.Show();
                });
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }
        }

        /// <summary>
        /// Resets and shows the passphrase popup for the user-held backup.
        /// </summary>
        private void DisplayPassphraseRequestView()
        {
            Device.InvokeOnMainThreadAsync(() =>
            {
                lbNewCertPassphrase.TextColor = "Lbl".ToColor();
                etNewCertPassphrase.Text = "";
                newCertPassPopup.Show();
            });
        }

        /// <summary>
        /// Saves the certificates to secure storage and the database, then hands the whole list to
        /// the platform export. The result comes back through OnCertInstalled.
        /// </summary>
        private void InstallCertificates()
        {
            UpdateStatus(SixResources.StPrepareToInstall);
            SaveBackupToDb();
            UpdateStatus(SixResources.StInstallDigiCert);
            certExport.ExportCertificateArchive(certsToInstall, userLoginId);
        }

        /// <summary>
        /// Stores each certificate in secure storage under its serial number and inserts a database
        /// record if none exists. tCert first becomes the VALID certificate with the latest expiry.
        /// A valid signing or encryption certificate found by GetValidCert then overrides it, and a
        /// notification is scheduled for the final choice.
        /// </summary>
        private void SaveBackupToDb()
        { //by this time, all certs are in valid state
            //2 cases remain -- new cert created by manual unlock and expiry
            X509Certificate2 currentNewCert = null;
            foreach (var c in certsToInstall)
            {
                var certDbObj = GetCertDbObjFromTelX(c);
                c.SaveCertToSecureStorage(c.SerialNumber);
                if (CertificateManager.Instance.GetCertificateBySerialNo(certDbObj.serialNo) == null)
                {
                    certDbObj.Insert();
                }
                if (certDbObj.status == CertStatus.VALID.IntVal() &&
                    (currentNewCert == null || DateTime.Compare(c.NotAfter, currentNewCert.NotAfter) > 0)
                    ) //addressing expiry case
                {
                    currentNewCert = c;
                    tCert = certDbObj;
                }
            }
            var signingCert = GetValidCert(true);
            var encryptionCert = GetValidCert(false);
            if (signingCert != null && encryptionCert != null)
            {
                // When both exist, the one expiring first is shown, and a tie goes to the
                // encryption certificate. For example, if the signing certificate expires later,
                // the encryption one is shown.
                var certToDisplay = DateTime.Compare(signingCert.NotAfter, encryptionCert.NotAfter) >= 0 ? encryptionCert : signingCert;
                tCert = GetCertDbObjFromTelX(certToDisplay);
            }
            else if (signingCert != null)
            {
                tCert = GetCertDbObjFromTelX(signingCert);
            }
            else if (encryptionCert != null)
            {
                tCert = GetCertDbObjFromTelX(encryptionCert);
            }
            if (tCert != null)
            {
                NotificationManager.SchedulePN(tCert);
            }
        }

        /// <summary>
        /// Builds a database record from the certificate, with the uid taken from the id field.
        /// Status is set to EXPIRED when CalculateValidity reports expiry, else to REVOKED when the
        /// revocation check says so. Otherwise the record keeps whatever status it was created
        /// with.
        /// </summary>
        private TCertificate GetCertDbObjFromTelX(X509Certificate2 xCert)
        {
            var xTelCert = xCert.X509ToTelX509Cert();
            var subjectName = xTelCert.SubjectName;
            var issuerName = xTelCert.IssuerName;
            xTelCert.SaveToBuffer(out var bytes);
            var certDbObj = new TCertificate
            {
                name = subjectName.CommonName,
                uid = etUserId.Text,
                certProvider = issuerName.CommonName,
                organization = subjectName.Organization,
                validityTime = xTelCert.ValidTo.ToUnixTimestamp(),
                validUpto = xTelCert.ValidTo.ToString("dd MMM yyyy"),
                certificate = Convert.ToBase64String(bytes),
                mobile = string.Empty,
                country = subjectName.Country,
                email = xTelCert.GetEmail(),
                serialNo = xCert.SerialNumber,
                renewalPeriod = certRenewalPeriod
            };
            certDbObj.CalculateValidity();
            if (certDbObj.validityStatus == ValidityStatus.EXPIRED)
                certDbObj.status = CertStatus.EXPIRED.IntVal();
            else if (certValidityHelper.IsCertRevoked(xCert.X509ToTelX509Cert(), ""))
                certDbObj.status = CertStatus.REVOKED.IntVal();

            return certDbObj;
        }

        /// <summary>
        /// Shows a random code from CertHelper in the passcode popup.
        /// </summary>
        private void DisplayPassCodePopup1()
        {
            Device.InvokeOnMainThreadAsync(() =>
            {
                lbPassCode.Text = CertHelper.GetRandomCode().ToString();
                popupPassView.Show();
            });
        }

        /// <summary>
        /// Toggles the entry fields and login button together on the main thread; the loading
        /// indicator shows when they are disabled.
        /// </summary>
        private void EnableEntryFields(bool enable)
        {
            Device.InvokeOnMainThreadAsync(() =>
            {
                etUserId.IsEnabled = enable;
                etPassword.IsEnabled = enable;
                slLoginAction.IsVisible = enable;
                aiLoading.ShowHide(!enable);
            });
        }

        /// <summary>
        /// Resets session results. The creation date goes back to now, and both certificate lists
        /// are emptied in place.
        /// </summary>
        private void ClearSessionCerts()
        {
            tCert = null;
            newCertCreationDate = DateTime.Now;
            certsToInstall?.Clear();
            userLockedArchive?.Clear();
        }

        /// <summary>
        /// Drops the id and the password or token held for this session.
        /// </summary>
        private void FlushUserCredentials()
        {
            userLoginId = null;
            userLoginPass = null;
        }

        /// <summary>
        /// Returns the page to its first-time login layout with all entry fields empty.
        /// </summary>
        private void ResetViews()
        {
            etUserId.Text = string.Empty;
            etPassword.Text = string.Empty;
            etNewCertPassphrase.Text = string.Empty;
            etUnlockPassphrase.Text = string.Empty;
            etUserId.IsEnabled = true;
            etPassword.IsEnabled = true;
            slLoginAction.Show();
            slPasswordContainer.Hide();
            slContinueLogin.Hide();
            slLoginProgress.Hide();
            slLoginResult.Hide();
        }

        /// <summary>
        /// Passes a redirect URI from the Google sign-in to the Google helper.
        /// </summary>
        internal void HandleAuthRedirection(Uri uri)
        {
            gAuthHelper.OnPageLoading(uri);
        }

        /// <summary>
        /// Posts the message to the main thread. With an error it also ends the session: session
        /// certificates are cleared, the error button shows and a CLOSE step is queued. Callers
        /// return right after an error status, because the UI work runs later.
        /// </summary>
        public void UpdateStatus(string msg, bool isErr = false)
        {
            Device.InvokeOnMainThreadAsync(() =>
            {
                lbLoginStatus.Text = msg;
                if (isErr)
                {
                    ClearSessionCerts();
                    aiLoading.Hide();
                    fErrButton.Show();
                    lbLoginStatus.TextColor = "LblErr".ToColor();
                    TriggerState(State.CLOSE);
                }
            });
        }

        /// <summary>
        /// The Google ID token is used as the password in the next AUTHENTICATE step.
        /// </summary>
        public void OnAuthenticationCompleted(GoogleOAuthToken token)
        {
            Log.D("AddCertificate WORK_FLOW", "gauth complete");
            userLoginPass = token.IdToken;
            aiLoading.Show();
            UpdateStatus(SixResources.StConnToServer);
            TriggerState(State.AUTHENTICATE);
        }

        /// <summary>
        /// Google sign-in failure is logged and ends the session with an error.
        /// </summary>
        public void OnAuthenticationFailed(string message, Exception exception)
        {
            Log.D("AddCertificate WORK_FLOW", "gauth failed");
            Log.E(TAG, exception);
            UpdateStatus(SixResources.ErrGAuthFailed, true);
        }

        /// <summary>
        /// A cancelled Google sign-in ends the session the same way as a failure.
        /// </summary>
        public void OnAuthenticationCanceled()
        {
            Log.D("AddCertificate WORK_FLOW", "gauth cancelled");
            UpdateStatus(SixResources.ErrGAuthCancelled, true);
        }
    }
}
